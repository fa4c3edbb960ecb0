namespace Warehouse.Data
{
    /// <summary>
    /// A transaction over what the provider runs in this flow until it is disposed. It commits on
    /// dispose when <see cref="Complete"/> was called, and rolls back otherwise. Transactions nest:
    /// the outermost one commits, and only if none inside it failed.
    /// </summary>
    public class DbTransaction : IDisposable
    {
        readonly DataProvider provider;
        bool completed;
        bool disposed;

        public DbTransaction(DataProvider provider)
        {
            this.provider = provider;
            // With a null provider the transaction does nothing on begin or end.
            provider?.BeginTransaction();
        }

        /// <summary>Objects whose state is kept until the transaction ends (kept for callers that roll back objects too).</summary>
        public List<object> Snapshots { get; } = new List<object>();

        public void SnapshotObject(object obj, bool deep = true)
        {
            if (obj != null)
                Snapshots.Add(obj);
        }

        public void Complete()
        {
            completed = true;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the provider ends this transaction only once.
            if (disposed)
                return;
            disposed = true;
            provider?.EndTransaction(completed);
        }
    }

    /// <summary>A long job in several transactions: every <see cref="ChunkSize"/> ticks the work so far is committed.</summary>
    public class ChunkedDbTransaction : IDisposable
    {
        readonly DataProvider provider;
        DbTransaction current;
        int ticks;

        public ChunkedDbTransaction(DataProvider provider, int chunkSize = 200)
        {
            this.provider = provider;
            ChunkSize = chunkSize;
            current = new DbTransaction(provider);
        }

        public int ChunkSize { get; }

        public void Tick()
        {
            // ChunkSize must be positive, because zero throws DivideByZeroException here. With
            // 200, the ticks 200, 400 and so on commit and open a new transaction.
            if (++ticks % ChunkSize != 0)
                return;
            current.Complete();
            current.Dispose();
            current = new DbTransaction(provider);
        }

        public void Complete()
        {
            current?.Complete();
        }

        public void Dispose()
        {
            // Only the last chunk depends on Complete. Chunks already committed by Tick stay
            // committed even if this one rolls back.
            current?.Dispose();
            current = null;
        }
    }
}

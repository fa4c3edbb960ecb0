/*
 * Wraps either a loader delegate or a copy of given items, running the loader on first use and
 * keeping its rows until Refresh drops them. Every list member, even Count, goes through Items, so
 * any read or write triggers the load.
 */
using System.Collections;

namespace Warehouse.Data.Model
{
    public interface IManageableListModel<T> : IList<T>, IDisposable
    {
    }

    /// <summary>A list read from the database when it is first used.</summary>
    public class LazyListModel<T> : IManageableListModel<T>, IReadOnlyList<T>
    {
        readonly Func<List<T>> load;
        List<T> items;

        public LazyListModel(Func<List<T>> load)
        {
            this.load = load;
        }

        public LazyListModel(IEnumerable<T> items)
        {
            this.items = new List<T>(items);
        }

        /// <summary>
        /// With the items constructor the list is already filled and load stays null, so this never
        /// calls the loader.
        /// </summary>
        List<T> Items => items ??= load();

        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }

        public void Add(T item) => Items.Add(item);
        public void Clear() => Items.Clear();
        public bool Contains(T item) => Items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => Items.IndexOf(item);
        public void Insert(int index, T item) => Items.Insert(index, item);
        public bool Remove(T item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Forgets the rows, so the next use reads them again.</summary>
        public void Refresh()
        {
            // Refresh is skipped without a loader, since clearing items would leave Items calling
            // a null delegate; edits made through Add or Insert are lost once it clears.
            if (load != null)
                items = null;
        }

        public void Dispose()
        {
        }
    }
}

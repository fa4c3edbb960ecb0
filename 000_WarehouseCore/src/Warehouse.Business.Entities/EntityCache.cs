using System.Collections.Concurrent;

namespace Warehouse.Business.Entities
{
    /// <summary>The caches of the entities, emptied together when the database changes.</summary>
    public static class Caches
    {
        static readonly List<Action> clears = new List<Action>();

        internal static void Register(Action clear)
        {
            lock (clears)
                clears.Add(clear);
        }

        public static void Clear()
        {
            lock (clears)
                clears.ForEach(c => c());
        }
    }

    /// <summary>Entities by id, read from the database once and kept until they are saved again or the database changes.</summary>
    public class EntityCache<T> where T : class
    {
        readonly Func<long, T> load;
        readonly ConcurrentDictionary<long, T> byId = new ConcurrentDictionary<long, T>();

        public EntityCache(Func<long, T> load)
        {
            this.load = load;
            Caches.Register(Clear);
        }

        public T GetById(long id)
        {
            if (byId.TryGetValue(id, out var found))
                return found;
            var entity = BusinessDomain.DataAccessProvider == null ? null : load(id);
            if (entity != null)
                byId[id] = entity;
            return entity;
        }

        /// <summary>The first cached or stored entity that matches, found through the given lookup.</summary>
        protected T Find(Func<T, bool> match, Func<T> lookup)
        {
            var cached = byId.Values.FirstOrDefault(match);
            return cached ?? lookup();
        }

        /// <summary>The path of a group as its members show it: "|" and the group's name, empty when there is no such group.</summary>
        public string PathOf(long id, Func<T, string> name)
        {
            var text = GetById(id) is { } group ? name(group) : null;
            return string.IsNullOrEmpty(text) ? string.Empty : "|" + text;
        }

        public void Remove(long id) => byId.TryRemove(id, out _);

        public void Clear() => byId.Clear();
    }
}

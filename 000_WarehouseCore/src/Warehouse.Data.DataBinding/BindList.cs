using System.Collections.ObjectModel;

namespace Warehouse.Data.DataBinding
{
    /// <summary>A list that tells its listeners when it changes.</summary>
    public class BindList<T> : ObservableCollection<T>
    {
        public BindList()
        {
        }

        public BindList(IEnumerable<T> items) : base(items)
        {
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }
    }
}

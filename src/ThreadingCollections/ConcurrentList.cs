using System.Collections.Generic;

namespace ThreadingCollections
{
    /// <summary>
    /// A list whose every call takes one lock, so other threads can add while a worker drains it.
    /// </summary>
    internal sealed class ConcurrentList<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { lock (items) { return items.Count; } }
        }

        public bool Contains(T item)
        {
            lock (items) { return items.Contains(item); }
        }

        public void Add(T item)
        {
            lock (items) { items.Add(item); }
        }

        /// <summary>
        /// Moves every item into the given list and empties this one; false when there was none.
        /// </summary>
        public bool TryAddToListAndClear(List<T> list)
        {
            lock (items)
            {
                if (items.Count == 0)
                {
                    return false;
                }
                list.AddRange(items);
                items.Clear();
                return true;
            }
        }
    }
}

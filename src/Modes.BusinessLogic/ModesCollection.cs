/*
 * Defines the model's collection contract and a base implementation that keeps three views in
 * step: a list in insertion order for enumeration and Count, a dictionary by Id, and a dictionary
 * by Name. Only AddItem, which is internal to the assembly, adds items; RemoveItem and Clear
 * update all three views.
 */
using System.Collections;
using System.Collections.Generic;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Элемент коллекции модели: внутренний идентификатор и имя
    /// </summary>
    public interface IModesCollectionItem
    {
        int Id { get; }
        string Name { get; }
    }

    /// <summary>
    /// Коллекция модели с поиском по идентификатору и по имени
    /// </summary>
    public interface IModesCollection<T> : IEnumerable<T> where T : IModesCollectionItem
    {
        T this[int id] { get; }
        T this[string name] { get; }
        int Count { get; }
        bool TryGetValue(int id, out T item);
        bool TryGetValue(string name, out T item);
        bool ContainsId(int id);
    }

    /// <summary>
    /// Базовая коллекция модели: элементы в порядке добавления, словари по Id и по Name
    /// </summary>
    public class ModesCollection<T> : IModesCollection<T> where T : IModesCollectionItem
    {
        /// <summary>
        /// Enumeration and Count go through this list, so they follow insertion order and include
        /// duplicates.
        /// </summary>
        protected readonly List<T> items = new List<T>();
        protected readonly Dictionary<int, T> itemIds = new Dictionary<int, T>();
        protected readonly Dictionary<string, T> itemNames = new Dictionary<string, T>();

        internal void AddItem(T item)
        {
            items.Add(item);
            // Setting the dictionary entry directly lets a second item with the same Id replace
            // the first in lookups, while both stay in the list.
            itemIds[item.Id] = item;
            // Items with a null Name go into the list and the Id lookup but cannot be found by
            // name.
            if (item.Name != null)
            {
                itemNames[item.Name] = item;
            }
        }

        public virtual void RemoveItem(T item)
        {
            // List.Remove takes out only the first matching entry.
            items.Remove(item);
            itemIds.Remove(item.Id);
            if (item.Name != null)
            {
                itemNames.Remove(item.Name);
            }
        }

        public void Clear()
        {
            items.Clear();
            itemIds.Clear();
            itemNames.Clear();
        }

        public T this[int id]
        {
            // The Dictionary indexer throws KeyNotFoundException for an unknown id; TryGetValue is
            // the non-throwing form.
            get { return itemIds[id]; }
        }

        public T this[string name]
        {
            get { return itemNames[name]; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool TryGetValue(int id, out T item)
        {
            return itemIds.TryGetValue(id, out item);
        }

        public bool TryGetValue(string name, out T item)
        {
            return itemNames.TryGetValue(name, out item);
        }

        public bool ContainsId(int id)
        {
            return itemIds.ContainsKey(id);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}

/*
 * Collection of parameter values that can be looked up by id or by name through the base
 * ModesCollection. Items are added and removed only from inside the assembly or through
 * RemoveItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Коллекция условно-постоянных характеристик вагона
    /// </summary>
    public class ConstParamCollection : ModesCollection<IConstParam>, IConstParamCollection
    {
        internal void AddConstParam(IConstParam constParam)
        {
            base.AddItem(constParam);
        }

        public IConstParam this[int id]
        {
            get
            {
                // Any exception from the base lookup is replaced by one whose message names the
                // requested id, so callers see a single exception type.
                try
                {
                    return base[id];
                }
                catch
                {
                    throw new Exception("Условно-постоянная характеристика с внутренним идентификатором " + id + " не найдена в коллекции");
                }
            }
        }

        public IConstParam this[string name]
        {
            get
            {
                try
                {
                    // As with the id lookup, the base failure is rethrown as a plain Exception
                    // naming the requested name.
                    return base[name];
                }
                catch
                {
                    throw new Exception("Условно-постоянная характеристика с именем" + name + " не найдена в коллекции");
                }
            }
        }

        public override void RemoveItem(IConstParam constParam)
        {
            base.RemoveItem(constParam);
        }

        public int Count
        {
            get
            {
                // Counts the base class's items list directly.
                return items.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Non-generic enumerator over the same items, used by foreach through
            // IConstParamCollection.
            return base.GetEnumerator();
        }
    }
}

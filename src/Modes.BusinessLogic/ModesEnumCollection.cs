/*
 * Holds enum values indexed both by numeric id and by name, on top of the shared collection base.
 * Values are added only from inside the assembly. They are read either through indexers that throw
 * or through TryGetValue lookups that do not.
 */
using System;

namespace Modes.BusinessLogic
{
    public class ModesEnumCollection : ModesCollection<IModesEnumValue>, IModesEnumCollection
    {
        public IModesEnumValue this[int id]
        {
            get
            {
                // Any failure of the base lookup, whatever its type, is replaced by a plain
                // Exception that names the missing id.
                try
                {
                    return base[id];
                }
                catch
                {
                    throw new Exception($"Объект с внутренним идентификатором id = {id} не найден в коллекции");
                }
            }
        }

        public IModesEnumValue this[string name]
        {
            get
            {
                try
                {
                    return base[name];
                }
                catch
                {
                    throw new Exception($"Объект с внутренним идентификатором name = '{name}' не найден в коллекции");
                }
            }
        }

        internal void AddEnumValue(IModesEnumValue enumValue)
        {
            AddItem(enumValue);
        }

        /// <summary>
        /// Reads the base id map directly, so a missing id returns false instead of throwing.
        /// </summary>
        public bool TryGetValue(int id, out IModesEnumValue enumValue)
        {
            return itemIds.TryGetValue(id, out enumValue);
        }

        public bool TryGetValue(string name, out IModesEnumValue enumValue)
        {
            return itemNames.TryGetValue(name, out enumValue);
        }
    }
}

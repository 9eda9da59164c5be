using System;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Класс для работы со значениями типа:
    /// Перечисление - Значение
    /// </summary>
    public class ModesEnumValue : IModesEnumValue
    {
        /// <summary>
        /// Setters are internal, so only this assembly assigns values.
        /// </summary>
        public Int32 Id { get; internal set; }
        public String Name { get; internal set; }
        public String Description { get; internal set; }

        public override string ToString()
        {
            // Description is left out: Id 3 with Name "On" gives "3 : On".
            return $"{Id} : {Name}";
        }
    }
}

using System;
using System.Collections.Generic;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Сведения о точке профиля: значение, его слой и источник
    /// </summary>
    public class PointInfo
    {
        public bool IsRealPoint { get; set; }
        public int LayerOffset { get; set; }
        public ValueSource PointSource { get; set; }
        public object Value { get; set; }
        public bool IsManual { get; set; }
    }

    /// <summary>
    /// Значения перечислимой характеристики по точкам в виде имён элементов перечисления
    /// </summary>
    public class EnumValueStr
    {
        private readonly IVarParamEnum _owner;

        public EnumValueStr(IVarParamEnum owner)
        {
            _owner = owner;
        }

        public string this[int i]
        {
            get
            {
                // Reads the owner's current point value on every call, with nothing cached.
                // Returns null when the point is empty or the key is not in EnumValues.
                int? value = _owner[i];
                IModesEnumValue enumValue;
                if (value.HasValue && _owner.EnumValues.TryGetValue(value.Value, out enumValue))
                {
                    return enumValue.Name;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Пересечение макета с офлайновым макетом станции
    /// </summary>
    public class OffLineCross
    {
        public OffLineCross(Guid mrid, DateTime? lastSendDt, int? lastIdObject)
        {
            Mrid = mrid;
            LastSendDt = lastSendDt;
            LastIdObject = lastIdObject;
        }

        public Guid Mrid { get; private set; }
        public DateTime? LastSendDt { get; private set; }
        public int? LastIdObject { get; private set; }
    }

    /// <summary>
    /// Офлайновый макет станции и его пересечения с макетами на центр
    /// </summary>
    public class MaketMaketOffLineCross
    {
        public MaketMaketOffLineCross(Guid mridOffLine, OffLineCross[] crosses)
        {
            MridOffLine = mridOffLine;
            Crosses = crosses;
        }

        public Guid MridOffLine { get; private set; }
        public OffLineCross[] Crosses { get; private set; }
    }

    /// <summary>
    /// Источник значения по умолчанию у характеристики (поле defSource)
    /// </summary>
    public static class DefaultValueSource
    {
        /// <summary>
        /// Codes stored in IVarParamDefinition.DefaultValueSource.
        /// </summary>
        public const int Value = 0;
        public const int ConstParam = 1;
    }

    public static class GenObjectsExtentions
    {
        /// <summary>
        /// Объект и все его потомки плоским списком (объект первым)
        /// </summary>
        public static IList<IGenObject> GetFlatList(this IGenObject genObject)
        {
            List<IGenObject> result = new List<IGenObject>();
            AddWithChildren(genObject, result);
            return result;
        }

        /// <summary>
        /// Pre-order and depth-first: each node is followed by its whole subtree. For A with
        /// children B (which has child C) and D, the list is A, B, C, D. Recursion depth equals
        /// tree depth.
        /// </summary>
        private static void AddWithChildren(IGenObject genObject, List<IGenObject> result)
        {
            result.Add(genObject);
            foreach (IGenObject child in genObject.Children)
            {
                AddWithChildren(child, result);
            }
        }
    }
}

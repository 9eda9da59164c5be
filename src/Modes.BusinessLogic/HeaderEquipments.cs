using System;
using System.Collections.Generic;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Заголовок объекта оборудования для списков и дерева (без характеристик)
    /// </summary>
    public class HeaderEquipments
    {
        /// <summary>
        /// Children starts as an empty list, so tree-building code can add to it without a null
        /// check. Only a call to the public setter can make it null.
        /// </summary>
        public HeaderEquipments(int id, int order, int inner, string name, int idObjectType, string description, bool isSection,
            int? higherInner, int? idArea, DateTime dtFrom, DateTime? dtTo)
        {
            Id = id;
            Order = order;
            IdInner = inner;
            Name = name;
            IdTypeEquipment = idObjectType;
            Description = description;
            IsSection = isSection;
            HigherInner = higherInner;
            IdArea = idArea;
            DtFrom = dtFrom;
            DtTo = dtTo;
            Children = new List<HeaderEquipments>();
        }

        public int Id { get; private set; }
        public int Order { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Тип объекта (как в плановых графиках СО)
        /// </summary>
        public int IdTypeEquipment { get; private set; }

        /// <summary>
        /// Внутренний код объекта
        /// </summary>
        public int IdInner { get; private set; }

        public string Description { get; private set; }
        public bool IsSection { get; private set; }
        public int? HigherInner { get; private set; }
        public int? IdArea { get; private set; }
        public DateTime DtFrom { get; private set; }
        public DateTime? DtTo { get; private set; }

        /// <summary>
        /// Owner and Children are the two ends of one tree link and are set separately. Nothing in
        /// this class keeps them consistent.
        /// </summary>
        public HeaderEquipments Owner { get; set; }
        public IList<HeaderEquipments> Children { get; set; }
        public byte[] Image { get; set; }
        public string TypeName { get; set; }
        public string TypeTypeDescription { get; set; }
        public int useInUI { get; set; }

        /// <summary>
        /// Объект неделимого типа (станция): MODES_ObjectTypes.infrangible
        /// </summary>
        public bool Infrangible { get; set; }

        /// <summary>
        /// Порядок в дереве: по полю order, затем по имени
        /// </summary>
        public static int Comparison(HeaderEquipments x, HeaderEquipments y)
        {
            // Equal Order values fall back to a culture-sensitive name compare, so the same list
            // can sort differently under another current culture. A null Name sorts before any
            // other name.
            int result = x.Order.CompareTo(y.Order);
            return result != 0 ? result : string.Compare(x.Name, y.Name, StringComparison.CurrentCulture);
        }
    }

    /// <summary>
    /// Ключ сортировки объектов дерева: порядок, имя, тип
    /// </summary>
    public struct GenObjSortKey : IComparable<GenObjSortKey>
    {
        public int Order;
        public string Name;
        public int IdObjectType;

        public int CompareTo(GenObjSortKey other)
        {
            int result = Order.CompareTo(other.Order);
            if (result == 0)
            {
                result = string.Compare(Name, other.Name, StringComparison.CurrentCulture);
            }
            // This is the same order as HeaderEquipments.Comparison, with the object type as a
            // last tie-break. Two objects with equal order and name still get a fixed order.
            return result != 0 ? result : IdObjectType.CompareTo(other.IdObjectType);
        }
    }

    /// <summary>
    /// Запрос на сохранение макета: сутки, зона, слой и корневые объекты
    /// </summary>
    public class QuerySaveMaket
    {
        public DateTime date;
        public int idArea;
        public int idLayer;
        public IEnumerable<IGenObject> rootObjects;
        public string comment;
    }

    /// <summary>
    /// Состояние создаваемого макета (поле state): подготовлен или отправлен, не обработан
    /// </summary>
    public enum MaketState
    {
        /// <summary>
        /// Each value combines one StatePosted bit with one StateProceed bit, the same way
        /// ConvertMaketStateToInt builds the state column. Creating equals
        /// ConvertMaketStateToInt(posted, normal).
        /// </summary>
        Creating = (int)StatePosted.posted | (int)StateProceed.normal,
        Sended = (int)StatePosted.sent | (int)StateProceed.normal
    }

    /// <summary>
    /// Вид слоя значений для удаления при отклонении макета
    /// </summary>
    public enum Layers
    {
        Station = 0,
        Operational = 1
    }
}

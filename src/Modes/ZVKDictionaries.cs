using System;

namespace Modes
{
    /// <summary>
    /// Категория заявки
    /// </summary>
    [Serializable]
    public class ZVKCategory
    {
        public int id { get; set; }
        public string ident { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Вид ремонта
    /// </summary>
    [Serializable]
    public class ZVKRepairType
    {
        public int id { get; set; }
        public string ident { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Состояние заявки (согласование)
    /// </summary>
    [Serializable]
    public class ZVKUserState
    {
        public int id { get; set; }
        public string ident { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Состояние работ по заявке
    /// </summary>
    [Serializable]
    public class ZVKWorkState
    {
        public int id { get; set; }
        public string ident { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Ключ соответствия видов ремонта: подсистема и тип объекта (структура - ключ словаря по значению)
    /// </summary>
    public struct ZVKRepairTypeMapping
    {
        public ModelType ModelType { get; set; }
        public int IdObjectType { get; set; }
    }
}

using System;

namespace Modes
{
    /// <summary>
    /// Связь оборудования ПК Заявки (DeviceId, Ident) с оборудованием Системы (внутренний код и подсистема);
    /// Deleted - удалить связь при записи
    /// </summary>
    [Serializable]
    public class ZVKObjectMap
    {
        public int Id { get; set; }
        public int DeviceId { get; set; }
        public string Ident { get; set; }
        public int IdInnerEquipment { get; set; }
        public ModelType ModelType { get; set; }
        public bool Local { get; set; }
        public bool Deleted { get; set; }
    }
}

using System;

namespace Modes
{
    /// <summary>
    /// Объект планового графика: тип и имя объекта, шаг значений (секунд). Структура: элементы массива заполняются на месте
    /// </summary>
    [Serializable]
    public struct SerializeGenObjectId
    {
        public int IdInnerObjectType { get; set; }
        public string IdObject { get; set; }
        public int Step { get; set; }
    }
}

using System;
using Modes.DataAccess;

namespace Modes
{
    /// <summary>
    /// Соответствие атрибута заявки (свойства ZVKHeader) характеристике объекта
    /// </summary>
    [Serializable]
    public class ZVKParamsMapItem : IZVKParamsMapItem
    {
        public string AttrZVK { get; set; }
        public bool Autofill { get; set; }
        public string NameParam { get; set; }
        public int Order { get; set; }
    }
}

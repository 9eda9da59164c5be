namespace Modes.DataAccess
{
    /// <summary>
    /// Соответствие атрибута заявки (свойства ZVKHeader) характеристике объекта
    /// </summary>
    public interface IZVKParamsMapItem
    {
        string AttrZVK { get; }
        string NameParam { get; }
    }
}

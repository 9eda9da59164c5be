namespace Modes.NetAccess
{
    /// <summary>
    /// Справочник событий (категории, типы событий, их параметры), как его отдаёт AdapterEvents
    /// </summary>
    public interface IEventCategoryCollecton
    {
    }
}

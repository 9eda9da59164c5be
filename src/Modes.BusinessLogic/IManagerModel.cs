namespace Modes.BusinessLogic
{
    /// <summary>
    /// Менеджер модели (реализует ManagerModel); через интерфейс его пока никто не вызывает
    /// </summary>
    public interface IManagerModel
    {
    }
}

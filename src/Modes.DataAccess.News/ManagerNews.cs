namespace Modes.DataAccess.News
{
    /// <summary>
    /// Менеджер новостей СО (задача новостей - отдельный выпуск)
    /// </summary>
    public class ManagerNews
    {
    }
}

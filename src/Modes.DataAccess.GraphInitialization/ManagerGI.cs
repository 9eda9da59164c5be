namespace Modes.DataAccess.GraphInitialization
{
    /// <summary>
    /// Менеджер графиков инициализации (задача НСИ - отдельный выпуск)
    /// </summary>
    public class ManagerGI
    {
    }

    /// <summary>
    /// График инициализации (задача НСИ - отдельный выпуск)
    /// </summary>
    public class PowerPlanMod
    {
    }
}

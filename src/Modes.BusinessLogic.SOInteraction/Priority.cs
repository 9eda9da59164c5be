namespace Modes.BusinessLogic.SOInteraction
{
    /// <summary>
    /// Приоритет задачи пула: при одном времени запуска раньше выполняется меньшее значение
    /// </summary>
    public enum Priority
    {
        Forced = 0,
        SendMaket = 1,
        Schedule = 2
    }
}

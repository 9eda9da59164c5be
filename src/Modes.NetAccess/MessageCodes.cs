namespace Modes.NetAccess
{
    /// <summary>
    /// Коды событий пула соединений со шлюзом СО (MEvent.Id): ПГ - категория 7 (8xx), обратный ход - категория 8 (9xx)
    /// </summary>
    public enum MessageCodes
    {
        mcPG119_ActualPlanResult = 856,
        mcBack954_VersionGraphicsBackAvalible = 954,
        mcBack955_VersionGraphicsBackNotAvalible = 955
    }
}

namespace Modes
{
    /// <summary>
    /// Названия задач планирования для сообщений пользователю
    /// </summary>
    public static class ModesUtils
    {
        public static string ModesTaskToString(ModesTaskType task)
        {
            switch (task)
            {
                case ModesTaskType.Vsvgo:
                    return "ВСВГО";
                case ModesTaskType.Rsv:
                    return "РСВ";
                case ModesTaskType.Ou:
                    return "ОУ";
                // Tasks other than the three stages fall back to the member name, for example
                // "Salo" for ModesTaskType.Salo.
                default:
                    return task.ToString();
            }
        }
    }

    /// <summary>
    /// Способ отправки макета в СО: через шлюз, по почте или через шлюз и по почте
    /// </summary>
    public enum SendType
    {
        SO = 0,
        MAIL = 1,
        BothWithMail = 2
    }
}

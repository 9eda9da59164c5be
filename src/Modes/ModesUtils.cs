namespace Modes
{
    /// <summary>
    /// Служебные преобразования
    /// </summary>
    public static class ModesUtils
    {
        public static string ModesTaskToString(ModesTaskType task)
        {
            return task == ModesTaskType.VSVGO ? "ВСВГО" : task == ModesTaskType.RSV ? "РСВ" : task == ModesTaskType.OU ? "ОУ" : ((int)task).ToString();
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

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
                default:
                    return task.ToString();
            }
        }

        public static string ModesTaskToShortString(ModesTaskType task)
        {
            return ModesTaskToString(task);
        }
    }
}

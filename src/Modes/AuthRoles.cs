namespace Modes
{
    /// <summary>
    /// Роли авторизации; имя члена в нижнем регистре - имя роли в базе данных (aspnet_Roles.RoleName)
    /// </summary>
    public enum AuthRoles
    {
        /// <summary>
        /// Renaming a member changes the role it maps to. Values are implicit (admin = 0, adminsys
        /// = 1 and so on), so inserting a member renumbers every member after it.
        /// </summary>
        admin,
        adminsys,
        /// <summary>
        /// Планирование станции на этапе ModesTaskType.Ou
        /// </summary>
        PlanControlPS,
        /// <summary>
        /// Планирование станции на этапе ModesTaskType.Rsv
        /// </summary>
        PlanTDM,
        /// <summary>
        /// Планирование станции на этапе ModesTaskType.Vsvgo
        /// </summary>
        PlanPPD,
        /// <summary>
        /// Просмотр (участник бизнес-процесса без права планирования)
        /// </summary>
        NetworkUser,
        /// <summary>
        /// Настройка бизнес-процессов станций, которыми управляет пользователь
        /// </summary>
        SetProgram,
        /// <summary>
        /// Настройка всех бизнес-процессов
        /// </summary>
        BPConfig
    }
}

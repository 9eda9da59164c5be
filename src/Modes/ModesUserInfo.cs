using System;
using System.Collections.Generic;
using System.Linq;

namespace Modes
{
    /// <summary>
    /// Пользователь для проверки прав: логин, описание, роли и станции, которыми он управляет
    /// (по карточке пользователя AdapterSecurity)
    /// </summary>
    public class ModesUserInfo
    {
        private readonly string[] roles;
        private readonly Dictionary<int, List<string>> excludeRoles;

        public ModesUserInfo(Common.CardUser user)
        {
            Login = user.UserLogin;
            Description = user.Description;
            roles = user.Roles ?? new string[0];
            excludeRoles = user.ExcludeRoles ?? new Dictionary<int, List<string>>();
            ControlledStations = new List<int>(user.ControlledStations ?? new int[0]);
        }

        public string Login { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Станции (inner), которыми управляет пользователь
        /// </summary>
        public List<int> ControlledStations { get; private set; }

        /// <summary>
        /// У пользователя есть роль (имя роли - имя члена AuthRoles без учёта регистра)
        /// </summary>
        public bool IsRoles(AuthRoles role)
        {
            return roles.Contains(role.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// У пользователя есть роль на станции: он управляет станцией, роль у него есть и на этой станции не снята
        /// </summary>
        public bool IsRoles(int stationInner, AuthRoles role)
        {
            List<string> excluded;
            return ControlledStations.Contains(stationInner) && IsRoles(role)
                && !(excludeRoles.TryGetValue(stationInner, out excluded) && excluded.Contains(role.ToString(), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// У пользователя есть роль задачи на станции (ВСВГО - PlanPPD, РСВ - PlanTDM, ОУ - PlanControlPS)
        /// </summary>
        public bool IsRoles(int idInner, ModesTaskType task)
        {
            return IsRoles(idInner, task == ModesTaskType.Vsvgo ? AuthRoles.PlanPPD : task == ModesTaskType.Rsv ? AuthRoles.PlanTDM : AuthRoles.PlanControlPS);
        }
    }
}

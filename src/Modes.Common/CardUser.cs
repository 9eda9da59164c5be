using System.Collections.Generic;

namespace Modes.Common
{
    /// <summary>
    /// Карточка пользователя: учётные данные, роли, станции, которыми он управляет, и роли, снятые с него на станциях
    /// </summary>
    public class CardUser
    {
        public CardUser(string userLogin, int userId, string name, string description, string email, string phone,
            string comment, string password, bool isLocalUser)
        {
            UserLogin = userLogin;
            UserId = userId;
            Name = name;
            Description = description;
            Email = email;
            Phone = phone;
            Comment = comment;
            Password = password;
            IsLocalUser = isLocalUser;
        }

        public string UserLogin { get; private set; }
        public int UserId { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Email { get; private set; }
        public string Phone { get; private set; }
        public string Comment { get; private set; }
        public string Password { get; private set; }
        public bool IsLocalUser { get; private set; }

        /// <summary>
        /// Имена ролей
        /// </summary>
        public string[] Roles { get; set; }

        /// <summary>
        /// Станции (inner), которыми управляет пользователь
        /// </summary>
        public int[] ControlledStations { get; set; }

        /// <summary>
        /// Роли, снятые с пользователя, по станциям (inner)
        /// </summary>
        public Dictionary<int, List<string>> ExcludeRoles { get; set; }
    }
}

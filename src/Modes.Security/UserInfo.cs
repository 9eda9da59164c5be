/*
 * One user as filled by AspSqlRoleProvider.ReadUsers. UserId is the numeric id column, not the
 * guid key. NULL text columns become null, and Roles holds the user's RoleInfo objects in
 * role-name order.
 */
using System.Collections.Generic;

namespace Modes.Security
{
    /// <summary>
    /// Пользователь в хранилище ролей (aspnet_Users) с его ролями
    /// </summary>
    public class UserInfo
    {
        public int UserId { get; set; }
        public string UserLogin { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Comment { get; set; }
        public string Password { get; set; }
        public bool IsLocalUser { get; set; }
        public IList<RoleInfo> Roles { get; set; }
    }
}

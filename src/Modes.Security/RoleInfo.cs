using System.Collections.Generic;

namespace Modes.Security
{
    /// <summary>
    /// Роль в хранилище ролей (aspnet_Roles)
    /// </summary>
    public class RoleInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IEnumerable<string> Functions { get; set; }
    }
}

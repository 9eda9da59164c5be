namespace Modes
{
    /// <summary>
    /// Роли авторизации; имя члена в нижнем регистре - имя роли в базе данных (aspnet_Roles.RoleName)
    /// </summary>
    public enum AuthRoles
    {
        admin,
        adminsys
    }
}

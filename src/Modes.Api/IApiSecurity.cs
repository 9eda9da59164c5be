namespace Modes.Api
{
    /// <summary>
    /// Изменились права пользователей: логины тех, чьи права изменились
    /// </summary>
    public delegate void SecurityUpdate(string[] names);

    /// <summary>
    /// Пользователи и роли (AdapterSecurity)
    /// </summary>
    public interface IApiSecurity
    {
        /// <summary>
        /// Карточки пользователей по логинам; на месте неизвестного логина - null
        /// </summary>
        Common.CardUser[] GetUsersByLogin(string[] logins);
    }
}

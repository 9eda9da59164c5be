namespace Renteza.Modes.Event.Filtration
{
    /// <summary>
    /// Вид запроса событий в IManagerEvents.GetEventsByFilter (члены в коде не называются)
    /// </summary>
    public enum EventRequestType
    {
    }
}

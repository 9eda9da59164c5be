using System;
using System.Data;
using Renteza.Modes.Event.Filtration;

namespace Modes.DataAccess
{
    /// <summary>
    /// Журнал событий: справочник событий, чтение событий по фильтру и периоду, запись событий
    /// </summary>
    public interface IManagerEvents
    {
        DataSet GetMetaEvents();
        EventsDataSet GetEventsByFilter(int[] idsEvent, EventRequestType requestType, DateTime dtFrom, DateTime dtTo);
        bool AddEvents(EventsDataSet events);
    }
}

/*
 * Drives AdapterEvents over ManagerEventsSql against the event catalogue that ships with the
 * database. The constructor truncates the event tables, so every read sees only the events the
 * current test wrote. Write creates an event by type, fills the common fields and any subclass
 * fields through the callback, and asserts that AddEvent stored it. Read asks for events by type
 * ids and period with the default request type. One test goes through ModesApi and AdapterSecurity
 * instead, to check the facade path and role assignment.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.Common;
using Modes.DataAccess;
using Modes.NetAccess;
using Renteza.Modes.Event.Filtration;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Журнал событий: справочник, создание события по типу, запись, чтение по фильтру типов и периоду
    /// </summary>
    [Collection("db")]
    public class EventsTests
    {
        private static readonly DateTime Day = TestDatabase.Day;

        // справочник событий - из src/Modes.DataAccess/Data.sql (scripts/db)
        private readonly TestDatabase _base = new TestDatabase();
        private readonly Database _db;
        private readonly AdapterEvents _events;

        public EventsTests()
        {
            _db = _base.Db;
            // RESTART IDENTITY also resets the event ids for each test.
            _db.ExecuteNonQuery(_db.GetSqlStringCommand("TRUNCATE modes_eventparams, modes_event RESTART IDENTITY"));
            _events = new AdapterEvents(new ManagerEventsSql(_db));
        }

        private MEvent Write(EventType type, string message, DateTime date, Action<MEvent> fill = null)
        {
            // CreateEventById chooses the subclass and the name from the type, so callers cast the
            // result to fill type-specific fields.
            MEvent e = _events.CreateEventById(type, message);
            e.User = "operator";
            e.Host = "arm-1";
            e.Date = date;
            if (fill != null)
            {
                fill(e);
            }
            Assert.True(_events.AddEvent(e));
            return e;
        }

        private List<MEvent> Read(int[] ids, DateTime from, DateTime to)
        {
            // A null id array means no type filter, and an empty array matches nothing, as the
            // first test checks.
            return _events.GetEventsByFilter(ids, default(EventRequestType), from, to);
        }

        [Fact]
        public void EventCreatedByTypeIsWrittenAndReadBackByFilterAndPeriod()
        {
            Guid mrid = Guid.NewGuid();
            // The third event lies two days after Day, outside the one-day period of the filtered
            // read, so only the maket import matches ids 201 and 202. Its Sender was never set and
            // reads back as an empty string.
            Write(EventType.ImportModelMarket, "Получен макет", Day.AddHours(1), e =>
            {
                MEventMaket m = (MEventMaket)e;
                m.DTTarget = Day;
                m.Task = 1;
                m.Layer = 3;
                m.Mrid = mrid;
            });
            Write(EventType.ImportNSI, "НСИ", Day.AddHours(2), e =>
            {
                ((MEventNSIInfo)e).Tables = new[] { "MODES_Objects", "MODES_ConstVal" };
                ((MEventNSIInfo)e).DTTarget = Day;
            });
            Write(EventType.ExportModelMarket, "Вне периода", Day.AddDays(2));

            MEventMaket read = (MEventMaket)Read(new[] { 201, 202 }, Day, Day.AddDays(1)).Single();
            Assert.Equal(EventType.ImportModelMarket, read.Id);
            Assert.Equal("Импорт макета", read.Name);
            Assert.Equal("Получен макет", read.Message);
            Assert.Equal("operator", read.User);
            Assert.Equal("arm-1", read.Host);
            Assert.Equal(Day.AddHours(1), read.Date);
            Assert.Equal(Day, read.DTTarget);
            Assert.Equal(1, read.Task);
            Assert.Equal(3, read.Layer);
            Assert.Equal("", read.Sender);
            Assert.Equal(mrid, read.Mrid);

            // With no type filter and a three-day period, all three events come back in date
            // order, and the NSI event keeps its table list.
            List<MEvent> all = Read(null, Day, Day.AddDays(3));
            Assert.Equal(new[] { 201, 101, 202 }, all.Select(n => n.Id));
            Assert.Equal(new[] { "MODES_Objects", "MODES_ConstVal" }, ((MEventNSIInfo)all[1]).Tables);
            Assert.Empty(Read(new int[0], Day, Day.AddDays(3)));
        }

        [Fact]
        public void EventClassAndNameComeFromTypeAndCatalogue()
        {
            // GW_Error is built as MEventMaket with its catalogue name; a type with no event class
            // throws an exception that names the type.
            MEvent gw = _events.CreateEventById(EventType.GW_Error, "шлюз");
            Assert.IsType<MEventMaket>(gw);
            Assert.Equal("Ошибка шлюза", gw.Name);
            Assert.Equal("шлюз", gw.Message);
            Assert.IsType<MEventUserAccess>(_events.CreateEventById(EventType.PasswordChange, null));
            Assert.IsType<MEventNSIInfo>(_events.CreateEventById(EventType.ImportNSI, null));

            // тип, для которого нет класса события
            Exception error = Assert.Throws<Exception>(() => _events.CreateEventById(EventType.ChangeMaketState_LockMaket, null));
            Assert.Contains(EventType.ChangeMaketState_LockMaket.ToString(), error.Message);
        }

        [Fact]
        public void AddEventSkipsTypesOutsideCatalogueAnd456()
        {
            // Type 999 is outside the catalogue, so AddEvent returns false. 456 reports success
            // but nothing is written, as the read over two years finds nothing.
            Assert.False(_events.AddEvent(new MEventUserAccess(999) { Date = Day }));
            Assert.True(_events.AddEvent(new MEventUserAccess(456) { Date = Day, UserAffected = "operator" }));
            Assert.Empty(Read(null, Day.AddYears(-1), Day.AddYears(1)));
        }

        /// <summary>
        /// База, как её строит scripts/db: событие, которое шлёт сервер (ошибка НСИ), записано в журнал через фасад,
        /// а пользователь получает роль admin через SetUsers
        /// </summary>
        [Fact]
        public void ShippedCatalogueJournalsServerEventsAndShippedRolesGiveAdmin()
        {
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.ConnectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(_db.ConnectionString, _db, catalog, "Modes.Tests", 30);
            AdapterOptions options = new AdapterOptions(_base.Options);
            AdapterBusinessProcesses bp = new AdapterBusinessProcesses(new BusinessProcessesManagerSql(_db), security, options, _base.MaketList, null);
            ModesApi api = new ModesApi(new ModesUserInfo(security.GetUserByLogin("operator")), _base.Model, _base.MaketList, _events, security,
                null, null, null, null, null, options, bp);
            // GenerateEvent journals the event with the API's user, operator, although the event
            // itself set no user.
            api.GenerateEvent(new MEventNSIInfoGW(757) { SubSystem = "WrongEQ", Version = Day, Message = "Оборудование не в лицензии" });
            bp.Stop();

            MEventNSIInfoGW read = (MEventNSIInfoGW)Read(null, Day.AddDays(-2), Day.AddDays(1)).Single();
            Assert.Equal(new object[] { "Ошибка НСИ", "WrongEQ", Day, "operator" }, new object[] { read.Name, read.SubSystem, read.Version, read.User });

            // SetUsers with the role name admin makes chief an admin through the roles the
            // database ships with.
            security.SetUsers(new[] { new CardUser("chief", 0, "Начальник", null, null, null, null, "pw", false) { Roles = new[] { "admin" } } });
            Assert.True(security.IsUserAdmin("chief"));
        }

        [Fact]
        public void StoredEventIsReadAsTheClassOfItsCategory()
        {
            // A null message comes back as an empty string, and UserAffected survives the round
            // trip in the class of its category.
            Write(EventType.PasswordChange, null, Day, e => ((MEventUserAccess)e).UserAffected = "dispatcher");

            MEventUserAccess read = (MEventUserAccess)Read(new[] { 401 }, Day, Day).Single();
            Assert.Equal("dispatcher", read.UserAffected);
            Assert.Equal("", read.Message);
            Assert.Equal("Смена пароля", read.Name);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.BusinessLogic;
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

        // Категории 0 (НСИ), 1 (макеты), 3 (пользователи); тип 456 - в справочнике, но не пишется
        private const string Seed = @"
TRUNCATE modes_eventparams, modes_event, modes_eventtypeparams, modes_eventtypes, modes_eventcategories RESTART IDENTITY;
INSERT INTO modes_eventcategories VALUES (0,'НСИ'), (1,'Макеты'), (3,'Пользователи');
INSERT INTO modes_eventtypes VALUES (101,0,'Импорт НСИ'), (201,1,'Импорт макета'), (202,1,'Экспорт макета'), (215,1,'Ошибка шлюза'),
    (401,3,'Смена пароля'), (456,3,'Вход');
INSERT INTO modes_eventtypeparams VALUES (101,1,'Tables',true,'таблицы'), (101,2,'NsiType',false,NULL), (101,3,'DTTarget',false,NULL),
    (201,1,'DTTarget',false,NULL), (201,2,'Task',false,NULL), (201,3,'Layer',false,NULL), (201,4,'Sender',false,NULL), (201,5,'Mrid',false,NULL),
    (202,1,'DTTarget',false,NULL), (202,2,'Task',false,NULL), (202,3,'Layer',false,NULL), (202,4,'Sender',false,NULL), (202,5,'Mrid',false,NULL),
    (215,1,'DTTarget',false,NULL), (215,2,'Task',false,NULL), (215,3,'Layer',false,NULL), (215,4,'Sender',false,NULL), (215,5,'Mrid',false,NULL),
    (401,7,'UserAffected',false,NULL), (456,7,'UserAffected',false,NULL);";

        private readonly Database _db;
        private readonly AdapterEvents _events;

        public EventsTests()
        {
            _db = new TestDatabase().Db;
            _db.ExecuteNonQuery(_db.GetSqlStringCommand(Seed));
            _events = new AdapterEvents(new ManagerEventsSql(_db));
        }

        private MEvent Write(EventType type, string message, DateTime date, Action<MEvent> fill = null)
        {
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
            return _events.GetEventsByFilter(ids, default(EventRequestType), from, to);
        }

        [Fact]
        public void EventCreatedByTypeIsWrittenAndReadBackByFilterAndPeriod()
        {
            Guid mrid = Guid.NewGuid();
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

            List<MEvent> all = Read(null, Day, Day.AddDays(3));
            Assert.Equal(new[] { 201, 101, 202 }, all.Select(n => n.Id));
            Assert.Equal(new[] { "MODES_Objects", "MODES_ConstVal" }, ((MEventNSIInfo)all[1]).Tables);
            Assert.Empty(Read(new int[0], Day, Day.AddDays(3)));
        }

        [Fact]
        public void EventClassAndNameComeFromTypeAndCatalogue()
        {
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
            Assert.False(_events.AddEvent(new MEventUserAccess(EventType.RoleChange) { Date = Day }));
            Assert.True(_events.AddEvent(new MEventUserAccess(456) { Date = Day, UserAffected = "operator" }));
            Assert.Empty(Read(null, Day.AddYears(-1), Day.AddYears(1)));
        }

        [Fact]
        public void StoredEventIsReadAsTheClassOfItsCategory()
        {
            Write(EventType.PasswordChange, null, Day, e => ((MEventUserAccess)e).UserAffected = "dispatcher");

            MEventUserAccess read = (MEventUserAccess)Read(new[] { 401 }, Day, Day).Single();
            Assert.Equal("dispatcher", read.UserAffected);
            Assert.Equal("", read.Message);
            Assert.Equal("Смена пароля", read.Name);
        }
    }
}

/*
 * Tests request handling through AdapterZVK and the equipment lookups it relies on. ZvkEquipment
 * is an xUnit class fixture created once for ZvkTests. It seeds the database, replaces the object
 * types and objects with its own hierarchy, and prepares both equipment utilities. Each ZvkTests
 * instance then truncates and reseeds only the request tables and options, and builds a new
 * AdapterZVK over the shared utilities. Tests can therefore add, change and delete requests and
 * mappings, while the equipment tree stays fixed for the whole class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Оборудование для заявок в виде, которого ждёт UtilityEquipments53500 (тип 1 - станция, неделимый):
    /// зона 0 - ГЭС-1 (100) / Секция 1 (110) / ГА-1 (111); зона 1 - ТЭЦ-2 (200) / Т-1 (201);
    /// ГА-2 (300) в трёх версиях (2003-2004 под ТЭЦ-2, с 2005 под Секцией 1, с 2006 под ТЭЦ-2); Резерв (400) без вышестоящего.
    /// Справочники готовятся один раз (PrepEquipments ждёт 2 с)
    /// </summary>
    public class ZvkEquipment
    {
        /// <summary>
        /// The fixture's own TestDatabase is seeded first, and its objects are then overwritten.
        /// The utilities are prepared only after that overwrite, so they see this hierarchy and not
        /// the base seed's.
        /// </summary>
        public ZvkEquipment()
        {
            Base = new TestDatabase();
            // Rows with inner 300 are versions of one unit: they share the inner value and differ
            // in parent and live dates. The inner-400 row has no higher. idarea is 0 or 1, and the
            // time-zone test relies on it.
            Base.Db.ExecuteNonQuery(Base.Db.GetSqlStringCommand(@"TRUNCATE modes_objects, modes_objecttypes RESTART IDENTITY;
INSERT INTO modes_objecttypes VALUES (1,'station','Станция','st',true,1,NULL), (2,'section','Секция','sec',false,1,NULL),
    (3,'gen','Генератор','gen',false,1,NULL);
INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1, dtlive2) VALUES
    (1,100,1,'ГЭС-1','Станция 1',1,NULL,0,'2000-01-01',NULL), (2,110,1,'Секция 1','Секция 1',2,100,0,'2000-01-01',NULL),
    (3,111,1,'ГА-1','Агрегат 1',3,110,0,'2000-01-01',NULL), (4,200,2,'ТЭЦ-2','Станция 2',1,NULL,1,'2000-01-01',NULL),
    (5,201,1,'Т-1','Турбина 1',3,200,1,'2000-01-01',NULL), (6,300,2,'ГА-2','Агрегат 2 (2003)',3,200,0,'2003-01-01','2004-01-01'),
    (7,300,2,'ГА-2','Агрегат 2 (2005)',3,110,0,'2005-01-01',NULL), (8,300,2,'ГА-2','Агрегат 2 (2006)',3,200,0,'2006-01-01',NULL),
    (9,400,1,'Резерв','Резерв',3,NULL,0,'2000-01-01',NULL)"));
            U53500 = new UtilityEquipments53500();
            U53500.PrepEquipments(Base.Metadata, Base.Equipment);
            U53101 = new UtilityEquipments53101();
            // U53101 gets its own equipment manager built with ModelType.Model53101, while U53500
            // uses the fixture database's So-type manager.
            U53101.PrepEquipments(Base.Metadata, new ManagerEquipmentSql(Base.Db, ModelType.Model53101));
        }

        public TestDatabase Base { get; private set; }
        public UtilityEquipments53500 U53500 { get; private set; }
        public UtilityEquipments53101 U53101 { get; private set; }
    }

    /// <summary>
    /// Заявки на ремонт (AdapterZVK над ManagerZVKSql): чтение, запись, связь оборудования, справочник оборудования
    /// </summary>
    [Collection("db")]
    public class ZvkTests : IClassFixture<ZvkEquipment>
    {
        /// <summary>
        /// From is the system instant of a local midnight; To is used without conversion.
        /// </summary>
        private static readonly DateTime From = TimeConverter.LocalHqToSystemEx(new DateTime(2026, 12, 10));
        private static readonly DateTime To = new DateTime(2026, 12, 31);
        private readonly ZvkEquipment _eq;
        private readonly AdapterZVK _zvk;

        public ZvkTests(ZvkEquipment eq)
        {
            _eq = eq;
            // The options rows give offsets of 3 and 7, which AddZVK applies per area. The object
            // map links device 5001 to inner 111 and 5002 to inner 201, each with its own model
            // type. Request 3's plan dates lie after To, so the date filters return only requests
            // 1 and 2. Request 2 has no plan dates, only need-repair dates.
            _eq.Base.Db.ExecuteNonQuery(_eq.Base.Db.GetSqlStringCommand(@"TRUNCATE modes_zvkbody, modes_zvkobjectsmap, modes_zvkparamsmap,
    modes_zvkcategory, modes_zvkuserstate, modes_zvkworkstate, modes_zvkrepairtype, modes_zvkrepairtypemapping, modes_options RESTART IDENTITY;
INSERT INTO modes_zvkcategory VALUES (1,'A','Аварийная'), (2,'P','Плановая');
INSERT INTO modes_zvkuserstate VALUES (1,'new','Новая'), (2,'agreed','Согласована');
INSERT INTO modes_zvkworkstate VALUES (1,'open','Открыта'), (2,'closed','Закрыта');
INSERT INTO modes_zvkrepairtype VALUES (1,'TR','Текущий ремонт'), (2,'KR',NULL);
INSERT INTO modes_zvkrepairtypemapping VALUES (3,5,'TR','Ремонт');
INSERT INTO modes_zvkobjectsmap (deviceid, ident, idinnerequipment, modeltype) VALUES (5001,'ПК ГА-1',111,5), (5002,'ПК Т-1',201,4);
INSERT INTO modes_zvkparamsmap VALUES ('Power',true,'P',1);
INSERT INTO modes_options VALUES ('zvkTimeZone','3'), ('zvkTimeZone2','7');
INSERT INTO modes_zvkbody (id, idinnerequipment, modeltype, deviceid, repairtype, writedate, selfnumber, aliennumber, userstate, workstate,
    createdate, plandatebegin, plandateend, needrepairdatebegin, needrepairdateend, enterprisename, zvkcategory, devicetypeid, power) VALUES
    (1,111,5,5001,1,'2026-12-01',1,101,1,1,'2026-12-01','2026-12-10 05:00','2026-12-12 05:00',NULL,NULL,'ПМЭС',1,0,120.6),
    (2,201,4,5002,2,'2026-12-01',2,102,2,2,'2026-12-01',NULL,NULL,'2026-12-11','2026-12-12',NULL,2,0,NULL),
    (3,111,5,5001,1,'2026-12-01',3,103,1,1,'2026-12-01','2027-02-01','2027-02-02',NULL,NULL,'ПМЭС',1,0,NULL)"));
            // A new adapter and ZVK manager per test, over the fixture's shared utilities and the
            // options manager.
            _zvk = new AdapterZVK(new ManagerZVKSql(_eq.Base.Db), _eq.U53500, _eq.U53101, _eq.Base.Options);
        }

        /// <summary>
        /// Заявка с местными плановыми датами 15.12.2026 - 16.12.2026
        /// </summary>
        private void Add(int id, int device, string userState)
        {
            DateTime created = new DateTime(2026, 12, 5);
            // Calling again with the same id updates that request instead of adding a new one. The
            // id also fills a later numeric argument, and 100 plus the id fills the one after it.
            _zvk.AddZVK(id, device, 1, created, id, 100 + id, userState, "open", "в работе", created, new DateTime(2026, 12, 15),
                new DateTime(2026, 12, 16), null, null, null, null, null, null, "ПМЭС", 1, null, 0, "Ремонт", null, null, null, null, null,
                50, 10, null);
        }

        [Fact]
        public void ReadsRequestsByIdRangeFilterAndSubsystem()
        {
            ZVK zvk = _zvk.GetZVK(1);
            // The modes text joins station and unit descriptions with a backslash. The ZVK text
            // joins the enterprise name and the device ident.
            Assert.Equal(@"Станция 1\Агрегат 1", zvk.EquipmentModes);
            Assert.Equal(@"ПМЭС\ПК ГА-1", zvk.EquipmentZVK);
            // RepairType is the name from the mapping row for code TR; the description comes from
            // the repair type table.
            Assert.Equal("Ремонт", zvk.RepairType);
            Assert.Equal("Текущий ремонт", zvk.RepairTypeDescription);
            Assert.Equal(new DateTime(2026, 12, 10, 5, 0, 0), zvk.DtFrom);
            // The stored power 120.6 reads back as 120, so the fraction is dropped, not rounded.
            Assert.Equal(120, zvk.Power);
            Assert.Null(_zvk.GetZVK(99));

            Assert.Equal(new[] { 1, 2 }, _zvk.GetZVKByFilter(From, To, null, null, null, null, null, null).Select(n => n.Id));
            // For the request on inner 201, the modes text is only the station description,
            // without the unit.
            ZVK t1 = _zvk.GetZVKByFilter(From, To, null, new List<int> { 201 }, null, null, null, null).Single();
            Assert.Equal("Станция 2", t1.EquipmentModes);
            Assert.Empty(_zvk.GetZVKByFilter(From, To, ModelType.Model53500, null, null, null, new List<int> { 2 }, null));
            Assert.Single(_zvk.GetZvks(From, To, ModelType.Model53101).MODES_zvkBody);

            Assert.Equal(1, _zvk.GetZVK53500ByFilter(From, To).Single().Id);
            // The header's DtFrom and DtTo come from the need-repair dates when the plan dates are
            // null. RepairType is the code "KR" even though its description is NULL.
            ZVKHeader header = _zvk.GetZVK53101ByFilter(From, To).Single();
            Assert.Equal(new DateTime(2026, 12, 11), header.DtFrom);
            Assert.Equal(new DateTime(2026, 12, 12), header.DtTo);
            Assert.Equal("Станция 2", header.EquipmentModes);
            Assert.Equal("KR", header.RepairType);
            Assert.Equal("Согласована", header.UserStateDescription);
        }

        [Fact]
        public void ReadsDictionariesAndEquipmentNames()
        {
            Assert.Equal("Согласована", _zvk.GetUserState(2));
            // An unknown id, or a NULL description (repair type 2), gives "Не определено".
            Assert.Equal("Не определено", _zvk.GetUserState(9));
            Assert.Equal("Аварийная", _zvk.GetCategory(1));
            Assert.Equal("Текущий ремонт", _zvk.GetRepairType(1));
            Assert.Equal("Не определено", _zvk.GetRepairType(2));
            Assert.Equal(@"ПМЭС\ПК Т-1", _zvk.GetZvkEquipment("ПМЭС", 201, (int)ModelType.Model53101, 5002));
        }

        /// <summary>
        /// Местные даты заявки переводятся в системное время смещением синхронной зоны оборудования:
        /// зона 0 - zvkTimeZone (3 ч), зона 1 - zvkTimeZone2 (7 ч), и для 53500, и для 53101
        /// </summary>
        [Fact]
        public void AddZVKConvertsDatesByTheZoneOfTheEquipment()
        {
            Add(10, 5001, "new");
            Add(11, 5002, "new");

            // Worked numbers: device 5001 maps to inner 111 in area 0, so the local plan begin of
            // day 15 at 00:00 minus 3 hours gives day 14 at 21:00.
            Assert.Equal(new DateTime(2026, 12, 14, 21, 0, 0), _zvk.GetZVK(10).PlanDateBegin);
            ZVK zvk53101 = _zvk.GetZVK(11);
            Assert.Equal(ModelType.Model53101, zvk53101.ModelTypeEquipment);
            // Device 5002 maps to inner 201 in area 1, so 7 hours are subtracted: day 15 at 00:00
            // becomes day 14 at 17:00, and the end of day 16 becomes day 15 at 17:00.
            Assert.Equal(new DateTime(2026, 12, 14, 17, 0, 0), zvk53101.PlanDateBegin);
            Assert.Equal(new DateTime(2026, 12, 15, 17, 0, 0), zvk53101.DtTo);
        }

        [Fact]
        public void AddZVKUpdatesByIdAndDeleteZVKRemoves()
        {
            Add(10, 5001, "new");
            Add(10, 5001, "agreed");
            Assert.Equal("agreed", _zvk.GetZVK(10).UserState);
            // Three requests: seeded 1 and 2 plus request 10, which was updated rather than
            // duplicated.
            Assert.Equal(3, _zvk.GetZVKByFilter(From, To, null, null, null, null, null, null).Count);

            // An unknown user-state code throws a plain Exception naming UserState; deleting an id
            // that is no longer stored also throws.
            Exception ex = Assert.Throws<Exception>(() => Add(12, 5001, "unknown"));
            Assert.Contains("UserState", ex.Message);

            _zvk.DeleteZVK(10);
            Assert.Null(_zvk.GetZVK(10));
            Assert.Throws<Exception>(() => _zvk.DeleteZVK(10));
        }

        /// <summary>
        /// Новая связь оборудования сразу видна записи заявки (кэш связей сбрасывается), удалённая связь убрана
        /// </summary>
        [Fact]
        public void ObjectsMapIsReadWrittenAndReloadedForAddZVK()
        {
            ZVKParamsMapItem param = _zvk.GetZVKParamsMap().Single();
            Assert.Equal("Power", param.AttrZVK);
            Assert.Equal("P", param.NameParam);
            Assert.True(param.Autofill);

            IList<ZVKObjectMap> map = _zvk.GetZVKObjectsMap();
            Assert.Equal(new[] { 5001, 5002 }, map.Select(n => n.DeviceId));
            // A device with no object-map row is rejected with a message containing "не связано".
            Assert.Contains("не связано", Assert.Throws<Exception>(() => Add(12, 5003, "new")).Message);

            map[1].Deleted = true;
            map.Add(new ZVKObjectMap { DeviceId = 5003, Ident = "ПК Секция 1", IdInnerEquipment = 110, ModelType = ModelType.Model53500 });
            // A single call both deletes the entry marked Deleted and inserts the new one.
            _zvk.SetZVKObjectsMap(map);

            Assert.Equal(new[] { 5001, 5003 }, _zvk.GetZVKObjectsMap().Select(n => n.DeviceId));
            // The new mapping works for AddZVK right away in the same adapter.
            Add(12, 5003, "new");
            ZVK zvk = _zvk.GetZVK(12);
            Assert.Equal(@"ПМЭС\ПК Секция 1", zvk.EquipmentZVK);
            // For a section, the modes text is the station description joined with the section
            // description.
            Assert.Equal(@"Станция 1\Секция 1", zvk.EquipmentModes);
        }

        /// <summary>
        /// Неделимый предок; версия, живая на дату: первая по дате начала (версии отсортированы при подготовке),
        /// а если живой нет - ближайшая будущая; корень без вышестоящего - не станция
        /// </summary>
        [Fact]
        public void UtilityEquipmentsFindAncestorsAndLiveVersions()
        {
            UtilityEquipments53500 u = _eq.U53500;
            DateTime day = TestDatabase.Day;
            // The indivisible ancestor of unit 111 is station 100.
            Assert.Equal(100, u.GetInfrangeObjByIdInnerEquip(111, day));
            // When both later versions of inner 300 are live, the one with the earliest start
            // wins; it sits under section 110 and so under station 100.
            Assert.Equal(100, u.GetLiveInfrangeObjByIdInnerEquip(300, new DateTime(2007, 1, 1)));
            // No version is live yet at this date, so the nearest future version is used, which
            // sits under station 200.
            Assert.Equal(200, u.GetLiveInfrangeObjByIdInnerEquip(300, new DateTime(2002, 1, 1)));
            // The method without Live in its name returns null for the same unit and date where
            // the Live one finds 100.
            Assert.Null(u.GetInfrangeObjByIdInnerEquip(300, new DateTime(2007, 1, 1)));
            Assert.Equal("Агрегат 2 (2003)", u.GetEquipmentDescriptionByInner(300, new DateTime(2003, 6, 1)));
            Assert.Equal(1, _eq.U53101.GetEquipmentAreaByIdInner(201, day));
            Assert.Equal(100, u.GetParentStationInner(111, day));
            // Inner 400 has no higher and is not itself a station, so the result is -1.
            Assert.Equal(-1, u.GetParentStationInner(400, day));
        }
    }
}

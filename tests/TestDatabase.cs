/*
 * Builds a freshly seeded test database and the data managers the tests use over it. The
 * constructor connects using MODES_TEST_DB or a local default, and runs the seed after At has
 * shifted its dates to sit around Day. Only then does it create the managers; ManagerModel comes
 * last because it takes the others. DbCollection puts every class marked [Collection("db")] into
 * one xUnit collection, so those classes do not run in parallel while each of them truncates and
 * reseeds the same tables.
 */
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Modes.NetAccess;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Тестовая база (PostgreSQL из scripts/db) с данными на сутки Day: станция, секция, три агрегата (один выведен),
    /// слои, характеристики (мощность, состояние, макс. мощность, резерв с правилом отображения) и значения
    /// </summary>
    public class TestDatabase
    {
        /// <summary>
        /// Завтрашние сутки (HQ): правка не задним числом, слои суток ещё не начали действовать
        /// </summary>
        public static readonly DateTime Day = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date.AddDays(1));
        /// <summary>
        /// Day is the system-time instant of the next HQ-local midnight; converting it back gives
        /// that local midnight, which At uses as its base date.
        /// </summary>
        public static readonly DateTime LocalDay = TimeConverter.SystemToLocalHqEx(Day);

        /// <summary>
        /// Даты 2026-12-ДД текста, записанного для суток 10.12.2026, - на столько же дней от суток Day
        /// </summary>
        public static string At(string text)
        {
            // The day number is read as an offset from 10. Example: a seed date with day 09
            // becomes LocalDay minus one day, and day 12 becomes LocalDay plus two; any time
            // written after the date is left as it is. Only that year and month match the pattern,
            // so other dates in the seed stay fixed.
            return Regex.Replace(text, @"2026-12-(\d\d)", m => LocalDay.AddDays(int.Parse(m.Groups[1].Value) - 10).ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Truncating with RESTART IDENTITY clears every table the tests write. setval moves the
        /// objects id sequence to 100, so objects created later get ids above 100 and do not
        /// collide with the five seeded rows. An object's higher holds its parent's inner value:
        /// the section under 10, the units under 11. The third unit's end date falls in the shifted
        /// month, so after At it lies before Day. The last type-parameter row ends in a month At
        /// does not rewrite, so its end stays fixed.
        /// </summary>
        private const string Seed = @"
TRUNCATE modes_objects, modes_constval, modes_objecttypes, modes_objecttypes_params, modes_objecttypesparams_task,
    modes_objecttypesparams_area, modes_params, modes_valuetypes, modes_enumvalues, modes_varval, modes_layers, modes_metadataversion, modes_makets, modes_maketsaccept, modes_maketobjects,
    modes_maketvalues, modes_childmakets, modes_maketsoffline, modes_maketsacceptoffline, modes_maketobjectsoffline, modes_maketvaluesoffline,
    modes_childmaketsoffline, aspnet_usersinmap, aspnet_users, aspnet_usersinroles RESTART IDENTITY;
INSERT INTO modes_layers VALUES (2,0,'ВСВГО',0,0,0,2,NULL,NULL),
    (3,1,'РСВ',60,60,0,2,NULL,NULL), (4,2,'ОУ',120,120,0,3,NULL,NULL);
INSERT INTO modes_objecttypes VALUES (0,'station','Станция','st',true,1,'\x01'), (1,'section','Секция','sec',false,1,NULL), (2,'gen','Генератор','gen',false,1,NULL);
INSERT INTO modes_valuetypes VALUES (1,'double',NULL), (101,'status','Состояние');
INSERT INTO modes_enumvalues VALUES (1,101,'Работа',NULL,'2000-01-01',NULL), (2,101,'Ремонт',NULL,'2000-01-01',NULL);
INSERT INTO modes_params VALUES (1,'P','p',1), (2,'Статус','status',101), (3,'Pmax','pmax',1), (4,'Q','q',1);
INSERT INTO modes_objecttypes_params VALUES
    (1,2,1,false,'Мощность',1,'2000-01-01',NULL,true,false,1,NULL,NULL,false,NULL),
    (2,2,3,true,'Макс. мощность',2,'2000-01-01',NULL,false,false,1,NULL,NULL,false,NULL),
    (3,2,2,false,'Состояние',3,'2000-01-01',NULL,true,false,1,'1',0,false,NULL),
    (4,2,4,false,'Резерв',4,'2000-01-01',NULL,true,false,1,NULL,NULL,false,
        '<rules><rule idobjtype=""2"" idparam=""3"" checktype=""&gt;""><v>100</v></rule></rules>'),
    (5,0,1,false,'Мощность станции',1,'2000-01-01',NULL,true,false,1,NULL,NULL,false,NULL),
    (6,2,1,false,'Мощность (старая)',1,'2000-01-01','2026-01-01',true,false,1,NULL,NULL,false,NULL);
INSERT INTO modes_objecttypesparams_task VALUES (1,1,0,false), (2,1,1,false), (3,1,2,false), (4,3,0,false), (5,4,0,false), (6,5,0,false);
INSERT INTO modes_objecttypesparams_area VALUES (1,1,0,3600), (2,3,0,3600), (3,4,0,3600), (4,5,0,3600), (5,6,0,3600);
INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1, dtlive2) VALUES
    (1,10,1,'ГЭС-1','Станция 1',0,NULL,0,'2000-01-01',NULL),
    (2,11,1,'Секция 1','Секция 1',1,10,0,'2000-01-01',NULL),
    (3,12,1,'ГА-1','Агрегат 1',2,11,0,'2000-01-01',NULL),
    (4,13,2,'ГА-2','Агрегат 2',2,11,0,'2000-01-01',NULL),
    (5,14,3,'ГА-3','Агрегат 3',2,11,0,'2000-01-01','2026-12-01');
SELECT setval(pg_get_serial_sequence('modes_objects','id'), 100);
INSERT INTO modes_constval (idobject, idparam, value, dt) VALUES (3,3,'120','2000-01-01'), (4,3,'80','2000-01-01');
INSERT INTO modes_varval VALUES (12,1,2,1,'2026-12-09 21:00','50',false,1,NULL), (12,1,2,1,'2026-12-10 03:00','70',false,1,NULL),
    (13,1,2,1,'2026-12-09 21:00','30',false,1,NULL), (12,2,2,1,'2026-12-09 21:00','2',false,1,NULL);
INSERT INTO modes_metadataversion VALUES (0,'2026-11-01');
INSERT INTO aspnet_usersinmap VALUES ('operator', 10);
INSERT INTO aspnet_users VALUES ('00000000-0000-0000-0000-000000000001', 'operator');
INSERT INTO aspnet_usersinroles SELECT '00000000-0000-0000-0000-000000000001', roleid FROM aspnet_roles WHERE rolename = 'view_53500';";

        public TestDatabase()
        {
            // A set environment variable overrides the built-in local connection string.
            Db = new SqlDatabase(Environment.GetEnvironmentVariable("MODES_TEST_DB")
                ?? "Host=127.0.0.1;Port=5432;Database=modes;Username=modes;Password=modes");
            // At must run before execution; without it the seeded dates would not line up with
            // Day.
            DbCommand seed = Db.GetSqlStringCommand(At(Seed));
            Db.ExecuteNonQuery(seed);
            Metadata = new ManagerMetadataSql(Db);
            Equipment = new ManagerEquipmentSql(Db, ModelType.So);
            Data = new ManagerDataSql(Db);
            Options = new ManagerOptionsSql(Db);
            // Both list managers use the login "operator", which the seed inserts with role
            // view_53500 and a station-map row for station 10.
            MaketList = new ManagerMaketList(Db, ModelType.So, "operator");
            MaketListOffLine = new ManagerMaketList(Db, ModelType.OffLine, "operator");
            // ServiceClient takes both the So and OffLine lists; the model receives every manager
            // built above.
            Model = new ManagerModel(Metadata, Equipment, Data, MaketList, Options, new ServiceClient(MaketList, MaketListOffLine), Db, ModelType.So);
        }

        public Database Db { get; private set; }
        public ManagerMetadataSql Metadata { get; private set; }
        public ManagerEquipmentSql Equipment { get; private set; }
        public ManagerDataSql Data { get; private set; }
        public ManagerOptionsSql Options { get; private set; }
        public ManagerMaketList MaketList { get; private set; }
        public ManagerMaketList MaketListOffLine { get; private set; }
        public ManagerModel Model { get; private set; }
    }

    [CollectionDefinition("db")]
    public class DbCollection
    {
    }
}

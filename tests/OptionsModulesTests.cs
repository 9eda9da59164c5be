/*
 * Tests of module loading, layers, local control-centre info and the query schedule against the
 * test database. The constructor resets the modules, tasks, gateway-layer and schedule tables and
 * adds a zone 1 layer, three tasks and two gateway offsets. StoreModule writes one of two stub
 * assemblies as a binary row. LoadedStation takes the station of Day from the model with its
 * values reset to layer 0. Each test builds adapters over the database managers and asserts what
 * they return.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Modes.MdModules;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Внешние модули из MODES_Modules по дате действия (AdapterModules), слои и задачи (AdapterOptions),
    /// расписание запросов к шлюзу (AdapterSchedule) на данных в PostgreSQL
    /// </summary>
    [Collection("db")]
    public class OptionsModulesTests
    {
        private readonly TestDatabase _db = new TestDatabase();
        private static readonly DateTime Day = TestDatabase.Day;

        public OptionsModulesTests()
        {
            // modes_layers is not truncated, so layers 2 to 4 must already be present and only
            // layer 5, for zone 1, is added here. In the gateway-layer rows the middle column
            // picks which offset is set: 0 sets notify (layer 2 = 15) and 1 sets system (layer 3 =
            // 300), as the layer tests read back.
            Exec(@"TRUNCATE modes_modules, modes_tasks, modes_gatewaylayer, modes_schedule, modes_scheduleversion RESTART IDENTITY;
INSERT INTO modes_layers VALUES (5,0,'ВСВГО Сибирь',0,0,1,2,NULL,NULL);
INSERT INTO modes_tasks VALUES (0,'ВСВГО'), (1,'РСВ'), (2,'ОУ');
INSERT INTO modes_gatewaylayer VALUES (2,0,15), (3,1,300)");
        }

        private void Exec(string sql)
        {
            _db.Db.ExecuteNonQuery(_db.Db.GetSqlStringCommand(sql));
        }

        /// <summary>
        /// Сборка модуля-заглушки (версия 1 или 2) в MODES_Modules под именем name с датой действия dt
        /// </summary>
        private void StoreModule(string name, DateTime dt, int version)
        {
            // The two stub assemblies differ in assembly major version, and VersionOf reads that
            // to tell them apart.
            string file = version == 1 ? "Modes.StubModules.dll" : "Modes.StubModules.V2.dll";
            DbCommand cmd = _db.Db.GetSqlStringCommand("INSERT INTO modes_modules (name, dt, module) VALUES (@name, @dt, @module)");
            _db.Db.AddInParameter(cmd, "@name", DbType.String, name);
            _db.Db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            _db.Db.AddInParameter(cmd, "@module", DbType.Binary, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)));
            _db.Db.ExecuteNonQuery(cmd);
        }

        private static int VersionOf(object module)
        {
            return module.GetType().Assembly.GetName().Version.Major;
        }

        private IGenObject LoadedStation()
        {
            // The area 0 slice of Day must contain exactly one root object, or Single throws.
            // Every object under it is reset to layer 0 from the Modes source.
            IGenObject station = _db.Model.GetModesTimeSlice(Day, 0).GenTree.Single();
            foreach (IGenObject obj in station.GetFlatList())
            {
                obj.ResetValuesToLayer(0, ValueSource.Modes);
            }
            return station;
        }

        [Fact]
        public void CalcModuleIsChosenByValidityDateLoadedFromTableAndRuns()
        {
            StoreModule("calc", new DateTime(2026, 1, 1), 1);
            StoreModule("calc", new DateTime(2026, 12, 1), 2);
            var modules = new AdapterModules(new ManagerModulesSql(_db.Db));

            // No module is valid before the earliest stored date, so null is returned.
            Assert.Null(modules.GetModuleICalcByDay(new DateTime(2025, 6, 1)));
            ICalc older = modules.GetModuleICalcByDay(new DateTime(2026, 6, 1));
            ICalc newer = modules.GetModuleICalcByDay(Day);
            Assert.Equal(1, VersionOf(older));
            // A day with the same validity returns the same instance, so loaded modules are reused
            // rather than loaded again.
            Assert.Same(older, modules.GetModuleICalcByDay(new DateTime(2026, 1, 1)));
            Assert.Equal(2, VersionOf(newer));
            Assert.Same(newer, modules.GetModuleICalcByDay(Day.AddDays(30)));

            IGenObject station = LoadedStation();
            // Version 2 calculates on the layer-0 values. The results at indexes 0 and 6 are
            // compared.
            newer.Calculate(station);
            Assert.Equal(80.0, station.GetVarParam("P").GetValue(0));
            Assert.Equal(100.0, station.GetVarParam("P").GetValue(6));
        }

        [Fact]
        public void CheckModuleFlagsValueOverLimitAndAutofillModulesLoad()
        {
            StoreModule("check", new DateTime(2026, 1, 1), 1);
            StoreModule("autofill", new DateTime(2026, 1, 1), 1);
            var modules = new AdapterModules(new ManagerModulesSql(_db.Db));

            IGenObject station = LoadedStation();
            IGenObject ga1 = station.GetFlatList().Single(n => n.IdInner == 12);
            // Setting 130 at index 3 of the unit with inner 12 produces exactly one check result,
            // critical, at that index.
            ga1.GetVarParam("P").SetValue(3, 130.0);
            modules.GetModuleICheckByDay(Day).CheckGenObjects(new List<IGenObject> { station });

            CheckResult result = station.GetFlatList().SelectMany(n => n.CheckResults).Single();
            Assert.Same(ga1, result.GenObject);
            Assert.Equal(3, result.Index);
            Assert.Equal(CheckResultType.Critical, result.CheckResultType);

            Assert.Equal("Modes.MdModules.AutoFill", modules.GetModuleIAutoFillByDay(Day).GetType().FullName);
            Assert.Equal("Modes.MdModules.UneditableAutoFill", modules.GetModuleIUneditableAutoFillByDay(Day).GetType().FullName);
            // No calc row was stored in this test, so no calc module is found.
            Assert.Null(modules.GetModuleICalcByDay(Day));
        }

        [Fact]
        public void RefreshCachPicksUpNewlyStoredModule()
        {
            StoreModule("calc", new DateTime(2026, 1, 1), 1);
            var modules = new AdapterModules(new ManagerModulesSql(_db.Db));
            Assert.Equal(1, VersionOf(modules.GetModuleICalcByDay(Day)));

            StoreModule("calc", new DateTime(2026, 12, 1), 2);
            // The cached module is still version 1 until RefreshCach reloads the table.
            Assert.Equal(1, VersionOf(modules.GetModuleICalcByDay(Day)));
            modules.RefreshCach();
            Assert.Equal(2, VersionOf(modules.GetModuleICalcByDay(Day)));
        }

        [Fact]
        public void LayersWithGateOffsetsByAreaByIdAndTasks()
        {
            var options = new AdapterOptions(_db.Options);

            List<ModesLayer> layers = options.GetLayers();
            // The list holds the three pre-existing layers plus layer 5. The offsets come from the
            // gateway-layer rows inserted in the constructor.
            Assert.Equal(new[] { 2, 3, 4, 5 }, layers.Select(n => n.Id).OrderBy(n => n));
            Assert.Equal(15, layers.Single(n => n.Id == 2).OffsetNotify);
            Assert.Equal(300, layers.Single(n => n.Id == 3).OffsetSystem);
            Assert.Equal(new[] { 2, 3, 4 }, options.GetLayersByArea(0).Select(n => n.Id).OrderBy(n => n));
            Assert.Equal(5, options.GetLayersByArea(1).Single().Id);

            ModesLayer rsv = options.GetModesLayerById(3);
            Assert.Equal("РСВ", rsv.Name);
            Assert.Equal(60, rsv.OffsetLocal);
            // Unknown layer and task ids give null rather than an exception.
            Assert.Null(options.GetModesLayerById(99));
            Assert.Equal("ОУ", options.GetModesTaskById(2).Name);
            Assert.Null(options.GetModesTaskById(9));
        }

        [Fact]
        public void CurrentLayerAndActiveLayerDependOnDay()
        {
            var options = new AdapterOptions(_db.Options);
            List<ModesLayer> area0 = options.GetLayersByArea(0);
            // локальные смещения 0, 60, 120 минут: через 90 минут от начала суток действует РСВ
            DateTime started90 = DateTime.UtcNow.AddMinutes(-90);

            Assert.Equal(3, CurrentLayerUtil.GetCurrentLayer(started90, area0, LayerOffset.Local).Id);
            // Two days in the past the last layer, 4, applies. Two days ahead the first layer, 2,
            // applies.
            Assert.Equal(4, CurrentLayerUtil.GetCurrentLayer(DateTime.UtcNow.AddDays(-2), area0, LayerOffset.Local).Id);
            Assert.Equal(2, CurrentLayerUtil.GetCurrentLayer(DateTime.UtcNow.AddDays(2), area0, LayerOffset.Local).Id);
            // системные смещения 0, 300, 0: РСВ ещё не началась
            Assert.Equal(4, CurrentLayerUtil.GetCurrentLayer(started90, area0, LayerOffset.System).Id);

            // At 90 minutes layer 2 is already inactive while layers 3 and 4 are active. With
            // system offsets layer 3 still counts as active.
            Assert.False(options.ActiveLayer(started90, 2, LayerOffset.Local));
            Assert.True(options.ActiveLayer(started90, 3, LayerOffset.Local));
            Assert.True(options.ActiveLayer(started90, 4, LayerOffset.Local));
            Assert.False(options.ActiveLayer(DateTime.UtcNow.AddDays(-2), 3, LayerOffset.Local));
            Assert.True(options.ActiveLayer(DateTime.UtcNow.AddDays(2), 2, LayerOffset.Local));
            Assert.True(options.ActiveLayer(started90, 3, LayerOffset.System));
            // Layer 5 of zone 1 counts as active two days back.
            Assert.True(options.ActiveLayer(DateTime.UtcNow.AddDays(-2), 5, LayerOffset.Local));
        }

        [Fact]
        public void LayerOffsetEditsArePersisted()
        {
            var options = new AdapterOptions(_db.Options);
            // NType 0 writes the notify offset and NType 1 the system offset. Layer 4 also gets
            // SystemOffset 150, which is read back as Offset.
            options.SetLayersChange(new[]
            {
                new ModesLayerChange { idLayer = 4, SystemOffset = 150, NType = 0, NotifyOffset = 30 },
                new ModesLayerChange { idLayer = 2, NType = 0, NotifyOffset = 0 },
                new ModesLayerChange { idLayer = 3, NType = 1, NotifyOffset = 200 }
            });

            // A fresh ManagerOptionsSql is used so the values come from the database and not from
            // a cached copy.
            List<ModesLayer> layers = new AdapterOptions(new ManagerOptionsSql(_db.Db)).GetLayers();
            ModesLayer ou = layers.Single(n => n.Id == 4);
            Assert.Equal(150, ou.Offset);
            Assert.Equal(30, ou.OffsetNotify);
            Assert.Equal(0, layers.Single(n => n.Id == 2).OffsetNotify);
            Assert.Equal(200, layers.Single(n => n.Id == 3).OffsetSystem);
            // The gateway-layer table still has two rows after the edits.
            Assert.Equal(2, _db.Options.GetLayers().MODES_GateWayLayer.Count());
        }

        [Fact]
        public void LocalControlCentreIsOffLineWithUserZones()
        {
            LocalCCInfo info = new AdapterOptions(_db.Options).GetLocalCCInfo("operator");

            Assert.Equal(new[] { 0 }, info.Areas);
            Assert.Equal("OffLine", info.Description);
            Assert.Equal(ControlCenterTypes.None, info.CCType);
            Assert.False(info.IsMCLE);
            // An unknown login gets no zones.
            Assert.Empty(new AdapterOptions(_db.Options).GetLocalCCInfo("nobody").Areas);
        }

        [Fact]
        public void ScheduleIsSetGotAndVersioned()
        {
            var schedule = new AdapterSchedule(_db.Options);
            Assert.Empty(schedule.GetSchedule());
            // An empty version table gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, schedule.GetScheduleVersion());

            var pg = new ScheduleItem { Type = ScheduleType.PG, QueryDay = DayOfWeek.Monday, QueryTime = new TimeSpan(10, 30, 0),
                DayTargetOffset = 1, QueryUid = "pg_1", Description = "ПГ", idArea = 0 };
            var back = new ScheduleItem { Type = ScheduleType.Backup, QueryDay = DayOfWeek.Tuesday, QueryTime = new TimeSpan(23, 15, 0),
                DayTargetOffset = -1, QueryUid = "rsv", Description = "РСВ", idArea = 1 };
            schedule.SetSchedule(new List<ScheduleItem> { pg, back });

            List<ScheduleItem> stored = schedule.GetSchedule();
            Assert.Equal(new[] { "pg_1", "rsv" }, stored.Select(n => n.QueryUid));
            Assert.Equal(ScheduleType.PG, stored[0].Type);
            Assert.Equal(new TimeSpan(23, 15, 0), stored[1].QueryTime);
            Assert.Equal(DayOfWeek.Tuesday, stored[1].QueryDay);
            Assert.Equal(-1, stored[1].DayTargetOffset);
            Assert.Equal(1, stored[1].idArea);

            back.QueryUid = "ou";
            // SetSchedule replaces the whole list rather than merging, so only the one item
            // remains.
            schedule.SetSchedule(new List<ScheduleItem> { back });
            ScheduleItem only = schedule.GetSchedule().Single();
            Assert.Equal("ou", only.QueryUid);
            Assert.Equal(ScheduleType.Backup, only.Type);

            // запись в базу не удалась: ошибка - вызывающему, расписание прежнее
            pg.Description = "ПГ\0";
            // The NUL character makes the database write fail. The exception reaches the caller
            // and the earlier schedule stays.
            Assert.ThrowsAny<Exception>(() => schedule.SetSchedule(new List<ScheduleItem> { back, pg }));
            Assert.Equal("ou", schedule.GetSchedule().Single().QueryUid);

            Exec("INSERT INTO modes_scheduleversion VALUES (0, '2026-11-15'), (1, '2026-11-20')");
            // With one version row per area, the returned version is the area 0 row, the earlier
            // of the two.
            Assert.Equal(new DateTime(2026, 11, 15), schedule.GetScheduleVersion());
        }
    }
}

/*
 * Runs ManagerModel against the PostgreSQL test database that TestDatabase provides: it reads
 * object types, the object tree of one day with its values and headers, and writes edits back.
 * Tests read through _db.Model and check the objects or rows returned. The save test round-trips
 * edits: SaveV2 or Save, then _db.Data.Update, then a fresh slice. Stored values become readable
 * only after ResetValuesToLayer copies a layer into the edit profile, so tests call it before
 * GetValue. The "db" collection stops tests of this collection from running at the same time
 * against the shared database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Задачи ManagerModel на данных в PostgreSQL: типы, дерево на сутки, значения, заголовки, сохранение
    /// </summary>
    [Collection("db")]
    public class ManagerModelTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own
        /// TestDatabase.
        /// </summary>
        private readonly TestDatabase _db = new TestDatabase();
        private static readonly DateTime Day = TestDatabase.Day;

        [Fact]
        public void ObjectTypesForDayKeepLiveParameters()
        {
            IGenObjectTypeCollection types = _db.Model.GetObjectTypes(Day, 0);
            // The indexer value 2 selects the type whose parameters the asserts below check.
            IGenObjectType gen = ((IModesCollection<IGenObjectType>)types)[2];

            Assert.Equal(new[] { "P", "Статус", "Q" }, gen.VarParams.Select(n => n.Name));
            Assert.Equal("Pmax", gen.ConstParams.Single().Name);
            Assert.True(gen.VarParams["P"].IsVsvgoParam && gen.VarParams["P"].IsOuParam);
            Assert.Equal("Ремонт", gen.VarParams["Статус"].EnumValues[2].Name);
            Assert.True(((IModesCollection<IGenObjectType>)types)[0].IsInfrangible);
            Assert.Equal(new DateTime(2026, 11, 1), _db.Model.GetActualVersionMetadata(0));
        }

        [Fact]
        public void TreeForDayHasParametersValuesAndViewRules()
        {
            IModesTimeSlice slice = _db.Model.GetModesTimeSlice(Day, 0);

            IGenObject station = slice.GenTree.Single();
            Assert.Equal("ГЭС-1", station.Name);
            // Objects are found by inner id or by type key and name. Inner id 14 has no object in
            // this slice, which yields null rather than an exception.
            IGenObject ga1 = slice.FindGenObjectByIdInner(12);
            IGenObject ga2 = slice.FindGenObject("gen", "ГА-2");
            Assert.Equal(new[] { "ГА-1", "ГА-2" }, station.Children.Single().Children.Select(n => n.Name));
            Assert.Null(slice.FindGenObjectByIdInner(14));

            Assert.Equal(120.0, ga1.GetConstParam("Pmax").GetValue());
            Assert.NotNull(ga1.GetVarParam("Q"));
            // Parameter sets can differ between objects of one type: ГА-1 has Q, ГА-2 does not.
            Assert.Null(ga2.GetVarParam("Q"));

            IVarParam p = ga1.GetVarParam("P");
            // Stored values must be copied into the edit profile before reading. The P profile is
            // carried forward, so hours 0 and 5 read 50 and hour 6 reads 70.
            ga1.ResetValuesToLayer(0, ValueSource.Modes);
            Assert.Equal(50.0, p.GetValue(0));
            Assert.Equal(50.0, p.GetValue(5));
            Assert.Equal(70.0, p.GetValue(6));
            Assert.Equal(2, ga1.GetVarParam("Статус").GetValue(0));
            ga2.ResetValuesToLayer(0, ValueSource.Modes);
            Assert.Equal(30.0, ga2.GetVarParam("P").GetValue(10));
            // The slice's validity starts nine local days before Day and has no end, so DtTo is
            // null.
            Assert.Equal(TestDatabase.LocalDay.AddDays(-9), slice.DtFrom);
            Assert.Null(slice.DtTo);
        }

        [Fact]
        public void ConstantTakesTheValueValidOnTheDay()
        {
            // Row id 3 is ГА-1 (inner 12). A Pmax of 130 dated two days after Day must not change
            // the value on Day but applies on Day plus three, as the next two asserts check.
            DbCommand cmd = _db.Db.GetSqlStringCommand("INSERT INTO modes_constval (idobject, idparam, value, dt) VALUES (3, 3, '130', @dt)");
            _db.Db.AddInParameter(cmd, "@dt", DbType.DateTime, Day.AddDays(2));
            _db.Db.ExecuteNonQuery(cmd);

            Assert.Equal(120.0, _db.Model.GetModesTimeSlice(Day, 0).FindGenObjectByIdInner(12).GetConstParam("Pmax").GetValue());
            Assert.Equal(130.0, _db.Model.GetGenObjectForDay(12, Day.AddDays(3), 0).GetConstParam("Pmax").GetValue());
        }

        [Fact]
        public void ObjectForDayAndPrepareForEditGiveEmptyProfiles()
        {
            IGenObject section = _db.Model.GetGenObjectForDay(11, Day, 0);
            Assert.Equal(new[] { "ГА-1", "ГА-2" }, section.Children.Select(n => n.Name));
            // Objects from GetGenObjectForDay carry no values yet. PrepareForEdit gives them empty
            // profiles, so SetValue works without loading stored data.
            Assert.False(section.Children[0].DataLoaded);

            _db.Model.PrepareForEdit(section.Children.ToList());
            IVarParam p = section.Children[0].GetVarParam("P");
            p.SetValue(3, 12.5);
            Assert.Equal(12.5, p.GetValue(3));
        }

        [Fact]
        public void RefreshLoadsStoredValuesIntoObjects()
        {
            // The tree is built for Day, and ga1 is found by inner id in the flattened tree before
            // its values are loaded separately.
            IList<IGenObject> tree = _db.Model.GetObjectTreeForDay(Day, 0, false);
            IGenObject ga1 = tree.Single().GetFlatList().Single(n => n.IdInner == 12);

            var storage = new ModesStorageDataSet();
            // Merging into a typed ModesStorageDataSet gives the MODES_VarVal table that
            // RefreshObjects takes.
            storage.Merge(_db.Data.GetActualDataForDay(Day));
            _db.Model.RefreshObjects(new List<IGenObject> { ga1 }, storage.MODES_VarVal, 0);
            ga1.ResetValuesToLayer(0, ValueSource.Modes);
            Assert.True(ga1.DataLoaded);
            // The 70 at hour 23 matches the value read from hour 6 in the slice test, since the
            // loaded profile is carried forward.
            Assert.Equal(70.0, ga1.GetVarParam("P").GetValue(23));

            // With a count of 2 this returns two objects, and only the first holds stored Modes
            // data on layer 0.
            IGenObject[] days = _db.Model.RefreshObject(ga1, 2, 0, 0, Day, 0);
            Assert.Equal(2, days.Length);
            Assert.True(days[0].HasData(0, ValueSource.Modes));
            Assert.False(days[1].HasData(0, ValueSource.Modes));
        }

        [Fact]
        public void HeadersListStationsAndSectionsAndTreeForDay()
        {
            // With dtTarget the headers are the station and the section. Filtering by idType 1
            // instead leaves a single header.
            IList<HeaderEquipments> headers = _db.Model.GetHederEquipments(0, dtTarget: Day);
            Assert.Equal(new[] { "ГЭС-1", "Секция 1" }, headers.OrderBy(n => n.IdInner).Select(n => n.Name));
            Assert.Single(_db.Model.GetHederEquipments(0, idType: 1));

            DateTime from;
            DateTime? to;
            // The out parameters receive the tree's date range. The last argument selects the tree
            // view: 0 here and 2 below.
            IList<HeaderEquipments> tree = _db.Model.GetObjectsTreeForDay(Day, 0, out from, out to, 0);
            HeaderEquipments station = tree.Single();
            Assert.Equal("Станция", station.TypeTypeDescription);
            Assert.Equal(new[] { "ГА-1", "ГА-2" }, station.Children.Single().Children.Select(n => n.Name));
            // A child's Owner is the very header instance of its parent, not a copy.
            Assert.Same(station, station.Children.Single().Owner);

            // дерево вида 2: объекта, типа которого нет в метаданных суток, в дереве нет
            _db.Db.ExecuteNonQuery(_db.Db.GetSqlStringCommand(@"UPDATE modes_objecttypes SET useinui = 2 WHERE id = 0;
                INSERT INTO modes_objects (id, ""inner"", ""order"", name, idobjecttype, idarea, dtlive1) VALUES (6, 30, 1, 'ПС-1', 9, 0, '2000-01-01')"));
            Assert.Equal("ГЭС-1", _db.Model.GetObjectsTreeForDay(Day, 0, out from, out to, 2).Single().Name);
        }

        [Fact]
        public void SaveAndSaveV2ComputeChangesThatTheDataManagerPersists()
        {
            IModesTimeSlice slice = _db.Model.GetModesTimeSlice(Day, 0);
            IGenObject ga1 = slice.FindGenObjectByIdInner(12);
            // Narrows the object's var parameters to those of the Vsvgo task before editing.
            ga1.SetVarParametersToTask(ModesTaskType.Vsvgo);
            ga1.ResetValuesToLayer(0, ValueSource.Modes);
            // The third argument marks the point as manually edited; after reload this flag is
            // checked again.
            ga1.GetVarParam("P").SetValue(10, 90.0, true);

            // SaveV2 only computes changes. The edit at hour 10 yields two added rows of parameter
            // 1: 90 at hour 10 and 70 at a later time, so the profile returns to its stored level
            // after the edited point. Both rows carry layer 2 although the edit was made on layer
            // 0.
            DataDataSet changes = _db.Model.SaveV2(new[] { ga1 }, 0, Day, ValueSource.Client, 7);
            var added = changes.MODES_VarVal.Where(n => n.RowState == DataRowState.Added && n.idParam == 1).OrderBy(n => n.dt).ToList();
            Assert.Equal(new[] { "90", "70" }, added.Select(n => n.value));
            Assert.All(added, n => Assert.Equal(2, n.idLayer));
            Assert.Equal(Day.AddHours(10), added[0].dt);
            // Nothing reaches the database until the data manager writes the change set with
            // Update.
            _db.Data.Update(changes, 7, false);

            IGenObject reloaded = _db.Model.GetModesTimeSlice(Day, 0).FindGenObjectByIdInner(12);
            reloaded.ResetValuesToLayer(0, ValueSource.Modes);
            IVarParam p = reloaded.GetVarParam("P");
            Assert.Equal(90.0, p.GetValue(10));
            Assert.True(p.IsManualyEdited(10));
            Assert.Equal(70.0, p.GetValue(11));

            reloaded.SetVarParametersToTask(ModesTaskType.Vsvgo);
            p.SetValue(0, 55.0);
            // The older Save builds the same kind of change set, here for an unmarked edit at hour
            // 0 with source Modes.
            DataDataSet saved = _db.Model.Save(new[] { reloaded }, 0, Day, ValueSource.Modes, 7);
            _db.Data.Update(saved, 7, false);
            IGenObject again = _db.Model.GetModesTimeSlice(Day, 0).FindGenObjectByIdInner(12);
            again.ResetValuesToLayer(0, ValueSource.Modes);
            Assert.Equal(55.0, again.GetVarParam("P").GetValue(0));
            // The objects were loaded for Day, and saving them with a date two days earlier is
            // refused with ModesCommonExeption.
            Assert.Throws<ModesCommonExeption>(() => _db.Model.SaveV2(new[] { again }, 0, Day.AddDays(-2), ValueSource.Client, 7));
        }
    }
}

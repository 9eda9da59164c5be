/*
 * Exercises AdapterMetadata over the metadata data manager and AdapterPlan over ManagerPlan
 * against the PostgreSQL test database. The metadata tests read type collections for a day and
 * area, then add, edit and delete parameters and check the resulting rows with Scalar. They also
 * check that edits breaking the model are refused without writing anything. NSIAnalize is run on
 * in-memory equipment and metadata datasets to find and correct date conflicts. Every plan test
 * starts from ImportPlans, which empties the plan tables and imports three versions, then reads
 * factors, versions and values expanded over the day, and lists missing plan data.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Modes.Model53500;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Метаданные (AdapterMetadata с проверкой NSIAnalize) и плановые графики (AdapterPlan над ManagerPlan) на данных в PostgreSQL
    /// </summary>
    [Collection("db")]
    public class MetadataPlanTests
    {
        private static readonly DateTime Day = TestDatabase.Day;
        /// <summary>
        /// Plan type cast from 1; ImportPlans imports it next to PlanType.R.
        /// </summary>
        private static readonly PlanType Pbr = (PlanType)1;

        private readonly TestDatabase _db = new TestDatabase();

        /// <summary>
        /// Runs one SQL query and converts its single value to int. COUNT(*) in PostgreSQL returns
        /// a 64-bit value, so a plain cast to int would fail.
        /// </summary>
        private int Scalar(string sql)
        {
            return Convert.ToInt32(_db.Db.ExecuteScalar(_db.Db.GetSqlStringCommand(sql)));
        }

        /// <summary>
        /// Builds the type collection of Day for the given area and takes the entry at 2, the type
        /// every metadata test checks.
        /// </summary>
        private static IGenObjectType Gen(AdapterMetadata adapter, int idArea)
        {
            return ((IModesCollection<IGenObjectType>)adapter.GetObjectTypeCollection(Day, idArea))[2];
        }

        [Fact]
        public void TypeCollectionForDayKeepsLiveIncarnationsOfArea()
        {
            AdapterMetadata adapter = new AdapterMetadata(_db.Metadata);

            IGenObjectType gen = Gen(adapter, 0);
            Assert.Equal(new[] { "P", "Статус", "Q" }, gen.VarParams.Select(n => n.Name));
            // idOtp is the id that EditParam and DelVarParam take later to address this link of
            // parameter and type.
            Assert.Equal(1, gen.VarParams["P"].idOtp);
            Assert.Equal(ModesValueType.Double, gen.VarParams["P"].ValueType);
            Assert.Equal("Ремонт", gen.VarParams["Статус"].EnumValues[2].Name);
            Assert.Equal("Pmax", gen.ConstParams.Single().Name);
            // In area 1 the same type has no var parameters for Day.
            Assert.Empty(Gen(adapter, 1).VarParams);

            Assert.Equal(ModesValueType.Enum, adapter.GetAllParams().Single(n => n.Name == "Статус").ValueType);
            // P has two incarnations for type 2 in area 0. Id 1 belongs to tasks 0, 1 and 2, and
            // id 6 has a closing date.
            List<VarParamPropertyes> incarnations = adapter.GetAllVarReincarnations(2, "P", 0);
            Assert.Equal(new[] { 1, 6 }, incarnations.Select(n => n.id).OrderBy(n => n));
            Assert.Equal(new[] { 0, 1, 2 }, incarnations.Single(n => n.id == 1).idTasks);
            Assert.NotNull(incarnations.Single(n => n.id == 6).dt2);
        }

        [Fact]
        public void AddedParamAndVarParamAreSavedAndRead()
        {
            AdapterMetadata adapter = new AdapterMetadata(_db.Metadata);

            // AddParam creates the parameter that the test then refers to as id 10001. AddVarParam
            // links it to type 2 from Day with area 0, step type 0 and task 0.
            Assert.True(adapter.AddParam("T", 1, "t"));
            Assert.True(adapter.AddVarParam(2, 10001, false, Day, null, true, false, null, "", 3, 5, "Температура", new[] { 0 }, 0, new[] { 0 }));

            // A null default source is stored as NULL, and the parameter stays editable in the UI.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM modes_objecttypes_params WHERE idparam = 10001 AND NOT donteditinui AND defsource IS NULL"));
            // Step type 0 is stored as a step of 3600 seconds; step type 1 further down becomes
            // 86400.
            Assert.Equal(3600, Scalar("SELECT step FROM modes_objecttypesparams_area A JOIN modes_objecttypes_params P ON P.id = A.idotp WHERE P.idparam = 10001"));
            // The collection is reset before it is read again, so that it includes the new
            // parameter.
            adapter.ResetCollectionData();
            IVarParamDefinition t = Gen(adapter, 0).VarParams["T"];
            Assert.True(t.IsVsvgoParam && !t.IsRsvParam);
            Assert.Equal(ModesValueType.Double, t.ValueType);
            // ManagerModel reads the same tables, so the new parameter is visible there too.
            Assert.Contains("T", ((IModesCollection<IGenObjectType>)_db.Model.GetObjectTypes(Day, 0))[2].VarParams.Select(n => n.Name));
            // isEdited updates the existing link row found by id. The new description is then
            // checked in the table, and the null default source stays NULL.
            adapter.EditParam(new[] { new VarParamPropertyes { isEdited = true, id = t.idOtp, dt1 = Day, isInput = true, defSource = null, defVal = "",
                idSource = 3, order = 5, description = "Температура воздуха", idAreas = new[] { 0 }, stepType = 0, idTasks = new[] { 0 } } });
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM modes_objecttypes_params WHERE description = 'Температура воздуха' AND defsource IS NULL"));

            // The link to the type is deleted before the parameter itself. Its area rows go with
            // it, so none is left without a link.
            adapter.DelVarParam(t.idOtp);
            adapter.DelParam(10001);
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM modes_objecttypes_params WHERE idparam = 10001"));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM modes_objecttypesparams_area A WHERE NOT EXISTS (SELECT 1 FROM modes_objecttypes_params P WHERE P.id = A.idotp)"));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM modes_params WHERE id = 10001"));
            // The second argument of AddParam is stored as the value type id.
            Assert.True(adapter.AddParam("T2", 4, "t2"));
            Assert.Equal(4, Scalar("SELECT idvaluetype FROM modes_params WHERE name = 'T2'"));
        }

        [Fact]
        public void EditBreakingTheModelIsRefusedAndNotSaved()
        {
            AdapterMetadata adapter = new AdapterMetadata(_db.Metadata);
            // A second adapter over the same metadata is used at the end to cause a conflict in
            // the database.
            AdapterMetadata other = new AdapterMetadata(_db.Metadata);
            DateTime future = Day.AddYears(1);

            // Статус (характеристика 3) живёт без конца: новая инкарнация с будущей даты её пересекает
            Exception refused = Assert.Throws<Exception>(() => adapter.AddVarParam(2, 2, false, future, null, true, false, 0, "", 3, 3, "Состояние", new[] { 0 }, 0, new int[0]));
            Assert.Contains("пересекает", refused.Message);
            // An added incarnation whose end comes before its start is refused with a message that
            // the start exceeds the closing time.
            refused = Assert.Throws<Exception>(() => adapter.EditParam(new[] { new VarParamPropertyes
            {
                isAdded = true, idObjectType = 2, idParam = 4, dt1 = future, dt2 = future.AddDays(-1), defSource = 0, defVal = "",
                description = "Резерв", idAreas = new[] { 0 }, idTasks = new int[0]
            } }));
            Assert.Contains("больше времени закрытия", refused.Message);
            // Both refusals leave the link table at six rows.
            Assert.Equal(6, Scalar("SELECT COUNT(*) FROM modes_objecttypes_params"));

            // отказ не оставляет изменений: следующая правка проходит
            Assert.True(adapter.AddVarParam(2, 3, false, future, null, false, false, 0, "", 3, 6, "Pmax", new[] { 1 }, 1, new int[0]));
            // Only the non-constant Pmax link is selected, because Pmax also exists as a constant
            // of type 2. Its step type 1 is stored as 86400 seconds.
            Assert.Equal(86400, Scalar("SELECT step FROM modes_objecttypesparams_area A JOIN modes_objecttypes_params P ON P.id = A.idotp WHERE P.idparam = 3 AND NOT P.\"const\""));

            // правка, которую база не приняла (второй адаптер выдал тот же id), сообщает об ошибке
            Assert.ThrowsAny<Exception>(() => other.EditParam(new[] { new VarParamPropertyes { isAdded = true, idObjectType = 2, idParam = 3, dt1 = future,
                defSource = 0, defVal = "", idSource = 3, order = 6, description = "Pmax", idAreas = new[] { 1 }, stepType = 1, idTasks = new int[0] } }));
        }

        [Fact]
        public void IntegrityCheckFindsAndCorrectsChildBornBeforeParent()
        {
            // NSIAnalize works on datasets loaded into memory. With the seeded data, CheckModel
            // finds nothing and returns null.
            EquipmentsDataSet equipment = _db.Equipment.GetEquipments();
            MetadataDataSet meta = _db.Metadata.GetMetadata();
            DateTime border = new DateTime(1990, 1, 1);
            string info;
            Assert.Null(new Modes.BusinessLogic.SOInteraction.NSIAnalize(null, equipment, meta, null).CheckModel(border, false, out info));

            EquipmentsDataSet.MODES_ObjectsRow ga1 = equipment.MODES_Objects.Single(n => n.name == "ГА-1");
            // ГА-1 is made to start a year before its parent. CheckModel reports this, and Apply
            // moves the child's start to the parent's.
            ga1.dtLive1 = new DateTime(1999, 1, 1);
            var analize = new Modes.BusinessLogic.SOInteraction.NSIAnalize(null, equipment, meta, null);
            Assert.Contains("рожден раньше родителя", analize.CheckModel(border, true, out info));
            analize.Apply();
            Assert.Equal(new DateTime(2000, 1, 1), ga1.dtLive1);

            // без оборудования исправляются и записываются метаданные
            MetadataDataSet.MODES_EnumValuesRow repair = meta.MODES_EnumValues.Single(n => n.id == 2);
            // The enum value now ends one day before it starts. After Apply its end equals its
            // start.
            repair.dtLive2 = repair.dtLive1.AddDays(-1);
            analize = new Modes.BusinessLogic.SOInteraction.NSIAnalize(null, null, meta, null);
            analize.CheckModel(border, true, out info);
            analize.Apply();
            Assert.Equal(repair.dtLive1, repair.dtLive2);
        }

        private AdapterPlan ImportPlans()
        {
            // RESTART IDENTITY resets the plan sequences so every test sees the same ids. Two
            // factors are seeded, only one with a default colour.
            DbCommand seed = _db.Db.GetSqlStringCommand(@"TRUNCATE modes_planfactors, modes_planversions, modes_planvalues RESTART IDENTITY;
                INSERT INTO modes_planfactors VALUES (1, 'P', 'Мощность', 'Red'), (2, 'Q', 'Реактивная', NULL)");
            _db.Db.ExecuteNonQuery(seed);
            AdapterPlan adapter = new AdapterPlan(new ManagerPlan(_db.Db));
            // Three versions for Day: R received six hours before Day with ГА-1 only, then two of
            // the other type, received five and four hours before Day, for both units.
            adapter.ImportPlan(Day, PlanType.R, Day.AddHours(-6), Values(PlanType.R, "ГА-1", 40, 40));
            adapter.ImportPlan(Day, Pbr, Day.AddHours(-5), Values(Pbr, "ГА-1", 50, 70).Concat(Values(Pbr, "ГА-2", 30, 30)).ToArray());
            adapter.ImportPlan(Day, Pbr, Day.AddHours(-4), Values(Pbr, "ГА-1", 55, 75).Concat(Values(Pbr, "ГА-2", 35, 35)).ToArray());
            return adapter;
        }

        // значения на концы интервалов 01:00 и 06:00 местных суток
        private static PlanValueItem[] Values(PlanType type, string name, double first, double second)
        {
            return new[] { new PlanValueItem(name, 2, 1, Day.AddHours(1), first, type), new PlanValueItem(name, 2, 1, Day.AddHours(6), second, type) };
        }

        private static HeaderEquipments Ga(int id, string name)
        {
            // Header for one unit. The inner id is 9 + id, so Ga(3) gives 12, the inner id of
            // ГА-1.
            return new HeaderEquipments(id, 1, 9 + id, name, 2, name, false, 11, 0, Day, null);
        }

        [Fact]
        public void ImportedPlansGiveFactorsVersionsAndExistence()
        {
            AdapterPlan adapter = ImportPlans();
            // Re-importing the version received four hours before Day, now with ГА-1 only, keeps
            // three versions. ГА-2 is then left only in the version received five hours before
            // Day.
            adapter.ImportPlan(Day, Pbr, Day.AddHours(-4), Values(Pbr, "ГА-1", 55, 75));

            Assert.Equal(new[] { "P", "Q" }, adapter.GetPlanFactors().Select(n => n.Name));
            Assert.Equal("Red", adapter.GetPlanFactors()[0].DefaultColourName);
            IList<PlanInfoItem> versions = adapter.GetPlanVersions(Day);
            Assert.Equal(new[] { PlanType.R, Pbr, Pbr }, versions.Select(n => n.Type).ToArray());
            Assert.Equal(Day.AddHours(-4), versions.Last().DTReceived);
            Assert.Equal(new[] { Day.AddHours(-5) }, adapter.GetPlanVersionsFromDay(Day, Ga(4, "ГА-2")).Select(n => n.DTReceived));
            Assert.True(adapter.ExistsPlan(Day, Pbr));
            Assert.False(adapter.ExistsPlan(Day.AddDays(1), Pbr));
            // For each plan type only the latest version is returned: R from six hours and the
            // other type from four hours before Day.
            Assert.Equal(new[] { Day.AddHours(-6), Day.AddHours(-4) }, adapter.GetCurrentGatePlanVersionByDay(Day, "ГЭС-1", "operator").Select(n => n.Version));
        }

        [Fact]
        public void PlanByDayExpandsLatestVersionOverTheDay()
        {
            AdapterPlan adapter = ImportPlans();

            IList<PlanValueItem> items = adapter.GetPlanByDay(Day, new[] { Pbr }, new[] { Ga(3, "ГА-1") });
            Assert.Equal(24, items.Count);
            Assert.Equal(Enumerable.Range(1, 24).Select(n => Day.AddHours(n)), items.Select(n => n.DT));
            // The latest version is expanded into 24 hourly points. Each value holds until the
            // next point: 55 at 01:00 covers hours 1 to 5, and 75 at 06:00 covers hours 6 to 24.
            Assert.Equal(Enumerable.Repeat(55.0, 5).Concat(Enumerable.Repeat(75.0, 19)), items.Select(n => n.Value));

            // Two plan types give 24 points each.
            Assert.Equal(48, adapter.GetPlanByDay(Day, new[] { Pbr, PlanType.R }, new[] { Ga(3, "ГА-1") }).Count);
            // This header differs from Ga(3) only by an empty description and a null in place of
            // 0, and it gets no values.
            Assert.Empty(adapter.GetPlanByDay(Day, new[] { Pbr }, new[] { new HeaderEquipments(3, 1, 12, "ГА-1", 2, "", false, 11, null, Day, null) }));
        }

        [Fact]
        public void ActualValuesComeFromLatestVersionAndNoDataListsGaps()
        {
            AdapterPlan adapter = ImportPlans();

            PlanType type = PlanType.R;
            DateTime version = Day;
            // type and version go in as R and Day. They come back as the type and received time of
            // the version the values were taken from.
            IList<PlanValueItem> items = adapter.GetPlanValuesActual(Day.AddHours(3), Day.AddHours(8), Ga(3, "ГА-1"), ref type, ref version);
            Assert.Equal(Pbr, type);
            Assert.Equal(Day.AddHours(-4), version);
            Assert.Equal(Enumerable.Range(3, 6).Select(n => Day.AddHours(n)), items.Select(n => n.DT));
            // Hours 3 to 5 take 55 from the 01:00 point, and hours 6 to 8 take 75 from the 06:00
            // point.
            Assert.Equal(new[] { 55.0, 55, 55, 75, 75, 75 }, items.Select(n => n.Value));

            version = Day.AddDays(1);
            // For a day without plans no values come back, and version is reset to
            // DateTime.MinValue.
            Assert.Empty(adapter.GetPlanValuesActual(version.AddHours(3), version.AddHours(8), Ga(3, "ГА-1"), ref type, ref version));
            Assert.Equal(DateTime.MinValue, version);

            // Each inner array lists day and type pairs to check, and the result maps a day to the
            // units and types missing on it. ГА-2 lacks R because the R version held only ГА-1.
            // Both units have the other type, so the second query is empty.
            var noData = adapter.GetPlanNoData(new[] { new[] { new KeyValuePair<DateTime, PlanType>(Day, Pbr), new KeyValuePair<DateTime, PlanType>(Day, PlanType.R) } });
            Assert.Equal(Day, noData.Single().Key);
            Assert.Equal(new KeyValuePair<string, PlanType>("2,ГА-2", PlanType.R), noData.Single().Value.Single());
            Assert.Empty(adapter.GetPlanNoData(new[] { new[] { new KeyValuePair<DateTime, PlanType>(Day, Pbr) } }));
        }
    }
}

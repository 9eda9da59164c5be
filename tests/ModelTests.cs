/*
 * Checks model rules on objects built in memory, without a database. A type gets parameter
 * definitions, NewObject creates the object's parameter instances, and the tests write and read
 * values directly. Values are stored per layer and source. ResetValuesToLayer or
 * ResetEditValuesToLayer copies one layer into the edit profile that GetValue and SetValue use,
 * carrying each stored point forward. Other tests cover defaults taken from a value or a constant
 * parameter, enum parameters, selection of parameters by task, and a time slice covering exactly
 * one HQ day.
 */
using System;
using System.Linq;
using Modes;
using Modes.BusinessLogic;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Правила модели: значения по слоям и источникам, постоянные и перечислимые характеристики, границы суток среза
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// Local HQ midnight converted to system time, the start a time slice needs.
        /// </summary>
        private static readonly DateTime Day = TimeConverter.LocalHqToSystemEx(new DateTime(2026, 12, 10));

        /// <summary>
        /// Builds a definition with most flags off. The id fills every id slot, and step is in
        /// seconds (3600 gives hourly points). vsvgo and rsv pick the tasks the parameter belongs
        /// to.
        /// </summary>
        private static VarParamDefinition VarDef(int id, string name, ModesValueType type, int step = 3600,
            bool vsvgo = true, bool rsv = false, string defaultValue = null, int? defaultSource = null, IModesEnumCollection enumValues = null)
        {
            return new VarParamDefinition(id, id, name, name, id, name, step, true, false, 0, type, (int)type,
                vsvgo, rsv, false, false, false, false, defaultValue, defaultSource, enumValues, Day, null, false);
        }

        private static ModesEnumCollection States()
        {
            var states = new ModesEnumCollection();
            states.AddEnumValue(new ModesEnumValue { Id = 1, Name = "Работа", Description = "в работе" });
            states.AddEnumValue(new ModesEnumValue { Id = 2, Name = "Ремонт", Description = "в ремонте" });
            return states;
        }

        /// <summary>
        /// NewConstParams and NewVarParams create the object's parameter instances from its type.
        /// When a slice is given, the object becomes one of its roots so that slice searches find
        /// it.
        /// </summary>
        private static GenObject NewObject(GenObjectType type, ModesTimeSlice slice = null)
        {
            var obj = new GenObject("ГТ-1", "генератор", type, 1, 10, 100);
            obj.NewConstParams();
            obj.NewVarParams(true);
            if (slice != null)
            {
                slice.AddRootObject(obj);
            }
            return obj;
        }

        [Fact]
        public void StoredValuesAreFoundPerLayerAndSource()
        {
            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "P", ModesValueType.Double));
            var p = (VarParam)NewObject(type).GetVarParam("P");

            ValueSource[] sources = { ValueSource.Modes, ValueSource.ImportFile, ValueSource.Telemetry, ValueSource.Diag, ValueSource.Current };
            for (int s = 0; s < sources.Length; s++)
            {
                // Within one source and layer the later write replaces the earlier, so point 0 of
                // layer 1 ends with 20 + s. Layer 0 gets 1.0, which must not show in layer 1.
                p.SetVarValue(10.0 + s, 0, 1, sources[s], false, null);
                p.SetVarValue(20.0 + s, 0, 1, sources[s], false, null);
                p.SetVarValue(1.0, 0, 0, sources[s], false, null);
            }

            for (int s = 0; s < sources.Length; s++)
            {
                // Each source keeps its own value: for Telemetry (s = 2) the writes were 12 then
                // 22, and the read gives 22.
                PointInfo info = p.GetPointInfo(0, sources[s], 1);
                Assert.True(info.IsRealPoint);
                Assert.Equal(20.0 + s, info.Value);
                p.ResetEditValuesToLayer(1, sources[s]);
                Assert.Equal(20.0 + s, p.GetValue(0));
            }
            Assert.True(p.HasData(0, ValueSource.Telemetry));
            // Layer 2 was never written, so it has no data.
            Assert.False(p.HasData(2, ValueSource.Modes));
        }

        [Fact]
        public void EditLayerTakesForwardFilledValuesAndKeepsManualPoints()
        {
            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "P", ModesValueType.Double));
            var obj = NewObject(type);
            var p = (VarParam)obj.GetVarParam("P");
            p.SetVarValue(5.0, 0, 1, ValueSource.Modes, false, null);
            p.SetVarValue(7.0, 3, 1, ValueSource.Modes, false, null);

            // Point 0 holds 5 and point 3 holds 7. Copying the layer carries each value forward,
            // so point 2 reads 5 and point 23 reads 7.
            obj.ResetValuesToLayer(1, ValueSource.Modes);
            Assert.Equal(5.0, p.GetValue(2));
            Assert.Equal(7.0, p.GetValue(23));

            // A manual write marks the point, and a later plain write leaves it alone, so 9 stays.
            p.SetValue(4, 9.0, true);
            p.SetValue(4, 1.0);
            Assert.Equal(9.0, p.GetValue(4));
            Assert.True(p.IsManualyEdited(4));
            Assert.True(obj.IsModified);
            // A string that is not a number is refused with FormatException.
            Assert.Throws<FormatException>(() => p.SetValue(5, "много"));
        }

        [Fact]
        public void DefaultsComeFromValueOrFromConstParam()
        {
            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((ConstParamDefenitionCollection)type.ConstParams).AddConstParam(
                new ConstParamDefinition(7, 7, "Pmax", "", 1, "pmax", ModesValueType.Double, 1, null, Day, null));
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "P", ModesValueType.Double, defaultValue: "7", defaultSource: DefaultValueSource.ConstParam));
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(2, "Q", ModesValueType.Double, defaultValue: "2,5", defaultSource: DefaultValueSource.Value));

            var obj = new GenObject("ГТ-1", "", type, 1, 10, 100);
            obj.NewConstParams();
            obj.GetConstParam("Pmax").SetValue(120.0);
            obj.NewVarParams(true);

            Assert.Equal(120.0, obj.GetVarParam("P").GetDefaultValue());
            Assert.Equal(2.5, obj.GetVarParam("Q").GetDefaultValue());
            // The constant is reachable both by id and through the name indexer with true.
            Assert.Same(obj.GetConstParam(7), obj["Pmax", true]);
        }

        [Fact]
        public void EnumParamsAcceptOnlyTheirValues()
        {
            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "Состояние", ModesValueType.Enum, enumValues: States()));
            ((ConstParamDefenitionCollection)type.ConstParams).AddConstParam(
                new ConstParamDefinition(8, 8, "Режим", "", 1, "mode", ModesValueType.Enum, 100, States(), Day, null));
            var obj = NewObject(type);
            var state = (IVarParamEnum)obj.GetVarParam("Состояние");

            // Enum values can be set by name or by id text: Ремонт stores 2, and "1" shows as
            // Работа. Id 5 is not in the collection and is refused.
            state.SetValue(0, "Ремонт");
            state.SetValue(1, "1");
            Assert.Equal(2, state[0]);
            Assert.Equal("Работа", state.ValueStr[1]);
            Assert.ThrowsAny<Exception>(() => state.SetValue(2, 5));

            var mode = (IConstParamEnum)obj.GetConstParam("Режим");
            // Constant enums follow the same rule: id 2 reads back as Ремонт.
            mode.SetValue(2);
            Assert.Equal("Ремонт", mode.ValueStr);
        }

        [Fact]
        public void TaskAliasesSelectTheSameParameters()
        {
            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "P", ModesValueType.Double, vsvgo: true, rsv: false));
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(2, "Pплан", ModesValueType.Double, vsvgo: false, rsv: true));
            var obj = NewObject(type);

            // Each task keeps only the parameters flagged for it: Rsv gives Pплан and Vsvgo gives
            // P. Back is out of range for this call.
            obj.SetVarParametersToTask(ModesTaskType.Rsv);
            Assert.Equal(new[] { "Pплан" }, obj.VarParams.Select(n => n.Name));
            obj.SetVarParametersToTask(ModesTaskType.Vsvgo);
            Assert.Equal(new[] { "P" }, obj.VarParams.Select(n => n.Name));
            Assert.Throws<ArgumentOutOfRangeException>(() => obj.SetVarParametersToTask(ModesTaskType.Back));
        }

        [Fact]
        public void TimeSliceHoldsOneHqDay()
        {
            // A slice must start at the converted HQ midnight. The unconverted date and a start
            // one hour late are both refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ModesTimeSlice(new DateTime(2026, 12, 10), 0, ModelType.So, ValueSource.Any));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ModesTimeSlice(Day.AddHours(1), 0, ModelType.So, ValueSource.Any));

            var type = new GenObjectType("Генератор", "", "gen", false, 1, id: 1);
            ((VarParamCollection)type.VarParams).AddVarParam(VarDef(1, "P", ModesValueType.Double, step: 1800));
            var slice = new ModesTimeSlice(Day, 1, ModelType.So, ValueSource.Any);
            var obj = NewObject(type, slice);
            IVarParam p = obj.GetVarParam("P");

            p.SetValue(Day.AddMinutes(90), 3.0);
            Assert.Equal(3.0, p.GetValue(3));
            Assert.Equal(3.0, p.GetValue(Day.AddMinutes(90)));
            // The next day's start and any time before Day are outside the slice and are refused.
            Assert.Throws<ModesCommonExeption>(() => p.SetValue(Day.AddDays(1), 1.0));
            Assert.Throws<ModesCommonExeption>(() => p.SetValue(Day.AddMinutes(-30), 1.0));
            // The lookup by type and name ignores case. Inner id 100 comes from the GenObject
            // constructor.
            Assert.Same(obj, slice.FindGenObject("Генератор", "гт-1"));
            Assert.Same(obj, slice.FindGenObjectByIdInner(100));
            // The slice's grid step matches the 1800-second step of its parameter.
            Assert.Equal(1800, slice.GridStep);
        }
    }
}

/*
 * Describes one time-series parameter, fixed by the internal constructor. On top of the shared
 * definition data it stores the step, the input, required and editing flags, the default value,
 * the enum values and the two live dates. Two values are derived there rather than passed in: the
 * number of points comes from the step, and the local and OnlySO flags come from the numeric
 * source code.
 */
using System;

namespace Modes.BusinessLogic
{
    public class VarParamDefinition : ParamDefinition, IVarParamDefinition
    {
        internal VarParamDefinition(int idOtp, int id, string name, string description, int order, string xmlTag, int step, bool input, bool required, int paramSource,
            ModesValueType valueType, int idValueType, bool isVsvgoParam, bool isRsvParam, bool isOuParam, bool isBackVsvgo, bool isBackRsv,
            bool isBackOy, String defaultValue, int? defaultValueSource, IModesEnumCollection enumValues,
            DateTime dtLive1, DateTime? dtLive2, bool dontEditInUI, LiveState liveState = LiveState.Invalid, string modesTypeName = null)
            :
            base(id, name, description, order, xmlTag, valueType, idValueType) 
        {


            this.idOtp = idOtp;
            this.Step = step;
            this.IsInput = input;
            this.IsRequired = required;
            this.OnlySO = paramSource == (int)ParamSource.OnlySo;
            // The raw int is cast without a range check, so a number that matches no ParamSource
            // member is still stored.
            this.ParamSource = (ParamSource) paramSource;
            // Integer division: Step 3600 gives 24 points, Step 60 gives 1440, and Step 7000 gives
            // 12 with the remainder dropped. Step 0 throws DivideByZeroException.
            this.PointCount = 86400/Step;
            this.IsVsvgoParam = isVsvgoParam;
            this.IsRsvParam = isRsvParam;
            this.IsOuParam = isOuParam;
            this.IsBackVsvgo = isBackVsvgo;
            this.IsBackRsv = isBackRsv;
            this.IsBackOy = isBackOy;
            this.DontEditInUI = dontEditInUI;
            this.DefaultValue = defaultValue;
            this.DefaultValueSource = defaultValueSource;
            // IsLocal is only ever set to true here. For any other source it keeps its default
            // false, and its private setter prevents later changes.
            if (paramSource == (int)ParamSource.Local) // Локальный
                this.IsLocal = true;

            this.EnumValues = enumValues;

            this.DTLive1 = dtLive1;
            this.DTLive2 = dtLive2;
            this.liveState = liveState;
            this.ModesTypeName = modesTypeName;
        }

        public String ModesTypeName { get; protected internal set; }
        public int Step { get; protected internal set; }

        public int idOtp { get; protected internal set; }

        public bool IsInput { get; protected internal set; }
        public bool IsRequired { get; protected internal set; }

        public bool OnlySO { get; protected internal set; }

        public ParamSource ParamSource { get; protected internal set; }

        /// <summary>
        /// Set once from Step in the constructor; changing Step later through its setter does not
        /// recompute it.
        /// </summary>
        public int PointCount { get; private set; }

        public bool IsOuParam { get; protected internal set; }
        public bool IsRsvParam { get; protected internal set; }
        public bool IsVsvgoParam { get; protected internal set; }

        public bool IsBackVsvgo { get; protected internal set; }
        public bool IsBackRsv { get; protected internal set; }
        public bool IsBackOy { get; protected internal set; }


        public String DefaultValue { get; protected internal set; }
        public Int32? DefaultValueSource { get; protected internal set; }



        public IModesEnumCollection EnumValues { get; protected internal set; }

        public bool IsLocal { get; private set; }

        public DateTime DTLive1 { get; protected internal set; }

        public DateTime? DTLive2 { get; protected internal set; }


        public LiveState liveState { get; protected internal set; }

        public bool DontEditInUI { get; protected internal set; }
    }
}

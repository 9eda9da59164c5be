/*
 * Parameter definitions: ParamDefinition holds the descriptive metadata (id, names, order, XML
 * tag, value type) and ConstParamDefinition adds enum values, an idOtp value, a live period and a
 * life state. Id, ValueType and IdValueType have private setters and are fixed at construction,
 * while the other properties can still be changed inside the assembly or by subclasses. Parameter
 * values read their name, id and other metadata through the definition, so such changes show
 * through every value built on it.
 */
using System;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Описатель параметра Параметр вагона
    /// </summary>
    public class ParamDefinition : IParamDefinition
    {
        public ParamDefinition(int id, string name, string description, int order, 
            string xmlTag, ModesValueType valueType, int idValueType)
        {
            Id = id;
            Name = name;
            Description = description;
            Order = order;
            XmlTag = xmlTag;
            ValueType = valueType;
            IdValueType = idValueType;
        }

        /// <summary>
        /// Краткое имя параметра
        /// </summary>
        public string XmlTag
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Порядок в котором будет выводиться параметр
        /// </summary>
        public int Order
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Описания параметра
        /// </summary>
        public string Description
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Полное имя параметра
        /// </summary>
        public string Name
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Also serves as the parameter value's Id, since ParamBase forwards to it.
        /// </summary>
        public int Id
        {
            get;
            private set;
        }

        public ModesValueType ValueType
        {
            get;
            private set;
        }

        /// <summary>
        /// Numeric value-type id kept alongside the ValueType enumeration; the constructor assigns
        /// both independently and nothing here checks that they agree.
        /// </summary>
        public int IdValueType
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Описатель условно-постоянной характеристики вагона
    /// </summary>
    public class ConstParamDefinition : ParamDefinition, IConstParamDefinition
    {
        public ConstParamDefinition(int idOtp, int id, string name, string description, int order, string xmlTag,
            ModesValueType valueType, int idValueType, IModesEnumCollection enumValues, DateTime dtLive1,
            DateTime? dtLive2, LiveState liveState = LiveState.Live) : 
            base(id, name, description, order, xmlTag, valueType, idValueType)
        {
            // The enum collection is stored by reference, so changes to it are visible through
            // this definition.
            EnumValues = enumValues;
            this.idOtp = idOtp;
            DTLive1 = dtLive1;
            DTLive2 = dtLive2;
            this.liveState = liveState;
        }

        /// <summary>
        /// Перечислимые значения, если параметр является перечислимым
        /// </summary>
        public IModesEnumCollection EnumValues
        {
            get;
            protected internal set;
        }

        public int idOtp
        {
            get;
            protected internal set;
        }

        public DateTime DTLive1
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Null is allowed here, unlike DTLive1, which is always set.
        /// </summary>
        public DateTime? DTLive2
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Defaults to LiveState.Live when the constructor argument is omitted.
        /// </summary>
        public LiveState liveState
        {
            get;
            protected internal set;
        }
    }
}

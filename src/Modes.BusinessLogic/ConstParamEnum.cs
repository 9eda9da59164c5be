/*
 * Enumerated parameter value: holds a nullable int and its own copy of the allowed enum entries,
 * from which ValueStr resolves the display name.
 */
using System.Collections.Generic;

namespace Modes.BusinessLogic
{
    internal class ConstParamEnum : ConstParam, IConstParamEnum
    {
        internal ConstParamEnum(IConstParamDefinition param, int? value, IEnumerable<IModesEnumValue> enumValues)
            : base(param)
        {
            this.Value = value;
            // A fresh collection is filled on each construction, so each instance, including a
            // clone, owns its list of entries.
            EnumValues = new ModesEnumCollection();
            // Each element is cast to ModesEnumValue; an element of any other IModesEnumValue
            // implementation throws InvalidCastException.
            foreach(ModesEnumValue valEnum in enumValues)
            {
                ((ModesEnumCollection)EnumValues).AddEnumValue(valEnum);
            }
        }

        public int? Value
        {
            get;
            protected internal set;
        }

        public string ValueStr
        {
            get
            {
                if (Value.HasValue)
                {
                    // Resolved through the collection's int indexer with Value, so a value with no
                    // matching entry fails there rather than returning null.
                    return EnumValues[Value.Value].Name;
                }
                else
                {
                    return null;
                }
            }
        }

        public override object GetValue()
        {
            return this.Value;
        }

        public override void SetValue(object value)
        {
            this.Value = (int?)value;
        }

        public IModesEnumCollection EnumValues
        {
            get;
            protected internal set;
        }

        public override ConstParam Clone()
        {
            // Passing EnumValues back into the constructor copies the entries again into a new
            // collection.
            return new ConstParamEnum((IConstParamDefinition)ParamDef, Value, EnumValues);
        }
    }
}

/*
 * String parameter value, where null means not set.
 */
namespace Modes.BusinessLogic
{
    internal class ConstParamString : ConstParam, IConstParamString
    {
        internal ConstParamString(IConstParamDefinition param, string value)
            : base(param)
        {
            Value = value;
        }

        public string Value
        {
            get;
            protected internal set;
        }

        public override object GetValue()
        {
            return Value;
        }

        public override void SetValue(object value)
        {
            // Null passes through; any non-string object throws InvalidCastException.
            this.Value = (string)value;
        }

        public override ConstParam Clone()
        {
            // The clone shares the definition and the same string instance.
            return new ConstParamString((IConstParamDefinition)ParamDef, Value);
        }
    }
}

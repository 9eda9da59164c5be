/*
 * Boolean parameter value, where null means the value is not set.
 */
namespace Modes.BusinessLogic
{
    internal class ConstParamBool : ConstParam, IConstParamBool
    {
        internal ConstParamBool(IConstParamDefinition param, bool? value)
            : base(param)
        {
            this.Value = value;
        }

        public bool? Value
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
            // A null object becomes null and a boxed bool is unboxed; any other type throws
            // InvalidCastException.
            this.Value = (bool?)value;
        }

        public override ConstParam Clone()
        {
            // The clone shares the same definition object and only copies the value.
            return new ConstParamBool((IConstParamDefinition)ParamDef, Value);
        }
    }
}

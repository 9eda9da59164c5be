/*
 * Integer parameter value, where null means not set.
 */
namespace Modes.BusinessLogic
{
    internal class ConstParamInt: ConstParam, IConstParamInt
    {
        internal ConstParamInt(IConstParamDefinition param, int? value)
            : base(param)
        {
            this.Value = value;
        }

        public int? Value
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
            // Only null or a boxed int is accepted; other numeric types such as a boxed long throw
            // InvalidCastException.
            this.Value = (int?)value;
        }

        public override ConstParam Clone()
        {
            // The clone shares the definition and copies the value.
            return new ConstParamInt((IConstParamDefinition)ParamDef, Value);
        }
    }
}

/*
 * Floating-point parameter value, where null means not set.
 */
namespace Modes.BusinessLogic
{
    internal class ConstParamDouble : ConstParam, IConstParamDouble
    {
        internal ConstParamDouble(IConstParamDefinition param, double? value)
            : base(param)
        {
            this.Value = value;
        }

        public double? Value
        {
            get;
            protected internal set;
        }

        public override object GetValue()
        {
            return this.Value;
        }

        public override void SetValue(object value)
        {
            // Only null or a boxed double is accepted; a boxed int or other type throws
            // InvalidCastException.
            this.Value = (double?)value;
        }

        public override ConstParam Clone()
        {
            // The clone shares the definition and copies the value.
            return new ConstParamDouble((IConstParamDefinition)ParamDef, Value);
        }
    }
}

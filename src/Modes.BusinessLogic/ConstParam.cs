/*
 * Abstract base for typed parameter values: each subclass stores its own nullable value, exposes
 * it boxed through GetValue and SetValue, and Clone builds a new instance over the same
 * definition.
 */
namespace Modes.BusinessLogic
{
    /// <summary>
    /// Базовый класс для условно-постоянных характеристик вагонов
    /// </summary>
    internal abstract class ConstParam: ParamBase, IConstParam
    {
        internal ConstParam(IConstParamDefinition paramDefinition)
              : base(paramDefinition)
        {}

        public abstract object GetValue();

        public abstract void SetValue(object value);

        public override string ToString()
        {
            // A null value formats as empty quotes, so a parameter named "X" holding 5 prints X =
            // "5" and with no value prints X = "".
            return string.Format("{0} = \"{1}\"", Name, GetValue());
        }

        public abstract ConstParam Clone();
    }
}

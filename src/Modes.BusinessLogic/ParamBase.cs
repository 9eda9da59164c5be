/*
 * Base for parameter values: every descriptive property forwards to the shared definition, so
 * values hold no metadata of their own. Owner, the object a parameter belongs to, is the only
 * state kept here besides the definition.
 */
using System;

namespace Modes.BusinessLogic
{
	/// <summary>
	/// Базовый класс для описателей параметров оборудования
	/// </summary>
    public abstract class ParamBase : IParamBase
	{
        internal ParamBase(IParamDefinition paramDefenition)
		{
            ParamDef = paramDefenition;
		}

        /// <summary>
        /// Описатель параметра
        /// </summary>
        protected IParamDefinition ParamDef { get; private set; }

        public string Description
        {
            get { return ParamDef.Description; }
        }

        public int Order
        {
            get { return ParamDef.Order; }
        }

        public string XmlTag
        {
            get { return ParamDef.XmlTag; }
        }

        /// <summary>
        /// Assignable only inside the assembly; nothing here sets it, so it stays null until that
        /// code does.
        /// </summary>
        public IGenObject Owner { get; internal set; }

        public ModesValueType ValueType
        {
            get { return ParamDef.ValueType; }
        }

		#region IModesCollectionItem Members

        public string Name
		{
			get { return ParamDef.Name; }
		}
		
		public int Id
		{
			get { return ParamDef.Id; }
		}
		#endregion
	}
}

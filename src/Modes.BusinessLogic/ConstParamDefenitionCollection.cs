/*
 * Collection of parameter definitions with lookups by id, by name and by XML tag. AddConstParam
 * accepts only the concrete ConstParamDefinition, while lookups return the interface.
 */
using System;

namespace Modes.BusinessLogic
{
	/// <summary>
	/// Коллекция описаний условно-постоянных характеристик вагона
	/// </summary>
	public class ConstParamDefenitionCollection: ModesCollection<IConstParamDefinition> , IConstParamDefenitionCollection
	{
        /// <summary>
        /// Коллекция
        /// </summary>
        public ConstParamDefenitionCollection():base()
        {
        }

        /// <summary>
        /// Добавить параметр в коллекцию
        /// </summary>
        internal void AddConstParam(ConstParamDefinition varParam)
        {
            base.AddItem(varParam);
        }

        public IConstParamDefinition this[int id]
        {
            get
            {
                try
                {
                    // A failed base lookup is rethrown as a plain Exception whose message includes
                    // the id.
                    return base[id];
                }
                catch
                {
                    throw new Exception("Условно-постоянная характеристика с внутренним идентификатором" + id + " не найдена в коллекции");
                }
            }
        }

        public IConstParamDefinition this[string name]
        {
            get
            {
                try
                {
                    return base[name];
                }
                catch
                {
                    throw new Exception("Условно-постоянная характеристика с именем" + name + " не найдена в коллекции");
                }
            }
        }

        public IConstParamDefinition FindByXmlTag(string xmlTag)
        {
            // Linear scan in enumeration order; the first definition whose tag matches wins, so
            // duplicate tags hide all but the first.
            foreach (var constParamDef in this)
            {
                // string.Equals is an ordinal, case-sensitive comparison; every scanned definition
                // must have a non-null XmlTag or this line throws NullReferenceException.
                if (constParamDef.XmlTag.Equals(xmlTag)) return constParamDef;
            }
            // Reached only when no tag matched, including when the collection is empty.
            throw new Exception("Условно-постоянная характеристика с xml тегом " + xmlTag + " не найдена в коллекции");
        }
    }
}

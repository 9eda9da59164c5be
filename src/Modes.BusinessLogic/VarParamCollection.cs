/*
 * Collection of variable-parameter definitions that can be looked up by id, name or XML tag. Each
 * lookup throws a plain Exception naming the missing key instead of returning null. The indexers
 * catch any failure from the base lookup and replace it with that message.
 */
using System;

namespace Modes.BusinessLogic
{
    public class VarParamCollection : ModesCollection<IVarParamDefinition>, IVarParamCollection
    {
        public VarParamCollection()
        {
            
        }

        internal void AddVarParam(IVarParamDefinition varParam)
        {
            this.AddItem(varParam);
        }




        public new IVarParamDefinition this[int id]
        {
            get
            {
                try
                {
                    return base[id];
                }
                catch
                {
                    
                    // Any exception from the base lookup is replaced here, so its original type
                    // and details are lost.
                    throw new System.Exception("Условно-переменная характеристика с внутренним идентификатором " + id + " не найдена в коллекции");
                    
                }
            }
        }

        public new IVarParamDefinition this[string name]
        {
            get
            {
                try
                {
                    return base[name];
                }
                catch
                {   
                    throw new System.Exception("Условно-переменная характеристика с именем" + name + " не найдена в коллекции");
                }
            }
        }

        public new int Count
        {
            get { return items.Count; }
        }



        /// <summary>
        /// Linear scan that returns the first definition whose tag matches exactly, case-sensitive.
        /// It throws when none matches.
        /// </summary>
        public IVarParamDefinition FindByXmlTag(string xmlTag)
        {
            foreach (IVarParamDefinition itm in this)
            {
                if (itm.XmlTag.Equals(xmlTag))
                    return itm;
            }
            throw new System.Exception("Условно-переменная характеристика с xml тегом " + xmlTag + " не найдена в коллекции");
        }


    }
}

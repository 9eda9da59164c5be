/*
 * Keeps the set of network object type descriptions. GenObjectTypeCollection stores GenObjectType
 * items and looks them up by internal id, name or XML tag, and turns a failed lookup into an
 * Exception with a Russian message naming the missing key. GenObjectType holds a type's
 * descriptive fields, set once in its constructor, and owns its own collections of constant and
 * variable parameter definitions, from which GridStep is derived. Within this class, items are
 * added only through the internal AddObjectType.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    public class GenObjectTypeCollection : ModesCollection<IGenObjectType>, IGenObjectTypeCollection
    {
        public GenObjectTypeCollection()
        {
        }
        /// <summary>
        /// Hides the base id indexer. Whatever the base lookup throws is caught and replaced by a
        /// plain Exception, so callers see only this message and not the original exception.
        /// </summary>
        public new IGenObjectType this[int id]
        {
            get
            {
                try
                {
                    return base[id];
                }
                catch
                {
                    throw new Exception("Тип с внутренним идентификатором" + id + " не найден в коллекции");
                }
            }
        }
        
        /// <summary>
        /// Wraps the lookup by name the same way as the id indexer.
        /// </summary>
        public new IGenObjectType this[string name]
        {
            get
            {
                try
                {
                    return base[name];
                }
                catch
                {
                    throw new Exception("Тип с именем " + name + " не найден в коллекции");
                }
            }
        }
        
        /// <summary>
        /// Scans in order and returns the first type whose XmlTag equals xmlTag by a case-sensitive
        /// ordinal comparison; if none matches it throws rather than returning null. The foreach
        /// casts each item to GenObjectType, and a stored type with a null XmlTag makes Equals
        /// throw NullReferenceException.
        /// </summary>
        public IGenObjectType FindByXmlTag(string xmlTag)
        {
            foreach (GenObjectType gt in this)
            {
                if (gt.XmlTag.Equals(xmlTag))
                {
                    return gt;
                }
            }

            throw new Exception("Тип с xml тегом '" + xmlTag + "' не найден в коллекции");
        }
        
        internal void AddObjectType(GenObjectType objectType)
        {
            base.AddItem(objectType);
        }
    }
    
    /// <summary>
    /// Класс для описания типа сетевого объекта
    /// </summary>
	public class GenObjectType : IGenObjectType
    {
        private ConstParamDefenitionCollection _constParams;
        private VarParamCollection _varParams;
        /// <summary>
        /// A null infrangible becomes false, and a null id leaves Id at its default of 0. Both
        /// parameter collections start empty and are never replaced, so VarParams and ConstParams
        /// always return the same instances.
        /// </summary>
        public GenObjectType(string name, string description, string xmlTag, Nullable<bool> infrangible, int useInUI, byte[] rawIcon = null, int? id = null)
        {
            this.Name = name;
            this.Description = description;
            this.XmlTag = xmlTag;
            this.RawIcon = rawIcon;
            this.UseInUI = useInUI;
            _constParams = new ConstParamDefenitionCollection();
            _varParams = new VarParamCollection();
            if (infrangible.HasValue)
                IsInfrangible = infrangible.Value;
            else
                IsInfrangible = false;
            if (id.HasValue)
            {
                Id = id.Value;
            }
        }
        
        #region Реализация интерфейса IGenObjectType
        private int _id;
		public int Id
		{
            get { return _id; }
            private set { _id = value; }
		}
        private int _useInUI;
        public int UseInUI
        {
            get { return _useInUI; }
            private set { _useInUI = value; }
        }
		/// <summary>
		/// True only when Name is exactly "station", compared case-sensitively.
		/// </summary>
		public bool IsStation
		{
			get
			{
				if ((Name == "station")) {
					return true;
				}
				else {
					return false;
				}
			}
		}
		private string _name;
		public string Name
		{
            get { return _name; }
            private set { _name = value; }
		}
		private string _description;
		public string Description
		{
            get { return _description; }
            private set { _description = value; }
		}
		private string _xmlTag;
		public string XmlTag
		{
            get { return _xmlTag; }
            private set { _xmlTag = value; }
		}
		private bool _isInfrangible;
		public bool IsInfrangible
		{
            get { return _isInfrangible; }
            private set { _isInfrangible = value; }
		}
		private byte[] _rawIcon;
		public byte[] RawIcon
		{
            get { return _rawIcon; }
            private set { _rawIcon = value; }
		}
        public IVarParamCollection VarParams
        {
            get
            {
                return _varParams;
            }
        }

        public IConstParamDefenitionCollection ConstParams
        {
            get
            {
                return _constParams;
            }
        }
        /// <summary>
        /// Smallest Step among the variable parameters, or 0 when there are none. For steps 30, 15
        /// and 60, the first pass sets s to 30, then the minimum drops to 15 and stays there.
        /// </summary>
        public int GridStep
        {
            get
            {
                int? s = null;
                foreach (VarParamDefinition param in _varParams)
                {
                    if ((!s.HasValue))
                    {
                        s = param.Step;
                    }
                    s = Math.Min(s.Value, param.Step);
                }
		        if (!s.HasValue)
		        {
		            s = 0;
		        }
                return s.Value;
            }
        }
#endregion
    }
}

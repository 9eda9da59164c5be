/*
 * Link parameter value: keeps the raw link text in ValueStr and a list of resolved objects that
 * are added afterwards through AddLinkObject. Values is a live read-only view of that list, and
 * Value is its first entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Modes.BusinessLogic
{
    internal class ConstParamLink : ConstParam, IConstParamLink
    {
        List<IGenObject> _links;
        
        internal ConstParamLink(IConstParamDefinition param, string valueStr)
            : base(param)
        {
            this.ValueStr = valueStr;
            _links = new List<IGenObject>();
            // The view wraps _links itself, so objects added later through AddLinkObject appear in
            // Values.
            Values = new ReadOnlyCollection<IGenObject>(_links);
        }

        public IGenObject Value
        {
            get
            {
                // With no linked objects the result is null.
                if (_links.Count > 0)
                {
                    return _links[0];
                }
                else
                {
                    return null;
                }
            }
        }

        public string ValueStr
        {
            get;
            private set;
        }

        public ReadOnlyCollection<IGenObject> Values
        {
            get;
            private set;
        }

        internal void AddLinkObject(GenObject linkObj)
        {
            _links.Add(linkObj);
        }

        public override object GetValue()
        {
            // Returns the link text, not the linked objects.
            return ValueStr;
        }

        public override void SetValue(object value)
        {
            // A non-string argument sets ValueStr to null instead of throwing.
            ValueStr = value as string;
        }

        public override ConstParam Clone()
        {
            // Only the text is copied; the clone starts with an empty link list.
            return new ConstParamLink((IConstParamDefinition)ParamDef, ValueStr);
        }
    }
}

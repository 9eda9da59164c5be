/*
 * Data holder pairing an object type and a parameter with a check type and values.
 */
using System.Collections.Generic;

namespace Renteza.Modes.Component.NSI.Private
{
    internal class ViewParamRule
    {
        public int IdObjType { get; set; }
        public int IdParam { get; set; }
        public string CheckType { get; set; }
        public IList<string> Values { get; set; }
    }
}

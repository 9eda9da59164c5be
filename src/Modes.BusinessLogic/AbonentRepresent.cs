/*
 * Holds an inter-level abonent with its validity start, optional end and a string-to-string
 * equipment dictionary.
 */
using System;
using System.Collections.Generic;
using Modes.DataAccess;
using Modes;
using Modes.BusinessLogic.SO;
using Modes.BusinessLogic.SO.DataParser;

namespace Modes.BusinessLogic
{
    class AbonentRepresent
    {
        public Modes.InterLevel.InterLevelAbonent data;
        public DateTime dtStart;
        public DateTime? dtEnd;
        public Dictionary<string,string> eqipment;
    }
}

using System;
using System.Collections.Generic;

namespace Modes.InterLevel
{
    /// <summary>
    /// Абонент межуровневого обмена: код, идентификатор (автор документов) и станции (внутренние коды), чьё оборудование
    /// он присылает
    /// </summary>
    [Serializable]
    public class InterLevelAbonent
    {
        public int id { get; set; }
        public Guid Sql_uid { get; set; }
        public List<int> Objects { get; set; }
    }
}

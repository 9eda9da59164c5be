/*
 * Adds two typed tables to OptionsDataSet. MODES_zvkRepairTypeMapping pairs a zvkIdent with a
 * modesIdent for an object type and model type. MODES_Options holds named string settings. The
 * OptionsDataSet constructor registers both tables, and the properties here look them up by table
 * name. Each table overrides NewRowFromBuilder, so NewRow and Rows hand out the matching typed row
 * class.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Настройки заявок на ремонт: соответствие видов ремонта ПК Заявки видам ремонта Системы (MODES_zvkRepairTypeMapping)
    /// и системные параметры (MODES_Options: часовые пояса заявок zvkTimeZone, zvkTimeZone2)
    /// </summary>
    public partial class OptionsDataSet
    {
        public MODES_zvkRepairTypeMappingDataTable MODES_zvkRepairTypeMapping
        {
            // The string must equal the TableName set in the table's constructor; otherwise the
            // cast receives null and the property returns null.
            get { return (MODES_zvkRepairTypeMappingDataTable)Tables["MODES_zvkRepairTypeMapping"]; }
        }

        public MODES_OptionsDataTable MODES_Options
        {
            get { return (MODES_OptionsDataTable)Tables["MODES_Options"]; }
        }

        public class MODES_zvkRepairTypeMappingDataTable : TypedTableBase<MODES_zvkRepairTypeMappingRow>
        {
            public MODES_zvkRepairTypeMappingDataTable()
            {
                TableName = "MODES_zvkRepairTypeMapping";
                Columns.Add("idObjectType", typeof(int));
                Columns.Add("modelType", typeof(int));
                Columns.Add("zvkIdent", typeof(string));
                // No primary key is set. Several rows can share the same idObjectType, modelType
                // and zvkIdent, and lookups must scan Rows or use Select.
                Columns.Add("modesIdent", typeof(string));
            }

            /// <summary>
            /// Called by DataTable.Clone and Copy so that copies keep this typed class.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_zvkRepairTypeMappingDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_zvkRepairTypeMappingRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_zvkRepairTypeMappingRow);
            }
        }

        public class MODES_zvkRepairTypeMappingRow : DataRow
        {
            internal MODES_zvkRepairTypeMappingRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idObjectType { get { return (int)this["idObjectType"]; } set { this["idObjectType"] = value; } }
            public int modelType { get { return (int)this["modelType"]; } set { this["modelType"] = value; } }
            public string zvkIdent { get { return (string)this["zvkIdent"]; } set { this["zvkIdent"] = value; } }
            public string modesIdent { get { return (string)this["modesIdent"]; } set { this["modesIdent"] = value; } }
        }

        public class MODES_OptionsDataTable : TypedTableBase<MODES_OptionsRow>
        {
            public MODES_OptionsDataTable()
            {
                TableName = "MODES_Options";
                DataColumn name = Columns.Add("name", typeof(string));
                Columns.Add("value", typeof(string));
                // name is the key, so each option name appears at most once. For example,
                // Rows.Find("zvkTimeZone") returns that row or null, and adding the same name
                // twice throws ConstraintException.
                PrimaryKey = new[] { name };
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_OptionsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_OptionsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_OptionsRow);
            }
        }

        public class MODES_OptionsRow : DataRow
        {
            internal MODES_OptionsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            /// <summary>
            /// value may hold DBNull. The getter casts without checking, so call IsvalueNull first.
            /// </summary>
            public string value { get { return (string)this["value"]; } set { this["value"] = value; } }

            public bool IsvalueNull() { return IsNull("value"); }
        }
    }
}

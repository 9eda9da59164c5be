/*
 * Holds variable characteristic values of objects in a typed DataSet with a single table,
 * MODES_VarVal. Each row is identified by a five-part key: object, parameter, layer, source and
 * time. The table class builds its columns and key in its constructor and overrides the row
 * factory, so every row it creates is a MODES_VarValRow with typed accessors. DeleteData only
 * marks rows with DataRow.Delete, so the deletions stay as pending changes in the set.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор значений переменных характеристик объектов (MODES_VarVal)
    /// </summary>
    [Serializable]
    public partial class DataDataSet : DataSet
    {
        public DataDataSet()
        {
            DataSetName = "DataDataSet";
            // The table is created and added here, so the MODES_VarVal property can cast
            // Tables["MODES_VarVal"] without a null check for sets built by this constructor.
            Tables.Add(new MODES_VarValDataTable());
        }

        public MODES_VarValDataTable MODES_VarVal
        {
            get { return (MODES_VarValDataTable)Tables["MODES_VarVal"]; }
        }

        public class MODES_VarValDataTable : TypedTableBase<MODES_VarValRow>
        {
            public MODES_VarValDataTable()
            {
                TableName = "MODES_VarVal";
                DataColumn idObject = Columns.Add("idObject", typeof(int));
                DataColumn idParam = Columns.Add("idParam", typeof(int));
                DataColumn idLayer = Columns.Add("idLayer", typeof(int));
                DataColumn idSource = Columns.Add("idSource", typeof(int));
                DataColumn dt = Columns.Add("dt", typeof(DateTime));
                Columns.Add("value", typeof(string));
                Columns.Add("manual", typeof(bool));
                Columns.Add("user", typeof(int));
                Columns.Add("comment", typeof(string));
                // Because of this composite key, Rows.Add throws ConstraintException when a row
                // repeats all five values, such as the same object, parameter, layer and source at
                // the same dt. Rows.Find takes the five values in this order.
                PrimaryKey = new[] { idObject, idParam, idLayer, idSource, dt };
            }

            public MODES_VarValRow this[int index]
            {
                get { return (MODES_VarValRow)Rows[index]; }
            }

            public MODES_VarValRow NewMODES_VarValRow()
            {
                // NewRow goes through NewRowFromBuilder, so the cast holds; the row stays detached
                // until AddMODES_VarValRow.
                return (MODES_VarValRow)NewRow();
            }

            public void AddMODES_VarValRow(MODES_VarValRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_VarValRow(MODES_VarValRow row)
            {
                Rows.Remove(row);
            }

            // Вид данных слоя для DeleteData - значения перечисления Modes.BusinessLogic.Layers
            private const int LayerKindStation = 0;
            private const int LayerKindOperational = 1;

            /// <summary>
            /// Помечает удалёнными (DataRow.Delete) значения объектов objInners в слое idLayer.
            /// layerKind - вид данных слоя, (int)Layers:
            /// 0 (Layers.Station) - станционные данные: строки с idSource = ValueSource.Modes;
            /// 1 (Layers.Operational) - оперативные данные: строки с любым другим idSource (ImportFile, Maket, ...).
            /// Уже удалённые строки пропускаются; добавленные (Added) строки при Delete() отсоединяются.
            /// </summary>
            public void DeleteData(IList<int> objInners, int idLayer, int layerKind)
            {
                // Any other layerKind throws before any row is touched, so an invalid call deletes
                // nothing.
                if (layerKind != LayerKindStation && layerKind != LayerKindOperational)
                {
                    throw new ArgumentOutOfRangeException("layerKind", layerKind, "Неизвестный вид данных слоя");
                }

                // The set removes duplicates from objInners and gives constant-time lookups per
                // row; a null list throws from the HashSet constructor.
                HashSet<int> inners = new HashSet<int>(objInners);
                bool station = layerKind == LayerKindStation;
                List<MODES_VarValRow> toDelete = new List<MODES_VarValRow>();
                foreach (MODES_VarValRow row in this)
                {
                    // The Deleted check must come first: reading idLayer or idObject on a deleted
                    // row throws because it has no current version, and || stops before that read.
                    if (row.RowState == DataRowState.Deleted || row.idLayer != idLayer || !inners.Contains(row.idObject))
                    {
                        continue;
                    }

                    // With layerKind 0, only rows whose idSource casts to ValueSource.Modes match.
                    // With layerKind 1, rows from every other source match and the Modes rows are
                    // kept.
                    Modes.ValueSource source = (Modes.ValueSource)row.idSource;
                    bool isStationData = source == Modes.ValueSource.Modes;
                    if (isStationData == station)
                    {
                        toDelete.Add(row);
                    }
                }

                // Deletion runs as a second pass because Delete on an Added row removes it from
                // Rows, which would change the collection enumerated above.
                foreach (MODES_VarValRow row in toDelete)
                {
                    row.Delete();
                }
            }

            /// <summary>
            /// Clone and Copy of the table call this, so copies are still MODES_VarValDataTable
            /// instances.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_VarValDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // Every row the table creates, including rows loaded by Fill or Merge, is built
                // here as a MODES_VarValRow.
                return new MODES_VarValRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_VarValRow);
            }
        }

        public class MODES_VarValRow : DataRow
        {
            internal MODES_VarValRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// These getters cast directly, so reading a column that holds DBNull throws
            /// InvalidCastException; value and comment below return null instead.
            /// </summary>
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
            public int idSource { get { return (int)this["idSource"]; } set { this["idSource"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            public string value { get { return IsNull("value") ? null : (string)this["value"]; } set { this["value"] = value; } }
            public bool manual { get { return (bool)this["manual"]; } set { this["manual"] = value; } }
            public int user { get { return (int)this["user"]; } set { this["user"] = value; } }
            public string comment { get { return IsNull("comment") ? null : (string)this["comment"]; } set { this["comment"] = value; } }

            public bool IsvalueNull() { return IsNull("value"); }
        }
    }
}

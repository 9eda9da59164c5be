/*
 * Defines a typed DataSet of five maket tables, built column by column in code, with typed row
 * classes over the untyped DataRow indexer. The constructor adds the tables once, and the
 * properties look them up by name, so each TableName must match its property's lookup key. No keys
 * or relations are declared. The id columns of the four child tables count down from -1 as
 * temporary in-memory ids. The partial file beside this one adds query and adapter builders to the
 * same nested table classes and derives its SQL column lists from the columns declared here, in
 * this order.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор макетов: заголовки (MODES_Makets), акцепт объектов (MODES_MaketsAccept),
    /// объекты (MODES_MaketObjects), значения (MODES_MaketValues) и дочерние макеты (MODES_ChildMakets).
    /// Первичных ключей нет: MaketsUtil.MergeMaketsDatasets добавляет пустые строки и копирует ItemArray
    /// (в том числе чужие временные id) до восстановления собственного id.
    /// </summary>
    [Serializable]
    public partial class MaketListDataSet : DataSet
    {
        /// <summary>
        /// Tables are added in the order makets, accept, objects, values, children. The typed
        /// properties do not depend on this order because they look tables up by name.
        /// </summary>
        public MaketListDataSet()
        {
            DataSetName = "MaketListDataSet";
            Tables.Add(new MODES_MaketsDataTable());
            Tables.Add(new MODES_MaketsAcceptDataTable());
            Tables.Add(new MODES_MaketObjectsDataTable());
            Tables.Add(new MODES_MaketValuesDataTable());
            Tables.Add(new MODES_ChildMaketsDataTable());
        }

        public MODES_MaketsDataTable MODES_Makets
        {
            // If no table has this name, the lookup returns null and so does the property. A table
            // of another type under this name makes the cast throw InvalidCastException.
            get { return (MODES_MaketsDataTable)Tables["MODES_Makets"]; }
        }

        public MODES_MaketsAcceptDataTable MODES_MaketsAccept
        {
            get { return (MODES_MaketsAcceptDataTable)Tables["MODES_MaketsAccept"]; }
        }

        public MODES_MaketObjectsDataTable MODES_MaketObjects
        {
            get { return (MODES_MaketObjectsDataTable)Tables["MODES_MaketObjects"]; }
        }

        public MODES_MaketValuesDataTable MODES_MaketValues
        {
            get { return (MODES_MaketValuesDataTable)Tables["MODES_MaketValues"]; }
        }

        public MODES_ChildMaketsDataTable MODES_ChildMakets
        {
            get { return (MODES_ChildMaketsDataTable)Tables["MODES_ChildMakets"]; }
        }

        public partial class MODES_MaketsDataTable : TypedTableBase<MODES_MaketsRow>
        {
            /// <summary>
            /// Columns are declared in the order used by SELECT and INSERT lists and by ItemArray
            /// copies. Inserting or reordering a column therefore shifts positions for any code
            /// that copies ItemArray between tables.
            /// </summary>
            public MODES_MaketsDataTable()
            {
                TableName = "MODES_Makets";
                Columns.Add("mrid", typeof(Guid));
                Columns.Add("dtCreated", typeof(DateTime));
                Columns.Add("dtReceived", typeof(DateTime));
                Columns.Add("dtSent", typeof(DateTime));
                Columns.Add("dtTarget", typeof(DateTime));
                Columns.Add("state", typeof(int));
                Columns.Add("idTask", typeof(int));
                Columns.Add("afterGateClosed", typeof(bool));
                Columns.Add("sender", typeof(string));
                Columns.Add("comment", typeof(string));
                Columns.Add("checkPassed", typeof(bool));
                Columns.Add("sigValid", typeof(bool));
                Columns.Add("idLayer", typeof(int));
                Columns.Add("stationCount", typeof(int));
                // CreateMaket читает hasStationData до первой записи
                DataColumn hasStationData = Columns.Add("hasStationData", typeof(bool));
                // Without this default, a new row would hold DBNull and the hasStationData getter
                // would throw InvalidCastException. The other bool columns have no default and
                // must be set before they are read.
                hasStationData.DefaultValue = false;
                Columns.Add("isStationMaket", typeof(bool));
                Columns.Add("idLayerAccepted", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("innerCC", typeof(string));
                Columns.Add("MPPMReply", typeof(string));
                // URight и StationInners - вычисляемые столбцы: их заполняют запросы, в таблице БД их нет
                Columns.Add("URight", typeof(bool));
                Columns.Add("StationInners", typeof(string));
            }

            /// <summary>
            /// The cast holds because NewRowFromBuilder creates only MODES_MaketsRow instances for
            /// this table.
            /// </summary>
            public MODES_MaketsRow this[int index]
            {
                get { return (MODES_MaketsRow)Rows[index]; }
            }

            public int Count
            {
                // Rows.Count includes rows marked Deleted until AcceptChanges removes them.
                get { return Rows.Count; }
            }

            public MODES_MaketsRow NewMODES_MaketsRow()
            {
                return (MODES_MaketsRow)NewRow();
            }

            /// <summary>
            /// mrid has no default, so a row added without setting it holds DBNull and its mrid
            /// getter throws.
            /// </summary>
            public void AddMODES_MaketsRow(MODES_MaketsRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_MaketsRow(MODES_MaketsRow row)
            {
                // Rows.Remove drops the row outright instead of marking it Deleted, so an
                // adapter's DELETE command never sees it.
                Rows.Remove(row);
            }

            /// <summary>
            /// DataTable.Clone and Copy call CreateInstance, so copies stay MODES_MaketsDataTable
            /// and keep the typed methods of both partial files.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_MaketsDataTable();
            }

            /// <summary>
            /// NewRow goes through this builder, so every row of the table is a MODES_MaketsRow,
            /// including rows created while an adapter fills the table.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketsRow(builder);
            }

            /// <summary>
            /// DataTable uses GetRowType when it builds arrays of rows, for example for Select, so
            /// those arrays are typed too.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(MODES_MaketsRow);
            }
        }

        public class MODES_MaketsRow : DataRow
        {
            internal MODES_MaketsRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Value-type getters cast directly, so they throw InvalidCastException on a DBNull
            /// field.
            /// </summary>
            public Guid mrid { get { return (Guid)this["mrid"]; } set { this["mrid"] = value; } }
            public DateTime dtCreated { get { return (DateTime)this["dtCreated"]; } set { this["dtCreated"] = value; } }
            public DateTime dtReceived { get { return (DateTime)this["dtReceived"]; } set { this["dtReceived"] = value; } }
            public DateTime dtSent { get { return (DateTime)this["dtSent"]; } set { this["dtSent"] = value; } }
            public DateTime dtTarget { get { return (DateTime)this["dtTarget"]; } set { this["dtTarget"] = value; } }
            public int state { get { return (int)this["state"]; } set { this["state"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public bool afterGateClosed { get { return (bool)this["afterGateClosed"]; } set { this["afterGateClosed"] = value; } }
            /// <summary>
            /// String getters turn DBNull into null, so they need no Is...Null method.
            /// </summary>
            public string sender { get { return IsNull("sender") ? null : (string)this["sender"]; } set { this["sender"] = value; } }
            public string comment { get { return IsNull("comment") ? null : (string)this["comment"]; } set { this["comment"] = value; } }
            public bool checkPassed { get { return (bool)this["checkPassed"]; } set { this["checkPassed"] = value; } }
            public bool sigValid { get { return (bool)this["sigValid"]; } set { this["sigValid"] = value; } }
            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
            public int stationCount { get { return (int)this["stationCount"]; } set { this["stationCount"] = value; } }
            public bool hasStationData { get { return (bool)this["hasStationData"]; } set { this["hasStationData"] = value; } }
            public bool isStationMaket { get { return (bool)this["isStationMaket"]; } set { this["isStationMaket"] = value; } }
            public int idLayerAccepted { get { return (int)this["idLayerAccepted"]; } set { this["idLayerAccepted"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public string innerCC { get { return IsNull("innerCC") ? null : (string)this["innerCC"]; } set { this["innerCC"] = value; } }
            public string MPPMReply { get { return IsNull("MPPMReply") ? null : (string)this["MPPMReply"]; } set { this["MPPMReply"] = value; } }
            /// <summary>
            /// SelectMakets always fills URight with 1 or 0, but a row created in memory holds
            /// DBNull until URight is assigned.
            /// </summary>
            public bool URight { get { return (bool)this["URight"]; } set { this["URight"] = value; } }
            public string StationInners { get { return IsNull("StationInners") ? null : (string)this["StationInners"]; } set { this["StationInners"] = value; } }

            /// <summary>
            /// Call these before reading the matching value-type property; a column without such a
            /// method is read directly by its getter.
            /// </summary>
            public bool IsdtCreatedNull() { return IsNull("dtCreated"); }
            public bool IsdtReceivedNull() { return IsNull("dtReceived"); }
            public bool IsdtSentNull() { return IsNull("dtSent"); }
            public bool IsafterGateClosedNull() { return IsNull("afterGateClosed"); }
            public bool IscheckPassedNull() { return IsNull("checkPassed"); }
            public bool IssigValidNull() { return IsNull("sigValid"); }
            public bool IsidLayerNull() { return IsNull("idLayer"); }
            public bool IsidLayerAcceptedNull() { return IsNull("idLayerAccepted"); }
            public bool IsinnerCCNull() { return IsNull("innerCC"); }
            public bool IsMPPMReplyNull() { return IsNull("MPPMReply"); }
        }

        public partial class MODES_MaketsAcceptDataTable : TypedTableBase<MODES_MaketsAcceptRow>
        {
            public MODES_MaketsAcceptDataTable()
            {
                TableName = "MODES_MaketsAccept";
                DataColumn id = Columns.Add("id", typeof(int));
                // Seed -1 and step -1 give new rows the ids -1, -2, -3 ... in creation order. The
                // INSERT command leaves id out and reads nothing back, so these values stay in the
                // row after saving.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                // mridMaket links an accept row to its maket; the other child tables use
                // maketMrid.
                Columns.Add("mridMaket", typeof(Guid));
                Columns.Add("idObject", typeof(int));
                Columns.Add("idLayer", typeof(int));
            }

            public MODES_MaketsAcceptRow this[int index]
            {
                get { return (MODES_MaketsAcceptRow)Rows[index]; }
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public MODES_MaketsAcceptRow NewMODES_MaketsAcceptRow()
            {
                return (MODES_MaketsAcceptRow)NewRow();
            }

            public void AddMODES_MaketsAcceptRow(MODES_MaketsAcceptRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_MaketsAcceptRow(MODES_MaketsAcceptRow row)
            {
                // Like RemoveMODES_MaketsRow, this drops the row without a Deleted state.
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_MaketsAcceptDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketsAcceptRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_MaketsAcceptRow);
            }
        }

        public class MODES_MaketsAcceptRow : DataRow
        {
            internal MODES_MaketsAcceptRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// id holds a negative temporary value for rows created in memory and the database
            /// value for rows read from the database.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public Guid mridMaket { get { return (Guid)this["mridMaket"]; } set { this["mridMaket"] = value; } }
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
        }

        public partial class MODES_MaketObjectsDataTable : TypedTableBase<MODES_MaketObjectsRow>
        {
            public MODES_MaketObjectsDataTable()
            {
                TableName = "MODES_MaketObjects";
                DataColumn id = Columns.Add("id", typeof(int));
                // Same countdown as the accept table: the first new object row gets id -1.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("maketMrid", typeof(Guid));
                Columns.Add("idObject", typeof(int));
                // childMaket has no default, so a new row holds DBNull there until it is set.
                Columns.Add("childMaket", typeof(Guid));
            }

            public MODES_MaketObjectsRow this[int index]
            {
                get { return (MODES_MaketObjectsRow)Rows[index]; }
            }

            public MODES_MaketObjectsRow NewMODES_MaketObjectsRow()
            {
                return (MODES_MaketObjectsRow)NewRow();
            }

            public void AddMODES_MaketObjectsRow(MODES_MaketObjectsRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_MaketObjectsRow(MODES_MaketObjectsRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_MaketObjectsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketObjectsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_MaketObjectsRow);
            }
        }

        public class MODES_MaketObjectsRow : DataRow
        {
            internal MODES_MaketObjectsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public Guid maketMrid { get { return (Guid)this["maketMrid"]; } set { this["maketMrid"] = value; } }
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            /// <summary>
            /// This getter throws on DBNull; check IsNull("childMaket") on rows that may have no
            /// child maket.
            /// </summary>
            public Guid childMaket { get { return (Guid)this["childMaket"]; } set { this["childMaket"] = value; } }
        }

        public partial class MODES_MaketValuesDataTable : TypedTableBase<MODES_MaketValuesRow>
        {
            public MODES_MaketValuesDataTable()
            {
                TableName = "MODES_MaketValues";
                DataColumn id = Columns.Add("id", typeof(int));
                // Temporary ids count down from -1, as in the other child tables.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("maketMrid", typeof(Guid));
                Columns.Add("idObject", typeof(int));
                Columns.Add("idParam", typeof(int));
                Columns.Add("idSource", typeof(int));
                Columns.Add("idLayer", typeof(int));
                // dt is sent as DbType.DateTime. value is text and is sent as DbType.String,
                // whatever it represents.
                Columns.Add("dt", typeof(DateTime));
                Columns.Add("value", typeof(string));
                Columns.Add("manual", typeof(bool));
                Columns.Add("comment", typeof(string));
            }

            public MODES_MaketValuesRow this[int index]
            {
                get { return (MODES_MaketValuesRow)Rows[index]; }
            }

            public MODES_MaketValuesRow NewMODES_MaketValuesRow()
            {
                return (MODES_MaketValuesRow)NewRow();
            }

            public void AddMODES_MaketValuesRow(MODES_MaketValuesRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_MaketValuesDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketValuesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_MaketValuesRow);
            }
        }

        public class MODES_MaketValuesRow : DataRow
        {
            internal MODES_MaketValuesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public Guid maketMrid { get { return (Guid)this["maketMrid"]; } set { this["maketMrid"] = value; } }
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public int idSource { get { return (int)this["idSource"]; } set { this["idSource"] = value; } }
            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            /// <summary>
            /// value and comment return null for DBNull, while the numeric, date and Guid getters
            /// throw on it.
            /// </summary>
            public string value { get { return IsNull("value") ? null : (string)this["value"]; } set { this["value"] = value; } }
            public bool manual { get { return (bool)this["manual"]; } set { this["manual"] = value; } }
            public string comment { get { return IsNull("comment") ? null : (string)this["comment"]; } set { this["comment"] = value; } }

            /// <summary>
            /// manual is the only column in this table with a null check; read the manual property
            /// only when this returns false.
            /// </summary>
            public bool IsmanualNull() { return IsNull("manual"); }
        }

        public partial class MODES_ChildMaketsDataTable : TypedTableBase<MODES_ChildMaketsRow>
        {
            public MODES_ChildMaketsDataTable()
            {
                TableName = "MODES_ChildMakets";
                DataColumn id = Columns.Add("id", typeof(int));
                // ChildMakets rows hold just a temporary id and the parent maketMrid.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("maketMrid", typeof(Guid));
            }

            public MODES_ChildMaketsRow this[int index]
            {
                get { return (MODES_ChildMaketsRow)Rows[index]; }
            }

            public MODES_ChildMaketsRow NewMODES_ChildMaketsRow()
            {
                return (MODES_ChildMaketsRow)NewRow();
            }

            public void AddMODES_ChildMaketsRow(MODES_ChildMaketsRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_ChildMaketsRow(MODES_ChildMaketsRow row)
            {
                // Like the other Remove methods, this drops the row without marking it Deleted.
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ChildMaketsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ChildMaketsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ChildMaketsRow);
            }
        }

        public class MODES_ChildMaketsRow : DataRow
        {
            internal MODES_ChildMaketsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            /// <summary>
            /// maketMrid is the column that GetMaketsChildSelectDbCommand filters on to select the
            /// child rows of the given makets.
            /// </summary>
            public Guid maketMrid { get { return (Guid)this["maketMrid"]; } set { this["maketMrid"] = value; } }
        }
    }
}

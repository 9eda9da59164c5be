/*
 * Reads and writes makets (rows of the typed MaketListDataSet) and their accept, object, child and
 * value rows through an Enterprise Library Database. The Database may be SQL Server or SQL Server
 * Compact, and many queries branch on the provider type. Each instance carries a user login and a
 * table-name suffix chosen from ModelType; both are woven into the SQL, so one instance always
 * works on one set of tables for one user. The read methods build a fresh dataset by merging query
 * results into its typed tables. UpdateMakets writes a dataset's pending row changes back inside
 * one transaction. AdjustSendedMakets chains GetMakets, GetAdjustedMaketsDataset and UpdateMakets
 * to fold a sent dataset's decisions into the stored rows. The static helpers translate between
 * the stored integer state and the StatePosted and StateProceed enums, and most filters rely on
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Keeps no cached data between calls: every public method queries the database again and
    /// returns a new dataset, table or array.
    /// </summary>
    public class ManagerMaketList : IManagerMaketList
    {
        /// <summary>
        /// Used for every command, connection and provider check in the class. Set once by the
        /// constructor.
        /// </summary>
        private Database _dataBase;

        string UserLogin;

        #region static members
        /// <summary>
        /// Decodes the posted folder from a stored state, testing bits in a fixed priority:
        /// received, then needAdjust, then sent, then posted. For example, a state carrying both
        /// the received and posted bits yields received. A state with none of these bits throws,
        /// and that exception propagates out of every LINQ filter below that calls this method.
        /// </summary>
        public static StatePosted ConvertMaketStateToStatePosted(int state)
        {
            StatePosted statePosted;

            if ((state & (int)StatePosted.received) > 0)
            {
                statePosted = StatePosted.received;
            }
            else if ((state & (int)StatePosted.needAdjust) > 0)
            {
                statePosted = StatePosted.needAdjust;
            }
            else if ((state & (int)StatePosted.sent) > 0)
            {
                statePosted = StatePosted.sent;
            }
            else if ((state & (int)StatePosted.posted) > 0)
            {
                statePosted = StatePosted.posted;
            }
            else
            {
                throw new Exception("Неизвестное состояние макета");
            }

            return statePosted;
        }

        /// <summary>
        /// Decodes the proceed category in a fixed priority: normal, Rejected, Accepted,
        /// PartiallyAccepted, PrSuperseded. The first bit found wins, so a state with both the
        /// Rejected and Accepted bits reads as Rejected. A state with none of them throws.
        /// </summary>
        public static StateProceed ConvertMaketStateToStateProceed(int state)
        {
            StateProceed stateProceed;

            if ((state & (int)StateProceed.normal) > 0)
            {
                stateProceed = StateProceed.normal;
            }
            else if ((state & (int)StateProceed.Rejected) > 0)
            {
                stateProceed = StateProceed.Rejected;
            }
            else if ((state & (int)StateProceed.Accepted) > 0)
            {
                stateProceed = StateProceed.Accepted;
            }
            else if ((state & (int)StateProceed.PartiallyAccepted) > 0)
            {
                stateProceed = StateProceed.PartiallyAccepted;
            }
            else if ((state & (int)StateProceed.PrSuperseded) > 0)
            {
                stateProceed = StateProceed.PrSuperseded;
            }

            else
            {
                throw new Exception("Неизвестная категория макета");
            }

            return stateProceed;
        }

        /// <summary>
        /// Builds a stored state by ORing exactly one posted bit and one proceed bit. Arguments are
        /// compared by equality, so a combined flag value such as sent|posted matches no branch and
        /// throws instead of being merged. If the two enums use separate bits, decoding the result
        /// with the two methods above gives back the same pair.
        /// </summary>
        public static int ConvertMaketStateToInt(StatePosted statePosted, StateProceed stateProceed)
        {
            int state = 0;

            if (statePosted == StatePosted.received)
            {
                state |= (int)StatePosted.received;
            }
            else if (statePosted == StatePosted.needAdjust)
            {
                state |= (int)StatePosted.needAdjust;
            }
            else if (statePosted == StatePosted.sent)
            {
                state |= (int)StatePosted.sent;
            }
            else if (statePosted == StatePosted.sent)
            {
                state |= (int)StatePosted.sent;
            }
            else if (statePosted == StatePosted.posted)
            {
                state |= (int)StatePosted.posted;
            }
            else
            {
                throw new Exception("Неизвестное состояние макета");
            }




            if (stateProceed == StateProceed.normal)
            {
                state |= (int)StateProceed.normal;
            }
            else if (stateProceed == StateProceed.Rejected)
            {
                state |= (int)StateProceed.Rejected;
            }
            else if (stateProceed == StateProceed.Accepted)
            {
                state |= (int)StateProceed.Accepted;
            }
            else if (stateProceed == StateProceed.PartiallyAccepted)
            {
                state |= (int)StateProceed.PartiallyAccepted;
            }
            else if (stateProceed == StateProceed.PrSuperseded)
            {
                state |= (int)StateProceed.PrSuperseded;
            }

            else
            {
                throw new Exception("Неизвестная категория макета");
            }

            return state;
        }
        #endregion

        /// <summary>
        /// Appended to table names in the SQL templates, for example MODES_MaketObjects{prefix}. It
        /// stays empty unless the model type is OffLine, in which case the OffLine tables are used.
        /// </summary>
        protected string _modelTypePrefix = "";

        /// <summary>
        /// The login is stored as given, null included. Any ModelType other than OffLine leaves the
        /// prefix empty.
        /// </summary>
        public ManagerMaketList(Database db, ModelType modelType, string UserLogin = null)
        {
            this.UserLogin = UserLogin;

            _dataBase = db;

            if (modelType == ModelType.OffLine)
            {
                _modelTypePrefix = "OffLine";
            }
        }

        /// <summary>
        /// Корректировка макетов на отправку после того как они созданы и подписаны
        /// </summary>
        /// <param name="maketsDataset">Макеты, которые отправляются</param>
        public void AdjustSendedMakets(MaketListDataSet maketsDataset)
        {
            // A null dataset, or one with no maket rows, does nothing and touches no database.
            if (maketsDataset != null)
            {
                if (maketsDataset.MODES_Makets.Count > 0)
                {
                    // The stored copies are loaded without values (fillData false). The values
                    // table of the dataset handed to UpdateMakets is therefore empty, and no value
                    // rows are written.
                    Guid[] mrids = maketsDataset.MODES_Makets.Select(n => n.mrid).ToArray();
                    var makets_from_db = GetMakets(mrids, false);
                    // GetAdjustedMaketsDataset changes the loaded rows in place. UpdateMakets then
                    // opens its own connection and transaction and writes those changes.
                    UpdateMakets(GetAdjustedMaketsDataset(maketsDataset, makets_from_db));
                }
            }
        }

        /// <summary>
        /// Folds the proceed decisions and accept rows of an incoming dataset into rows freshly
        /// loaded from the database, and returns that same maketsFromDb object after changing it.
        /// Incoming makets with no stored row are ignored. Stored makets are touched only when
        /// their folder decodes as posted and the incoming category is not normal. For those, the
        /// state is rewritten, idLayerAccepted is copied when set, and the accept rows are
        /// reconciled by idObject. Edited rows become Modified, removed rows become Deleted and
        /// copied rows become Added, which is what UpdateMakets writes.
        /// </summary>
        public static MaketListDataSet GetAdjustedMaketsDataset(MaketListDataSet maketsDataset, MaketListDataSet maketsFromDb)
        {
            // Groups the incoming accept rows by maket. ToDictionary on the group keys cannot
            // collide, because GroupBy already makes the keys unique.
            Dictionary<Guid, IGrouping<Guid, MaketListDataSet.MODES_MaketsAcceptRow>> maketsAcceptGroups = maketsDataset.MODES_MaketsAccept.GroupBy(n => n.mridMaket).ToDictionary(n => n.Key);
            // ToDictionary throws if the stored set holds two maket rows with the same mrid.
            Dictionary<Guid, MaketListDataSet.MODES_MaketsRow> maketsDbRowsIndexed = maketsFromDb.MODES_Makets.ToDictionary(n => n.mrid);
            Dictionary<Guid, IGrouping<Guid, MaketListDataSet.MODES_MaketsAcceptRow>> maketsDbAcceptGroupsIndexed = maketsFromDb.MODES_MaketsAccept.GroupBy(n => n.mridMaket).ToDictionary(n => n.Key);

            foreach (MaketListDataSet.MODES_MaketsRow maket in maketsDataset.MODES_Makets)
            {
                MaketListDataSet.MODES_MaketsRow data_maket;

                // Matching is by mrid only. A maket present only in the incoming set produces no
                // insert.
                if (maketsDbRowsIndexed.TryGetValue(maket.mrid, out data_maket))
                {
                    // Decoding happens before the guards, so an incoming or stored state with no
                    // known bit throws and aborts the whole adjustment.
                    StateProceed state_proceed = ConvertMaketStateToStateProceed(maket.state);
                    StatePosted statePosted = ConvertMaketStateToStatePosted(data_maket.state);

                    // The folder is read from the stored state, not the incoming one: only makets
                    // the database still holds as posted are adjusted.
                    if (statePosted != StatePosted.posted)
                    {
                        continue;
                    }


                    // A normal category carries no decision, so neither the state nor the accept
                    // rows change.
                    if (state_proceed == StateProceed.normal)
                    {
                        continue;
                    }

                    // Keeps the posted folder and takes the category from the incoming row. For
                    // example, an incoming Rejected gives the stored row the posted bit ORed with
                    // the Rejected bit.
                    data_maket.state = ConvertMaketStateToInt(StatePosted.posted, state_proceed);

                    // Изменяем id слоя
                    if (!maket.IsidLayerAcceptedNull())
                        data_maket.idLayerAccepted = maket.idLayerAccepted;

                    // There are three cases. If both sides have accept rows, merge them by
                    // idObject. If only the stored side has them, delete them all. If only the
                    // incoming side has them, copy them all.
                    if (maketsDbAcceptGroupsIndexed.ContainsKey(maket.mrid))
                    {
                        if (maketsAcceptGroups.ContainsKey(maket.mrid))
                        {
                            // Both dictionaries are keyed by idObject, so two accept rows for the
                            // same object within one maket make ToDictionary throw.
                            Dictionary<int, MaketListDataSet.MODES_MaketsAcceptRow> accept_objectsRows = maketsDbAcceptGroupsIndexed[maket.mrid].ToDictionary(n => n.idObject);
                            Dictionary<int, MaketListDataSet.MODES_MaketsAcceptRow> doc_objectsRows = maketsAcceptGroups[maket.mrid].ToDictionary(n => n.idObject);

                            // The loop walks the grouping built at the start, not the table, so
                            // calling Delete inside it does not disturb the enumeration.
                            foreach (MaketListDataSet.MODES_MaketsAcceptRow row in maketsDbAcceptGroupsIndexed[maket.mrid])
                            {
                                MaketListDataSet.MODES_MaketsAcceptRow maketsAcceptRow = null;


                                // For a stored row whose object is missing from the incoming set,
                                // Delete marks it for a DELETE. For a matching row, only idLayer
                                // is copied; the row's other columns keep their stored values.
                                if (!doc_objectsRows.TryGetValue(row.idObject, out maketsAcceptRow))
                                {
                                    row.Delete();
                                }
                                else
                                {
                                    row.idLayer = maketsAcceptRow.idLayer;
                                }
                            }

                            // Incoming rows whose object is not yet stored are cloned into the
                            // stored table. ItemArray copies every column, including mridMaket and
                            // idObject, so the new Added row is inserted as is.
                            foreach (MaketListDataSet.MODES_MaketsAcceptRow row in maketsAcceptGroups[maket.mrid])
                            {
                                if (!accept_objectsRows.ContainsKey(row.idObject))
                                {
                                    MaketListDataSet.MODES_MaketsAcceptRow newRow = maketsFromDb.MODES_MaketsAccept.NewMODES_MaketsAcceptRow();
                                    newRow.ItemArray = row.ItemArray;
                                    maketsFromDb.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(newRow);
                                }
                            }

                        }
                        else // удаляем подтверждения пользователя
                        {
                            // The incoming set has no accept rows for this maket, so every stored
                            // confirmation for it is marked deleted.
                            foreach (MaketListDataSet.MODES_MaketsAcceptRow row in maketsDbAcceptGroupsIndexed[maket.mrid])
                            {
                                row.Delete();
                            }
                        }
                    }
                    else
                    {

                        // Nothing is stored yet, so each incoming accept row for this maket is
                        // copied in as a new Added row.
                        if (maketsAcceptGroups.ContainsKey(maket.mrid))
                        {
                            foreach (MaketListDataSet.MODES_MaketsAcceptRow row in maketsAcceptGroups[maket.mrid])
                            {
                                MaketListDataSet.MODES_MaketsAcceptRow newRow = maketsFromDb.MODES_MaketsAccept.NewMODES_MaketsAcceptRow();
                                newRow.ItemArray = row.ItemArray;
                                maketsFromDb.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(newRow);
                            }
                        }
                    }

                }
            }

            // The returned object is the maketsFromDb argument, not a copy, so the caller's
            // reference sees the same changes.
            return maketsFromDb;
        }

        /// <summary>
        /// Получения макетов по их популярным идентификаторам
        /// </summary>
        /// <param name="maketUids"></param>
        /// <param name="fillData"></param>
        /// <returns></returns>
        public MaketListDataSet GetMakets(Guid[] maketUids, bool fillData)
        {
            // An empty array returns an empty typed dataset without any database call.
            MaketListDataSet makets = new MaketListDataSet();

            if (maketUids.Length == 0)
                return makets;

            DataSet data = null;
            // The commands are only built here. The header command is executed later by
            // GetMaketsWithStationsInner, which also rewrites its text and runs it a second time.
            DbCommand selectMaketsCmd = makets.MODES_Makets.GetMaketsSelectByMridsDbCommand(
                _dataBase, maketUids, _modelTypePrefix, UserLogin);
            DbCommand selectMaketsAcceptCmd = makets.MODES_MaketsAccept.GetMaketsAcceptSelectByMridsDbCommand(
                _dataBase, maketUids, _modelTypePrefix);
            DbCommand selectMaketsObjectsCmd = makets.MODES_MaketObjects.GetMaketsObjectsSelectDbCommand(
                _dataBase, maketUids, _modelTypePrefix);
            DbCommand selectMaketsChildCmd = makets.MODES_ChildMakets.GetMaketsChildSelectDbCommand(
                _dataBase, maketUids, _modelTypePrefix);

            // Values are queried only when fillData is true; otherwise data stays null and
            // MODES_MaketValues stays empty.
            if (fillData)
            {
                DbCommand selectMaketsValuesCmd = makets.MODES_MaketValues.GetMaketsValuesSelectDbCommand(
                    _dataBase, maketUids, _modelTypePrefix);
                data = _dataBase.ExecuteDataSet(selectMaketsValuesCmd);
            }

            // The header result gains a StationInners column. Because the merge below uses
            // MissingSchemaAction.Error, the typed MODES_Makets table must already define that
            // column, or the merge throws.
            DataSet m = GetMaketsWithStationsInner(selectMaketsCmd);
            DataSet mA = _dataBase.ExecuteDataSet(selectMaketsAcceptCmd);
            DataSet mO = _dataBase.ExecuteDataSet(selectMaketsObjectsCmd);
            DataSet mC = _dataBase.ExecuteDataSet(selectMaketsChildCmd);

            makets.BeginInit();
            // With MissingSchemaAction.Error, any column in a query result that the typed table
            // lacks makes Merge throw instead of widening the schema.
            makets.MODES_Makets.Merge(m.Tables[0], false, MissingSchemaAction.Error);
            makets.MODES_MaketsAccept.Merge(mA.Tables[0], false, MissingSchemaAction.Error);
            makets.MODES_MaketObjects.Merge(mO.Tables[0], false, MissingSchemaAction.Error);
            makets.MODES_ChildMakets.Merge(mC.Tables[0], false, MissingSchemaAction.Error);

            if (data != null)
                makets.MODES_MaketValues.Merge(data.Tables[0], false, MissingSchemaAction.Error);

            // BeginInit and EndInit bracket all five merges, so the dataset finishes initialising
            // only after every table is filled.
            makets.EndInit();


            return makets;
        }

        /// <summary>
        /// Получение макета по промежутку времени
        /// dt1, dt2 должны быть в UTC
        /// </summary>
        /// <param name="dt1"></param>
        /// <param name="dt2"></param>
        /// <returns></returns>
        public MaketListDataSet GetMaketHeaders(DateTime dt1, DateTime dt2)
        {
            // Both bounds must have DateTimeKind.Utc. Local and Unspecified values are rejected
            // before any query runs, without converting them.
            if (dt1.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("dt1 must be in UTC");
            }

            if (dt2.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("dt2 must be in UTC");
            }

            MaketListDataSet makets = new MaketListDataSet();
            // Only headers are loaded, with the StationInners column added. The accept, object,
            // child and value tables stay empty.
            DataSet m = GetMaketsWithStationsInner(makets.MODES_Makets.GetMaketsSelectDbCommand(_dataBase, dt1, dt2, _modelTypePrefix, UserLogin));

            makets.BeginInit();
            // This two-argument Merge adds missing columns rather than throwing, unlike the merges
            // in GetMakets.
            makets.MODES_Makets.Merge(m.Tables[0], false);
            makets.EndInit();

            return makets;
        }

        /// <summary>
        /// Получение макета по слою и времени
        /// dt должно быть в UTC
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="layer"></param>
        /// <returns></returns>
        public MaketListDataSet GetMaketHeaders(DateTime dt, int layer)
        {
            // Only dt is checked for Kind. The layer is passed straight to the select command.
            if (dt.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("dt must be in UTC");
            }

            MaketListDataSet makets = new MaketListDataSet();
            DataSet m = GetMaketsWithStationsInner(makets.MODES_Makets.GetMaketsSelectDbCommand(_dataBase, dt, layer, _modelTypePrefix, UserLogin));

            makets.BeginInit();
            makets.MODES_Makets.Merge(m.Tables[0], false);

            makets.EndInit();

            return makets;
        }

        /// <summary>
        /// Получение макетов по массиву идентификаторов макетов
        /// </summary>
        /// <param name="maketUids"></param>
        /// <returns></returns>
        public MaketListDataSet GetMaketHeaders(Guid[] maketUids)
        {
            MaketListDataSet makets = new MaketListDataSet();
            // Returns headers only, with the StationInners column. The array is handed to the
            // command builder without a length check.
            DataSet m = GetMaketsWithStationsInner(makets.MODES_Makets.GetMaketsSelectByMridsDbCommand(_dataBase, maketUids, _modelTypePrefix, UserLogin));

            makets.BeginInit();
            makets.MODES_Makets.Merge(m.Tables[0], false);

            makets.EndInit();

            return makets;
        }


        /// <summary>
        /// Обновление информации о макетах
        /// </summary>
        /// <param name="maketDataSet"></param>
        public void UpdateMakets(MaketListDataSet maketDataSet, DbConnection connection = null,
                                                    DbTransaction transaction = null)
        {
            //Устанавливаем параметры соединения
            DbConnection conn;
            // Ownership follows the caller. A connection passed in is used and left open;
            // otherwise one is created here and closed in finally.
            if (connection == null)
            {
                conn = _dataBase.CreateConnection();
            }
            else
            {
                conn = connection;
            }
            DbTransaction trans = null;
            try
            {
                // A connection passed in may already be open; opening it again would throw, so
                // Open is called only when it is not.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // A transaction passed in is neither committed nor disposed here; the caller
                // decides its outcome. Otherwise a ReadCommitted transaction is started and owned
                // by this call.
                if (transaction == null)
                {
                    trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                }
                else
                {
                    trans = transaction;
                }

                #region update
                //
                // сохраняем макеты в таблице MaketDB
                //
                string selectMaketsCommand = string.Format(
                    maketDataSet.MODES_Makets.GetSelectMaketsTemplate(_dataBase), _modelTypePrefix);
                DbCommand insertMaketCommand = null;
                DbCommand updateMaketCommand = null;
                DbCommand deleteMaketCommand = null;


                // Each Get*DbCommands call builds a DbDataAdapter bound to conn and trans. It
                // returns the insert, update and delete commands through the ref arguments, from a
                // select template whose placeholder is filled with the table suffix.
                DbDataAdapter adapterMakets = maketDataSet.MODES_Makets.GetMaketsDbCommands(_dataBase, selectMaketsCommand,
                    ref insertMaketCommand,
                    ref updateMaketCommand,
                    ref deleteMaketCommand,
                    conn, trans);


                //
                // сохраняем значения в таблице MaketValueDB
                //
                string selectMaketValuesCommand = string.Format(maketDataSet.MODES_MaketValues.GetSelectMaketValuesTemplate(_dataBase),
                    _modelTypePrefix);

                DbCommand insertMaketValueCommand = null;
                DbCommand updateMaketValueCommand = null;
                DbCommand deleteMaketValueCommand = null;

                DbDataAdapter adapterMaketValues = maketDataSet.MODES_MaketValues.GetMaketValuesDbCommands
                    (_dataBase,
                    selectMaketValuesCommand,
                    ref insertMaketValueCommand,
                    ref updateMaketValueCommand,
                    ref deleteMaketValueCommand,
                    conn, trans);


                //
                // сохраняем подтверждения объектов в таблице MaketAcceptDB
                //
                string selectMaketsAcceptCommand = string.Format(
                    maketDataSet.MODES_MaketsAccept.GetSelectMaketsAcceptTemplate(_dataBase), _modelTypePrefix);

                DbCommand insertMaketAcceptCommand = null;
                DbCommand updateMaketAcceptCommand = null;
                DbCommand deleteMaketAcceptCommand = null;

                DbDataAdapter adapterMaketAccepts = maketDataSet.MODES_MaketsAccept.GetMaketsAcceptDbCommands
                    (_dataBase,
                    selectMaketsAcceptCommand,
                    ref insertMaketAcceptCommand,
                    ref updateMaketAcceptCommand,
                    ref deleteMaketAcceptCommand,
                    conn, trans);


                //
                // сохраняем данные о дочерних макетах в таблице MaketChildDB
                //
                string selectMaketsChildCommand = string.Format(maketDataSet.MODES_ChildMakets.GetSelectChildMaketsTemplate(_dataBase),
                    _modelTypePrefix);

                DbCommand insertMaketChildCommand = null;
                DbCommand updateMaketChildCommand = null;
                DbCommand deleteMaketChildCommand = null;

                DbDataAdapter adapterMaketChilds = maketDataSet.MODES_ChildMakets.GetChildMaketsDbCommands
                    (_dataBase,
                    selectMaketsChildCommand,
                    ref insertMaketChildCommand,
                    ref updateMaketChildCommand,
                    ref deleteMaketChildCommand,
                    conn, trans);


                //
                // сохраняем объекты макета таблице MaketObjectDB
                //
                string selectMaketsObjectsCommand = string.Format(maketDataSet.MODES_MaketObjects.GetSelectMaketObjectsTemplate(_dataBase),
                    _modelTypePrefix);

                DbCommand insertMaketObjectCommand = null;
                DbCommand updateMaketObjectCommand = null;
                DbCommand deleteMaketObjectCommand = null;

                DbDataAdapter adapterMaketObjects = maketDataSet.MODES_MaketObjects.GetMaketObjectsDbCommands
                    (_dataBase,
                    selectMaketsObjectsCommand,
                    ref insertMaketObjectCommand,
                    ref updateMaketObjectCommand,
                    ref deleteMaketObjectCommand,
                    conn, trans);
                #endregion

#region workaround
                // On SQL Server Compact the generated update command for makets is replaced with
                // an explicit UPDATE keyed by mrid. Columns not listed in it, such as MPPMReply,
                // are not written by this path on that provider.
                if (_dataBase.DbProviderFactory is SqlCeProviderFactory)
                {
                    // COLUMNS
                    updateMaketCommand = _dataBase.GetSqlStringCommand(@"UPDATE [dbo.MODES_Makets]
                                                                       SET 
                                                                           [dtCreated] = @dtCreated
                                                                          ,[dtReceived] = @dtReceived
                                                                          ,[dtSent] = @dtSent
                                                                          ,[dtTarget] = @dtTarget
                                                                          ,[state] = @state
                                                                          ,[idTask] = @idTask
                                                                          ,[afterGateClosed] = @afterGateClosed
                                                                          ,[sender] =@sender
                                                                          ,[comment] = @comment
                                                                          ,[checkPassed] = @checkPassed
                                                                          ,[sigValid] = @sigValid
                                                                          ,[idLayer] = @idLayer
                                                                          ,[stationCount] = @stationCount
                                                                          ,[hasStationData] = @hasStationData
                                                                          ,[isStationMaket] = @isStationMaket
                                                                          ,[idLayerAccepted] = @idLayerAccepted
                                                                          ,[idArea] = @idArea
                                                                          ,[innerCC] = @innerCC
                                                                     WHERE [mrid] = @mrid");
                    // Each parameter takes the Current version of the source column with the same
                    // name, so the UPDATE writes the row's edited values.
                    _dataBase.AddParameter(updateMaketCommand, "dtCreated", DbType.DateTime, ParameterDirection.Input, 
                        "dtCreated", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "dtReceived", DbType.DateTime, ParameterDirection.Input, 
                        "dtReceived", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "dtSent", DbType.DateTime, ParameterDirection.Input, 
                        "dtSent", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "dtTarget", DbType.DateTime, ParameterDirection.Input, 
                        "dtTarget", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "state", DbType.Int32, ParameterDirection.Input, "state", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "idTask", DbType.Int32, ParameterDirection.Input, "idTask", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "afterGateClosed", DbType.Boolean, ParameterDirection.Input, 
                        "afterGateClosed", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "sender", DbType.String, ParameterDirection.Input, "sender", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "comment", DbType.String, ParameterDirection.Input, "comment", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "checkPassed", DbType.Boolean, ParameterDirection.Input, 
                        "checkPassed", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "sigValid", DbType.Boolean, ParameterDirection.Input, 
                        "sigValid", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "idLayer", DbType.Int32, ParameterDirection.Input, "idLayer", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "stationCount", DbType.Int32, ParameterDirection.Input, 
                        "stationCount", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "hasStationData", DbType.Boolean, ParameterDirection.Input, 
                        "hasStationData", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "isStationMaket", DbType.Boolean, ParameterDirection.Input, 
                        "isStationMaket", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "idLayerAccepted", DbType.Int32, ParameterDirection.Input, 
                        "idLayerAccepted", DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "idArea", DbType.Int32, ParameterDirection.Input, "idArea", 
                        DataRowVersion.Current, null);
                    _dataBase.AddParameter(updateMaketCommand, "innerCC", DbType.String, ParameterDirection.Input, 
                        "innerCC", DataRowVersion.Current, null);
                        
                    // WHERE
                    _dataBase.AddParameter(updateMaketCommand, "mrid", DbType.Guid, ParameterDirection.Input, "mrid", 
                        DataRowVersion.Current, null);

                    // The replacement command must share the adapter's connection and transaction.
                    // Without them it would run outside the transaction, or fail for lack of a
                    // connection.
                    updateMaketCommand.Connection = conn;
                    updateMaketCommand.Transaction = trans;
                    adapterMakets.UpdateCommand = updateMaketCommand;
                }
#endregion

                // GetChanges returns null when a table has no rows in that state, hence the null
                // checks. It also returns a copy, so the caller's rows keep their states after
                // this method returns.
                DataTable table = maketDataSet.MODES_Makets.GetChanges(DataRowState.Added);
                if (table != null) adapterMakets.Update(table);

                table = maketDataSet.MODES_MaketValues.GetChanges(DataRowState.Added);
                if (table != null) adapterMaketValues.Update(table);

                table = maketDataSet.MODES_MaketsAccept.GetChanges(DataRowState.Added);
                if (table != null) adapterMaketAccepts.Update(table);

                table = maketDataSet.MODES_ChildMakets.GetChanges(DataRowState.Added);
                if (table != null) adapterMaketChilds.Update(table);

                table = maketDataSet.MODES_MaketObjects.GetChanges(DataRowState.Added);
                if (table != null) adapterMaketObjects.Update(table);

                // Inserts for all five tables run first, with makets before their dependent rows.
                // Updates for all five tables follow, in the same table order.
                table = maketDataSet.MODES_Makets.GetChanges(DataRowState.Modified);
                if (table != null) adapterMakets.Update(table);

                table = maketDataSet.MODES_MaketValues.GetChanges(DataRowState.Modified);
                if (table != null) adapterMaketValues.Update(table);

                table = maketDataSet.MODES_MaketsAccept.GetChanges(DataRowState.Modified);
                if (table != null) adapterMaketAccepts.Update(table);

                table = maketDataSet.MODES_ChildMakets.GetChanges(DataRowState.Modified);
                if (table != null) adapterMaketChilds.Update(table);

                table = maketDataSet.MODES_MaketObjects.GetChanges(DataRowState.Modified);
                if (table != null) adapterMaketObjects.Update(table);

                // Deletes run child tables first and makets last, so dependent accept, value,
                // object and child rows are gone before their maket row is deleted.
                table = maketDataSet.MODES_MaketsAccept.GetChanges(DataRowState.Deleted);
                if (table != null) adapterMaketAccepts.Update(table);

                table = maketDataSet.MODES_MaketValues.GetChanges(DataRowState.Deleted);
                if (table != null) adapterMaketValues.Update(table);

                table = maketDataSet.MODES_MaketObjects.GetChanges(DataRowState.Deleted);
                if (table != null) adapterMaketObjects.Update(table);

                table = maketDataSet.MODES_ChildMakets.GetChanges(DataRowState.Deleted);
                if (table != null) adapterMaketChilds.Update(table);

                table = maketDataSet.MODES_Makets.GetChanges(DataRowState.Deleted);
                if (table != null) adapterMakets.Update(table);

                // The method commits only its own transaction. When the caller supplied one,
                // everything written here stays uncommitted until the caller acts.
                if (transaction == null)
                {
                    trans.Commit();
                }
            }
            finally
            {
                // If an exception skipped the commit, disposing the owned transaction ends it
                // without committing. A transaction supplied by the caller is not touched.
                if (transaction == null && trans != null)
                {
                    trans.Dispose();
                }
                // Only a connection created in this call is closed; the caller's connection stays
                // open.
                if (connection == null)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Выборка подтвержденных макетов по объектам и дате
        /// </summary>
        /// <param name="lstIdInnerObjects"></param>
        /// <param name="date"></param>
        /// <param name="idlayer"></param>
        /// <returns></returns>
        public MaketListDataSet GetAcceptMaketByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer)
        {
            // Loads every maket for the target date. The null last argument means no user login is
            // passed to this select.
            MaketListDataSet maketSet = new MaketListDataSet();
            DataSet m = _dataBase.ExecuteDataSet(maketSet.MODES_Makets.GetMaketsSelectByDTTargetDbCommand(_dataBase, date, _modelTypePrefix, null));
            maketSet.BeginInit();
            maketSet.MODES_Makets.Merge(m.Tables[0], false);
            maketSet.EndInit();

            // Keeps only makets whose category is Accepted or PartiallyAccepted and whose folder
            // is not posted. Any state with no known bit throws from the decoders.
            List<MaketListDataSet.MODES_MaketsRow> deleted_rows_mak = maketSet.MODES_Makets.Where(n =>
                (ConvertMaketStateToStateProceed(n.state) == StateProceed.normal ||
                 ConvertMaketStateToStateProceed(n.state) == StateProceed.Rejected ||
                 ConvertMaketStateToStateProceed(n.state) == StateProceed.PrSuperseded) ||
                ConvertMaketStateToStatePosted(n.state) == StatePosted.posted).ToList();

            foreach (MaketListDataSet.MODES_MaketsRow tr in deleted_rows_mak)
            {
                maketSet.MODES_Makets.RemoveMODES_MaketsRow(tr);
            }


            // Rows removed with Remove* are detached, not marked deleted, so the returned dataset
            // carries no pending deletions.
            Guid[] mridArr = maketSet.MODES_Makets.Select(n => n.mrid).ToArray();

            // When no maket survives the state filter, the headers table is returned empty and the
            // other tables are never queried.
            if (mridArr.Length == 0)
                return maketSet;

            DbCommand cmdmaksgn = maketSet.MODES_MaketsAccept.GetMaketsAcceptSelectByMridsDbCommand(_dataBase, mridArr, _modelTypePrefix);
            DataSet mSigns = _dataBase.ExecuteDataSet(cmdmaksgn);

            DbCommand cmdMO = maketSet.MODES_MaketObjects.GetMaketsObjectsSelectDbCommand(_dataBase, mridArr, _modelTypePrefix);
            DataSet mO = _dataBase.ExecuteDataSet(cmdMO);

            DbCommand cmdMC = maketSet.MODES_ChildMakets.GetMaketsChildSelectDbCommand(_dataBase, mridArr, _modelTypePrefix);
            DataSet mC = _dataBase.ExecuteDataSet(cmdMC);

            maketSet.BeginInit();
            maketSet.MODES_MaketsAccept.Merge(mSigns.Tables[0], false);
            maketSet.MODES_MaketObjects.Merge(mO.Tables[0], false);
            maketSet.MODES_ChildMakets.Merge(mC.Tables[0], false);
            maketSet.EndInit();

            // Distinct comes before ToDictionary, so repeated ids in the list do not throw. An
            // empty list leaves no maket to keep.
            Dictionary<int, int> idInnerObjectsDic = lstIdInnerObjects.Distinct().ToDictionary(n => n);

            // A maket is kept if at least one of its accept rows names a listed object on the
            // given layer. For example, with objects [5] and layer 2, maket A with accept rows
            // (5,2) and (9,3) is kept with both rows, while maket B with only (9,2) is dropped.
            Dictionary<Guid, Guid> mridToSave = maketSet.MODES_MaketsAccept.Where(n => idInnerObjectsDic.ContainsKey(n.idObject) && n.idLayer == idlayer).
                Select(n => n.mridMaket).Distinct().ToDictionary(n => n);

            // удаляем подписи не для этого слоя
            List<MaketListDataSet.MODES_MaketsAcceptRow> deleted_rows_sgn = maketSet.MODES_MaketsAccept.Where(n =>
                !mridToSave.ContainsKey(n.mridMaket)).ToList();
            // The trimming goes from dependent tables up to makets, dropping every row whose maket
            // has no match. All accept rows of a kept maket stay, including those for other
            // objects or layers.
            foreach (MaketListDataSet.MODES_MaketsAcceptRow tr in deleted_rows_sgn)
            {
                maketSet.MODES_MaketsAccept.RemoveMODES_MaketsAcceptRow(tr);
            }

            // удаляем объекты не для этого слоя
            List<MaketListDataSet.MODES_MaketObjectsRow> deleted_rows_mo =
                maketSet.MODES_MaketObjects.Where(n => !mridToSave.ContainsKey(n.maketMrid)).ToList();

            foreach (MaketListDataSet.MODES_MaketObjectsRow tr in deleted_rows_mo)
            {
                maketSet.MODES_MaketObjects.RemoveMODES_MaketObjectsRow(tr);
            }

            // удаляем дочерние макеты для не станций
            List<MaketListDataSet.MODES_ChildMaketsRow> deleted_rows_mc =
                maketSet.MODES_ChildMakets.Where(n => !mridToSave.ContainsKey(n.maketMrid)).ToList();

            foreach (MaketListDataSet.MODES_ChildMaketsRow tr in deleted_rows_mc)
            {
                maketSet.MODES_ChildMakets.RemoveMODES_ChildMaketsRow(tr);
            }

            // удаляем главные макеты для не станций
            deleted_rows_mak = maketSet.MODES_Makets.Where(n => !mridToSave.ContainsKey(n.mrid)).ToList();
            // Removes the headers last, after the rows that point at them are gone.
            foreach (MaketListDataSet.MODES_MaketsRow tr in deleted_rows_mak)
            {
                maketSet.MODES_Makets.RemoveMODES_MaketsRow(tr);
            }

            return maketSet;

        }

        /// <summary>
        /// Выборка подтвержденных макетов по отправителю и дате
        /// </summary>
        /// <param name="idInnerControlCenter"></param>
        /// <param name="date"></param>
        /// <param name="idlayer"></param>
        /// <returns></returns>
        public MaketListDataSet GetAcceptMaketBySender(string idInnerControlCenter, DateTime date, int idlayer)
        {
            // Starts from every maket for the date, then narrows the list in memory instead of in
            // SQL.
            MaketListDataSet maketSet = new MaketListDataSet();
            DataSet m = _dataBase.ExecuteDataSet(maketSet.MODES_Makets.GetMaketsSelectByDTTargetDbCommand(_dataBase, date, _modelTypePrefix, null));

            maketSet.BeginInit();
            maketSet.MODES_Makets.Merge(m.Tables[0], false);
            maketSet.EndInit();

            // Besides the state filter used by GetAcceptMaketByObjects, this drops makets with no
            // innerCC, with a different innerCC, or whose idLayerAccepted differs from idlayer.
            List<MaketListDataSet.MODES_MaketsRow> deleted_rows_mak = maketSet.MODES_Makets.Where(n =>
                (ConvertMaketStateToStateProceed(n.state) == StateProceed.normal ||
                 ConvertMaketStateToStateProceed(n.state) == StateProceed.Rejected ||
                 ConvertMaketStateToStateProceed(n.state) == StateProceed.PrSuperseded) ||
                ConvertMaketStateToStatePosted(n.state) == StatePosted.posted ||
                n.IsinnerCCNull()
                || n.innerCC != idInnerControlCenter || n.idLayerAccepted != idlayer).ToList();


            foreach (MaketListDataSet.MODES_MaketsRow tr in deleted_rows_mak)
            {
                maketSet.MODES_Makets.RemoveMODES_MaketsRow(tr);
            }

            // Only accept rows are loaded for the surviving makets. The object and child tables
            // stay empty in the result, and the accept query is skipped when no maket survives.
            if (maketSet.MODES_Makets.Count > 0)
            {
                Guid[] mridArr = maketSet.MODES_Makets.Select(n => n.mrid).ToArray();
                DbCommand cmdmaksgn = maketSet.MODES_MaketsAccept.GetMaketsAcceptSelectByMridsDbCommand(
                    _dataBase, mridArr, _modelTypePrefix);
                DataSet mSigns = _dataBase.ExecuteDataSet(cmdmaksgn);
                maketSet.BeginInit();
                maketSet.MODES_MaketsAccept.Merge(mSigns.Tables[0], false);
                maketSet.EndInit();
            }

            return maketSet;
        }

        /// <summary>
        /// Runs the header command, then rewrites and reruns the same command object. The second
        /// run lists, per maket, the objects mapped to UserLogin, and the result is added to each
        /// header row as a StationInners string. Every header row gets a value, and makets without
        /// mapped objects get an empty string. The first column of the header result is read as the
        /// maket's Guid.
        /// </summary>
        private DataSet GetMaketsWithStationsInner(DbCommand cmd)
        {
            DataSet dsData = _dataBase.ExecuteDataSet(cmd);

            StringBuilder strInners = new StringBuilder();

            // On SQL Server Compact, the mrids from the first result are written into an IN list.
            // The list starts with a fixed entry, so each mrid can be appended with a leading
            // comma and the list is never empty.
            if (_dataBase.DbProviderFactory is SqlCeProviderFactory)
            {
                
                strInners.AppendFormat(@"
                                SELECT B.[maketMrid], B.[idObject] FROM 
                                        [dbo.MODES_MaketObjects] as B join
			                            [dbo.User_Map] as T on B.[idObject] = T.[equipment] join
                                        /* ЗДЕСЬ ДОЛЖНА БЫТЬ ФИЛЬТРАЦИЯ ПО ТЕКУЩЕМУ GO*/
			                            [dbo.Users] as U	
			            				            on	T.[user] = U.[id] AND 
							                               U.[Login] = @stationsUserLogin
                            where B.[maketMrid] IN ( '00000000-0000-0000-0000-000000000000'
                            ", cmd.CommandText, UserLogin);

                // Each mrid is inlined as a quoted Guid literal, so the rewritten command depends
                // only on the first result and the login parameter.
                foreach (DataRow r in dsData.Tables[0].Rows)
                {
                    strInners.AppendFormat(", '{0}'", (Guid)r[0]);
                }
                strInners.Append(" ) order by B.[maketMrid]");

                cmd.CommandText = strInners.ToString();
            }
            else
                cmd.CommandText = String.Format(@"
                                SELECT B.[maketMrid], B.[idObject] FROM 
		                            [MODES_MaketObjects{2}] as B join
		                            [aspnet_UsersInMap] as C on C.[idInnerStation] = B.[idObject] AND C.[userLogin] = @stationsUserLogin
		                            where exists(
			                            SELECT A.[idTask]  FROM ({0}) as A  where A.[mrid] = B.[maketMrid] 
			                             )  order by B.[maketMrid]", cmd.CommandText, UserLogin, _modelTypePrefix);

            // The login parameter is added to whatever parameters the command already holds. On
            // SQL Server the original text becomes a subquery, so its original parameters are
            // still needed.
            _dataBase.AddInParameter(cmd, "@stationsUserLogin", DbType.String, UserLogin);

            // The reader rows must arrive ordered by maketMrid, which both queries request. The
            // grouping below treats each new mrid as a new group, and a mrid seen twice would make
            // Dictionary.Add throw.
            using (IDataReader rr = _dataBase.ExecuteReader(cmd))
            {
                Dictionary<Guid, string> idInnerObjectsDic = new Dictionary<Guid, string>();
                // Starts as null, so the first row always counts as a new mrid. That clears the
                // builder, which until then still holds SQL text.
                Guid? mrid = null;

                while (rr.Read())
                {
                    Guid id = rr.GetGuid(0);
                    int inner = rr.GetInt32(1);

                    // When the mrid changes, the finished group is stored with a closing ';'. For
                    // example, objects 5 and 7 become ";5" then ";5;7", stored as ";5;7;". Every
                    // id is wrapped in semicolons, and the later CurentStation lookup matches that
                    // pattern.
                    if (!object.Equals(id, mrid))
                    {
                        if (mrid.HasValue)
                            idInnerObjectsDic.Add(mrid.Value, strInners.ToString() + ";");

                        strInners.Clear();

                        mrid = id;
                    }

                    strInners.AppendFormat(";{0}", inner.ToString());
                }

                // The last group is stored here, after the loop, because no later mrid change
                // arrives to flush it.
                if (mrid.HasValue)
                    idInnerObjectsDic.Add(mrid.Value, strInners.ToString() + ";");

                // The column is added to the first result's table, so callers receive the header
                // rows with one extra string column.
                dsData.Tables[0].Columns.Add(new DataColumn("StationInners", typeof(string)));

                foreach (DataRow r in dsData.Tables[0].Rows)
                {
                    string stationInners = null;
                    if (idInnerObjectsDic.TryGetValue((Guid)r[0], out stationInners))
                        r["StationInners"] = stationInners;
                    else
                        r["StationInners"] = string.Empty;
                }

                return dsData;
            }
        }

        /// <summary>
        /// Получение макетов по дате обновления
        /// </summary>
        /// <param name="dtStart"></param>
        /// <returns></returns>
        public MaketListDataSet GetMaketForSync(DateTime dtStart)
        {
            // Collects makets, their objects and their values changed since dtStart, for
            // synchronisation. The accept and child tables are not loaded.
            MaketListDataSet maket_set = new MaketListDataSet();

            DataSet dsMakets = _dataBase.ExecuteDataSet(maket_set.MODES_Makets.GetCESyncSelectDbCommand(_dataBase, dtStart));
            DataSet dsObjects = _dataBase.ExecuteDataSet(maket_set.MODES_MaketObjects.GetCESyncSelectDbCommand(_dataBase, dtStart));
            DataSet dsValues = _dataBase.ExecuteDataSet(maket_set.MODES_MaketValues.GetCESyncSelectDbCommand(_dataBase, dtStart));

            maket_set.BeginInit();
            // MissingSchemaAction.Error makes the merge throw if the sync queries return columns
            // the typed tables lack.
            maket_set.MODES_Makets.Merge(dsMakets.Tables[0], false, MissingSchemaAction.Error);
            maket_set.MODES_MaketObjects.Merge(dsObjects.Tables[0], false, MissingSchemaAction.Error);
            maket_set.MODES_MaketValues.Merge(dsValues.Tables[0], false, MissingSchemaAction.Error);
            maket_set.EndInit();

            return maket_set;
        }

        /// <summary>
        /// Определяет относится ли дежурный к данному макету
        /// </summary>
        /// <param name="mridMakets">массив макетов, которых проверяем</param>
        /// <returns>идентификаторы макетов, относящихся (или не относящихся) к дежурному</returns>
        public HashSet<Guid> GetGuidRgt(Guid[] mridMakets, bool WhichHas)
        {
            // When WhichHas is true, returns the input mrids tied to the user's mapped objects.
            // When it is false, returns the input mrids not tied to them. For example, with input
            // {A, B, C} and a query returning A, true gives {A} and false gives {B, C}. The
            // HashSet drops duplicate inputs.
            HashSet<Guid> arrWorked = new HashSet<Guid>();// здесь храняться макеты по которым работает данный пользователь
           
            
            // An empty input returns an empty set without a query, whichever way WhichHas is set.
            if (mridMakets.Length == 0)
               return arrWorked;

            StringBuilder strSQL = new StringBuilder(); // проверяем относиться ли дежурный к макету
            // The SQL Server Compact query also requires the object to appear in the CurentStation
            // option value, written as ";id;" in the same semicolon form that
            // GetMaketsWithStationsInner produces. The SQL Server query checks only the user's
            // station map.
            if (_dataBase.DbProviderFactory is SqlCeProviderFactory)
                    strSQL.AppendFormat(
@"
                     SELECT distinct [maketMrid] as [maketMrid]
	                                        FROM [dbo.MODES_MaketObjects] AS B join 
					                             [dbo.User_Map] as T on B.[idObject] = T.[equipment] join 
                                                 [dbo.MODES_Options] as MOp on MOp.[name] = 'CurentStation' AND MOp.[value] like ('%;' + cast(T.[equipment] as nvarchar(16)) + ';%') join
							                     [dbo.Users] as U  
								                    on T.[user] = U.[id] AND 
								                       U.[Login] = @userLogin 
	                             where B.[maketMrid] in (", this.UserLogin);
            else
                strSQL.AppendFormat(
@"
                    SELECT distinct B.[maketMrid]
	                    FROM [MODES_MaketObjects{0}] AS B 
	                    where exists( 
                                     select C.[idInnerStation] from [aspnet_UsersInMap] as C 
		                                where B.[idObject] = C.[idInnerStation] AND C.[userLogin] = @userLogin
                                    )
                            AND B.[maketMrid] in (", this._modelTypePrefix, this.UserLogin);  

            // The flag is true until the first mrid is written, so only later mrids get a leading
            // comma. The result is, for example, 'A', 'B', 'C'.
            bool any = true;
            // создаем условие, формируем запрос 
            foreach (Guid makrid in mridMakets)
            {
                if (!any)
                    strSQL.AppendFormat(", '{0}'", makrid.ToString());
                else
                {
                    any = false;
                    strSQL.AppendFormat("'{0}'", makrid.ToString());
                }
            }

            strSQL.Append(") ");

            DbCommand cmd = _dataBase.GetSqlStringCommand(strSQL.ToString());
            _dataBase.AddInParameter(cmd, "@userLogin", DbType.String, this.UserLogin);

            // The dr[0] is Guid check skips DBNull values before the cast.
            if (WhichHas)
            {
                foreach (DataRow dr in _dataBase.ExecuteDataSet(cmd).Tables[0].Rows) 
                    if(dr[0] is Guid)
                        arrWorked.Add((Guid)dr["maketMrid"]);
            }
            else
            {
                // Fills the set with every input mrid, then removes each one the query returned,
                // leaving the complement.
                foreach (Guid makrid in mridMakets) 
                    if(!arrWorked.Contains(makrid))
                        arrWorked.Add(makrid);

                foreach (DataRow dr in _dataBase.ExecuteDataSet(cmd).Tables[0].Rows)
                    if(dr[0] is Guid)
                        arrWorked.Remove((Guid)dr["maketMrid"]);

            }


            return arrWorked;
        }

        /// <summary>
        /// Возвращает табличку макетов с объектами, идля которых отсутствует факт или Undefined
        /// </summary>
        /// <param name="mridMakets"></param>
        /// <returns>
        /// columns make - мрид макета в хмл; 
        /// idObject - внутренний код станции, который недоступен;
        /// StationDesc - описание объекта;
        /// Accept - если принятие макета есть то 1 если есть но Undefined то 0 если нету то null
        /// </returns>
        public DataTable GetMaketsInfragibleObjects(Guid[] mridMakets)
        {

            // An empty array skips the IN list and runs a query filtered on a null maketMrid. The
            // returned table keeps the column names maketMrid, idObject, StationDesc, Accept and
            // Name.
            if (mridMakets.Length == 0)
            {
                // запросы относятся к оперативным макетам
                StringBuilder strNonExistSQL = new StringBuilder();

                // {0} becomes "dbo." on SQL Server Compact and is empty otherwise; {1} is the
                // table suffix. This gives, for example, [dbo.MODES_MaketObjects] or
                // [MODES_MaketObjectsOffLine].
                strNonExistSQL.AppendFormat(@"
                        SELECT      A.[maketMrid], A.idObject, 'st' as StationDesc, null as Accept, 'st' as [Name]
                                    FROM [{0}MODES_MaketObjects{1}] AS A 
                                    where A.[maketMrid] is null",
                        (_dataBase.DbProviderFactory is SqlCeProviderFactory) ? "dbo." : string.Empty, _modelTypePrefix);

                return _dataBase.ExecuteDataSet(_dataBase.GetSqlStringCommand(strNonExistSQL.ToString())).Tables[0];

            }
            else
            {
                // запросы относятся к оперативным макетам
                StringBuilder strNonExistSQL = new StringBuilder();

                // Joins each maket object to the object record in force at the maket's dtTarget:
                // dtLive1 on or before it, and dtLive2 after it or null. Only object types flagged
                // infrangible = 1 are kept. Accept rows and layers are outer-joined, so Task is
                // null when the object has no accept row.
                strNonExistSQL.AppendFormat(@"
                        SELECT  distinct  A.maketMrid, A.idObject, coalesce(B.[description], B.[name]) as StationDesc, L.[idTask] as [Task], B.[name] as [Name]
                                FROM         [{0}MODES_Makets{1}] AS xA INNER JOIN
                                                      [{0}MODES_MaketObjects{1}] AS A on xA.[mrid] = A.[maketMrid] INNER JOIN
                                                      [{0}MODES_Objects] AS B ON (A.idObject = B.[inner] AND B.[dtLive1] <= xA.[dtTarget] AND ISNULL(B.[dtLive2], '01-01-9999') > xA.[dtTarget]) INNER JOIN
                                                      [{0}MODES_ObjectTypes] AS C ON B.idObjectType = C.id LEFT OUTER JOIN
                                                      [{0}MODES_MaketsAccept{1}] AS D ON A.maketMrid = D.mridMaket AND A.idObject = D.idObject LEFT OUTER JOIN
                                                      [{0}MODES_Layers] AS L ON D.[idLayer] = L.[id] 
                                WHERE     (A.maketMrid IN (",
                        (_dataBase.DbProviderFactory is SqlCeProviderFactory) ? "dbo." : string.Empty,
                        _modelTypePrefix);


                // Writes one named parameter per mrid. Three mrids give "@M0, @M1, @M2", and the
                // loop below binds the same names by the same index.
                for (int i = 0; i < mridMakets.Length; i++)
                {
                    if (i != 0)
                        strNonExistSQL.AppendFormat(", @M{0}", i);
                    else
                        strNonExistSQL.AppendFormat("@M{0}", i);
                }

                strNonExistSQL.Append(")) AND (C.infrangible = 1)");

                DbCommand cmd = _dataBase.GetSqlStringCommand(strNonExistSQL.ToString());

                for (int i = 0; i < mridMakets.Length; i++)
                    _dataBase.AddInParameter(cmd, string.Format("@M{0}", i), DbType.Guid, mridMakets[i]);


                return _dataBase.ExecuteDataSet(cmd).Tables[0];

            }
        }

        /// <summary>
        /// Поиск отправленных на дежурную станцию автооффлайновских макетов
        /// Перекрещивание с несовпавшими оперативными (отправляемыми на центральную диспетчерскую)
        /// </summary>
        /// <param name="MOffMakrets"></param>
        /// <returns>
        /// columns: mrid - мрид оперативного макета на центр
        ///          mridOff - мрид авт. оффлайнового макета на станцию
        ///          idObject - внутренний код станции, на которой отличаются не совпавшие значения
        /// </returns>
        public MaketMaketOffLineCross[] GetMaketMaketOffLineCross(Guid[] MOffMakrets)
        {
            // Stays empty when no offline mrids are given, so an empty array is returned without a
            // query.
            List<MaketMaketOffLineCross> answers = new List<MaketMaketOffLineCross>();

            if (MOffMakrets.Length != 0)
            {
                // The first batch fills a table variable with pairs of a sent operational maket
                // and a given offline maket that share dtTarget and idTask. The operational
                // maket's comment must start with the marked prefix, and MCnt counts its idSource
                // 2 values. A pair is kept only when the offline maket has as many idSource 2
                // values on the operational maket's objects as MCnt.
                StringBuilder strSQLCreateTable =
                    new StringBuilder(@"
                        declare  @Table table (M uniqueidentifier,MCnt int,  MOff uniqueidentifier, dtSent datetime);
                        insert into  @Table(M,MCnt,MOff, dtSent)
                        select A.M,A.MCnt,A.MOff, A.dtSent   from 
							(
							select a.mrid as M,count(*) as MCnt, b.mrid as MOff, a.dtSent FROM MODES_Makets AS a INNER JOIN
							MODES_MaketsOffLine as b on a.dtTarget = b.dtTarget and a.idTask = b.idTask join
							MODES_MaketValues AS V	on a.mrid = v.maketMrid
							where  a.dtSent is not null AND substring(a.comment,0,6) = 'АВТ:'  /*автогном подписан так*/
							AND V.idSource = 2 and b.[mrid] in ("
                        );

                // формируем первую часть запроса
                bool any = true;
                // The offline mrids are inlined as quoted literals, with a comma before every
                // entry except the first.
                foreach (Guid maketOff in MOffMakrets)
                    if (!any)
                        strSQLCreateTable.AppendFormat(", '{0}'", maketOff.ToString());
                    else
                    {
                        any = false;
                        strSQLCreateTable.AppendFormat("'{0}'", maketOff.ToString());
                    }

                // The second select keeps pairs whose idSource 2 values match one for one on
                // object, parameter, dt and value (cnt equal to cntx). It lists their objects of
                // type 1, ordered by offline mrid, object and dtSent.
                strSQLCreateTable.Append(
                    @")
							group by  a.mrid, b.mrid, a.dtSent ) as A join 
										MODES_MaketObjects as mo on mo.maketMrid = A.M join
						                MODES_MaketValuesOffLine AS b on b.maketMrid = A.MOff  AND b.idSource = 2 and mo.idObject = b.idObject
							group by A.M,A.MCnt,A.MOff, A.dtSent
							having COUNT(*) = A.MCnt
                            ");

                //проверяем совпадения по значениям гномов
                strSQLCreateTable.Append(
                    @" 
                        select A.Mrid, A.MridOff, B.idObject , B.dtSent 
                        from (
                            SELECT  T.M as [Mrid], T.MOff as [MridOff], T.MCnt as [cnt], COUNT(*) as cntx FROM    
											@Table as T join
							                MODES_MaketValues AS b on b.maketMrid = T.M  AND b.idSource = 2 join
								            MODES_MaketValuesOffLine AS  d on d.maketMrid = T.MOff 
												AND d.idSource = 2  
												AND b.idObject = d.idObject
												AND b.idParam = d.idParam 
												AND b.dt = d.dt 
								            where(isnull(b.value,'') = isnull(d.value,''))
			                        group by T.M, T.MOff, T.MCnt
		                        ) as A 
		                        join(
			                        SELECT  distinct  A.maketMrid, A.idObject, T.dtSent
					                        FROM         [MODES_MaketObjects] AS A INNER JOIN
											                            [MODES_Objects] AS B ON A.idObject = B.[inner] and B.idObjectType = 1 INNER JOIN
											                            @Table as T on A.maketMrid = T.M 
		                        ) as B 
			                        on A.Mrid = B.maketMrid AND A.cnt = A.cntx
                        order by A.MridOff, B.idObject, B.dtSent");


                // These cursor variables carry the previous row's values, so groups are closed
                // when the offline mrid or the object changes. Because rows within an object are
                // ordered by dtSent, the row that closes an object holds its latest dtSent and the
                // operational mrid that goes with it.
                List<OffLineCross> list = new List<OffLineCross>();
                DateTime lastSendDt = DateTime.MinValue;
                Guid? ptrMridOff = null;
                Guid? ptrMrid = null;
                int lastIdObject = -1;

                foreach (DataRow dr in _dataBase.ExecuteDataSet(_dataBase.GetSqlStringCommand(strSQLCreateTable.ToString())).Tables[0].Rows)
                {
                    // начало очередного макета 
                    // распределяем по макетам
                    Guid mridOff = (Guid)dr["MridOff"];
                    Guid mrid = (Guid)dr["Mrid"];
                    int idObject = (int)dr["idObject"];
                    DateTime dtSent = (DateTime)dr["dtSent"];
                    // выбор до конца разрыва по объектам 
                    if ((lastIdObject != -1 && lastIdObject != idObject) ||
                        (ptrMridOff.HasValue && ptrMridOff.Value != mridOff))
                    {
                        // Closes an object entry when the object or the offline mrid changes.
                        // Example rows (Off1,M1,5,t1), (Off1,M2,5,t2), (Off1,M1,7,t1),
                        // (Off2,M3,5,t3): the third row adds (M2,t2,5), and the fourth adds
                        // (M1,t1,7) and then emits Off1.
                        list.Add(new OffLineCross(ptrMrid.Value, lastSendDt, lastIdObject));
                    }

                    if (ptrMridOff.HasValue && ptrMridOff.Value != mridOff)
                    {
                        // A change of offline mrid emits the collected objects as one answer and
                        // clears the list for the next offline maket.
                        answers.Add(new MaketMaketOffLineCross(ptrMridOff.Value, list.ToArray()));
                        list.Clear();
                    }

                    // заносим самый поздний дж автомакета 
                    lastSendDt = dtSent;

                    // высчитываем данные о макетах
                    ptrMridOff = mridOff;
                    ptrMrid = mrid;
                    lastIdObject = idObject;
                }

                // The final object and offline group are flushed after the loop. This runs only if
                // at least one row was read.
                if (ptrMridOff.HasValue)
                {
                    list.Add(new OffLineCross(ptrMrid.Value, lastSendDt, lastIdObject));
                    answers.Add(new MaketMaketOffLineCross(ptrMridOff.Value, list.ToArray()));
                }
            }

            return answers.ToArray();
        }

        /// <summary>
        /// Депрекация данного метода: логика макетного клиента его обходит, данный запрос можно вынести в БЛ, препарировав
        /// его к безвариантному виду
        /// Макеты, не отправленные дежурным по станциям на указанное время
        /// </summary>
        /// <param name="UserLogin"></param>
        /// <param name="DtTarget"></param>
        /// <param name="Task"></param>
        /// <returns></returns>
        public KeyValuePair<string, string>[] GetStationUnSendMaketByDate(string UserLogin, DateTime DtTarget, ModesTaskType Task, int? IdArea)
        {
            // Lists stations mapped to the given user under one of the listed roles and not
            // excluded for that role, alive at DtTarget. It keeps those for which no sent maket
            // with this dtTarget and task covers the station. Each result is a pair of description
            // (falling back to name) and name. The UserLogin parameter here hides the field of the
            // same name.
            string strSQL = string.Format(@"    
select coalesce(O.[description], O.[Name]) as [description], O.[Name]
 from (
SELECT distinct D.[idInnerStation] as [inner]
                       FROM          aspnet_Users AS A INNER JOIN
                                              aspnet_UsersInRoles AS B ON A.UserId = B.UserId INNER JOIN
                                              aspnet_Roles AS C ON C.RoleId = B.RoleId AND C.RoleName in ( 'editou_53500', 'admin_53500', 'editrsv_53500', 'editvsvgo_53500', 'view_53500') INNER JOIN
                                              aspnet_UsersInMap AS D ON LOWER(D.userLogin) = LOWER(@User) LEFT OUTER JOIN
                                              aspnet_UsersExcludeRoles AS E ON LOWER(E.userLogin) = @User AND D.idInnerStation = E.idInnerStation AND C.RoleName = E.roleId
                       WHERE      (A.LoweredUserName = @User) AND (E.userLogin IS NULL)
                       ) as A 	
                       join 
                       MODES_Objects as O on {0} A.[inner] = O.[inner] and O.dtLive1 <= @dt1 AND (O.dtLive2 is null OR O.dtLive2 > @dt1) 
                       Where NOT Exists 
							   (	select M.idTask, O.idObject from MODES_Makets as M join  
														  MODES_MaketObjects as O on M.mrid  = O.[maketMrid]
															  where M.[dtSent] IS not null 
																	AND [dtTarget]  = @dt1
																	AND [idTask]  = @Task
																	AND [idObject]  = A.[inner]
							   )" , 
                                      IdArea.HasValue ? (IdArea.Value == 1 ? " O.[idArea] = 1 AND " : " O.[idArea] = 0 AND ") : "");

            // IdArea changes only the join filter. Null adds none, 1 requires idArea = 1, and any
            // other value requires idArea = 0; for example, 3 filters on idArea = 0.
            DbCommand cmd = _dataBase.GetSqlStringCommand(strSQL);
            _dataBase.AddInParameter(cmd, "@User",  DbType.String, UserLogin);
            _dataBase.AddInParameter(cmd, "@dt1", DbType.DateTime, DtTarget);
            _dataBase.AddInParameter(cmd, "@Task", DbType.Int32, (int)Task);

            using (IDataReader rr = _dataBase.ExecuteReader(cmd))
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

                while (rr.Read())
                    list.Add(new KeyValuePair<string, string>(rr.GetString(0), rr.GetString(1)));

                return list.ToArray();
            }
        }

        /// <summary>
        /// Депрекация данного метода: логика изменилась, используется в другом запросе
        /// Возвращает последний макет с группировкой по объекту
        /// </summary>
        /// <param name="ClientId"></param>
        /// <param name="Task"></param>
        /// <param name="dtTarget"></param>
        /// <returns>Guid макета</returns>
        public Guid? GetLastMaketByParam(string ClientId, ModesTaskType Task, DateTime dtTarget, StatePosted MaketFolder)
        {
            Guid? mrid = null;
            string maket = null;
            // Only the posted and received folders have a query. Any other folder returns null
            // without touching the database.
            switch (MaketFolder)
            {
                case StatePosted.posted :
                    maket = @"SELECT top 1 A.[mrid]
                          FROM [MODES_Makets] as A join
	                           [MODES_MaketObjects] as B on A.[mrid] = b.[maketMrid] join
	                           [MODES_Objects] as O on B.[idObject] = O.[inner]
					                        and O.[name] = @objectName
					                        and O.dtLive1 <= @dtTarget
					                        and (O.dtLive2 is null OR O.dtLive2 > @dtTarget)
  
                          where A.dtSent is not null and dtTarget = @dtTarget and idTask = @idTask order by dtSent desc";

                    break;

                case StatePosted.received:
                    maket = @"  SELECT top 1 A.[mrid]
                          FROM [MODES_Makets] as A join
	                           [MODES_MaketObjects] as B on A.[mrid] = b.[maketMrid] join
	                           [MODES_Objects] as O on B.[idObject] = O.[inner]
					                        and O.[name] = @objectName
					                        and O.dtLive1 <= @dtTarget
					                        and (O.dtLive2 is null OR O.dtLive2 > @dtTarget)
                          where A.[dtReceived] is not null and dtTarget = @dtTarget and idTask = @idTask order by A.[dtReceived] desc";
                    break;
                default :
                    break;
            }

          
            
            if (maket != null)
            {
                try
                {
                    DbCommand cmd = _dataBase.GetSqlStringCommand(maket);
                    _dataBase.AddInParameter(cmd, "@objectName", DbType.String, ClientId);
                    _dataBase.AddInParameter(cmd, "@dtTarget", DbType.DateTime, dtTarget);
                    _dataBase.AddInParameter(cmd, "@idTask", DbType.Int32, (int)Task);

                    using (IDataReader rr = _dataBase.ExecuteReader(cmd))
                    {
                        // With top 1 at most one row comes back. The loop leaves mrid at that
                        // row's Guid, or at null when nothing matches.
                        while (rr.Read())
                            mrid = rr.GetGuid(0);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and turned into a null result, so callers cannot tell
                    // an error from "no maket found".
                    Logger.LogWrite(ELevel.Error, ETaskType.ClientTask, "GetLastMaketByParam error: " + ex.Message);
                    mrid = null;
                }
            }

            return mrid;
        }

        /// <summary>
        /// Имеющиеся ответы от ШЛЮЗА
        /// </summary>
        /// <param name="mrid">мрид макета</param>
        /// <param name="Answer">ответ</param>
        public void SetMaketGateAnswer(Guid mrid, string Answer, string comment = null)
        {
            // Always sets MPPMReply. The comment assignment is placed in the SET list only when
            // comment is not null or whitespace; the null format argument then yields an empty
            // clause.
            DbCommand cmd = _dataBase.GetSqlStringCommand(string.Format(
                    @"
                                    UPDATE [{0}MODES_Makets]
                                       SET 
                                            {1}
		                                    [MPPMReply] = @answ
                                    where [mrid] = @mrid ",
                (_dataBase.DbProviderFactory is SqlCeProviderFactory) ? "dbo." : string.Empty,
                string.IsNullOrWhiteSpace(comment) ? null : " [comment] = @comment, "));

            // Both texts are cut to their first 3800 characters. @comment is bound even when the
            // SET list does not use it.
            _dataBase.AddInParameter(cmd, "@comment", DbType.String, (comment != null && comment.Length > 3800) ? comment.Substring(0, 3800) : comment);
            _dataBase.AddInParameter(cmd, "@answ", DbType.String, (Answer != null && Answer.Length > 3800) ? Answer.Substring(0, 3800) : Answer);
            _dataBase.AddInParameter(cmd, "@mrid", DbType.Guid, mrid);

            // Exceptions from the update are caught and discarded, so the method returns normally
            // whether or not any row changed.
            try
            {
                _dataBase.ExecuteNonQuery(cmd);
            }
            catch { }
        }
    }
}

/*
 * Sends one maket, identified by Mrid, on behalf of UserLogin. ExecuteOperation loads the maket
 * header and checks that the user holds roles, for the maket's task, on every station owning the
 * maket's equipment. It then generates and sends the maket through SendMaket, sets the posted
 * state, and saves any original documents that SendMaket returned. Checked failures are reported
 * through the result's Comment and IsComplete.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

using Modes;
using Modes.Api;
using Modes.DataAccess;


namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {

        /// <summary>
        /// Отправка макета на площадку МАрКет
        /// </summary>
        public partial class AGW_MaketSendTask : AGW_TaskItem
        {
            /// <summary>
            /// Id отправляемого макета
            /// </summary>
            public readonly Guid Mrid;
            private String clientId;
            public String ClientId
            {
                get { return this.clientId; }
                private set { this.clientId = value; }
            }
            private readonly SendType SendType;
            private readonly Boolean FullErrorMessage;
            private readonly Boolean GenerateSysMessage;

            /// <summary>
            /// Fixes the base priority to Priority.SendMaket with DateTime.MinValue as the target
            /// day; the flags are stored exactly as given.
            /// </summary>
            public AGW_MaketSendTask(Guid Mrid, SendType SendType, Boolean FullErrorMessage, String UserLogin,
                Boolean GenerateSysMessage)
                : base(Priority.SendMaket, DateTime.MinValue, 0, 10, -1, -1, UserLogin)
            {
                this.Mrid = Mrid;
                this.SendType = SendType;
                this.FullErrorMessage = FullErrorMessage;
                this.GenerateSysMessage = GenerateSysMessage;
            }

            public override ResultTaskOperate ExecuteOperation()
            {
                ResultTaskOperate tskResult = new ResultTaskOperate() { IsComplete = true };

                Logger.LogWrite(ELevel.Info, ETaskType.SoapDB, this.LogPrefix + "Отправка макета");

                #region Получим информацию о макете и переведём его в статус обработки
                IApiMaket53500 api = GetMApi();
                //Информация о отправляемом макете
                IList<IMaketHeader> mInfos = api.GetMaketHeaders(new Guid[] { this.Mrid });
                // Exactly one header is required; zero headers or several both end as "Макет не
                // найден".
                if (mInfos.Count == 1)
                {
                    //Исключительно для проверки прав пользователя
                    Modes.ModesUserInfo ui = new Modes.ModesUserInfo(
                        GetMApi().GetUsersByLogin(new String[] { this.UserLogin })[0]);
                    //Отправка возможна только если пользователю разрешено отправлять (управлять)
                    //станциями, являющимися владельцами данного оборудования.
                    //Все разрушенные объекты также посылаются
                    Dictionary<Guid, IMaketEquipmentInfo> EqObj =
                        GetMApi().GetMaketsInfragibleObjects(new Guid[] { this.Mrid });
                    // Every equipment item of every object is checked against the user's roles for
                    // the maket's task. break leaves only the inner loop, so later objects are
                    // still checked and a later denial replaces Comment; IsComplete stays false
                    // either way.
                    foreach (KeyValuePair<Guid, IMaketEquipmentInfo> KVP in EqObj)
                        foreach (EquipmentExtendInfo EDI in KVP.Value.EquipmentInfo)
                            if (!ui.IsRoles(EDI.IdInner, (ModesTaskType)mInfos[0].Id_Task))
                            {
                                tskResult.Comment = String.Format("У отправляющего пользователя нет прав на отправку данных по станции '{0}' этапа '{1}'",
                                    EDI.StationDesc, ModesUtils.ModesTaskToString((ModesTaskType)mInfos[0].Id_Task));
                                tskResult.IsComplete = false;
                                break;
                            }
                    List<Tuple<OriginalStorageType, Int32, XmlDocument, XmlDocument, String>> ToSaveOrig = null;
                    if (tskResult.IsComplete)
                    {
                        //Генерация макета
                        IMaketEquipment mEq = GetMApi().GetMaketEquipment(new Guid[] { this.Mrid }).ToArray()[0];
                        // An empty GenTree is refused before SendMaket is called, and ToSaveOrig
                        // then stays null.
                        if (mEq.GenTree.Count != 0)
                        {
                            SendMaket(mEq, mInfos[0], tskResult, out ToSaveOrig);
                        }
                        else
                        {
                            tskResult.Comment = "Попытка отправки пустого макета. Вероятно у пользователя нет прав на отправляемое оборудование.";
                            tskResult.IsComplete = false;
                        }
                    }

                    // On success the state becomes sent, and the headers are re-read so that
                    // DtSent reflects the send for the originals below. On failure the state
                    // becomes needAdjust, with the comment, only when GenerateSysMessage is set.
                    if (tskResult.IsComplete)
                    {
                        GetMApi().ChangeMaketStatePosted53500(Mrid, StatePosted.sent, "Макет отправлен пользователем " + this.UserLogin);
                        mInfos = GetMApi().GetMaketHeaders(new Guid[] { this.Mrid });
                    }
                    else if (GenerateSysMessage)
                        GetMApi().ChangeMaketStatePosted53500(Mrid, StatePosted.needAdjust, tskResult.Comment);

                    // ToSaveOrig is non-null only when SendMaket ran, and its originals are saved
                    // whether or not sending succeeded. The save time is DtSent when it has a
                    // value, otherwise the current UTC time.
                    if (ToSaveOrig != null)
                    {
                        foreach (Tuple<OriginalStorageType, Int32, XmlDocument, XmlDocument, String> TT in ToSaveOrig)
                            GetMApi().SaveOriginal(mInfos[0].DtTarget, TT.Item1, TT.Item2,
                                mInfos[0].DtSent.HasValue ? mInfos[0].DtSent.Value : DateTime.UtcNow,
                                TT.Item3, TT.Item4, TT.Item5);
                    }
                }
                else
                {
                    tskResult.Comment = "Макет не найден";
                    tskResult.IsComplete = false;
                }
                #endregion
                Logger.LogWrite(ELevel.Warning, ETaskType.SoapDB, this.LogPrefix + "Запрос отправки макета выполнен");
                return tskResult;
            }
        }

    }
}

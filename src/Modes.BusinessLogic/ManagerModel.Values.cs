/*
 * Moves parameter values between the in-memory object model (GenObject with const and var params)
 * and the rows of ModesStorageDataSet, and builds XML "maket" nodes from that model.
 * GetViewParamRules turns per-parameter XML into a ViewParamRules table. SetConstPropertyValues
 * and SetConstLinkPropertyValues fill const params from stored text and link ids. FillDataValues
 * writes var values back to MODES_VarVal row by row: Needs2BeWritten decides, SetDataValue finds
 * or creates the row, and SetVarValue and SetRowValue serialize the value. DeleteRepetitionValues
 * with CanRowBeDeleted removes rows that only repeat the value of an earlier point. FillMaketNodes
 * recalculates each object against a time slice and emits one XML element per changed point,
 * grouped by object type.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Renteza.Modes.Component.NSI.Private;

#endregion

namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        #region NSI

        /// <summary>
        /// Adds one ViewRulesRow for each object-type parameter whose viewParamRules XML is
        /// non-null; parameters with null XML get no row. The row carries the type id, the param
        /// id, the const flag and the parsed rule list. A parameter whose XML cannot be parsed
        /// still gets a row, with an empty list, because GetViewRules swallows parse errors.
        /// </summary>
        private ViewParamRules GetViewParamRules(ModesStorageExtended storageExtended)
        {
            var objViewParamRules = new ViewParamRules();
            IList<ViewParamRule> viewRules;
            ViewParamRules.ViewRulesRow viewParamRulesRow;
            foreach (
                var storageTypeParam in storageExtended.ModesStorage.MODES_ObjectTypes_Params)
            {
                if (storageTypeParam.viewParamRules != null)
                {
                    viewRules =
                        GetViewRules(storageTypeParam.viewParamRules);
                    viewParamRulesRow = objViewParamRules.ViewRules.NewViewRulesRow();
                    viewParamRulesRow.idObjType = storageTypeParam.idObjectType;
                    viewParamRulesRow.idParam = storageTypeParam.idParam;
                    viewParamRulesRow.isConst = storageTypeParam._const;
                    viewParamRulesRow.values = viewRules;
                    objViewParamRules.ViewRules.AddViewRulesRow(viewParamRulesRow);
                }
            }
            return objViewParamRules;
        }

        /// <summary>
        /// Each child element of the XML root becomes one ViewParamRule, built from its idobjtype,
        /// idparam and checktype attributes and from the text of its own child elements. For
        /// example, &lt;r idobjtype="3" idparam="7" checktype="x"&gt;&lt;v&gt;1&lt;/v&gt;&lt;v&gt;
        /// &lt;/v&gt;&lt;/r&gt; gives one rule with Values ["1"]. Any failure yields an empty list
        /// for the whole string, even if only one element is bad: malformed XML, a missing
        /// attribute (its null Attribute makes .Value throw) or a non-integer id.
        /// </summary>
        private IList<ViewParamRule> GetViewRules(string strXml)
        {
            IList<ViewParamRule> resultViewParamRules;
            try
            {
                var doc = XDocument.Parse(strXml);
                var viewParamRules =
                    doc.Root.Elements().Select(
                        n => new ViewParamRule
                             {
                                 IdObjType =
                                     int.Parse(n.Attribute(XName.Get("idobjtype")).Value),
                                 IdParam = int.Parse(n.Attribute(XName.Get("idparam")).Value),
                                 CheckType = n.Attribute(XName.Get("checktype")).Value,
                                 Values =
                                     n.Elements().Where(
                                         m => !string.IsNullOrWhiteSpace(m.Value)).Select(m => m.Value).
                                     ToArray()
                             }).ToArray();
                resultViewParamRules = viewParamRules;
            }
            catch (Exception)
            {
                // The catch covers every exception from parsing and projection, so callers can
                // never tell a bad rule string from a string with no rules.
                resultViewParamRules = new List<ViewParamRule>(0);
            }
            return resultViewParamRules;
        }

        #endregion NSI

        #region GetSourceData

        /// <summary>
        /// Looks up each const param of every object by (object id, param id) in ConstValuesDic. A
        /// missing key, or text that fails to parse for the param's value type, leaves the param's
        /// current value untouched. Value types not listed in the switch are never set here.
        /// </summary>
        private void SetConstPropertyValues(IEnumerable<GenObject> genObjs, ModesStorageExtended storageExtended)
        {
            foreach (var obj in genObjs)
            {
                foreach (IConstParam constParam in obj.ConstParams)
                {
                    var key = new ParamKey {IdObject = obj.Id, IdParam = constParam.Id};
                    ModesStorageDataSet.MODES_ConstValRow modesConstValue;
                    if (storageExtended.ConstValuesDic.TryGetValue(key, out modesConstValue))
                    {
                        int tempInt;
                        double tempFloat;
                        switch (constParam.ValueType)
                        {
                            case ModesValueType.Bool:
                                // Bool is stored as integer text. Only 0 and 1 map to false and
                                // true; any other integer, and text such as "true", is ignored.
                                if (int.TryParse(modesConstValue.value, out tempInt))
                                {
                                    if (tempInt == 0)
                                        constParam.SetValue(false);
                                    else if (tempInt == 1)
                                        constParam.SetValue(true);
                                }
                                break;

                            case ModesValueType.Double:


                                // Tries the invariant culture first and then Russian culture,
                                // whose decimal separator is a comma. "1.5" parses on the first
                                // try. "1,5" fails under invariant, because NumberStyles.Float
                                // allows no group separators, and then parses as 1.5 under RU-ru.
                                if (double.TryParse(modesConstValue.value, NumberStyles.Float,CultureInfo.InvariantCulture,out tempFloat))
                                {
                                    constParam.SetValue(tempFloat);
                                }
                                else
                                {
                                    if (double.TryParse(modesConstValue.value, NumberStyles.Float,
                                                         CultureInfo.GetCultureInfo("RU-ru"), out tempFloat))
                                    {
                                        constParam.SetValue(tempFloat);
                                    }
                                }

                                
                                
                                break;

                            // Int falls through to Enum: both are stored as integer text and set
                            // as a boxed int. int.TryParse is called without a culture, so it uses
                            // the current culture.
                            case ModesValueType.Int:

                            case ModesValueType.Enum:
                                if (int.TryParse(modesConstValue.value, out tempInt))
                                {
                                    constParam.SetValue(tempInt);
                                }
                                break;

                            // String and Text are copied as stored, with no parsing.
                            case ModesValueType.String:
                            case ModesValueType.Text:
                                constParam.SetValue(modesConstValue.value);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves link params into object references. It relies on globalObjDic already holding
        /// every object a link may name, keyed by the id written in the link string. ValueStr holds
        /// ids separated by ";". For example, "5;;x;9" yields the candidates 5, "x" and 9 (the
        /// empty entry is removed). "x" fails to parse and is skipped, and 5 and 9 are added only
        /// if found in the dictionary. A repeated id makes AddLinkObject run once per occurrence.
        /// </summary>
        private void SetConstLinkPropertyValues(List<GenObject> flatObjList, Dictionary<int, GenObject> globalObjDic)
        {
            foreach (var obj in flatObjList)
            {
                foreach (IConstParam constParam in obj.ConstParams)
                {
                    var lnk = constParam as ConstParamLink;
                    if (lnk != null)
                    {
                        if (!string.IsNullOrEmpty(lnk.ValueStr))
                        {
                            var tempStrArray = lnk.ValueStr.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var tempStr in tempStrArray)
                            {
                                int tempId;
                                if (int.TryParse(tempStr, out tempId))
                                {
                                    GenObject foundObj;
                                    if (globalObjDic.TryGetValue(tempId, out foundObj))
                                    {
                                        lnk.AddLinkObject(foundObj);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first loop loads the stored values of each var param through GetVarParam and resets
        /// them to this layer offset and source, keyed by param id; a duplicate param id would make
        /// Dictionary.Add throw. The second loop walks point indexes up to MaxPointCount. At each
        /// point, the first param for which Needs2BeWritten is true causes every param's value at
        /// that point to be written. So a point is stored for all params together or not at all.
        /// </summary>
        private void FillDataValues(GenObject obj, ModesStorageExtended storageExtended, DateTime date, int idLayer,
                                    int offset, ValueSource modesSource, int idUser)
        {
            var sourceId = (int) modesSource;
            var modelParamsDic = new Dictionary<int, IVarParam>();

            foreach (var varParam in obj.VarParams)
            {
                IVarParam oldVarParamValues = GetVarParam(storageExtended, date, varParam.Id, obj, true);
                oldVarParamValues.ResetEditValuesToLayer(offset, modesSource);


                modelParamsDic.Add(oldVarParamValues.Id,oldVarParamValues);
                
            }
            for (int i = 0; i < obj.MaxPointCount; i++)
            {
                for (int j = 0; j < obj.VarParams.Count; j++)
                {
                    var varParam = obj.VarParams[j];

                    // With the Diag source, OnlySo params are not tested for changes. They are
                    // still written by the inner k loop when another param triggers the point.
                    if (modesSource == ValueSource.Diag && varParam.OnlySo)
                        continue;

                    var oldVarParamValues = modelParamsDic[varParam.Id];
                    // Params with fewer points than MaxPointCount have no value at the higher
                    // indexes and are not tested there.
                    if (i < varParam.PointCount)
                    {
                        if (Needs2BeWritten(varParam, oldVarParamValues, i, modesSource, offset))
                        {
                            // Writes every param that has a point i, not only the one that
                            // differed, so the stored row set for that time stays complete.
                            for (int k = 0; k < obj.VarParams.Count; k++)
                            {
                                if (i < obj.VarParams[k].PointCount)
                                {
                                    var value = obj.VarParams[k].GetValue(i);
                                    SetDataValue(obj, storageExtended, date, idLayer, sourceId,
                                                 (VarParam) obj.VarParams[k], i, value, idUser);
                                }
                            }
                            // One trigger is enough: the break stops the j scan and moves on to
                            // the next point.
                            break;
                        }
                    }
                }

            }
        }
        #endregion GetSourceData
        #region DeleteRepetitionValues =========== 

        /// <summary>
        /// Rebuilds VarValuesDic first so that lookups see the rows currently in MODES_VarVal. For
        /// each object and point i, it snapshots every param's value at i and walks forward over j
        /// = i+1, i+2, and so on. While point j matches the snapshot and CanRowBeDeleted agrees, it
        /// removes the rows for point j. The first mismatch ends the forward walk for that i. Up to
        /// MaxPointCount² comparisons can happen per object.
        /// </summary>
        private static void DeleteRepetitionValues(IEnumerable<IGenObject> objList, int idLayer, int layerOffset,
                                                   DateTime date,
                                                   ValueSource modesSource, ModesStorageExtended storageExtended)
        {
            // Layer rows become ModesLayer objects, with null day and period columns mapped to
            // null nullable values. The list keeps the table's row order and is passed to
            // CanRowBeDeleted for its binary search.
            var layers =
                storageExtended.ModesStorage.MODES_Layers.Select(n =>
                                                                 new ModesLayer(n.id, n.idTask, n.name,
                                                                                n.localOffSet, n.offset, n.idArea,
                                                                                n.IsdayNull()
                                                                                    ? null
                                                                                    : (DayOfWeek?) n.day,
                                                                                n.IsperiodNull()
                                                                                    ? null
                                                                                    : (int?) n.period
                                                                     )).ToList();
            storageExtended.InitializeVarValuesDic();
            foreach (GenObject obj in objList)
            {
                for (int i = 0; i < obj.MaxPointCount; i++)
                {
                    var valuesArray = new object[obj.VarParams.Count];
                    for (int j = 0; j < obj.VarParams.Count; j++)
                    {
                        var varParam = obj.VarParams[j];
                        if (i < varParam.PointCount)
                        {
                            valuesArray[j] = varParam.GetValue(i);
                        }
                    }

                    for (int j = i + 1; j < obj.MaxPointCount; j++)
                    {
                        var nextValuesArray = new object[obj.VarParams.Count];
                        for (int varParamIndex = 0; varParamIndex < obj.VarParams.Count; varParamIndex++)
                        {
                            var varParam = obj.VarParams[varParamIndex];
                            if (j < varParam.PointCount)
                            {
                                nextValuesArray[varParamIndex] = varParam.GetValue(j);
                            }
                        }
                        bool bArrayEquals = true;
                        for (int varParamIndex = 0; varParamIndex < nextValuesArray.Length; varParamIndex++)
                        {
                            // A param that has no point j is left out of the comparison, so
                            // shorter params never break a run.
                            if (j >= obj.VarParams[varParamIndex].PointCount) continue;
                            // Two nulls count as equal, and a null against a value counts as
                            // different. Non-null values compare with Equals, so a boxed int and a
                            // boxed double holding the same number are not equal.
                            if (valuesArray[varParamIndex] == null || nextValuesArray[varParamIndex] == null)
                            {
                                if (valuesArray[varParamIndex] == null && nextValuesArray[varParamIndex] == null)
                                {
                                    continue;
                                }
                                bArrayEquals = false;
                                break;
                            }
                            if (!valuesArray[varParamIndex].Equals(nextValuesArray[varParamIndex]))
                            {
                                bArrayEquals = false;
                                break;
                            }
                            // The model values may match, but the point at j may be a real stored
                            // point from this source or a higher one, on a layer offset not below
                            // the current one. In that case its stored value must also equal the
                            // snapshot, or the run ends here.
                            var pointInfo =
                                obj.VarParams[varParamIndex].GetPointInfo(j, modesSource, layerOffset);
                            if (pointInfo.IsRealPoint && pointInfo.PointSource >= modesSource &&
                                !(pointInfo.LayerOffset < layerOffset))
                            {
                                if (!valuesArray[varParamIndex].Equals(pointInfo.Value))
                                {
                                    bArrayEquals = false;
                                    break;
                                }
                            }
                        }
                        if (bArrayEquals)
                        {
                            var deleteAllowed = CanRowBeDeleted(j, modesSource
                                                                , layerOffset, obj, layers);
                            if (deleteAllowed)
                            {
                                for (int varParamIndex = 0; varParamIndex < nextValuesArray.Length; varParamIndex++)
                                {
                                    // The time key is computed per param from its own Step, so one
                                    // point index maps to different timestamps for params with
                                    // different steps. For example, j = 2 with a Step of 1800
                                    // gives date + 3600 s before conversion.
                                    var tempTime = date.AddSeconds(obj.VarParams[varParamIndex].Step*j).UtcNowHqToSystem();
                                    var varValKey = new VarValDicKey
                                                    {
                                                        IdLayer = idLayer,
                                                        IdObject = obj.IdInner,
                                                        IdParam = (obj.VarParams[varParamIndex]).Id,
                                                        Source = modesSource,
                                                        Dt = tempTime
                                                    };
                                    ModesStorageDataSet.MODES_VarValRow foundRowToDelete;
                                    if (storageExtended.VarValuesDic.TryGetValue(varValKey, out foundRowToDelete))
                                    {
                                        // A row added in this session is removed from the table
                                        // outright, so no insert is ever sent for it. A row loaded
                                        // from storage is marked Deleted, so a later update can
                                        // delete it. Detached rows are left alone.
                                        if (foundRowToDelete.RowState == DataRowState.Added)
                                        {
                                            storageExtended.ModesStorage.MODES_VarVal.RemoveMODES_VarValRow(
                                                foundRowToDelete);
                                        }
                                        else if (foundRowToDelete.RowState != DataRowState.Detached)
                                        {
                                            foundRowToDelete.Delete();

                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        //удаление совпадающих значений
        private static bool CanRowBeDeleted(int j, ValueSource currentValueSource, int currentLayerOffset,
                                            GenObject genObj, List<ModesLayer> layers)
        {
            // определяем можно ли удалять исходя из слоя - слои, принадлежащие диапазону слоя редактирования удалять нельзя
            var layerOffset = currentLayerOffset;
            var layerSource = currentValueSource;
            // A dummy layer carrying only the current offset is searched for in layers, and the
            // result index picks the comparison layer. Index 0 allows deletion at once, because
            // there is no layer before it to compare with. EditingStudy compares against the Diag
            // source at the same offset. Any other source compares against the previous layer's
            // OffsetLocal at the same source.
            var dummyLayer = new ModesLayer(0, 0, "", 0, currentLayerOffset);
            int layerIndex = layers.BinarySearch(dummyLayer);
            if (layerIndex == 0)
            {
                return true;
            }
            if (currentValueSource == ValueSource.EditingStudy)
            {
                layerSource = ValueSource.Diag;
            }
            else
            {
                layerOffset = layers[layerIndex - 1].OffsetLocal;
            }

            // Deletion is refused as soon as a param that has a point j holds a value different
            // from the comparison layer's value there. The only exceptions are a non-real point,
            // which never blocks deletion, and a null model value, which blocks deletion only if
            // the comparison value is non-null.
            for (int varParamIndex = 0; varParamIndex < genObj.VarParams.Count; varParamIndex++)
            {
                if (j >= genObj.VarParams[varParamIndex].PointCount)
                {
                    continue;
                }
                var pointInfo =
                    genObj.VarParams[varParamIndex].GetPointInfo(j, layerSource, layerOffset);
                var thisObjValue = genObj.VarParams[varParamIndex].GetValue(j);
                var archiveObjValue = pointInfo.Value;

                if (thisObjValue != null)
                {
                    if (!thisObjValue.Equals(archiveObjValue))
                    {
                        if (pointInfo.IsRealPoint)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if (archiveObjValue != null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        #endregion
        #region FillDataValues =============

        /// <summary>
        /// Decides whether point i of the new values must be stored, by comparing them with the old
        /// (stored) values. A null new value is written only when the old value is non-null, which
        /// clears it. At point 0, a non-null new value is written if it differs from the old one.
        /// At a later point it is also written when it equals the old value but starts a new run in
        /// the new data, and the new and old values at i-1 disagree.
        /// </summary>
        private bool Needs2BeWritten(IVarParam newVarParamVAlues, IVarParam oldVArPAramValues, int i,
                                     ValueSource modesSource, int offset)
        {
            bool result = false;
            object newValue;
            object prevNewValue = null;
            object oldValue;
            PointInfo oldPointInfo = oldVArPAramValues.GetPointInfo(i, modesSource, offset);
            oldValue = oldVArPAramValues.GetValue(i);
            newValue = newVarParamVAlues.GetValue(i);
            if (i > 0)
            {
                prevNewValue = newVarParamVAlues.GetValue(i - 1);
            }
            if (newValue != null)
            {
                if (i == 0)
                {
                    if (!newValue.Equals(oldValue))
                    {
                        result = true;
                    }
                }
                else
                {
                    if (!newValue.Equals(oldValue))
                    {
                        result = true;
                    }
                    else if (prevNewValue == null || !prevNewValue.Equals(newValue))
                    {
                        var prevOldValue = oldVArPAramValues.GetValue(i - 1);
                        if (prevNewValue != null)
                        {
                            if (!prevNewValue.Equals(prevOldValue))
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            if (prevOldValue != null)
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            else
            {
                if (oldValue != null)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the row key from the object, param, layer, source and time. The time is found by
        /// converting date with SystemToLocalHqEx, adding i*Step seconds and converting back with
        /// LocalHqToSystemEx, so the step arithmetic happens on the converted time. An existing row
        /// is updated in place. Otherwise a new row is filled and added to MODES_VarVal.
        /// </summary>
        private static void SetDataValue(GenObject obj, ModesStorageExtended storageExtended, DateTime date,
                                         int idLayer, int idSource, VarParam varParam, int i, object value, int idUser)
        {
            bool isManuallyEdited = varParam.IsManualyEdited(i);
            string comment = varParam.GetComment(i);
            DateTime tempTimeModes = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(date).AddSeconds(i*varParam.Step));
            var varValKey = new VarValDicKey
                            {
                                Dt = tempTimeModes,
                                IdLayer = idLayer,
                                IdObject = obj.IdInner,
                                IdParam = (varParam).Id,
                                Source = (ValueSource) idSource
                            };

            ModesStorageDataSet.MODES_VarValRow foundRow;
            if (storageExtended.VarValuesDic.TryGetValue(varValKey, out foundRow))
            {
                SetVarValue(varParam, i, foundRow, value, idUser);
                // The manual flag and the comment are assigned, and the user stamped, only when
                // they differ, so unchanged rows keep their RowState.
                if (foundRow.manual != isManuallyEdited) // last user edit overwrites the manuallyEdited!!!!!
                {
                    foundRow.manual = isManuallyEdited;
                    foundRow.user = idUser;
                }
                if (foundRow.comment != comment)
                {
                    foundRow.comment = comment; // last user edit overwrites the manuallyEdited!!!!!
                    foundRow.user = idUser;
                }
            }
            else
            {
                foundRow = storageExtended.ModesStorage.MODES_VarVal.NewMODES_VarValRow();
                foundRow.idObject = obj.IdInner;
                foundRow.idParam = varParam.Id;
                // idLayer and idSource are stored as bytes, so they must fit in the range 0 to
                // 255.
                foundRow.idLayer = (byte) (idLayer);
                foundRow.idSource = (byte) idSource;
                foundRow.dt = tempTimeModes;
                foundRow.manual = isManuallyEdited;
                foundRow.user = idUser;
                foundRow.comment = comment;

                SetVarValue(varParam, i, foundRow, value, idUser);

                storageExtended.ModesStorage.MODES_VarVal.AddMODES_VarValRow(foundRow);
            }
        }

        /// <summary>
        /// Assigns only on a real change, so rewriting the same text leaves the row unmodified and
        /// keeps its user. A null stored value with a null new value changes nothing. A non-null
        /// stored value with a null new value is cleared, because Equals(null) is false.
        /// </summary>
        private static void SetRowValue(ModesStorageDataSet.MODES_VarValRow row, string value, int idUser)
        {
            if (row.value != null)
            {
                if (!row.value.Equals(value))
                {
                    row.value = value;
                    row.user = idUser;// last user edit overwrites the manuallyEdited!!!!!
                }
            }
            else
            {
                if (value != null)
                {
                    row.value = value;
                    row.user = idUser; // last user edit overwrites the manuallyEdited!!!!!
                }
            }
        }

        /// <summary>
        /// Serializes by value type. Enum and Int become invariant integer text, and Bool becomes
        /// "1" or "0", the same format SetConstPropertyValues reads. Double becomes invariant text,
        /// so 1.5 becomes "1.5". String is passed through unchanged. Text and any other type write
        /// nothing. The nullable unboxing casts require the boxed value to be exactly that type or
        /// null; a boxed long in an Int param, for example, throws InvalidCastException.
        /// </summary>
        private static void SetVarValue(IVarParam varParam, int i,
                                        ModesStorageDataSet.MODES_VarValRow foundRow, object varValue, int idUser)
        {
            if (varParam.ValueType == ModesValueType.Enum)
            {
                var nullableTemp = (int?) varValue;
                if (nullableTemp.HasValue)
                {
                    SetRowValue(foundRow, nullableTemp.Value.ToString(CultureInfo.InvariantCulture), idUser);
                }
                else
                {
                    SetRowValue(foundRow, null, idUser);
                }
            }
            else if (varParam.ValueType == ModesValueType.Bool)
            {
                var nullableTemp = (bool?) varValue;
                if (nullableTemp.HasValue)
                {
                    if (nullableTemp.Value)
                    {
                        SetRowValue(foundRow, "1", idUser);
                    }
                    else
                    {
                        SetRowValue(foundRow, "0", idUser);
                    }
                }
                else
                {
                    SetRowValue(foundRow, null, idUser);
                }
            }
            else if (varParam.ValueType == ModesValueType.Double)
            {
                var nullableTemp = (double?) varValue;
                if (nullableTemp.HasValue)
                {
                    SetRowValue(foundRow, nullableTemp.Value.ToString(CultureInfo.InvariantCulture), idUser);
                }
                else
                {
                    SetRowValue(foundRow, null, idUser);
                }
            }
            else if (varParam.ValueType == ModesValueType.Int)
            {
                var nullableTemp = (int?) varValue;
                if (nullableTemp.HasValue)
                {
                    SetRowValue(foundRow, nullableTemp.Value.ToString(CultureInfo.InvariantCulture), idUser);
                }
                else
                {
                    SetRowValue(foundRow, null, idUser);
                }
            }
            else if (varParam.ValueType == ModesValueType.String)
            {
                var nullableTemp = (string) varValue;
                if (nullableTemp != null)
                {
                    SetRowValue(foundRow, nullableTemp.ToString(CultureInfo.InvariantCulture), idUser);
                }
                else
                {
                    SetRowValue(foundRow, null, idUser);
                }
            }
        }
        #endregion FillDataValues =============
        #region Maket
        /// <summary>
        /// Maps an offset to a layer id by its localOffSet. An exact match returns that layer.
        /// Otherwise ~index is the position of the first larger offset, so the offset rounds up to
        /// the next layer. For example, with offsets [0, 24, 48], 30 gives ~2 and so the layer at
        /// 48, while 60 gives ~3, which equals Count, and throws. An empty table also throws,
        /// because ~index is 0 and Count is 0. Single throws if two layers share the matched
        /// offset.
        /// </summary>
        private int GetIdLayer(ModesStorageDataSet storageDataSet, int offset)
        {
            int idLayer;
            var offsets = storageDataSet.MODES_Layers.Select(r => (int) r.localOffSet)
                .ToList();
            offsets.Sort();
            var index = offsets.BinarySearch(offset);
            if (index >= 0)
            {
                idLayer = storageDataSet.MODES_Layers.Single(r => r.localOffSet == offsets[index]).id;
            }
            else
            {
                if(~index == offsets.Count)
                {
                    throw new ArgumentOutOfRangeException("offset","Неизвестный интервал");
                }
                idLayer = storageDataSet.MODES_Layers.Single(r => r.localOffSet == offsets[~index]).id;
            }
            return idLayer;
        }
        /// <summary>
        /// Finds the twin of genObj in mts_so by IdInner and prepares its var params for the task
        /// type. It clears optional inputs and recalculates, so gen_so holds computed values to
        /// compare against. Only when IncludeInMaket is true does it emit XML nodes and recurse
        /// into children; an excluded object therefore excludes its whole subtree. Nodes are
        /// appended to nodesByType under the object type id.
        /// </summary>
        private void FillMaketNodes(SortedDictionary<int, List<XmlElement>> nodesByType, XmlDocument doc,
                          IGenObject genObj, DateTime baseTime, int minStep,
                          ParamSource actualSource, ParamSource planSource, ParamSource scheduleSource
            , ModesTaskType modesTaskType, SyncZone SyncZone,
                          IModesTimeSlice mts_so)
        {

            var gen_so = mts_so.FindGenObjectByIdInner(genObj.IdInner);
            gen_so.SetVarParametersToTask(modesTaskType);

            // Uses the type-level definition of each param (input, not required) to choose which
            // values of gen_so are cleared before calculation.
            foreach (IVarParam vp in gen_so.VarParams)
                if (genObj.GenObjType.VarParams[vp.Name].IsInput & !genObj.GenObjType.VarParams[vp.Name].IsRequired)
                {
                    var d = genObj.GenObjType.VarParams[vp.Name];
                    for (int i = 0; i < d.PointCount; i++)
                    {
                        // Clears points from the start up to the first manually edited point; that
                        // point and the ones after it are kept. For example, with edits only at
                        // point 2, points 0 and 1 become null.
                        if (vp.IsManualyEdited(i)) break;
                        vp.SetValue(i, null);
                    }
                }
            mts_so.Calculator.Calculate(gen_so); // Вычисляем, результат - в gen_so

            if (genObj.IncludeInMaket.HasValue && genObj.IncludeInMaket.Value == true)
            {
                var ch = false;
                object[] values = new object[genObj.VarParams.Count];
                var request = new bool[genObj.VarParams.Count];
                var valueRequired = new bool[genObj.VarParams.Count];
                // values[i] holds the last value emitted for param i. Seeding it with a string
                // marker makes the first comparison unequal for null and for any non-string value.
                for (var i = 0; i != values.Length; i++)
                    values[i] = "Ppz";

                for (var Pi = 0; Pi != genObj.MaxPointCount; Pi++)
                {
                    ch = false;

                    for (var i = 0; i != genObj.VarParams.Count; i++)
                    {
                        request[i] = false;
                        if (genObj.VarParams[i].PointCount > Pi)
                        {
                            var V = genObj.GenObjType.VarParams[genObj.VarParams[i].Name];
                            // valueRequired is reset from IsRequired at point 0 and, once true,
                            // stays true for the later points of that object. An optional input
                            // becomes required when a point is manually edited or differs from the
                            // recalculated value at the same index in gen_so.
                            if (Pi == 0) valueRequired[i] = genObj.VarParams[i].IsRequired;
                            if (genObj.VarParams[i].IsInput & !valueRequired[i])
                                valueRequired[i] = (genObj.VarParams[i].IsManualyEdited(Pi) ||
                                                   !Object.Equals(genObj.VarParams[i].GetValue(Pi),
                                                                  gen_so.VarParams[i].GetValue(Pi)));
                           
                            
                            // Only params whose type-level source is one of the three given
                            // sources can request a node. They do so when the value is required
                            // and differs from the last emitted value.
                            if (V.ParamSource == actualSource || V.ParamSource == planSource|| V.ParamSource == scheduleSource)
                            {
                                if (genObj.VarParams[i].IsInput & valueRequired[i] &
                                    !Object.Equals(genObj.VarParams[i].GetValue(Pi), values[i]))
                                {
                                    request[i] = ch = true;
                                }
                            }
                        }
                    }
                    // Point 0 always produces a node, and later points produce one only when some
                    // param requested it.
                    if (ch | Pi == 0)
                    {
                        var node = doc.CreateElement(genObj.GenObjType.XmlTag);
                        node.SetAttribute("id", genObj.Name);
                        // The node time is baseTime plus minStep*Pi seconds, converted by one of
                        // two converters depending on SyncZone. XmlConvert with Unspecified mode
                        // writes it without a zone suffix.
                        node.SetAttribute("dt", XmlConvert.ToString(
                            SyncZone == SyncZone.First
                                ? baseTime.AddSeconds(minStep*Pi).UtcNowHqToSystem()
                                : baseTime.AddSeconds(minStep*Pi).UtcNowSystemHq1ToSystemHq2(),
                            XmlDateTimeSerializationMode.Unspecified));
                        for (var i = 0; i != genObj.VarParams.Count; i++)
                            if (!genObj.VarParams[i].DontEditInUI)
                            {
                                var v = genObj.GenObjType.VarParams[genObj.VarParams[i].Name].ParamSource;
                                // A param gets an attribute when it comes from one of the three
                                // sources, covers this point and is both input and required at
                                // param level. A param requested at this point also gets one.
                                // DontEditInUI params are never written. A null value still
                                // updates values[i] but writes no attribute.
                                if (!(
                                         (v == actualSource || v == planSource|| v == scheduleSource) &
                                         genObj.VarParams[i].PointCount > Pi &
                                         (genObj.VarParams[i].IsInput & genObj.VarParams[i].IsRequired)) &
                                     !request[i])
                                {
                                    continue;
                                }
                                values[i] = genObj.VarParams[i].GetValue(Pi);
                                if (values[i] != null)
                                {
                                    var tag = GetTag(genObj.GenObjType.VarParams,
                                                     genObj.VarParams[i].Name, genObj.GenObjType.Id);
                                    // A param that must be emitted but has no tag aborts the whole
                                    // build with an exception naming the object and the param.
                                    if (string.IsNullOrWhiteSpace(tag))
                                    {
                                        throw new Exception(
                                            string.Format(
                                                "Невозможно описать в макете объект '{0}'({1}, тип '{2}') , поскольку не задан параметр tag его характеристики '{3}'({4})"
                                                , genObj.Description, genObj.Name, genObj.GenObjType.Description
                                                , genObj.VarParams[i].Description, genObj.VarParams[i].Name));
                                    }
                                    // Bool is written as "1" or "0", double through XmlConvert
                                    // (invariant, so 1.5 becomes "1.5"), and any other value
                                    // through ToString().
                                    if (values[i] is bool)
                                        node.SetAttribute(tag, string.Format("{0}", ((bool) values[i]) ? "1" : "0"));
                                    else if (values[i] is double)
                                        node.SetAttribute(tag,
                                                          string.Format("{0}",
                                                                        XmlConvert.ToString((double) values[i])));
                                    else
                                        node.SetAttribute(tag, string.Format("{0}",
                                                                             values[i].ToString()));
                                }
                            }
                        List<XmlElement> x;
                        // The list for a type is created with its first node. The SortedDictionary
                        // keeps the types ordered by id for the caller.
                        if (!nodesByType.TryGetValue(genObj.GenObjType.Id, out x))
                        {
                            nodesByType.Add(genObj.GenObjType.Id, x = new List<XmlElement>(10));
                        }
                        x.Add(node);
                    }
                }

                foreach (GenObject G in genObj.Children)
                    FillMaketNodes(nodesByType, doc, G, baseTime, minStep, actualSource, planSource, scheduleSource, modesTaskType, SyncZone, mts_so);
            }
        }

        

        /// <summary>
        /// Returns the XmlTag of the entry named PName in the given collection.
        /// </summary>
        private string GetTag(IVarParamCollection Collection, string PName, int idObjType)
        {
            return Collection[PName].XmlTag;
        }

        #endregion
    }
}

/*
 * Declares access to DataDataSet values: read for a day, for listed object inners with a source
 * type and task, or per data window. It also covers writing changes with an optional caller
 * connection and transaction, and copying uneditable parameter values to a layer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Значения условно-переменных характеристик (MODES_VarVal)
    /// </summary>
    public interface IManagerData
    {
        DataDataSet GetActualDataForDay(DateTime date);
        DataDataSet GetActualDataForObjects(IList<int> objInners, DateTime date, int sourceType, int idTask, DbTransaction transaction = null);
        DataDataSet[] GetActualDataForObjectDataWnd(int objInner, DateTime date, int dataWnd, int sourceType, int idTask);
        void Update(DataDataSet data, int idUser, bool isBackData, DbConnection connection = null, DbTransaction transaction = null);
        void SetUneditableParamsValuesToLayer(DataDataSet data, DateTime dt, int idLayer);
    }
}

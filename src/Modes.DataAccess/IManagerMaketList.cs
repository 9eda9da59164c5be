/*
 * Declares maket list access: makets by uid with or without data, headers by date range or uid,
 * and accepted makets by objects or sender for a date and layer. Updates may share a caller's
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Список макетов
    /// </summary>
    public interface IManagerMaketList
    {
        MaketListDataSet GetMakets(Guid[] maketUids, bool fillData);
        MaketListDataSet GetMaketHeaders(DateTime dt1, DateTime dt2);
        MaketListDataSet GetMaketHeaders(Guid[] maketUids);
        void UpdateMakets(MaketListDataSet maketDataSet, DbConnection connection = null, DbTransaction transaction = null);
        MaketListDataSet GetAcceptMaketByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer);
        MaketListDataSet GetAcceptMaketBySender(string idInnerControlCenter, DateTime date, int idlayer);
        DataTable GetMaketsInfragibleObjects(Guid[] mridMakets);
        HashSet<Guid> GetGuidRgt(Guid[] mridMakets, bool WhichHas);
    }
}

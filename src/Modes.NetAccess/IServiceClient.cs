/*
 * Declares the maket-list operations a client of the server service can call, each as a pair with
 * identical parameters: the 53500 variant for the operational model and the OffLine variant for
 * the offline model. Makets are picked by mRID array, date range, date with layer, or inner object
 * ids with date and layer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Modes.DataAccess;

namespace Modes.NetAccess
{
    /// <summary>
    /// Клиент службы сервера Modes: операции со списком макетов оперативной модели (53500) и офлайновой модели
    /// </summary>
    public interface IServiceClient
    {
        MaketListDataSet GetMakets53500(Guid[] arrMrid, bool fillData);
        MaketListDataSet GetMaketsOffLine(Guid[] arrMrid, bool fillData);
        MaketListDataSet GetMaketHeaders53500(DateTime dt1, DateTime dt2);
        MaketListDataSet GetMaketHeadersOffLine(DateTime dt1, DateTime dt2);
        /// <summary>
        /// This overload differs from the range form only by taking an int layer instead of a
        /// second DateTime.
        /// </summary>
        MaketListDataSet GetMaketHeaders53500(DateTime dt, int layer);
        MaketListDataSet GetMaketHeadersOffLine(DateTime dt, int layer);
        MaketListDataSet GetMaketHeaders53500(Guid[] mridMaket);
        MaketListDataSet GetMaketHeadersOffLine(Guid[] mridMaket);
        MaketListDataSet GetAcceptMaket53500ByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer);
        MaketListDataSet GetAcceptMaketOffLineByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer);
        DataTable GetMaketsInfragibleObjects(Guid[] mridMakets);
        DataTable GetMaketsOffLineInfragibleObjects(Guid[] mridMakets);
        Guid[] GetGuidRgt(Guid[] mridMakets, bool WhithHas);
        Guid[] GetGuidRgtOffLine(Guid[] mridMakets, bool WhithHas);
    }
}

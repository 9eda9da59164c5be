/*
 * Implements IServiceClient by passing each call unchanged to one of two ManagerMaketList
 * instances supplied to the constructor. Every 53500 method and the unsuffixed
 * GetMaketsInfragibleObjects and GetGuidRgt go to the online manager, and every OffLine method
 * goes to the offline manager. The class keeps no other state. Results are returned as the manager
 * produces them, except the Guid results, which are turned into arrays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;

namespace Modes.NetAccess
{
    /// <summary>
    /// Клиент службы внутри сервера: каждую операцию выполняет серверный ManagerMaketList
    /// оперативной модели (таблицы MODES_Makets...) или офлайновой (MODES_MaketsOffLine...)
    /// </summary>
    public class ServiceClient : IServiceClient
    {
        /// <summary>
        /// Serves every 53500 method and the unsuffixed GetMaketsInfragibleObjects and GetGuidRgt,
        /// while _offLine serves each OffLine method.
        /// </summary>
        private readonly ManagerMaketList _online;
        private readonly ManagerMaketList _offLine;

        /// <summary>
        /// Both managers are stored without checks, so a null one fails only when a method routed
        /// to it is called.
        /// </summary>
        public ServiceClient(ManagerMaketList online, ManagerMaketList offLine)
        {
            _online = online;
            _offLine = offLine;
        }

        public MaketListDataSet GetMakets53500(Guid[] arrMrid, bool fillData)
        {
            return _online.GetMakets(arrMrid, fillData);
        }

        public MaketListDataSet GetMaketsOffLine(Guid[] arrMrid, bool fillData)
        {
            return _offLine.GetMakets(arrMrid, fillData);
        }

        public MaketListDataSet GetMaketHeaders53500(DateTime dt1, DateTime dt2)
        {
            return _online.GetMaketHeaders(dt1, dt2);
        }

        public MaketListDataSet GetMaketHeadersOffLine(DateTime dt1, DateTime dt2)
        {
            return _offLine.GetMaketHeaders(dt1, dt2);
        }

        public MaketListDataSet GetMaketHeaders53500(DateTime dt, int layer)
        {
            return _online.GetMaketHeaders(dt, layer);
        }

        public MaketListDataSet GetMaketHeadersOffLine(DateTime dt, int layer)
        {
            return _offLine.GetMaketHeaders(dt, layer);
        }

        public MaketListDataSet GetMaketHeaders53500(Guid[] mridMaket)
        {
            return _online.GetMaketHeaders(mridMaket);
        }

        public MaketListDataSet GetMaketHeadersOffLine(Guid[] mridMaket)
        {
            return _offLine.GetMaketHeaders(mridMaket);
        }

        public MaketListDataSet GetAcceptMaket53500ByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer)
        {
            return _online.GetAcceptMaketByObjects(lstIdInnerObjects, date, idlayer);
        }

        public MaketListDataSet GetAcceptMaketOffLineByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer)
        {
            return _offLine.GetAcceptMaketByObjects(lstIdInnerObjects, date, idlayer);
        }

        /// <summary>
        /// Although it has no 53500 suffix, this reads from the online manager and pairs with
        /// GetMaketsOffLineInfragibleObjects below.
        /// </summary>
        public DataTable GetMaketsInfragibleObjects(Guid[] mridMakets)
        {
            return _online.GetMaketsInfragibleObjects(mridMakets);
        }

        public DataTable GetMaketsOffLineInfragibleObjects(Guid[] mridMakets)
        {
            return _offLine.GetMaketsInfragibleObjects(mridMakets);
        }

        public Guid[] GetGuidRgt(Guid[] mridMakets, bool WhithHas)
        {
            // ToArray turns the manager's result into the Guid[] that the interface declares, and
            // the WhithHas flag is passed through unchanged.
            return _online.GetGuidRgt(mridMakets, WhithHas).ToArray();
        }

        public Guid[] GetGuidRgtOffLine(Guid[] mridMakets, bool WhithHas)
        {
            return _offLine.GetGuidRgt(mridMakets, WhithHas).ToArray();
        }
    }
}

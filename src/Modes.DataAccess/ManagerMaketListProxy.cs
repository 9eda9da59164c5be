/*
 * Serves the read side of the maket list by forwarding each call to a remote service client. The
 * model type fixed at construction picks either the 53500 or the OffLine variant of every service
 * method, and any other model type throws NotSupportedException carrying that type's name.
 * Updating, sync retrieval and lookup by sender throw whenever called, whatever the model type.
 * GetGuidRgt also turns the array the service returns into a set of distinct ids.
 */
namespace Modes.DataAccess
{
	using System;
	using System.Data.Common;
	using System.Data;
	using System.Collections.Generic;
	using Modes.NetAccess;

    public class ManagerMaketListProxy : IManagerMaketList
    {
        /// <summary>
        /// Service client that every read is delegated to; it is stored without a null check, so a
        /// null client only fails at the first call.
        /// </summary>
        IServiceClient _proxy;
        /// <summary>
        /// Set once in the constructor and never changed, so one instance always talks to the same
        /// family of service methods.
        /// </summary>
        ModelType _modelType;

        public ManagerMaketListProxy(IServiceClient proxy, ModelType modelType)
        {
            _proxy = proxy;
            _modelType = modelType;
		}	

		#region IManagerMaketList Members      

        /// <summary>
        /// fillData is passed through unchanged; the shape of the returned data set depends
        /// entirely on the service.
        /// </summary>
        public MaketListDataSet GetMakets(Guid[] arrMrid, bool fillData)
        {
            // The same two-branch dispatch repeats in every read method, so supporting another
            // model type means adding a branch to each of them.
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetMakets53500(arrMrid, fillData);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetMaketsOffLine(arrMrid, fillData);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }

        public MaketListDataSet GetMaketHeaders(DateTime dt1, DateTime dt2)
        {
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetMaketHeaders53500(dt1, dt2);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetMaketHeadersOffLine(dt1, dt2);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }

        /// <summary>
        /// Overload that selects headers by a single date and a layer id instead of a date range.
        /// </summary>
        public MaketListDataSet GetMaketHeaders(DateTime dt, int layer)
        {
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetMaketHeaders53500(dt, layer);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetMaketHeadersOffLine(dt, layer);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }

        public MaketListDataSet GetMaketHeaders(Guid[] mridMaket)
        {
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetMaketHeaders53500(mridMaket);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetMaketHeadersOffLine(mridMaket);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }

        /// <summary>
        /// Always throws, and the connection and transaction arguments are ignored, so callers
        /// cannot write makets through this class.
        /// </summary>
        public void UpdateMakets(MaketListDataSet maketDataSet, DbConnection connection = null, DbTransaction transaction = null)
        {
            throw new NotSupportedException();
        }

        public MaketListDataSet GetAcceptMaketByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer)
        {
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetAcceptMaket53500ByObjects(lstIdInnerObjects, date, idlayer);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetAcceptMaketOffLineByObjects(lstIdInnerObjects, date, idlayer);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }

        /// <summary>
        /// Получить макет ТИ прошедший синхронизацию (для передачи на ВДЦ).
        /// </summary>
        /// <param name="dtStart">Опорное время</param>
        /// <returns>Макет синхронизации</returns>
        public MaketListDataSet GetMaketForSync(DateTime dtStart)
        {
            // Throws a plain Exception rather than NotSupportedException, so a caller that catches
            // only NotSupportedException will not catch this one.
            throw new Exception("Синхронизация автономной работы возможна только с источником MS SQL CE");
        }

        #endregion
        /// <summary>
        /// Получает неделимые объекты ТИ, для которых макет имеет  параметры  позиции и сечения
        /// </summary>
        /// <param name="mridMakets">массив идентификаторов макетов</param>
        /// <returns>панцирь Id_comp - mRID -N</returns>
        public System.Data.DataTable GetMaketsInfragibleObjects(System.Guid[] mridMakets)
        {
            // Unlike the other branches, the 53500 branch calls a service method without the 53500
            // suffix.
            if (_modelType == ModelType.Model53500)
            {
                return _proxy.GetMaketsInfragibleObjects(mridMakets);
            }
            else if (_modelType == ModelType.OffLine)
            {
                return _proxy.GetMaketsOffLineInfragibleObjects(mridMakets);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
        }
		/// <summary>
		/// Формирует список гуидов железок
		/// </summary>
		/// <param name="mridMakets">массив идентификаторов макетов</param>
		/// <param name="WhithHas">учитывать или не учитывам те для который макет имеет  параметры позиции и сечения</param>
		public HashSet<Guid> GetGuidRgt(Guid[] mridMakets, bool WhithHas)
		{
			// Left null only when the else branch throws, so the loop below always gets the
			// service result; a null array from the service would make the foreach throw.
			Guid[] retGuid = null;
            if (_modelType == ModelType.Model53500)
            {
                retGuid = _proxy.GetGuidRgt(mridMakets, WhithHas);
            }
            else if (_modelType == ModelType.OffLine)
            {
                retGuid = _proxy.GetGuidRgtOffLine(mridMakets, WhithHas);
            }
            else
            {
                throw new NotSupportedException(_modelType.ToString());
            }
			// Duplicates collapse into one entry: a service array {A, B, A} becomes the set {A,
			// B}, and the original order is not kept.
			var ret = new HashSet<Guid>();
			foreach (var tmpG in retGuid)
				if (!ret.Contains(tmpG))
					ret.Add(tmpG);
			return ret;
		}

        /// <summary>
        /// Always throws NotSupportedException, whatever the model type.
        /// </summary>
        public MaketListDataSet GetAcceptMaketBySender(string idInnerControlCenter, DateTime date, int idlayer)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Declares plan access: importing values for a day, type and version, and reading factors,
 * versions and values by day, object or date range. It also checks whether a plan exists and looks
 * up which queried day and type pairs have no data.
 */
using System;
using System.Collections.Generic;

namespace Modes.DataAccess
{
    /// <summary>
    /// Плановые графики: факторы, версии графиков по суткам и типам, значения по объектам
    /// </summary>
    public interface IManagerPlan
    {
        void ImportPlan(DateTime dtTarget, PlanType planType, DateTime dtVersion, PlanValueItem[] lstValue);
        PlanDataSet GetPlanFactors();
        PlanDataSet GetPlanVersions(DateTime dt);
        PlanDataSet GetPlanVersionsFromDay(DateTime dt, SerializeGenObjectId genObject);
        PlanDataSet GetPlanByDay(DateTime day, int[] types, SerializeGenObjectId[] genObjects);
        bool ExistsPlan(DateTime day, PlanType type);
        PlanDataSet GetPlanValuesActual(DateTime dtFrom, DateTime dtTo, SerializeGenObjectId genObject);
        KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>[] GetPlanNoData(KeyValuePair<DateTime, PlanType>[][] query);
    }
}

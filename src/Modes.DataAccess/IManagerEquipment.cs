/*
 * Declares how EquipmentsDataSet instances are loaded: all, by area, by day and area, for listed
 * objects, or for one object on a day. It also exposes the manager's ModelType and an array of
 * nullable dates for a given day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Оборудование: объекты и их условно-постоянные значения
    /// </summary>
    public interface IManagerEquipment
    {
        ModelType ManagerModelType { get; }
        EquipmentsDataSet GetEquipments();
        EquipmentsDataSet GetEquipmentsByArea(int idArea);
        EquipmentsDataSet GetEquipmentsByDay(DateTime date, int idArea);
        EquipmentsDataSet GetEquipmentsByDayForObjs(DateTime date, List<int> objInners, int idArea);
        EquipmentsDataSet GetEquipmentByDay(DateTime date, int idInner, int idArea);
        DateTime?[] GetPermanentRangeFromDay(DateTime date);
    }
}

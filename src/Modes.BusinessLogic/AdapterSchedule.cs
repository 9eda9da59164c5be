/*
 * Moves the query schedule between MODES_Schedule rows obtained from an IManagerSchedule and lists
 * of ScheduleItem. Reading maps each row to an item, and the stored minute count becomes the query
 * time. Writing first loads the current rows and matches them to the new list by position, then
 * overwrites, deletes or appends rows. Only the changed rows are sent back; they are accepted on
 * success and rejected if the manager throws.
 */
using System;
using System.Collections.Generic;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
	public class AdapterSchedule
	{
		private IManagerSchedule _ImanagerSchedule = null;

		public AdapterSchedule(IManagerSchedule _IManagerSchedule)
		{
			_ImanagerSchedule = _IManagerSchedule;
		}

		public List<ScheduleItem> GetSchedule()
		{
			OptionsDataSet optSchedule = _ImanagerSchedule.GetSchedule();
			ScheduleItem si;

			var items = new List<ScheduleItem>();

			foreach (OptionsDataSet.MODES_ScheduleRow Row in optSchedule.MODES_Schedule.Rows) 
			{
				si = new ScheduleItem();
				si.Type = (ScheduleType)Row.type;
				si.QueryDay = (DayOfWeek)Row.dayQuery;
				// timeQuery holds minutes after midnight, so 510 becomes 08:30.
				si.QueryTime = new TimeSpan(0, Row.timeQuery, 0);
				si.DayTargetOffset = Row.dtTargetOffset;
				si.QueryUid = Row.uidQuery;
                si.Description = Row.description;
                si.idArea = Row.idArea;

				items.Add(si);
			}

			return items;
		}

		public void SetSchedule(List<ScheduleItem> schedule)
		{
			// Получим существующее расписание в виде DataSet
			OptionsDataSet optSchedule = _ImanagerSchedule.GetSchedule();

			// Rows and items are matched by index, not by id, so the order of the list decides
			// which stored row each item overwrites.
			int countSource = schedule.Count;                                        // количество в исходных данных
			int countDataSet = optSchedule.MODES_Schedule.Rows.Count;                // количество в датасете БД
			int i;                                                                      // счетчик

			// Если в источнике столько же сколько уже имеется в БД
			if (countDataSet == countSource)
			{
				for (i = 0; i < countSource; i++)
				{
					optSchedule.MODES_Schedule.Rows[i]["type"] = Convert.ToInt32(schedule[i].Type);
					optSchedule.MODES_Schedule.Rows[i]["dayQuery"] = Convert.ToInt32(schedule[i].QueryDay);
					// Only hours and minutes are kept: 08:30 is stored as 510, and any days or
					// seconds in QueryTime are lost.
					optSchedule.MODES_Schedule.Rows[i]["timeQuery"] = schedule[i].QueryTime.Minutes + 60 * schedule[i].QueryTime.Hours;
					optSchedule.MODES_Schedule.Rows[i]["dtTargetOffset"] = schedule[i].DayTargetOffset;
					optSchedule.MODES_Schedule.Rows[i]["uidQuery"] = schedule[i].QueryUid;
                    optSchedule.MODES_Schedule.Rows[i]["idArea"] = schedule[i].idArea;
                    optSchedule.MODES_Schedule.Rows[i]["description"] = schedule[i].Description;
				}
			}

			// Если строк в датасете больше - обновляем эти строки а остальные удаляем
			// id номера редактируемых строки должны сохранируется неузменными
			if (countDataSet > countSource)
			{
				for (i = 0; i < countSource; i++)
				{
					optSchedule.MODES_Schedule.Rows[i]["type"] = Convert.ToInt32(schedule[i].Type);
					optSchedule.MODES_Schedule.Rows[i]["dayQuery"] = Convert.ToInt32(schedule[i].QueryDay);
					optSchedule.MODES_Schedule.Rows[i]["timeQuery"] = schedule[i].QueryTime.Minutes + 60 * schedule[i].QueryTime.Hours;
					optSchedule.MODES_Schedule.Rows[i]["dtTargetOffset"] = schedule[i].DayTargetOffset;
					optSchedule.MODES_Schedule.Rows[i]["uidQuery"] = schedule[i].QueryUid;
					optSchedule.MODES_Schedule.Rows[i]["idArea"] = schedule[i].idArea;
					optSchedule.MODES_Schedule.Rows[i]["description"] = schedule[i].Description;
				}

				// Удаляем лишние строки
				for (i = countSource; i < countDataSet; i++)
				{
					// Rows past the new list's length are deleted; the rows kept retain their ids
					// because only their other columns are overwritten.
					optSchedule.MODES_Schedule.Rows[i].Delete();
				}
			}

			// Если строк в датасете меньше - обновляем строки в которых есть данные, добавляем новые.
			if (countSource > countDataSet)
			{
				for (i = 0; i < countDataSet; i++)
				{
					optSchedule.MODES_Schedule.Rows[i]["type"] = Convert.ToInt32(schedule[i].Type);
					optSchedule.MODES_Schedule.Rows[i]["dayQuery"] = Convert.ToInt32(schedule[i].QueryDay);
					optSchedule.MODES_Schedule.Rows[i]["timeQuery"] = schedule[i].QueryTime.Minutes + 60 * schedule[i].QueryTime.Hours;
					optSchedule.MODES_Schedule.Rows[i]["dtTargetOffset"] = schedule[i].DayTargetOffset;
					optSchedule.MODES_Schedule.Rows[i]["uidQuery"] = schedule[i].QueryUid;
					optSchedule.MODES_Schedule.Rows[i]["idArea"] = schedule[i].idArea;
					optSchedule.MODES_Schedule.Rows[i]["description"] = schedule[i].Description;
				}

				// New rows get consecutive ids starting one past the largest existing id; with
				// existing ids 0, 1 and 4, they get 5, 6 and so on.
				int id = GetMaxID(optSchedule.MODES_Schedule.Rows);

				for (i = countDataSet; i < countSource; i++)
				{
					OptionsDataSet.MODES_ScheduleRow newRow = optSchedule.MODES_Schedule.NewMODES_ScheduleRow();
					newRow.id = id;
					newRow.type = Convert.ToInt32(schedule[i].Type);
					newRow.dayQuery = Convert.ToInt32(schedule[i].QueryDay);
					newRow.timeQuery = schedule[i].QueryTime.Minutes + 60 * schedule[i].QueryTime.Hours;
					newRow.dtTargetOffset = schedule[i].DayTargetOffset;
					newRow.uidQuery = schedule[i].QueryUid;
					newRow.description = schedule[i].Description;
					newRow.idArea = schedule[i].idArea;
					optSchedule.MODES_Schedule.AddMODES_ScheduleRow(newRow);
					id++;
				}
			}

			// GetChanges returns null when nothing differs, and then the manager is not called.
			OptionsDataSet optChanges = (OptionsDataSet)optSchedule.GetChanges();

			try
			{
				if (optChanges != null)
				{
					_ImanagerSchedule.SetSchedule(optChanges);
					optSchedule.AcceptChanges();
				}
			}
			catch
			{
				// The data set is returned to its loaded state before the exception is rethrown to
				// the caller.
				optSchedule.RejectChanges();
				throw;
			}
		}

		private int GetMaxID(System.Data.DataRowCollection rows)
		{
			// Starting at -1 makes an empty table give id 0.
			int maxId = -1;
			foreach (System.Data.DataRow row in rows)
			{
				if (Convert.ToInt32(row["id"]) > maxId)
					maxId = (Convert.ToInt32(row["id"]));
			}

			return maxId + 1;
		}

		public DateTime GetScheduleVersion()
		{
			return _ImanagerSchedule.GetScheduleVersion(0);
		}
	}
}

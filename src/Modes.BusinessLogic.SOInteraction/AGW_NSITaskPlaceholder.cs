// Заместители задач НСИ и новостей до выпуска НСИ: конструкторы, которые вызывает ReBuildShedule, и выполнение без
// обмена со шлюзом. Сами задачи (AGW_NSITask, AGW_NewsTask, Objects_, Recycled) приходят с выпуском НСИ.
using System;
using System.Collections.Generic;
using Modes.NetAccess;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask
        {
            private readonly bool GetData = false;

            public AGW_NSITask(bool GetData, bool AllForced, Priority Priority, long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod, string UserLogin)
                : base(Priority, DateTime.MinValue, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod, UserLogin)
            {
                this.GetData = GetData;
            }

            public override ResultTaskOperate ExecuteOperation()
            {
                Logger.LogWrite(ELevel.Info, ETaskType.SetNSI, LogPrefix + "Обновление НСИ не выполняется: задача НСИ не подключена");
                return new ResultTaskOperate { IsComplete = true };
            }

            internal override List<MEvent> GetExternalError(string ErrorText)
            {
                return new List<MEvent>();
            }

            public override string ToString()
            {
                return string.Format("{0}Взаимодействие НСИ (данные {1}), ожидание {2}", LogPrefix, GetData, WaitTime());
            }

            public class Objects_
            {
            }

            public class Recycled
            {
            }
        }

        public partial class AGW_NewsTask : AGW_TaskItem
        {
            private readonly bool GetData = false;

            public AGW_NewsTask(bool GetData, bool AllForced, Priority Priority, long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod, string UserLogin)
                : base(Priority, DateTime.MinValue, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod, UserLogin)
            {
                this.GetData = GetData;
            }

            public override ResultTaskOperate ExecuteOperation()
            {
                Logger.LogWrite(ELevel.Info, ETaskType.SetNSI, LogPrefix + "Получение новостей не выполняется: задача новостей не подключена");
                return new ResultTaskOperate { IsComplete = true };
            }

            internal override List<MEvent> GetExternalError(string ErrorText)
            {
                return new List<MEvent>();
            }
        }
    }
}

using System.Collections.Generic;
using Modes.BusinessLogic;

namespace Modes.MdModules
{
    public enum CheckResultType
    {
        Warning = 0,
        NonValid = 1,
        Critical = 2
    }

    /// <summary>
    /// Результат проверки значения характеристики объекта модулем проверки
    /// </summary>
    public class CheckResult
    {
        public CheckResult(string message, int checkCode, int index, IGenObject genObject, IVarParam property, CheckResultType checkResultType, bool onlySoCheck)
        {
            Message = message;
            CheckCode = checkCode;
            Index = index;
            GenObject = genObject;
            Property = property;
            CheckResultType = checkResultType;
            OnlySoCheck = onlySoCheck;
        }

        public string Message { get; private set; }
        public int CheckCode { get; private set; }
        public int Index { get; private set; }
        public IGenObject GenObject { get; private set; }
        public IVarParam Property { get; private set; }
        public CheckResultType CheckResultType { get; private set; }
        public bool OnlySoCheck { get; private set; }
    }

    /// <summary>
    /// Модуль проверки (подключаемый модуль СО)
    /// </summary>
    public interface ICheck
    {
        void CheckGenObjects(IList<IGenObject> genObjects);
    }

    /// <summary>
    /// Модуль расчёта (подключаемый модуль СО)
    /// </summary>
    public interface ICalc
    {
        void Calculate(IGenObject genObject);

        /// <summary>
        /// Расчёт объектов списка (needsCalcOnly - только объектов с признаком NeedsCalc)
        /// </summary>
        void Calculate(IList<IGenObject> genObjects, bool needsCalcOnly);
    }

    /// <summary>
    /// Модуль автозаполнения (подключаемый модуль СО)
    /// </summary>
    public interface IAutoFill
    {
    }

    /// <summary>
    /// Модуль автозаполнения нередактируемых характеристик (подключаемый модуль СО)
    /// </summary>
    public interface IUneditableAutoFill
    {
    }
}

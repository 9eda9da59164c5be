using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Modes.DataAccess;
using Modes.MdModules;

namespace Modes.BusinessLogic
{
    public class AdapterModules
    {
        // строковые имена нужных типов внешних модулей
        private const string sTypeCheck = @"Modes.MdModules.Check";
        private const string sTypeCalc = @"Modes.MdModules.Calculator";
	    private const string sTypeAutofill = @"Modes.MdModules.AutoFill";
        private const string sTypeUneditableAutofill = @"Modes.MdModules.UneditableAutoFill";

        private const string sTypeCheckV3 = @"Renteza.Modes.DomainModel.Check";
        private const string sTypeCalcV3 = @"Renteza.Modes.DomainModel.Calculator";
        private const string sTypeAutofillV3 = @"Renteza.Modes.DomainModel.AutoFill";
        private const string sTypeUneditableAutofillV3 = @"Renteza.Modes.DomainModel.UneditableAutoFill";
        
        // имена строковых констант. текстовые константы завязаны на названии модулей в hbi-файле
        private const string sCheck = "check";
	    private const string sCalc = "calc";
        private const string sAutofill = "autofill";
        
        // ссылка на класс для работы с табл. MODES_Modules
        private IManagerModules managerModules;

        // кэш соответствия дат периодов и внешних модулей
        private Dictionary<DateTime, ICheck> dctCheckModules;
        private Dictionary<DateTime, ICalc> dctCalcModules;
        private Dictionary<DateTime, IAutoFill> dctAutoFillModules;
        private Dictionary<DateTime, IUneditableAutoFill> dctUneditableAutoFillModules;

        /// <summary>
        /// Rebuilds the cache from the database under the same lock as lookups, so no lookup sees
        /// half-filled dictionaries. All loaded modules are dropped and load again on next request.
        /// </summary>
        public void RefreshCach()
        {
            lock (locker)
            {
                Initialize();
            }
        }

        private object locker = new object();

        public AdapterModules(IManagerModules manager)
        {
            managerModules = manager;
            // The constructor runs Initialize without the lock; the instance is not yet visible to
            // other threads.
            Initialize();
        }

        /// <summary>
        /// Загружает из БД их имена и составляет кэш, ключами которого будут даты, а значениями
        /// внешние модули
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Fresh dictionaries replace the old ones, so every cached module instance is
                // discarded here.
                dctCheckModules = new Dictionary<DateTime, ICheck>();
                dctCalcModules = new Dictionary<DateTime, ICalc>();
                dctAutoFillModules = new Dictionary<DateTime, IAutoFill>();
                dctUneditableAutoFillModules = new Dictionary<DateTime, IUneditableAutoFill>();

                // прочитать из таблицы MODES_Modules имена каждого отдельного внешнего модуля и соответствующую дату периода
                DataSet ds = managerModules.GetAllPeriods();
                // Expects the first table to exist; an empty table leaves all four caches empty
                // and every lookup returns null.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    string sModName;
                    
                    // для каждого внешнего модуля - уточнить имя и включить в "кэш" соответствующую дату и null вместо экземпляра класса
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // определить имя модуля и инициализировать "кэш" с папустыми ссылками на модуль
                        sModName = (string) dr["name"];

                        switch (sModName)
                        {
                            // строковые имена для каждого модуля определены в файле hbi
                            case sCheck:                                
                                // Add throws on a duplicate date for the same module name, failing
                                // the whole initialization.
                                dctCheckModules.Add((DateTime) dr["dt"], null);
                                break;

                            case sCalc:
                                dctCalcModules.Add((DateTime)dr["dt"], null);
                                break;

                            // обходиться без упоминаний спецефических типов загружаемых AutoFill-модулей
                            case sAutofill:
                                // One "autofill" row feeds both autofill caches. The same stored
                                // assembly serves both interfaces, each found by its own type
                                // name.
                                dctAutoFillModules.Add((DateTime) dr["dt"], null);
                                dctUneditableAutoFillModules.Add((DateTime) dr["dt"], null);
                                break;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Подбирает подходящий внешний модуль для указанной даты действия
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="dct">"Кэш" с экземплярами объектов, принадлежащими определенному типу внешних модулей (CHECK, CALC, AUTOFILL...)</param>
        /// <param name="moduleName"></param>
        /// <returns>
        /// exemplar-объект определенного типа
        /// </returns>
        private T GetModeluByDay<T>(DateTime dt, Dictionary<DateTime, T> dct, string moduleName, string sType, string sTypeV3)
            where T : class
        {
            // указатель на модуль (возвращаемый параметр)
            T IRules = default(T);

            // The lock also covers the database read and assembly load, so two callers cannot
            // create the same module twice.
            lock (locker)
            {
                // если кэш пуст - то и подходящего объекта в БД не найдется - вернуться
                if (dct.Count == 0)
                {
                    return default(T);
                }

                // определение даты подходящего модуля...
                DateTime dtModule;

                // точное совпадение - искомая дата действия внешнего модуля содержится среди ключей кэша
                if (dct.ContainsKey(dt))
                {
                    dtModule = dt;
                }
                else
                {
                    // найти в "кэше" даты, которые меньше искомых
                    List<DateTime> lstKeys = dct.Keys.Where(n => n < dt).ToList();
                    // No period starts on or before the requested date, so there is no module for
                    // it.
                    if (lstKeys.Count == 0)
                    {
                        // в кэше нет подходящих дат - возвратить пустой указатель
                        return default(T);
                    }

                    // взять, как более поздняя дата из ранних дат периодов действия внешних модулей
                    dtModule = lstKeys.Last();
                }


                // проверить, подгружался ли внешний модуль с определенной датой периода в ранее?
                // нет - прочитать из БД и проинициализировать внешний модуль и обновить кэш
                if (dct[dtModule] == null)
                {
                    dct[dtModule] = CreateModule<T>(dtModule, moduleName, sType, sTypeV3);
                }

                IRules = dct[dtModule];
            }

            return IRules;
        }

        private T CreateModule<T>(DateTime dt, string moduleName, string sType, string sTypeV3) where T : class
        {
            DataSet ds = managerModules.GetModuleByDate(dt, moduleName);

            // чтение бинарых данных и создание динамически загружаемой сборки
            byte[] bytes = null;
            try
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Column 3 holds the assembly bytes. A NULL there gives a null module rather
                    // than an error.
                    if (ds.Tables[0].Rows[0][3] == DBNull.Value)
                    {
                        return default(T);
                    }
                    else
                    {
                        bytes = (byte[])ds.Tables[0].Rows[0][3];
                    }
                }
                else
                {
                    // Reached when the cached date has no row for this module name, e.g. when the
                    // table changed after the last refresh.
                    throw new Exception(
                        "В таблице MODES_Modules нет запрашиваемой даты " + dt + " для столбца name - " + moduleName +
                        " .");
                }
            }
            catch
            {
                throw;
            }

            // Создать сборку
            if (bytes == null)
            {
                return default(T);
            }

            // Each call loads a new copy of the assembly from bytes; refreshing the cache loads it
            // again.
            Assembly MyAssembly = Assembly.Load(bytes);
            Type type = MyAssembly.GetType(sType);

            // The older type name is tried first. The cast throws if the found type does not
            // implement T.
            if (type != null)
            {
                object exemplar = Activator.CreateInstance(type);
                if (exemplar == null)
                    throw new Exception("Нет объекта типа " + sType);

                return (T)exemplar;
            }
            // Types under the V3 names are wrapped in Cover adapters so they are returned through
            // the same interfaces as the older types.
            type = MyAssembly.GetType(sTypeV3);
            if (type != null)
            {
                object exemplar = Activator.CreateInstance(type);
                if (exemplar == null)
                    throw new Exception("Нет объекта типа " + sType);

                if (moduleName == sAutofill)
                {
                    if(sTypeV3 == sTypeAutofillV3)
                        exemplar = new CoverAutoFill(exemplar);
                    else if(sTypeV3 == sTypeUneditableAutofillV3)
                        exemplar = new CoverUneditableAutoFill(exemplar);
                }
                else if (moduleName == sCalc)
                {
                    exemplar = new CoverCalc(exemplar);
                }
                else
                {
                    // Any module name other than autofill or calc is wrapped as a check module.
                    exemplar = new CoverCheck(exemplar);
                }

                return (T) exemplar;
            }
            return default(T);
        }

        public ICalc GetModuleICalcByDay(DateTime dt)
        {
            return GetModeluByDay(dt, dctCalcModules, sCalc, sTypeCalc, sTypeCalcV3);
        }

        public ICheck GetModuleICheckByDay(DateTime dt)
        {
            return GetModeluByDay(dt, dctCheckModules, sCheck, sTypeCheck, sTypeCheckV3);
        }

        public IAutoFill GetModuleIAutoFillByDay(DateTime dt)
        {
            return GetModeluByDay(dt, dctAutoFillModules, sAutofill, sTypeAutofill, sTypeAutofillV3);
        }

        public IUneditableAutoFill GetModuleIUneditableAutoFillByDay(DateTime dt)
        {
            // Uses the same "autofill" name as the autofill lookup; only the type names differ.
            return GetModeluByDay(dt, dctUneditableAutoFillModules, sAutofill, sTypeUneditableAutofill, sTypeUneditableAutofillV3);
        }
    }
}

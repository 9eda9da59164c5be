// Stand-in for outside code that no registry serves: the computation modules (check, calc, autofill) that the
// SO gateway hands out as assembly binaries and the product keeps in MODES_Modules. AdapterModules loads a binary
// with Assembly.Load(byte[]) and creates the types Modes.MdModules.Check / Calculator / AutoFill / UneditableAutoFill.
// Minimal work only: the check flags power outside [0, Pmax], the calculator sums the power of the units.
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.BusinessLogic;

namespace Modes.MdModules
{
    /// <summary>
    /// Модуль проверки: мощность P объекта вне [0, Pmax] - критическая ошибка точки
    /// </summary>
    public class Check : ICheck
    {
        public void CheckGenObjects(IList<IGenObject> genObjects)
        {
            foreach (IGenObject obj in genObjects.SelectMany(n => n.GetFlatList()))
            {
                obj.ClearCheckResults();
                IVarParam p = obj.GetVarParam("P");
                IConstParam pmax = obj.GetConstParam("Pmax");
                if (p == null || pmax == null || pmax.GetValue() == null)
                {
                    continue;
                }
                double max = Convert.ToDouble(pmax.GetValue());
                for (int i = 0; i < p.PointCount; i++)
                {
                    object value = p.GetValue(i);
                    if (value != null && (Convert.ToDouble(value) < 0 || Convert.ToDouble(value) > max))
                    {
                        obj.SetCheckResult(p, i, string.Format("P = {0} вне [0, {1}]", value, max), CheckResultType.Critical, 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Модуль расчёта: мощность P объекта с потомками - сумма мощностей его агрегатов (потомков без потомков)
    /// </summary>
    public class Calculator : ICalc
    {
        public void Calculate(IGenObject genObject)
        {
            IVarParam p = genObject.GetVarParam("P");
            if (p == null || genObject.Children.Count == 0)
            {
                return;
            }
            List<IVarParam> units = genObject.GetFlatList().Where(n => n.Children.Count == 0)
                .Select(n => n.GetVarParam("P")).Where(n => n != null).ToList();
            for (int i = 0; i < p.PointCount; i++)
            {
                List<object> values = units.Select(n => n.GetValue(i)).Where(n => n != null).ToList();
                p.SetValue(i, values.Count == 0 ? null : (object)values.Sum(n => Convert.ToDouble(n)));
            }
        }

        public void Calculate(IList<IGenObject> genObjects, bool needsCalcOnly)
        {
            foreach (IGenObject obj in genObjects.Where(n => !needsCalcOnly || n.NeedsCalc))
            {
                Calculate(obj);
            }
        }
    }

    /// <summary>
    /// Модуль автозаполнения (интерфейс модуля членов не требует)
    /// </summary>
    public class AutoFill : IAutoFill
    {
    }

    /// <summary>
    /// Модуль автозаполнения нередактируемых характеристик (интерфейс модуля членов не требует)
    /// </summary>
    public class UneditableAutoFill : IUneditableAutoFill
    {
    }
}

/*
 * Adapts any module object to the ICheck, ICalc, IAutoFill and IUneditableAutoFill interfaces.
 * Each Cover class hands its module to the CoverModule base, which keeps it and forwards every
 * interface call by reflection to a public instance method of the same name on that object. The
 * method is found only at call time, by name and argument types.
 */
using System.Collections.Generic;
using System.Reflection;
using Modes.BusinessLogic;

namespace Modes.MdModules
{
    /// <summary>
    /// Обёртка модуля третьего поколения (типы Renteza.Modes.DomainModel.*): вызовы интерфейса модуля
    /// передаются одноимённым методам обёрнутого объекта
    /// </summary>
    public abstract class CoverModule
    {
        private readonly object module;

        protected CoverModule(object module)
        {
            this.module = module;
        }

        protected void Invoke(string method, params object[] args)
        {
            // InvokeMember chooses the overload from the runtime types of args, which is how the
            // two Calculate calls reach different methods. A missing method shows up as an
            // exception at this call, not at compile time.
            module.GetType().InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, module, args);
        }
    }

    public class CoverCheck : CoverModule, ICheck
    {
        public CoverCheck(object module) : base(module)
        {
        }

        public void CheckGenObjects(IList<IGenObject> genObjects)
        {
            Invoke("CheckGenObjects", genObjects);
        }
    }

    public class CoverCalc : CoverModule, ICalc
    {
        public CoverCalc(object module) : base(module)
        {
        }

        public void Calculate(IGenObject genObject)
        {
            Invoke("Calculate", genObject);
        }

        public void Calculate(IList<IGenObject> genObjects, bool needsCalcOnly)
        {
            Invoke("Calculate", genObjects, needsCalcOnly);
        }
    }

    /// <summary>
    /// IAutoFill declares no members, so this wrapper forwards nothing and only exposes the module
    /// under that interface.
    /// </summary>
    public class CoverAutoFill : CoverModule, IAutoFill
    {
        public CoverAutoFill(object module) : base(module)
        {
        }
    }

    public class CoverUneditableAutoFill : CoverModule, IUneditableAutoFill
    {
        public CoverUneditableAutoFill(object module) : base(module)
        {
        }
    }
}

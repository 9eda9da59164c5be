// Заместитель TreeSource (BusinessLogic/SO/TreeSources.cs) до выпуска импорта из СО: тип, который принимает
// DataParser.ParseBack. Разбор обратного хода в макет и сам TreeSource приходят с выпуском импорта.
using System;

namespace Modes.BusinessLogic.SO
{
    class TreeSource
    {
        public IGenObject GetIGO(DateTime dtTarget, string clientId)
        {
            throw new NotSupportedException("Дерево объектов для разбора макетов СО не подключено");
        }

        public void Release(IModesTimeSlice TargetTS)
        {
        }
    }
}

/*
 * Declares options access returning OptionsDataSet: layers (all or by area), layer info saving,
 * repair type mapping, system options, and the zones used by a login.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Настройки: слои, соответствие видов ремонта заявок, системные параметры
    /// </summary>
    public interface IManagerOptions
    {
        OptionsDataSet GetLayers();
        OptionsDataSet GetLayersByArea(int idArea);
        void SetInfoLayers(OptionsDataSet layers);
        int[] GetUsedZone(string login);
        OptionsDataSet GetZVKRepairTypeMapping();
        OptionsDataSet GetSysOptions();
    }
}

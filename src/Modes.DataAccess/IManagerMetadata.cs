using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Метаданные: типы объектов, их характеристики, типы значений и перечисления
    /// </summary>
    public interface IManagerMetadata
    {
        MetadataDataSet GetMetadata();
        MetadataDataSet GetMetadataByDay(DateTime date, int idArea);
        DateTime GetMetaDataVersion(int idArea);
    }
}

using System;

namespace Modes.Model53500
{
    /// <summary>
    /// Свойства одной инкарнации переменной характеристики типа объекта (строка MODES_ObjectTypes_Params
    /// с областями и задачами) для редактирования метаданных; isAdded/isEdited/isDeleted - что с ней сделать
    /// </summary>
    [Serializable]
    public class VarParamPropertyes
    {
        public int id { get; set; }
        public int idObjectType { get; set; }
        public int idParam { get; set; }
        public int idSource { get; set; }
        public bool const_ { get; set; }
        public bool isInput { get; set; }
        public bool isRequired { get; set; }
        public int? defSource { get; set; }
        public string defVal { get; set; }
        public DateTime dt1 { get; set; }
        public DateTime? dt2 { get; set; }
        public string dt1Str { get; set; }
        public string dt2Str { get; set; }
        public int order { get; set; }
        public string description { get; set; }
        public int[] idAreas { get; set; }
        public int[] idTasks { get; set; }

        /// <summary>
        /// 1 - суточный шаг (86400 с), 0 - шаг области (3600 с для первой, 1800 с для второй)
        /// </summary>
        public int stepType { get; set; }

        public bool isAdded { get; set; }
        public bool isEdited { get; set; }
        public bool isDeleted { get; set; }
    }
}

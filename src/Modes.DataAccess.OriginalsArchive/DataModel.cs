using System;

namespace Modes.DataAccess.OriginalsArchive
{
    /// <summary>
    /// Оригинал из архива (MODES_Originals); документ и ответ - только если запрошены
    /// </summary>
    [Serializable]
    public class DataModel
    {
        public int Id { get; set; }
        public DateTime DtTarget { get; set; }
        public OriginalStorageType Type { get; set; }
        public int IdGate { get; set; }
        public DateTime Dt { get; set; }
        public string Author { get; set; }
        public int? IdSource { get; set; }
        public byte[] Data { get; set; }
        public byte[] SoResponse { get; set; }
    }
}

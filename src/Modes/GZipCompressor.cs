/*
 * Compresses and decompresses whole byte arrays in memory in GZip format.
 */
using System.IO;
using System.IO.Compression;

namespace Modes
{
    /// <summary>
    /// Сжатие документов обмена (GZip): оригиналы в архиве и документы СО хранятся сжатыми
    /// </summary>
    public static class GZipCompressor
    {
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream result = new MemoryStream())
            {
                // Disposing the GZipStream before ToArray writes out the final block and trailer;
                // reading result inside this block would give incomplete data.
                using (GZipStream zip = new GZipStream(result, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                return result.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                // The input must be a complete GZip stream; the whole decompressed content is held
                // in memory.
                zip.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}

using System.IO.Compression;
using System.IO;

namespace FeedbackPacketTypes
{
    /// <summary>
    /// Simple class containing a pair of methods that run a byte[] through gzip with compression
    /// and back.
    /// </summary>
    public class Compression
    {
        /// <summary>
        /// Compress a byte[] with gzip
        /// </summary>
        /// <param name="raw">Data to compress</param>
        /// <returns>GZip'd data byte[]</returns>
        public static byte[] Compress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen is true, so disposing the gzip stream writes its final block and
                // footer while memory stays open for ToArray.
                using (GZipStream gzip = new GZipStream(memory, CompressionMode.Compress, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }

                // This must run after the inner using closes, or the output would lack the
                // trailing gzip data.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Decompress a byte[] that was compressed with gzip
        /// </summary>
        /// <param name="gzip">Data to decompress</param>
        /// <returns>Uncompressed data byte[]</returns>
        public static byte[] Decompress(byte[] gzip)
        {
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        // Read can return fewer bytes than asked before the end, so the loop runs
                        // until it returns zero.
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }
    }
}

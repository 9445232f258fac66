/*
 * Pairs one chunk's download time with its size; the constructor sets both public, writable
 * fields.
 */
using System.Net.Http;

namespace ValvaRen
{
    internal class ChunkDownloadResult
    {
        public double Timetaken;
        public long Chunksize;

        public ChunkDownloadResult(double timetaken, long chunksize)
        {
            Timetaken = timetaken;
            Chunksize = chunksize;
        }
    }
}

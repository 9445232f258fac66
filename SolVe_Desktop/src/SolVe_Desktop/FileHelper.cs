/*
 * Deletes a file, retrying only on IOException and waiting between tries. The final failure is
 * rethrown. With the defaults it makes up to 3 attempts with two 1-second waits. A missing file
 * returns at once, and maxRetries of 0 or less makes no attempt.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolVe_Desktop
{
    public static class FileHelper
    {
        public static async Task DeleteTempFileWithRetriesAsync(FileInfo tempfile, int maxRetries = 3, int delay = 1000)
        {
            if (!File.Exists(tempfile.FullName)) return;
            for (var attempt = 0; attempt < maxRetries; attempt++)
                try
                {
                    File.Delete(tempfile.FullName);
                    break;
                }
                catch (IOException)
                {
                    if (attempt == maxRetries - 1)
                        throw;
                    // The sleep runs on a pool thread, so the caller's thread is not blocked.
                    await Task.Run(() => Thread.Sleep(delay));
                }
        }
    }
}

/*
 * Holds one HttpClient for all requests, so a token set by SetSolVeToken goes out with every later
 * download, feedback post and status check. DownloadToFileAsync writes a URL into a file, either
 * as one GET or as timed Range chunks, and returns success plus whether a retry makes sense.
 * Failed turns an HTTP status into that retry flag. SendFeedbackAsync posts an envelope as XML.
 * GetConnectionStatus() checks only local state, while its Uri overload asks the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FeedbackPacketTypes;

namespace ValvaRen
{
    /// <summary>
    /// The program's HTTP connection to the SolVe servers, through the configured proxy (or, with none configured, the system's).
    /// Once SetSolVeToken has been called, every request carries the token in the SolVeToken header.
    /// </summary>
    public class SecureConnection
    {
        private const string TokenHeader = "SolVeToken";
        private const int FirstChunkSize = 1024 * 1024;
        private const int TargetChunkSeconds = 10;
        private readonly HttpClient _client;
        /// <summary>
        /// Set by SetSolVeToken and never cleared.
        /// </summary>
        private bool _hasToken;

        /// <summary>
        /// Retryable is false only after cancellation or a 4xx status.
        /// </summary>
        public class DownloadResult
        {
            public bool Success;
            public bool Retryable;
        }

        public SecureConnection(IWebProxy proxy)
        {
            _client = new HttpClient(new HttpClientHandler { Proxy = proxy });
        }

        public void SetSolVeToken(Guid token)
        {
            // Add would put a second value on the header, so the old token is removed first.
            _client.DefaultRequestHeaders.Remove(TokenHeader);
            _client.DefaultRequestHeaders.Add(TokenHeader, token.ToString());
            _hasToken = true;
        }

        /// <summary>
        /// Not chunked: one GET, copied to target through a buffer of size bytes.
        /// Chunked: the remote file in HTTP Range requests, size being only a first guess of its length
        /// (the first 206 answer's Content-Range gives the real one); each chunk is timed and the next
        /// one sized so that it takes about TargetChunkSeconds. A 200 answer is the whole file.
        /// </summary>
        public async Task<DownloadResult> DownloadToFileAsync(string url, FileInfo target, CancellationToken ct, bool chunked, long size)
        {
            try
            {
                // FileMode.Create empties any existing file, so every attempt starts at byte zero.
                // output.Length is then the count written and the next range start.
                using (var output = new FileStream(target.FullName, FileMode.Create, FileAccess.Write))
                {
                    // A size of zero or less gives no length to bound the ranges with.
                    if (!chunked || size <= 0)
                    {
                        using (var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                        {
                            if (!response.IsSuccessStatusCode) { return Failed(response.StatusCode); }
                            using (var body = await response.Content.ReadAsStreamAsync())
                            {
                                // The buffer is size bytes but at least 4096; size 0 gives 4096.
                                await body.CopyToAsync(output, (int)Math.Max(size, 4096), ct);
                            }
                            var expected = response.Content.Headers.ContentLength;
                            // With Content-Length 5000 but 4000 bytes written, this fails but
                            // stays retryable. Without Content-Length, any completed copy counts
                            // as success.
                            return new DownloadResult { Success = expected == null || expected == output.Length, Retryable = true };
                        }
                    }

                    long length = size;
                    long chunkSize = FirstChunkSize;
                    // length can change after the first 206, so the loop condition is checked
                    // again each round.
                    while (output.Length < length)
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, url);
                        // Range ends are inclusive: at offset 0 with a 1,048,576 chunk and a
                        // length of 3,000,000, this asks for bytes 0-1048575. The last request is
                        // clamped to length-1.
                        request.Headers.Range = new RangeHeaderValue(output.Length, Math.Min(length, output.Length + chunkSize) - 1);
                        var watch = Stopwatch.StartNew();
                        using (var response = await _client.SendAsync(request, ct))
                        {
                            if (!response.IsSuccessStatusCode) { return Failed(response.StatusCode); }
                            var bytes = await response.Content.ReadAsByteArrayAsync();
                            if (response.StatusCode != HttpStatusCode.PartialContent)
                            {
                                // The server ignored the range: the body is the whole file.
                                output.SetLength(0);
                                await output.WriteAsync(bytes, 0, bytes.Length, ct);
                                return new DownloadResult { Success = true, Retryable = true };
                            }
                            // A Content-Range without a total length keeps the current guess.
                            length = response.Content.Headers.ContentRange?.Length ?? length;
                            await output.WriteAsync(bytes, 0, bytes.Length, ct);
                            // An empty chunk would request the same offset forever, so the loop
                            // stops. Success then depends on the final length check.
                            if (bytes.Length == 0) { break; }
                            var chunk = new ChunkDownloadResult(watch.Elapsed.TotalSeconds, bytes.Length);
                            // 1,048,576 bytes in 2 s gives 524,288 bytes per second, times 10, so
                            // the next chunk is 5,242,880 bytes. The 64 KiB floor and the 0.001 s
                            // minimum keep chunks nonzero and avoid dividing by zero.
                            chunkSize = Math.Max(64 * 1024, (long)(chunk.Chunksize / Math.Max(chunk.Timetaken, 0.001) * TargetChunkSeconds));
                        }
                    }
                    return new DownloadResult { Success = output.Length == length, Retryable = true };
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // The filter only matches once the token is cancelled, so a deliberate cancel is
                // not retried.
                return new DownloadResult { Success = false, Retryable = false };
            }
            catch (Exception)
            {
                // A time-out or a network failure.
                return new DownloadResult { Success = false, Retryable = true };
            }
        }

        public async Task<bool> SendFeedbackAsync(string endpoint, SolVeFeedbackEnvelope envelope)
        {
            try
            {
                var packet = new MemoryStream();
                // Serializing with the runtime type keeps the fields of a derived envelope.
                new XmlSerializer(envelope.GetType()).Serialize(packet, envelope);
                var content = new ByteArrayContent(packet.ToArray());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
                using (var response = await _client.PostAsync(endpoint, content))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // Serialization errors land here too and read as a failed send.
                return false;
            }
        }

        public bool GetConnectionStatus()
        {
            // Contacts no server; it only needs a token set and some network interface up.
            return _hasToken && NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Unlike the download and feedback calls, this lets exceptions reach the caller.
        /// ResponseHeadersRead avoids reading the body.
        /// </summary>
        public async Task<HttpStatusCode> GetConnectionStatus(Uri uri)
        {
            using (var response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                return response.StatusCode;
            }
        }

        private static DownloadResult Failed(HttpStatusCode status)
        {
            var code = (int)status;
            // 404 is not retryable, while 503 and any code under 400 that reaches here are.
            return new DownloadResult { Success = false, Retryable = code < 400 || code >= 500 };
        }
    }
}

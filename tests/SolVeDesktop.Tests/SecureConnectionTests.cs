/*
 * Runs SecureConnection against an in-process HttpListener. The listener serves byte ranges of a
 * blob at /blob, the whole blob at /whole while ignoring Range, and a body-capturing /feedback,
 * answering /busy with 503 and any other path with 404. The constructor picks a free port, starts
 * the listener and runs Serve on a background task. Dispose closes the listener, which makes
 * GetContext throw and ends the loop. Serve records the last SolVeToken header, the last feedback
 * body and the count of /whole requests, which the tests assert afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FeedbackPacketTypes;
using ValvaRen;
using Xunit;

namespace SolVeDesktop.Tests
{
    /// <summary>
    /// A SecureConnection against an HttpListener on 127.0.0.1 that answers a few requests.
    /// </summary>
    public class SecureConnectionTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _base;
        /// <summary>
        /// The blob is 1536 KiB, 1,572,864 bytes, filled with i mod 251. Because 251 does not
        /// divide power-of-two offsets evenly, a chunk written at the wrong offset shows up in the
        /// byte comparison.
        /// </summary>
        private readonly byte[] _blob = Enumerable.Range(0, 1536 * 1024).Select(i => (byte)(i % 251)).ToArray();
        /// <summary>
        /// These fields are written by the Serve task and read by the tests after each awaited
        /// call.
        /// </summary>
        private byte[] _received;
        private string _token;
        private int _wholeRequests;

        public SecureConnectionTests()
        {
            // Port 0 lets the OS pick a free port. The socket is stopped at once so HttpListener
            // can bind that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            _base = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_base);
            _listener.Start();
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                var request = context.Request;
                var response = context.Response;
                // The header is overwritten on every request, so after a test it holds the last
                // request's token, or null if that request sent none.
                _token = request.Headers["SolVeToken"];
                if (request.Url.AbsolutePath == "/blob")
                {
                    // Parses "bytes=start-end" and clamps end to the last index. For example, a
                    // request for 1048576-2097151 becomes "bytes 1048576-1572863/1572864" and
                    // writes 524,288 bytes.
                    var range = request.Headers["Range"].Substring("bytes=".Length).Split('-').Select(int.Parse).ToArray();
                    int end = Math.Min(range[1], _blob.Length - 1);
                    // The status and headers must be set before the first write to OutputStream.
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + range[0] + "-" + end + "/" + _blob.Length);
                    response.OutputStream.Write(_blob, range[0], end - range[0] + 1);
                }
                else if (request.Url.AbsolutePath == "/whole")
                {
                    // Counting requests lets a test prove the client did not ask again after
                    // receiving the whole body in one response.
                    _wholeRequests++;
                    response.OutputStream.Write(_blob, 0, _blob.Length);
                }
                else if (request.Url.AbsolutePath == "/feedback")
                {
                    var body = new MemoryStream();
                    request.InputStream.CopyTo(body);
                    _received = body.ToArray();
                }
                else
                {
                    // 503 on /busy stands for a server error the client may retry; 404 everywhere
                    // else stands for a client error it must not retry.
                    response.StatusCode = request.Url.AbsolutePath == "/busy" ? 503 : 404;
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public async Task ChunkedDownloadWritesTheWholeFileAndSendsTheToken()
        {
            var connection = new SecureConnection(null);
            var token = Guid.NewGuid();
            connection.SetSolVeToken(token);
            var target = new FileInfo(Path.GetTempFileName());

            // The program passes the native length, which differs from the served (gzip) blob's.
            var result = await connection.DownloadToFileAsync(_base + "blob", target, CancellationToken.None, true, _blob.Length / 3);

            Assert.True(result.Success);
            // Matching byte for byte proves the chunks were joined in order and none was dropped,
            // even though the length passed was a third of the served size.
            Assert.Equal(_blob, File.ReadAllBytes(target.FullName));
            Assert.Equal(token.ToString(), _token);
            // The parameterless GetConnectionStatus reflects the outcome of the connection's last
            // request.
            Assert.True(connection.GetConnectionStatus());
            target.Delete();
        }

        [Fact]
        public async Task ChunkedDownloadFromAServerThatIgnoresRangeTakesOneRequest()
        {
            var connection = new SecureConnection(null);
            var target = new FileInfo(Path.GetTempFileName());

            // The length passed is twice the real size, yet a 200 response carrying the whole blob
            // must end the download after one request.
            var result = await connection.DownloadToFileAsync(_base + "whole", target, CancellationToken.None, true, 2 * _blob.Length);

            Assert.True(result.Success);
            Assert.Equal(_blob, File.ReadAllBytes(target.FullName));
            Assert.Equal(1, _wholeRequests);
            target.Delete();
        }

        [Fact]
        public async Task ClientErrorsAreNotRetryableButServerErrorsAre()
        {
            var connection = new SecureConnection(null);
            var target = new FileInfo(Path.GetTempFileName());

            // A 404 must fail without being marked retryable; the 503 below must be marked
            // retryable.
            var result = await connection.DownloadToFileAsync(_base + "missing", target, CancellationToken.None, false, 10 * 1024);

            Assert.False(result.Success);
            Assert.False(result.Retryable);
            // The Uri overload returns the HTTP status of a fresh request, while the parameterless
            // one has turned false after the failed download.
            Assert.Equal(HttpStatusCode.NotFound, await connection.GetConnectionStatus(new Uri(_base + "missing")));
            Assert.False(connection.GetConnectionStatus());

            var busy = await connection.DownloadToFileAsync(_base + "busy", target, CancellationToken.None, true, 100);
            Assert.False(busy.Success);
            Assert.True(busy.Retryable);
            target.Delete();
        }

        [Fact]
        public async Task FeedbackArrivesAsTheSerializedEnvelope()
        {
            var connection = new SecureConnection(null);
            var envelope = new SolVeFeedbackEnvelope
            {
                MessageID = "m-1", Sender = "SolVe Desktop", MessageType = "Metrics", Message = Encoding.UTF8.GetBytes("payload")
            };

            Assert.True(await connection.SendFeedbackAsync(_base + "feedback", envelope));
            // The server kept the raw body. Deserializing it with XmlSerializer for the same type
            // shows the envelope was sent as its XML serialization, with the Message bytes intact.
            var received = (SolVeFeedbackEnvelope)new XmlSerializer(typeof(SolVeFeedbackEnvelope)).Deserialize(new MemoryStream(_received));
            Assert.Equal("m-1", received.MessageID);
            Assert.Equal("payload", Encoding.UTF8.GetString(received.Message));
            // /nowhere answers 404, and SendFeedbackAsync reports that as false rather than
            // throwing.
            Assert.False(await connection.SendFeedbackAsync(_base + "nowhere", envelope));
        }
    }
}

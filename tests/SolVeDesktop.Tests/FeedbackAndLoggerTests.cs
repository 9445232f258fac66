/*
 * Checks that Compression round trips a byte array and shrinks repetitive input. It also checks
 * that Logger writes lines to its file only when built active; an inactive logger does not even
 * create the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FeedbackPacketTypes;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class FeedbackAndLoggerTests
    {
        [Fact]
        public void CompressionRoundTripsAndShrinksRepetitiveData()
        {
            // Sixteen characters repeated 2000 times make 32,000 bytes of one repeating phrase,
            // which any working compressor must shrink.
            byte[] raw = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("feedback packet ", 2000)));
            byte[] packed = Compression.Compress(raw);
            Assert.True(packed.Length < raw.Length);
            Assert.Equal(raw, Compression.Decompress(packed));
        }

        [Fact]
        public void ActiveLoggerAppendsLinesAndInactiveLoggerWritesNothing()
        {
            string activePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            string inactivePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");

            var active = new Logger.Logger(activePath, true);
            active.Write("first");
            active.ExceptionWrite(new InvalidOperationException("broken"));
            var inactive = new Logger.Logger(inactivePath, false);
            inactive.Write("never");

            // Write puts "first" on a line of its own. Contains on the line array needs a whole
            // line equal to "broken", so ExceptionWrite must log the exception's message on its
            // own line.
            string[] lines = File.ReadAllLines(activePath);
            Assert.Equal("first", lines[0]);
            Assert.Contains("broken", lines);
            Assert.False(File.Exists(inactivePath));
            File.Delete(activePath);
        }
    }
}

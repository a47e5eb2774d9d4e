/*
 * Drives the client's file trace through two environment variables and checks which endpoints it
 * is written for.
 */
using System;
using System.IO;
using TELVONOR.PcPosLibrary;
using Xunit;

namespace TelvonorPcPos.Tests
{
    public class TraceTests
    {
        /// <summary>
        /// Runs the action with the trace variables set and returns the trace file's text, or null.
        /// </summary>
        internal static string Run(string endpoint, Action action)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            Environment.SetEnvironmentVariable("TELVONOR_POS_TRACE_FILE", path);
            Environment.SetEnvironmentVariable("TELVONOR_POS_TRACE_ENDPOINT", endpoint);
            try
            {
                action();
                // Null means the client wrote nothing for this endpoint filter.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            finally
            {
                // The variables are process-wide, so they are cleared even if the action throws;
                // File.Delete does nothing when no trace was written.
                Environment.SetEnvironmentVariable("TELVONOR_POS_TRACE_FILE", null);
                Environment.SetEnvironmentVariable("TELVONOR_POS_TRACE_ENDPOINT", null);
                File.Delete(path);
            }
        }

        [Fact]
        public void LanTrace_ForStarOrExactEndpoint_NothingOtherwise()
        {
            int port = Terminal.LanPort;
            Action send = () => PcPosClient.CreateLanClient("127.0.0.1", port).SendTransaction(new PcPosRequest { Amount = "1" });

            foreach (string endpoint in new[] { "*", "127.0.0.1:" + port })
            {
                string file = Run(endpoint, send);
                Assert.Contains($" 127.0.0.1:{port} BEGIN sync", file);
                Assert.Contains($" 127.0.0.1:{port} CONNECTED", file);
                // 21 bytes for Amount 1: AM0011 and PD0011 make a 12-char body, RQ012 brings it to
                // 17, and the four-digit length to 21.
                Assert.Contains($" 127.0.0.1:{port} SENT bytes=21 hex=30-30-31-37-52-51", file);
                Assert.Contains($" 127.0.0.1:{port} RECEIVED bytes=", file);
            }

            Assert.Null(Run("127.0.0.1:1", send));
        }
    }
}

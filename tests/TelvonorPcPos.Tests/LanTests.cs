using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELVONOR.PcPosLibrary;
using Xunit;

namespace TelvonorPcPos.Tests
{
    public class LanTests
    {
        internal static readonly PcPosRequest Purchase = new PcPosRequest { Amount = "15000", TerminalId = "12345678", InvoiceNumber = "INV1", KalaBarg = "KB9" };

        internal static void AssertApproved(PcPosResult result)
        {
            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.False(result.IsTransportError);
            Assert.Equal("00", result.ResponseCode);
            Assert.Equal("15000", result.Amount);
            Assert.Equal("12345678", result.TerminalId);
            Assert.Equal("INV1", result.InvoiceId);
            Assert.Equal("KB9", result.HashedNationalId);
            Assert.Equal("STAND-IN BANK", result.BankName);
            Assert.Matches("^[0-9]{6}$", result.TraceNo);
            Assert.EndsWith(result.TraceNo, result.Rrn);
        }

        [Fact]
        public void SendTransaction_ReturnsTheTerminalsReply()
        {
            AssertApproved(PcPosClient.CreateLanClient("127.0.0.1", Terminal.LanPort).SendTransaction(Purchase));

            PcPosResult declined = PcPosClient.CreateLanClient("127.0.0.1", Terminal.LanPort).SendTransaction(new PcPosRequest { Amount = "0" });
            Assert.Equal("13", declined.ResponseCode);
            Assert.Equal("POS transaction failed. Response code: 13", declined.ErrorMessage);
        }

        [Fact]
        public async Task SendTransactionAsync_ReturnsTheReplyOrTheCallersCancel()
        {
            AssertApproved(await PcPosClient.CreateLanClient("127.0.0.1", Terminal.LanPort).SendTransactionAsync(Purchase));

            var silent = Terminal.Listen();
            // The caller's 300 ms token fires long before the client's 10000 ms timeout. The
            // result therefore reports a cancel rather than a timeout, and it is returned rather
            // than thrown.
            using (var cancel = new CancellationTokenSource(300))
            {
                PcPosResult result = await PcPosClient.CreateLanClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, 10000)
                    .SendTransactionAsync(Purchase, cancel.Token);
                Assert.True(result.IsTransportError);
                Assert.Equal("Operation canceled.", result.ErrorMessage);
            }
            silent.Stop();
        }

        [Fact]
        public async Task TransportFailures_ComeBackAsResults()
        {
            PcPosResult refused = PcPosClient.CreateLanClient("127.0.0.1", Terminal.FreePort()).SendTransaction(Purchase);
            Assert.True(refused.IsTransportError);
            Assert.Equal("Network connection refused.", refused.ErrorMessage);
            Assert.Contains("Stage: connecting", refused.ErrorDetails);
            Assert.Equal("", refused.ResponseDescription);

            var silent = Terminal.Listen();
            int silentPort = ((IPEndPoint)silent.LocalEndpoint).Port;
            PcPosResult timedOut = PcPosClient.CreateLanClient("127.0.0.1", silentPort, 300).SendTransaction(Purchase);
            Assert.Equal("Communication timed out.", timedOut.ErrorMessage);
            // ErrorDetails gives the destination, stage, configured timeout and origin, each on
            // its own CRLF-separated line.
            Assert.StartsWith($"Destination: 127.0.0.1:{silentPort}\r\nStage: receiving response\r\nConfigured timeout: 300 ms\r\nOrigin: no complete response", timedOut.ErrorDetails);
            silent.Stop();

            var cutShort = Terminal.Listen();
            Task answer = Task.Run(async () =>
            {
                using (TcpClient peer = await cutShort.AcceptTcpClientAsync())
                {
                    // Waiting for 18 request bytes ensures the reply goes out only after the
                    // request has arrived.
                    await peer.GetStream().ReadAtLeastAsync(new byte[64], 18);
                    // The prefix announces 50 characters after itself, but only 12 follow before
                    // the peer is disposed. The client therefore sees the stream end on an
                    // incomplete frame.
                    await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("0050RS045RS00200"));
                }
            });
            PcPosResult incomplete = await PcPosClient.CreateLanClient("127.0.0.1", ((IPEndPoint)cutShort.LocalEndpoint).Port)
                .SendTransactionAsync(Purchase);
            await answer;
            cutShort.Stop();
            Assert.True(incomplete.IsTransportError);
            Assert.Equal("Transport error (Exception).", incomplete.ErrorMessage);
            Assert.Contains("Stage: receiving response", incomplete.ErrorDetails);
        }

        [Fact]
        public async Task MissingDestinationFailsValidation_NullRequestThrows()
        {
            PcPosResult noIp = PcPosClient.CreateLanClient("", 9100, 500).SendTransaction(Purchase);
            Assert.Equal("Transport error (InvalidOperationException).", noIp.ErrorMessage);
            // An empty host fails before any connection is attempted, and the destination line
            // shows the empty host.
            Assert.StartsWith("Destination: :9100\r\nStage: validation\r\nConfigured timeout: 500 ms\r\n", noIp.ErrorDetails);

            // Port 0 fails at the validation stage when passed to CreateLanClient, whereas
            // ConfigureLan rejects it up front.
            PcPosResult noPort = await PcPosClient.CreateLanClient("127.0.0.1", 0).SendTransactionAsync(Purchase);
            Assert.Contains("Stage: validation", noPort.ErrorDetails);

            PcPosResult noPortName = PcPosClient.CreateSerialClient("").SendTransaction(Purchase);
            Assert.True(noPortName.IsTransportError);
            // The stage matches the label the serial transport holds before it builds the port.
            // The details report a baud rate of 9600.
            Assert.Equal("Port: \r\nBaud rate: 9600\r\nStage: validation\r\nError type: InvalidOperationException\r\nSystem message: PortName is not set.", noPortName.ErrorDetails);

            // A null request throws from both the sync and the async path instead of becoming a
            // result.
            Assert.Throws<ArgumentNullException>(() => PcPosClient.CreateLanClient("127.0.0.1", Terminal.LanPort).SendTransaction(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => PcPosClient.CreateLanClient("127.0.0.1", Terminal.LanPort).SendTransactionAsync(null));
        }
    }
}

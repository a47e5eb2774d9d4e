using System.Threading.Tasks;
using TELVONOR.PcPosLibrary;
using Xunit;

namespace TelvonorPcPos.Tests
{
    /// <summary>
    /// IClassFixture gives both tests one SerialTerminal, so the pty pair is created once and
    /// disposed after the class.
    /// </summary>
    public class SerialTests : IClassFixture<SerialTerminal>
    {
        private readonly SerialTerminal _terminal;

        public SerialTests(SerialTerminal terminal)
        {
            _terminal = terminal;
        }

        [Fact]
        public async Task SendTransaction_BlockingAndAsync_OverAPty()
        {
            PcPosClient client = PcPosClient.CreateSerialClient(_terminal.PortPath);
            LanTests.AssertApproved(client.SendTransaction(LanTests.Purchase));
            LanTests.AssertApproved(await client.SendTransactionAsync(LanTests.Purchase));
        }

        [Fact]
        public void Trace_MatchesThePortNameInAnyCase()
        {
            // The trace endpoint is the port path upper-cased, so these lines appear only if the
            // client matches it to the port name ignoring case.
            string file = TraceTests.Run(_terminal.PortPath.ToUpperInvariant(),
                () => PcPosClient.CreateSerialClient(_terminal.PortPath).SendTransaction(LanTests.Purchase));

            Assert.Contains(" DLL CALL sync", file);
            Assert.Contains(" SERIAL BEGIN sync baud=9600", file);
            Assert.Contains(" SERIAL SENT bytes=", file);
            Assert.Contains(" SERIAL RECEIVED bytes=", file);
            Assert.Contains(" DLL RETURN success=True transportError=False responseCode=00", file);
        }
    }
}

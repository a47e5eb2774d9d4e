using System;
using Xunit;
using Com = TelvonorPcPosCom;

namespace TelvonorPcPos.Tests
{
    public class ComTests
    {
        private static string Send(Com.ITelvonorPcPosCom pos, bool useAsync, string amount = "2500")
        {
            return useAsync
                ? pos.SendTransactionAsync("", amount, "", "T1", "", "", "", "77", "", "", "", "", "")
                : pos.SendTransaction("", amount, "", "T1", "", "", "", "77", "", "", "", "", "");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendTransaction_ReturnsTheReplyAsJson(bool useAsync)
        {
            Com.ITelvonorPcPosCom pos = new Com.TelvonorPcPosCom();
            // The spaces around the host are trimmed, as the Connection value at the end shows.
            pos.ConfigureLan(" 127.0.0.1 ", Terminal.LanPort, 5000);

            string json = Send(pos, useAsync);

            Assert.StartsWith("{\"IsSuccess\":true,\"IsTransportError\":false,\"ResponseCode\":\"00\",\"ResponseDescription\":\"Transaction successful.\",", json);
            Assert.Contains(",\"Amount\":\"2500\",", json);
            Assert.Contains(",\"TerminalId\":\"T1\",\"BankName\":\"STAND-IN BANK\",", json);
            Assert.Contains("\\r\\nIN=77", json);
            // Body length 29 = AM0042500 (9) + TL002T1 (7) + IN00277 (7) + PD0011 (6), and "RQ029"
            // plus the body gives 34. The PD field is present although no argument sets it.
            Assert.EndsWith($",\"RawRequest\":\"0034RQ029AM0042500TL002T1IN00277PD0011\",\"Connection\":\"LAN 127.0.0.1:{Terminal.LanPort}\"}}", json);
            Assert.Equal("0034RQ029AM0042500TL002T1IN00277PD0011", pos.GetLastRawRequest());
            Assert.Equal("25\u0002", System.Text.Json.JsonDocument.Parse(Send(pos, useAsync, "25\u0002")).RootElement.GetProperty("Amount").GetString());
        }

        [Fact]
        public void Configure_RejectsMissingValuesAndFallsBack()
        {
            Com.ITelvonorPcPosCom pos = new Com.TelvonorPcPosCom();
            Assert.Equal("Call ConfigureLan or ConfigureSerial first.", Assert.Throws<InvalidOperationException>(() => Send(pos, false)).Message);
            Assert.Equal("IP address is required", Assert.Throws<ArgumentException>(() => pos.ConfigureLan(" ", 9100, 0)).Message);
            Assert.Equal("Port must be positive", Assert.Throws<ArgumentException>(() => pos.ConfigureLan("127.0.0.1", 0, 0)).Message);
            Assert.Equal("COM port is required", Assert.Throws<ArgumentException>(() => pos.ConfigureSerial("", 0)).Message);
            Assert.Equal("", pos.ConnectionDescription);

            pos.ConfigureSerial("COM3", 0);
            // A baud rate of 0 falls back to 115200.
            Assert.Equal("COM COM3 @ 115200", pos.ConnectionDescription);

            int port = Terminal.FreePort();
            pos.ConfigureLan("127.0.0.1", port, 0);
            string json = Send(pos, false);
            // The refusal comes back as JSON with code 81 instead of as an exception. The details
            // show a timeout of 0 as 30000 ms.
            Assert.StartsWith("{\"IsSuccess\":false,\"IsTransportError\":true,\"ResponseCode\":\"81\",\"ResponseDescription\":\"\",\"ErrorMessage\":\"Network connection refused.\",", json);
            Assert.Contains($"\"ErrorDetails\":\"Destination: 127.0.0.1:{port}\\r\\nStage: connecting\\r\\nConfigured timeout: 30000 ms\\r\\n", json);
        }
    }
}

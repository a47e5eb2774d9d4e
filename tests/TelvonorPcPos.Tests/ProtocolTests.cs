/*
 * Checks the client's framing: a four-digit total length, then RQ or RS with a three-digit body
 * length, then fields as tag, three-digit value length and value. Reply builds replies in this
 * framing, so UnpackResponse's field mapping, trimming and error text are tested on bytes alone,
 * and PackRequestClient is checked against exact strings.
 */
using System.Text;
using TELVONOR.PcPosLibrary;
using TELVONOR.PcPosLibrary.Protocol;
using Xunit;

namespace TelvonorPcPos.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Takes tags and values in pairs; for ("RS","51","AM","9") the body RS00251AM0019 has 13
        /// chars, the inner string RS013 plus body has 18, and the result is
        /// 0018RS013RS00251AM0019.
        /// </summary>
        private static byte[] Reply(params string[] tagsAndValues)
        {
            var body = new StringBuilder();
            for (int i = 0; i < tagsAndValues.Length; i += 2)
            {
                body.Append(tagsAndValues[i]).Append(tagsAndValues[i + 1].Length.ToString("D3")).Append(tagsAndValues[i + 1]);
            }
            string inner = "RS" + body.Length.ToString("D3") + body;
            return Encoding.ASCII.GetBytes(inner.Length.ToString("D4") + inner);
        }

        [Fact]
        public void PackRequestClient_FramesNonEmptyFieldsAndAddsPd()
        {
            var client = PcPosClient.CreateLanClient("127.0.0.1", 1);
            byte[] packet = client.PackRequestClient(new PcPosRequest { Amount = "1000", TerminalId = "", InvoiceNumber = "12" });

            // The empty TerminalId is left out and PD with value 1 is added last: AM0041000 (9) +
            // IN00212 (7) + PD0011 (6) is 22, and RQ022 brings it to 27.
            Assert.Equal("0027RQ022AM0041000IN00212PD0011", Encoding.ASCII.GetString(packet));
            Assert.Equal("0027RQ022AM0041000IN00212PD0011", client.GetLastRawRequest());
            // Tag is sent under ST: ST002X1 (7) + PD0011 (6) is 13, for a total of 18.
            Assert.Equal("0018RQ013ST002X1PD0011", Encoding.ASCII.GetString(client.PackRequestClient(new PcPosRequest { Tag = "X1" })));
        }

        [Fact]
        public void UnpackResponse_FullReplyFillsEveryField()
        {
            PcPosResult result = new DefaultPosProtocol().UnpackResponse(Reply(
                "RS", "00", "TR", "000123", "PN", "603799******1234", "TL", "12345678", "MI", "M42", "AM", "15000",
                "RN", "261223000123", "DT", "20261223101500", "SR", "SI00000123", "BN", "BANK  ", "ED", "extra",
                "DS", "500", "ST", "special", "IN", "INV7", "AT", "added", "KB", "HASH9"));

            Assert.True(result.IsSuccess);
            Assert.Equal("Transaction successful.", result.ResponseDescription);
            Assert.Equal(new[] { "00", "000123", "603799******1234", "12345678", "M42", "15000", "261223000123", "20261223101500",
                "SI00000123", "BANK", "extra", "500", "special", "INV7", "added", "HASH9" },
                new[] { result.ResponseCode, result.TraceNo, result.Pan, result.TerminalId, result.MerchantId, result.Amount, result.Rrn,
                    result.DateTime, result.Serial, result.BankName, result.ExtraData, result.Discount, result.SpecialTag,
                    result.InvoiceId, result.AdditionalTag, result.HashedNationalId });
            // ParsedResponse keeps each field as TAG=value in reply order and untrimmed, while
            // BankName has its trailing spaces removed.
            Assert.StartsWith("RS=00\r\nTR=000123\r\nPN=603799******1234\r\n", result.ParsedResponse);
            Assert.Contains("\r\nBN=BANK  \r\n", result.ParsedResponse);
        }

        [Fact]
        public void UnpackResponse_DeclineEmptyAndBuiltInReplies()
        {
            var protocol = new DefaultPosProtocol();

            PcPosResult declined = protocol.UnpackResponse(Reply("RS", "51", "AM", "9"));
            Assert.False(declined.IsSuccess);
            Assert.Equal("51", declined.ResponseCode);
            Assert.Equal("9", declined.Amount);
            // A field absent from the reply comes back as an empty string, not null.
            Assert.Equal("", declined.TraceNo);
            Assert.Equal("POS transaction failed. Response code: 51", declined.ErrorMessage);

            Assert.Equal("Empty response from POS.", protocol.UnpackResponse(new byte[0]).ErrorMessage);

            // ParsedResponse joins lines with CRLF and adds none after the last.
            PcPosResult builtIn = protocol.UnpackResponse(Encoding.ASCII.GetBytes("0018RS013RS00281PD0011"));
            Assert.Equal("81", builtIn.ResponseCode);
            Assert.Equal("RS=81\r\nPD=1", builtIn.ParsedResponse);
        }
    }
}

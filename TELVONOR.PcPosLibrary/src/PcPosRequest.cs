/*
 * Holds one card payment request as plain text fields, which the protocol's PackRequest turns into
 * terminal bytes. No value is checked, padded or converted here, so each field must already be in
 * the form that protocol expects.
 */
namespace TELVONOR.PcPosLibrary
{
    public class PcPosRequest
    {
        public string ProcessCode { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string TerminalId { get; set; }
        public string RRN { get; set; }
        public string TransactionStep { get; set; }
        public string Tag { get; set; }
        public string InvoiceNumber { get; set; }
        public string SignCode { get; set; }
        public string Cancel { get; set; }
        public string KalaBarg { get; set; }
        public string FaraTrace { get; set; }
        public string FaraCreditAmount { get; set; }
    }
}

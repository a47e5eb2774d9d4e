/*
 * Holds the outcome of one terminal exchange. The protocol's UnpackResponse fills the reply
 * fields. When the connection itself fails, PcPosClient adds ErrorMessage, ErrorDetails and
 * IsTransportError to an object of this same type, so callers read one shape for both successes
 * and failures.
 */

namespace TELVONOR.PcPosLibrary
{
    public class PcPosResult
    {
        public bool IsSuccess { get; set; }
        public string RawResponse { get; set; }
        public string ParsedResponse { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string TraceNo { get; set; }
        public string Pan { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string Amount { get; set; }
        public string Rrn { get; set; }
        public string DateTime { get; set; }
        public string Serial { get; set; }
        public string BankName { get; set; }
        public string ExtraData { get; set; }
        public string Discount { get; set; }
        public string SpecialTag { get; set; }
        public string InvoiceId { get; set; }
        public string AdditionalTag { get; set; }
        public string HashedNationalId { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorDetails { get; set; }
        /// <summary>
        /// True only for results built after the transport threw. In that case ResponseDescription
        /// is emptied, and any reply fields that are set come from unpacking a fixed built-in
        /// response rather than anything the terminal sent.
        /// </summary>
        public bool IsTransportError { get; set; }
    }
}

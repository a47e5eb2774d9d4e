/*
 * Reads one terminal reply frame, framed like the request PcPosMessageBuilder builds but with
 * "RS" in place of "RQ": a 4-digit length, "RS", a 3-digit body length, then TAG + 3-digit length
 * + value for each field. Every getter returns its tag's value, or an empty string when the tag
 * is absent; its bool asks for the value with the padding spaces of a fixed-width field trimmed.
 */
using System.Collections.Generic;
using System.Text;

namespace TELVONOR.PcPosLibrary.Protocol
{
    public class Response
    {
        private IList<KeyValuePair<string, string>> _fields;

        public string RawResponse { get; set; }

        /// <summary>
        /// One TAG=value line per field, in the order the reply holds them.
        /// </summary>
        public string GetParsedResp()
        {
            var sb = new StringBuilder();
            foreach (var field in GetFields())
            {
                if (sb.Length > 0)
                {
                    sb.Append("\r\n");
                }
                sb.Append(field.Key).Append('=').Append(field.Value);
            }
            return sb.ToString();
        }

        public string GetTrxnResp(bool trim) => GetTag("RS", trim);
        public string GetTraceNo(bool trim) => GetTag("TR", trim);
        public string GetPANID(bool trim) => GetTag("PN", trim);
        public string GetTerminalID(bool trim) => GetTag("TL", trim);
        public string GetMerchantID(bool trim) => GetTag("MI", trim);
        public string GetAmount(bool trim) => GetTag("AM", trim);
        public string GetTrxnRRN(bool trim) => GetTag("RN", trim);
        public string GetTrxnDateTime(bool trim) => GetTag("DT", trim);
        public string GetTrxnSerial(bool trim) => GetTag("SR", trim);
        public string GetBankName(bool trim) => GetTag("BN", trim);
        public string GetExtraData(bool trim) => GetTag("ED", trim);
        public string GetDiscount(bool trim) => GetTag("DS", trim);
        public string GetTrxnSpecialTag(bool trim) => GetTag("ST", trim);
        public string GetTrxnInvoiceId(bool trim) => GetTag("IN", trim);
        public string GetTrxnAdditionalTag(bool trim) => GetTag("AT", trim);
        public string GetKalaBargID(bool trim) => GetTag("KB", trim);

        private string GetTag(string tag, bool trim)
        {
            foreach (var field in GetFields())
            {
                if (field.Key == tag)
                {
                    return trim ? field.Value.Trim(' ') : field.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Parsed once, on first use. Reading stops at the end of the body or at the first field
        /// whose length is not a number or runs past the text received, so a damaged reply keeps
        /// the fields before the damage.
        /// </summary>
        private IList<KeyValuePair<string, string>> GetFields()
        {
            if (_fields != null)
            {
                return _fields;
            }
            _fields = new List<KeyValuePair<string, string>>();
            string raw = RawResponse ?? string.Empty;
            if (raw.Length < 9 || raw.Substring(4, 2) != "RS" || !int.TryParse(raw.Substring(6, 3), out int bodyLength))
            {
                return _fields;
            }
            int end = System.Math.Min(raw.Length, 9 + bodyLength);
            for (int i = 9; i + 5 <= end;)
            {
                if (!int.TryParse(raw.Substring(i + 2, 3), out int length) || length < 0 || i + 5 + length > end)
                {
                    break;
                }
                _fields.Add(new KeyValuePair<string, string>(raw.Substring(i, 2), raw.Substring(i + 5, length)));
                i += 5 + length;
            }
            return _fields;
        }
    }
}

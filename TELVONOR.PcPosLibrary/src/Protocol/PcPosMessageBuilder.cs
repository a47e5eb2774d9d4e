/*
 * Produces request frames under the same four-digit prefix convention the transport relies on when
 * reading replies: the outer length counts every character after itself.
 */
using System.Collections.Generic;
using System.Text;

namespace TELVONOR.PcPosLibrary.Protocol
{
    /// <summary>
    /// Builds packed request messages: tag + 3-digit length + value, wrapped in "RQ" and a 4-digit total length.
    /// </summary>
    internal static class PcPosMessageBuilder
    {
        public static string BuildBody(IDictionary<string, string> tags)
        {
            var sb = new StringBuilder();
            foreach (var kvp in tags)
            {
                string tag = kvp.Key ?? string.Empty;
                string value = kvp.Value ?? string.Empty;
                // D3 pads to three digits, so length 4 becomes "004", while a value of 1000 or
                // more characters gives four digits. Null keys and values are written as empty
                // strings, so a null value yields "000" with no value text.
                string lenStr = value.Length.ToString("D3");
                sb.Append(tag);
                sb.Append(lenStr);
                sb.Append(value);
            }

            return sb.ToString();
        }

        public static byte[] BuildFinalMessage(IDictionary<string, string> tags)
        {
            string body = BuildBody(tags);
            string bodyLen = body.Length.ToString("D3");
            string inner = "RQ" + bodyLen + body;
            // Worked example: {AM: "1000"} gives body "AM0041000" (9 characters), then inner
            // "RQ009AM0041000" (14), then final "0014RQ009AM0041000".
            string total = inner.Length.ToString("D4") + inner;
            return Encoding.ASCII.GetBytes(total);
        }
    }
}

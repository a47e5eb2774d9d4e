/*
 * Maps a terminal response code to readable text; only "00" has its own entry, and every other
 * code gets a generic sentence naming the code.
 */
namespace TELVONOR.PcPosLibrary.Protocol
{
    internal static class ResponseCodeDescriptions
    {
        private static readonly System.Collections.Generic.IDictionary<string, string> Descriptions =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "00", "Transaction successful." },
            };

        public static string GetDescription(string responseCode)
        {
            // Null or empty codes map to an empty string, not to the generic sentence.
            if (string.IsNullOrEmpty(responseCode)) return string.Empty;
            return Descriptions.TryGetValue(responseCode, out var description)
                ? description
                : "Description unavailable for response code " + responseCode + ".";
        }
    }
}

/*
 * Turns a PcPosRequest into a request frame, and a terminal reply back into a PcPosResult.
 * PackRequest maps each non-empty request field to a two-letter tag and hands the tag set to
 * PcPosMessageBuilder for framing. UnpackResponse decodes the reply bytes as ASCII and wraps them
 * in a Response. It then copies the extracted fields into the result and decides success from the
 * response code alone.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TELVONOR.PcPosLibrary.Protocol
{
    public class DefaultPosProtocol : IPosProtocol
    {
        public byte[] PackRequest(PcPosRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var tags = BuildTags(request);
            return PcPosMessageBuilder.BuildFinalMessage(tags);
        }

        public PcPosResult UnpackResponse(byte[] responseBytes)
        {
            // Null or zero-length input returns an error result here rather than throwing.
            if (responseBytes == null || responseBytes.Length == 0)
                return CreateErrorResult("Empty response from POS.");

            string raw = Encoding.ASCII.GetString(responseBytes);
            var result = MapResponseToResult(new Response { RawResponse = raw });
            result.RawResponse = raw;
            // Success requires the code to be exactly "00" under ordinal comparison; null, " 00"
            // or any other code counts as failure.
            result.IsSuccess = string.Equals(result.ResponseCode, "00", StringComparison.Ordinal);

            // An error message already on the result is kept. Otherwise one is built: code "51"
            // gives "POS transaction failed. Response code: 51", and a null code leaves nothing
            // after the colon and space.
            if (!result.IsSuccess && string.IsNullOrEmpty(result.ErrorMessage))
                result.ErrorMessage = "POS transaction failed. Response code: " + (result.ResponseCode ?? string.Empty);

            return result;
        }

        /// <summary>
        /// Null or empty request fields are left out of the frame rather than sent with a zero
        /// length. Assigning through the indexer means each tag appears at most once.
        /// </summary>
        private static IDictionary<string, string> BuildTags(PcPosRequest request)
        {
            var tags = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(request.ProcessCode)) tags["PR"] = request.ProcessCode;
            if (!string.IsNullOrEmpty(request.Amount)) tags["AM"] = request.Amount;
            if (!string.IsNullOrEmpty(request.Currency)) tags["CU"] = request.Currency;
            if (!string.IsNullOrEmpty(request.TerminalId)) tags["TL"] = request.TerminalId;
            if (!string.IsNullOrEmpty(request.RRN)) tags["RN"] = request.RRN;
            if (!string.IsNullOrEmpty(request.TransactionStep)) tags["TS"] = request.TransactionStep;
            if (!string.IsNullOrEmpty(request.Tag)) tags["ST"] = request.Tag;
            if (!string.IsNullOrEmpty(request.InvoiceNumber)) tags["IN"] = request.InvoiceNumber;
            if (!string.IsNullOrEmpty(request.SignCode)) tags["SD"] = request.SignCode;
            if (!string.IsNullOrEmpty(request.KalaBarg)) tags["KB"] = request.KalaBarg;
            if (!string.IsNullOrEmpty(request.Cancel)) tags["TC"] = request.Cancel;
            if (!string.IsNullOrEmpty(request.FaraTrace)) tags["FA"] = request.FaraTrace;
            if (!string.IsNullOrEmpty(request.FaraCreditAmount)) tags["AF"] = request.FaraCreditAmount;

            // PD is added to every request with value "1", whatever the request's fields hold.
            tags["PD"] = "1";
            return tags;
        }

        private static PcPosResult MapResponseToResult(Response resp)
        {
            var result = new PcPosResult
            {
                ParsedResponse = resp.GetParsedResp(),
                ResponseCode = resp.GetTrxnResp(false),
            };
            // Uses the code read just above, so ResponseCode must be set before this lookup.
            result.ResponseDescription = ResponseCodeDescriptions.GetDescription(result.ResponseCode);
            result.TraceNo = resp.GetTraceNo(false);
            result.Pan = resp.GetPANID(false);
            result.TerminalId = resp.GetTerminalID(false);
            result.MerchantId = resp.GetMerchantID(false);
            result.Amount = resp.GetAmount(false);
            result.Rrn = resp.GetTrxnRRN(false);
            result.DateTime = resp.GetTrxnDateTime(false);
            result.Serial = resp.GetTrxnSerial(false);
            result.BankName = resp.GetBankName(true);
            result.ExtraData = resp.GetExtraData(false);
            result.Discount = resp.GetDiscount(false);
            result.SpecialTag = resp.GetTrxnSpecialTag(false);
            result.InvoiceId = resp.GetTrxnInvoiceId(false);
            result.AdditionalTag = resp.GetTrxnAdditionalTag(false);
            result.HashedNationalId = resp.GetKalaBargID(false);

            return result;
        }

        /// <summary>
        /// A null message falls back to "Unknown error."; every other result field keeps its
        /// default.
        /// </summary>
        private static PcPosResult CreateErrorResult(string message)
        {
            return new PcPosResult
            {
                IsSuccess = false,
                ErrorMessage = message ?? "Unknown error.",
            };
        }
    }
}

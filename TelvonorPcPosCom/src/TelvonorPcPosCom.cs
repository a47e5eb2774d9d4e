/*
 * Exposes a card terminal client to COM callers. ConfigureLan or ConfigureSerial must run first to
 * create the client and record a connection label. Transactions are then built from string fields,
 * sent, and the result is turned into a flat JSON string. The result object is read by reflection
 * with case-insensitive property lookup, so a missing property becomes an empty string or false
 * instead of an error. The JSON also carries the last raw request and the connection label, and
 * the async entry point runs the same synchronous path on a pool thread and blocks on it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace TelvonorPcPosCom
{
    /// <summary>
    /// COM wrapper for TELVONOR.PcPosLibrary.
    /// Register with regasm:
    /// "%WINDIR%\Microsoft.NET\Framework\v4.0.30319\RegAsm.exe" TelvonorPcPosCom.dll /codebase /tlb:TelvonorPcPosCom.tlb
    /// </summary>
    [ComVisible(true)]
    [Guid("C8F5B3D2-6E4A-5B7C-8D9E-2F3A4B5C6D7E")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("TelvonorPcPosCom.TelvonorPcPosCom")]
    public class TelvonorPcPosCom : ITelvonorPcPosCom
    {
        /// <summary>
        /// Null until one of the Configure methods runs; each later Configure call replaces the
        /// client, and EnsureClient stops use before then.
        /// </summary>
        private TELVONOR.PcPosLibrary.PcPosClient _client;
        private string _connectionDescription = "";

        public string ConnectionDescription => _connectionDescription;

        public void ConfigureLan(string ipAddress, int port, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(ipAddress)) throw new ArgumentException("IP address is required");
            if (port <= 0) throw new ArgumentException("Port must be positive");
            // A zero or negative timeout falls back to 30000 ms instead of failing, while a
            // non-positive port is rejected.
            if (timeoutMs <= 0) timeoutMs = 30000;

            _client = TELVONOR.PcPosLibrary.PcPosClient.CreateLanClient(ipAddress.Trim(), port, timeoutMs);
            _connectionDescription = $"LAN {ipAddress.Trim()}:{port}";
        }

        public void ConfigureSerial(string comPort, int baudRate)
        {
            if (string.IsNullOrWhiteSpace(comPort)) throw new ArgumentException("COM port is required");
            // A non-positive baud rate falls back to 115200, so ConfigureSerial("COM3", 0) is
            // described as "COM COM3 @ 115200".
            if (baudRate <= 0) baudRate = 115200;

            _client = TELVONOR.PcPosLibrary.PcPosClient.CreateSerialClient(comPort.Trim(), baudRate);
            _connectionDescription = $"COM {comPort.Trim()} @ {baudRate}";
        }

        public string SendTransaction(
            string processCode,
            string amount,
            string currency,
            string terminalId,
            string rrn,
            string transactionStep,
            string tag,
            string invoiceNumber,
            string signCode,
            string cancel,
            string kalaBarg,
            string faraTrace,
            string faraCreditAmount)
        {
            // Throws InvalidOperationException before any request is built when no client has been
            // configured.
            EnsureClient();

            var req = new TELVONOR.PcPosLibrary.PcPosRequest
            {
                ProcessCode = processCode,
                Amount = amount,
                Currency = currency,
                TerminalId = terminalId,
                RRN = rrn,
                TransactionStep = transactionStep,
                Tag = tag,
                InvoiceNumber = invoiceNumber,
                SignCode = signCode,
                Cancel = cancel,
                KalaBarg = kalaBarg,
                FaraTrace = faraTrace,
                FaraCreditAmount = faraCreditAmount
            };

            try
            {
                // Runs before the send, ahead of ResultToJson reading the last raw request through
                // GetLastRawRequest.
                _client.PackRequestClient(req);
            }
            catch
            {
                // swallow – RawRequest is for logging only; transaction still sends.
            }

            // The result is kept as object and read by property name in ResultToJson. Exceptions
            // from the send are not caught here and reach the COM caller.
            object r = _client.SendTransaction(req);
            return ResultToJson(r);
        }

        public string SendTransactionAsync(
            string processCode,
            string amount,
            string currency,
            string terminalId,
            string rrn,
            string transactionStep,
            string tag,
            string invoiceNumber,
            string signCode,
            string cancel,
            string kalaBarg,
            string faraTrace,
            string faraCreditAmount)
        {
            // Runs the synchronous send on a thread pool thread.
            var task = Task.Run(() => SendTransaction(
                processCode, amount, currency, terminalId, rrn, transactionStep, tag, invoiceNumber, signCode,
                cancel, kalaBarg, faraTrace, faraCreditAmount));

            // Blocking on Result makes the caller wait as long as the direct call would. Any
            // failure arrives wrapped in an AggregateException.
            return task.Result;
        }

        public string GetLastRawRequest()
        {
            EnsureClient();
            try
            {
                // A null raw request becomes an empty string. If the method call throws, the catch
                // reads the property instead.
                return _client.GetLastRawRequest() ?? "";
            }
            catch
            {
                // Fall back to the public property
                return _client.LastRawRequest ?? "";
            }
        }

        private void EnsureClient()
        {
            if (_client == null) throw new InvalidOperationException("Call ConfigureLan or ConfigureSerial first.");
        }

        /// <summary>
        /// Writes the fields in a fixed order, with booleans as bare literals and everything else
        /// as quoted strings. A null result gives false and empty strings for the result fields,
        /// but RawRequest and Connection are still filled.
        /// </summary>
        private string ResultToJson(object r)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            Add(sb, "IsSuccess", GetBool(r, "IsSuccess"));
            sb.Append(",");
            Add(sb, "IsTransportError", GetBool(r, "IsTransportError"));
            sb.Append(",");
            Add(sb, "ResponseCode", GetStr(r, "ResponseCode"));
            sb.Append(",");
            Add(sb, "ResponseDescription", GetStr(r, "ResponseDescription"));
            sb.Append(",");
            Add(sb, "ErrorMessage", GetStr(r, "ErrorMessage"));
            sb.Append(",");
            Add(sb, "ErrorDetails", GetStr(r, "ErrorDetails"));
            sb.Append(",");
            Add(sb, "TraceNo", GetStr(r, "TraceNo"));
            sb.Append(",");
            Add(sb, "Pan", GetStr(r, "Pan"));
            sb.Append(",");
            // The second name is tried only when the first gives an empty string.
            Add(sb, "RRN", GetStrAny(r, "RRN", "Rrn"));
            sb.Append(",");
            Add(sb, "Amount", GetStr(r, "Amount"));
            sb.Append(",");
            Add(sb, "DateTime", GetStr(r, "DateTime"));
            sb.Append(",");
            Add(sb, "TerminalId", GetStr(r, "TerminalId"));
            sb.Append(",");
            Add(sb, "BankName", GetStr(r, "BankName"));
            sb.Append(",");
            Add(sb, "Serial", GetStr(r, "Serial"));
            sb.Append(",");
            Add(sb, "HashedNationalId", GetStr(r, "HashedNationalId"));
            sb.Append(",");
            Add(sb, "RawResponse", GetStr(r, "RawResponse"));
            sb.Append(",");
            Add(sb, "ParsedResponse", GetStr(r, "ParsedResponse"));
            sb.Append(",");
            // Uses the safe variant so a failing read yields "" instead of aborting the whole
            // response.
            Add(sb, "RawRequest", GetLastRawRequestSafe());
            sb.Append(",");
            Add(sb, "Connection", _connectionDescription);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Swallows every exception, including the one from EnsureClient.
        /// </summary>
        private string GetLastRawRequestSafe()
        {
            try
            {
                return GetLastRawRequest();
            }
            catch
            {
                return "";
            }
        }

        private static object GetProp(object o, string n)
        {
            if (o == null) return null;
            // IgnoreCase lets "pan" match a property named "Pan". If two public properties differ
            // only in case, GetProperty throws AmbiguousMatchException.
            var p = o.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
            return p == null ? null : p.GetValue(o, null);
        }

        private static string GetStr(object o, string n)
        {
            var v = GetProp(o, n);
            // Non-string values are formatted by their own ToString, so numbers or dates follow
            // the current thread culture.
            return v == null ? "" : v.ToString();
        }

        private static string GetStrAny(object o, string a, string b)
        {
            var s = GetStr(o, a);
            // For example, if "RRN" reads as "" and "Rrn" reads as "123456", the result is
            // "123456".
            return s.Length > 0 ? s : GetStr(o, b);
        }

        private static bool GetBool(object o, string n)
        {
            var v = GetProp(o, n);
            // Only a real boxed true gives true. A string "true", a null value or a missing
            // property gives false.
            return v is bool b && b;
        }

        /// <summary>
        /// The string overload quotes and escapes the value, while the bool overload below writes a
        /// bare true or false.
        /// </summary>
        private static void Add(StringBuilder sb, string k, string v) { sb.Append('"').Append(k).Append("\":\"").Append(Escape(v)).Append('"'); }
        private static void Add(StringBuilder sb, string k, bool v) { sb.Append('"').Append(k).Append("\":").Append(v ? "true" : "false"); }

        private static string Escape(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so that the backslashes added by the later
            // replacements are not doubled again. Other control characters become \u00XX.
            s = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            return System.Text.RegularExpressions.Regex.Replace(s, @"[\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
        }
    }

    /// <summary>
    /// A dual interface, so COM clients can bind early through the type library or late through
    /// IDispatch. The DispIds fix the numbers that late-bound callers use.
    /// </summary>
    [ComVisible(true)]
    [Guid("B7E4A2C1-5D3F-4A6B-9C8D-1E2F3A4B5C6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITelvonorPcPosCom
    {
        [DispId(1)] void ConfigureLan(string ipAddress, int port, int timeoutMs);
        [DispId(2)] void ConfigureSerial(string comPort, int baudRate);
        [DispId(3)] string SendTransaction(
            string processCode, string amount, string currency, string terminalId, string rrn,
            string transactionStep, string tag, string invoiceNumber, string signCode, string cancel,
            string kalaBarg, string faraTrace, string faraCreditAmount);
        [DispId(4)] string SendTransactionAsync(
            string processCode, string amount, string currency, string terminalId, string rrn,
            string transactionStep, string tag, string invoiceNumber, string signCode, string cancel,
            string kalaBarg, string faraTrace, string faraCreditAmount);
        [DispId(5)] string GetLastRawRequest();
        /// <summary>
        /// Read-only, and empty until a Configure method succeeds.
        /// </summary>
        [DispId(6)] string ConnectionDescription { get; }
    }
}

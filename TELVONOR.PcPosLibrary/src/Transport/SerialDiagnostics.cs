/*
 * Writes optional serial diagnostics to the same trace file the LAN transport uses. The same
 * environment variables select it, but the endpoint is matched against the serial port name
 * without regard to case. Every write rechecks the variables and swallows any error, so tracing
 * cannot interrupt a transaction.
 */
using System;

namespace TELVONOR.PcPosLibrary.Transport
{
    internal static class SerialDiagnostics
    {
        public static bool IsEnabled(SerialPosTransport serial)
        {
            string tracePath = System.Environment.GetEnvironmentVariable("TELVONOR_POS_TRACE_FILE");
            string traceEndpoint = System.Environment.GetEnvironmentVariable("TELVONOR_POS_TRACE_ENDPOINT");
            // '*' traces every port; otherwise a setting of 'com3' matches a port named COM3.
            return !string.IsNullOrEmpty(tracePath) && (traceEndpoint == "*"
                || string.Equals(traceEndpoint, serial.PortName, StringComparison.OrdinalIgnoreCase));
        }

        public static void Write(SerialPosTransport serial, string message, byte[] bytes = null, int count = 0)
        {
            try
            {
                string tracePath = System.Environment.GetEnvironmentVariable("TELVONOR_POS_TRACE_FILE");
                string portName = serial.PortName ?? string.Empty;
                // Both the PortName read and this check sit inside the try, so a null transport or
                // a failing file write ends the call quietly.
                if (!IsEnabled(serial))
                {
                    return;
                }
                string data = bytes == null
                    ? string.Empty
                    : " bytes=" + count + " hex=" + BitConverter.ToString(bytes, 0, count);
                System.IO.File.AppendAllText(tracePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")
                    + " " + portName + " " + message + data + Environment.NewLine);
            }
            catch (Exception)
            {
                // This diagnostic path is intentionally best-effort.
            }
        }
    }
}

/*
 * Exchanges one request frame with a payment terminal over a serial port, either blocking or
 * asynchronously. Each public method logs the port settings and then runs a core routine. That
 * routine opens a fresh port, writes the whole request, and reads into a text buffer until the
 * four-digit ASCII length prefix plus that many characters has arrived. The core reports its
 * progress through a callback that updates a local stage label, so any exception leaving it
 * carries that label in its Data under "SerialStage" before being rethrown. No port stays open
 * between calls: each one is created and disposed inside a single exchange.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace TELVONOR.PcPosLibrary.Transport
{
    /// <summary>
    /// Serial transport:
    ///   - Defaults: BaudRate 115200, Parity None, DataBits 8, StopBits One, ReadTimeout 12000ms,
    ///     WriteTimeout 12000ms.
    ///   - Open, write the full frame, then read until (4-byte ASCII length + payload) is complete.
    /// </summary>
    public class SerialPosTransport : IPosTransport
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; } = 115200;
        public Parity Parity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;

        /// <summary>
        /// Each SerialPort read or write waits up to these many milliseconds. The async path also
        /// uses ReadTimeout as one deadline for the whole write-and-read exchange.
        /// </summary>
        public int ReadTimeout { get; set; } = 12000;
        public int WriteTimeout { get; set; } = 12000;

        public byte[] SendAndReceive(byte[] requestBytes)
        {
            var stage = "validation";
            SerialDiagnostics.Write(this, $"SERIAL BEGIN sync {DescribeSettings()}");

            try
            {
                // The lambda assigns the captured local, so the catch below sees the last stage
                // reached, for example "receiving response" if the terminal never answers.
                return SendAndReceiveCore(requestBytes, value => stage = value);
            }
            catch (Exception ex)
            {
                ex.Data["SerialStage"] = stage;
                SerialDiagnostics.Write(this, $"SERIAL ERROR stage={stage} {ex}");
                // A bare throw keeps the original exception type and stack trace; only the stage
                // entry and the log line are added.
                throw;
            }
        }

        private byte[] SendAndReceiveCore(byte[] requestBytes, Action<string> setStage)
        {
            // Checked before the port is constructed, so this failure is reported with stage
            // "validation".
            if (string.IsNullOrEmpty(PortName))
                throw new InvalidOperationException("PortName is not set.");

            using (var serial = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits))
            {
                serial.ReadTimeout = ReadTimeout;
                serial.WriteTimeout = WriteTimeout;

                setStage("opening port");
                serial.Open();
                SerialDiagnostics.Write(this, "SERIAL OPENED");
                // Logs how many bytes are already queued in the input buffer before the request
                // goes out.
                TracePendingInput(serial, "BEFORE SEND");

                setStage("sending request");
                serial.Write(requestBytes, 0, requestBytes.Length);
                SerialDiagnostics.Write(this, "SERIAL SENT", requestBytes, requestBytes.Length);

                var buffer = new byte[512];
                var sb = new System.Text.StringBuilder();

                setStage("receiving response");
                // The reply may arrive in several chunks, so the loop accumulates them and
                // rechecks the length prefix after each one.
                while (true)
                {
                    try
                    {
                        int read = serial.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        SerialDiagnostics.Write(this, "SERIAL RECEIVED", buffer, read);
                        sb.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, read));

                        // The frame length is the number in the four leading characters plus the
                        // four prefix characters themselves: "0014RQ009..." gives 14 + 4 = 18
                        // characters. If those four characters do not parse as a number, the loop
                        // keeps reading until a timeout or a zero read.
                        if (sb.Length >= 4 &&
                            int.TryParse(sb.ToString(0, 4), out int totalLength))
                        {
                            int expectedLength = totalLength + 4;
                            if (sb.Length >= expectedLength)
                            {
                                // Only the first expectedLength characters are returned; anything
                                // that arrived after the frame is discarded with the port.
                                return System.Text.Encoding.ASCII.GetBytes(sb.ToString(0, expectedLength));
                            }
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        // SerialPort.Read times out per call, after ReadTimeout ms with no data on
                        // that read. A terminal that keeps sending chunks can therefore take
                        // longer than ReadTimeout in total.
                        throw new TimeoutException("Timed out waiting for a complete COM response.", ex);
                    }
                }

                // Reached when Read returns zero or less before a full frame was collected.
                throw new Exception("POS serial response is incomplete.");
            }
        }

        public async Task<byte[]> SendAndReceiveAsync(byte[] requestBytes, CancellationToken cancellationToken = default)
        {
            var stage = "validation";
            SerialDiagnostics.Write(this, $"SERIAL BEGIN async {DescribeSettings()}");

            try
            {
                return await SendAndReceiveAsyncCore(requestBytes, cancellationToken, value => stage = value);
            }
            catch (Exception ex)
            {
                ex.Data["SerialStage"] = stage;
                SerialDiagnostics.Write(this, $"SERIAL ERROR stage={stage} {ex}");
                throw;
            }
        }

        private async Task<byte[]> SendAndReceiveAsyncCore(byte[] requestBytes, CancellationToken cancellationToken, Action<string> setStage)
        {
            if (string.IsNullOrEmpty(PortName))
                throw new InvalidOperationException("PortName is not set.");

            using (var serial = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits))
            {
                serial.ReadTimeout = ReadTimeout;
                serial.WriteTimeout = WriteTimeout;

                setStage("opening port");
                serial.Open();
                SerialDiagnostics.Write(this, "SERIAL OPENED");
                TracePendingInput(serial, "BEFORE SEND");

                // The linked source cancels on either the caller's token or the ReadTimeout
                // deadline. That deadline starts after the port is opened, so it covers the write,
                // the flush and all reads together.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    cts.CancelAfter(ReadTimeout);

                    try
                    {
                        var stream = serial.BaseStream;

                        setStage("sending request");
                        await stream.WriteAsync(requestBytes, 0, requestBytes.Length, cts.Token);
                        SerialDiagnostics.Write(this, "SERIAL SENT", requestBytes, requestBytes.Length);
                        await stream.FlushAsync(cts.Token);

                        var buffer = new byte[512];
                        var sb = new System.Text.StringBuilder();

                        setStage("receiving response");
                        while (true)
                        {
                            int read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                            if (read <= 0) break;
                            SerialDiagnostics.Write(this, "SERIAL RECEIVED", buffer, read);
                            sb.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, read));

                            if (sb.Length >= 4 &&
                                int.TryParse(sb.ToString(0, 4), out int totalLength))
                            {
                                int expectedLength = totalLength + 4;
                                if (sb.Length >= expectedLength)
                                {
                                    return System.Text.Encoding.ASCII.GetBytes(
                                        sb.ToString(0, expectedLength));
                                }
                            }
                        }

                        throw new Exception("POS serial response is incomplete.");
                    }
                    catch (OperationCanceledException)
                    {
                        // Tells the two cancel sources apart. If the caller cancelled, the
                        // OperationCanceledException propagates; otherwise the CancelAfter
                        // deadline fired, and it becomes a TimeoutException.
                        if (cancellationToken.IsCancellationRequested) throw;
                        throw new TimeoutException("The POS serial communication timed out.");
                    }
                }
            }
        }

        private string DescribeSettings()
        {
            return $"baud={BaudRate} parity={Parity} dataBits={DataBits} stopBits={StopBits} readTimeoutMs={ReadTimeout} writeTimeoutMs={WriteTimeout}";
        }

        /// <summary>
        /// Queries BytesToRead only when diagnostics are enabled for this instance, and catches any
        /// exception raised here, so tracing cannot abort the exchange.
        /// </summary>
        private void TracePendingInput(SerialPort serial, string stage)
        {
            try
            {
                if (SerialDiagnostics.IsEnabled(this))
                {
                    SerialDiagnostics.Write(this, $"SERIAL {stage} pendingInputBytes={serial.BytesToRead}");
                }
            }
            catch (Exception ex)
            {
                SerialDiagnostics.Write(this, $"SERIAL {stage} pending input unavailable: {ex.GetType().Name}");
            }
        }
    }
}

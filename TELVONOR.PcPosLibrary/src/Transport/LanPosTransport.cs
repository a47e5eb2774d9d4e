/*
 * Sends one request over a new TCP connection per call and reads back a length-prefixed ASCII
 * reply. Both public methods run the same async core. The core reports its progress through a
 * callback, so a failing call's last stage is stored in the exception's Data under LanStage, where
 * PcPosClient reads it. A single deadline of Timeout milliseconds covers connect, send and
 * receive. When it fires, the socket is closed and the failure becomes a TimeoutException, while a
 * caller cancellation stays an OperationCanceledException. Optional tracing appends lines to a
 * file chosen by environment variables.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELVONOR.PcPosLibrary.Transport
{
    public class LanPosTransport : IPosTransport
    {
        public string Ip { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// In milliseconds and passed to CancelAfter, so it is a budget for the whole exchange, not
        /// a limit per read.
        /// </summary>
        public int Timeout { get; set; } = 12000;

        public byte[] SendAndReceive(byte[] requestBytes)
        {
            // Starts as 'validation' so that a missing IP or a bad port is reported with that
            // stage. The callback overwrites this local as the core advances.
            string stage = "validation";
            Trace("BEGIN sync");

            try
            {
                // Runs the core on a thread-pool thread so that its awaits do not resume on the
                // caller's synchronization context, which could deadlock while this thread blocks.
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException.
                return Task.Factory.StartNew(() => SendAndReceiveAsyncCore(requestBytes, CancellationToken.None, value => stage = value),
                    CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).Unwrap().GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // The stage is attached before rethrowing, so it travels on the same exception
                // object that the client catches.
                exception.Data["LanStage"] = stage;
                Trace("ERROR " + exception);
                throw;
            }
        }

        public async Task<byte[]> SendAndReceiveAsync(byte[] requestBytes, CancellationToken cancellationToken = default)
        {
            string stage = "validation";
            Trace("BEGIN async");
            try
            {
                return await SendAndReceiveAsyncCore(requestBytes, cancellationToken, value => stage = value);
            }
            catch (Exception exception)
            {
                exception.Data["LanStage"] = stage;
                Trace("ERROR " + exception);
                throw;
            }
        }

        private async Task<byte[]> SendAndReceiveAsyncCore(byte[] requestBytes, CancellationToken cancellationToken, Action<string> setStage)
        {
            if (string.IsNullOrEmpty(Ip))
            {
                throw new InvalidOperationException("IP is not set.");
            }

            if (Port <= 0)
            {
                throw new InvalidOperationException("Port is not valid.");
            }
            // The linked source cancels either on the caller's token or after Timeout. The catches
            // below tell the two apart by checking the caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(Timeout);
                try
                {
                    // ConnectAsync(string, int) takes no token, so the registration closes the
                    // client on cancel to abort a pending connect or read. The registration is
                    // disposed before the client, so no close runs after the client is gone.
                    using (var client = new TcpClient())
                    using (cts.Token.Register(() => client.Close()))
                    {
                        setStage("connecting");
                        await client.ConnectAsync(Ip, Port);
                        Trace("CONNECTED");

                        using (NetworkStream stream = client.GetStream())
                        {
                            // ارسال پیام
                            setStage("sending request");
                            await stream.WriteAsync(requestBytes, 0, requestBytes.Length, cts.Token);
                            Trace("SENT", requestBytes, requestBytes.Length);

                            byte[] buffer = new byte[512];
                            var sb = new StringBuilder();
                            setStage("receiving response");

                            int received;
                            // Keeps reading until the first four characters parse as a decimal
                            // payload length and that many further characters have arrived. For
                            // example, a header of 0025 needs 29 characters in all, and anything
                            // received beyond that is dropped. If the header never parses, reading
                            // continues until the remote side closes or the deadline fires.
                            while ((received = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                            {
                                Trace("RECEIVED", buffer, received);
                                sb.Append(Encoding.ASCII.GetString(buffer, 0, received));
                                if (sb.Length >= 4 && int.TryParse(sb.ToString(0, 4), out int payloadLength))
                                {
                                    int totalLength = payloadLength + 4;
                                    if (sb.Length >= totalLength)
                                    {
                                        // If the deadline fired just as the reply completed, this
                                        // turns the finished read into a timeout instead of a
                                        // success.
                                        cts.Token.ThrowIfCancellationRequested();
                                        return Encoding.ASCII.GetBytes(sb.ToString(0, totalLength));
                                    }
                                }
                            }

                            Trace("REMOTE CLOSED");
                            // Reached when the terminal closes the connection before a full reply
                            // arrives; the recorded stage stays 'receiving response'.
                            throw new Exception("POS LAN response is incomplete.");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A caller cancellation passes through unchanged. Otherwise the deadline is
                    // the only source of cancellation left.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    throw new TimeoutException("The connection or operation to the POS LAN timed out.");
                }
                catch (Exception exception) when (cts.IsCancellationRequested)
                {
                    // Catches errors caused by the deadline's socket close, such as an exception
                    // from a pending read, and maps them the same way while keeping the original
                    // as the inner exception.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("The POS LAN operation was canceled.", exception, cancellationToken);
                    }
                    throw new TimeoutException("The connection or operation to the POS LAN timed out.", exception);
                }
            }
        }

        private void Trace(string message, byte[] bytes = null, int count = 0)
        {
            // The variables are read on every call, so tracing takes effect without a restart. A
            // line is written only when TELVONOR_POS_TRACE_FILE is set and
            // TELVONOR_POS_TRACE_ENDPOINT is '*' or exactly Ip:Port as formatted below.
            string tracePath = Environment.GetEnvironmentVariable("TELVONOR_POS_TRACE_FILE");
            string traceEndpoint = Environment.GetEnvironmentVariable("TELVONOR_POS_TRACE_ENDPOINT");
            string endpoint = Ip + ":" + Port.ToString();
            if (string.IsNullOrEmpty(tracePath) || (traceEndpoint != "*" && traceEndpoint != endpoint))
            {
                return;
            }
            try
            {
                // Only the first count bytes are printed, as dash-separated hex pairs, so a
                // 512-byte read buffer shows just what that read received.
                string data = bytes == null
                    ? string.Empty
                    : " bytes=" + count.ToString() + " hex=" + BitConverter.ToString(bytes, 0, count);
                File.AppendAllText(tracePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")
                    + " " + endpoint + " " + message + data + Environment.NewLine);
            }
            catch (IOException)
            {
                // The diagnostic trace must never block the POS path.
            }
            catch (UnauthorizedAccessException)
            {
                // The diagnostic trace must never block the POS path.
            }
        }
    }
}

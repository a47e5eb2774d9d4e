/*
 * Runs a card transaction end to end: the protocol packs the request, the transport sends it and
 * returns the reply bytes, and the protocol unpacks them into a PcPosResult. The sync and async
 * paths mirror each other. Each path rejects a null request and turns any exception from the
 * transport into an error result instead of throwing, while packing and unpacking errors still
 * reach the caller. For LAN and serial transports, the error result carries a short message plus
 * details built from the transport settings and the stage recorded on the exception. Factory
 * methods wire a LAN or serial transport to a protocol, using DefaultPosProtocol unless one is
 * given.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELVONOR.PcPosLibrary.Protocol;
using TELVONOR.PcPosLibrary.Transport;

namespace TELVONOR.PcPosLibrary
{
    public class PcPosClient
    {
        /// <summary>
        /// Both are fixed at construction and shared by every call. The only other state the client
        /// keeps is LastRawRequest.
        /// </summary>
        private readonly IPosTransport _transport;
        private readonly IPosProtocol _protocol;

        /// <summary>
        /// آخرین پیام خام ارسالی (برای تست و دیباگ)
        /// </summary>
        public string LastRawRequest { get; private set; }

        public PcPosClient(IPosTransport transport, IPosProtocol protocol)
        {
            _transport = transport;
            _protocol = protocol;
        }

        /// <summary>
        /// ساخت پیام خام برای تست بدون ارسال
        /// </summary>
        public byte[] PackRequestClient(PcPosRequest request)
        {
            byte[] packet = _protocol.PackRequest(request);
            // Only this method updates LastRawRequest; the send paths do not. ASCII decoding turns
            // any byte above 127 into '?', so this text is for reading and may not match the
            // packet byte for byte.
            LastRawRequest = System.Text.Encoding.ASCII.GetString(packet);
            return packet;
        }
        /// <summary>
        /// Wraps the core with trace lines, which are written only for serial transports. Anything
        /// the core lets escape, such as a null request or a packing failure, is logged and then
        /// rethrown.
        /// </summary>
        public PcPosResult SendTransaction(PcPosRequest request)
        {
            TraceSerialClient("DLL CALL sync");

            try
            {
                PcPosResult result = SendTransactionCore(request);
                TraceSerialClient("DLL RETURN success=" + result.IsSuccess + " transportError=" + result.IsTransportError + " responseCode=" + result.ResponseCode);
                return result;
            }
            catch (Exception exception)
            {
                TraceSerialClient("DLL ERROR " + exception);
                throw;
            }
        }

        private PcPosResult SendTransactionCore(PcPosRequest request) //for sync mode
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Packing sits outside the try, so a malformed request surfaces as an exception rather
            // than as a transport error result.
            byte[] posData = _protocol.PackRequest(request);

            byte[] result;
            try
            {
                result = _transport.SendAndReceive(posData);
            }
            catch (Exception exception)
            {
                // Every transport failure, including timeouts, refused connections and
                // cancellation, becomes a result here, so callers check IsTransportError instead
                // of catching.
                return CreateTransportErrorResult(exception);
            }

            return _protocol.UnpackResponse(result);
        }

        /// <summary>
        /// Follows the same flow as SendTransaction, with the token passed to the transport. A
        /// caller cancellation comes back as an error result whose message is 'Operation
        /// canceled.', not as a thrown exception.
        /// </summary>
        public async Task<PcPosResult> SendTransactionAsync(PcPosRequest request, CancellationToken cancellationToken = default) //for async mode
        {
            TraceSerialClient("DLL CALL async");

            try
            {
                PcPosResult result = await SendTransactionAsyncCore(request, cancellationToken);
                TraceSerialClient("DLL RETURN success=" + result.IsSuccess + " transportError=" + result.IsTransportError + " responseCode=" + result.ResponseCode);
                return result;
            }
            catch (Exception exception)
            {
                TraceSerialClient("DLL ERROR " + exception);
                throw;
            }
        }

        private async Task<PcPosResult> SendTransactionAsyncCore(PcPosRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            byte[] posData = _protocol.PackRequest(request);
            byte[] result;

            try
            {
                result = await _transport.SendAndReceiveAsync(posData, cancellationToken);
            }
            catch (Exception exception)
            {
                return CreateTransportErrorResult(exception);
            }

            return _protocol.UnpackResponse(result);
        }

        /// <summary>
        /// Timeout is in milliseconds. LanPosTransport applies it as one deadline for connect, send
        /// and receive together.
        /// </summary>
        public static PcPosClient CreateLanClient(string ip, int port, int timeout = 12000)
        {
            return CreateLanClient(ip, port, new DefaultPosProtocol(), timeout);
        }

        public static PcPosClient CreateLanClient(string ip, int port, IPosProtocol protocol, int timeout = 12000)
        {
            var transport = new LanPosTransport
            {
                Ip = ip,
                Port = port,
                Timeout = timeout
            };

            return new PcPosClient(transport, protocol);
        }

        /// <summary>
        /// Only the port name and baud rate are set here; every other property of
        /// SerialPosTransport keeps the value it starts with.
        /// </summary>
        public static PcPosClient CreateSerialClient(string portName, int baudRate = 9600)
        {
            return CreateSerialClient(portName, new DefaultPosProtocol(), baudRate);
        }

        public static PcPosClient CreateSerialClient(string portName, IPosProtocol protocol, int baudRate = 9600)
        {
            var transport = new SerialPosTransport
            {
                PortName = portName,
                BaudRate = baudRate
            };

            return new PcPosClient(transport, protocol);
        }

        /// <summary>
        /// گرفتن آخرین پیام خام ارسال شده
        /// </summary>
        public string GetLastRawRequest()
        {
            return LastRawRequest;
        }

        /// <summary>
        /// Writes through SerialDiagnostics, so output appears only when the transport is serial
        /// and the trace environment variables select its port. LAN transports trace inside
        /// LanPosTransport instead.
        /// </summary>
        private void TraceSerialClient(string message)
        {
            SerialPosTransport serial = _transport as SerialPosTransport;
            if (serial != null)
            {
                SerialDiagnostics.Write(serial, message);
            }
        }

        private PcPosResult CreateTransportErrorResult(Exception exception)
        {
            // The fixed string is unpacked by the same protocol as a real reply, and the error
            // fields are then overwritten on top of it. A custom protocol must be able to unpack
            // this string, because an exception thrown here escapes from inside the catch handler.
            byte[] errorResponse = Encoding.ASCII.GetBytes("0018RS013RS00281PD0011");
            PcPosResult result = _protocol.UnpackResponse(errorResponse);
            result.ErrorMessage = GetTransportErrorMessage(exception);
            result.ErrorDetails = GetTransportErrorDetails(exception);
            result.IsTransportError = true;
            // Cleared so callers see only ErrorMessage and ErrorDetails, not text derived from the
            // built-in reply.
            result.ResponseDescription = string.Empty;
            return result;
        }

        /// <summary>
        /// Builds a multi-line report in this order: transport settings, the recorded stage, the
        /// first SocketException in the exception chain, and finally a LAN-only explanation. For
        /// example, a LAN deadline hit while reading gives Destination, 'Stage: receiving
        /// response', 'Configured timeout: 12000 ms' and the no-complete-response explanation.
        /// </summary>
        private string GetTransportErrorDetails(Exception exception)
        {
            var details = new StringBuilder();
            LanPosTransport lan = _transport as LanPosTransport;
            // Read before the LAN check because GetLanErrorExplanation needs it as well. The 'as
            // string' cast yields null when the key is absent.
            string stage = exception.Data["LanStage"] as string;
            if (lan != null)
            {
                details.Append("Destination: ").Append(lan.Ip).Append(':').Append(lan.Port);
                if (stage != null)
                {
                    details.Append("\r\nStage: ").Append(stage);
                }
                details.Append("\r\nConfigured timeout: ").Append(lan.Timeout).Append(" ms");
            }
            SerialPosTransport serial = _transport as SerialPosTransport;
            if (serial != null)
            {
                details.Append("Port: ").Append(serial.PortName)
                    .Append("\r\nBaud rate: ").Append(serial.BaudRate);
                object serialStage = exception.Data["SerialStage"];
                if (serialStage != null)
                {
                    details.Append("\r\nStage: ").Append(serialStage);
                }
                details.Append("\r\nError type: ").Append(exception.GetType().Name)
                    .Append("\r\nSystem message: ").Append(exception.Message);
            }

            System.Net.Sockets.SocketException socket = null;
            // Walks down through InnerException and stops at the first SocketException, so a
            // socket error wrapped inside a TimeoutException or an IOException is still reported.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                socket = current as System.Net.Sockets.SocketException;
                if (socket != null)
                {
                    break;
                }
            }
            if (socket != null)
            {
                // Adds the separator only when earlier lines exist, so for a transport that is
                // neither LAN nor serial the report starts with the socket line.
                if (details.Length > 0)
                {
                    details.Append("\r\n");
                }
                details.Append("Socket error: ").Append(socket.SocketErrorCode)
                    .Append(" (").Append(socket.NativeErrorCode).Append(')')
                    .Append("\r\nSystem message: ").Append(socket.Message);
            }

            string explanation = GetLanErrorExplanation(lan, stage, exception, socket);
            // The explanation is empty for non-LAN transports, so nothing is appended for them.
            if (!string.IsNullOrEmpty(explanation))
            {
                details.Append("\r\n")
                    .Append(explanation);
            }
            return details.ToString();
        }

        private static string GetLanErrorExplanation(LanPosTransport lan, string stage, Exception exception, System.Net.Sockets.SocketException socket)
        {
            if (lan == null)
            {
                return string.Empty;
            }
            // The stage strings must match the ones LanPosTransport sets exactly. The checks run
            // in order, and a timeout during 'sending request' or 'validation' falls through to
            // the generic line.
            if (stage == "connecting" && socket != null && socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
            {
                return "Origin: destination or a network intermediary rejected the connection; the exact device is unknown. The request was not sent.";
            }
            if (stage == "connecting" && socket != null && (socket.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable
                || socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable))
            {
                return "Origin: the network reported the host or network unreachable; the exact source is unknown. The request was not sent.";
            }
            // A timeout counts either as the TimeoutException that LanPosTransport throws when its
            // deadline fires or as a socket TimedOut code.
            if (exception is TimeoutException || (socket != null && socket.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut))
            {
                if (stage == "connecting")
                {
                    return "Origin: connection timed out; local network, destination, or an intermediary may be responsible. The request was not sent.";
                }
                if (stage == "receiving response")
                {
                    return "Origin: no complete response arrived before timeout; the request was sent. The cause cannot be determined from this error alone.";
                }
            }
            return "Origin: the exact cause cannot be determined from this error alone.";
        }

        private static string GetTransportErrorMessage(Exception exception)
        {
            // The exception's own type is checked before any socket error. A LAN deadline arrives
            // as a TimeoutException even when a socket error is wrapped inside it, so it reads
            // 'Communication timed out.'. TaskCanceledException takes the next branch because it
            // derives from OperationCanceledException.
            if (exception is TimeoutException)
            {
                return "Communication timed out.";
            }
            if (exception is OperationCanceledException)
            {
                return "Operation canceled.";
            }
            if (exception is UnauthorizedAccessException)
            {
                return "Port or connection access denied.";
            }

            // Looks at the exception itself and then only at the innermost one from
            // GetBaseException. Unlike GetTransportErrorDetails, it does not match a
            // SocketException sitting in the middle of a longer chain.
            System.Net.Sockets.SocketException socket = exception as System.Net.Sockets.SocketException
                ?? exception.GetBaseException() as System.Net.Sockets.SocketException;
            if (socket != null)
            {
                switch (socket.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.TimedOut:
                        return "Network operation timed out.";
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                        return "Network connection refused.";
                    case System.Net.Sockets.SocketError.HostUnreachable:
                        return "Network host unreachable.";
                    case System.Net.Sockets.SocketError.NetworkUnreachable:
                        return "Network unreachable.";
                    case System.Net.Sockets.SocketError.ConnectionReset:
                        return "Network connection reset.";
                    case System.Net.Sockets.SocketError.ConnectionAborted:
                        return "Network connection aborted.";
                    default:
                        return "Network error (" + socket.SocketErrorCode + ").";
                }
            }

            // Fallback that uses the type name; for example, a missing IP gives 'Transport error
            // (InvalidOperationException).'.
            return "Transport error (" + exception.GetType().Name + ").";
        }
    }
}

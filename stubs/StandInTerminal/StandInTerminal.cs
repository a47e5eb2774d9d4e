/*
 * Stand-in for the card payment terminal (a device, which is not rebuilt here). It answers each
 * request frame (4-digit length, "RQ", 3-digit body length, TAG + 3-digit length + value) with one
 * reply frame built the same way with "RS", computed from that request: code "00" for a positive
 * whole amount and "13" otherwise; AM, TL, IN and KB are echoed, TR counts up, and RN, DT, SR and
 * BN (padded to 20 characters) are filled. No card is read, so no PAN is sent.
 * Usage: StandInTerminal [--lan PORT] [--serial PATH]; it listens on 127.0.0.1 and serves request
 * after request until stopped. PATH is the far end of a socat pty pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelvonorStandIn
{
    public static class StandInTerminal
    {
        private static int _traceNo;

        public static async Task Main(string[] args)
        {
            var jobs = new List<Task>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--lan")
                {
                    jobs.Add(ServeLanAsync(int.Parse(args[i + 1]), CancellationToken.None));
                }
                else if (args[i] == "--serial")
                {
                    string path = args[i + 1];
                    jobs.Add(Task.Factory.StartNew(() => ServeSerial(path), TaskCreationOptions.LongRunning));
                }
            }
            if (jobs.Count == 0)
            {
                Console.Error.WriteLine("Usage: StandInTerminal [--lan PORT] [--serial PATH]");
                return;
            }
            Console.WriteLine("Stand-in terminal serving " + string.Join(" ", args));
            await Task.WhenAll(jobs);
        }

        /// <summary>
        /// One request and one reply per connection, as the LAN transport opens a new one per call.
        /// </summary>
        public static async Task ServeLanAsync(int port, CancellationToken token)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync(token);
                    _ = Task.Run(() =>
                    {
                        using (client)
                        {
                            AnswerOne(client.GetStream());
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Serves the device path until it ends, e.g. when the socat pair is stopped.
        /// </summary>
        public static void ServeSerial(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    while (AnswerOne(stream))
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Reads one request frame and writes its reply; false when the stream ends first.
        /// </summary>
        private static bool AnswerOne(Stream stream)
        {
            string request = ReadFrame(stream);
            if (request == null)
            {
                return false;
            }
            byte[] reply = Encoding.ASCII.GetBytes(Answer(request));
            stream.Write(reply, 0, reply.Length);
            stream.Flush();
            return true;
        }

        /// <summary>
        /// Reads the 4-digit length and then that many characters; null when the stream ends first.
        /// </summary>
        private static string ReadFrame(Stream stream)
        {
            var sb = new StringBuilder();
            var one = new byte[1];
            while (sb.Length < 4 || !int.TryParse(sb.ToString(0, 4), out int length) || sb.Length < 4 + length)
            {
                if (stream.Read(one, 0, 1) <= 0)
                {
                    return null;
                }
                sb.Append((char)one[0]);
            }
            return sb.ToString();
        }

        private static string Answer(string request)
        {
            var tags = new Dictionary<string, string>();
            for (int i = 9; i + 5 <= request.Length && int.TryParse(request.Substring(i + 2, 3), out int length)
                && i + 5 + length <= request.Length; i += 5 + length)
            {
                tags[request.Substring(i, 2)] = request.Substring(i + 5, length);
            }
            tags.TryGetValue("AM", out string amount);
            bool valid = long.TryParse(amount, out long value) && value > 0;
            int trace = Interlocked.Increment(ref _traceNo);
            DateTime now = DateTime.Now;

            var reply = new Dictionary<string, string>
            {
                ["RS"] = valid ? "00" : "13",
                ["TR"] = trace.ToString("D6"),
                ["RN"] = now.ToString("yyMMdd") + trace.ToString("D6"),
                ["DT"] = now.ToString("yyyyMMddHHmmss"),
                ["SR"] = "SI" + trace.ToString("D8"),
                ["BN"] = "STAND-IN BANK".PadRight(20),
            };
            foreach (string tag in new[] { "AM", "TL", "IN", "KB" })
            {
                if (tags.TryGetValue(tag, out string echoed)) reply[tag] = echoed;
            }

            var body = new StringBuilder();
            foreach (var field in reply)
            {
                body.Append(field.Key).Append(field.Value.Length.ToString("D3")).Append(field.Value);
            }
            string inner = "RS" + body.Length.ToString("D3") + body;
            return inner.Length.ToString("D4") + inner;
        }
    }
}

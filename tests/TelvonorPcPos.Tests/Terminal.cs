using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelvonorStandIn;
using Xunit;

// The trace tests set process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvonorPcPos.Tests
{
    /// <summary>
    /// The stand-in terminal on a free loopback port, started once, and listeners of the tests' own.
    /// </summary>
    internal static class Terminal
    {
        private static readonly Lazy<int> Port = new Lazy<int>(() =>
        {
            int port = FreePort();
            _ = StandInTerminal.ServeLanAsync(port, CancellationToken.None);
            return port;
        });

        public static int LanPort => Port.Value;

        public static int FreePort()
        {
            var listener = Listen();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Accepts connections into its backlog and never answers.
        /// </summary>
        public static TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }
    }

    /// <summary>
    /// A socat pty pair whose far end the stand-in serves; PortPath is what the client opens.
    /// </summary>
    public sealed class SerialTerminal : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("telvonor").FullName;
        private readonly Process _socat;

        public string PortPath => Path.Combine(_dir, "ttyPOS");

        public SerialTerminal()
        {
            string far = Path.Combine(_dir, "ttyTERM");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={far}");
            for (int i = 0; i < 50 && !(File.Exists(PortPath) && File.Exists(far)); i++)
            {
                Thread.Sleep(100);
            }
            Task.Factory.StartNew(() => StandInTerminal.ServeSerial(far), TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}

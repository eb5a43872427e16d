using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>
    /// Starts the stand-ins from stubs/ on loopback once for the whole run and points the program's data
    /// folder (CHANALERT_HOME) at a fresh temp folder holding auth.ini.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Home;
        public readonly int LicencePort;
        readonly Process _licence;

        public StandIns()
        {
            Home = Path.Combine(Path.GetTempPath(), "chanalert-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("CHANALERT_HOME", Home);
            LicencePort = FreePort();
            _licence = StartPy("licence_server.py", LicencePort.ToString());
            File.WriteAllText(Path.Combine(Home, "auth.ini"),
                "url=http://127.0.0.1:" + LicencePort + "/Verifyfile/api.php\napp_key=local-standin\n");
            WaitPort(LicencePort);
        }

        public static string RepoRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "ChanAlert.sln"))) d = Path.GetDirectoryName(d);
            return d;
        }

        static Process StartPy(string script, string args)
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot(), "stubs", script) + "\" " + args)
            { UseShellExecute = false, CreateNoWindow = true };
            return Process.Start(psi);
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static void WaitPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            try { _licence.Kill(); } catch { }
        }
    }

    [CollectionDefinition("standins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}

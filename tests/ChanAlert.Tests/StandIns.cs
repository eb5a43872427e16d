using System;
using System.Diagnostics;
using System.IO;
using ChanAlert.App;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ (start.sh) on loopback once for the whole run, with the program's data
    /// folder (CHANALERT_HOME) in a fresh temp folder: start.sh writes auth.ini and the 通达信 host settings there.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Home;
        public readonly AppConfig Cfg;

        public StandIns()
        {
            Home = Path.Combine(Path.GetTempPath(), "chanalert-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("CHANALERT_HOME", Home);
            Sh("start.sh", "\"" + Home + "\"");
            Cfg = AppConfig.Load();
        }

        public static string RepoRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "ChanAlert.sln"))) d = Path.GetDirectoryName(d);
            return d;
        }

        static void Sh(string script, string args)
        {
            var psi = new ProcessStartInfo("sh", "\"" + Path.Combine(RepoRoot(), "stubs", script) + "\" " + args)
            { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi)) p.WaitForExit(120000);
        }

        public void Dispose() { Sh("stop.sh", ""); }
    }

    [CollectionDefinition("standins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}

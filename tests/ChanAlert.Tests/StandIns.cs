using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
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
            // Many panels and scans block pool threads on network calls; under Mono a starved pool stalls HTTPS requests.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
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

        /// <summary>
        /// A panel's WinForms timers keep ticking after its host form is disposed (the program keeps its panels for
        /// its whole run); in a test run they would pile up work from earlier tests, so they are disposed with the host.
        /// </summary>
        public static void StopTimersOnDispose(Control root)
        {
            var all = new List<Control>();
            Walk(root, all);
            root.Disposed += delegate
            {
                foreach (var c in all)
                    for (Type t = c.GetType(); t != typeof(Control); t = t.BaseType)
                        foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                            if (fi.FieldType == typeof(System.Windows.Forms.Timer))
                                ((System.Windows.Forms.Timer)fi.GetValue(c))?.Dispose();
            };
        }

        static void Walk(Control c, List<Control> all)
        {
            all.Add(c);
            foreach (Control k in c.Controls) Walk(k, all);
        }
    }

    [CollectionDefinition("standins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}

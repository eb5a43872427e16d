using System;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ChanAlert.Tests")]

namespace ChanAlert.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Updater.WaitForUpdateHandoff(args);
            CrashGuard.Install();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Updater.CleanupLeftovers();
            if (!NetAuth.Ensure()) return;
            AppConfig cfg = AppConfig.Load();
            Application.Run(new MainForm(cfg));
        }
    }
}

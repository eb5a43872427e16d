using System;
using System.Windows.Forms;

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

using System;
using System.Windows.Forms;

namespace TalroVia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            TalroViaErrorReport.BeginSendUnsentReports();
            var mainForm = new MainForm();
            // Under Mono, a main form closed from within a dialog's message loop (as the error
            // report's Send button does) leaves the application's loop waiting for a quit message
            // that never comes, so the program ends here, as it would when Run returns.
            mainForm.FormClosed += (sender, e) => Environment.Exit(0);
            Application.Run(mainForm);
        }
    }
}

/*
 * Starts the desktop application. It loads this terminal's config and keeps showing the connection
 * dialog until Connect succeeds or the user cancels. It then starts sync and the customer display
 * and loops between the login form and the main form, showing the connection dialog again when
 * login asks for settings. When the loop ends it stops sync, idles the customer display and
 * applies a pending update if one is flagged.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Forms;
using TorraLia.Services;
using TorraLia.UI;

namespace TorraLia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppConfig.Load();
            var cfg = AppConfig.Current;
            // Connect returns false when the server is empty, so a terminal with no saved server
            // goes straight to the dialog. Cancelling ends the program.
            while (!Connect(cfg))
                using (var f = new ConnectionForm(cfg))
                    if (f.ShowDialog() != DialogResult.OK) return;

            // Sync posts its events through the UI thread's context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Sync.Start();
            CustomerDisplay.Start(false);
            while (true)
            {
                var login = new LoginForm();
                Application.Run(login);
                if (login.Result == LoginResult.Exit) break;
                if (login.Result == LoginResult.Settings)
                {
                    using (var f = new ConnectionForm(cfg))
                        if (f.ShowDialog() == DialogResult.OK) Connect(cfg);
                    continue;
                }
                var main = new MainForm();
                Application.Run(main);
                Session.Logout();
                // Unless the main form reports LoggedOut, the program ends instead of returning to
                // login.
                if (!main.LoggedOut) break;
            }
            Sync.Stop();
            CustomerDisplay.Idle();
            if (UpdateService.ApplyOnExit) UpdateService.Apply(false);
        }

        /// <summary>Creates and updates the database, then loads the shared settings.</summary>
        internal static bool Connect(AppConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(cfg.Server)) return false;
            // An exception from creating the database, updating the schema or loading the settings
            // makes Connect return false.
            try
            {
                Schema.EnsureDatabase(cfg);
                Schema.EnsureSchema();
                AppSettings.Reload();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

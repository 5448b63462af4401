/*
 * A dialog for editing the database connection settings held in the shared AppConfig. It tests the
 * entered values by opening a connection to the server's master database on a background task, and
 * it saves them only when that test succeeds. Build copies the current inputs into a clone of the
 * config, so typing never touches the shared object. Test and Save both work from that clone. Save
 * checks that the required fields are filled, tests the connection, copies the tested values back
 * into the shared config, writes it to disk and closes the dialog with OK.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Forms
{
    public class ConnectionForm : DialogBase
    {
        /// <summary>
        /// The caller's config object. It changes only in Save, after a successful test, and always
        /// by copying fields into this same instance.
        /// </summary>
        private readonly AppConfig _cfg;
        private readonly InputBox _server, _db, _user, _pass, _terminal;
        private readonly Toggle _winAuth;
        private readonly Label _result;

        public ConnectionForm(AppConfig cfg) : base("Veritabanı Bağlantısı", 760, 700, Icons.Globe)
        {
            _cfg = cfg;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            Icon = AppIcon.Get();
            Text = "TorraLia - Bağlantı Ayarları";

            // The hint inserts Environment.MachineName, so it shows this computer's actual name as
            // the server to type on the other terminals.
            var info = new Label
            {
                Dock = DockStyle.Top,
                Height = 74,
                Font = Theme.F(10f),
                ForeColor = Theme.TextMuted,
                Text = "Ana (sunucu) bilgisayarda SQL Server Express kurulu olmalıdır. Bu bilgisayar sunucuysa \".\\SQLEXPRESS\" yazın.\nDiğer kasa / garson / mutfak bilgisayarlarında sunucu adı olarak " +
                       "\"" + Environment.MachineName + "\\SQLEXPRESS\" veya sunucunun IP adresini (ör. 192.168.1.10\\SQLEXPRESS) kullanın."
            };

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0, 6, 0, 0) };
            _server = Ui.Input(cfg.Server, false, 260);
            _db = Ui.Input(cfg.Database, false, 260);
            _terminal = Ui.Input(cfg.TerminalName, false, 260);
            _user = Ui.Input(cfg.UserId, false, 260);
            // The second argument is the password flag, and only the password box sets it.
            _pass = Ui.Input(cfg.Password, true, 260);
            _winAuth = Ui.Switch(cfg.WindowsAuth);

            flow.Controls.Add(Ui.Field("Sunucu adı / IP", _server, 340));
            flow.Controls.Add(Ui.Field("Veritabanı adı", _db, 330));
            flow.Controls.Add(Ui.Field("Bu terminalin adı (ör. KASA-1, MUTFAK)", _terminal, 340));

            // auth switch
            var authPanel = new Panel { Size = new Size(330, 66), Margin = new Padding(0, 0, 16, 10) };
            var lblA = Ui.Label("Windows kimlik doğrulaması", 9.5f, true, Theme.TextMuted);
            lblA.Location = new Point(0, 0);
            _winAuth.Location = new Point(0, 28);
            var lblB = Ui.Label("Açık: Windows hesabı  •  Kapalı: SQL kullanıcısı", 9f, false, Theme.TextMuted);
            lblB.Location = new Point(62, 34);
            authPanel.Controls.AddRange(new Control[] { lblA, _winAuth, lblB });
            flow.Controls.Add(authPanel);

            var userField = Ui.Field("SQL kullanıcı adı", _user, 340);
            var passField = Ui.Field("SQL şifresi", _pass, 330);
            flow.Controls.Add(userField);
            flow.Controls.Add(passField);

            _result = new Label { Size = new Size(690, 60), Font = Theme.Semi(10f), ForeColor = Theme.TextMuted, Margin = new Padding(0, 6, 0, 0) };
            flow.Controls.Add(_result);

            // Disables the SQL user and password fields while Windows authentication is on. It is
            // also called once right away, so the first view matches cfg.WindowsAuth before any
            // toggle.
            void Refresh() { userField.Enabled = passField.Enabled = !_winAuth.Value; }
            _winAuth.OnValueChange += (s, e) => Refresh();
            Refresh();

            // The Fill panel is added before the Top label. This lets the label take its strip
            // first and the panel fill the rest, instead of the panel lying under the label.
            Body.Controls.Add(flow);
            Body.Controls.Add(info);

            AddButton("Kaydet ve Devam", BtnStyle.Primary, Icons.Check, Save);
            // DialogResult.None keeps the dialog open after a test. The lambda awaits Test and
            // ignores its bool result.
            AddButton("Bağlantıyı Test Et", BtnStyle.Secondary, Icons.Sync, async () => { await Test(); }, DialogResult.None);
            AddButton("Kapat", BtnStyle.Ghost, '\0', null, DialogResult.Cancel, 110);
        }

        /// <summary>
        /// Returns a clone filled from the inputs, with text fields trimmed. The password is not
        /// trimmed, so spaces in it are kept.
        /// </summary>
        private AppConfig Build()
        {
            var c = _cfg.Clone();
            c.Server = _server.Text.Trim();
            c.Database = _db.Text.Trim();
            c.WindowsAuth = _winAuth.Value;
            c.UserId = _user.Text.Trim();
            c.Password = _pass.Text;
            c.TerminalName = _terminal.Text.Trim();
            return c;
        }

        /// <summary>
        /// Opens and closes a connection to the master database, not the configured one, so the
        /// test can pass before that database exists. The work runs in Task.Run to keep the form
        /// responsive, and the label updates after the await. Any exception is shown by its message
        /// and returns false.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> Test()
        {
            var c = Build();
            _result.ForeColor = Theme.TextMuted;
            _result.Text = "Sunucuya bağlanılıyor...";
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var conn = new SqlConnection(c.BuildConnectionString("master")))
                        conn.Open();
                });
                _result.ForeColor = Theme.Success;
                _result.Text = "✔ Bağlantı başarılı. Veritabanı yoksa ilk açılışta otomatik oluşturulacak.";
                return true;
            }
            catch (Exception ex)
            {
                _result.ForeColor = Theme.Danger;
                _result.Text = "✖ " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This is async void because it is passed as a button action. It returns early when the
        /// server, database or terminal name is blank or only whitespace.
        /// </summary>
        private async void Save()
        {
            if (string.IsNullOrWhiteSpace(_server.Text) || string.IsNullOrWhiteSpace(_db.Text) || string.IsNullOrWhiteSpace(_terminal.Text))
            {
                Dlg.Warn("Sunucu, veritabanı ve terminal adı boş bırakılamaz.");
                return;
            }
            // Settings are saved only after a successful connection. A failed test leaves _cfg and
            // the saved file unchanged. They are built before the test, so they are the ones it
            // tried.
            var c = Build();
            var ok = await Test();
            if (!ok) return;
            // Fields are copied one by one into the existing _cfg, so the object the caller passed
            // in carries the saved values.
            _cfg.Server = c.Server; _cfg.Database = c.Database; _cfg.WindowsAuth = c.WindowsAuth;
            _cfg.UserId = c.UserId; _cfg.Password = c.Password; _cfg.TerminalName = c.TerminalName;
            _cfg.Save();
            Finish(DialogResult.OK);
        }
    }
}

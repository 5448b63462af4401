/*
 * Shows and edits the order-integration settings. A top strip shows which terminal is stored under
 * the "IntegrationTerminal" setting and lets the user store this machine's terminal name there and
 * then call IntegrationHub.Start(). Below it, one card is built for each config that
 * IntegrationHub.Configs() returns, with toggles and text inputs filled from that config. The
 * card's save button writes the inputs back into the same config object and passes it to
 * IntegrationHub.Save. The test button copies the current, unsaved inputs into a temporary config
 * and runs the platform client's TestConnection on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.Services.Integrations;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    public class IntegrationsEditor : Panel
    {
        public IntegrationsEditor()
        {
            BackColor = Theme.Bg; AutoScroll = true;

            var top = new RoundPanel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(24, 16, 24, 16) };
            var termTitle = Ui.Label("Platformlardan sipariş çeken terminal", 11, true); termTitle.Location = new Point(24, 16);
            // An empty default means no terminal is stored yet. The label then reads "Seçilmedi"
            // in the danger colour; otherwise it shows the stored name in the success colour.
            var current = AppSettings.Get("IntegrationTerminal", "");
            var termVal = Ui.Label(string.IsNullOrEmpty(current) ? "Seçilmedi" : current, 13, true,
                string.IsNullOrEmpty(current) ? Theme.Danger : Theme.Success); termVal.Location = new Point(24, 46);
            var hint = Ui.Label("Çift sipariş oluşmaması için yalnızca bir terminal (genellikle kasa) sorgulama yapar; "
                + "gelen siparişler tüm terminallere anında düşer.", 9.5f, false, Theme.TextMuted); hint.Location = new Point(24, 82);
            // A maximum height of 0 leaves the height unlimited, so the hint wraps at 760 px
            // instead of being cut off.
            hint.MaximumSize = new Size(760, 0);
            var setBtn = Ui.Button("Bu terminali seç", Icons.Laptop, BtnStyle.Primary, 200, 50, () =>
            {
                // The setting is written and Db.Touch("settings") is called before
                // IntegrationHub.Start(). The label is then updated by hand, because it was filled
                // only once when the page was built.
                AppSettings.Set("IntegrationTerminal", Data.AppConfig.Current.TerminalName);
                Data.Db.Touch("settings");
                IntegrationHub.Start();
                termVal.Text = Data.AppConfig.Current.TerminalName; termVal.ForeColor = Theme.Success;
                Toast.Show("Entegrasyon terminali ayarlandı", ToastKind.Success);
            });
            setBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            top.Controls.AddRange(new Control[] { termTitle, termVal, hint, setBtn });
            // The button is placed again on every resize so it stays at the right edge. For
            // example, a strip 1000 px wide puts it at x 760, and the 200 px button ends 40 px
            // from the edge.
            top.Resize += (s, e) => setBtn.Location = new Point(top.Width - 240, 40);

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true, Padding = new Padding(0, 14, 0, 0) };
            foreach (var cfg in IntegrationHub.Configs())
                flow.Controls.Add(PlatformCard(cfg));
            // The Fill panel is added before the Top panel. WinForms docks the control added last
            // first, so the top strip takes its 150 px and the card flow fills what is left.
            Controls.Add(flow);
            Controls.Add(top);
        }

        /// <summary>
        /// Builds a fixed 560×520 card whose rows are stacked by the running y coordinate below.
        /// </summary>
        private Control PlatformCard(IntegrationConfig cfg)
        {
            var card = new RoundPanel { Size = new Size(560, 520), Padding = new Padding(22, 18, 22, 18),
                Margin = new Padding(0, 0, 16, 16), AccentTop = PlatformCatalog.BrandColor(cfg.Platform) };
            var box = new Label { Text = PlatformCatalog.Short(cfg.Platform), Font = Theme.Font(14, FontStyle.Bold),
                ForeColor = Color.White, BackColor = PlatformCatalog.BrandColor(cfg.Platform),
                Size = new Size(50, 50), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(22, 20) };
            Ui.Elipse(box, 14);
            var title = Ui.Label(cfg.Platform, 14, true); title.Location = new Point(84, 22);
            // A null LastSync means no check has run yet. Otherwise the time is shown, followed by
            // any LastError after a bullet, and a non-empty error turns the text red.
            var status = Ui.Label(cfg.LastSync == null ? "Henüz bağlanmadı"
                : "Son kontrol: " + cfg.LastSync.Value.ToString("dd.MM HH:mm:ss") + (string.IsNullOrEmpty(cfg.LastError) ? "" : " • " + cfg.LastError),
                9, false, string.IsNullOrEmpty(cfg.LastError) ? Theme.TextMuted : Theme.Danger);
            status.Location = new Point(86, 50); status.MaximumSize = new Size(440, 20);
            card.Controls.AddRange(new Control[] { box, title, status });

            // y is captured by the local functions Sw and Field. Sw leaves y unchanged, so the
            // three switches share one row at x 22, 170 and 340, and the line after them moves y
            // down by 44.
            int y = 86;
            Toggle Sw(string label, bool v, int x)
            {
                var t = Ui.Switch(v); t.Location = new Point(x, y - 2);
                var l = Ui.Label(label, 10); l.Location = new Point(x + 60, y + 3);
                card.Controls.Add(t); card.Controls.Add(l);
                return t;
            }
            var en = Sw("Aktif", cfg.IsEnabled, 22);
            var sim = Sw("Simülasyon", cfg.SimulationMode, 170);
            var auto = Sw("Otomatik onay", cfg.AutoAccept, 340);
            y += 44;

            // Each call adds a label and an input and moves y down by 66. Starting at y 130, the
            // four fields sit at 130, 196, 262 and 328, and the poll row lands at 394.
            InputBox Field(string label, string v, bool pw = false)
            {
                var l = Ui.Label(label, 9, true, Theme.TextMuted); l.Location = new Point(22, y);
                // Null config values are shown as empty text. The pw flag is passed for the key
                // and secret fields.
                var t = Ui.Input(v ?? "", pw, 514); t.Location = new Point(22, y + 20); t.Height = 38;
                card.Controls.Add(l); card.Controls.Add(t); y += 66;
                return t;
            }
            var url = Field("API adresi (platform / entegratör tarafından verilir)", cfg.BaseUrl);
            var key = Field("API anahtarı / token", cfg.ApiKey, true);
            var secret = Field("API gizli anahtarı", cfg.ApiSecret, true);
            var rid = Field("Restoran / şube kimliği", cfg.RestaurantId);

            var pollLabel = Ui.Label("Sorgulama aralığı (sn)", 9, true, Theme.TextMuted); pollLabel.Location = new Point(22, y);
            var poll = Ui.Input(cfg.PollSeconds.ToString(), false, 120); poll.Location = new Point(22, y + 20); poll.Height = 38;
            card.Controls.Add(pollLabel); card.Controls.Add(poll);

            var saveBtn = Ui.Button("Kaydet", Icons.Check, BtnStyle.Primary, 130, 46, () =>
            {
                cfg.IsEnabled = en.Value; cfg.SimulationMode = sim.Value; cfg.AutoAccept = auto.Value;
                cfg.BaseUrl = url.Text.Trim(); cfg.ApiKey = key.Text.Trim(); cfg.ApiSecret = secret.Text.Trim();
                // The poll interval is clamped to at least 10 seconds. For example, "5" becomes 10
                // and "45" stays 45.
                cfg.RestaurantId = rid.Text.Trim(); cfg.PollSeconds = Math.Max(10, (int)Ui.ParseDecimal(poll.Text));
                // Live mode (enabled and not in simulation) needs an API address. The method
                // returns before IntegrationHub.Save, but the values above have already been
                // copied into cfg.
                if (cfg.IsEnabled && !cfg.SimulationMode && string.IsNullOrWhiteSpace(cfg.BaseUrl))
                { Dlg.Warn("Canlı mod için API adresi gereklidir. Simülasyonu açabilir veya adresi girebilirsiniz."); return; }
                IntegrationHub.Save(cfg);
                // Enabling a platform while no terminal is stored makes this machine the
                // integration terminal. This runs the same steps as the top button, but the top
                // label is not refreshed.
                if (cfg.IsEnabled && string.IsNullOrEmpty(AppSettings.Get("IntegrationTerminal", "")))
                {
                    AppSettings.Set("IntegrationTerminal", Data.AppConfig.Current.TerminalName);
                    Data.Db.Touch("settings");
                    IntegrationHub.Start();
                }
                Toast.Show(cfg.Platform + " ayarları kaydedildi", ToastKind.Success);
            });
            saveBtn.Location = new Point(156, y + 12);
            var testBtn = Ui.Button("Bağlantı Testi", Icons.Sync, BtnStyle.Outline, 170, 46, () =>
            {
                // Only the connection-related inputs are copied, so the test checks what is typed
                // without saving it. Enabled, auto-accept and the poll interval are not part of
                // the test.
                var temp = new IntegrationConfig { Platform = cfg.Platform, SimulationMode = sim.Value, BaseUrl = url.Text.Trim(),
                    ApiKey = key.Text.Trim(), ApiSecret = secret.Text.Trim(), RestaurantId = rid.Text.Trim() };
                // A null result means success. Any other value is the error text shown to the
                // user.
                var err = PlatformCatalog.Create(temp).TestConnection();
                if (err == null) Dlg.Success(temp.SimulationMode ? "Simülasyon modu hazır." : "Bağlantı başarılı.", "Başarılı");
                else Dlg.Error(err, "Bağlantı başarısız");
            });
            testBtn.Location = new Point(296, y + 12);
            card.Controls.Add(saveBtn); card.Controls.Add(testBtn);
            return card;
        }
    }
}

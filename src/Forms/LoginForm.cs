/*
 * A full-screen, borderless login window. It offers two tabs: a four-digit PIN entered on a NumPad
 * and shown as dots, or a username and password. Result tells the caller whether login succeeded
 * or whether the user chose exit or settings. The left area is painted with a background image, a
 * darkening gradient, branding and a clock, which a one-second timer repaints. The right panel
 * holds the controls. A failed PIN clears the entry, shakes the dots with a second timer and plays
 * a sound. Both timers are disposed with the form.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Forms
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Set just before Close by a successful login or the exit or settings buttons. If the form
        /// closes any other way, it keeps its default value.
        /// </summary>
        public LoginResult Result { get; private set; }

        private readonly Image _bg;
        private readonly Image _logo;
        private readonly Panel _right, _pinPanel, _pwPanel;
        private readonly Panel _dots;
        private readonly NumPad _pad;
        private readonly InputBox _user, _pass;
        private readonly Label _error;
        /// <summary>
        /// Fires every second to repaint the strip that holds the clock.
        /// </summary>
        private readonly Timer _clock = new Timer { Interval = 1000 };
        private readonly Timer _shake = new Timer { Interval = 16 };
        /// <summary>
        /// Counts shake frames. TryPin resets it to 0 and the shake timer advances it.
        /// </summary>
        private int _shakeT;

        public LoginForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Sidebar;
            DoubleBuffered = true;
            KeyPreview = true;
            Text = "TorraLia Pro - Giriş";
            Icon = AppIcon.Get();

            _bg = Ui.AssetImage("login_bg.jpg");
            _logo = Ui.AssetImage("logo.png");

            // right panel
            _right = new Panel { Dock = DockStyle.Right, Width = 520, BackColor = PanelBg };
            // Draws a 4 px gradient strip across the top and a footer with the terminal and server
            // names. Because of ?., a missing AppConfig.Current just leaves those names empty.
            _right.Paint += (s, e) =>
            {
                var g = e.Graphics; Theme.HighQuality(g);
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, _right.Width, 4), Theme.Primary, Theme.Hex("#FF3D6E"), 0f))
                    g.FillRectangle(br, 0, 0, _right.Width, 4);
                Theme.DrawText(g, "Terminal: " + AppConfig.Current?.TerminalName + "   •   Sunucu: " + AppConfig.Current?.Server,
                    Theme.F(9f), Theme.SidebarText, new RectangleF(0, _right.Height - 40, _right.Width, 30), StringAlignment.Center, StringAlignment.Center);
            };
            Controls.Add(_right);

            var content = new Panel { Size = new Size(400, 700), BackColor = PanelBg };
            _right.Controls.Add(content);
            // Centers the content panel horizontally and vertically, lifted by 10 px but never
            // higher than 20 px from the top. For a height of 800: (800-700)/2-10 = 40. For 600
            // the result would be -60, so 20 is used.
            _right.Resize += (s, e) =>
                content.Location = new Point((_right.Width - content.Width) / 2, Math.Max(20, (_right.Height - content.Height) / 2 - 10));

            // header
            var pic = new PictureBox { Image = _logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Location = new Point(0, 0), BackColor = PanelBg };
            var lblT = new Label { Text = "Hoş geldiniz", Font = Theme.Font(22f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(76, 2), BackColor = PanelBg };
            var lblS = new Label { Text = "Devam etmek için giriş yapın", Font = Theme.F(10.5f), ForeColor = Theme.SidebarText, AutoSize = true, Location = new Point(79, 40), BackColor = PanelBg };
            content.Controls.AddRange(new Control[] { pic, lblT, lblS });

            // tabs: PIN / Username
            var tabs = new TabStrip { Location = new Point(0, 92), Size = new Size(400, 48), Pills = false, BackColor = PanelBg, ItemPadding = 30 };
            // The tab Tag values 0 and 1 choose the PIN or the password panel in SelectedChanged.
            tabs.SetTabs(new[] { new TabStrip.Tab { Text = "PIN ile Giriş", Tag = 0 }, new TabStrip.Tab { Text = "Kullanıcı Adı ile", Tag = 1 } }, true);
            content.Controls.Add(tabs);

            // PIN panel
            _pinPanel = new Panel { Location = new Point(0, 156), Size = new Size(400, 470), BackColor = PanelBg };
            _dots = new Panel { Location = new Point(0, 0), Size = new Size(400, 70), BackColor = PanelBg };
            _dots.Paint += PaintDots;
            _pad = new NumPad { Location = new Point(0, 84), Size = new Size(400, 380), AllowDecimal = false, MaxLength = 4, Dark = true, OkText = "Giriş", BackColor = PanelBg };
            // Every change clears the error and repaints the dots. Reaching four digits queues
            // TryPin with BeginInvoke, so its reset of _pad.Value runs after this handler returns
            // instead of inside it.
            _pad.ValueChanged += () => { _error.Text = ""; _dots.Invalidate(); if (_pad.Value.Length == 4) BeginInvoke(new Action(TryPin)); };
            // The OK key also calls TryPin, which ignores entries shorter than four digits.
            _pad.OkPressed += TryPin;
            _pinPanel.Controls.Add(_dots);
            _pinPanel.Controls.Add(_pad);
            content.Controls.Add(_pinPanel);

            // Username panel
            _pwPanel = new Panel { Location = new Point(0, 156), Size = new Size(400, 470), BackColor = PanelBg, Visible = false };
            _user = DarkInput(AppConfig.Current?.LastUser ?? "");
            _pass = DarkInput("", password: true);
            var lblU = new Label { Text = "Kullanıcı adı", ForeColor = Theme.SidebarText, Font = Theme.Semi(9.5f), Location = new Point(0, 6), AutoSize = true };
            _user.Location = new Point(0, 32);
            var lblP = new Label { Text = "Şifre", ForeColor = Theme.SidebarText, Font = Theme.Semi(9.5f), Location = new Point(0, 100), AutoSize = true };
            _pass.Location = new Point(0, 126);
            var btnGo = new PosButton { Text = "Giriş Yap", Icon = Icons.Unlock, Style = BtnStyle.Primary, Location = new Point(0, 204), Size = new Size(400, 58), Font = Theme.Semi(12.5f) };
            btnGo.Click += (s, e) => TryPassword();
            var btnKb = new PosButton { Text = "Ekran Klavyesi", Icon = Icons.Keyboard, CustomColor = Theme.Hex("#1F2546"), Location = new Point(0, 274), Size = new Size(400, 50) };
            // Focuses the username's inner text box before opening the touch keyboard, so typed
            // keys land there.
            btnKb.Click += (s, e) => { Ui.Inner(_user)?.Focus(); Ui.OpenTouchKeyboard(); };
            _pwPanel.Controls.AddRange(new Control[] { lblU, _user, lblP, _pass, btnGo, btnKb });
            foreach (var tb in new[] { _user, _pass })
            {
                var inner = Ui.Inner(tb);
                if (inner != null)
                    inner.KeyDown += (s, e) =>
                    {
                        // Enter in the username box moves to the password box, and Enter in the
                        // password box submits. SuppressKeyPress stops the Enter key from also
                        // reaching the text box.
                        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (tb == _user) Ui.Inner(_pass)?.Focus(); else TryPassword(); }
                    };
            }
            content.Controls.Add(_pwPanel);

            _error = new Label
            {
                Location = new Point(0, 636), Size = new Size(400, 40), ForeColor = Theme.Hex("#FF7A93"),
                Font = Theme.Semi(10.5f), TextAlign = ContentAlignment.MiddleCenter, BackColor = PanelBg
            };
            content.Controls.Add(_error);

            tabs.SelectedChanged += t =>
            {
                bool pin = (int)t.Tag == 0;
                _pinPanel.Visible = pin; _pwPanel.Visible = !pin; _error.Text = "";
                // Focus is deferred with BeginInvoke so it runs after the panel becomes visible.
                // It goes to the username when that is empty, otherwise to the password.
                if (!pin) BeginInvoke(new Action(() => (string.IsNullOrEmpty(_user.Text) ? Ui.Inner(_user) : Ui.Inner(_pass))?.Focus()));
            };

            // close + settings buttons (top right)
            var close = new PosButton { Icon = Icons.Power, CustomColor = Theme.Hex("#1F2546"), Size = new Size(48, 48), Anchor = AnchorStyles.Top | AnchorStyles.Right, IconSize = 18 };
            // Both top buttons set Result and close the form, leaving the caller to act on it.
            close.Click += (s, e) => { Result = LoginResult.Exit; Close(); };
            var settings = new PosButton { Icon = Icons.Settings, CustomColor = Theme.Hex("#1F2546"), Size = new Size(48, 48), Anchor = AnchorStyles.Top | AnchorStyles.Right, IconSize = 18 };
            settings.Click += (s, e) => { Result = LoginResult.Settings; Close(); };
            _right.Controls.Add(close);
            _right.Controls.Add(settings);
            // The buttons sit 68 and 124 px from the right edge of the panel, recomputed on every
            // resize.
            _right.Resize += (s, e) => { close.Location = new Point(_right.Width - 68, 20); settings.Location = new Point(_right.Width - 124, 20); };

            // Invalidates only the bottom 260 px of the left area, where the time and date are
            // drawn, so the rest is not repainted each second.
            _clock.Tick += (s, e) => Invalidate(new Rectangle(0, Height - 260, Width - _right.Width, 260));
            _clock.Start();

            _shake.Tick += (s, e) =>
            {
                _shakeT++;
                // Moves the dots sideways by sin(t*1.3)*12, with the swing shrinking linearly to 0
                // over 24 ticks. At t=12 the swing is at most 6 px. After tick 25, about 400 ms,
                // the timer stops and the dots return to 0.
                _dots.Left = (int)(Math.Sin(_shakeT * 1.3) * 12 * Math.Max(0, 1 - _shakeT / 24.0));
                if (_shakeT > 24) { _shake.Stop(); _dots.Left = 0; }
            };

            KeyPress += (s, e) =>
            {
                // KeyPreview lets the form see keys first. Digits and backspace are forwarded to
                // the pad only while the PIN panel is visible.
                if (!_pinPanel.Visible) return;
                if (char.IsDigit(e.KeyChar)) _pad.Press(e.KeyChar.ToString());
                else if (e.KeyChar == '\b') _pad.Press("⌫");
            };
        }

        private static readonly Color PanelBg = Color.FromArgb(18, 22, 46);
        /// <summary>
        /// Styles both the InputBox and its inner text control in dark colors. If Ui.Inner returns
        /// null, only the outer box is styled.
        /// </summary>
        private static InputBox DarkInput(string text, bool password = false)
        {
            var tb = Ui.Input(text, password, 400);
            tb.Height = 50;
            tb.BackColor = Theme.Hex("#1A1F3D"); tb.ForeColor = Color.White;
            tb.BorderColorIdle = Theme.Hex("#2A3160"); tb.BorderColorMouseHover = Theme.Hex("#3A4380"); tb.BorderColorFocused = Theme.Primary;
            var inner = Ui.Inner(tb);
            if (inner != null) { inner.BackColor = Theme.Hex("#1A1F3D"); inner.ForeColor = Color.White; inner.Font = Theme.F(13f); }
            return tb;
        }

        private void PaintDots(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g);
            g.Clear(PanelBg);
            int count = 4, s = 22, gap = 26;
            // Four 22 px dots with 26 px gaps give 4*22+3*26 = 166 px. On a 400 px panel that
            // makes x0 = 117, so dot i sits at 117+48*i.
            int totalW = count * s + (count - 1) * gap;
            int x0 = (_dots.Width - totalW) / 2;
            Theme.DrawText(g, "PIN kodunuzu girin", Theme.F(10f), Theme.SidebarText, new RectangleF(0, 0, _dots.Width, 24), StringAlignment.Center, StringAlignment.Center);
            for (int i = 0; i < count; i++)
            {
                var r = new RectangleF(x0 + i * (s + gap), 36, s, s);
                // Dots are filled for each digit entered so far and drawn as outlines otherwise.
                if (i < _pad.Value.Length)
                    using (var b = new SolidBrush(Theme.Primary)) g.FillEllipse(b, r);
                else
                    using (var p = new Pen(Theme.Hex("#3A4380"), 2f)) g.DrawEllipse(p, r);
            }
        }

        private void TryPin()
        {
            if (_pad.Value.Length < 4) return;
            var pin = _pad.Value;
            // The pad is cleared before the login call, so every failed attempt starts from an
            // empty PIN.
            _pad.Value = "";
            try
            {
                var u = Session.LoginWithPin(pin);
                if (u != null) { Result = LoginResult.Success; Close(); return; }
                _error.Text = "PIN hatalı. Lütfen tekrar deneyin.";
            }
            catch (Exception ex) { _error.Text = "Bağlantı hatası: " + ex.Message; }
            _shakeT = 0; _shake.Start();
            SystemSounds.Hand.Play();
        }

        private void TryPassword()
        {
            try
            {
                // The username is trimmed and the password is not. Wrong credentials clear the
                // password, a connection error keeps it, and this path neither shakes nor plays a
                // sound.
                var u = Session.LoginWithPassword(_user.Text.Trim(), _pass.Text);
                if (u != null) { Result = LoginResult.Success; Close(); return; }
                _error.Text = "Kullanıcı adı veya şifre hatalı.";
                _pass.Text = "";
            }
            catch (Exception ex) { _error.Text = "Bağlantı hatası: " + ex.Message; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g);
            var area = new Rectangle(0, 0, Width - _right.Width, Height);
            if (_bg != null)
            {
                // Scales the image by the larger ratio so it covers the whole area, then centers
                // it and crops the overflow. For example, an area of 1400x1000 with an image of
                // 1920x1080 gives a scale of 0.926, so the image is 1777x1000 and drawn at x =
                // -188.
                float scale = Math.Max((float)area.Width / _bg.Width, (float)area.Height / _bg.Height);
                int w = (int)(_bg.Width * scale), h = (int)(_bg.Height * scale);
                g.DrawImage(_bg, new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
            }
            // An angle of 90 runs the gradient downward, from transparent to alpha 235 across the
            // bottom 420 px, which darkens the area behind the text.
            using (var br = new LinearGradientBrush(new Rectangle(0, area.Height - 420, area.Width, 421), Color.FromArgb(0, 10, 12, 30), Color.FromArgb(235, 10, 12, 30), 90f))
                g.FillRectangle(br, 0, area.Height - 420, area.Width, 421);
            // The text is placed relative to ft, 64 px above the bottom edge of the form.
            var left = 64; int ft = area.Height - 64;
            if (_logo != null) g.DrawImage(_logo, new Rectangle(left, ft - 236, 72, 72));
            Theme.DrawText(g, "TorraLia Pro", Theme.Font(34f, FontStyle.Bold), Color.White,
                new RectangleF(left, ft - 156, area.Width - left * 2, 60), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawText(g, AppSettings.RestaurantName + "  •  Restoran Yönetim Sistemi", Theme.F(13f), Theme.Hex("#C9CDE6"),
                new RectangleF(left + 4, ft - 100, area.Width - left * 2, 30), StringAlignment.Near, StringAlignment.Center);
            // The time and date are read on each paint, and the clock timer's invalidation keeps
            // them current. Month and day names follow the current culture.
            Theme.DrawText(g, DateTime.Now.ToString("HH:mm"), Theme.Font(40f, FontStyle.Bold), Color.White,
                new RectangleF(left, ft - 60, 200, 64), StringAlignment.Near, StringAlignment.Far);
            Theme.DrawText(g, DateTime.Now.ToString("dd MMMM yyyy, dddd"), Theme.F(12f), Theme.Hex("#C9CDE6"),
                new RectangleF(left + 170, ft - 44, 400, 40), StringAlignment.Near, StringAlignment.Far);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Brings the window to the foreground when shown, so key presses reach the form.
            Activate();
        }

        protected override void Dispose(bool disposing)
        {
            // The timers are created directly rather than through a components container, so they
            // are disposed here.
            if (disposing) { _clock.Dispose(); _shake.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

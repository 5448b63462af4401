using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI
{
    /// <summary>Ekranın sağ altında kısa süre görünen, odak çalmayan bildirimler; üst üste dizilir.</summary>
    public static class Toast
    {
        private static readonly List<ToastForm> Open = new List<ToastForm>();

        public static void Show(string message, ToastKind kind = ToastKind.Info) => Show(null, message, kind);

        /// <param name="longer">true: bildirim daha uzun süre ekranda kalır (sunucu bildirimleri vb.).</param>
        public static void Show(string title, string message, ToastKind kind = ToastKind.Info, bool longer = false)
        {
            var t = new ToastForm(title, message, kind, longer ? 10000 : 4500);
            t.FormClosed += (s, e) => { Open.Remove(t); Arrange(); t.Dispose(); };
            Open.Add(t);
            Arrange();
            t.Show();
        }

        /// <summary>Newest at the bottom right of the main window's screen, older ones above it.</summary>
        private static void Arrange()
        {
            var owner = Dlg.MainWindow ?? Form.ActiveForm;
            var wa = owner != null ? Screen.FromControl(owner).WorkingArea : Screen.PrimaryScreen.WorkingArea;
            int y = wa.Bottom - 20;
            for (int i = Open.Count - 1; i >= 0; i--)
            {
                y -= Open[i].Height;
                Open[i].Location = new Point(wa.Right - Open[i].Width - 20, y);
                y -= 10;
            }
        }
    }

    /// <summary>Tek bir bildirim penceresi: çerçevesiz, en üstte, etkinleşmeden gösterilir.</summary>
    public class ToastForm : Form
    {
        private readonly string _title, _message;
        private readonly Color _color;
        private readonly char _icon;
        private readonly Timer _timer = new Timer();

        public ToastForm(string title, string message, ToastKind kind, int durationMs)
        {
            _title = title; _message = message ?? "";
            switch (kind)
            {
                case ToastKind.Success: _color = Theme.Success; _icon = Icons.CheckBig; break;
                case ToastKind.Warning: _color = Theme.Warning; _icon = Icons.Warning; break;
                case ToastKind.Error: _color = Theme.Danger; _icon = Icons.Error; break;
                case ToastKind.Online: _color = Theme.Purple; _icon = Icons.Globe; break;
                default: _color = Theme.Info; _icon = Icons.Info; break;
            }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; TopMost = true;
            BackColor = Color.White;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            int w = 380, textW = w - 76;
            int msgH = TextRenderer.MeasureText(_message, Theme.F(10f), new Size(textW, 1000), TextFormatFlags.WordBreak).Height;
            Size = new Size(w, Math.Max(68, Math.Min(170, (_title != null ? 42 : 22) + msgH + 16)));
            Ui.Elipse(this, 14);
            Click += (s, e) => Close();
            _timer.Interval = durationMs;
            _timer.Tick += (s, e) => { _timer.Stop(); Close(); };
            _timer.Start();
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80 | 0x8; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(_color)) g.FillRectangle(b, 0, 0, 5, Height);
            var ic = new RectangleF(18, 14, 40, 40);
            Theme.FillRound(g, Theme.Lighten(_color, 0.88f), ic, 20);
            Icons.Draw(g, _icon, ic, _color, 20);
            float x = 70;
            if (_title == null)
            {
                Theme.DrawText(g, _message, Theme.Semi(10.5f), Theme.Text, new RectangleF(x, 8, Width - x - 12, Height - 16), StringAlignment.Near, StringAlignment.Center, true, true);
                return;
            }
            Theme.DrawText(g, _title, Theme.Semi(11f), Theme.Text, new RectangleF(x, 12, Width - x - 14, 24), StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, _message, Theme.F(10f), Theme.TextMuted, new RectangleF(x, 38, Width - x - 12, Height - 46), StringAlignment.Near, StringAlignment.Near, true, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

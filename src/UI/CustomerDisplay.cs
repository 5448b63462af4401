using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;

namespace TorraLia.UI
{
    /// <summary>Müşteri ekranı (ikinci monitör): beklerken reklam slaytları, sipariş alınırken adisyon + sağda reklam,
    /// ödemede tutarlar, sonunda teşekkür ve para üstü. Kasiyerin penceresinden odak almaz.</summary>
    public static class CustomerDisplay
    {
        enum Mode { Idle, Order, Payment, Thanks }

        /// <summary>
        /// At most one display form; Start replaces it and OnFormClosed clears it.
        /// </summary>
        static DisplayForm _form;

        /// <summary>Ayara göre ekranı açar/kapatır. preview=true ayar kapalı olsa da ana ekranda gösterir (tıklayınca kapanır).</summary>
        public static bool Start(bool preview)
        {
            // The old form is closed before a new one is built, so two displays never run at once.
            var old = _form;
            _form = null;
            old?.Close();
            var cfg = AppConfig.Current;
            // Returns false with no config, or when the display is off and this is not a preview.
            if (cfg == null || (!cfg.CustomerDisplay && !preview)) return false;
            var screens = Screen.AllScreens.Where(s => !s.Primary).ToList();
            // Preview uses the primary screen; otherwise the configured secondary is matched by
            // device name, else the first secondary. With no secondary screen nothing opens.
            var screen = preview ? Screen.PrimaryScreen : screens.FirstOrDefault(s => s.DeviceName == cfg.CustomerScreen) ?? screens.FirstOrDefault();
            if (screen == null) return false;
            _form = new DisplayForm(screen.Bounds, preview, cfg);
            _form.Show();
            return true;
        }

        public static void Idle()
        {
            // Teşekkür ekranı birkaç saniye kalır; sonra zamanlayıcı reklama döner.
            if (_form == null || _form.Mode == Mode.Thanks) return;
            _form.Set(Mode.Idle, null, 0);
        }

        public static void Order(DisplayOrder d)
        {
            // Order updates are ignored during payment and thanks so they cannot overwrite those
            // screens; an order with no lines goes back to idle.
            if (_form == null || _form.Mode == Mode.Payment || _form.Mode == Mode.Thanks) return;
            _form.Set(d.Lines.Count == 0 ? Mode.Idle : Mode.Order, d, 0);
        }

        /// <summary>
        /// Payment and thanks always apply when a form exists; without one they do nothing.
        /// </summary>
        public static void Payment(DisplayOrder d, decimal tendered) => _form?.Set(Mode.Payment, d, tendered);

        public static void Thanks(decimal change) => _form?.Set(Mode.Thanks, null, change);

        class DisplayForm : Form
        {
            public Mode Mode;
            DisplayOrder _order;
            decimal _amount;
            int _seconds, _slide;
            DateTime _thanksAt;
            Image _image;
            readonly bool _preview;
            readonly int _adSeconds;
            readonly List<string> _files;
            readonly List<Product> _suggested = new List<Product>();
            readonly Timer _timer = new Timer { Interval = 1000 };

            public DisplayForm(Rectangle bounds, bool preview, AppConfig cfg)
            {
                _preview = preview;
                // Each slide stays at least 3 seconds.
                _adSeconds = Math.Max(3, cfg.AdSeconds);
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
                ShowInTaskbar = false;
                TopMost = !preview;
                BackColor = Theme.Sidebar;
                DoubleBuffered = true;
                var dir = cfg.AdsFolderOrDefault;
                // Only image extensions are kept, compared case-insensitively and sorted by path
                // so slide order is stable.
                _files = Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f).ToList()
                    : new List<string>();
                // Klasör boşsa hazır tanıtım slaytı ve menüden günün önerileri gösterilir.
                if (_files.Count == 0)
                {
                    var ps = CatalogService.Products(true);
                    // Picks by day of year in steps of 7, so the choice holds all day: 10 products
                    // on day 45 give indexes 5, 2 and 9.
                    for (int i = 0; i < Math.Min(3, ps.Count); i++) _suggested.Add(ps[(DateTime.Today.DayOfYear + i * 7) % ps.Count]);
                }
                LoadSlide();
                _timer.Tick += (s, e) =>
                {
                    // The thanks screen returns to idle after 8 seconds, checked on the 1-second
                    // tick.
                    if (Mode == Mode.Thanks && (DateTime.Now - _thanksAt).TotalSeconds >= 8) { Mode = Mode.Idle; Invalidate(); }
                    // Slides advance every _adSeconds ticks but hold still during payment and
                    // thanks.
                    if (++_seconds % _adSeconds == 0 && Mode != Mode.Payment && Mode != Mode.Thanks) { _slide++; LoadSlide(); Invalidate(); }
                };
                _timer.Start();
                // Önizleme kapanınca ayarlardaki ekran geri açılır.
                if (preview) { Click += (s, e) => { Close(); Start(false); }; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { Close(); Start(false); } }; }
            }

            /// <summary>
            /// The form is not activated when shown, so the cashier's window keeps focus; the
            /// preview is activated so clicks and Escape reach it.
            /// </summary>
            protected override bool ShowWithoutActivation => !_preview;

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    // These styles apply only outside preview, matching ShowWithoutActivation.
                    if (!_preview) cp.ExStyle |= 0x08000000 | 0x80 | 0x8; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                    return cp;
                }
            }

            /// <summary>
            /// Callers pass null for modes that draw no order; entering thanks restarts its
            /// 8-second timer.
            /// </summary>
            public void Set(Mode mode, DisplayOrder d, decimal amount)
            {
                Mode = mode; _order = d; _amount = amount;
                if (mode == Mode.Thanks) _thanksAt = DateTime.Now;
                Invalidate();
            }

            void LoadSlide()
            {
                // The previous slide is disposed before the next loads; a file that fails leaves
                // no image, so the welcome slide is drawn.
                _image?.Dispose(); _image = null;
                if (_files.Count == 0) return;
                // Dosya kilitlenmesin diye bellekten okunur.
                try { _image = Image.FromStream(new MemoryStream(File.ReadAllBytes(_files[_slide % _files.Count]))); } catch { }
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                _timer.Dispose(); _image?.Dispose();
                // Cleared only if still current, so a form opened in its place by Start stays
                // registered.
                if (_form == this) _form = null;
                base.OnFormClosed(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                Theme.HighQuality(g);
                var r = ClientRectangle;
                // The bottom band is at least 48 px or 1/14 of the height; 1080 px gives about 77
                // px.
                float band = Math.Max(48, r.Height / 14f);
                var main = new RectangleF(0, 0, r.Width, r.Height - band);
                g.Clear(Theme.Sidebar);
                if (Mode == Mode.Idle) PaintSlide(g, main);
                else if (Mode == Mode.Order)
                {
                    // The order card takes the left 55% and slides the right 45%.
                    PaintOrder(g, new RectangleF(0, 0, main.Width * 0.55f, main.Height));
                    PaintSlide(g, new RectangleF(main.Width * 0.55f, 0, main.Width * 0.45f, main.Height));
                }
                else if (Mode == Mode.Payment) PaintPayment(g, main);
                else
                {
                    Theme.DrawText(g, "Teşekkür ederiz!", Theme.Font(main.Height / 12f, FontStyle.Bold), Color.White,
                        new RectangleF(0, main.Height * 0.25f, main.Width, main.Height * 0.2f), StringAlignment.Center);
                    if (_amount > 0)
                        Theme.DrawText(g, "Para üstü: " + Theme.Money(_amount), Theme.Semi(main.Height / 20f), Theme.Hex("#5EE39A"),
                            new RectangleF(0, main.Height * 0.48f, main.Width, main.Height * 0.12f), StringAlignment.Center);
                    Theme.DrawText(g, "Yine bekleriz", Theme.F(main.Height / 30f), Theme.SidebarText,
                        new RectangleF(0, main.Height * 0.64f, main.Width, main.Height * 0.08f), StringAlignment.Center);
                }
                // Alt bant: restoran adı ve telefonu
                var bandR = new RectangleF(0, r.Height - band, r.Width, band);
                using (var b = new SolidBrush(Theme.Primary)) g.FillRectangle(b, bandR);
                string phone = AppSettings.Get("RestaurantPhone", "");
                Theme.DrawText(g, AppSettings.RestaurantName + (phone.Length > 0 ? "   •   " + phone : ""), Theme.Semi(band / 3f), Color.White, bandR, StringAlignment.Center);
                if (_preview)
                    Theme.DrawText(g, "Önizleme • kapatmak için tıklayın", Theme.F(11f), Color.White, new RectangleF(16, bandR.Y, 400, band), StringAlignment.Near, StringAlignment.Center);
            }

            void PaintSlide(Graphics g, RectangleF r)
            {
                if (_image != null)
                {
                    // Görsel oranı korunarak alana sığdırılır.
                    float k = Math.Min(r.Width / _image.Width, r.Height / _image.Height);
                    // A 1920×1080 image in 800×600 gives k ≈ 0.417 and is drawn 800×450, with 75
                    // px above and below.
                    float w = _image.Width * k, h = _image.Height * k;
                    g.DrawImage(_image, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
                    return;
                }
                // Slide 0 is the welcome card, then one card per suggestion, cycling with _slide.
                var n = _suggested.Count + 1;
                int i = _slide % n;
                if (i == 0)
                {
                    Theme.DrawText(g, "Hoş geldiniz", Theme.F(r.Height / 18f), Theme.SidebarText, new RectangleF(r.X, r.Y + r.Height * 0.28f, r.Width, r.Height * 0.12f), StringAlignment.Center);
                    Theme.DrawText(g, AppSettings.RestaurantName, Theme.Font(r.Height / 11f, FontStyle.Bold), Color.White,
                        new RectangleF(r.X + 20, r.Y + r.Height * 0.4f, r.Width - 40, r.Height * 0.25f), StringAlignment.Center, StringAlignment.Center, false, true);
                    return;
                }
                var p = _suggested[i - 1];
                var card = new RectangleF(r.X + r.Width * 0.1f, r.Y + r.Height * 0.18f, r.Width * 0.8f, r.Height * 0.64f);
                Theme.FillRound(g, Theme.Hex(string.IsNullOrEmpty(p.Color) ? "#2A3160" : p.Color), card, 28);
                Theme.DrawText(g, "GÜNÜN ÖNERİSİ", Theme.Semi(card.Height / 16f), Color.White, new RectangleF(card.X, card.Y + card.Height * 0.08f, card.Width, card.Height * 0.15f), StringAlignment.Center);
                Theme.DrawText(g, p.Name, Theme.Font(card.Height / 9f, FontStyle.Bold), Color.White,
                    new RectangleF(card.X + 20, card.Y + card.Height * 0.28f, card.Width - 40, card.Height * 0.38f), StringAlignment.Center, StringAlignment.Center, false, true);
                Theme.DrawText(g, Theme.Money(p.Price), Theme.Font(card.Height / 10f, FontStyle.Bold), Color.White,
                    new RectangleF(card.X, card.Y + card.Height * 0.7f, card.Width, card.Height * 0.2f), StringAlignment.Center);
            }

            void PaintOrder(Graphics g, RectangleF r)
            {
                var card = new RectangleF(r.X + 24, r.Y + 24, r.Width - 36, r.Height - 48);
                Theme.FillRound(g, Color.White, card, 20);
                // Text size scales with card height, never below 11.
                float x = card.X + 28, w = card.Width - 56, y = card.Y + 20, fs = Math.Max(11f, card.Height / 40f);
                Theme.DrawText(g, _order.Title, Theme.Font(fs * 1.5f, FontStyle.Bold), Theme.Text, new RectangleF(x, y, w, fs * 2.6f), StringAlignment.Near, StringAlignment.Center, true);
                y += fs * 2.6f;
                Theme.DrawText(g, _order.Subtitle, Theme.F(fs), Theme.TextMuted, new RectangleF(x, y, w, fs * 1.8f), StringAlignment.Near, StringAlignment.Center, true);
                y += fs * 2.4f;
                float row = fs * 2.2f, foot = fs * 8f;
                // Sığmayan eski satırlar yukarıdan düşer; son eklenenler hep görünür.
                int fit = Math.Max(1, (int)((card.Bottom - foot - y) / row));
                foreach (var l in _order.Lines.Skip(Math.Max(0, _order.Lines.Count - fit)))
                {
                    Theme.DrawText(g, l.Quantity.ToString("0.##") + " ×  " + l.ProductName, Theme.Semi(fs), Theme.Text, new RectangleF(x, y, w - 160, row), StringAlignment.Near, StringAlignment.Center, true);
                    Theme.DrawText(g, l.IsComplimentary ? "İkram" : Theme.Money(l.LineTotal), Theme.Semi(fs), Theme.Text, new RectangleF(x + w - 160, y, 160, row), StringAlignment.Far);
                    y += row;
                }
                // The totals are anchored to the card bottom whatever the number of lines.
                y = card.Bottom - foot;
                using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, x, y, x + w, y);
                y += fs * 0.6f;
                void Line(string label, decimal v, Color c)
                {
                    Theme.DrawText(g, label, Theme.F(fs), Theme.TextMuted, new RectangleF(x, y, w / 2, fs * 1.9f));
                    Theme.DrawText(g, Theme.Money(v), Theme.Semi(fs), c, new RectangleF(x + w / 2, y, w / 2, fs * 1.9f), StringAlignment.Far);
                    y += fs * 1.9f;
                }
                // The discount is shown as a negative amount.
                if (_order.Discount > 0) Line("İndirim", -_order.Discount, Theme.Danger);
                if (_order.Paid > 0) Line("Ödenen", _order.Paid, Theme.Success);
                var total = new RectangleF(card.X + 12, card.Bottom - fs * 3.6f - 12, card.Width - 24, fs * 3.6f);
                Theme.FillRound(g, Theme.Sidebar, total, 14);
                // Reads KALAN instead of TOPLAM once part is paid.
                Theme.DrawText(g, _order.Paid > 0 ? "KALAN" : "TOPLAM", Theme.Semi(fs * 1.1f), Theme.SidebarText, new RectangleF(total.X + 20, total.Y, 200, total.Height));
                Theme.DrawText(g, Theme.Money(_order.Remaining), Theme.Font(fs * 1.7f, FontStyle.Bold), Color.White, new RectangleF(total.X, total.Y, total.Width - 20, total.Height), StringAlignment.Far);
            }

            void PaintPayment(Graphics g, RectangleF r)
            {
                float fs = r.Height / 28f, y = r.Height * 0.14f, x = r.Width * 0.2f, w = r.Width * 0.6f;
                Theme.DrawText(g, _order.Title, Theme.Semi(fs), Theme.SidebarText, new RectangleF(x, y, w, fs * 2.4f), StringAlignment.Center);
                y += fs * 3.2f;
                void Line(string label, decimal v, Color c, float size)
                {
                    Theme.DrawText(g, label, Theme.F(size), Theme.SidebarText, new RectangleF(x, y, w / 2, size * 2.2f));
                    Theme.DrawText(g, Theme.Money(v), Theme.Font(size, FontStyle.Bold), c, new RectangleF(x + w / 2, y, w / 2, size * 2.2f), StringAlignment.Far);
                    y += size * 2.4f;
                }
                Line("Toplam", _order.Total, Color.White, fs);
                if (_order.Paid > 0) Line("Ödenen", _order.Paid, Theme.Hex("#5EE39A"), fs);
                Line("Kalan", _order.Remaining, Theme.Primary, fs * 1.5f);
                if (_amount > 0) Line("Alınacak tutar", _amount, Color.White, fs);
                // Change shows only when the tendered amount exceeds a positive remainder:
                // remaining 85 and tendered 100 give 15.
                if (_amount > _order.Remaining && _order.Remaining > 0) Line("Para üstü", _amount - _order.Remaining, Theme.Hex("#5EE39A"), fs);
            }
        }
    }
}

/*
 * Builds a settings page from a fixed header, a scroll area of stacked sections and an optional
 * button footer. Scrolling is done by hand: DoLayout asks each section for its height at the
 * current width and places it at a negative offset. The wheel, mouse drags and focus changes all
 * go through ScrollBy, which clamps the offset and lays out again. Sections keep a back-reference
 * to the sheet so focused inputs scroll into view and clicks that end a drag are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    // Kaydırılabilir tek sütun düzen. Bölümler en fazla sabit bir genişlikte,
    // sola hizalı olarak alt alta dizilir.
    public class SettingsSheet : Panel
    {
        private const int MaxContentWidth = 1100;
        private const int SectionGap = 16;
        private readonly Panel _scroll;
        private readonly Panel _footer;
        private readonly FlowLayoutPanel _buttons;
        private bool _layingOut;
        private int _offset, _contentH;
        private bool _down, _dragging;
        private int _downY, _downOffset;
        private readonly List<Control> _items = new List<Control>();

        public SettingsSheet(string title, string desc, char icon)
        {
            BackColor = Theme.Bg;
            var head = new PaintPanel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Bg };
            head.Paint += (s, e) =>
            {
                var g = e.Graphics; Theme.HighQuality(g); g.Clear(Theme.Bg);
                var iconR = new RectangleF(2, 10, 46, 46);
                Theme.FillRound(g, Theme.PrimarySoft, iconR, 14);
                Icons.Draw(g, icon, iconR, Theme.Primary, 20);
                Theme.DrawText(g, title, Theme.Font(15, FontStyle.Bold), Theme.Text, new RectangleF(62, 8, head.Width - 70, 28), StringAlignment.Near, StringAlignment.Center, true, false);
                Theme.DrawText(g, desc, Theme.F(9.5f), Theme.TextMuted, new RectangleF(63, 36, head.Width - 70, 22), StringAlignment.Near, StringAlignment.Center, true, false);
            };

            _scroll = new PaintPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _scroll.Resize += (s, e) => DoLayout();
            // One wheel notch (Delta 120) scrolls 80 pixels. Integer division drops partial
            // deltas, so a Delta of 60 scrolls nothing.
            _scroll.MouseWheel += (s, e) => ScrollBy(-e.Delta / 120 * 80);
            _scroll.Paint += PaintThumb;
            Drag(_scroll);

            _footer = new Panel { Dock = DockStyle.Bottom, Height = 0, BackColor = Theme.Bg };
            _footer.Paint += (s, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, _footer.Width, 0); };
            _buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 12, 0, 0), WrapContents = false };
            _footer.Controls.Add(_buttons);

            // Docking is processed from the back of the z-order, so the header and footer added
            // later claim their edges first and the filling scroll area gets what remains.
            Controls.Add(_scroll);
            Controls.Add(_footer);
            Controls.Add(head);
        }

        public SettingsSection Section(string title, string desc = null, char icon = '\0', Color? accent = null)
        {
            var s = new SettingsSection { Title = title, Desc = desc, Icon = icon, Accent = accent ?? Theme.Primary, Sheet = this };
            _items.Add(s); _scroll.Controls.Add(s); Drag(s); DoLayout();
            return s;
        }
        /// <summary>
        /// Stays true after a drag until the next left press, so a click that arrives with the
        /// release ending a drag can be recognised.
        /// </summary>
        internal bool WasDrag => _dragging;
        internal void Reveal(Control c)
        {
            // Converts the control's position to scroll-area coordinates and scrolls just enough
            // to keep an 8 pixel margin. For example, in a 500 high view a 40 high control at y
            // 480 ends at 520, past 492, so the view scrolls by 28.
            int y = _scroll.PointToClient(c.PointToScreen(Point.Empty)).Y;
            if (y < 8) ScrollBy(y - 8);
            else if (y + c.Height > _scroll.Height - 8) ScrollBy(y + c.Height - _scroll.Height + 8);
        }
        private void ScrollBy(int dy)
        {
            // The offset stays between 0 and content height minus view height; content 1200 in a
            // 500 view allows 0 to 700. An unchanged value skips the relayout.
            int max = Math.Max(0, _contentH - _scroll.Height);
            int v = Math.Max(0, Math.Min(max, _offset + dy));
            if (v == _offset) return;
            _offset = v; DoLayout(); _scroll.Invalidate();
        }

        private void Drag(Control c)
        {
            // Screen coordinates are used because DoLayout moves the sections under the cursor
            // during a drag, which would shift any client-relative position.
            c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _down = true; _dragging = false; _downY = Cursor.Position.Y; _downOffset = _offset; } };
            c.MouseMove += (s, e) =>
            {
                if (!_down) return;
                int dy = Cursor.Position.Y - _downY;
                // A drag starts only after more than 8 pixels of movement and only when content
                // overflows. The offset then becomes the press-time offset minus the movement, so
                // pressing at offset 300 and moving down 50 gives 250.
                if (!_dragging && Math.Abs(dy) > 8 && _contentH > _scroll.Height) _dragging = true;
                if (_dragging) ScrollBy(_downOffset - dy - _offset);
            };
            c.MouseUp += (s, e) => _down = false;
        }

        private void PaintThumb(object sender, PaintEventArgs e)
        {
            // The thumb is drawn only when content overflows. Its track is the view less 4 pixels
            // at each end, and its length follows the visible share, with a minimum of 40. For
            // example, a 500 high view over 1000 of content gives a 246 long thumb, drawn at y 127
            // when the offset is 250 of 500.
            if (_contentH <= _scroll.Height) return;
            Theme.HighQuality(e.Graphics);
            float view = _scroll.Height - 8;
            float h = Math.Max(40f, view * _scroll.Height / _contentH);
            float y = 4f + (view - h) * _offset / Math.Max(1, _contentH - _scroll.Height);
            Theme.FillRound(e.Graphics, Theme.Alpha(Theme.TextMuted, 90), new RectangleF(_scroll.Width - 5, y, 4, h), 2);
        }

        // Verilen denetim içerik alanını tek başına kaplasın
        public void FillWith(Control c)
        {
            // The replacement is brought to the front of the z-order so it docks last and fills
            // only the space left between header and footer.
            _scroll.Visible = false;
            c.Dock = DockStyle.Fill;
            Controls.Add(c);
            c.BringToFront();
        }

        // Sayfanın altındaki sabit buton satırı
        public void Footer(params Control[] buttons)
        {
            // The footer starts at zero height and is opened by the first call; further calls
            // append more buttons, each with a 12 pixel right margin.
            _footer.Height = 76;
            foreach (var b in buttons) { b.Margin = new Padding(0, 0, 12, 0); _buttons.Controls.Add(b); }
        }

        public void DoLayout()
        {
            // A nested call made while a layout is running returns at once instead of starting a
            // second pass.
            if (_layingOut) return;
            _layingOut = true;
            try
            {
                // Section width is the scroll area's client width less 12, clamped to 420..1100.
                // So 900 gives 888, 1500 gives 1100, and 300 gives 420, which is wider than the
                // view.
                int width = Math.Max(420, Math.Min(MaxContentWidth, _scroll.ClientSize.Width - 12));
                var heights = new List<int>();
                int total = 0;
                foreach (var c in _items)
                {
                    int h = c is SettingsSection s ? s.Measure(width) : c.Height;
                    heights.Add(h); total += h + SectionGap;
                }
                _contentH = total;
                // The offset is clamped again because the content may have shrunk, or the view
                // grown, since the offset was set.
                _offset = Math.Max(0, Math.Min(Math.Max(0, _contentH - _scroll.Height), _offset));
                int y = -_offset;
                _scroll.SuspendLayout();
                for (int i = 0; i < _items.Count; i++)
                {
                    _items[i].SetBounds(0, y, width, heights[i]);
                    y += heights[i] + SectionGap;
                }
                _scroll.ResumeLayout(false);
                _scroll.Invalidate();
            }
            finally { _layingOut = false; }
        }
    }

    /// <summary>
    /// A rounded card of rows, each holding a title, a description and an optional input. Measure
    /// computes every row's rectangles and positions the inputs, so painting and clicks rely on it
    /// having run at the current width.
    /// </summary>
    public class SettingsSection : RoundPanel
    {
        private const int PadX = 24, RowPad = 14, Gap = 32;
        private class Row { public string Title, Desc; public Control Input; public bool Block, Fill; public int Top, Height; public RectangleF TitleR, DescR; }
        private readonly List<Row> _rows = new List<Row>();
        private int _headH;
        public string Title { get; set; }
        public string Desc { get; set; }
        public char Icon { get; set; }
        public Color Accent { get; set; } = Theme.Primary;
        internal SettingsSheet Sheet { get; set; }

        public SettingsSection() { Padding = new Padding(0); Shadow = 4; }

        public T Add<T>(string title, string desc, T input) where T : Control
        {
            _rows.Add(new Row { Title = title, Desc = desc, Input = input });
            Attach(input); return input;
        }

        public T Block<T>(string title, string desc, T input, bool fill = true) where T : Control
        {
            _rows.Add(new Row { Title = title, Desc = desc, Input = input, Block = true, Fill = fill });
            Attach(input); return input;
        }

        private void Attach(Control input)
        {
            // A null input is not added to the controls, and Measure then lays that row out as
            // text only.
            if (input == null) return;
            Controls.Add(input);
            // Odaklanan denetimi görünür alana kaydırır.
            input.Enter += (s, e) => Sheet?.Reveal(input);
        }

        public void Note(string text) { _rows.Add(new Row { Desc = text, Block = true }); }

        private static readonly Bitmap MeasureBmp = new Bitmap(1, 1);
        /// <summary>
        /// Measures wrapped text height on a shared 1x1 bitmap's graphics, with a wrap width of at
        /// least 40 and the result rounded up. Empty text takes no space.
        /// </summary>
        private static float TextH(string s, Font f, float w)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            using (var g = Graphics.FromImage(MeasureBmp))
                return (float)Math.Ceiling(g.MeasureString(s, f, (int)Math.Max(40, w)).Height);
        }

        // Satırları verilen genişlikte düzenler; bölümün toplam yüksekliğini döndürür
        public int Measure(int width)
        {
            // The inner width removes the shadow and 24 pixels of padding on each side. The header
            // takes 8 pixels without a title, 62 with a title only and 76 with a description.
            int innerW = width - Shadow - 48;
            _headH = Title == null ? 8 : string.IsNullOrEmpty(Desc) ? 62 : 76;
            int y = _headH;
            foreach (var r in _rows)
            {
                // A row falls back to block layout when the text beside its input would get less
                // than 240 pixels. For example, width 420 with shadow 4 gives inner width 368, and
                // a 120 wide input leaves 368 - 120 - 32 = 216, so the input goes below the text.
                bool block = r.Block || r.Input == null || innerW - r.Input.Width - Gap < 240;
                float labelW = block ? innerW : innerW - r.Input.Width - Gap;
                float th = TextH(r.Title, Theme.Semi(10.5f), labelW), dh = TextH(r.Desc, Theme.F(9.5f), labelW);
                r.Top = y;
                r.TitleR = new RectangleF(26, y + RowPad, labelW, th);
                r.DescR = new RectangleF(26, y + RowPad + th + (th > 0 ? 2 : 0), labelW, dh);
                float textH = th + dh + (th > 0 && dh > 0 ? 2 : 0);
                // Text-only rows get 14 pixels above and below. Block rows put the input 10 pixels
                // under the text, stretched to the inner width when Fill is set.
                if (r.Input == null) r.Height = (int)textH + 28;
                else if (block)
                {
                    if (r.Fill) r.Input.Width = innerW;
                    int iy = y + RowPad + (int)textH + (textH > 0 ? 10 : 0);
                    r.Input.Location = new Point(26, iy);
                    r.Height = iy - y + r.Input.Height + RowPad;
                }
                else
                {
                    // Inline rows are as tall as the taller of text and input, plus padding. The
                    // input is right-aligned and vertically centered, and shorter text is shifted
                    // down to center beside it.
                    r.Height = (int)Math.Max(textH, r.Input.Height) + 28;
                    r.Input.Location = new Point(width - Shadow - PadX - r.Input.Width, y + (r.Height - r.Input.Height) / 2);
                    if (textH < r.Input.Height) { float sh = (r.Input.Height - textH) / 2f; r.TitleR.Y += sh; r.DescR.Y += sh; }
                }
                y += r.Height;
            }
            Invalidate();
            return y + 10 + Shadow;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            float right = Width - Shadow - PadX;
            if (Title != null)
            {
                float x = 24;
                if (Icon != 0)
                {
                    var badge = new RectangleF(24, 16, 38, 38);
                    Theme.FillRound(g, Theme.Lighten(Accent, 0.88f), badge, 11);
                    Icons.Draw(g, Icon, badge, Accent, 16);
                    x += 52;
                }
                Theme.DrawText(g, Title, Theme.Semi(12.5f), Theme.Text, new RectangleF(x, string.IsNullOrEmpty(Desc) ? 16 : RowPad, right - x, 38 - (string.IsNullOrEmpty(Desc) ? 0 : RowPad)), StringAlignment.Near, StringAlignment.Center, true, false);
                if (!string.IsNullOrEmpty(Desc)) Theme.DrawText(g, Desc, Theme.F(9.5f), Theme.TextMuted, new RectangleF(x, 40, right - x, 22), StringAlignment.Near, StringAlignment.Center, true, false);
            }
            using (var pen = new Pen(Theme.Border))
                foreach (var r in _rows)
                {
                    // Each row gets a separator at its top, except the first row of an untitled
                    // section, so such a card does not open with a line.
                    if (Title != null || r != _rows[0]) g.DrawLine(pen, 24, r.Top, right, r.Top);
                    if (r.Title != null) Theme.DrawText(g, r.Title, Theme.Semi(10.5f), Enabled ? Theme.Text : Theme.TextLight, r.TitleR, StringAlignment.Near, StringAlignment.Near, false, true);
                    if (r.Desc != null) Theme.DrawText(g, r.Desc, Theme.F(9.5f), Theme.TextMuted, r.DescR, StringAlignment.Near, StringAlignment.Near, false, true);
                }
        }

        // Satırın tamamına tıklamak anahtarı açar/kapatır
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A click in a row's vertical band flips that row's enabled Toggle, unless the press
            // was part of a drag scroll.
            if (Sheet?.WasDrag ?? false) return; // Sürükleyerek kaydırma anahtarı değiştirmez
            foreach (var r in _rows)
                if (r.Input is Toggle t && t.Enabled && e.Y >= r.Top && e.Y < r.Top + r.Height) { t.Value = !t.Value; break; }
        }
    }
}

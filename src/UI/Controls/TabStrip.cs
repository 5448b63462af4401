/*
 * Provides two owner-drawn selection controls. TabStrip keeps its tabs and their measured
 * rectangles in two parallel lists, which Measure rebuilds whenever the tabs, a badge, the size or
 * the handle changes. One horizontal offset, _scroll, is added in hit testing and subtracted
 * through a transform in painting, so clicks and drawing stay aligned. Mouse handling tells a
 * drag, which scrolls, from a click, which selects. SelectBox shows its current item or a
 * placeholder. When clicked, it opens a borderless popup form holding an ItemView, and writes the
 * picked item back through SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Kaydırılabilir sekme şeridi.</summary>
    public class TabStrip : Control
    {
        readonly List<Tab> _tabs = new List<Tab>();
        /// <summary>
        /// Holds one rectangle per tab in unscrolled content coordinates, rebuilt only by Measure.
        /// </summary>
        readonly List<RectangleF> _rects = new List<RectangleF>();
        /// <summary>
        /// Becomes -1 when SetTabs leaves no tabs.
        /// </summary>
        int _selected = 0;
        int _scroll = 0;
        int _hover = -1;
        /// <summary>
        /// The press position and the scroll offset at that moment are recorded so that a drag can
        /// scroll relative to where it began.
        /// </summary>
        int _downX; int _downScroll; bool _down; bool _drag;
        public event Action<Tab> SelectedChanged;

        /// <summary>true: yumuşak pill'ler; false: alt çizgi sekmeleri.</summary>
        public bool Pills { get; set; } = true;
        public int ItemPadding { get; set; } = 22;

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 48;
            Font = Theme.Semi(11f);
            BackColor = Theme.Bg;
        }

        public IReadOnlyList<Tab> Tabs => _tabs;
        /// <summary>
        /// Returns null when nothing valid is selected.
        /// </summary>
        public Tab SelectedTab => _selected >= 0 && _selected < _tabs.Count ? _tabs[_selected] : null;
        public int SelectedIndex
        {
            get => _selected;
            set
            {
                // Out-of-range values and the current index are ignored, so SelectedChanged fires
                // only on a real change.
                if (value < 0 || value >= _tabs.Count || value == _selected) return;
                _selected = value; Invalidate();
                SelectedChanged?.Invoke(_tabs[value]);
            }
        }

        /// <summary>
        /// SelectedChanged is not raised here, even if the selected index moves.
        /// </summary>
        public void SetTabs(IEnumerable<Tab> tabs, bool keepSelection = true)
        {
            object old = SelectedTab?.Tag;
            _tabs.Clear(); _tabs.AddRange(tabs);
            // The old selection is found again by matching Tag with Equals. For example, if the
            // old tag now sits at index 2, the selection becomes 2; if it is not found, the
            // selection falls back to 0, or to -1 when the list is empty.
            int idx = keepSelection && old != null ? _tabs.FindIndex(t => Equals(t.Tag, old)) : -1;
            _selected = idx >= 0 ? idx : (_tabs.Count > 0 ? 0 : -1);
            Measure(); Invalidate();
        }

        /// <summary>Sekmenin sayı rozetini günceller (ör. "3" veya "").</summary>
        public void SetBadge(object tag, string badge)
        {
            var t = _tabs.FirstOrDefault(x => Equals(x.Tag, tag));
            // An unknown tag, or a badge equal to the current one, causes no remeasure or repaint.
            if (t != null && t.Badge != badge) { t.Badge = badge; Measure(); Invalidate(); }
        }

        void Measure()
        {
            _rects.Clear();
            using (var g = CreateGraphics())
            {
                float x = 0;
                foreach (var t in _tabs)
                {
                    // Each tab is as wide as its text, plus ItemPadding on both sides, plus 30
                    // when it has a badge. For example, text 60 wide with padding 22 and a badge
                    // gives 134, and the next tab starts 142 further right.
                    float tw = g.MeasureString(t.Text, Font).Width + ItemPadding * 2
                             + (string.IsNullOrEmpty(t.Badge) ? 0 : 30);
                    // Tabs are inset 4 pixels from the top and bottom of the control.
                    _rects.Add(new RectangleF(x, 4, tw, Height - 8));
                    x += tw + 8;
                }
            }
            // Clamps the offset after the content shrinks, so it cannot point past the last tab.
            _scroll = Math.Min(_scroll, MaxScroll);
        }
        /// <summary>
        /// The content's right edge minus the visible width, plus a 4-pixel margin, and never
        /// negative. For example, a last tab ending at 700 in a 500-wide strip gives 204.
        /// </summary>
        int MaxScroll => _rects.Count == 0 ? 0 : Math.Max(0, (int)_rects.Last().Right - Width + 4);
        /// <summary>
        /// Adds _scroll to the point to convert it to content coordinates before testing each
        /// rectangle.
        /// </summary>
        int Hit(Point p) { for (int i = 0; i < _rects.Count; i++) if (_rects[i].Contains(p.X + _scroll, p.Y)) return i; return -1; }

        // Dokun-kaydır: sürükleme seçim yapmaz.
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; _drag = false; _downX = e.X; _downScroll = _scroll; base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The pointer must move more than 8 pixels to become a drag. Once set, the drag lasts
            // until mouse up.
            if (_down && Math.Abs(e.X - _downX) > 8) _drag = true;
            // Content follows the pointer: moving right lowers the offset. The result is clamped
            // to 0..MaxScroll.
            if (_drag) { _scroll = Math.Max(0, Math.Min(MaxScroll, _downScroll - (e.X - _downX))); Invalidate(); }
            else { int h = Hit(e.Location); if (h != _hover) { _hover = h; Invalidate(); } }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Selection happens only on a release that was not a drag, using the tab under the
            // release point.
            if (!_drag) { int i = Hit(e.Location); if (i >= 0) SelectedIndex = i; }
            _down = false; _drag = false; base.OnMouseUp(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Scrolls by half the wheel delta, so a standard 120 notch moves 60 pixels.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll - e.Delta / 2)); Invalidate(); base.OnMouseWheel(e); }
        /// <summary>
        /// Rectangle heights and MaxScroll depend on the size. Measure needs the handle for
        /// CreateGraphics, hence the guard.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (IsHandleCreated) Measure(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Measure(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(BackColor);
            // Drawing in content coordinates through this transform mirrors the _scroll added in
            // Hit.
            g.TranslateTransform(-_scroll, 0);
            // Both counts bound the loop, so lists briefly out of sync cannot index past either
            // one.
            for (int i = 0; i < _tabs.Count && i < _rects.Count; i++)
            {
                Tab t = _tabs[i];
                RectangleF r = _rects[i];
                Color col = t.Color ?? Theme.Primary;
                bool on = i == _selected;
                if (Pills)
                {
                    Color fill = on ? col : (i == _hover ? Theme.Lighten(col, 0.85f) : Theme.Surface);
                    Theme.FillRound(g, fill, r, r.Height / 2);
                    if (!on) Theme.DrawRound(g, Theme.Border, r, r.Height / 2, 1f);
                    // Rozet (varsa) için metin alanını daralt.
                    RectangleF tr = r;
                    // The text area shrinks by 26 pixels, while Measure reserved 30 for the badge.
                    if (!string.IsNullOrEmpty(t.Badge)) tr.Width -= 26;
                    Theme.DrawText(g, t.Text, Font, on ? Color.White : Theme.Text, tr,
                        StringAlignment.Center, StringAlignment.Center, endEllipsis: true);
                    if (!string.IsNullOrEmpty(t.Badge))
                    {
                        // The 26×20 badge ends 8 pixels inside the right edge (34 − 26) and is
                        // centred vertically.
                        var br = new RectangleF(r.Right - 34, r.Y + (r.Height - 20) / 2, 26, 20);
                        Theme.Pill(g, t.Badge, Theme.F(8.5f, true),
                            on ? Color.White : Theme.Danger, on ? col : Color.White, br);
                    }
                }
                else
                {
                    Theme.DrawText(g, t.Text, Font, on ? col : Theme.TextMuted, r,
                        StringAlignment.Center, StringAlignment.Center, endEllipsis: true);
                    // The selected tab gets a 3-pixel underline along its bottom, inset 14 pixels
                    // on each side.
                    if (on) Theme.FillRound(g, col, new RectangleF(r.X + 14, r.Bottom - 3, r.Width - 28, 3), 1.5f);
                }
            }
        }

        /// <summary>
        /// Tag identifies a tab for selection restore and badge updates. A null Color falls back to
        /// Theme.Primary.
        /// </summary>
        public class Tab { public string Text; public object Tag; public Color? Color; public string Badge; }
    }

    /// <summary>Açılır listeli seçim kutusu; görüntülenecek metin için Display verilebilir.</summary>
    public class SelectBox : Control
    {
        List<object> _items = new List<object>();
        object _selected;
        bool _hover;
        public event Action SelectedChanged;

        /// <summary>
        /// The default shows ToString, or an empty string for null.
        /// </summary>
        public Func<object, string> Display { get; set; } = o => o?.ToString() ?? "";
        public string Placeholder { get; set; } = "Seçiniz";

        public SelectBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(260, 42);
            Font = Theme.F(11f);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Replaces the items without clearing the selection, which therefore may no longer be in
        /// the list.
        /// </summary>
        public void SetItems<T>(IEnumerable<T> items) { _items = new List<object>(items.Cast<object>()); Invalidate(); }
        public IReadOnlyList<object> Items => _items;
        public object SelectedItem
        {
            get => _selected;
            // Fires SelectedChanged even when the same item is assigned again.
            set { _selected = value; Invalidate(); SelectedChanged?.Invoke(); }
        }
        /// <summary>
        /// No match selects null, which shows the placeholder.
        /// </summary>
        public void SelectWhere(Func<object, bool> pred) { SelectedItem = _items.FirstOrDefault(pred); }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (_items.Count == 0) return;
            // A 1-pixel padding over the Border colour frames the popup. The popup copies the
            // owner form's TopMost so it is not hidden behind it.
            var popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual, BackColor = Theme.Border, Padding = new Padding(1),
                TopMost = FindForm()?.TopMost ?? false,
            };
            var list = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, Gap = 2, Pad = new Padding(6),
                BackColor = Color.White, RowHeight = _ => 46,
                Selected = _selected,
                Painter = (g, r, o, st) =>
                {
                    Color bg = st.Selected ? Theme.PrimarySoft : (st.Hover ? Theme.SurfaceAlt : Color.White);
                    Theme.FillRound(g, bg, r, 8);
                    Theme.DrawText(g, Display(o), st.Selected ? Theme.Semi(11f) : Theme.F(11f),
                        st.Selected ? Theme.PrimaryDark : Theme.Text,
                        new RectangleF(r.X + 14, r.Y, r.Width - 28, r.Height), StringAlignment.Near, StringAlignment.Center);
                    if (st.Selected) Icons.Draw(g, Icons.Check, new RectangleF(r.Right - 36, r.Y, 30, r.Height), Theme.Primary, 16f);
                },
            };
            popup.Controls.Add(list);
            list.SetItems(_items);
            Point loc = PointToScreen(new Point(0, Height + 4));
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Each row takes 48 pixels (46 plus a gap of 2), plus 14 for padding, capped at 380.
            // For example, five items give 254.
            int hgt = Math.Min(380, _items.Count * 48 + 14);
            // If the list would run below the screen's working area, it opens above the control
            // instead.
            if (loc.Y + hgt > wa.Bottom) loc.Y = PointToScreen(Point.Empty).Y - hgt - 4;
            popup.Bounds = new Rectangle(loc.X, loc.Y, Math.Max(Width, 220), hgt);
            // Picking an item or switching away closes the popup. Closing disposes it, so each
            // click builds a new one.
            list.ItemClick += o => { SelectedItem = o; popup.Close(); };
            popup.Deactivate += (s, a) => popup.Close();
            popup.FormClosed += (s, a) => popup.Dispose();
            popup.Show(FindForm());
            list.ScrollIntoView(_selected);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Theme.Surface));
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Enabled ? Color.White : Theme.SurfaceAlt, r, 8);
            Theme.DrawRound(g, _hover ? Theme.Primary : Theme.Border, r, 8, 1.2f);
            // A null selection shows Placeholder in the lighter colour.
            string text = _selected == null ? Placeholder : Display(_selected);
            Theme.DrawText(g, text, Font, _selected == null ? Theme.TextLight : Theme.Text,
                new RectangleF(12, 0, Width - 44, Height), StringAlignment.Near, StringAlignment.Center);
            Icons.Draw(g, Icons.ChevronDown, new RectangleF(Width - 36, 0, 28, Height), Theme.TextMuted, 13f);
        }
    }
}

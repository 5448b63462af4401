/*
 * Lays out a list of arbitrary objects as fixed-height grid tiles or variable-height rows, draws
 * each one through the caller's Painter delegate, and turns mouse input into hover, press, click,
 * long-press, drag scrolling and wheel scrolling. SetItems replaces the items and carries Selected
 * and CheckedItems over by KeyOf. Relayout then builds one rectangle per item in content
 * coordinates and re-clamps the scroll offset. The mouse handlers share _pressed, _dragging,
 * _mouseDown and _longFired: a press arms the long-press timer, vertical movement past 8 px turns
 * it into a drag, and release either starts kinetic scrolling or raises the click events. Layout
 * properties are plain auto-properties, so Relayout has to be called after changing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorraLia.UI.Controls;

/// <summary>
/// Universal scrollable item list:
///   • Grid mode  — fixed-min-width tiles, Columns adapts to width
///   • List mode  — single column, per-item height
///   • Tile content is fully custom via Painter
///   • Selected  — single-click selects; stays put when the mouse leaves
///   • MultiSelect — click toggles + running CheckedItems set (list selection)
///   • Long-press — fires ItemLongPress after ~600 ms (finger-friendly quick
///     actions that also work with the mouse)
///   • Touch drag-scroll with kinetic toss; wheel scroll
///   • Overlay scrollbar appears only while there is overflow
/// Painter receives (g, tileRect, item, state) where tileRect is in content
/// coordinates; scrolling and the press-down scale are applied by the control.
/// </summary>
public class ItemView : Control
{
    public bool GridMode { get; set; } = true;
    public int TileMinWidth { get; set; } = 150;
    public int TileHeight { get; set; } = 100;
    public int Columns { get; set; }                  // 0 = auto from width
    public int Gap { get; set; } = 12;
    public Padding Pad { get; set; } = new(12);
    public Func<object, int> RowHeight { get; set; } = _ => 56; // list mode
    public Action<Graphics, Rectangle, object, ItemState> Painter { get; set; }
    public string EmptyText { get; set; } = "Kayıt yok";
    public char EmptyIcon { get; set; } = Icons.Info;
    public bool MultiSelect { get; set; }
    public bool SelectOnClick { get; set; } = true;
    /// <summary>
    /// Setting this does not repaint, and painting compares it to items through KeyOf, so a fresh
    /// instance with the same key still shows as selected.
    /// </summary>
    public object Selected { get; set; }

    /// <summary>
    /// Holds item instances, not keys. Clicks toggle them only in MultiSelect mode, and SetItems
    /// swaps them for the matching new instances.
    /// </summary>
    public HashSet<object> CheckedItems { get; } = new();
    public Func<object, object> KeyOf { get; set; } = o => o; // identity key for selection preservation

    public event Action<object> ItemClick;
    public event Action<object> ItemLongPress;
    public event Action<object, Point> ItemClickAt; // (item, point in tile coords)

    List<object> _items = new();
    /// <summary>
    /// Parallel to _items: _rects[i] is item i's rectangle in content coordinates, rebuilt by
    /// Relayout.
    /// </summary>
    readonly List<Rectangle> _rects = new();
    int _hover = -1, _pressed = -1;
    /// <summary>
    /// _scroll is the content offset at the top of the view, kept within 0.._contentH - Height by
    /// ScrollTo.
    /// </summary>
    int _scroll, _contentH;

    // drag state
    Point _downPt; int _downScroll;
    bool _dragging, _mouseDown, _longFired;
    /// <summary>
    /// _velocity is in pixels per millisecond; a positive value means the finger moved down.
    /// </summary>
    float _velocity; int _lastY; DateTime _lastT;
    readonly System.Windows.Forms.Timer _longTimer = new() { Interval = 600 };
    readonly System.Windows.Forms.Timer _kinetic = new() { Interval = 15 };

    public ItemView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
        // Fires only if the press is still held on an item and has not become a drag. _longFired
        // makes the following mouse-up skip the click.
        _longTimer.Tick += (_, _) =>
        {
            _longTimer.Stop();
            if (_mouseDown && !_dragging && _pressed >= 0)
            {
                _longFired = true;
                var it = _items[_pressed]; _pressed = -1; Invalidate();
                ItemLongPress?.Invoke(it);
            }
        };
        _kinetic.Tick += (_, _) =>
        {
            // Each 15 ms tick keeps 92% of the speed and moves about velocity × 15 px. For
            // example, 2 px/ms decays to 1.84 and scrolls 27 px; the toss stops below 0.5 px/ms.
            _velocity *= 0.92f;
            if (Math.Abs(_velocity) < 0.5f) { _kinetic.Stop(); return; }
            ScrollTo(_scroll - (int)(_velocity * 15));
        };
    }

    public IReadOnlyList<object> Items => _items;

    public void SetItems<T>(IEnumerable<T> items, bool keepScroll = true)
    {
        // Selection is restored by key; if no new item has the old key, FirstOrDefault leaves
        // Selected null.
        var prevKey = Selected == null ? null : KeyOf(Selected);
        _items = items.Cast<object>().ToList();
        if (prevKey != null) Selected = _items.FirstOrDefault(i => Equals(KeyOf(i), prevKey));
        // Keys are captured before clearing, because CheckedItems still holds the old instances.
        var checkedKeys = CheckedItems.Select(KeyOf).ToList();
        CheckedItems.Clear();
        foreach (var it in _items.Where(i => checkedKeys.Contains(KeyOf(i)))) CheckedItems.Add(it);
        if (!keepScroll) _scroll = 0;
        Relayout();
    }

    public void Relayout()
    {
        _rects.Clear();
        int inner = Width - Pad.Horizontal;
        if (GridMode)
        {
            // Auto column count fits as many minimum-width tiles as possible. For example, inner
            // 500, Gap 12 and TileMinWidth 150 give 512 / 162 = 3 columns, each (500 - 24) / 3 =
            // 158 px wide.
            int cols = Columns > 0 ? Columns : Math.Max(1, (inner + Gap) / (TileMinWidth + Gap));
            // Tiles never shrink below 40 px, so a very narrow control can lay tiles out past its
            // right edge.
            int w = Math.Max(40, (inner - Gap * (cols - 1)) / cols);
            for (int i = 0; i < _items.Count; i++)
            {
                int col = i % cols, row = i / cols;
                _rects.Add(new Rectangle(Pad.Left + col * (w + Gap),
                                         Pad.Top + row * (TileHeight + Gap), w, TileHeight));
            }
        }
        else
        {
            int y = Pad.Top;
            foreach (var it in _items)
            {
                int h = RowHeight(it);
                _rects.Add(new Rectangle(Pad.Left, y, inner, h));
                // Rows are stacked with Gap between them, each as tall as RowHeight returns for
                // its item.
                y += h + Gap;
            }
        }
        // Content height is the lowest tile bottom plus bottom padding; with no items it is just
        // Pad.Bottom.
        _contentH = (_rects.Count == 0 ? 0 : _rects.Max(r => r.Bottom)) + Pad.Bottom;
        // Re-clamps the old offset, since the content may now be shorter than the scroll position.
        ScrollTo(_scroll); Invalidate();
    }

    public void ScrollTo(int y)
    {
        int max = Math.Max(0, _contentH - Height);
        int ny = Math.Max(0, Math.Min(max, y));
        // Repaints only when the clamped offset actually changes.
        if (ny != _scroll) { _scroll = ny; Invalidate(); }
    }

    /// <summary>Scroll just enough so item becomes visible (keyboard nav).</summary>
    public void ScrollIntoView(object item)
    {
        // Looks the item up with IndexOf, which uses Equals on the instance rather than KeyOf.
        int i = _items.IndexOf(item); if (i < 0) return;
        var r = _rects[i];
        // Aligns the item's bottom (plus padding) with the view's bottom, or its top (minus
        // padding) with the view's top.
        if (r.Bottom > _scroll + Height) ScrollTo(r.Bottom - Height + Pad.Bottom);
        else if (r.Top < _scroll) ScrollTo(r.Top - Pad.Top);
    }

    /// <summary>
    /// int.MaxValue is clamped down to the maximum scroll by ScrollTo.
    /// </summary>
    public void ScrollToEnd() => ScrollTo(int.MaxValue);

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    int HitTest(Point p)
    {
        // Converts the view point to content coordinates; the first rectangle containing it wins.
        var cp = new Point(p.X, p.Y + _scroll);
        for (int i = 0; i < _rects.Count; i++)
            if (_rects[i].Contains(cp)) return i;
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Stops any kinetic toss so a press catches a coasting list.
        Focus(); _kinetic.Stop();
        _mouseDown = true; _dragging = false; _longFired = false;
        _downPt = e.Location; _downScroll = _scroll;
        _lastY = e.Y; _lastT = DateTime.Now; _velocity = 0;
        _pressed = HitTest(e.Location);
        // The long-press timer is armed only when someone listens for ItemLongPress.
        if (_pressed >= 0 && ItemLongPress != null) _longTimer.Start();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_mouseDown)
        {
            // Only vertical movement counts. Crossing 8 px cancels the press and the pending
            // long-press.
            if (!_dragging && Math.Abs(e.Y - _downPt.Y) > 8)
            { _dragging = true; _pressed = -1; _longTimer.Stop(); }
            if (_dragging)
            {
                var now = DateTime.Now; float dt = (float)(now - _lastT).TotalMilliseconds;
                if (dt > 0) _velocity = (e.Y - _lastY) / dt;
                _lastY = e.Y; _lastT = now;
                // Scroll is set from the press position rather than added up per move, so rounding
                // does not drift.
                ScrollTo(_downScroll - (e.Y - _downPt.Y));
            }
        }
        else { int h = HitTest(e.Location); if (h != _hover) { _hover = h; Invalidate(); } }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _longTimer.Stop();
        bool wasDrag = _dragging;
        _mouseDown = false; _dragging = false;
        if (wasDrag)
        {
            // Tosses only if the last move came within 80 ms of release and was faster than 0.3
            // px/ms; a drag held still before release just stops.
            if ((DateTime.Now - _lastT).TotalMilliseconds < 80 && Math.Abs(_velocity) > 0.3f) _kinetic.Start();
        }
        else if (!_longFired && _pressed >= 0 && _pressed == HitTest(e.Location) && e.Button == MouseButtons.Left)
        {
            // Reached only for a left-button release on the same item that was pressed, with no
            // drag and no long-press.
            var it = _items[_pressed];
            if (MultiSelect)
            {
                // Remove returns false when the item was not checked, so this toggles it.
                if (!CheckedItems.Remove(it)) CheckedItems.Add(it);
            }
            else if (SelectOnClick) Selected = it;
            // Point relative to the tile's top-left in content coordinates; the 3% press scale is
            // not taken into account.
            var local = new Point(e.X - _rects[_pressed].X, e.Y + _scroll - _rects[_pressed].Y);
            _pressed = -1; Invalidate();
            // ItemClickAt is raised before ItemClick, both after the selection state has been
            // updated.
            ItemClickAt?.Invoke(it, local);
            ItemClick?.Invoke(it);
        }
        _pressed = -1; Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each 120-unit wheel notch scrolls 80 px; smaller deltas scroll their share of it.
        ScrollTo(_scroll - e.Delta * 80 / 120);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; Theme.HighQuality(g); g.Clear(BackColor);
        // With no items, draws the empty-state icon and text centred vertically, and nothing else.
        if (_items.Count == 0)
        {
            var er = new Rectangle(0, Height / 2 - 60, Width, 120);
            Icons.Draw(g, EmptyIcon, new RectangleF(0, er.Y, Width, 60), Theme.TextLight, 40);
            Theme.DrawText(g, EmptyText, Theme.F(11f), Theme.TextMuted,
                new RectangleF(0, er.Y + 60, Width, 40), StringAlignment.Center, StringAlignment.Center);
            return;
        }
        // Shifts drawing up by the scroll offset so Painter can use content-coordinate rectangles.
        g.TranslateTransform(0, -_scroll);
        var view = new Rectangle(0, _scroll, Width, Height);
        for (int i = 0; i < _items.Count; i++)
        {
            var r = _rects[i];
            // Skips tiles entirely outside the visible band.
            if (!r.IntersectsWith(view)) continue;
            var st = new ItemState
            {
                Hover = i == _hover, Pressed = i == _pressed,
                Selected = Selected != null && Equals(KeyOf(_items[i]), KeyOf(Selected)),
                Checked = CheckedItems.Contains(_items[i])
            };
            // Press-down scale (3%) around tile centre
            var gs = g.Save();
            // Scales by 0.97 around the tile centre: move the origin to the centre, scale, then
            // move back.
            if (st.Pressed)
            {
                g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                g.ScaleTransform(0.97f, 0.97f);
                g.TranslateTransform(-(r.X + r.Width / 2f), -(r.Y + r.Height / 2f));
            }
            Painter?.Invoke(g, r, _items[i], st);
            g.Restore(gs);
        }
        // The scrollbar is drawn in view coordinates, so the scroll transform is removed first.
        g.ResetTransform();
        if (_contentH > Height)
        {
            float ratio = (float)Height / _contentH;
            float barH = Math.Max(30f, Height * ratio);
            // The thumb travels over Height - barH as the scroll goes from 0 to its maximum. For
            // example, Height 400 and content 1000 give a 160 px thumb that moves 240 px over 600
            // px of scroll.
            float y = _scroll / (float)(_contentH - Height) * (Height - barH);
            Theme.FillRound(g, Theme.Alpha(Theme.Text, 50), new RectangleF(Width - 6, y + 2, 4, barH - 4), 2);
        }
    }

    /// <summary>
    /// Both timers are components owned by this control and are disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    { if (disposing) { _longTimer.Dispose(); _kinetic.Dispose(); } base.Dispose(disposing); }
}

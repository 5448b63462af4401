/*
 * Draws a vertical menu of keyed entries, each with an icon and a label; one entry can be selected
 * and is marked by a pill that slides to it. Entries are added with Add, and Select moves the
 * selection. A click only raises ItemClick with the entry's key and does not change the selection
 * by itself. One 12 ms timer runs Step, which eases each entry's hover opacity, the pill's
 * position and the pill's opacity, and stops itself when nothing is still moving; Kick starts it
 * again. Positions are computed on the fly from ItemY and _scroll, so painting, hit testing and
 * the tooltip agree. When the control is narrow, labels fade out and hovering shows a tooltip
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI.Controls;

/// <summary>
/// Dikey navigasyon menüsü:
/// • Geniş: ikon + isim (Semi 11)
/// • Dar: ikon + hover tooltip
/// • Seçili öğe: ikon açık yuvasında + gradyanlı kayan hap; hover'da soluk opak hap
/// • Hap; seçim değişince öğenin bulunduğu yere kayar (280 ms ease-out), hover ve seçili
///   opaklık 12 ms'lik ortak timer'la; animate=false ile animasyonsuz geçiş
/// • Yükseklik taşarsa mouse tekerleği veya sürükleme ile kaydırılır
/// </summary>
public class NavMenu : Control
{
    sealed class Item
    {
        public string Key, Text;
        public char Icon;
        /// <summary>
        /// Hover opacity from 0 to 1, eased by Step toward 1 for the hovered, unselected entry.
        /// </summary>
        public float Hover;
    }

    readonly List<Item> _items = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 12 };
    readonly System.Diagnostics.Stopwatch _clock = new();
    readonly ToolTip _tip = new();
    int _hover = -1;
    int _selected = -1;
    int _tipShown = -1;
    /// <summary>
    /// Pill y in content coordinates, before the scroll offset is subtracted.
    /// </summary>
    float _selY;
    float _selFromY, _selToY;
    /// <summary>
    /// Progress of the slide from _selFromY to _selToY; 1 means finished.
    /// </summary>
    float _selT = 1f;
    /// <summary>
    /// Pill opacity from 0 to 1, eased in Step toward 1 while something is selected and toward 0
    /// otherwise.
    /// </summary>
    float _selAlpha;
    int _scroll;
    Point _down;
    bool _pressed, _dragging;
    int _downScroll;

    public int ItemHeight { get; set; } = 52;
    public int Gap { get; set; } = 6;
    public int Pad { get; set; } = 14;
    public int TopPad { get; set; } = 8;
    /// <summary>Simge sol kenardan bu kadar içeride.</summary>
    public int IconLeft { get; set; } = 12;
    public int IconBox { get; set; } = 32;
    public int TextGap { get; set; } = 12;
    public float Radius { get; set; } = 14;

    public event Action<string> ItemClick;

    public NavMenu()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Sidebar;
        Cursor = Cursors.Hand;
        _timer.Tick += (_, _) => Step();
    }

    public void Add(string key, string text, char icon) =>
        _items.Add(new Item { Key = key, Text = text, Icon = icon });

    public string SelectedKey => _selected < 0 ? null : _items[_selected].Key;

    /// <summary>Seçili öğeyi değiştirir; hap yeni konuma kayar. animate=false = anında.</summary>
    public void Select(string key, bool animate = true)
    {
        // An unknown key gives -1, which clears the selection.
        int idx = _items.FindIndex(i => i.Key == key);
        if (idx == _selected) return;
        // ItemY treats -1 as 0, so clearing still yields a valid target.
        float target = ItemY(idx);
        if (!animate || _selected < 0 || idx < 0 || !IsHandleCreated)
        {
            // İlk seçim, seçimin kaldırılması veya animasyonsuz istek: doğrudan yerleştir
            _selY = _selFromY = _selToY = target;
            _selT = 1f;
            // Clearing hides the pill at once. A first selection with animation starts at 0 and
            // fades in through Step; otherwise the pill shows fully.
            _selAlpha = idx < 0 ? 0 : (_selected < 0 && animate ? 0 : 1);
        }
        else
        {
            // Starts from the current, possibly mid-slide, position, so a rapid second Select
            // continues smoothly.
            _selFromY = _selY;
            _selToY = target;
            _selT = 0f;
        }
        _selected = idx;
        if (idx >= 0) EnsureVisible(idx);
        // Starts the timer so the slide and opacity advance.
        Kick();
        Invalidate();
    }

    /// <summary>
    /// Content y of entry i. For example, TopPad 8, ItemHeight 52 and Gap 6 put entry 2 at 8 + 2 ×
    /// 58 = 124.
    /// </summary>
    float ItemY(int i) => TopPad + Math.Max(0, i) * (ItemHeight + Gap);
    /// <summary>
    /// Top and bottom padding plus n pitches, minus the trailing gap: 5 entries give 16 + 290 - 6 =
    /// 300.
    /// </summary>
    int ContentHeight => TopPad * 2 + _items.Count * (ItemHeight + Gap) - Gap;
    int MaxScroll => Math.Max(0, ContentHeight - Height);
    /// <summary>
    /// The same 120 px inner-width threshold at which labels start to appear in OnPaint.
    /// </summary>
    bool Narrow => Width - Pad * 2 < 120;

    /// <summary>
    /// Converts a content y into a view rectangle by subtracting the scroll offset.
    /// </summary>
    RectangleF ItemRect(float y) => new(Pad, y - _scroll, Math.Max(0, Width - Pad * 2), ItemHeight);

    void EnsureVisible(int i)
    {
        float y = ItemY(i);
        // Scrolls so the entry sits TopPad below the top edge or TopPad above the bottom edge,
        // then clamps.
        if (y - _scroll < 0) _scroll = (int)y - TopPad;
        else if (y + ItemHeight - _scroll > Height) _scroll = (int)(y + ItemHeight + TopPad - Height);
        _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
    }

    void Kick()
    {
        // Already running; restarting the clock here would shorten the current step.
        if (_timer.Enabled) return;
        _clock.Restart();
        _timer.Start();
    }

    void Step()
    {
        // dt is capped at 50 ms so a delayed tick does not jump the animations.
        float dt = Math.Min(0.05f, (float)_clock.Elapsed.TotalSeconds);
        _clock.Restart();
        bool busy = false;

        // Hover opaklık lerp'i (hız 14)
        for (int i = 0; i < _items.Count; i++)
        {
            // The selected entry never gets a hover background, because the pill already marks it.
            float target = i == _hover && i != _selected ? 1 : 0;
            var it = _items[i];
            if (Math.Abs(it.Hover - target) > 0.01f)
            {
                // Closes a fraction dt × 14 of the remaining distance each tick, and snaps once
                // within 0.01.
                it.Hover += (target - it.Hover) * Math.Min(1, dt * 14);
                busy = true;
            }
            else it.Hover = target;
        }
        // Hap kayması: 280 ms, ease-out
        if (_selT < 1)
        {
            // The slide lasts 0.28 s in total, whatever its distance.
            _selT = Math.Min(1, _selT + dt / 0.28f);
            _selY = _selFromY + (_selToY - _selFromY) * Anim.EaseOut(_selT);
            busy = true;
        }
        // Hap opaklığı (başlangıç/temizlik geçişi)
        float tAlpha = _selected >= 0 ? 1 : 0;
        if (Math.Abs(_selAlpha - tAlpha) > 0.01f)
        {
            // Same approach as hover, at rate 12.
            _selAlpha += (tAlpha - _selAlpha) * Math.Min(1, dt * 12);
            busy = true;
        }
        else _selAlpha = tAlpha;

        // Stops once idle; the final Invalidate still paints the snapped values.
        if (!busy) _timer.Stop();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
        // Snaps the pill onto its entry unless a slide is in progress.
        if (_selected >= 0 && _selT >= 1) _selY = ItemY(_selected);
    }

    int HitTest(Point p)
    {
        // Works in view coordinates, because ItemRect already subtracts the scroll offset.
        for (int i = 0; i < _items.Count; i++)
            if (ItemRect(ItemY(i)).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Dragging only starts when the content overflows; otherwise movement while pressed keeps
        // updating hover.
        if (_pressed && !_dragging && Math.Abs(e.Y - _down.Y) > 8 && MaxScroll > 0) _dragging = true;
        if (_dragging)
        {
            // Scroll is measured from the press position and clamped to 0..MaxScroll.
            _scroll = Math.Max(0, Math.Min(MaxScroll, _downScroll - (e.Y - _down.Y)));
            Invalidate();
        }
        else SetHover(HitTest(e.Location));
    }

    void SetHover(int i)
    {
        if (i == _hover) return;
        _hover = i;
        // Starts the timer so the old and new hover backgrounds fade.
        Kick();
        if (Narrow && i >= 0)
        {
            var r = ItemRect(ItemY(i));
            // The tooltip appears to the right of the entry and hides after 2000 ms.
            _tip.Show(_items[i].Text, this, (int)r.Right + 12, (int)r.Y + 14, 2000);
            _tipShown = i;
        }
        else if (_tipShown >= 0) { _tip.Hide(this); _tipShown = -1; }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left press arms a click, so releasing other buttons never raises ItemClick.
        if (e.Button != MouseButtons.Left) return;
        _pressed = true;
        _dragging = false;
        _down = e.Location;
        _downScroll = _scroll;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool isClick = _pressed && !_dragging;
        _pressed = _dragging = false;
        if (!isClick) return;
        int i = HitTest(e.Location);
        // The release point decides the entry, so pressing one entry and releasing over another
        // clicks the second.
        if (i >= 0) ItemClick?.Invoke(_items[i].Key);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Without overflow the wheel does nothing.
        if (MaxScroll == 0) return;
        // One wheel notch scrolls exactly one item pitch (height plus gap), smaller deltas their
        // share of it.
        _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll - e.Delta * (ItemHeight + Gap) / 120));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.HighQuality(g);

        float inner = Math.Max(0, Width - Pad * 2);
        // Metin görünürlüğü: 120–180 px iç genişlik aralığı
        float expand = Math.Max(0, Math.Min(1, (inner - 120) / 60));

        var primary = Theme.Primary;

        // 1) Hover zemini (seçili öğede yok)
        for (int i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            if (it.Hover <= 0.01f) continue;
            // Hover background alpha reaches at most 14.
            Theme.FillRound(g, Theme.Alpha(Color.White, (int)(14 * it.Hover)), ItemRect(ItemY(i)), Radius);
        }

        // 2) Kayan seçili hap: iki renk gradyan + iç üstten parlak şerit + sol çubuk
        if (_selected >= 0 && _selAlpha > 0.01f)
        {
            var r = ItemRect(_selY);
            int a = (int)(255 * _selAlpha);
            // gölge
            for (int i = 4; i >= 1; i--)
            {
                // Four offset layers form the shadow. Alpha is (26 - 5i) × _selAlpha, so the
                // outermost layer (i = 4) is 6 and the innermost is 21.
                var gr = new RectangleF(r.X - i * 0.5f + 2, r.Y + i * 1.2f, r.Width + i - 4, r.Height);
                Theme.FillRound(g, Theme.Alpha(primary, (int)((26 - i * 5) * _selAlpha)), gr, Radius + i);
            }
            using (var gp = Theme.Round(r, Radius))
            using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                Theme.Alpha(Theme.Lighten(primary, 0.08f), a), Theme.Alpha(Theme.Darken(primary, 0.06f), a),
                System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal))
                g.FillPath(gb, gp);
            // A highlight over the pill's top half, fading from white to transparent downward.
            using (var gp2 = Theme.Round(new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height / 2), Radius - 1))
            using (var gb2 = new System.Drawing.Drawing2D.LinearGradientBrush(
                new RectangleF(r.X, r.Y, r.Width, r.Height / 2 + 1),
                Theme.Alpha(Color.White, (int)(34 * _selAlpha)), Color.FromArgb(0, Color.White),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                g.FillPath(gb2, gp2);
            // The accent bar sits at x = 3 whatever Pad is, and fades together with the labels.
            if (expand > 0)
                Theme.FillRound(g, Theme.Alpha(primary, (int)(a * expand)),
                    new RectangleF(3, r.Y + (r.Height - 24) / 2, 4, 24), 2);
        }

        // 3) Simge + isim
        var font = Theme.Semi(11f);
        for (int i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            var r = ItemRect(ItemY(i));
            // Entries wholly above or below the view are skipped.
            if (r.Bottom < 0 || r.Top > Height) continue;
            bool isSel = i == _selected;
            // The selected entry's brightness follows the pill's opacity; other entries follow
            // their hover value.
            float effL = isSel ? _selAlpha : it.Hover;
            var fg = Anim.Lerp(Theme.SidebarText, Color.White, effL);
            var iconX = r.X + IconLeft;
            var box = new RectangleF(iconX, r.Y + (r.Height - IconBox) / 2, IconBox, IconBox);
            if (isSel)
                Theme.FillRound(g, Theme.Alpha(Color.White, (int)(38 * _selAlpha)), box, 10);
            Icons.Draw(g, it.Icon, box, fg, 17);
            if (expand > 0)
            {
                // The label starts after the icon box and TextGap and leaves 8 px on the right.
                var tr = new RectangleF(iconX + IconBox + TextGap, r.Y, r.Width - IconLeft - IconBox - TextGap - 8, r.Height);
                Theme.DrawText(g, it.Text, font, Theme.Alpha(fg, (int)(255 * expand)), tr,
                    StringAlignment.Near, StringAlignment.Center);
            }
        }

        // İnce kaydırma çubuğu (yalnız taşmada)
        if (MaxScroll > 0)
        {
            float h = Height - 16;
            float barH = Math.Max(30, h * Height / ContentHeight);
            // The thumb moves over Height - 16 minus its own height, with an 8 px margin at the
            // top.
            float y = 8 + (h - barH) * _scroll / MaxScroll;
            Theme.FillRound(g, Theme.Alpha(Color.White, 40), new RectangleF(Width - 5, y, 3, barH), 1.5f);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip and timer are owned by this control and are released with it.
        if (disposing) { _timer.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }
}

/*
 * Draws a list of kitchen tickets as cards packed into columns and turns short taps into ticket
 * and item events, while a vertical drag or the mouse wheel scrolls the board. OnPaint rebuilds
 * the tap rectangles and the total content height, and the mouse handlers read both, so taps and
 * scroll limits always follow the most recent paint. SetTickets swaps in a new list and asks for a
 * repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;

namespace TorraLia.Pages
{
    /// <summary>Özel çizilen dokunmatik KDS tahtası: kartlar + satırlara dokunma + kaydırma.</summary>
    public class KitchenBoard : Control
    {
        /// <summary>
        /// Pixel sizes shared by TicketHeight and PaintTicket; a change to a row, note or footer
        /// height must keep both in agreement or card contents overflow their card.
        /// </summary>
        private const int ColW = 330, Gap = 14, HeadH = 70, RowH = 46, NoteH = 22, FootH = 66;

        private List<KitchenTicket> _tickets = new List<KitchenTicket>();
        /// <summary>
        /// Filled during each paint in content coordinates, since drawing happens after the scroll
        /// translation; the Kind strings are the ones OnMouseUp maps to events.
        /// </summary>
        private readonly List<(RectangleF Rect, KitchenTicket Tk, OrderItem It, string Kind)> _hits = new List<(RectangleF, KitchenTicket, OrderItem, string)>();
        /// <summary>
        /// _contentH is the bottom of the tallest column from the last paint and bounds scrolling;
        /// _downY and _downScroll hold the press position and scroll used to compute drag offsets.
        /// </summary>
        private int _scroll, _contentH, _downY, _downScroll;
        private bool _down, _drag;
        private Point _downPt;

        public event Action<KitchenTicket, OrderItem> ItemTapped;
        public event Action<KitchenTicket> BumpTapped, StartTapped, PrintTapped;

        public KitchenBoard()
        {
            // Double buffering with all painting in WM_PAINT keeps the full redraw flicker-free,
            // and ResizeRedraw repaints on resize so the column count is recomputed.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.KdsBg;
        }

        /// <summary>
        /// The list is kept by reference, not copied; it must not be null because OnPaint reads its
        /// Count.
        /// </summary>
        public void SetTickets(List<KitchenTicket> t) { _tickets = t; Invalidate(); }

        /// <summary>
        /// Example: two items, one with a note, and no order note gives 70 + 46 + (46 + 22) + 0 +
        /// 66 + 8 = 258. The 30 for an order note matches the advance PaintTicket makes after
        /// drawing it.
        /// </summary>
        private static int TicketHeight(KitchenTicket t)
            => HeadH + t.Items.Sum(i => RowH + (string.IsNullOrWhiteSpace(i.Note) ? 0 : NoteH)) + (string.IsNullOrWhiteSpace(t.Order.Note) ? 0 : 30) + FootH + 8;

        // ---- etkileşim ----
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; _drag = false; _downY = e.Y; _downPt = e.Location; _downScroll = _scroll; base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A move of more than 10 pixels turns the press into a drag, which suppresses the tap
            // on release.
            if (_down && Math.Abs(e.Y - _downY) > 10) _drag = true;
            // New scroll is the scroll at press time minus the finger's travel, clamped to 0
            // through contentH minus Height. Example: contentH 1200 and Height 800 allow at most
            // 400, so dragging up 150 from 300 stops at 400.
            if (_drag) { _scroll = Math.Max(0, Math.Min(Math.Max(0, _contentH - Height), _downScroll - (e.Y - _downY))); Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_down && !_drag)
            {
                var p = new PointF(e.X, e.Y + _scroll);
                // Hit rectangles are stored in content coordinates, so the point above adds the scroll
                // offset to the screen point. When rectangles overlap, the last one added wins. If
                // nothing is hit, the default tuple has a null Tk and no event fires.
                var hit = _hits.LastOrDefault(h => h.Rect.Contains(p));
                if (hit.Tk != null)
                {
                    // These Kind strings must match the ones PaintTicket adds to the hit list.
                    if (hit.Kind == "item") ItemTapped?.Invoke(hit.Tk, hit.It);
                    else if (hit.Kind == "bump") BumpTapped?.Invoke(hit.Tk);
                    else if (hit.Kind == "start") StartTapped?.Invoke(hit.Tk);
                    else if (hit.Kind == "print") PrintTapped?.Invoke(hit.Tk);
                }
            }
            // Reset on every release so the next press starts as a possible tap.
            _down = false; _drag = false;
            base.OnMouseUp(e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Delta is positive when the wheel rolls away from the user, so the scroll moves
            // toward the top; a typical notch of 120 moves 120 pixels, within the same clamp as
            // dragging.
            _scroll = Math.Max(0, Math.Min(Math.Max(0, _contentH - Height), _scroll - e.Delta));
            Invalidate();
            base.OnMouseWheel(e);
        }

        // ---- çizim ----
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(BackColor);
            // Cleared before drawing so only the current layout can be tapped; the empty board
            // below adds nothing, so taps there do nothing.
            _hits.Clear();

            if (_tickets.Count == 0)
            {
                Icons.Draw(g, Icons.CheckBig, new RectangleF(0, Height / 2f - 90, Width, 80), Theme.Hex("#3B4479"), 60);
                Theme.DrawText(g, "Bekleyen sipariş yok", Theme.Semi(16), Theme.SidebarText, new RectangleF(0, Height / 2f, Width, 40), StringAlignment.Center, StringAlignment.Center, true, false);
                Theme.DrawText(g, "Yeni siparişler geldiğinde burada görünecek ve sesli uyarı verilecek.", Theme.F(10.5f), Theme.Hex("#5D658E"), new RectangleF(0, Height / 2f + 40, Width, 30), StringAlignment.Center, StringAlignment.Center, true, false);
                return;
            }

            // Example: Width 1000 gives (1000 + 14) / 344 = 2 columns, each (1000 - 14) / 2 = 493
            // wide; a narrower control still gets one column.
            int cols = Math.Max(1, (Width + Gap) / (ColW + Gap));
            float cw = (float)(Width - Gap * (cols - 1)) / cols;
            float[] y = new float[cols];
            // Shifting the drawing up by the scroll lets cards and hit rectangles use the same
            // content coordinates.
            g.TranslateTransform(0, -_scroll);
            foreach (var t in _tickets)
            {
                // Each ticket goes into the currently shortest column; on a tie IndexOf picks the
                // leftmost.
                int ci = Array.IndexOf(y, y.Min());
                float x = ci * (cw + Gap);
                var r = new RectangleF(x, y[ci], cw, TicketHeight(t));
                PaintTicket(g, r, t);
                y[ci] += r.Height + Gap;
            }
            // Includes the trailing gap under the last card in the tallest column.
            _contentH = (int)y.Max();
            g.ResetTransform();
        }

        private void PaintTicket(Graphics g, RectangleF r, KitchenTicket t)
        {
            double min = (DateTime.Now - t.FirstSent).TotalMinutes;
            // The late threshold is tested first, so it wins when both thresholds are passed.
            Color bar = min >= Prefs.KdsLateMinutes ? Theme.Danger : (min >= Prefs.KdsWarnMinutes ? Theme.Warning : Theme.Success);
            Theme.FillRound(g, Theme.KdsCard, r, 14);
            // Tickets under one minute old get an extra outline.
            if (min < 1) Theme.DrawRound(g, Theme.Primary, r, 14, 2.5f);

            // başlık şeridi
            var head = new RectangleF(r.X, r.Y, r.Width, HeadH);
            // Clipping to the rounded header path makes the colour bar follow the card's rounded
            // top corners.
            using (var gp = Theme.Round(head, 14)) { g.SetClip(gp); using (var b = new SolidBrush(bar)) g.FillRectangle(b, head.X, head.Y, head.Width, head.Height); g.ResetClip(); }
            Theme.DrawText(g, KitchenPage.TicketTitle(t), Theme.Font(15f, FontStyle.Bold), Color.White, new RectangleF(r.X + 16, r.Y + 8, r.Width - 110, 30), StringAlignment.Near, StringAlignment.Center);
            // Table orders show the waiter; other order types show the customer name.
            string sub = $"{t.FirstSent:HH:mm}  •  " + (t.Order.OrderType == OrderType.Masa ? t.Order.WaiterName : t.Order.CustomerName);
            Theme.DrawText(g, sub, Theme.F(9.5f), Theme.Alpha(Color.White, 220), new RectangleF(r.X + 16, r.Y + 38, r.Width - 110, 22), StringAlignment.Near, StringAlignment.Center);
            // The cast truncates, so 4.9 minutes shows as 4.
            Theme.DrawText(g, $"{(int)min} dk", Theme.Font(16f, FontStyle.Bold), Color.White, new RectangleF(r.Right - 100, r.Y + 8, 86, 32), StringAlignment.Far, StringAlignment.Center);
            // print on card
            var pr = new RectangleF(r.Right - 48, r.Y + 38, 36, 28);
            Icons.Draw(g, Icons.Print, pr, Color.White, 15);
            _hits.Add((pr, t, null, "print"));

            float yy = r.Y + HeadH + 4;
            foreach (var it in t.Items)
            {
                // Same row height formula as TicketHeight; the drawn row is 4 pixels shorter to
                // leave a gap between rows.
                float h = RowH + (string.IsNullOrWhiteSpace(it.Note) ? 0 : NoteH);
                var row = new RectangleF(r.X + 8, yy, r.Width - 16, h - 4);
                bool prep = it.Status == ItemStatus.Hazirlaniyor;
                if (prep) Theme.FillRound(g, Theme.Alpha(Theme.Purple, 60), row, 8);
                var qb = new RectangleF(row.X + 6, row.Y + 7, 38, 30);
                Theme.FillRound(g, prep ? Theme.Purple : Theme.KdsLine, qb, 7);
                // The format drops trailing zeros: 2 shows as "2", 1.5 as "1.5".
                Theme.DrawText(g, it.Quantity.ToString("0.##"), Theme.Semi(12), Color.White, qb, StringAlignment.Center, StringAlignment.Center);
                Theme.DrawText(g, it.ProductName, Theme.Semi(12), Color.White, new RectangleF(row.X + 54, row.Y + 4, row.Width - 96, 36), StringAlignment.Near, StringAlignment.Center);
                Icons.Draw(g, prep ? Icons.Clock : Icons.ChevronRight, new RectangleF(row.Right - 38, row.Y + 4, 32, 36), prep ? Theme.Hex("#C4B5FD") : Theme.Hex("#5D658E"), 16);
                if (!string.IsNullOrWhiteSpace(it.Note))
                    Theme.DrawText(g, "» " + it.Note, Theme.Font(10f, FontStyle.Italic), Theme.Hex("#FCD34D"), new RectangleF(row.X + 54, row.Y + 38, row.Width - 60, 22), StringAlignment.Near, StringAlignment.Center);
                _hits.Add((row, t, it, "item"));
                yy += h;
            }
            if (!string.IsNullOrWhiteSpace(t.Order.Note))
            {
                Theme.DrawText(g, "NOT: " + t.Order.Note, Theme.Semi(10), Theme.Hex("#FCD34D"), new RectangleF(r.X + 16, yy, r.Width - 32, 28), StringAlignment.Near, StringAlignment.Center);
                yy += 30;
            }
            // footer: START + BUMP TICKET
            var start = new RectangleF(r.X + 10, r.Bottom - FootH + 6, (r.Width - 30) * 0.38f, 48);
            var bump = new RectangleF(start.Right + 10, start.Y, r.Width - 30 - start.Width, 48);
            // Only when some item is still in the Mutfakta status is the start button highlighted
            // and tappable; otherwise it shows as a label with no hit area.
            bool anyWaiting = t.Items.Any(i => i.Status == ItemStatus.Mutfakta);
            Theme.FillRound(g, anyWaiting ? Theme.Purple : Theme.KdsLine, start, 10);
            Icons.Draw(g, anyWaiting ? Icons.Pizza : Icons.Clock, new RectangleF(start.X + 8, start.Y, 28, start.Height), Color.White, 15);
            Theme.DrawText(g, anyWaiting ? "Başla" : "Hazırlanıyor", Theme.Semi(11), Color.White, new RectangleF(start.X + 26, start.Y, start.Width - 30, start.Height), StringAlignment.Center, StringAlignment.Center);
            Theme.FillRound(g, Theme.Success, bump, 10);
            Icons.Draw(g, Icons.Ready, new RectangleF(bump.X + 10, bump.Y, 30, bump.Height), Color.White, 16);
            Theme.DrawText(g, "TÜMÜ HAZIR", Theme.Font(12f, FontStyle.Bold), Color.White, new RectangleF(bump.X + 30, bump.Y, bump.Width - 30, bump.Height), StringAlignment.Center, StringAlignment.Center);
            if (anyWaiting) _hits.Add((start, t, null, "start"));
            _hits.Add((bump, t, null, "bump"));
        }
    }
}

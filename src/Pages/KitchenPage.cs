/*
 * Shows the kitchen display: active kitchen tickets drawn as tiles, with a filter strip, an action
 * bar and a row of summary counters. Reload pulls the active tickets from KitchenService, plays a
 * sound when a new order id appears, and then calls Fill, which applies the selected filter and
 * passes the result to the board. Board taps call KitchenService to advance an item, bump an
 * order, start an order or print, and each of these except printing ends with Reload. A 15-second
 * timer only repaints the board and the counters so that elapsed times move; it does not fetch
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>Mutfak Ekranı — masa / paket / online siparişler renkli kutucuklarda.</summary>
    public class KitchenPage : PageBase
    {
        private readonly KitchenBoard _board;
        private readonly TabStrip _filter;
        private readonly Panel _stats;
        /// <summary>
        /// Every ticket from the last fetch, unfiltered; the subtitle and the counters read this
        /// list, while the board gets only the filtered subset.
        /// </summary>
        private List<KitchenTicket> _tickets = new List<KitchenTicket>();
        /// <summary>
        /// Order ids seen on the previous reload; it stays null until the first Reload, so opening
        /// the page never plays the new-order sound.
        /// </summary>
        private HashSet<int> _known;
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 15000 };

        public override string Title { get { return "Mutfak Ekranı"; } }
        public override string Subtitle
        { get { return _tickets.Count + " aktif fiş • " + _tickets.Sum(t => t.Items.Count) + " ürün hazırlanacak"; } }

        public KitchenPage()
        {
            BackColor = Theme.KdsBg;
            Padding = new Padding(16, 12, 16, 12);

            var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.KdsBg };
            _filter = new TabStrip { Dock = DockStyle.Left, Width = 520, BackColor = Theme.KdsBg, Pills = false };
            _filter.SetTabs(new[] {
                new TabStrip.Tab{Text="Tüm Siparişler", Tag=0},
                new TabStrip.Tab{Text="Masa", Tag=1},
                new TabStrip.Tab{Text="Paket / Gel-Al", Tag=2},
                new TabStrip.Tab{Text="Online", Tag=4}}, true);
            // The tag of each tab is read in Fill as the filter value: tag 0 shows everything, and
            // any other tag is compared with the order type cast to int.
            _filter.SelectedChanged += _ => Fill();

            var act = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 420, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.KdsBg, WrapContents = false };
            // The flow runs right to left, so the first button added, "Yenile", sits at the far
            // right.
            act.Controls.Add(Btn("Yenile", Icons.Sync, () => Reload()));
            act.Controls.Add(Btn("Son Hazırlananlar", Icons.History, () => ShowRecent()));
            _stats = new PaintPanel { Dock = DockStyle.Fill, BackColor = Theme.KdsBg };
            _stats.Paint += PaintStats;
            bar.Controls.Add(_stats);
            bar.Controls.Add(act);
            // WinForms docks the last-added control first, so the left filter and the right
            // actions take their space before _stats fills what remains.
            bar.Controls.Add(_filter);

            _board = new KitchenBoard { Dock = DockStyle.Fill };
            _board.ItemTapped += (t, it) => Ui.Guard(() =>
            {
                // A tap moves an item one step. An item in the kitchen goes into preparation, and an
                // item in preparation becomes ready.
                ItemStatus next = it.Status == ItemStatus.Mutfakta ? ItemStatus.Hazirlaniyor : ItemStatus.Hazir;
                KitchenService.SetItemStatus(it.Id, next);
                Reload();
            });
            // The toast title is built before Reload, from the ticket that was tapped.
            _board.BumpTapped += t => Ui.Guard(() => { KitchenService.BumpOrder(t.Order.Id); Toast.Show(TicketTitle(t) + " hazır", ToastKind.Success); Reload(); });
            _board.StartTapped += t => Ui.Guard(() => { KitchenService.StartOrder(t.Order.Id); Reload(); });
            _board.PrintTapped += t => Ui.Guard(() => PrintService.PrintKitchen(t.Order.Id, t.Items, true));

            Controls.Add(_board);
            // The bar is added after the board so it claims the top strip, and the board fills the
            // space left below it.
            Controls.Add(bar);
            _tick.Tick += (s, e) => { _board.Invalidate(); _stats.Invalidate(); };
            _tick.Start();
        }

        private PosButton Btn(string text, char icon, Action a)
        {
            var b = new PosButton { Text = text, Icon = icon, CustomColor = Theme.KdsLine };
            // Longer labels get the wider size; for example "Yenile" (6 characters) is 130 px wide
            // and "Son Hazırlananlar" (17 characters) is 210 px.
            b.Size = new System.Drawing.Size(text.Length > 8 ? 210 : 130, 46);
            b.Margin = new Padding(8, 4, 0, 0);
            b.Font = Theme.Semi(10f);
            b.Click += (s, e) => Ui.Guard(a);
            return b;
        }

        public static string TicketTitle(KitchenTicket t)
        {
            if (t.Order.OrderType == OrderType.Masa) return "MASA " + t.Order.TableName;
            // A missing platform name falls back to "ONLINE", giving a title such as "ONLINE #57".
            if (t.Order.OrderType == OrderType.Online) return (t.Order.Platform ?? "ONLINE").ToUpper() + " #" + t.Order.OrderNo;
            return OrderService.TypeText(t.Order.OrderType).ToUpper() + " #" + t.Order.OrderNo;
        }

        public override void OnActivated() { Reload(); }
        /// <summary>
        /// Only the "kitchen" and "online" sync topics trigger a refetch; every other topic is
        /// ignored.
        /// </summary>
        public override void OnSync(HashSet<string> topics) { if (topics.Contains("kitchen") || topics.Contains("online")) Reload(); }

        private void Reload()
        {
            _tickets = KitchenService.ActiveTickets();
            var ids = new HashSet<int>(_tickets.Select(t => t.Order.Id));
            // Yeni sipariş sesi
            if (_known != null && ids.Any(i => !_known.Contains(i)) && Prefs.KdsSound)
            { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } }
            _known = ids;
            Fill();
            // The page title is refreshed because Subtitle counts the tickets and items in
            // _tickets.
            Main?.RefreshTitle();
        }

        private void Fill()
        {
            // With no tab selected, the filter falls back to 0 and the board shows every ticket.
            int f = (int)(_filter.SelectedTab?.Tag ?? 0);
            _board.SetTickets(_tickets.Where(t => f == 0 || (int)t.Order.OrderType == f
                || (f == 2 && t.Order.OrderType == OrderType.GelAl)).ToList());
            _stats.Invalidate();
        }

        private void PaintStats(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.KdsBg);
            int warn = Prefs.KdsWarnMinutes, late = Prefs.KdsLateMinutes;
            int lateC = _tickets.Count(t => (DateTime.Now - t.FirstSent).TotalMinutes >= late);
            // Tickets already counted as late are subtracted; for example, with warn 10 and late
            // 20, tickets aged 5, 12 and 25 minutes give lateC 1 and warnC 2 − 1 = 1.
            int warnC = _tickets.Count(t => (DateTime.Now - t.FirstSent).TotalMinutes >= warn) - lateC;
            float x = 10;
            // Three pills are drawn: total tickets, late tickets, and tickets past the warn
            // threshold but not yet late.
            foreach (var it in new (string Label, int Count, System.Drawing.Color Color)[] { ("Fiş", _tickets.Count, Theme.Info), ("Geciken", lateC, Theme.Danger), (warn + "+ dk", warnC, Theme.Warning) })
            {
                var r = new System.Drawing.RectangleF(x, 8, 118, 40);
                Theme.FillRound(g, Theme.KdsCard, r, 20);
                using (var b = new System.Drawing.SolidBrush(it.Color)) g.FillEllipse(b, r.X + 14, r.Y + 14, 12, 12);
                Theme.DrawText(g, it.Label, Theme.F(9.5f), Theme.SidebarText,
                    new System.Drawing.RectangleF(r.X + 32, r.Y, 60, r.Height), System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, true, false);
                Theme.DrawText(g, it.Count.ToString(), Theme.Semi(12f), System.Drawing.Color.White,
                    new System.Drawing.RectangleF(r.Right - 40, r.Y, 28, r.Height), System.Drawing.StringAlignment.Far, System.Drawing.StringAlignment.Center, true, false);
                // Each pill is 118 px wide, so a step of 128 leaves a 10 px gap between pills.
                x += 128;
            }
        }

        private void ShowRecent()
        {
            var list = KitchenService.RecentlyReady();
            var d = new DialogBase("Son hazırlananlar (geri çağırmak için dokunun)", 620, 680, Icons.History, null);
            var iv = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = System.Drawing.Color.White, Gap = 6, Pad = new Padding(0, 4, 4, 4), RowHeight = o => 54, EmptyText = "Son 2 saatte hazırlanan ürün yok" };
            iv.Painter = (g, r, o, st) =>
            {
                var it = (OrderItem)o;
                Theme.FillRound(g, st.Hover ? Theme.PrimarySoft : Theme.SurfaceAlt, r, 10);
                // The "0.##" format drops trailing zeros, so a quantity of 2 shows as "2" and 1.5
                // as "1.5".
                Theme.DrawText(g, ((double)it.Quantity).ToString("0.##") + " × " + it.ProductName, Theme.Semi(11f), Theme.Text,
                    new System.Drawing.Rectangle(r.X + 14, r.Y, r.Width - 200, r.Height), System.Drawing.StringAlignment.Near);
                // When ReadyAt is null, nothing follows the bullet.
                Theme.DrawText(g, "Sipariş " + it.OrderId + " • " + it.ReadyAt?.ToString("HH:mm"), Theme.F(9.5f), Theme.TextMuted,
                    new System.Drawing.Rectangle(r.Right - 190, r.Y, 176, r.Height), System.Drawing.StringAlignment.Far);
            };
            iv.ItemClick += o =>
            {
                var it = (OrderItem)o;
                // A recall closes the dialog with OK and reloads, so the recalled item shows up on
                // the board again.
                if (Dlg.Confirm(it.ProductName + " tekrar mutfak ekranına alınsın mı?", "Geri Çağır", "Geri Çağır", "Vazgeç", false))
                { KitchenService.Recall(it.Id); d.Finish(DialogResult.OK); Reload(); }
            };
            iv.SetItems(list, keepScroll: false);
            d.Content.Controls.Add(iv);
            d.AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
            Dlg.Show(d);
        }

        protected override void Dispose(bool disposing)
        { if (disposing) _tick.Dispose(); base.Dispose(disposing); }
    }
}

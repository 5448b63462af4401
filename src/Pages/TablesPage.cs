/*
 * Floor-plan page that shows tables as tiles, filtered by area tab and an optional my-tables
 * toggle. Reload pulls all table summaries into _tables, recounts each tab's occupied badge and
 * calls Fill, which filters that list into the view and repaints the summary strip. Badges and the
 * strip use the full list. A tap opens the order page after an ownership check, and a long press
 * on an occupied table offers quick actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>
    /// Dijital kat planı.
    /// Masalar büyük dokunma alanları olan kartlar halinde, bölge sekmeleriyle gösterilir;
    /// sekmelerde dolu masa sayısı yazar.
    /// Boş bir masaya basınca (istenirse kişi sayısı sorulup) yeni sipariş açılır.
    /// Dolu bir masada o masanın siparişi açılır; uzun basınca hızlı işlemler gelir.
    /// </summary>
    public class TablesPage : PageBase
    {
        public override string Title => "Masalar";
        readonly TabStrip _areas;
        readonly ItemView _view;
        readonly Panel _stats;
        /// <summary>
        /// Last unfiltered result of OrderService.GetTables, replaced only in Reload; Fill, the
        /// badges and PaintStats all read it.
        /// </summary>
        List<TableInfo> _tables = new List<TableInfo>();
        bool _onlyMine;
        readonly PosButton _mine;
        /// <summary>
        /// Every 30000 ms it only invalidates the tile view, redrawing from the same _tables; fresh
        /// data arrives only through Reload.
        /// </summary>
        readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 30000 };

        public TablesPage()
        {
            var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            _areas = new TabStrip { Dock = DockStyle.Fill };
            // Changing area just refilters the cached list, passing keepScroll false, while the
            // reload and toggle paths pass true.
            _areas.SelectedChanged += t => Fill(false);

            var right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 470, FlowDirection = FlowDirection.RightToLeft,
                                              BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
            var reload = Ui.Button("", Icons.Sync, BtnStyle.Outline, 50, 48, Reload);
            _mine = Ui.Button("Benim Masalarım", Icons.Person, BtnStyle.Outline, 190, 48, () =>
            {
                _onlyMine = !_onlyMine; _mine.Checked = _onlyMine; Fill(true);
            });
            var take = Ui.Button("Gel-Al Sipariş", Icons.Bag, BtnStyle.Soft, 180, 48, NewTakeaway);
            // Hidden for users without the paket_siparis permission.
            take.Visible = Session.Can("paket_siparis");
            foreach (Control c in new Control[] { reload, _mine, take })
            {
                c.Margin = new Padding(8, 0, 0, 0);
                right.Controls.Add(c);
            }
            // WinForms docks from the last added control back to the first, so the right panel
            // claims its width before the fill tab strip takes the rest; _view, _stats and head
            // below rely on the same order.
            head.Controls.Add(_areas);
            head.Controls.Add(right);

            // Alt özet şeridi
            _stats = new PaintPanel { Dock = DockStyle.Bottom, Height = 52, BackColor = Theme.Bg };
            _stats.Paint += PaintStats;

            _view = new ItemView
            {
                Dock = DockStyle.Fill,
                TileMinWidth = 178, TileHeight = 136, Gap = 16,
                Pad = new Padding(4, 14, 10, 14),
                KeyOf = o => ((TableInfo)o).Id,
                EmptyText = "Bu bölgede masa yok",
                EmptyIcon = Icons.Grid
            };
            _view.Painter = (g, r, o, st) => TablePainter.Paint(g, r, (TableInfo)o, st);
            _view.ItemClick += o => Ui.Guard(() => Open((TableInfo)o));
            _view.ItemLongPress += o => Ui.Guard(() => QuickActions((TableInfo)o));

            Controls.Add(_view);
            Controls.Add(_stats);
            Controls.Add(head);

            _tick.Tick += (s, e) => _view.Invalidate();
            _tick.Start();
        }

        public override void OnActivated()
        {
            var areas = FloorService.Areas();
            // Tag 0 marks the all-areas tab, and Reload and Fill read area 0 as no area filter;
            // other tabs carry the area Id.
            _areas.SetTabs(new[] { new TabStrip.Tab { Text = "Tüm Masalar", Tag = 0 } }.Concat(
                           areas.Select(a => new TabStrip.Tab { Text = a.Name, Tag = a.Id })), keepSelection: true);
            Reload();
        }

        public override void OnSync(HashSet<string> topics)
        {
            if (topics.Contains("tables") || topics.Contains("reservations") || topics.Contains("orders")) Reload();
        }

        void Reload()
        {
            _tables = OrderService.GetTables();
            // Sekmelerdeki sayılar, tıklamadan önce bile “kaç masam dolu?” sorusunu cevaplar.
            foreach (var t in _areas.Tabs)
            {
                int area = (int)t.Tag;
                // Counts open tables in the tab's area, or in every area for tag 0, ignoring the
                // my-tables filter: area 3 with two open tables gets "2", and 0 clears the badge
                // with null.
                int busy = _tables.Count(x => (area == 0 || x.AreaId == area) && x.OrderId != null);
                _areas.SetBadge(t.Tag, busy > 0 ? busy.ToString() : null);
            }
            Fill(true);
        }

        void Fill(bool keepScroll)
        {
            int area = (int)(_areas.SelectedTab?.Tag ?? 0);
            string me = Session.User?.FullName;
            // In my-tables mode a table stays if it is free or its WaiterName equals the user's
            // FullName, so free tables can still be opened; the match is by display name.
            var rows = _tables.Where(t => (area == 0 || t.AreaId == area) &&
                                          (!_onlyMine || t.WaiterName == me || t.OrderId == null));
            _view.SetItems(rows, keepScroll);
            _stats.Invalidate();
        }

        // ----------------------------------------------------------- altta özet
        void PaintStats(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.Bg);
            // Dolu counts every open order, so it overlaps the next two cards: open tables in
            // states Dolu, Hazir and HesapIstendi give Dolu 3, Servis Bekliyor 1, Hesap İstendi 1.
            var items = new[]
            {
                ("Boş",            _tables.Count(t => t.State == TableState.Bos),        Theme.Success),
                ("Dolu",           _tables.Count(t => t.OrderId != null),                Theme.Primary),
                ("Servis Bekliyor",_tables.Count(t => t.State == TableState.Hazir),      Theme.Info),
                ("Hesap İstendi",  _tables.Count(t => t.State == TableState.HesapIstendi),Theme.Warning),
                ("Rezerve",        _tables.Count(t => t.State == TableState.Rezerve),    Theme.Purple),
            };
            float x = 4;
            foreach (var (name, cnt, col) in items)
            {
                // Cards are 170 wide and x steps by 180; after five cards x is 904 and the open
                // total is right-aligned in the remaining width.
                var card = new RectangleF(x, 8, 170, 38);
                Theme.FillRound(g, Color.White, card, 19);
                Theme.DrawRound(g, Theme.Border, card, 19);
                using (var b = new SolidBrush(col)) g.FillEllipse(b, card.X + 14, card.Y + 13, 12, 12);
                Theme.DrawText(g, name, Theme.F(9.5f), Theme.TextMuted, new RectangleF(card.X + 34, card.Y, 100, card.Height),
                    StringAlignment.Near, StringAlignment.Center);
                Theme.DrawText(g, cnt.ToString(), Theme.Semi(11f), Theme.Text, new RectangleF(card.Right - 44, card.Y, 32, card.Height),
                    StringAlignment.Far, StringAlignment.Center);
                x += 180;
            }
            // Sums Total − Paid over open tables: 300/100 and 150/0 give 350.
            decimal open = _tables.Where(t => t.OrderId != null).Sum(t => t.Total - t.Paid);
            Theme.DrawText(g, "Açık masa tutarı:  " + Theme.Money(open), Theme.Semi(11.5f), Theme.Text,
                new RectangleF(x, 8, _stats.Width - x - 10, 38), StringAlignment.Far, StringAlignment.Center);
        }

        // ----------------------------------------------------------- aksiyonlar
        bool CheckOwner(TableInfo t)
        {
            if (t.OrderId == null || Session.Can("diger_garson_masalari")) return true;
            // A table with no waiter name, or opened by the current user, passes; otherwise
            // OrderPage.RequirePermission decides, with a message naming the table and its waiter.
            if (string.IsNullOrEmpty(t.WaiterName) || t.WaiterName == Session.User.FullName) return true;
            return OrderPage.RequirePermission("diger_garson_masalari",
                t.Name + " masası " + t.WaiterName + " tarafından açılmış.");
        }

        void Open(TableInfo t)
        {
            if (!CheckOwner(t)) return;
            int guests = 0;
            // Only new orders with the AskGuestCount preference on are asked; otherwise guests
            // stays 0.
            if (t.OrderId == null && Prefs.AskGuestCount)
            {
                // Suggests min(Capacity, 2): a 4-seat table proposes 2, a 1-seat table 1.
                decimal? g = Dlg.Number("Masa " + t.Name + " • Kişi sayısı", Math.Min(t.Capacity, 2),
                                        hint: "Masada oturan misafir sayısı");
                if (g == null) return;
                // Clamped to 0–99, then truncated by the cast: 150 gives 99, −3 gives 0, 2.7 gives
                // 2.
                guests = (int)Math.Max(0, Math.Min(99, g.Value));
            }
            Main.Push(OrderPage.ForTable(t.Id, t.Name, t.OrderId, guests));
        }

        void QuickActions(TableInfo t)
        {
            if (t.OrderId == null) { Open(t); return; }
            if (!CheckOwner(t)) return;
            // The order here must match the switch cases below, index 0 to 5.
            var names = new List<string> { "Siparişi Aç", "Adisyon Yazdır",
                                           t.BillRequested ? "Hesap İsteğini Kaldır" : "Hesap İstendi",
                                           "Masa Aktar", "Masa Birleştir", "Ödeme Al" };
            // A return value outside 0–5 matches no case and does nothing.
            int c = Dlg.Choice(t.Name + " • " + Theme.Money(t.Total), names, icon: Icons.Grid);
            int oid = t.OrderId.Value;
            switch (c)
            {
                case 0: Open(t); break;
                case 1: PrintService.PrintBill(oid, false); break;
                // Toggles from the tile's snapshot of BillRequested, then reloads; each changing
                // action reloads, printing does not.
                case 2: OrderService.SetBillRequested(oid, !t.BillRequested); Reload(); break;
                case 3: OrderPage.TransferFlow(oid, t.Name); Reload(); break;
                case 4: OrderPage.MergeFlow(oid, t.Id, t.Name); Reload(); break;
                case 5:
                    // If permission is refused, both the dialog and the reload are skipped.
                    if (!OrderPage.RequirePermission("odeme_al")) break;
                    Dlg.Show(new PaymentDialog(oid));
                    Reload();
                    break;
            }
        }

        void NewTakeaway()
        {
            string name = Dlg.Text("Gel-Al Sipariş", "", "Müşteri adı (isteğe bağlı)");
            // Null means cancelled; a blank name falls back to Gel-Al Müşteri, otherwise it is
            // trimmed.
            if (name == null) return;
            var cust = new Customer { Name = string.IsNullOrWhiteSpace(name) ? "Gel-Al Müşteri" : name.Trim() };
            Main.Push(OrderPage.NewDelivery(OrderType.GelAl, cust, null, 0));
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in Controls, so it is disposed here explicitly.
            if (disposing) _tick.Dispose();
            base.Dispose(disposing);
        }
    }
}

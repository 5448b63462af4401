/*
 * Shows the logged-in courier two card lists: orders assigned to `Session.UserId`, and open,
 * unassigned, non-GelAl orders whose delivery status is Hazir or Hazirlaniyor. `Reload` fetches
 * both lists from `DeliveryService`, hands them to the two `ItemView`s, repaints the summary strip
 * and refreshes the title. It runs on activation, on "delivery" or "kitchen" sync topics, and
 * after every claim or menu action. The subtitle and the four summary cards are computed from the
 * same `_my` and `_ready` fields, so they stay empty until the first `Reload`.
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
    /// Kurye modu: ona atanmış teslimatlar + henüz atanmamış hazır paketler.
    /// </summary>
    public class CourierPage : PageBase
    {
        public override string Title { get { return "Teslimatlarım"; } }
        public override string Subtitle
        {
            get
            {
                // Both counts run over whatever `ForCourier` returned; no date filter is applied
                // here despite the "bugün" wording.
                return _my.Count(o => o.Status == OrderStatus.Acik) + " aktif • bugün "
                    + _my.Count(o => o.DeliveryStatus == DeliveryStatus.Teslim) + " teslim";
            }
        }

        /// <summary>
        /// Both lists are replaced wholesale by `Reload`, never edited in place, and are read by
        /// `Subtitle` and `PaintSummary`.
        /// </summary>
        private List<Order> _my = new List<Order>();
        private List<Order> _ready = new List<Order>();
        private readonly ItemView _mine, _waiting;
        private readonly Panel _summary;

        public CourierPage()
        {
            // A height of 100 leaves room for the summary cards, which are drawn at y 6 with
            // height 82.
            _summary = new PaintPanel { Dock = DockStyle.Top, Height = 100, BackColor = Theme.Bg };
            _summary.Paint += PaintSummary;

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Bg };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

            // The header label is not needed after construction, so it is discarded with `out _`.
            _mine = MakeList("Benim teslimatlarım", Theme.Primary, grid, 0, out _);
            // Items arrive as object and are cast to `Order`, matching the casts in `KeyOf` and
            // `Painter`.
            _mine.ItemClick += o => Ui.Guard(() => MyActions((Order)o));
            _waiting = MakeList("Kurye bekleyen hazır paketler", Theme.Info, grid, 1, out _);
            _waiting.ItemClick += o => Ui.Guard(() => Claim((Order)o));

            // WinForms docks the last-added control first, so adding `_summary` after `grid` lets
            // the summary claim the top 100 px while the grid fills the rest.
            Controls.Add(grid);
            Controls.Add(_summary);
        }

        private ItemView MakeList(string title, Color accent, TableLayoutPanel grid, int col, out Label head)
        {
            var card = new RoundPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 14, 0),
                Padding = new Padding(10, 8, 14, 12),
                AccentTop = accent,
            };
            head = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 40,
                Font = Theme.Semi(12.5f),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                Padding = new Padding(6, 8, 0, 0),
            };
            var lv = new ItemView
            {
                Dock = DockStyle.Fill,
                GridMode = false,
                BackColor = Color.White,
                Gap = 10,
                Pad = new Padding(2, 4, 6, 4),
                RowHeight = _ => 150,
                KeyOf = o => ((Order)o).Id,
                EmptyText = "Teslimat yok",
                EmptyIcon = Icons.Bus,
            };
            lv.Painter = (g, r, o, st) => OrderCard.Paint(g, r, (Order)o, st);
            card.Controls.Add(lv);
            // `head` is added after the list for the same docking reason: it takes the top 40 px
            // and the list fills the remainder.
            card.Controls.Add(head);
            grid.Controls.Add(card, col, 0);
            return lv;
        }

        public override void OnActivated()
        {
            Reload();
        }

        public override void OnSync(HashSet<string> topics)
        {
            // Other sync topics are ignored, so unrelated changes cause no refetch.
            if (topics.Contains("delivery") || topics.Contains("kitchen"))
            {
                Reload();
            }
        }

        private void Reload()
        {
            _my = DeliveryService.ForCourier(Session.UserId);
            // For example, an open Paket order with no courier in Hazirlaniyor is listed here. A
            // GelAl order never is, and an order drops off this list once a courier is assigned.
            _ready = DeliveryService.Board()
                .Where(o => o.Status == OrderStatus.Acik && o.CourierId == null
                         && o.OrderType != OrderType.GelAl
                         && (o.DeliveryStatus == DeliveryStatus.Hazir || o.DeliveryStatus == DeliveryStatus.Hazirlaniyor))
                .ToList();
            _mine.SetItems(_my);
            _waiting.SetItems(_ready);
            _summary.Invalidate();
            // `Main` may be null, so the title refresh is skipped in that case.
            Main?.RefreshTitle();
        }

        private void PaintSummary(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.Bg);
            var delivered = _my.Where(o => o.DeliveryStatus == DeliveryStatus.Teslim).ToList();
            // The amount shown is the sum of `Paid` over delivered orders only.
            var earned = delivered.Sum(o => o.Paid);
            var cards = new[]
            {
                (Caption: "Aktif teslimat", Value: _my.Count(o => o.Status == OrderStatus.Acik).ToString(), Color: Theme.Primary, Icon: Icons.Bus),
                (Caption: "Bugün teslim", Value: delivered.Count.ToString(), Color: Theme.Success, Icon: Icons.CheckBig),
                (Caption: "Teslim tutarı", Value: Theme.Money(earned), Color: Theme.Info, Icon: Icons.Money),
                (Caption: "Bekleyen paket", Value: _ready.Count.ToString(), Color: Theme.Warning, Icon: Icons.Clock),
            };
            // Four cards share the width minus three 14 px gaps (42 px). With a width of 1000, w =
            // 239.5, so card 3 starts at x 760.5, is 237.5 wide and ends at 998.
            float w = (_summary.Width - 42) / 4f;
            for (int i = 0; i < cards.Length; i++)
            {
                var c = cards[i];
                var r = new RectangleF(i * (w + 14), 6, w - 2, 82);
                Theme.Card(g, r, 14, Color.White, Theme.Border, 4);
                var ico = new RectangleF(r.X + 16, r.Y + 17, 48, 48);
                // A heavily lightened tint of the accent colour fills the circle behind the icon.
                using (var b = new SolidBrush(Theme.Lighten(c.Color, 0.85f))) g.FillEllipse(b, ico);
                Icons.Draw(g, c.Icon, ico, c.Color, 20);
                // Text starts 78 px into the card, clearing the 48 px icon that sits 16 px in.
                Theme.DrawText(g, c.Caption, Theme.F(9.5f), Theme.TextMuted,
                    new RectangleF(r.X + 78, r.Y + 14, r.Width - 90, 22), StringAlignment.Near, StringAlignment.Center);
                Theme.DrawText(g, c.Value, Theme.Font(16, FontStyle.Bold), Theme.Text,
                    new RectangleF(r.X + 78, r.Y + 36, r.Width - 90, 32), StringAlignment.Near, StringAlignment.Center);
            }
        }

        private void Claim(Order o)
        {
            if (!Dlg.Confirm(string.Format("#{0} {1}\n{2}\n\nBu teslimatı üstlenmek istiyor musunuz?",
                    o.OrderNo, o.CustomerName, o.DeliveryAddress), "Teslimatı Üstlen", "Üstlen", "Vazgeç", false))
            {
                return;
            }
            // The order is assigned to the current user; the `Reload` below then moves it from the
            // waiting list into `_mine`.
            DeliveryService.AssignCourier(o.Id, Session.UserId);
            Toast.Show("#" + o.OrderNo + " size atandı", ToastKind.Success);
            Reload();
        }

        private void MyActions(Order o)
        {
            // Orders that are no longer open only get the detail view, not the action menu.
            if (o.Status != OrderStatus.Acik)
            {
                DeliveryActions.Show(o);
                return;
            }
            var actions = new List<string>();
            // "Yola Çıktım" is left out once the order is already Yolda, which shifts every later
            // index; that is why the switch below matches on text rather than on the index.
            if (o.DeliveryStatus != DeliveryStatus.Yolda)
            {
                actions.Add("Yola Çıktım");
            }
            actions.Add("Teslim Ettim");
            actions.Add("Haritada Göster");
            actions.Add("Sipariş Detayı");
            actions.Add("Teslimatı Bırak");
            int i = Dlg.Choice("#" + o.OrderNo + " • " + o.CustomerName,
                actions, o.DeliveryAddress + "\nTel: " + o.Phone
                    + (o.Remaining > 0 ? "  •  Tahsil edilecek: " + Theme.Money(o.Remaining) : "  •  Ödendi"),
                Icons.Bus);
            // A negative index means nothing was chosen, so the method returns without reloading.
            if (i < 0)
            {
                return;
            }
            switch (actions[i])
            {
                case "Yola Çıktım":
                    DeliveryActions.Dispatch(o);
                    break;
                case "Teslim Ettim":
                    DeliveryActions.Deliver(o);
                    break;
                case "Haritada Göster":
                    DeliveryActions.OpenMap(o.DeliveryAddress);
                    break;
                case "Sipariş Detayı":
                    DeliveryActions.Show(o);
                    break;
                case "Teslimatı Bırak":
                    // Clearing the courier to null puts the order back on the shared board; it
                    // reappears under waiting packages if it still passes the filter in `Reload`.
                    DeliveryService.AssignCourier(o.Id, null);
                    break;
            }
            // Reloads after any chosen action so both lists and the summary reflect the change.
            Reload();
        }
    }
}

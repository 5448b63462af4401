/*
 * Builds a modal view of one order: a painted progress tracker at the top, a row of quick-action
 * buttons, an info column on the left, and the item list with totals on the right. The constructor
 * loads the order's non-cancelled items once and derives the open, GelAl and flow flags that
 * decide which buttons are enabled and which footer buttons exist. The paint handlers read the
 * `_o` and `_items` fields each time they paint, so all panels draw the same snapshot. Every
 * state-changing action ends with `Finish(DialogResult.OK)`, so the dialog closes once the action
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.Services.Integrations;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>Sipariş detayı / durum akışı.</summary>
    public partial class OrderDetailDialog : DialogBase
    {
        /// <summary>
        /// Set once in the constructor and read by every paint handler; `_items` already excludes
        /// cancelled lines, so the header count and the list agree.
        /// </summary>
        readonly Order _o; readonly List<OrderItem> _items;
        readonly Color _accent;

        /// <summary>
        /// Loads the order by id and hands it to the main constructor.
        /// </summary>
        public OrderDetailDialog(int orderId) : this(OrderService.Get(orderId)) { }

        /// <summary>
        /// The title shows the platform for online orders and the type text for other orders. The
        /// icon is Bag for GelAl, Globe for Online and Car for any other type, and the accent
        /// colour comes from `OrderCard.TypeColor`.
        /// </summary>
        public OrderDetailDialog(Order o)
            : base("Sipariş #" + o.OrderNo + " • " + (o.OrderType == OrderType.Online ? o.Platform : OrderService.TypeText(o.OrderType)), 1000, 760,
                   o.OrderType == OrderType.GelAl ? Icons.Bag : o.OrderType == OrderType.Online ? Icons.Globe : Icons.Car, OrderCard.TypeColor(o))
        {
            _o = o;
            _accent = OrderCard.TypeColor(o);
            // Cancelled lines carry no amount and stay out of the list.
            _items = OrderService.GetItems(o.Id).Where(i => i.Status != ItemStatus.Iptal).ToList();
            // GelAl orders have no courier, map, address card or "Yolda" step, so `gel` gates all
            // of these below.
            bool open = o.Status == OrderStatus.Acik;
            bool gel = o.OrderType == OrderType.GelAl;
            // Online orders still awaiting approval are accepted or rejected on the online page.
            bool flow = open && o.DeliveryStatus != DeliveryStatus.OnayBekliyor;

            var steps = new PaintPanel { Dock = DockStyle.Top, Height = 104, BackColor = Color.White };
            steps.Paint += PaintSteps;

            var quick = new TableLayoutPanel { Dock = DockStyle.Top, Height = 78, RowCount = 1, BackColor = Color.White, Padding = new Padding(0, 6, 0, 0) };
            // Some permissions are checked when the buttons are built, through `Session.Can`,
            // which disables the button. Others are checked on click, through
            // `OrderPage.RequirePermission`, which leaves the button enabled. Print is always
            // enabled, and payment needs both flow and a positive `Remaining`. The edit action
            // closes this dialog before pushing the order page.
            var buttons = new[]
            {
                Quick("Siparişi Düzenle", Icons.Edit, Theme.Primary, () => { Finish(DialogResult.OK); (Dlg.MainWindow as MainForm)?.Push(OrderPage.ForOrder(_o.Id)); },
                    flow && Session.Can("paket_siparis")),
                Quick("Kurye Ata", Icons.Bus, Theme.Teal, () => { DeliveryActions.AssignCourier(_o); Finish(DialogResult.OK); },
                    flow && !gel && Session.Can("kurye_yonet")),
                Quick("Haritada Göster", Icons.Map, Theme.Info, () => DeliveryActions.OpenMap(_o.DeliveryAddress), !gel && !string.IsNullOrWhiteSpace(o.DeliveryAddress)),
                Quick("Ödeme Al", Icons.Money, Theme.Success, () => { if (!OrderPage.RequirePermission("odeme_al")) return; Dlg.Show(new PaymentDialog(_o.Id)); Finish(DialogResult.OK); },
                    flow && o.Remaining > 0),
                Quick("Adisyon Yazdır", Icons.Print, Theme.Sidebar, () => { if (OrderPage.RequirePermission("adisyon_yazdir")) PrintService.PrintBill(_o.Id, false); }, true),
                Quick("Siparişi İptal Et", Icons.Delete, Theme.Danger, CancelOrder, open),
            };
            // With six buttons, each column gets 100/6 ≈ 16.7% of the width.
            quick.ColumnCount = buttons.Length;
            foreach (var b in buttons)
            {
                quick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / buttons.Length));
                quick.Controls.Add(b);
            }

            var info = new PaintPanel { Dock = DockStyle.Left, Width = 360, BackColor = Color.White };
            info.Paint += PaintInfo;

            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.SurfaceAlt, Padding = new Padding(10, 8, 10, 10) };
            // Rows with a note are 68 px instead of 50, so the note drawn by `PaintItem` at `Y +
            // 44` with height 20 fits inside the row.
            var list = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, BackColor = Theme.SurfaceAlt, Gap = 6, Pad = new Padding(0, 4, 4, 4), SelectOnClick = false,
                RowHeight = x => string.IsNullOrEmpty(((OrderItem)x).Note) ? 50 : 68, Painter = PaintItem, EmptyText = "Ürün yok"
            };
            list.SetItems(_items);
            var totals = new PaintPanel { Dock = DockStyle.Bottom, Height = 136, BackColor = Theme.SurfaceAlt };
            totals.Paint += PaintTotals;
            var head = new Label { Dock = DockStyle.Top, Height = 30, Font = Theme.Semi(11), ForeColor = Theme.Text, BackColor = Theme.SurfaceAlt, Text = "Ürünler  (" + _items.Count + ")" };
            // WinForms docks controls in reverse order of adding. Because the list is added first,
            // it fills whatever space is left after the bottom totals panel and the top header are
            // placed.
            right.Controls.Add(list);
            right.Controls.Add(totals);
            right.Controls.Add(head);

            // The same reverse-docking rule applies here: `steps` is added last, so it sits at the
            // very top, with quick, the spacer and the left columns beneath it. The fill panel
            // `right` is added first, so it takes the remaining area.
            Body.Controls.Add(right);
            Body.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 16, BackColor = Color.White });
            Body.Controls.Add(info);
            Body.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Color.White });
            Body.Controls.Add(quick);
            Body.Controls.Add(steps);

            // Footer buttons run right to left: the next step of the delivery comes first.
            if (flow && !gel && o.DeliveryStatus != DeliveryStatus.Yolda) Act("Yola Çıktı", BtnStyle.Warning, Icons.Bus, () => DeliveryActions.Dispatch(_o), 170);
            if (flow) Act("Teslim Edildi", BtnStyle.Success, Icons.CheckBig, () => DeliveryActions.Deliver(_o), 180);
            AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
        }

        /// <summary>
        /// Footer action buttons always carry `DialogResult.OK`, so callers can tell that an action
        /// ran.
        /// </summary>
        private void Act(string text, BtnStyle style, char icon, Action a, int w)
        {
            AddButton(text, style, icon, a, DialogResult.OK, w);
        }

        /// <summary>
        /// The `Dock.Fill` and `Percent` column styles make every button take an equal share of the
        /// row. The right margin of 8 px separates neighbouring buttons.
        /// </summary>
        PosButton Quick(string text, char icon, Color color, Action a, bool enabled)
        {
            var b = new PosButton
            {
                Text = text,
                Icon = icon,
                Vertical = true,
                Style = BtnStyle.Soft,
                CustomColor = color,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Font = Theme.Semi(9.5f),
                IconSize = 18,
                Enabled = enabled,
            };
            b.Click += (s, e) => Ui.Guard(a);
            return b;
        }

        /// <summary>
        /// After the permission check, the user picks a reason from `AppSettings.CancelReasons`. A
        /// negative index means no choice was made, and nothing changes.
        /// </summary>
        void CancelOrder()
        {
            if (!OrderPage.RequirePermission("siparis_iptal")) return;
            // The reasons are copied to a list so that the index returned by the chooser maps
            // straight back to the reason text.
            var reasons = AppSettings.CancelReasons.ToList();
            int i = Dlg.Choice("İptal nedeni", reasons, $"#{_o.OrderNo} {_o.CustomerName} siparişi iptal edilecek.", Icons.Delete);
            if (i < 0) return;
            OrderService.CancelOrder(_o.Id, reasons[i]);
            // Online orders also report the `Iptal` status to the integration hub, but only after
            // the local cancel has been written.
            if (_o.OrderType == OrderType.Online) IntegrationHub.NotifyStatus(_o.Id, DeliveryStatus.Iptal);
            Toast.Show($"#{_o.OrderNo} iptal edildi", ToastKind.Warning);
            Finish(DialogResult.OK);
        }

        /// <summary>
        /// A cancelled order, whether by status or by delivery state, replaces the whole tracker
        /// with a single red banner and returns early.
        /// </summary>
        void PaintSteps(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Color.White);
            var c = (Control)sender;
            if (_o.Status == OrderStatus.Iptal || _o.DeliveryStatus == DeliveryStatus.Iptal)
            {
                var r = new RectangleF(0, 14, c.Width - 1, 64);
                Theme.FillRound(g, Theme.DangerSoft, r, 14);
                Icons.Draw(g, Icons.Error, new RectangleF(r.X + 16, r.Y, 40, r.Height), Theme.Danger, 22);
                Theme.DrawText(g, "Bu sipariş iptal edildi", Theme.Semi(13), Theme.Danger, new RectangleF(r.X + 64, r.Y, r.Width - 80, r.Height));
                return;
            }
            bool gel = _o.OrderType == OrderType.GelAl;
            // Levels run from 0 to 4. GelAl orders skip level 3, so they show four steps instead
            // of five. Only Alındı, Yolda and Teslim Edildi have a timestamp.
            var steps = new List<(string name, char icon, DateTime? at, int okLevel)> {
                ("Alındı", Icons.Clipboard, _o.CreatedAt, 0),
                ("Hazırlanıyor", Icons.Pizza, null, 1),
                ("Hazır", Icons.Ready, null, 2),
            };
            if (!gel) steps.Add(("Yolda", Icons.Bus, _o.DispatchedAt, 3));
            steps.Add(("Teslim Edildi", Icons.CheckBig, _o.DeliveredAt, 4));
            // Levels are compared with the integer value of `DeliveryStatus`, and a closed order
            // is forced to 4. For example, with status value 2 on a delivery order, levels 0 and 1
            // are done and level 2 is the current one.
            int current = (int)_o.DeliveryStatus;
            if (_o.Status == OrderStatus.Kapali) current = 4;

            // For a width of 1000 and five steps, `stepW` is 200, step centres fall at 100, 300
            // and so on, and each connector runs from `x + 28` to `x + 172`.
            float stepW = (float)c.Width / steps.Count;
            float y = 34, rad = 22;
            // bağlantı çizgileri
            for (int i = 0; i < steps.Count; i++)
            {
                float x = stepW * i + stepW / 2;
                if (i < steps.Count - 1)
                {
                    // A connector is coloured once the step it leads into has been reached (next
                    // level ≤ current).
                    using (var pen = new Pen(steps[i + 1].okLevel <= current ? _accent : Theme.Border, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(pen, x + rad + 6, y, x + stepW - rad - 6, y);
                }
            }
            for (int i = 0; i < steps.Count; i++)
            {
                var (name, icon, at, lvl) = steps[i];
                float x = stepW * i + stepW / 2;
                // Level 4 counts as done, not as current, when it is reached, so a delivered order
                // shows a check mark rather than a glow.
                bool done = lvl < current || (lvl == current && lvl == 4);
                bool now = lvl == current && !done;
                var rr = new RectangleF(x - rad, y - rad, rad * 2, rad * 2);
                if (now)
                    using (var glow = new SolidBrush(Theme.Lighten(_accent, 0.82f))) g.FillEllipse(glow, RectangleF.Inflate(rr, 6, 6));
                using (var br = new SolidBrush(done || now ? _accent : Theme.SurfaceAlt)) g.FillEllipse(br, rr);
                if (!done && !now) using (var pen = new Pen(Theme.Border, 1.5f)) g.DrawEllipse(pen, rr);
                Icons.Draw(g, done && !now ? Icons.Check : icon, rr, done || now ? Color.White : Theme.TextLight, 17);
                Theme.DrawText(g, name, now ? Theme.Semi(10.5f) : Theme.F(10), done || now ? Theme.Text : Theme.TextMuted,
                    new RectangleF(x - stepW / 2, y + rad + 8, stepW, 22), StringAlignment.Center);
                // The time is printed only for reached steps that carry a timestamp.
                if (at.HasValue && (done || now))
                    Theme.DrawText(g, at.Value.ToString("HH:mm"), Theme.F(8.5f), Theme.TextMuted,
                        new RectangleF(x - stepW / 2, y + rad + 28, stepW, 18), StringAlignment.Center);
            }
        }

        /// <summary>
        /// Draws one rounded card and returns the y where the next card starts. The value is
        /// wrapped to `w - 80`, and the height is the larger of 60 and the text height plus 36. A
        /// 40 px value gives a height of 76 and returns `y + 84`. Blank values are shown as "-".
        /// </summary>
        float InfoCard(Graphics g, float y, float w, char icon, Color color, string label, string value, Font font = null, Color? fore = null, Color? fill = null)
        {
            font = font ?? Theme.Semi(11);
            var size = g.MeasureString(string.IsNullOrWhiteSpace(value) ? "-" : value, font, (int)(w - 80));
            float h = Math.Max(60, size.Height + 36);
            var r = new RectangleF(0, y, w, h);
            Theme.FillRound(g, fill ?? Theme.SurfaceAlt, r, 12);
            var ic = new RectangleF(r.X + 12, r.Y + 12, 40, 40);
            using (var ib = new SolidBrush(Theme.Lighten(color, 0.84f))) g.FillEllipse(ib, ic);
            Icons.Draw(g, icon, ic, color, 17);
            Theme.DrawText(g, label, Theme.F(9), Theme.TextMuted, new RectangleF(r.X + 64, r.Y + 10, w - 76, 18));
            Theme.DrawText(g, string.IsNullOrWhiteSpace(value) ? "-" : value, font, fore ?? Theme.Text, new RectangleF(r.X + 64, r.Y + 28, w - 76, size.Height + 4), StringAlignment.Near, StringAlignment.Near, true, true);
            return y + h + 8;
        }

        /// <summary>
        /// Stacks cards from the top, each one starting where the previous one ended. GelAl orders
        /// omit the address and courier cards, and the note card appears only when a note exists.
        /// </summary>
        void PaintInfo(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Color.White);
            int w = ((Control)sender).Width - 1;
            float y = 0;
            y = InfoCard(g, y, w, Icons.Person, _accent, "Müşteri", _o.CustomerName + (string.IsNullOrWhiteSpace(_o.Phone) ? "" : "\n" + _o.Phone));
            if (_o.OrderType != OrderType.GelAl)
                y = InfoCard(g, y, w, Icons.Map, Theme.Info, "Teslimat adresi", _o.DeliveryAddress, Theme.F(10.5f));
            if (!string.IsNullOrWhiteSpace(_o.Note))
                y = InfoCard(g, y, w, Icons.Note, Theme.Warning, "Müşteri notu", _o.Note, Theme.Semi(10.5f), Theme.Darken(Theme.Warning, 0.35f), Theme.WarningSoft);
            // When the order is paid and `PaymentHint` is null, `string.Join` treats the null as
            // empty, giving "Ödendi  •  ". `TrimEnd` then strips the trailing bullet and spaces,
            // leaving "Ödendi".
            bool paid = _o.Remaining <= 0;
            y = InfoCard(g, y, w, Icons.Money, paid ? Theme.Success : Theme.Warning, "Ödeme",
                paid ? string.Join("  •  ", "Ödendi", _o.PaymentHint).TrimEnd('•', ' ')
                     : (_o.PaymentHint ?? "Ödenmedi") + "\nTahsil edilecek: " + Theme.Money(_o.Remaining),
                Theme.Semi(11), paid ? Theme.Success : Theme.Darken(Theme.Warning, 0.3f));
            // A missing courier is shown in the danger colour with placeholder text.
            if (_o.OrderType != OrderType.GelAl)
                y = InfoCard(g, y, w, Icons.Bus, _o.CourierName == null ? Theme.Danger : Theme.Teal, "Kurye",
                    _o.CourierName ?? "Henüz atanmadı", Theme.Semi(11), _o.CourierName == null ? Theme.Danger : Theme.Text);
        }

        /// <summary>
        /// Draws one item row. The quantity badge uses the "0.##" format, which drops trailing
        /// zeros, so 2 shows as "2". The name box stops 170 px short of the right edge to leave
        /// room for the price column. Complimentary items show "İkram" instead of an amount.
        /// </summary>
        void PaintItem(Graphics g, Rectangle r, object o, ItemState st)
        {
            var i = (OrderItem)o;
            Theme.FillRound(g, Color.White, r, 10);
            var qty = new RectangleF(r.X + 10, r.Y + 10, 34, 30);
            Theme.FillRound(g, Theme.Lighten(_accent, 0.85f), qty, 8);
            Theme.DrawText(g, i.Quantity.ToString("0.##"), Theme.Semi(10.5f), Theme.Darken(_accent, 0.2f), qty, StringAlignment.Center);
            Theme.DrawText(g, i.ProductName, Theme.Semi(10.5f), Theme.Text,
                new RectangleF(r.X + 54, r.Y + 4, r.Width - 170, 42), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawText(g, i.IsComplimentary ? "İkram" : Theme.Money(i.LineTotal), Theme.Semi(10.5f), Theme.Text,
                new RectangleF(r.Right - 120, r.Y + 4, 108, 42), StringAlignment.Far, StringAlignment.Center);
            if (!string.IsNullOrEmpty(i.Note))
                Theme.DrawText(g, "» " + i.Note, Theme.Font(9f, FontStyle.Italic), Theme.TextMuted,
                    new RectangleF(r.X + 54, r.Y + 44, r.Width - 66, 20));
        }

        /// <summary>
        /// `Total` is treated as the amount after discount: with a Total of 90 and a Discount of
        /// 10, the rows read 100, -10 and 90. The local `row` function advances the shared `y` by
        /// 24 for each row.
        /// </summary>
        void PaintTotals(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g);
            var c = (Control)sender;
            g.Clear(Theme.SurfaceAlt);
            float y = 10; float w = c.Width;
            void row(string l, string v, Color col)
            {
                Theme.DrawText(g, l, Theme.F(10), Theme.TextMuted, new RectangleF(0, y, w / 2, 22));
                Theme.DrawText(g, v, Theme.Semi(10.5f), col, new RectangleF(w / 2, y, w / 2, 22), StringAlignment.Far);
                y += 24;
            }
            using (var sep = new Pen(Theme.Border)) g.DrawLine(sep, 0, 2, w, 2);
            row("Ara toplam", Theme.Money(_o.Total + _o.Discount), Theme.Text);
            if (_o.Discount > 0) row("İndirim", "-" + Theme.Money(_o.Discount), Theme.Danger);
            row("Ödenen", Theme.Money(_o.Paid), Theme.Success);
            // The total bar is anchored 50 px above the bottom. At most three rows end at y = 82,
            // and the bar starts at 86 in the 136 px panel, so the rows and the bar do not
            // overlap.
            var tr = new RectangleF(0, c.Height - 50, w, 46);
            Theme.FillRound(g, Theme.Sidebar, tr, 12);
            Theme.DrawText(g, "TOPLAM", Theme.Semi(10.5f), Theme.SidebarText, new RectangleF(tr.X + 16, tr.Y, 120, tr.Height));
            Theme.DrawText(g, Theme.Money(_o.Total), Theme.Font(16, FontStyle.Bold), Color.White, new RectangleF(tr.X + 120, tr.Y, tr.Width - 136, tr.Height), StringAlignment.Far);
        }
    }
}

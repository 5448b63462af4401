/*
 * Runs the payment dialog for one order in three columns: unpaid items to pick from, an amount
 * entry area with totals and quick amounts, and the payment methods with the payments already
 * taken. Picking items sets the amount to their value, capped at what is still owed. A method
 * button sends the pad amount to OrderService.AddPayment, and Reload then fetches the order, items
 * and payments again and clears the selection. The painters, SetAmount and DoPay all read _order,
 * _sel and the pad value. Reload must run before Remaining is used, because Remaining returns 0
 * while _order is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>
    /// Hesap ödeme penceresi. Sol: siparişteki ürünler (dokunarak ürün, uzun basarak ürünün tamamı seçilir).
    /// Orta: klavye + hızlı tutarlar. Sağ: ödeme şekilleri. Kısmi ödeme alınabilir; kalan bittiğinde hesap kapanır.
    /// </summary>
    public class PaymentDialog : DialogBase
    {
        /// <summary>
        /// Every service call, print and reload in the dialog uses this id, so the dialog always
        /// works on a single order.
        /// </summary>
        private readonly int _orderId;
        /// <summary>
        /// Stays null until the first Reload; PushDisplay, Remaining and PaintSummary each check
        /// for that.
        /// </summary>
        private Order _order;
        /// <summary>
        /// Holds only the lines that still have an unpaid quantity; this is the list shown in the
        /// left column.
        /// </summary>
        private List<OrderItem> _items;
        private List<Payment> _payments;

        private readonly ItemView _itemView;
        private readonly ItemView _payView;
        private readonly NumPad _pad;
        private readonly Panel _summary;
        private readonly Panel _amountBox;
        /// <summary>
        /// Maps each picked item to the quantity to pay for it. Reload clears it, because the items
        /// are fetched again and the old keys no longer match the items on screen.
        /// </summary>
        private readonly Dictionary<OrderItem, decimal> _sel = new Dictionary<OrderItem, decimal>();
        /// <summary>
        /// Holds the change owed on the last cash payment for the amount box label; the pad's
        /// change handler clears it once the user types again.
        /// </summary>
        private decimal? _lastChange;
        /// <summary>
        /// Holds every line of the order, including cancelled, complimentary and fully paid ones;
        /// the customer display and the discount subtotal both use it.
        /// </summary>
        List<OrderItem> _allItems = new List<OrderItem>();

        public PaymentDialog(int orderId)
            : base("Ödeme", 1240, 800, Icons.Card, Theme.Success)
        {
            _orderId = orderId;
            Body.Padding = new Padding(20, 14, 20, 8);

            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.White
            };
            // The three columns take 36, 34 and 30 percent, which add up to the full width.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));

            // --- Ürünler ---
            var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 14, 0), BackColor = Color.White };
            var lblItems = Ui.Label("Ürüne göre öde", 11, true);
            lblItems.Dock = DockStyle.Top;
            var lblHint = new Label
            {
                Text = "Dokunarak ödenecek ürünleri seçin (uzun basış: tamamı)",
                Dock = DockStyle.Top,
                Height = 26,
                Font = Theme.F(9f),
                ForeColor = Theme.TextMuted
            };
            _itemView = new ItemView
            {
                Dock = DockStyle.Fill,
                GridMode = false,
                BackColor = Color.White,
                Gap = 6,
                Pad = new Padding(0, 4, 6, 4),
                RowHeight = x => 54,
                SelectOnClick = false,
                EmptyText = "Ödenmemiş ürün yok",
                EmptyIcon = Icons.CheckBig
            };
            _itemView.Painter = PaintItem;
            // Each tap raises the picked quantity by one and wraps back to zero. With 3 unpaid the
            // steps are 1, 2, 3, then 0, and the item is removed. With 2.5 unpaid the steps are 1,
            // 2, then 0, so a fractional remainder can only be picked by a long press.
            _itemView.ItemClick += o =>
            {
                var it = (OrderItem)o;
                // If the item is not picked yet, TryGetValue leaves cur at 0, so the first tap
                // gives 1.
                _sel.TryGetValue(it, out var cur);
                cur = cur + 1 > Unpaid(it) ? 0 : cur + 1;
                if (cur == 0) _sel.Remove(it); else _sel[it] = cur;
                SelectionChanged();
            };
            _itemView.ItemLongPress += o =>
            {
                var it = (OrderItem)o;
                // A long press always picks the whole unpaid quantity and never clears it; a tap
                // or "Temizle" does the clearing.
                _sel[it] = Unpaid(it);
                SelectionChanged();
            };

            var selBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Color.White,
                Padding = new Padding(0, 6, 0, 0)
            };
            selBar.Controls.Add(Ui.Button("Tümünü Seç", Icons.List, BtnStyle.Soft, 160, 46, () =>
            {
                // Picks the full unpaid quantity of every item currently listed in the view.
                foreach (var it in _itemView.Items.Cast<OrderItem>()) _sel[it] = Unpaid(it);
                SelectionChanged();
            }));
            selBar.Controls.Add(Ui.Button("Temizle", Icons.Close, BtnStyle.Outline, 130, 46, () =>
            {
                _sel.Clear();
                SelectionChanged();
            }));
            // WinForms docks controls from the last added to the first. The labels and the bottom
            // bar take their edges first, and the view added here fills the space that is left.
            left.Controls.Add(_itemView);
            left.Controls.Add(selBar);
            left.Controls.Add(lblHint);
            left.Controls.Add(lblItems);

            // --- Orta ---
            var mid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 14, 0), BackColor = Color.White };
            _summary = new PaintPanel { Dock = DockStyle.Top, Height = 128, BackColor = Color.White };
            _summary.Paint += PaintSummary;
            _amountBox = new PaintPanel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            _amountBox.Paint += PaintAmount;

            var quick = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = Color.White,
                Padding = new Padding(0, 6, 0, 0),
                WrapContents = false
            };
            // Fills the pad with the full amount still owed.
            quick.Controls.Add(Quick("Kalan", () => SetAmount(Remaining)));
            // Half of the amount owed, rounded to two decimals. Math.Round rounds a midpoint to
            // the even digit, so 45.25 / 2 = 22.625 becomes 22.62.
            quick.Controls.Add(Quick("½", () => SetAmount(Math.Round(Remaining / 2, 2))));
            quick.Controls.Add(Quick("Böl...", SplitPeople));
            // Each preset adds to the amount already on the pad: with 50 on the pad, the +20
            // button gives 70.
            foreach (var v in Prefs.QuickAmounts)
                quick.Controls.Add(Quick("+" + v.ToString("0.##"), () => SetAmount(_pad.Decimal + v)));

            _pad = new NumPad { Dock = DockStyle.Fill, AllowDecimal = true, ShowOk = false, BackColor = Color.White };
            // Any change on the pad hides the change label from the last payment and sends the new
            // amount to the customer display.
            _pad.ValueChanged += () =>
            {
                _lastChange = null;
                _amountBox.Invalidate();
                PushDisplay();
            };
            mid.Controls.Add(_pad);
            mid.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.White });
            mid.Controls.Add(quick);
            mid.Controls.Add(_amountBox);
            mid.Controls.Add(_summary);

            // --- Sağ ---
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 0, 0), BackColor = Color.White };
            var methods = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 250,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.White
            };
            methods.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            methods.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            methods.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            methods.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Cash is the only method that is always enabled; the other methods depend on Prefs
            // flags.
            methods.Controls.Add(Method("Nakit", Icons.Money, Theme.Success, () => DoPay("Nakit")), 0, 0);
            methods.Controls.Add(Method("Kredi Kartı", Icons.Card, Theme.Info, () => DoPay("Kredi Kartı"), Prefs.PayCard), 1, 0);
            // If exactly one meal card type is set up, payment goes straight to it. Otherwise the
            // user chooses from a list, and a negative index skips the payment.
            var meal = Prefs.MealCards;
            methods.Controls.Add(Method("Yemek Kartı", Icons.Tag, Theme.Purple, () =>
            {
                if (meal.Length == 1) { DoPay(meal[0]); return; }
                int i = Dlg.Choice("Yemek kartı türü", meal, null, Icons.Tag);
                if (i >= 0) DoPay(meal[i]);
            }, Prefs.PayMealCard && meal.Length > 0), 0, 1);
            // Works like the meal card button, using the list of other payment types.
            var other = Prefs.OtherPayments;
            methods.Controls.Add(Method("Diğer", Icons.Money, Theme.Sidebar, () =>
            {
                if (other.Length == 1) { DoPay(other[0]); return; }
                int i = Dlg.Choice("Ödeme türü", other, null, Icons.Money);
                if (i >= 0) DoPay(other[i]);
            }, Prefs.PayOther && other.Length > 0), 1, 1);

            var lblPayments = Ui.Label("Alınan ödemeler", 11, true);
            lblPayments.Dock = DockStyle.Top;
            lblPayments.Padding = new Padding(0, 14, 0, 6);
            _payView = new ItemView
            {
                Dock = DockStyle.Fill,
                GridMode = false,
                BackColor = Color.White,
                Gap = 6,
                Pad = new Padding(0, 4, 4, 4),
                RowHeight = x => 52,
                SelectOnClick = false,
                EmptyText = "Henüz ödeme alınmadı",
                EmptyIcon = Icons.Money
            };
            _payView.Painter = PaintPayment;
            // A long press on a taken payment starts its deletion; Ui.Guard wraps the call.
            _payView.ItemLongPress += o => Ui.Guard(() => DeletePayment((Payment)o));
            var note = new Label
            {
                Text = "Silmek için ödemeye uzun basın",
                Dock = DockStyle.Bottom,
                Height = 24,
                Font = Theme.F(8.5f),
                ForeColor = Theme.TextLight
            };
            right.Controls.Add(_payView);
            right.Controls.Add(note);
            right.Controls.Add(lblPayments);
            right.Controls.Add(methods);

            row.Controls.Add(left, 0, 0);
            row.Controls.Add(mid, 1, 0);
            row.Controls.Add(right, 2, 0);
            Body.Controls.Add(row);

            // "Kapat" closes with Cancel; only a finished payment ends with OK.
            AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 130);
            AddButton("Adisyon Yazdır", BtnStyle.Outline, Icons.Print, () => PrintService.PrintBill(_orderId, false), DialogResult.None, 190);
            AddButton("İndirim", BtnStyle.Outline, Icons.Percent, Discount, DialogResult.None, 140);
            // Keyboard input goes to the pad: digits as they are, '.' and ',' both as the comma
            // separator, and backspace (char 8) as the pad's delete key.
            KeyPress += (s, e) =>
            {
                if (char.IsDigit(e.KeyChar)) _pad.Press(e.KeyChar.ToString());
                else if (e.KeyChar == ',' || e.KeyChar == '.') _pad.Press(",");
                else if (e.KeyChar == 8) _pad.Press("⌫");
            };
            // After the thanks screen has been shown, closing the dialog leaves it on; otherwise
            // the customer display goes back to idle.
            FormClosed += (s, e) => { if (!_thanked) CustomerDisplay.Idle(); };
            // Reload must come first so that Remaining has an order to work from; then the pad is
            // filled with the full amount owed.
            Reload();
            SetAmount(Remaining);
        }

        // ------------------------------------------------------------ Müşteri ekranı

        void PushDisplay()
        {
            // Does nothing before the order has loaded.
            if (_order == null) return;
            // Table orders show the table name and the restaurant name. Other orders show the
            // order type with its number and the customer name.
            var d = DisplayOrder.From(
                _order.OrderType == OrderType.Masa ? "Masa " + _order.TableName : OrderService.TypeText(_order.OrderType) + " #" + _order.OrderNo,
                _order.OrderType == OrderType.Masa ? AppSettings.RestaurantName : _order.CustomerName, _allItems, _order.Discount, _order.Paid);
            // Total is set from the order itself after DisplayOrder.From builds the display
            // object.
            d.Total = _order.Total;
            CustomerDisplay.Payment(d, _pad.Decimal);
        }

        private bool _thanked;
        void ShowThanks(decimal change)
        {
            _thanked = true;
            CustomerDisplay.Thanks(change);
        }

        // ------------------------------------------------------------ Veri

        private decimal Remaining
        {
            // The result never goes below zero: with a total of 100 and 120 paid, it returns 0.
            get { return Math.Max(0, (_order == null ? 0 : _order.Total) - (_order == null ? 0 : _order.Paid)); }
        }

        private decimal Unpaid(OrderItem i)
        {
            // Has no lower bound; items with zero or less left are already dropped by the filter
            // in Reload.
            return i.Quantity - i.PaidQty;
        }

        private void Reload()
        {
            _order = OrderService.Get(_orderId);
            // Drops cancelled lines, complimentary lines and lines that are fully paid.
            _items = OrderService.GetItems(_orderId)
                .Where(i => i.Status != ItemStatus.Iptal && !i.IsComplimentary && i.Quantity - i.PaidQty > 0).ToList();
            _payments = OrderService.GetPayments(_orderId);
            _allItems = OrderService.GetItems(_orderId);
            _sel.Clear();
            _itemView.SetItems(_items, true);
            _payView.SetItems(_payments, true);
            // The title uses the table name for table orders, and the order number with the
            // customer name for any other order.
            Title = _order.OrderType == OrderType.Masa ? "Ödeme • Masa " + _order.TableName : "Ödeme • #" + _order.OrderNo + " " + _order.CustomerName;
            _summary.Invalidate();
            PushDisplay();
        }

        // ------------------------------------------------------------ Bileşenler

        private PosButton Quick(string text, Action a)
        {
            var b = new PosButton
            {
                Text = text,
                Style = BtnStyle.Soft,
                CustomColor = Theme.Info,
                Size = new Size(68, 44),
                Margin = new Padding(0, 0, 6, 0),
                Font = Theme.Semi(10f)
            };
            // Ui.Guard wraps the action for every quick button.
            b.Click += (s, e) => Ui.Guard(a);
            return b;
        }

        private PosButton Method(string text, char icon, Color color, Action a, bool enabled = true)
        {
            var b = new PosButton
            {
                Text = text,
                Icon = icon,
                Vertical = true,
                CustomColor = color,
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                Font = Theme.Semi(12f),
                IconSize = 28,
                Radius = 14,
                Enabled = enabled
            };
            // A disabled method button gets a tooltip pointing to the settings section where the
            // method was turned off.
            if (!enabled) new ToolTip().SetToolTip(b, "Bu ödeme yöntemi Ayarlar > Ödeme & Kasa bölümünden kapatılmış");
            b.Click += (s, e) => Ui.Guard(a);
            return b;
        }

        private void SetAmount(decimal v)
        {
            // A zero or negative amount clears the pad. Otherwise the value is formatted with at
            // most two decimals, and a period becomes a comma, so 12.5 gives "12,5".
            _pad.Value = v <= 0 ? "" : v.ToString("0.##").Replace('.', ',');
        }

        private void SelectionChanged()
        {
            _itemView.Invalidate();
            // Adds up unit price times picked quantity. If nothing is picked, the amount owed is
            // used. Otherwise the sum is capped: 2 × 15 = 30 picked with 25 owed gives 25.
            var total = _sel.Sum(kv => kv.Key.UnitPrice * kv.Value);
            SetAmount(_sel.Count == 0 ? Remaining : Math.Min(total, Remaining));
        }

        private void SplitPeople()
        {
            // Offers the guest count as the default when it is above 1, and 2 otherwise.
            var n = Dlg.Number("Kaç kişiye bölünsün?", _order.GuestCount > 1 ? _order.GuestCount : 2, false,
                "Kalan " + Theme.Money(Remaining) + " eşit bölünür");
            // A cancelled dialog or a count below 1 changes nothing.
            if (n == null || n < 1) return;
            // Rounds each share up to the cent: 100 / 3 = 33.333… becomes 3334 after ceiling on
            // the ×100 value, which gives 33.34.
            SetAmount(Math.Ceiling(Remaining / n.Value * 100) / 100);
        }

        // ------------------------------------------------------------ Ödeme

        private void DoPay(string method)
        {
            // Pays whatever is on the pad, whether the user typed it or it came from the selection
            // or a quick button.
            var amount = _pad.Decimal;
            if (amount <= 0) { Dlg.Warn("Ödeme tutarını girin."); return; }
            if (Remaining <= 0) { Dlg.Info("Bu siparişin ödenecek tutarı kalmadı.", "Bilgi"); return; }
            decimal change = 0;
            var credit = amount;
            // Only cash may go over the amount owed. With 80 owed and 100 cash, change is 20 and
            // 80 is recorded; a 100 card payment is refused.
            if (amount > Remaining)
            {
                if (method != "Nakit")
                {
                    Dlg.Warn("Girilen tutar kalan tutardan (" + Theme.Money(Remaining) + ") fazla olamaz.");
                    return;
                }
                change = amount - Remaining;   // nakitte para üstü
                credit = Remaining;            // sipariş bu tutarla kapanır
            }

            List<(int, decimal)> paidItems = null;
            // The payment is tied to the picked items only when their total matches the recorded
            // amount within 0.01. If the cap lowered it, for example 30 picked but 25 credited, no
            // items are linked.
            if (_sel.Count > 0 && Math.Abs(_sel.Sum(kv => kv.Key.UnitPrice * kv.Value) - credit) < 0.01m)
                paidItems = _sel.Select(kv => (kv.Key.Id, kv.Value)).ToList();

            // The returned flag tells whether this payment closed the order.
            bool closed = OrderService.AddPayment(_orderId, credit, method, null, paidItems);
            // Reload is needed before _order and Remaining are read again below, and it also
            // clears the selection that was just paid.
            Reload();
            _lastChange = change > 0 ? (decimal?)change : null;

            if (closed)
            {
                // In "auto" mode the receipt always prints; in "ask" mode it prints only if the
                // user confirms.
                var mode = Prefs.ReceiptMode;
                if (mode == "auto" || (mode == "ask" && Dlg.Confirm("Hesap kapatıldı. Satış fişi yazdırılsın mı?", "Fiş", "Yazdır", "Hayır", false)))
                    Ui.Guard(() => PrintService.PrintBill(_orderId, false));
                string line = change > 0 ? "Para üstü: " + Theme.Money(change) : "Ödeme tamamlandı.";
                // Marks the thanks screen as shown, so the FormClosed handler does not put the
                // display back to idle.
                ShowThanks(change);
                Toast.Show("Hesap kapatıldı", line, ToastKind.Success, false);
                if (change > 0)
                    Dlg.Success("Hesap kapatıldı.\n\nPARA ÜSTÜ:  " + Theme.Money(change), "Ödeme Tamamlandı");
                Finish(DialogResult.OK);
                return;
            }
            // Fully paid orders other than table and GelAl orders stay open. The dialog still ends
            // with OK and says the order closes on delivery.
            if (_order.OrderType != OrderType.Masa && _order.OrderType != OrderType.GelAl && Remaining <= 0)
            {
                ShowThanks(change);
                Toast.Show("Ödeme alındı", "Sipariş teslim edildiğinde kapanacak.", ToastKind.Success, false);
                Finish(DialogResult.OK);
                return;
            }

            // Partial payment: the pad is filled with the new amount owed, ready for the next
            // payment.
            SetAmount(Remaining);   // kalan tutar yeni kalanla güncellenir
            // Set again after SetAmount, because the pad's change handler clears this value
            // whenever the pad reports a change.
            _lastChange = change > 0 ? (decimal?)change : null;
            _amountBox.Invalidate();
            Toast.Show(method + ": " + Theme.Money(credit) + " alındı", ToastKind.Success);
        }

        private void DeletePayment(Payment p)
        {
            // Deleting a payment needs the "siparis_iptal" permission, and then a confirmation.
            if (!OrderPage.RequirePermission("siparis_iptal", "Ödeme silmek için yetki gereklidir."))
                return;
            if (!Dlg.Confirm(p.Method + " " + Theme.Money(p.Amount) + " ödemesi silinsin mi?", "Ödeme Sil", "Sil", "Vazgeç"))
                return;
            // After the deletion the order is fetched again and the pad gets the larger amount
            // owed.
            OrderService.DeletePayment(p.Id);
            Reload();
            SetAmount(Remaining);
        }

        private void Discount()
        {
            if (!OrderPage.RequirePermission("indirim")) return;
            // The current discount is offered as the default, and 0 removes it.
            var d = Dlg.Number("İndirim tutarı", _order.Discount, true, "Sipariş toplamından düşülecek tutar (0 = kaldır)", " ₺");
            if (d == null) return;
            // The discount is checked against the sum of all lines that are not cancelled, taken
            // from _allItems rather than only the unpaid list.
            decimal sub = _allItems.Where(i => i.Status != ItemStatus.Iptal).Sum(i => i.LineTotal);
            if (!Prefs.CheckDiscount(d.Value, sub)) return;
            OrderService.ApplyDiscount(_orderId, d.Value);
            Reload();
            SetAmount(Remaining);
        }

        // ------------------------------------------------------------ Çizim

        private void PaintItem(Graphics g, Rectangle r, object o, ItemState st)
        {
            // An item with any picked quantity is drawn with a green fill, a border and a badge
            // showing that quantity.
            var i = (OrderItem)o;
            _sel.TryGetValue(i, out var sel);
            bool selected = sel > 0;
            Theme.FillRound(g, selected ? Theme.SuccessSoft : Theme.SurfaceAlt, r, 10);
            if (selected) Theme.DrawRound(g, Theme.Success, r, 10, 1.5f);
            // The text width leaves 140 pixels free on the right for the badge and the amount.
            Theme.DrawText(g, i.ProductName, Theme.Semi(10.5f), Theme.Text, new RectangleF(r.X + 14, r.Y + 4, r.Width - 140, 26),
                StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, Unpaid(i).ToString("0.##") + " adet × " + Theme.Money(i.UnitPrice), Theme.F(9f), Theme.TextMuted,
                new RectangleF(r.X + 14, r.Y + 28, r.Width - 140, 20), StringAlignment.Near, StringAlignment.Center, true);

            if (selected)
            {
                var badge = new RectangleF(r.Right - 124, r.Y + 13, 34, 28);
                Theme.FillRound(g, Theme.Success, badge, 8);
                Theme.DrawText(g, sel.ToString("0.##"), Theme.Semi(10f), Color.White, badge, StringAlignment.Center, StringAlignment.Center, true);
            }
            // The amount on the right is the unpaid quantity times the unit price, not the picked
            // amount.
            Theme.DrawText(g, Theme.Money(Unpaid(i) * i.UnitPrice), Theme.Semi(10.5f), Theme.Text,
                new RectangleF(r.Right - 90, r.Y, 80, r.Height), StringAlignment.Far, StringAlignment.Center, true);
        }

        private void PaintPayment(Graphics g, Rectangle r, object o, ItemState st)
        {
            var p = (Payment)o;
            Theme.FillRound(g, Theme.SurfaceAlt, r, 10);
            // Cash is drawn green, card is drawn in the info colour, and any other method is drawn
            // purple.
            var color = p.Method == "Nakit" ? Theme.Success : p.Method == "Kredi Kartı" ? Theme.Info : Theme.Purple;
            Theme.FillRound(g, color, new RectangleF(r.X, r.Y + 10, 4, r.Height - 20), 2);
            Theme.DrawText(g, p.Method, Theme.Semi(10.5f), Theme.Text, new RectangleF(r.X + 14, r.Y + 4, r.Width - 130, 26),
                StringAlignment.Near, StringAlignment.Center, true);
            // The second line shows the payment time as HH:mm and the user who took it.
            Theme.DrawText(g, p.CreatedAt.ToString("HH:mm") + " • " + p.UserName, Theme.F(8.5f), Theme.TextMuted,
                new RectangleF(r.X + 14, r.Y + 28, r.Width - 130, 20), StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, Theme.Money(p.Amount), Theme.Semi(11f), color,
                new RectangleF(r.Right - 120, r.Y, 110, r.Height), StringAlignment.Far, StringAlignment.Center, true);
        }

        private void PaintSummary(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Color.White);
            // Until the order loads, only a white background is drawn.
            if (_order == null) return;
            int w = _summary.Width;
            // The 120-pixel box sits inside the 128-pixel panel, which leaves a gap below it.
            var box = new RectangleF(0, 0, w - 1, 120);
            Theme.FillRound(g, Theme.Sidebar, box, 14);
            Theme.DrawText(g, "Toplam", Theme.F(9.5f), Theme.SidebarText, new RectangleF(18, 12, 120, 20), StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, Theme.Money(_order.Total), Theme.Semi(12f), Color.White, new RectangleF(18, 32, w / 2f - 20, 26),
                StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, "Ödenen", Theme.F(9.5f), Theme.SidebarText, new RectangleF(w / 2f, 12, w / 2f - 18, 20), StringAlignment.Far, StringAlignment.Center, true);
            Theme.DrawText(g, Theme.Money(_order.Paid), Theme.Semi(12f), Theme.Hex("#5EE39A"), new RectangleF(w / 2f, 32, w / 2f - 18, 26),
                StringAlignment.Far, StringAlignment.Center, true);
            Theme.DrawText(g, "KALAN", Theme.Semi(10f), Theme.SidebarText, new RectangleF(18, 68, 120, 44), StringAlignment.Near, StringAlignment.Center, true);
            // The amount owed uses the largest font, aligned right across the rest of the box.
            Theme.DrawText(g, Theme.Money(Remaining), Theme.Font(22f, FontStyle.Bold, "Segoe UI"), Theme.Primary, new RectangleF(100, 64, w - 118, 50),
                StringAlignment.Far, StringAlignment.Center, true);
        }

        private void PaintAmount(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Color.White);
            var box = new RectangleF(0, 6, _amountBox.Width - 1, 62);
            Theme.FillRound(g, Theme.SurfaceAlt, box, 12);
            Theme.DrawRound(g, Theme.Primary, box, 12, 1.5f);
            // After a cash payment with change, the label shows that change in green until the pad
            // changes; otherwise it shows the amount prompt.
            Theme.DrawText(g, _lastChange.HasValue ? "Para üstü: " + Theme.Money(_lastChange.Value) : "Alınacak tutar", Theme.F(9.5f),
                _lastChange.HasValue ? Theme.Success : Theme.TextMuted, new RectangleF(16, 6, 220, 62), StringAlignment.Near, StringAlignment.Center, true);
            // An empty pad is shown as "0".
            string text = (_pad.Value.Length == 0 ? "0" : _pad.Value) + " ₺";
            Theme.DrawText(g, text, Theme.Font(20f, FontStyle.Bold, "Segoe UI"), Theme.Text, new RectangleF(120, 6, box.Width - 136, 62),
                StringAlignment.Far, StringAlignment.Center, true);
            // Shows a live change preview while the pad amount is above what is owed: with 80 owed
            // and 100 entered, it shows 20. Nothing is shown once nothing is owed.
            if (_pad.Decimal > Remaining && Remaining > 0)
                Theme.DrawText(g, "Para üstü: " + Theme.Money(_pad.Decimal - Remaining), Theme.Semi(9f), Theme.Success,
                    new RectangleF(16, 40, 240, 24), StringAlignment.Near, StringAlignment.Center, true);
        }
    }
}

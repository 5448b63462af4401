/*
 * Builds the delivery board: four columns of order cards grouped by delivery stage, a strip
 * showing each courier's current load, and buttons that start new delivery or pickup orders.
 * Reload pulls the board orders, couriers and per-courier counts from DeliveryService and splits
 * the orders into the columns. OrderCard draws each card, and DeliveryActions holds the dialogs
 * for opening an order, assigning a courier, dispatching, delivering and opening a map.
 * NewDeliveryDialog finds or creates the customer by phone and passes the customer, payment label
 * and fee back to NewOrder, which opens OrderPage.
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
    /// <summary>Paket Servis & Kurye Takibi: Hazırlanıyor → Kurye Bekliyor → Yolda → Teslim Edildi.</summary>
    public class DeliveryPage : PageBase
    {
        public override string Title { get { return "Paket Servis & Kurye Takibi"; } }
        /// <summary>
        /// Counts every loaded board order whose Status is open, delivered ones included, so it
        /// only changes when Reload replaces _orders.
        /// </summary>
        public override string Subtitle { get { return _orders.Count(o => o.Status == OrderStatus.Acik) + " aktif teslimat"; } }

        /// <summary>
        /// The array order sets the columns from left to right. Reload relies on index i here
        /// matching index i in _views.
        /// </summary>
        private readonly (DeliveryStatus Status, string Title, Color Color)[] _columns =
        {
            (DeliveryStatus.Hazirlaniyor, "Hazırlanıyor", Theme.Purple),
            (DeliveryStatus.Hazir, "Hazır • Kurye Bekliyor", Theme.Info),
            (DeliveryStatus.Yolda, "Yolda", Theme.Warning),
            (DeliveryStatus.Teslim, "Teslim Edildi", Theme.Success)
        };
        /// <summary>
        /// Filled in the constructor in the same order as _columns, so each entry is the list view
        /// and header label for the column at that index.
        /// </summary>
        private readonly List<(ItemView View, Label Header)> _views = new List<(ItemView, Label)>();
        private List<Order> _orders = new List<Order>();
        private List<User> _courierList = new List<User>();
        /// <summary>
        /// Maps courier id to that courier's active delivery count. A courier with no entry is
        /// treated as having zero.
        /// </summary>
        private Dictionary<int, int> _courierLoad = new Dictionary<int, int>();
        private readonly Panel _couriers;
        /// <summary>
        /// Fires every 30 seconds. It only triggers a repaint so the elapsed-time labels on the
        /// cards stay current without a full reload.
        /// </summary>
        private readonly Timer _tick = new Timer { Interval = 30_000 };

        public DeliveryPage()
        {
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false };
            var paket = Ui.Button("Yeni Paket Sipariş", Icons.Car, BtnStyle.Primary, 220, 50, () => NewOrder(OrderType.Paket));
            var gelal = Ui.Button("Yeni Gel-Al", Icons.Bag, BtnStyle.Soft, 170, 50, () => NewOrder(OrderType.GelAl));
            // One permission check controls both new-order buttons.
            paket.Visible = gelal.Visible = Session.Can("paket_siparis");
            gelal.Margin = new Padding(10, 0, 0, 0);
            var refresh = Ui.Button("", Icons.Sync, BtnStyle.Outline, 50, 50, Reload);
            refresh.Margin = new Padding(10, 0, 0, 0);
            actions.Controls.AddRange(new Control[] { paket, gelal, refresh });

            _couriers = new PaintPanel { Dock = DockStyle.Bottom, Height = 66, BackColor = Theme.Bg };
            _couriers.Paint += PaintCouriers;

            var cols = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = _columns.Length, RowCount = 1, BackColor = Theme.Bg,
                Padding = new Padding(0, 6, 0, 6)
            };
            foreach (var col in _columns)
            {
                // Each column gets an equal percentage of the width, 25% for the four stages.
                cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / _columns.Length));
                var frame = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(8, 8, 12, 12), AccentTop = col.Color };
                var header = new Label
                {
                    Dock = DockStyle.Top, Height = 40, Font = Theme.Semi(12), ForeColor = Theme.Text,
                    Text = col.Title, Padding = new Padding(8, 8, 0, 0), BackColor = Color.White
                };
                // Every card has a fixed height of 150 and is keyed by order Id.
                var view = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White, Gap = 10, Pad = new Padding(2, 4, 6, 4), RowHeight = _ => 150, KeyOf = o => ((Order)o).Id, EmptyText = "Sipariş yok", EmptyIcon = Icons.Car };
                view.Painter = (g, r, o, st) => OrderCard.Paint(g, r, (Order)o, st);
                // After the detail dialog closes, the board reloads so any change made in the
                // dialog appears.
                view.ItemClick += o => Ui.Guard(() => { DeliveryActions.Show((Order)o); Reload(); });
                frame.Controls.Add(view);
                // The header is added after the view so it docks to the top first and the Fill
                // view takes the rest of the frame.
                frame.Controls.Add(header);
                cols.Controls.Add(frame);
                _views.Add((view, header));
            }
            // WinForms docks the most recently added controls first. Adding the Fill grid before
            // the bottom and top strips lets the grid take whatever space they leave.
            Controls.Add(cols);
            Controls.Add(_couriers);
            Controls.Add(actions);

            // Invalidating forces a repaint but leaves the item lists unchanged.
            _tick.Tick += (s, e) => { foreach (var v in _views) v.View.Invalidate(); };
            _tick.Start();
        }

        public override void OnActivated() => Reload();
        public override void OnSync(HashSet<string> topics)
        {
            // Reloads only for sync topics that can change delivery orders or couriers.
            if (topics.Contains("delivery") || topics.Contains("online") || topics.Contains("kitchen") || topics.Contains("orders")) Reload();
        }

        private void Reload()
        {
            _orders = DeliveryService.Board();
            _courierList = DeliveryService.Couriers();
            _courierLoad = DeliveryService.ActiveCountByCourier();
            for (var i = 0; i < _columns.Length; i++)
            {
                var st = _columns[i].Status;
                // The delivered column shows delivered orders whatever their Status. The other
                // three columns show only orders that are still open.
                var list = _orders.Where(o => o.DeliveryStatus == st && (st == DeliveryStatus.Teslim || o.Status == OrderStatus.Acik)).ToList();
                // Newest delivery first. When DeliveredAt is null, ClosedAt is used as the sort
                // time.
                if (st == DeliveryStatus.Teslim) list = list.OrderByDescending(o => o.DeliveredAt ?? o.ClosedAt).ToList();
                _views[i].View.SetItems(list);
                // The header shows the column's count, for example "Yolda  (3)".
                _views[i].Header.Text = _columns[i].Title + "  (" + list.Count + ")";
            }
            _couriers.Invalidate();
            // Refreshes the page title so the Subtitle count of active deliveries updates too.
            Main?.RefreshTitle();
        }

        private void PaintCouriers(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.Bg);
            Theme.DrawText(g, "Kuryeler", Theme.Semi(11), Theme.TextMuted, new RectangleF(0, 10, 90, 46), StringAlignment.Near, StringAlignment.Center);
            float x = 96;
            foreach (var c in _courierList)
            {
                // When the courier has no entry, load stays 0 and the pill reads as available.
                _courierLoad.TryGetValue(c.Id, out var load);
                var r = new RectangleF(x, 10, 210, 46);
                Theme.FillRound(g, Color.White, r, 23);
                Theme.DrawRound(g, Theme.Border, r, 23);
                using (var bg = new SolidBrush(Theme.Hex(c.Color))) g.FillEllipse(bg, r.X + 6, r.Y + 6, 34, 34);
                Icons.Draw(g, Icons.Bus, new RectangleF(r.X + 6, r.Y + 6, 34, 34), Color.White, 15);
                Theme.DrawText(g, c.FullName, Theme.Semi(10), Theme.Text, new RectangleF(r.X + 48, r.Y + 3, 120, 22), StringAlignment.Near, StringAlignment.Center);
                Theme.DrawText(g, load == 0 ? "Müsait" : load + " teslimat", Theme.F(8.5f),
                    load == 0 ? Theme.Success : Theme.Warning, new RectangleF(r.X + 48, r.Y + 22, 120, 20), StringAlignment.Near, StringAlignment.Center);
                // Each pill is 210 wide with a 10 gap. For a strip 700 wide, pills are drawn at 96
                // and 316; x then becomes 536, which is past 480, so the loop stops after two
                // pills.
                x += 220;
                if (x > _couriers.Width - 220) break;
            }
        }

        private void NewOrder(OrderType type)
        {
            var dlg = new NewDeliveryDialog(type);
            // A cancelled dialog creates nothing. On OK, order entry continues on OrderPage with
            // the customer, payment label and fee.
            if (Dlg.Show(dlg) != DialogResult.OK) return;
            Main.Push(OrderPage.NewDelivery(type, dlg.Customer, dlg.PaymentHint, dlg.DeliveryFee));
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the 30-second timer along with the page.
            if (disposing) _tick.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Teslimat panosu kartı çizimi.</summary>
    public static class OrderCard
    {
        /// <summary>
        /// Online orders use their platform's brand color, pickup orders use teal and all other
        /// types use the primary color.
        /// </summary>
        public static Color TypeColor(Order o) => o.OrderType == OrderType.Online
            ? Services.Integrations.PlatformCatalog.BrandColor(o.Platform)
            : o.OrderType == OrderType.GelAl ? Theme.Teal : Theme.Primary;

        public static void Paint(Graphics g, Rectangle r, Order o, ItemState st)
        {
            var col = TypeColor(o);
            var area = new RectangleF(r.X, r.Y, r.Width, r.Height);
            // Hovering tints the card background with a very light version of the type color.
            Theme.FillRound(g, st.Hover ? Theme.Lighten(col, 0.95f) : Theme.SurfaceAlt, area, 12);
            Theme.DrawRound(g, Theme.Lighten(col, 0.6f), area, 12);
            // Draws the colored accent bar on the left edge, inset 12 pixels from the top and
            // bottom.
            Theme.FillRound(g, col, new RectangleF(r.X, r.Y + 12, 5, r.Height - 24), 2);

            var tag = o.OrderType == OrderType.Online ? o.Platform : OrderService.TypeText(o.OrderType);
            var tagFont = Theme.Semi(8);
            // The tag pill width is the measured text width plus 14 of padding. The order number
            // is placed just to the right of it.
            var tagW = g.MeasureString(tag, tagFont).Width + 14;
            Theme.Pill(g, tag, tagFont, col, Color.White, new RectangleF(r.X + 14, r.Y + 10, tagW, 20));
            Theme.DrawText(g, "#" + o.OrderNo, Theme.Semi(11), Theme.Text, new RectangleF(r.X + 20 + tagW, r.Y + 8, 70, 24), StringAlignment.Near, StringAlignment.Center);

            // Age is measured from the stage's own timestamp: dispatch time while on the way,
            // delivery time once delivered, and creation time otherwise.
            var tsRef = o.DeliveryStatus == DeliveryStatus.Yolda ? o.DispatchedAt : o.DeliveryStatus == DeliveryStatus.Teslim ? o.DeliveredAt : o.CreatedAt;
            var mins = (tsRef == null ? 0 : (DateTime.Now - tsRef.Value).TotalMinutes);
            // Turns red after 40 minutes and amber after 25. An order dispatched 30 minutes ago
            // shows amber, while delivered cards always stay muted.
            var ageColor = o.DeliveryStatus == DeliveryStatus.Teslim ? Theme.TextMuted : mins > 40 ? Theme.Danger : mins > 25 ? Theme.Warning : Theme.TextMuted;
            // Delivered cards show the clock time of delivery instead of an elapsed duration.
            var age = o.DeliveryStatus == DeliveryStatus.Teslim ? string.Format("{0:HH:mm}", o.DeliveredAt) : Theme.Elapsed(tsRef);
            Theme.DrawText(g, age, Theme.Semi(9), ageColor,
                new RectangleF(r.Right - 100, r.Y + 8, 88, 24), StringAlignment.Far, StringAlignment.Center);

            Theme.DrawText(g, o.CustomerName, Theme.Semi(11), Theme.Text, new RectangleF(r.X + 14, r.Y + 36, r.Width - 28, 22));
            // Falls back to the phone number when there is no delivery address.
            Theme.DrawText(g, o.DeliveryAddress ?? o.Phone, Theme.F(9), Theme.TextMuted, new RectangleF(r.X + 14, r.Y + 58, r.Width - 28, 36), StringAlignment.Near, StringAlignment.Near, true, true);

            Theme.DrawText(g, Theme.Money(o.Total), Theme.Font(12, FontStyle.Bold, "Segoe UI"), Theme.Text, new RectangleF(r.X + 14, r.Bottom - 50, 140, 24));
            // Cancelled orders show no payment text. Otherwise, nothing remaining reads as paid in
            // green, and a balance shows the payment hint or "unpaid" in amber.
            Theme.DrawText(g, o.Status == OrderStatus.Iptal ? "" : o.Remaining <= 0 ? "Ödendi" : (o.PaymentHint ?? "Ödenmedi"),
                Theme.F(8.5f), o.Remaining <= 0 ? Theme.Success : Theme.Warning, new RectangleF(r.X + 14, r.Bottom - 28, 160, 20));

            // Cancelled cards end with the cancel pill, so no courier line is drawn.
            if (o.Status == OrderStatus.Iptal)
            {
                Theme.Pill(g, "İPTAL EDİLDİ", Theme.Semi(8.5f), Theme.Danger, Color.White, new RectangleF(r.Right - 112, r.Bottom - 38, 100, 24));
                return;
            }
            // Pickup orders have no courier, so the card ends here.
            if (o.OrderType == OrderType.GelAl) return;
            var courier = o.CourierName ?? "Kurye atanmadı";
            // An unassigned courier is drawn in the danger color to stand out.
            var courierColor = o.CourierName == null ? Theme.Danger : Theme.Info;
            Icons.Draw(g, Icons.Bus, new RectangleF(r.Right - 160, r.Bottom - 40, 22, 28), courierColor, 13);
            Theme.DrawText(g, courier, Theme.Semi(9), courierColor,
                new RectangleF(r.Right - 136, r.Bottom - 40, 124, 28), StringAlignment.Far, StringAlignment.Center);
        }
    }

    public static class DeliveryActions
    {
        /// <summary>
        /// Opens the detail dialog by order Id, so it works from stored data and not from the
        /// card's copy.
        /// </summary>
        public static void Show(Order o) => Dlg.Show(new OrderDetailDialog(o.Id));

        public static void AssignCourier(Order o)
        {
            var couriers = DeliveryService.Couriers();
            if (couriers.Count == 0) { Dlg.Warn("Tanımlı kurye yok. Ayarlar > Kullanıcılar bölümünden 'Kurye' rolünde kullanıcı ekleyin."); return; }
            var load = DeliveryService.ActiveCountByCourier();
            // One option per courier showing their active count, plus a final "remove courier"
            // option whose index equals couriers.Count.
            var options = couriers.Select(c => c.FullName + "  (" + (load.TryGetValue(c.Id, out var n) ? n + " teslimat" : "müsait") + ")").Concat(new[] { "Kuryeyi Kaldır" }).ToList();
            var idx = Dlg.Choice("Kurye seçin", options, "#" + o.OrderNo + " " + o.CustomerName, Icons.Bus,
                couriers.Select(c => Theme.Hex(c.Color)).ToList());
            // A negative index means the choice was dismissed, and nothing changes.
            if (idx < 0) return;
            // An index past the courier list is the final option, which clears the assignment by
            // passing null.
            DeliveryService.AssignCourier(o.Id, idx < couriers.Count ? (int?)couriers[idx].Id : null);
            Toast.Show(idx < couriers.Count ? "#" + o.OrderNo + " → " + couriers[idx].FullName : "Kurye kaldırıldı", ToastKind.Success);
        }

        public static void Dispatch(Order o)
        {
            // A delivery order with no courier gets a chance to be assigned first, but only for
            // users allowed to manage couriers. The order is then re-read so the later calls use
            // the updated record.
            if (o.CourierId == null && o.OrderType == OrderType.Paket && Session.Can("kurye_yonet")) { AssignCourier(o); o = OrderService.Get(o.Id); }
            DeliveryService.SetStatus(o.Id, DeliveryStatus.Yolda);
            // The new status is also reported through IntegrationHub.
            Services.Integrations.IntegrationHub.NotifyStatus(o.Id, DeliveryStatus.Yolda);
            Toast.Show("#" + o.OrderNo + " yola çıktı", ToastKind.Info);
        }

        public static void Deliver(Order o)
        {
            // Re-reads the order so the remaining balance is current before deciding whether
            // payment must be collected.
            o = OrderService.Get(o.Id);
            // Used when nothing remains to collect.
            var payment = "Nakit";
            if (o.Remaining > 0)
            {
                var methods = new[] { "Nakit", "Kredi Kartı", "Yemek Kartı", "Online Ödeme" };
                var idx = Dlg.Choice("Tahsilat • " + Theme.Money(o.Remaining), methods, "Teslimatta tahsil edilen ödeme yöntemi:", Icons.Money,
                    new[] { Theme.Success, Theme.Info, Theme.Purple, Theme.Sidebar });
                // Dismissing the payment choice cancels the delivery entirely.
                if (idx < 0) return;
                payment = methods[idx];
            }
            DeliveryService.Deliver(o.Id, payment);
            Toast.Show("#" + o.OrderNo + " teslim edildi", ToastKind.Success);
        }

        public static void OpenMap(string address)
        {
            try
            {
                // Opens a map search for the escaped address in the shell's default handler. Any
                // failure to start it is shown as an error dialog.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(address)) { UseShellExecute = true });
            }
            catch (Exception ex) { Dlg.Error("Harita açılamadı: " + ex.Message, "Hata"); }
        }
    }

    /// <summary>Müşteri telefonla aranarak otomatik bulunur; yoksa yeni kayda hazırlanır.</summary>
    public partial class NewDeliveryDialog : DialogBase
    {
        private readonly InputBox _phone;
        private readonly InputBox _name;
        private readonly TextArea _address;
        private readonly TextArea _addrNote;
        private readonly Label _found;
        private readonly SelectBox _payment;
        private readonly InputBox _fee;
        /// <summary>
        /// Set by Lookup, or by Continue as a last check. When set, Continue updates this customer
        /// instead of creating a new one.
        /// </summary>
        private Customer _existing;

        public Customer Customer { get; private set; }
        public string PaymentHint { get { return _payment.SelectedItem as string; } }
        /// <summary>
        /// Parsed from the fee text on each read. For pickup orders the hidden field holds "0".
        /// </summary>
        public decimal DeliveryFee { get { return Ui.ParseDecimal(_fee.Text); } }

        public NewDeliveryDialog(OrderType type)
            : base(type == OrderType.Paket ? "Yeni Paket Sipariş" : "Yeni Gel-Al Sipariş", 720, type == OrderType.Paket ? 700 : 500, type == OrderType.Paket ? Icons.Car : Icons.Bag)
        {
            bool paket = type == OrderType.Paket;
            var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true, Padding = new Padding(0, 4, 0, 0) };
            _phone = Ui.Input("", false, 300);
            var inner = Ui.Inner(_phone);
            // Enter in the phone box runs the lookup. SuppressKeyPress keeps the key from being
            // handled any further by the control.
            if (inner != null) inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Ui.Guard(Lookup); } };
            fields.Controls.Add(Ui.Field("Telefon", _phone, 300));
            var find = Ui.Button("Müşteri Bul", Icons.Search, BtnStyle.Soft, 170, 42, Lookup);
            find.Margin = new Padding(0, 24, 16, 10);
            fields.Controls.Add(find);
            // Forces a line break after the find button so the result label starts on its own row.
            fields.SetFlowBreak(find, true);
            _found = new Label { AutoSize = false, Size = new Size(640, 40), Font = Theme.F(10), ForeColor = Theme.TextMuted, Margin = new Padding(0, 0, 0, 8),
                Text = "Telefon numarasını yazıp Enter'a basın; kayıtlı müşteri bilgileri otomatik gelir." };
            fields.Controls.Add(_found);
            _name = Ui.Input("", false, 320);
            _name.UpperCase = true;
            fields.Controls.Add(Ui.Field("Ad Soyad", _name, 320));
            _address = new TextArea { Height = 80 };
            _addrNote = new TextArea { Height = 60 };
            var addr = Ui.Field("Adres", _address, 640);
            var note = Ui.Field("Adres tarifi", _addrNote, 640);
            // Gel-Al has no address; Continue leaves it untouched for that type.
            addr.Visible = note.Visible = paket;
            fields.Controls.Add(addr);
            fields.Controls.Add(note);
            _payment = new SelectBox();
            // For delivery orders each label gets the "Kapıda " prefix, for example "Kapıda
            // Nakit". PaymentHint returns the selected label, and it later appears on the order
            // card.
            _payment.SetItems(new[] { "Nakit", "Kredi Kartı", "Yemek Kartı" }.Select(x => (paket ? "Kapıda " : "") + x).ToList());
            _payment.SelectedItem = _payment.Items[0];
            fields.Controls.Add(Ui.Field("Ödeme", _payment, 300));
            // Delivery orders start with the saved default fee formatted without trailing zeros,
            // so 20 shows as "20" and 15.5 as "15.5".
            _fee = Ui.Input(paket ? Prefs.DeliveryFee.ToString("0.##") : "0", false, 180);
            var fee = Ui.Field("Teslimat ücreti (₺)", _fee, 180);
            fee.Visible = paket;
            fields.Controls.Add(fee);
            Body.Controls.Add(fields);

            // DialogResult.None keeps the dialog open until Continue validates the input and calls
            // Finish itself.
            AddButton("Devam", BtnStyle.Primary, Icons.Forward, () => Continue(type), DialogResult.None, 160);
            AddButton("Vazgeç", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
            // Focuses the inner text box when one was found, otherwise the phone InputBox itself.
            Shown += (s, e) => (inner ?? (Control)_phone).Focus();
        }

        private void Lookup()
        {
            // Each call replaces _existing, so a phone number with no match clears any customer
            // found earlier.
            _existing = CustomerService.FindByPhone(_phone.Text);
            if (_existing == null)
            {
                _found.ForeColor = Theme.Info;
                _found.Text = "Kayıtlı müşteri bulunamadı. Bilgileri girerek yeni müşteri oluşturabilirsiniz.";
                return;
            }
            var hist = CustomerService.History(_existing.Id);
            _found.ForeColor = Theme.Success;
            // Shows the name, the number of closed orders, the first history entry's date when
            // there is history, and the customer note if one is set.
            _found.Text = "✔ " + _existing.Name + " • " + hist.Count(h => h.Status == OrderStatus.Kapali) + " sipariş" +
                          (hist.Count > 0 ? " • son: " + hist[0].CreatedAt.ToString("dd.MM.yyyy") : "") +
                          (string.IsNullOrEmpty(_existing.Note) ? "" : " • " + _existing.Note);
            _name.Text = _existing.Name;
            // Writes back the stored phone value, overwriting what was typed.
            _phone.Text = _existing.Phone;
            _address.Text = _existing.Address ?? "";
            _addrNote.Text = _existing.AddressNote ?? "";
        }

        private void Continue(OrderType type)
        {
            if (string.IsNullOrWhiteSpace(_name.Text)) { Dlg.Warn("Müşteri adını girin."); return; }
            if (type == OrderType.Paket && string.IsNullOrWhiteSpace(_address.Text)) { Dlg.Warn("Paket servis için adres zorunludur."); return; }
            // Covers a phone that was typed but never looked up, so a known number still reuses
            // the existing customer record.
            if (_existing == null && !string.IsNullOrWhiteSpace(_phone.Text))
            {
                _existing = CustomerService.FindByPhone(_phone.Text);
            }
            var c = _existing ?? new Customer();
            c.Name = _name.Text.Trim();
            c.Phone = _phone.Text.Trim();
            if (type == OrderType.Paket)
            {
                c.Address = _address.Text.Trim();
                c.AddressNote = _addrNote.Text.Trim();
            }
            // A customer is saved only when a phone is given, and the returned Id is stored on it.
            // Without a phone, the customer is passed on unsaved.
            if (!string.IsNullOrWhiteSpace(c.Phone)) c.Id = CustomerService.Save(c);
            Customer = c;
            Finish(DialogResult.OK);
        }
    }
}

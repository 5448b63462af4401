/*
 * Builds the order screen: a left card lists the order's lines, totals and line tools, and a right
 * panel shows product tiles filtered by category tab or search text. Lines come from two lists:
 * `_saved`, reloaded from `OrderService` for the current order id, and `_pending`, lines added
 * here that live only in memory until `Send` writes them through `OrderService` or
 * `DeliveryService`. `ReloadOrder` finds the order (for a table, by looking up its open row),
 * refreshes `_saved` and calls `RefreshLines`, which rebuilds the list, button states, painted
 * panels and the customer display. Line tools change pending lines directly but route changes to
 * saved lines through service calls followed by `ReloadOrder`. Pages come only from the three
 * factory methods; `OnActivated` loads the catalogue and then the order, and `OnSync` reloads
 * whichever part a notified topic touches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>Sipariş ekranı: sol adisyon listesi, sağ ürün menüsü. Masa ve paket siparişleri bunu kullanır.</summary>
    public class OrderPage : PageBase
    {
        /// <summary>
        /// `_orderId` stays null until an order exists. `_tableId` and `_tableName` identify a
        /// table order. `_customer`, `_paymentHint` and `_deliveryFee` are set only by
        /// `NewDelivery` and are passed on when the delivery order is created.
        /// </summary>
        int? _tableId; int? _orderId; string _tableName; Customer _customer; string _paymentHint; decimal _deliveryFee;

        /// <summary>
        /// Lines already stored for the order. The list is replaced as a whole on every reload
        /// rather than edited in place.
        /// </summary>
        List<OrderItem> _saved = new List<OrderItem>();
        /// <summary>
        /// Lines added on this screen and not yet sent. The same objects sit in the line list, so
        /// selecting and editing a row changes them directly. `HasUnsavedWork` and `CanLeave`
        /// depend on whether this list is empty.
        /// </summary>
        readonly List<OrderItem> _pending = new List<OrderItem>();
        List<Product> _products = new List<Product>();
        /// <summary>
        /// Categories keyed by id, so a product tile can look up its category colour.
        /// </summary>
        Dictionary<int, Category> _cats = new Dictionary<int, Category>();

        /// <summary>
        /// `_lines` keys rows by the `OrderItem` object itself, while `_grid` keys tiles by product
        /// Id.
        /// </summary>
        readonly ItemView _lines, _grid;
        readonly TabStrip _catTabs;
        readonly InputBox _search;
        readonly Panel _head, _totals;
        readonly PosButton _send, _pay, _more, _minus, _plus, _qty, _note, _remove, _gift, _guestsBtn;
        OrderType _type = OrderType.Masa;
        /// <summary>
        /// Guest count entered before an order exists. It is shown and sent only while the order's
        /// own count is not positive.
        /// </summary>
        int _guests;
        /// <summary>
        /// Last loaded order. While it is null, `Discount` and `Paid` fall back to zero.
        /// </summary>
        Order _order;

        /// <summary>
        /// Table orders show the table name. Other types show "Yeni" plus the type text until the
        /// order is created, then the type text with the order number.
        /// </summary>
        public override string Title => _type == OrderType.Masa ? "Masa " + _tableName
            : _order == null ? "Yeni " + OrderService.TypeText(_type) : $"{OrderService.TypeText(_type)} #{_order.OrderNo}";
        public override string Subtitle
        {
            get
            {
                // The guest part is appended only when the count is positive; otherwise the last
                // segment is empty.
                if (_type == OrderType.Masa) return _order != null
                    ? $"Açılış {_order.CreatedAt:HH:mm} • {_order.WaiterName} • {(_order.GuestCount > 0 ? _order.GuestCount + " kişi" : "")}" : "Yeni sipariş";
                // For non-table orders, the customer picked at creation takes precedence over the
                // stored order's name and phone.
                return (_customer?.Name ?? _order?.CustomerName) + " " + (_customer?.Phone ?? _order?.Phone);
            }
        }

        /// <summary>
        /// `orderId` may be null; `ReloadOrder` then looks up the table's open order itself.
        /// </summary>
        public static OrderPage ForTable(int tableId, string tableName, int? orderId, int guests)
            => new OrderPage { _tableId = tableId, _tableName = tableName, _orderId = orderId, _guests = guests, _type = OrderType.Masa };
        /// <summary>
        /// Reads the order at once to copy its type and table, so the id must refer to an existing
        /// order.
        /// </summary>
        public static OrderPage ForOrder(int orderId)
        { var o = OrderService.Get(orderId); return new OrderPage { _orderId = orderId, _type = o.OrderType, _tableId = o.TableId, _tableName = o.TableName }; }
        /// <summary>
        /// No order id is set here; the order is created on the first `Send` through
        /// `DeliveryService.Create`.
        /// </summary>
        public static OrderPage NewDelivery(OrderType type, Customer c, string paymentHint, decimal deliveryFee)
            => new OrderPage { _type = type, _customer = c, _paymentHint = paymentHint, _deliveryFee = deliveryFee };

        /// <summary>
        /// Private, so pages are built only through the factories. It only lays out controls; data
        /// is loaded later in `OnActivated`.
        /// </summary>
        OrderPage()
        {
            Padding = new Padding(16, 4, 20, 16);

            // ── Adisyon kartı ───────────────────────────────────────────────
            var card = new RoundPanel { Dock = DockStyle.Left, Width = 450, Padding = new Padding(10, 10, 14, 14), Shadow = 4 };
            // Üst bilgi
            _head = new PaintPanel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            var back = new PosButton { Icon = Icons.Back, Style = BtnStyle.Soft, Size = new Size(52, 52), Location = new Point(6, 10), IconSize = 18 };
            back.Click += (s, e) => Main.GoBack();
            _head.Controls.Add(back);
            _head.Paint += PaintHead;
            // The guests button starts at x=330 and is re-anchored to the right edge on each
            // header resize. For example, a header 440 wide gives Left = 440 − 84 − 6 = 350.
            _guestsBtn = new PosButton { Icon = Icons.People, Style = BtnStyle.Outline, Size = new Size(84, 52), IconSize = 18, Location = new Point(330, 10), Font = Theme.Semi(11) };
            _head.Resize += (s, e) => _guestsBtn.Left = _head.Width - _guestsBtn.Width - 6;
            _guestsBtn.Click += (s, e) => Ui.Guard(ChangeGuests);
            new ToolTip().SetToolTip(_guestsBtn, "Kişi sayısı");
            _head.Controls.Add(_guestsBtn);

            // Ürün listesi
            _lines = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White, Gap = 6, Pad = new Padding(4, 6, 8, 6),
                RowHeight = o => RowHeight(o), EmptyText = "Ürün eklemek için sağdaki menüden seçin", EmptyIcon = Icons.Cart,
                KeyOf = o => o
            };
            _lines.Painter = PaintLine;
            // A row click only refreshes which tools are enabled, because every tool acts on the
            // current selection (`Sel`).
            _lines.ItemClick += o => UpdateButtons();

            // Satır araçları
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White, Padding = new Padding(2, 6, 0, 0), WrapContents = false };
            // Minus and plus behave differently for pending lines (change the quantity) and saved
            // lines (cancel one unit, or add a new pending line); see `ChangeQty`.
            _minus = LineBtn(Icons.Minus, "Azalt", () => ChangeQty(-1));
            _plus = LineBtn(Icons.Add, "Artır", () => ChangeQty(1));
            _qty = LineBtn(Icons.Calculator, "Miktar", SetQty);
            _note = LineBtn(Icons.Note, "Not", EditNote);
            _gift = LineBtn(Icons.Gift, "İkram", ToggleGift);
            _remove = LineBtn(Icons.Delete, "Sil", RemoveLine);
            _remove.Style = BtnStyle.Soft; _remove.CustomColor = Theme.Danger;
            bar.Controls.AddRange(new Control[] { _minus, _plus, _qty, _note, _gift, _remove });

            // Toplamlar
            _totals = new PaintPanel { Dock = DockStyle.Bottom, Height = 118, BackColor = Color.White };
            _totals.Paint += PaintTotals;

            // Aksiyon çubuğu
            var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 70, ColumnCount = 3, RowCount = 1, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16));
            _send = new PosButton { Text = "Gönder", Icon = Icons.Forward, Style = BtnStyle.Success, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0), Font = Theme.Semi(12) };
            _pay = new PosButton { Text = "Ödeme", Icon = Icons.Card, Style = BtnStyle.Primary, Dock = DockStyle.Fill, Margin = new Padding(6, 0, 6, 0), Font = Theme.Semi(12) };
            _more = new PosButton { Icon = Icons.Menu, Style = BtnStyle.Dark, Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
            // Delivery and takeaway orders always leave the page after sending; table orders leave
            // only when `Prefs.ReturnAfterSend` is set.
            _send.Click += (s, e) => Ui.Guard(() => Send(_type != OrderType.Masa || Prefs.ReturnAfterSend));
            _pay.Click += (s, e) => Ui.Guard(Pay);
            _more.Click += (s, e) => Ui.Guard(MoreActions);
            actions.Controls.Add(_send, 0, 0); actions.Controls.Add(_pay, 1, 0); actions.Controls.Add(_more, 2, 0);

            // WinForms docks controls from the last added to the first. So `_head` takes the top
            // edge first, then its border line, `actions` takes the bottom edge, then `_totals`
            // above it, then the bottom border, then `bar`, and `_lines` fills what remains.
            card.Controls.Add(_lines);
            card.Controls.Add(bar);
            card.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border });
            card.Controls.Add(_totals);
            card.Controls.Add(actions);
            card.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border });
            card.Controls.Add(_head);

            // ── Ürün menüsü ──────────────────────────────────────────────
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(18, 0, 0, 0) };
            var topBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Bg };
            _search = Ui.Search("Ürün ara veya barkod okut...", 440);
            _search.Location = new Point(2, 4);
            topBar.Controls.Add(_search);
            // Focuses the inner text box before opening the touch keyboard, so the typed keys land
            // in the search field.
            var kb = Ui.Button("", Icons.Keyboard, BtnStyle.Outline, 48, 46, () => { Ui.Inner(_search)?.Focus(); Ui.OpenTouchKeyboard(); });
            kb.Location = new Point(452, 4);
            topBar.Controls.Add(kb);
            _search.OnValueChanged += (s, e) => FillProducts();
            // Enter in the search box runs `SearchEnter`. `SuppressKeyPress` keeps the key from
            // reaching the text box. If `Ui.Inner` returns null, Enter gets no handling.
            var tbSearch = Ui.Inner(_search); if (tbSearch != null) tbSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Ui.Guard(SearchEnter); } };

            _catTabs = new TabStrip { Dock = DockStyle.Top, Height = 54 };
            // Switching category clears the search, because `FillProducts` ignores the category
            // whenever search text is present.
            _catTabs.SelectedChanged += t => { _search.Text = ""; FillProducts(); };

            // The configured tile size indexes both arrays, so it must be 0, 1 or 2. A missing
            // config uses 1, which gives tiles 168 wide and 112 high.
            var tileSizes = new[] { 140, 168, 210 }; var tileHeights = new[] { 96, 112, 136 };
            int ti = AppConfig.Current?.TileSize ?? 1;
            _grid = new ItemView
            {
                Dock = DockStyle.Fill, TileMinWidth = tileSizes[ti], TileHeight = tileHeights[ti], Gap = 12,
                Pad = new Padding(2, 10, 8, 10), KeyOf = o => ((Product)o).Id, SelectOnClick = false,
                EmptyText = "Ürün bulunamadı", EmptyIcon = Icons.Search
            };
            _grid.Painter = PaintProduct;
            // A tap adds one unit; a long press first asks for a quantity.
            _grid.ItemClick += o => Ui.Guard(() => AddProduct((Product)o));
            _grid.ItemLongPress += o => Ui.Guard(() => AddProductWithQty((Product)o));

            // The same reverse docking rule applies: `topBar` takes the top edge, `_catTabs` sits
            // below it, and `_grid` fills the rest.
            right.Controls.Add(_grid);
            right.Controls.Add(_catTabs);
            right.Controls.Add(topBar);
            Controls.Add(right);
            // `card` is added last, so it docks to the left first and `right` fills the remaining
            // width.
            Controls.Add(card);
        }

        PosButton LineBtn(char icon, string text, Action a)
        {
            var b = new PosButton { Icon = icon, Text = text, Vertical = true, Style = BtnStyle.Outline, Size = new Size(66, 52), Margin = new Padding(0, 0, 5, 0), Font = Theme.Semi(8), IconSize = 16 };
            b.Click += (s, e) => Ui.Guard(a);
            return b;
        }

        /// <summary>
        /// Reloads categories and products on every activation, so catalogue edits made elsewhere
        /// show up when the page is shown again.
        /// </summary>
        public override void OnActivated()
        {
            _cats = CatalogService.Categories(true).ToDictionary(c => c.Id);
            _products = CatalogService.Products(true);
            // The leading tab has Tag 0; `FillProducts` treats 0 as "no category filter".
            _catTabs.SetTabs(new[] { new TabStrip.Tab { Text = "Tümü", Tag = 0 } }
                .Concat(_cats.Values.Select(c => new TabStrip.Tab { Text = c.Name, Tag = c.Id, Color = Theme.Hex(c.Color) })), true);
            // Whenever the first tab is selected at this point and real categories exist, the
            // first real category is selected instead.
            if (_catTabs.Tabs.Count > 1 && _catTabs.SelectedIndex == 0) _catTabs.SelectedIndex = 1;
            FillProducts();
            ReloadOrder();
            // `BeginInvoke` defers the focus call until the activation has finished and queued
            // messages run.
            BeginInvoke(new Action(() => Ui.Inner(_search)?.Focus()));
        }

        public override void OnSync(HashSet<string> topics)
        {
            // Product or stock changes refresh the tiles only. Pending lines keep the price and
            // VAT they copied when they were added.
            if (topics.Contains("products") || topics.Contains("stock")) { _products = CatalogService.Products(true); FillProducts(); }
            // Passes `fromSync` so that a table merged elsewhere can send this page back.
            if (topics.Contains("tables") || topics.Contains("orders") || topics.Contains("kitchen")) ReloadOrder(true);
        }

        void ReloadOrder(bool fromSync = false)
        {
            // Picks the lowest-Id row matching the table and the fixed status and type filters. A
            // null result leaves `_orderId` null, and the table starts as a new order.
            if (_orderId == null && _tableId != null)
                using (var c = Db.Open()) _orderId = c.Scalar<int?>("SELECT TOP 1 Id FROM Orders WHERE TableId=@t AND Status=0 AND OrderType=1 ORDER BY Id", new { t = _tableId });
            if (_orderId != null)
            {
                _order = OrderService.Get(_orderId.Value);
                // The order may have been deleted, or may no longer be in the `Acik` status.
                if (_order == null || _order.Status != OrderStatus.Acik)
                {
                    // Sipariş kapandı, iptal edildi veya başka masaya birleştirildi.
                    if (fromSync && _order != null && _order.Status == OrderStatus.Birlesti && _type == OrderType.Masa)
                    {
                        Toast.Show("Masa birleştirildi", "Bu masanın siparişi başka bir masaya aktarıldı.", ToastKind.Warning);
                        _pending.Clear();
                        BeginInvoke(new Action(() => { Main?.GoBack(); }));
                        return;
                    }
                    // On a table page, an order in any other non-open status is forgotten, so the
                    // next `Send` opens a fresh order for the table. Non-table pages keep the id
                    // and still load its items.
                    if (_order != null && _order.Status != OrderStatus.Acik && _type == OrderType.Masa)
                    { _orderId = null; _order = null; _saved = new List<OrderItem>(); }
                }
                if (_orderId != null)
                {
                    _saved = OrderService.GetItems(_orderId.Value);
                    // If the order now belongs to another table (for example after a transfer),
                    // the page follows it, so the title and later sends use the new table.
                    if (_order != null && _order.TableId != null && _order.TableId != _tableId && _type == OrderType.Masa)
                    { _tableId = _order.TableId; _tableName = _order.TableName; }
                }
            }
            // Title and subtitle may have changed, so the host is asked to redraw them.
            RefreshLines(); Main?.RefreshTitle();
        }

        void RefreshLines()
        {
            // Saved lines come first and pending lines after them, so new lines appear at the
            // bottom.
            var all = _saved.Cast<object>().Concat(_pending).ToList();
            _lines.SetItems(all, true);
            // Clears the selection when the selected object is no longer among the items, which
            // keeps `Sel` from pointing at a stale line.
            if (_lines.Selected != null && !all.Contains(_lines.Selected)) _lines.Selected = null;
            UpdateButtons();
            _totals.Invalidate();
            // Shows the order's guest count when it is positive, otherwise the locally entered
            // `_guests`; zero shows a dash.
            int g = _order?.GuestCount > 0 ? _order.GuestCount : _guests;
            _guestsBtn.Visible = _type == OrderType.Masa;
            _guestsBtn.Text = g > 0 ? g.ToString() : "–";
            _head.Invalidate();
            // Tiles repaint because their pending-quantity badges and remaining stock depend on
            // `_pending`.
            _grid.Invalidate();
            // The customer display is updated only while the page is attached and visible.
            if (Parent != null && Visible) CustomerDisplay.Order(ToDisplay());
        }

        DisplayOrder ToDisplay()
        {
            // Non-table orders show the customer name. Table orders show the waiter, or the
            // restaurant name when no waiter name is set.
            string sub = _type != OrderType.Masa ? (_customer?.Name ?? _order?.CustomerName)
                : string.IsNullOrWhiteSpace(_order?.WaiterName) ? AppSettings.RestaurantName : "Garsonunuz: " + _order.WaiterName;
            return DisplayOrder.From(Title, sub, _saved.Concat(_pending), Discount, Paid);
        }

        // ── Ürün listesi ──────────────────────────────────────────────────────
        void FillProducts()
        {
            // Search text overrides the category, so a search covers every product.
            string q = (_search.Text ?? "").Trim();
            IEnumerable<Product> src = _products;
            if (q.Length > 0) src = src.Where(p => TextSearch.MatchFields(q, p.Name, p.Barcode));
            else
            {
                // A null selected tab counts as 0, which means no filter.
                int cat = (int)(_catTabs.SelectedTab?.Tag ?? 0);
                if (cat != 0) src = src.Where(p => p.CategoryId == cat);
            }
            _grid.SetItems(src, false);
        }

        /// <summary>
        /// Sums `LineTotal` over saved and pending lines alike, so unsent items already count
        /// toward the shown totals and toward discount calculations.
        /// </summary>
        decimal Gross => _saved.Sum(i => i.LineTotal) + _pending.Sum(i => i.LineTotal);
        decimal Discount => _order?.Discount ?? 0;
        decimal Paid => _order?.Paid ?? 0;
        /// <summary>
        /// The amount still owed is computed in `PaintTotals` as `Total` minus `Paid`.
        /// </summary>
        decimal Total => Gross - Discount;
        OrderItem Sel => _lines.Selected as OrderItem;

        // ── Çizimler ──────────────────────────────────────────────────────────
        void PaintHead(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Color.White);
            // Starting at x=70 leaves room for the back button, and the width minus 150 keeps the
            // text clear of the guests button.
            Theme.DrawText(g, Title, Theme.Font(16, FontStyle.Bold), Theme.Text, new RectangleF(70, 10, _head.Width - 150, 30), StringAlignment.Near, StringAlignment.Center, true);
            // Unlike `Subtitle`, this header line leaves out the guest count, and it joins name
            // and phone with two spaces.
            string sub = _type == OrderType.Masa
                ? (_order == null ? "Yeni sipariş" : $"Açılış {_order.CreatedAt:HH:mm} • {_order.WaiterName}")
                : (_customer?.Name ?? _order?.CustomerName) + "  " + (_customer?.Phone ?? _order?.Phone);
            Theme.DrawText(g, sub, Theme.F(9.5f), Theme.TextMuted, new RectangleF(71, 40, _head.Width - 150, 22), StringAlignment.Near, StringAlignment.Center, true);
        }

        int RowHeight(object o)
        {
            var it = (OrderItem)o;
            // A row grows from 54 to 70 when `PaintLine` draws the extra note or gift line at
            // y+49.
            return !string.IsNullOrWhiteSpace(it.Note) || it.IsComplimentary ? 70 : 54;
        }

        void PaintLine(Graphics g, Rectangle r, object o, ItemState st)
        {
            var it = (OrderItem)o;
            bool cancelled = it.Status == ItemStatus.Iptal;

            // Background priority: selected first, then pending (`IsNew`), then plain white.
            var bg = st.Selected ? Theme.PrimarySoft : it.IsNew ? Theme.Hex("#FFFAF5") : Color.White;
            Theme.FillRound(g, bg, r, 10);
            if (st.Selected) Theme.FillRound(g, Theme.Primary, new RectangleF(r.X, r.Y + 8, 4, r.Height - 16), 2);
            else Theme.DrawRound(g, Theme.Alpha(Theme.Border, 200), r, 10);

            var qtyR = new RectangleF(r.X + 12, r.Y + 11, 40, 32);
            // The quantity box colour distinguishes cancelled, pending and saved lines, in that
            // order.
            Theme.FillRound(g, cancelled ? Theme.SurfaceAlt : it.IsNew ? Theme.Primary : Theme.Sidebar, qtyR, 8);
            // "0.##" drops trailing zeros, so 2 shows as "2" and 1.5 as "1.5".
            Theme.DrawText(g, it.Quantity.ToString("0.##"), Theme.Semi(11), cancelled ? Theme.TextLight : Color.White, qtyR, StringAlignment.Center, StringAlignment.Center, true);

            var nameFont = cancelled ? Theme.Font(10.5f, FontStyle.Strikeout, "Segoe UI") : Theme.Semi(10.5f);
            Theme.DrawText(g, it.ProductName, nameFont, cancelled ? Theme.TextLight : Theme.Text, new RectangleF(r.X + 62, r.Y + 6, r.Width - 190, 24), StringAlignment.Near, StringAlignment.Center, true);

            // Durum rozeti / YENİ
            string badge; Color bc;
            // Pending lines always show the "YENİ" badge, whatever their `Status` holds.
            if (it.IsNew) { badge = "YENİ"; bc = Theme.Primary; }
            else (badge, bc) = StatusPill(it.Status);
            var font = Theme.Semi(7.5f);
            // The badge width is the measured text plus 12 px of padding; the send time is drawn
            // just after it.
            float bw = g.MeasureString(badge, font).Width + 12;
            Theme.Pill(g, badge, font, Theme.Lighten(bc, 0.85f), Theme.Darken(bc, 0.1f), new RectangleF(r.X + 62, r.Y + 30, bw, 18));
            // The send time appears only for saved lines that have one.
            if (it.SentAt != null && !it.IsNew)
                Theme.DrawText(g, it.SentAt.Value.ToString("HH:mm"), Theme.F(8), Theme.TextLight, new RectangleF(r.X + 68 + bw, r.Y + 30, 60, 18), StringAlignment.Near, StringAlignment.Center, true);

            // Not / ikram
            if (!string.IsNullOrWhiteSpace(it.Note) || it.IsComplimentary)
            {
                string line = (it.IsComplimentary ? "♥ İKRAM  " : "") + it.Note;
                Theme.DrawText(g, line, Theme.Font(9, FontStyle.Italic, "Segoe UI"), it.IsComplimentary ? Theme.Danger : Theme.TextMuted, new RectangleF(r.X + 62, r.Y + 49, r.Width - 80, 18), StringAlignment.Near, StringAlignment.Center, true);
            }
            // The row price is computed here as quantity × unit price rather than taken from
            // `LineTotal`. Complimentary lines show the word "İkram" instead of an amount.
            string price = it.IsComplimentary ? "İkram" : Theme.Money(it.Quantity * it.UnitPrice);
            Theme.DrawText(g, price, Theme.Semi(11), cancelled ? Theme.TextLight : Theme.Text, new RectangleF(r.Right - 124, r.Y + 6, 112, 24), StringAlignment.Far, StringAlignment.Center, true);
            // The unit price appears only when the quantity is not 1. For example, 3 units at
            // 12.50 show 37.50 with "× 12.50" beneath it.
            if (it.Quantity != 1 && !cancelled)
                Theme.DrawText(g, "× " + Theme.Money(it.UnitPrice), Theme.F(8.5f), Theme.TextMuted, new RectangleF(r.Right - 124, r.Y + 28, 112, 20), StringAlignment.Far, StringAlignment.Center, true);
        }

        static (string, Color) StatusPill(ItemStatus s)
        {
            switch (s)
            {
                case ItemStatus.Mutfakta: return ("MUTFAKTA", Theme.Info);
                case ItemStatus.Hazirlaniyor: return ("HAZIRLANIYOR", Theme.Purple);
                case ItemStatus.Hazir: return ("HAZIR", Theme.Success);
                case ItemStatus.Servis: return ("SERVİS EDİLDİ", Theme.TextMuted);
                case ItemStatus.Iptal: return ("İPTAL", Theme.Danger);
                // Any status not listed above, including `Bekliyor`, falls to the "BEKLİYOR" pill.
                default: return ("BEKLİYOR", Theme.Warning);
            }
        }

        void PaintTotals(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Color.White);
            // Rows stack 22 px apart from y=10. The discount and paid rows appear only when their
            // value is positive.
            float y = 10;
            void Row(string l, string v, Color c)
            {
                Theme.DrawText(g, l, Theme.F(10), Theme.TextMuted, new RectangleF(8, y, 200, 22), StringAlignment.Near, StringAlignment.Center, true);
                Theme.DrawText(g, v, Theme.Semi(10.5f), c, new RectangleF(_totals.Width - 8 - 220, y, 220, 22), StringAlignment.Far, StringAlignment.Center, true);
                y += 22;
            }
            Row("Ara toplam", Theme.Money(Gross), Theme.Text);
            if (Discount > 0) Row("İndirim", "-" + Theme.Money(Discount), Theme.Danger);
            if (Paid > 0) Row("Ödenen", Theme.Money(Paid), Theme.Success);
            // The amount due is clamped at zero. For example, Gross 100, Discount 10 and Paid 95
            // give Total 90 and a due of 0, not −5.
            var due = Math.Max(0, Total - Paid);
            // The dark box is anchored 50 px above the panel bottom, whatever number of rows is
            // drawn above it.
            var box = new RectangleF(0, _totals.Height - 50, _totals.Width - 8 + 4, 44);
            Theme.FillRound(g, Theme.Sidebar, box, 12);
            // The label switches to "KALAN" as soon as any payment exists.
            Theme.DrawText(g, Paid > 0 ? "KALAN" : "TOPLAM", Theme.Semi(11), Theme.SidebarText, new RectangleF(box.X + 16, box.Y, 120, box.Height), StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, Theme.Money(due), Theme.Font(17, FontStyle.Bold), Color.White, new RectangleF(box.Right - 260, box.Y, 244, box.Height), StringAlignment.Far, StringAlignment.Center, true);
        }

        void PaintProduct(Graphics g, Rectangle r, object o, ItemState st)
        {
            var p = (Product)o;
            // Tile colour comes from the category, falls back to the primary colour, and a
            // product's own colour overrides both.
            var color = _cats.TryGetValue(p.CategoryId, out var cat) ? Theme.Hex(cat.Color) : Theme.Primary;
            if (!string.IsNullOrEmpty(p.Color)) color = Theme.Hex(p.Color);
            // Only pending quantities are subtracted from `StockQty`. For example, stock 5 with 5
            // pending leaves 0, so the tile greys out and the pill reads "Tükendi".
            decimal inPending = _pending.Where(i => i.ProductId == p.Id).Sum(i => i.Quantity);
            bool outOfStock = p.TrackStock && p.StockQty - inPending <= 0;

            var rect = new RectangleF(r.X, r.Y, r.Width, r.Height);
            Theme.Card(g, rect, 14, st.Hover ? Theme.Lighten(color, 0.94f) : Color.White, Theme.Lighten(color, 0.7f), 4);
            // Clipping to the rounded card makes the 6 px colour strip follow the top corners.
            g.SetClip(Theme.Round(rect, 14));
            using (var br = new SolidBrush(color)) g.FillRectangle(br, rect.X, rect.Y, rect.Width, 6);
            g.ResetClip();

            Theme.DrawText(g, p.Name, Theme.Semi(11), outOfStock ? Theme.TextLight : Theme.Text, new RectangleF(r.X + 12, r.Y + 14, r.Width - 24, 46), StringAlignment.Near, StringAlignment.Near, true, true);
            Theme.DrawText(g, Theme.Money(p.Price), Theme.Font(12.5f, FontStyle.Bold), outOfStock ? Theme.TextLight : Theme.Darken(color, 0.15f), new RectangleF(r.X + 12, r.Bottom - 38, r.Width - 24, 28), StringAlignment.Near, StringAlignment.Center, true);

            if (p.TrackStock)
            {
                decimal left = p.StockQty - inPending;
                // Thresholds: 0 or less is danger, up to `CriticalStock` is warning, anything
                // above is success.
                Color sc = left <= 0 ? Theme.Danger : left <= p.CriticalStock ? Theme.Warning : Theme.Success;
                string txt = left <= 0 ? "Tükendi" : left.ToString("0.##");
                var f = Theme.Semi(8);
                float w = g.MeasureString(txt, f).Width + 12;
                Theme.Pill(g, txt, f, Theme.Lighten(sc, 0.85f), Theme.Darken(sc, 0.1f), new RectangleF(r.Right - w - 10, r.Bottom - 32, w, 20));
            }
            // A circle shows the quantity already pending for this product, formatted with at most
            // one decimal.
            if (inPending > 0)
            {
                var bd = new RectangleF(r.Right - 34, r.Y + 12, 26, 26);
                using (var br = new SolidBrush(Theme.Primary)) g.FillEllipse(br, bd);
                Theme.DrawText(g, inPending.ToString("0.#"), Theme.Semi(9), Color.White, bd, StringAlignment.Center, StringAlignment.Center, true);
            }
        }

        // ── Aksiyonlar ────────────────────────────────────────────────────────
        void UpdateButtons()
        {
            var sel = Sel;
            // `inOrder` means a selected, non-cancelled line; `canEdit` narrows that to pending
            // lines, the only ones the quantity dialog may change.
            bool inOrder = sel != null && sel.Status != ItemStatus.Iptal;
            bool canEdit = inOrder && sel.IsNew;
            _minus.Enabled = inOrder; _plus.Enabled = inOrder; _qty.Enabled = canEdit; _note.Enabled = inOrder; _gift.Enabled = inOrder; _remove.Enabled = inOrder;
            // Saved lines show "İptal" because removing them cancels through `CancelSaved` instead
            // of deleting.
            _remove.Text = canEdit || !inOrder ? "Sil" : "İptal";
            _send.Enabled = _pending.Count > 0;
            // The badge totals pending quantities; lines of 2 and 1.5 show "3.5".
            _send.Badge = _pending.Count > 0 ? _pending.Sum(i => i.Quantity).ToString("0.#") : null;
            // A delivery page whose order is not yet created shows "Oluştur", since `Send` creates
            // the order.
            _send.Text = _type != OrderType.Masa && _orderId == null ? "Oluştur" : "Gönder";
            // Payment needs at least one non-cancelled saved line or any pending line, plus the
            // "odeme_al" permission for the current user.
            _pay.Enabled = (_saved.Count(i => i.Status != ItemStatus.Iptal) > 0 || _pending.Count > 0) && Session.Can("odeme_al");
            // Order actions need an existing order id.
            _more.Enabled = _orderId != null;
        }

        void AddProduct(Product p, decimal qty = 1)
        {
            var mode = Prefs.StockMode;
            // Mode "off" skips the check, "block" refuses, and any other value asks for
            // confirmation.
            if (p.TrackStock && mode != "off")
            {
                // Remaining stock subtracts lines already pending. For example, stock 3 with 2
                // pending and qty 2 leaves 1, which is less than 2, so the mode decides.
                decimal left = p.StockQty - _pending.Where(i => i.ProductId == p.Id).Sum(i => i.Quantity);
                if (left < qty)
                {
                    if (mode == "block") { Dlg.Warn($"{p.Name} stokta yeterli değil (kalan: {left:0.##}).\nStok bitince satış Ayarlar > Sipariş & Satış bölümünden engellenmiştir.", "Stok Yetersiz"); return; }
                    if (!Dlg.Confirm($"{p.Name} stokta yeterli değil (kalan: {left:0.##}).\nYine de eklensin mi?", "Stok Uyarısı", "Ekle", "Vazgeç", true)) return;
                }
            }
            // With merging on, the quantity goes onto the last pending line of the same product,
            // but only if that line has no note and is not complimentary, so annotated lines stay
            // separate. Saved lines are never merged.
            var line = Prefs.MergeSameItems ? _pending.LastOrDefault(i => i.ProductId == p.Id && string.IsNullOrEmpty(i.Note) && !i.IsComplimentary) : null;
            if (line != null) line.Quantity += qty;
            else
            {
                // Name, price, VAT and the kitchen flag are copied at the moment the line is
                // added.
                line = new OrderItem { ProductId = p.Id, ProductName = p.Name, Quantity = qty, UnitPrice = p.Price,
                    VatRate = p.VatRate, SendToKitchen = p.SendToKitchen, Status = ItemStatus.Bekliyor, CreatedAt = DateTime.Now };
                _pending.Add(line);
            }
            // The new or merged line is selected and scrolled into view, so the line tools act on
            // it right away.
            _lines.Selected = line;
            RefreshLines(); _lines.ScrollIntoView(line);
        }

        void AddProductWithQty(Product p)
        {
            var q = Dlg.Number(p.Name + " • Miktar", 1, p.Unit != "Adet", "Eklenecek miktarı girin");
            // A cancelled dialog or a quantity of zero or less adds nothing.
            if (q != null && q > 0) AddProduct(p, q.Value);
        }

        void SearchEnter()
        {
            string q = (_search.Text ?? "").Trim(); if (q.Length == 0) return;
            string nq = TextSearch.Normalize(q);
            // Lookup order: an exact barcode over all products, then the only remaining tile, then
            // a normalized full-name match. The tile check relies on `_grid` already being
            // filtered by this same text.
            var exact = _products.FirstOrDefault(x => x.Barcode == q) ?? (_grid.Items.Count == 1 ? (Product)_grid.Items[0] : null)
                        ?? _products.FirstOrDefault(x => TextSearch.Normalize(x.Name) == nq);
            // The search text is cleared only when a product was found and added.
            if (exact != null) { AddProduct(exact); _search.Text = ""; }
        }

        void ChangeQty(int delta)
        {
            var it = Sel; if (it == null) return;
            // A pending line changes in place; reaching 0 or less (for example 1 minus 1) removes
            // it and clears the selection.
            if (it.IsNew)
            {
                it.Quantity += delta;
                if (it.Quantity <= 0) { _pending.Remove(it); _lines.Selected = null; }
                RefreshLines(); return;
            }
            // For a saved line, plus adds a new pending line of the same product. It goes through
            // `AddProduct` (with stock checks and merging) while the product is still in the
            // catalogue; otherwise it copies the saved line's price, VAT and kitchen flag.
            if (delta > 0)
            {
                var p = _products.FirstOrDefault(x => x.Id == it.ProductId);
                if (p != null) { AddProduct(p); return; }
                var pi = new OrderItem { ProductId = it.ProductId, ProductName = it.ProductName, Quantity = 1, UnitPrice = it.UnitPrice, VatRate = it.VatRate, SendToKitchen = it.SendToKitchen };
                _pending.Add(pi); RefreshLines();
            }
            else CancelSaved(it, 1);
        }

        void SetQty()
        {
            // Only pending lines can be set directly; saved lines change only through
            // cancellation.
            var it = Sel; if (it == null || !it.IsNew) return;
            var q = Dlg.Number(it.ProductName + " • Miktar", it.Quantity);
            if (q == null) return;
            // Entering zero or less removes the line.
            if (q <= 0) _pending.Remove(it); else it.Quantity = q.Value;
            RefreshLines();
        }

        void EditNote()
        {
            var it = Sel; if (it == null) return;
            // Cancelling the dialog (null) leaves the note unchanged; an empty entry clears it.
            var n = Dlg.Text(it.ProductName + " • Not", it.Note, "Mutfağa iletilecek not", Prefs.NoteSuggestions);
            if (n == null) return;
            it.Note = n.Trim();
            // A saved line's note is stored at once; a pending line's note travels with the line
            // when it is sent.
            if (!it.IsNew) OrderService.UpdateItemNote(it.Id, it.Note);
            RefreshLines();
        }

        void ToggleGift()
        {
            var it = Sel; if (it == null) return;
            // `RequirePermission` falls back to an authorised user's PIN.
            if (!RequirePermission("ikram")) return;
            // Pending lines toggle locally; saved lines are stored through the service and then
            // reloaded.
            if (it.IsNew) { it.IsComplimentary = !it.IsComplimentary; RefreshLines(); }
            else { OrderService.SetComplimentary(it.Id, !it.IsComplimentary); ReloadOrder(); }
        }

        void RemoveLine()
        {
            var it = Sel; if (it == null) return;
            // Pending lines are deleted outright, with no permission or reason.
            if (it.IsNew) { _pending.Remove(it); _lines.Selected = null; RefreshLines(); return; }
            decimal qty = it.Quantity;
            // Only lines with more than one unit ask how many to cancel. The answer is capped at
            // the line quantity, so 6 entered on a line of 4 cancels 4.
            if (it.Quantity > 1)
            {
                var q = Dlg.Number(it.ProductName + " • İptal miktarı", it.Quantity, true, $"Toplam {it.Quantity:0.##} adetten kaçı iptal edilsin?");
                if (q == null || q <= 0) return;
                qty = Math.Min(q.Value, it.Quantity);
            }
            CancelSaved(it, qty);
        }

        void CancelSaved(OrderItem it, decimal qty)
        {
            if (!RequirePermission("urun_iptal", "Mutfağa gönderilmiş ürünü iptal etmek için yetki gereklidir.")) return;
            var reasons = AppSettings.CancelReasons.ToList();
            int which = Dlg.Choice($"{qty:0.##} x {it.ProductName} • İptal nedeni", reasons, null, Icons.Delete);
            if (which < 0) return;
            string reason = reasons[which];
            // A reason containing "zayi" or "fire", compared in lower case, passes `returnToStock`
            // as false; every other reason passes true.
            bool returnToStock = !reason.ToLower().Contains("zayi") && !reason.ToLower().Contains("fire");
            OrderService.CancelItem(it.Id, qty, reason, returnToStock);
            Toast.Show($"{qty:0.##} x {it.ProductName} iptal edildi", ToastKind.Warning);
            ReloadOrder();
        }

        void ChangeGuests()
        {
            var q = Dlg.Number("Kişi sayısı", _order?.GuestCount ?? _guests, false, "Masada oturan misafir sayısı (raporlarda kişi başı ortalama için kullanılır)");
            if (q == null) return;
            // Capped at 99.
            _guests = (int)Math.Min(99, q.Value);
            // With an existing order the count is stored immediately; otherwise it is kept for the
            // first table send.
            if (_orderId != null) { OrderService.SetGuestCount(_orderId.Value, _guests); ReloadOrder(); }
            else RefreshLines();
        }

        /// <summary>
        /// Returns false only when the user declines the minimum-amount prompt; with nothing
        /// pending it returns true at once.
        /// </summary>
        bool Send(bool leaveAfter = false)
        {
            if (_pending.Count == 0) return true;
            // A snapshot is taken so the sent list stays intact after `_pending` is cleared.
            var toSend = _pending.ToList();
            if (_type == OrderType.Masa)
                _orderId = OrderService.SendTableItems(_tableId.Value, _orderId, toSend, _order == null ? _guests : 0);
            else if (_orderId == null)
            {
                // Minimum paket tutarı kontrolü
                decimal min = Prefs.MinDeliveryOrder;
                // The minimum applies only to `Paket` orders at creation time. For example, with a
                // minimum of 150 and Gross of 120 the user must confirm.
                if (_type == OrderType.Paket && min > 0 && Gross < min &&
                    !Dlg.Confirm($"Sipariş tutarı ({Theme.Money(Gross)}) minimum paket tutarının ({Theme.Money(min)}) altında.\nYine de oluşturulsun mu?", "Minimum Tutar", "Oluştur", "Vazgeç"))
                    return false;
                _orderId = DeliveryService.Create(_type, _customer, toSend, null, _paymentHint, _deliveryFee);
                // The delivery fee is cleared once it has been handed to the created order.
                _deliveryFee = 0;
            }
            else OrderService.AddItems(_orderId.Value, toSend);
            // Pending lines are cleared only after the service call returns; if it throws, they
            // stay pending.
            _pending.Clear();
            // The message depends on whether any sent line has `SendToKitchen` set.
            Toast.Show(toSend.Count(i => i.SendToKitchen) > 0 ? "Sipariş mutfağa gönderildi" : "Sipariş kaydedildi", ToastKind.Success);
            ReloadOrder();
            if (leaveAfter) Main.GoBack();
            return true;
        }

        void Pay()
        {
            if (!RequirePermission("odeme_al")) return;
            // Pending lines must be stored before the payment dialog can see them, so they are
            // sent first after confirmation.
            if (_pending.Count > 0)
            {
                if (!Dlg.Confirm("Gönderilmemiş ürünler var. Önce kaydedilip ödeme ekranına geçilsin mi?", "Ödeme", "Kaydet ve Devam", "Vazgeç")) return;
                Send();
            }
            // Still null if sending did not create an order, such as a declined minimum-amount
            // prompt.
            if (_orderId == null) return;
            int id = _orderId.Value;
            Dlg.Show(new PaymentDialog(id));
            ReloadOrder();
            // The order is read again after the modal dialog; if the status is `Kapali`, the page
            // leaves.
            var o = OrderService.Get(id);
            if (o != null && o.Status == OrderStatus.Kapali) { _pending.Clear(); Main.GoBack(); }
        }

        public override bool HasUnsavedWork => _pending.Count > 0;
        /// <summary>
        /// Leaving with pending lines offers three choices: send and leave (an error message keeps
        /// the page open), discard and leave, or stay.
        /// </summary>
        public override bool CanLeave()
        {
            if (_pending.Count == 0) return true;
            int pick = Dlg.Choice("Gönderilmemiş ürünler var", new[] { "Gönder ve çık", "Gönderme, sil", "Siparişe dön" },
                $"{_pending.Count} kalem henüz mutfağa gönderilmedi.", Icons.Warning, new[] { Theme.Success, Theme.Danger, Theme.Info });
            if (pick == 0) { try { return Send(); } catch (Exception ex) { Dlg.Error(ex.Message); return false; } }
            if (pick == 1) { _pending.Clear(); return true; }
            return false;
        }

        void MoreActions()
        {
            if (_orderId == null) return;
            int oid = _orderId.Value;
            var d = new DialogBase("Sipariş İşlemleri", 820, 560, Icons.Menu);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White };
            void Add(string text, char icon, Color color, Action act, bool visible = true)
            {
                if (!visible) return;
                var b = new PosButton { Text = text, Icon = icon, Vertical = true, CustomColor = color, Style = BtnStyle.Soft, Size = new Size(176, 104), Margin = new Padding(0, 0, 12, 12), Font = Theme.Semi(10), IconSize = 24 };
                // Each button closes the dialog first. `BeginInvoke` then runs the action once the
                // dialog has closed, and reloads the order so any change shows up.
                b.Click += (s, e) => { d.Finish(DialogResult.OK); BeginInvoke(new Action(() => { Ui.Guard(act); ReloadOrder(); })); };
                flow.Controls.Add(b);
            }
            // Table-only actions are hidden, not disabled, through the `visible` argument.
            bool masa = _type == OrderType.Masa;
            // A successful transfer moves the order away from this page, so the page goes back.
            Add("Masa Aktar", Icons.Transfer, Theme.Info, () => { if (TransferFlow(oid, _tableName)) Main.GoBack(); }, masa);
            Add("Ürün Aktar", Icons.Share, Theme.Teal, MoveItemsFlow, masa);
            Add("Masa Birleştir", Icons.Merge, Theme.Purple, () => MergeFlow(oid, _tableId.Value, _tableName), masa);
            Add("İndirim", Icons.Percent, Theme.Danger, DiscountFlow);
            // Both the label and the toggled value follow the order's current bill-requested flag.
            Add((_order?.BillRequested ?? false) ? "Hesap İsteğini Kaldır" : "Hesap İstendi", Icons.Flag, Theme.Warning,
                () => OrderService.SetBillRequested(oid, !(_order?.BillRequested ?? false)), masa);
            Add("Adisyon Yazdır", Icons.Print, Theme.Sidebar, () => { if (RequirePermission("adisyon_yazdir")) PrintService.PrintBill(oid, false); });
            // The kitchen print covers non-cancelled saved lines only; pending lines are not
            // included.
            Add("Mutfak Fişi", Icons.Pizza, Theme.Primary, () => PrintService.PrintKitchen(oid, _saved.Where(i => i.Status != ItemStatus.Iptal), true));
            Add("Servis Edildi", Icons.CheckBig, Theme.Success, () => { OrderService.MarkServed(oid); Toast.Show("Hazır ürünler servis edildi", ToastKind.Success); }, masa);
            Add("Garson Değiştir", Icons.Person, Theme.Info, ChangeWaiter, masa);
            Add("Sipariş Notu", Icons.Note, Theme.TextMuted, () => { var n = Dlg.Text("Sipariş notu", _order?.Note, multiline: true); if (n != null) OrderService.SetNote(oid, n); });
            Add("Siparişi İptal Et", Icons.Delete, Theme.Danger, CancelWholeOrder);
            d.Content.Controls.Add(flow);
            d.AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
            Dlg.Show(d);
        }

        void DiscountFlow()
        {
            if (!RequirePermission("indirim")) return;
            var presets = Prefs.DiscountPresets;
            // Options are the preset percentages followed by three fixed entries, so their indexes
            // depend on the preset count.
            string[] opts = presets.Select(p => "%" + p.ToString("0.##")).Concat(new[] { "Tutar Gir", "Yüzde Gir", "İndirimi Kaldır" }).ToArray();
            decimal maxP = Prefs.MaxDiscountPercent;
            // The maximum-percent hint appears only when a positive limit is set.
            int pick = Dlg.Choice("İndirim • Ara toplam " + Theme.Money(Gross), opts, maxP > 0 ? $"En fazla %{maxP:0.##} indirim yapılabilir." : null, Icons.Percent);
            if (pick < 0) return;
            decimal amount;
            int len = presets.Length;
            // A preset percent of `Gross` rounded to 2 decimals. With presets [5, 10] and Gross
            // 84.50, the second option gives 8.45.
            if (pick < len) amount = Math.Round(Gross * presets[pick] / 100m, 2);
            else if (pick == len)
            {
                var a = Dlg.Number("İndirim tutarı", suffix: " ₺"); if (a == null) return; amount = a.Value;
            }
            else if (pick == len + 1)
            {
                // An entered percent is capped at 100 before it is applied to `Gross`.
                var p = Dlg.Number("İndirim yüzdesi", suffix: " %"); if (p == null) return; amount = Math.Round(Gross * Math.Min(100, p.Value) / 100m, 2);
            }
            else amount = 0;
            // `Prefs.CheckDiscount` decides whether the amount is allowed; a refusal returns
            // without changes.
            if (!Prefs.CheckDiscount(amount, Gross)) return;
            // The stored amount never exceeds `Gross`, which includes pending lines.
            OrderService.ApplyDiscount(_orderId.Value, Math.Min(amount, Gross));
            Toast.Show(amount > 0 ? "İndirim uygulandı: " + Theme.Money(amount) : "İndirim kaldırıldı", ToastKind.Success);
        }

        void ChangeWaiter()
        {
            // Only active users whose parsed permissions include "masa_siparis" are offered; the
            // picked index maps into this filtered list.
            var users = Session.ActiveUsers().Where(u => Perm.Parse(u.Permissions).Contains("masa_siparis")).ToList();
            int pick = Dlg.Choice("Garson seçin", users.Select(u => u.FullName).ToList(), icon: Icons.Person);
            if (pick >= 0) OrderService.ChangeWaiter(_orderId.Value, users[pick].Id);
        }

        void CancelWholeOrder()
        {
            if (!RequirePermission("siparis_iptal")) return;
            // An order with payments is refused before any reason is asked.
            if (Paid > 0) { Dlg.Warn("Bu siparişte ödeme alınmış. Önce ödemeleri ödeme ekranından silin."); return; }
            var reasons = AppSettings.CancelReasons.ToList();
            int which = Dlg.Choice("Sipariş iptal nedeni", reasons, "Siparişteki tüm ürünler iptal edilecek.", Icons.Delete);
            if (which < 0) return;
            OrderService.CancelOrder(_orderId.Value, reasons[which], true);
            // Pending lines are dropped because the whole order is gone.
            _pending.Clear();
            Toast.Show("Sipariş iptal edildi", ToastKind.Warning);
            Main.GoBack();
        }

        void MoveItemsFlow()
        {
            if (!RequirePermission("masa_aktar")) return;
            // Candidates are non-cancelled saved lines; pending lines cannot be moved.
            var items = _saved.Where(i => i.Status != ItemStatus.Iptal).ToList();
            if (items.Count == 0) return;
            var dlg = new ItemSplitDialog("Aktarılacak ürünleri seçin", items, i => i.Quantity);
            if (Dlg.Show(dlg) != DialogResult.OK || dlg.Selection.Count == 0) return;
            var pick = new TablePickerDialog("Hedef masa", false, t => t.Id != _tableId);
            if (Dlg.Show(pick) != DialogResult.OK || pick.Picked.Count == 0) return;
            // The selection maps each item to the quantity chosen in the split dialog; only the
            // first picked table is used.
            OrderService.MoveItems(_orderId.Value, dlg.Selection.Select(kv => (kv.Key.Id, kv.Value)).ToList(), pick.Picked[0].Id);
            Toast.Show("Ürünler " + pick.Picked[0].Name + " masasına aktarıldı", ToastKind.Success);
        }

        // ── Ortak akışlar ────────────────────────────────────────────────────
        /// <summary>Mevcut kullanıcının izni yoksa PIN sorar; doğruysa o kullanıcının onayı sayılır.</summary>
        public static bool RequirePermission(string perm, string reason = null)
        {
            if (Session.Can(perm)) return true;
            string pin = Dlg.Pin("Yetkili Onayı", (reason ?? "Bu işlem için yetkiniz yok.") + "\nYetkili bir kullanıcının PIN kodunu girin.");
            if (pin == null) return false;
            var u = Session.Authorize(pin, perm);
            if (u == null) { Dlg.Error("PIN hatalı veya bu kullanıcının yetkisi yok."); return false; }
            Audit.Log("Yetkili Onayı", u.FullName + " → " + Perm.All[perm] + " (işlemi yapan: " + Session.User?.FullName + ")");
            return true;
        }

        public static bool TransferFlow(int orderId, string fromName)
        {
            if (!RequirePermission("masa_aktar")) return false;
            var o = OrderService.Get(orderId);
            // The order is read to exclude its own table from the picker.
            var pick = new TablePickerDialog(fromName + " → Hedef masa", false, t => t.Id != o.TableId,
                "Boş masaya aktarılır; dolu masa seçilirse siparişler birleştirilir.");
            if (Dlg.Show(pick) != DialogResult.OK || pick.Picked.Count == 0) return false;
            var target = pick.Picked[0];
            // A target table that already holds an order means a merge, which needs its own
            // permission and a confirmation; `TransferOrder` is called the same way in both cases.
            if (target.OrderId != null)
            {
                if (!RequirePermission("masa_birlestir")) return false;
                if (!Dlg.Confirm(target.Name + " masası dolu. İki masanın siparişleri " + target.Name + " üzerinde birleştirilsin mi?", "Masa Birleştir", "Birleştir", "Vazgeç")) return false;
            }
            OrderService.TransferOrder(orderId, target.Id);
            Toast.Show(fromName + " → " + target.Name + " aktarıldı", ToastKind.Success);
            return true;
        }

        public static bool MergeFlow(int orderId, int tableId, string name)
        {
            if (!RequirePermission("masa_birlestir")) return false;
            // Multiple tables may be picked, and only other tables with an open order are listed.
            var dlg = new TablePickerDialog(name + " masasına birleştirilecek masalar", true, t => t.Id != tableId && t.OrderId != null, "Seçtiğiniz masaların tüm ürünleri ve ödemeleri " + name + " masasına taşınır.");
            if (Dlg.Show(dlg) != DialogResult.OK || dlg.Picked.Count == 0) return false;
            // The picked tables' order ids are merged into `orderId`.
            OrderService.MergeTables(dlg.Picked.Select(t => t.OrderId.Value).ToList(), orderId);
            Toast.Show($"{dlg.Picked.Count} masa {name} ile birleştirildi", ToastKind.Success);
            return true;
        }
    }
}

/*
 * Builds a home dashboard page with a gradient banner, five KPI cards and a lower board holding an
 * hourly sales chart, a table occupancy ring and a critical-stock list. The constructor only
 * creates and lays out the controls, and Reload fills them all from the report, order, delivery,
 * integration and stock services. Reload runs when the page is activated, on every 60-second timer
 * tick, and on sync notifications about orders, tables or stock that arrive at least five seconds
 * after the last load. The KPI cards are written by position, so the order of the specs array and
 * the Set calls in Reload must match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.Services.Integrations;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    public class DashboardPage : PageBase
    {
        public override string Title { get { return "Ana Sayfa"; } }

        private readonly Bunifu.Framework.UI.BunifuGradientPanel _hero;
        private readonly Label _greet, _heroSub;
        /// <summary>
        /// Holds the KPI cards in the order of the specs array, keeping each card's value and
        /// subtitle labels so Reload can update them by index 0 to 4 without searching the card's
        /// controls.
        /// </summary>
        private readonly List<(Bunifu.Framework.UI.BunifuCards card, Label val, Label sub)> _kpis = new List<(Bunifu.Framework.UI.BunifuCards, Label, Label)>();
        private readonly Bunifu.Framework.UI.BunifuCircleProgressbar _occupancy;
        private readonly Label _occLabel;
        private readonly BarChart _hourly, _top;
        private readonly ItemView _stock;
        /// <summary>
        /// Started at the end of the constructor and disposed in Dispose.
        /// </summary>
        private readonly Timer _refresh = new Timer { Interval = 60000 };
        /// <summary>
        /// Time of the last Reload, which OnSync reads to skip notifications that arrive too soon
        /// after a load.
        /// </summary>
        private DateTime _lastLoad;

        public DashboardPage()
        {
            _hero = new Bunifu.Framework.UI.BunifuGradientPanel
            {
                Dock = DockStyle.Top, Height = 128,
                GradientTopLeft = Theme.Primary, GradientTopRight = Theme.Hex("#FF3D6E"),
                GradientBottomLeft = Theme.Hex("#F2552C"), GradientBottomRight = Theme.Hex("#C9356E"),
                Quality = 10
            };
            Ui.Elipse(_hero, 22);
            _greet = new Label { Font = Theme.Font(20, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(28, 22), BackColor = Color.Transparent };
            _heroSub = new Label { Font = Theme.F(11), ForeColor = Theme.Alpha(Color.White, 230), AutoSize = true, Location = new Point(30, 62), BackColor = Color.Transparent };
            _hero.Controls.Add(_greet);
            _hero.Controls.Add(_heroSub);
            var quick = new List<PosButton>();
            // Creates one shortcut button that opens the given page key, adds it to the banner,
            // and records it in quick so the banner's Resize handler can position it.
            Action<string, char, string> qadd = delegate(string text, char icon, string key)
            {
                var b = new PosButton
                {
                    Text = text, Icon = icon, CustomColor = Theme.PrimaryDark, Style = BtnStyle.Outline,
                    Size = new Size(160, 52), Radius = 14
                };
                // Main is read when the button is clicked, and the click does nothing while it is
                // null.
                b.Click += delegate { if (Main != null) Main.Navigate(key); };
                quick.Add(b);
                _hero.Controls.Add(b);
            };
            // Each shortcut is added only if the session has the matching permission, so the
            // banner can show anywhere from zero to three buttons.
            if (Session.Can("raporlar")) qadd("Raporlar", Icons.Chart, "reports");
            if (Session.Can("paket_siparis")) qadd("Paket Servis", Icons.Car, "delivery");
            if (Session.Can("masa_siparis")) qadd("Masalar", Icons.Grid, "tables");
            // Places the buttons right to left, starting 24 px inside the right edge with 12 px
            // gaps, and centres them vertically. For a 1000 px wide banner and three 160 px
            // buttons, they land at x = 816, 644 and 472, each at y = 38, and the first button
            // added sits rightmost.
            _hero.Resize += delegate
            {
                int x = _hero.Width - 24;
                foreach (var b in quick) { x -= b.Width; b.Location = new Point(x, (_hero.Height - b.Height) / 2); x -= 12; }
            };

            // KPI satırı
            var kpiRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 150, ColumnCount = 5, RowCount = 1,
                BackColor = Theme.Bg, Padding = new Padding(0, 16, 0, 0)
            };
            var specs = new (string Title, Color Color, char Icon)[]
            {
                ("Bugünkü Ciro", Theme.Primary, Icons.Trend),
                ("Tahsilat", Theme.Success, Icons.Money),
                ("Açık Adisyon", Theme.Warning, Icons.Clipboard),
                ("Paket / Online", Theme.Purple, Icons.Car),
                ("Ortalama Adisyon", Theme.Info, Icons.Chart),
            };
            // Each of the five columns takes 20 percent of the row width.
            for (int i = 0; i < specs.Length; i++)
            {
                kpiRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
                var card = new Bunifu.Framework.UI.BunifuCards
                {
                    Dock = DockStyle.Fill, color = specs[i].Color, BorderRadius = 14,
                    BottomSahddow = true, LeftSahddow = false, RightSahddow = true, ShadowDepth = 18,
                    BackColor = Color.White, Margin = new Padding(0, 0, 14, 0)
                };
                var ico = new PictureBox
                {
                    Image = Icons.Get(specs[i].Icon, 26, specs[i].Color),
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    Size = new Size(46, 46), Location = new Point(16, 20),
                    BackColor = Theme.Lighten(specs[i].Color, 0.88f)
                };
                Ui.Elipse(ico, 46);
                var name = new Label
                {
                    Text = specs[i].Title, Font = Theme.F(9.5f), ForeColor = Theme.TextMuted,
                    Location = new Point(74, 20), AutoSize = true, BackColor = Color.White
                };
                // Shows a dash until the first Reload supplies a value.
                var val = new Label
                {
                    Text = "—", Font = Theme.Font(17, FontStyle.Bold), ForeColor = Theme.Text,
                    Location = new Point(72, 40), AutoSize = true, BackColor = Color.White
                };
                var sub = new Label
                {
                    Text = "", Font = Theme.F(8.5f), ForeColor = Theme.TextMuted,
                    Location = new Point(18, 82), AutoSize = true, BackColor = Color.White
                };
                card.Controls.AddRange(new Control[] { ico, name, val, sub });
                kpiRow.Controls.Add(card, i, 0);
                _kpis.Add((card, val, sub));
            }

            // Alt panel
            var board = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                BackColor = Theme.Bg, Padding = new Padding(0, 14, 0, 0)
            };
            // The sales chart gets the widest column, and the occupancy and stock cards share the
            // rest equally.
            board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));

            _hourly = new BarChart { Dock = DockStyle.Fill, Title = "Saatlik satış (bugün)", BackColor = Color.White };
            var hourlyCard = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0), Padding = new Padding(18, 14, 18, 14) };
            hourlyCard.Controls.Add(_hourly);

            var occCard = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0), Padding = new Padding(18, 14, 18, 14) };
            var occTitle = new Label
            {
                Text = "Masa doluluğu", Dock = DockStyle.Top, Height = 30,
                Font = Theme.Semi(12), ForeColor = Theme.Text, BackColor = Color.White
            };
            _occupancy = new Bunifu.Framework.UI.BunifuCircleProgressbar
            {
                ProgressColor = Theme.Primary, ProgressBackColor = Theme.PrimarySoft,
                LineThickness = 14, LineProgressThickness = 14, MaxValue = 100, Value = 0,
                LabelVisible = true, animated = true, animationSpeed = 2,
                Size = new Size(170, 170), BackColor = Color.White, ForeColor = Theme.Text,
                Font = Theme.Font(20, FontStyle.Bold)
            };
            _occLabel = new Label
            {
                Dock = DockStyle.Bottom, Height = 60, Font = Theme.F(10),
                ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White
            };
            var occHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            occHost.Controls.Add(_occupancy);
            // Centres the ring in its host, clamping the vertical offset at 0 so a host shorter
            // than the ring puts the ring's top at the host's top instead of above it.
            occHost.Resize += delegate
            {
                _occupancy.Location = new Point((occHost.Width - _occupancy.Width) / 2,
                    Math.Max(0, (occHost.Height - _occupancy.Height) / 2));
            };
            _top = new BarChart { Dock = DockStyle.Bottom, Height = 0, Horizontal = true, BarColor = Theme.Success, BackColor = Color.White };
            // WinForms docks the last-added control first, so the title takes the top, the label
            // takes the bottom, and the ring host fills what is left.
            occCard.Controls.Add(occHost);
            occCard.Controls.Add(_occLabel);
            occCard.Controls.Add(occTitle);

            var stockCard = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 14, 14, 14) };
            var stockTitle = new Label
            {
                Text = "Kritik stok", Dock = DockStyle.Top, Height = 30,
                Font = Theme.Semi(12), ForeColor = Theme.Text, BackColor = Color.White
            };
            _stock = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White,
                Gap = 6, Pad = new Padding(0, 4, 6, 4), RowHeight = _ => 46,
                EmptyText = "Tüm stoklar yeterli", EmptyIcon = Icons.CheckBig, SelectOnClick = false
            };
            // Each item is cast to Product, so the stock view must only be given Product objects.
            // Rows with zero or negative stock are drawn in the danger colour and labelled with
            // the out-of-stock text. Other rows use the warning colour and show the quantity with
            // up to two decimals and no trailing zeros, so 2.5 becomes "2.5" and 3 becomes "3",
            // followed by the unit.
            _stock.Painter = delegate(Graphics g, Rectangle r, object o, ItemState st)
            {
                var p = (Product)o;
                Color c = p.StockQty <= 0 ? Theme.Danger : Theme.Warning;
                Theme.FillRound(g, Theme.Lighten(c, 0.9f), r, 8);
                Theme.DrawText(g, p.Name, Theme.Semi(10), Theme.Text, new RectangleF(r.X + 12, r.Y, r.Width - 100, r.Height), StringAlignment.Near, StringAlignment.Center, true);
                Theme.DrawText(g, p.StockQty <= 0 ? "Tükendi" : string.Format("{0:0.##} {1}", p.StockQty, p.Unit),
                    Theme.Semi(9.5f), c, new RectangleF(r.Right - 96, r.Y, 86, r.Height), StringAlignment.Far, StringAlignment.Center, true);
            };
            // Clicking any row opens the stock page, but only for users who hold the
            // stock-management permission.
            _stock.ItemClick += delegate { if (Session.Can("stok_yonetimi")) Main?.Navigate("stock"); };
            stockCard.Controls.Add(_stock);
            stockCard.Controls.Add(stockTitle);

            board.Controls.Add(hourlyCard, 0, 0);
            board.Controls.Add(occCard, 1, 0);
            board.Controls.Add(stockCard, 2, 0);

            // Because the last-added control docks first, the banner goes on top, the KPI row sits
            // below it, and the board fills the remaining space.
            Controls.Add(board);
            Controls.Add(kpiRow);
            Controls.Add(_hero);

            // Timer ticks call Reload through Ui.Guard, while OnActivated and OnSync call it
            // directly.
            _refresh.Tick += delegate { Ui.Guard(Reload); };
            _refresh.Start();
        }

        public override void OnActivated() { Reload(); }

        public override void OnSync(HashSet<string> topics)
        {
            // _lastLoad starts at DateTime.MinValue, so the first sync notification always passes
            // this check.
            if ((DateTime.Now - _lastLoad).TotalSeconds < 5) return;
            if (topics.Contains("orders") || topics.Contains("tables") || topics.Contains("stock")) Reload();
        }

        private void Reload()
        {
            // The timestamp is set before any service call, so the five-second throttle still
            // applies even if a later step in this method throws.
            _lastLoad = DateTime.Now;
            int h = DateTime.Now.Hour;
            // Greeting ranges: 22:00 to 04:59 is night, 05 to 11 is morning, 12 to 17 is day and
            // 18 to 21 is evening. Only the first word of the user's full name is used; a missing
            // user or a null name gives an empty name after the comma.
            _greet.Text = (h < 5 || h >= 22 ? "İyi geceler" : h < 12 ? "Günaydın" : h < 18 ? "İyi günler" : "İyi akşamlar")
                + ", " + (Session.User == null ? "" : (Session.User.FullName ?? "").Split(' ').FirstOrDefault());

            DateTime today = DateTime.Today;
            // The range runs from today's midnight to the next midnight, so every summary figure
            // and the hourly chart cover the current calendar day.
            var sum = ReportService.Summary(today, today.AddDays(1));
            var tables = OrderService.GetTables();
            // A table counts as occupied when it has an order id, and this count feeds the banner,
            // card 2 and the occupancy ring.
            int occupied = tables.Count(t => t.OrderId.HasValue);
            // Counts delivery-board orders whose status is Acik, and the same number appears in
            // both the banner and card 3.
            int open = DeliveryService.Board().Count(o => o.Status == OrderStatus.Acik);
            int pending = IntegrationHub.Pending().Count;
            _heroSub.Text = string.Format("{0} • {1:dd MMMM yyyy dddd} • {2} masa dolu, {3} aktif teslimat",
                AppSettings.RestaurantName, DateTime.Now, occupied, open);

            Set(0, Theme.Money(sum.Net), string.Format("{0} kapanan sipariş • {1} kişi", sum.OrderCount, sum.GuestCount));
            Set(1, Theme.Money(sum.Collected), sum.Discount > 0 ? "İndirim " + Theme.Money(sum.Discount) : "Tüm ödeme yöntemleri");
            Set(2, Theme.Money(sum.OpenAmount), string.Format("{0} dolu masa", occupied));
            Set(3, open.ToString(), pending > 0 ? string.Format("{0} online sipariş onay bekliyor!", pending) : "Aktif teslimat");
            // The colour is set on every reload because the label keeps it between reloads;
            // without the reset it would stay in the danger colour after pending orders are
            // cleared.
            _kpis[3].sub.ForeColor = pending > 0 ? Theme.Danger : Theme.TextMuted;
            Set(4, Theme.Money(sum.AvgTicket), "İptal " + Theme.Money(sum.CancelledAmount));

            // Rounds to the nearest whole percent, so 7 of 12 tables gives 58.33, which becomes
            // 58. An empty table list gives 0 instead of dividing by zero.
            int pct = tables.Count == 0 ? 0 : (int)Math.Round(occupied * 100.0 / tables.Count);
            _occupancy.Value = pct;
            // The guest total adds up only the occupied tables.
            _occLabel.Text = string.Format("{0} / {1} masa dolu\n{2} misafir", occupied, tables.Count, tables.Where(t => t.OrderId.HasValue).Sum(t => t.GuestCount));

            _hourly.SetData(ReportService.ByHour(today, today.AddDays(1)));
            // Keeps products at or below their critical level and sorts them by quantity
            // ascending, so sold-out items come first.
            _stock.SetItems(StockService.StockProducts().Where(p => p.StockQty <= p.CriticalStock).OrderBy(p => p.StockQty), true);
        }

        /// <summary>
        /// Writes the value and subtitle of the KPI card at index i, which must lie between 0 and
        /// 4.
        /// </summary>
        private void Set(int i, string value, string sub) { _kpis[i].val.Text = value; _kpis[i].sub.Text = sub; }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on an explicit Dispose call, not during finalization.
            if (disposing) _refresh.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Shows online platform orders in three areas: a hand-painted strip of platform status cards at
 * the top, and two lists side by side for orders awaiting acceptance and recent online orders.
 * Reload pulls configs, pending orders and recent orders from IntegrationHub, builds a text
 * summary of each pending order's items, and refreshes every view. It runs when the page is
 * activated, when a sync brings the "online" or "delivery" topic, and after each user action.
 * Clicks are matched against the same rectangle helpers used for painting, so painting and click
 * geometry must change together. A 700 ms timer toggles a flag that makes pending-order borders
 * blink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.Services.Integrations;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    public class OnlinePage : PageBase
    {
        public override string Title => "Online Siparişler";
        public override string Subtitle
        {
            get
            {
                // When another terminal pulls the orders, the subtitle names that terminal from
                // the "IntegrationTerminal" setting, or tells the user none has been chosen yet.
                if (!IntegrationHub.IsThisTerminalActive)
                    return "Sipariş çeken terminal: " + (string.IsNullOrEmpty(AppSettings.Get("IntegrationTerminal", "")) ? "seçilmedi (Ayarlar > Entegrasyonlar)" : AppSettings.Get("IntegrationTerminal", ""));
                return "Bu terminal platformlardan sipariş çekiyor";
            }
        }

        private readonly Panel _platforms;
        private readonly ItemView _pending;
        private readonly ItemView _recent;
        private List<IntegrationConfig> _configs = new List<IntegrationConfig>();
        /// <summary>
        /// Replaced as a whole on every Reload, so the blink timer and the painter always see the
        /// latest pending set.
        /// </summary>
        private List<Order> _pendingOrders = new List<Order>();
        /// <summary>
        /// Maps order Id to a one-line item summary; PaintPending reads it, so it must be filled
        /// before the pending list is given its items.
        /// </summary>
        private Dictionary<int, string> _pendingItems = new Dictionary<int, string>();
        /// <summary>
        /// Created with the page and started in the constructor, it ticks until Dispose whether or
        /// not the page is visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer _blink = new System.Windows.Forms.Timer { Interval = 700 };
        private bool _blinkOn;
        /// <summary>
        /// Row height of the pending list, which PendingClick also uses to rebuild the card
        /// rectangle for hit-testing; both must stay the same.
        /// </summary>
        private const int PendingHeight = 236;

        public OnlinePage()
        {
            _platforms = new PaintPanel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.Bg };
            _platforms.Paint += PaintPlatforms;
            _platforms.MouseUp += PlatformClick;

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Theme.Bg,
                Padding = new Padding(0, 8, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // The pending list gets PendingHeight as its fixed row height, so the Accept and
            // Reject rectangles line up with the clicked card.
            _pending = List(grid, 0, "Onay bekleyen siparişler", Theme.Danger, PendingHeight);
            _pending.Painter = PaintPending;
            // ItemClickAt supplies the click point relative to the item, which PendingClick tests
            // against the button rectangles; Ui.Guard wraps the handler.
            _pending.ItemClickAt += (o, p) => Ui.Guard(delegate { PendingClick((Order)o, p); });
            _recent = List(grid, 1, "Son online siparişler", Theme.Purple, 150);
            _recent.Painter = (g, r, o, st) => OrderCard.Paint(g, r, (Order)o, st);
            // After the delivery actions dialog closes, Reload picks up any state change it made.
            _recent.ItemClick += o => Ui.Guard(delegate { DeliveryActions.Show((Order)o); Reload(); });

            // The Fill grid is added before the Top-docked strip, so the strip keeps its 104 px
            // and the grid fills the rest.
            Controls.Add(grid);
            Controls.Add(_platforms);
            // Each tick flips the border state; a repaint is asked for only when there are pending
            // orders, so an empty list is not redrawn.
            _blink.Tick += delegate
            {
                _blinkOn = !_blinkOn;
                if (_pendingOrders.Count > 0) _pending.Invalidate();
            };
            _blink.Start();
        }

        /// <summary>
        /// Builds one column: a rounded box in column col of the grid, a header label and an
        /// ItemView. The label is added after the view so the Top label takes its space before the
        /// Fill view. Every row gets the fixed height rowH, and items are keyed by order Id.
        /// </summary>
        private ItemView List(TableLayoutPanel grid, int col, string title, Color accent, int rowH)
        {
            var box = new RoundPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 14, 0),
                Padding = new Padding(10, 8, 14, 12),
                AccentTop = accent
            };
            var t = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 40,
                Font = Theme.Semi(12.5f),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                Padding = new Padding(6, 8, 0, 0)
            };
            var iv = new ItemView
            {
                Dock = DockStyle.Fill,
                GridMode = false,
                BackColor = Color.White,
                Gap = 10,
                Pad = new Padding(2, 4, 6, 4),
                RowHeight = _ => rowH,
                KeyOf = o => ((Order)o).Id,
                EmptyText = "Sipariş yok",
                EmptyIcon = Icons.Globe
            };
            box.Controls.Add(iv);
            box.Controls.Add(t);
            grid.Controls.Add(box, col, 0);
            return iv;
        }

        public override void OnActivated() => Reload();

        public override void OnSync(HashSet<string> topics)
        {
            if (topics.Contains("online") || topics.Contains("delivery")) Reload();
        }

        /// <summary>
        /// The order matters: the summaries are built before SetItems so the first paint of the
        /// pending list finds them. ToDictionary throws if two pending orders share an Id.
        /// </summary>
        private void Reload()
        {
            _configs = IntegrationHub.Configs();
            _pendingOrders = IntegrationHub.Pending();
            // Cancelled (Iptal) items are skipped. Quantities use "0.##", so 2 becomes "2× " and
            // 1.5 becomes "1.5× ", joined with a comma and two spaces. An order whose items are
            // all cancelled gets an empty string.
            _pendingItems = _pendingOrders.ToDictionary(o => o.Id, o => string.Join(",  ", OrderService.GetItems(o.Id).Where(i => i.Status != ItemStatus.Iptal).Select(i => i.Quantity.ToString("0.##") + "× " + i.ProductName)));
            _pending.SetItems(_pendingOrders);
            _recent.SetItems(IntegrationHub.Recent());
            _platforms.Invalidate();
            // Refreshes the main window title, which depends on Title and Subtitle.
            Main?.RefreshTitle();
        }

        // === Platform kartları ===
        private RectangleF PlatformRect(int i)
        {
            // Splits the width into four columns with three 14 px gaps. For example, a width of
            // 842 gives w = 200, and card 2 starts at x = 428 and is 198 wide.
            float w = (_platforms.Width - 42) / 4f;
            return new RectangleF(i * (w + 14), 4, w - 2, 90);
        }

        private void PaintPlatforms(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.Bg);
            // Loops over catalog names rather than configs, so a platform with no config still
            // gets a card, shown as closed.
            for (int i = 0; i < PlatformCatalog.Names.Length; i++)
            {
                string name = PlatformCatalog.Names[i];
                IntegrationConfig cfg = _configs.FirstOrDefault(c => c.Platform == name);
                Color brand = PlatformCatalog.BrandColor(name);
                RectangleF r = PlatformRect(i);
                Theme.Card(g, r, 14f, Color.White, Theme.Border);

                // Logo
                RectangleF lr = new RectangleF(r.X + 14, r.Y + 18, 54, 54);
                Theme.FillRound(g, brand, lr, 14f);
                Theme.DrawText(g, PlatformCatalog.Short(name), Theme.Font(15f, FontStyle.Bold), Color.White, lr, StringAlignment.Center, StringAlignment.Center);
                Theme.DrawText(g, name, Theme.Semi(11.5f), Theme.Text, new RectangleF(r.X + 80, r.Y + 12, r.Width - 90, 24), StringAlignment.Near, StringAlignment.Center);

                // Durum
                string state; Color sc;
                // The checks run in order: a missing or disabled config shows closed, then a
                // stored LastError shows in red, and otherwise the card shows active in simulation
                // or live mode.
                if (cfg == null || !cfg.IsEnabled) { state = "Kapalı"; sc = Theme.TextLight; }
                else if (!string.IsNullOrEmpty(cfg.LastError)) { state = "Hata: " + cfg.LastError; sc = Theme.Danger; }
                else { state = cfg.SimulationMode ? "Aktif • Simülasyon" : "Aktif • Canlı"; sc = Theme.Success; }
                using (var dot = new SolidBrush(sc)) g.FillEllipse(dot, r.X + 80, r.Y + 44, 10, 10);
                Theme.DrawText(g, state, Theme.F(9f), sc, new RectangleF(r.X + 96, r.Y + 37, r.Width - 106, 22), StringAlignment.Near, StringAlignment.Center);

                // A null config or a null LastSync both give the "not synced yet" text.
                string last = cfg?.LastSync == null ? "Henüz senkronize olmadı" : "Son kontrol " + cfg.LastSync.Value.ToString("HH:mm:ss");
                Theme.DrawText(g, last, Theme.F(8.5f), Theme.TextMuted, new RectangleF(r.X + 80, r.Y + 58, r.Width - 90, 20), StringAlignment.Near, StringAlignment.Center);
            }
        }

        /// <summary>
        /// Acts on the first card that contains the click point and returns without a dialog if
        /// that platform has no config. Option 0 always creates a test order. Option 1, the enable
        /// toggle, exists only for users with the "ayarlar" permission. Any other result, such as a
        /// cancel, only reloads.
        /// </summary>
        private void PlatformClick(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < PlatformCatalog.Names.Length; i++)
            {
                if (!PlatformRect(i).Contains(e.Location)) continue;
                IntegrationConfig cfg = _configs.FirstOrDefault(c => c.Platform == PlatformCatalog.Names[i]);
                if (cfg == null) return;
                var opts = new List<string> { "Test siparişi oluştur" };
                if (Session.Can("ayarlar")) opts.Add(cfg.IsEnabled ? "Entegrasyonu kapat" : "Entegrasyonu aç");
                int sel = Dlg.Choice(cfg.Platform, opts, cfg.SimulationMode ? "Simülasyon modunda gerçek platforma bağlanılmaz." : cfg.BaseUrl, Icons.Globe);
                Ui.Guard(delegate
                {
                    if (sel == 0)
                    {
                        int? id = IntegrationHub.CreateTestOrder(cfg);
                        Toast.Show(cfg.Platform, id == null ? "Test siparişi oluşturulamadı" : "Test siparişi geldi", id == null ? ToastKind.Error : ToastKind.Success, true);
                    }
                    else if (sel == 1)
                    {
                        cfg.IsEnabled = !cfg.IsEnabled;
                        IntegrationHub.Save(cfg);
                        // Turning an integration on while no terminal has been chosen makes this
                        // terminal the one that pulls orders and starts the hub.
                        if (cfg.IsEnabled && string.IsNullOrEmpty(AppSettings.Get("IntegrationTerminal", "")))
                        {
                            AppSettings.Set("IntegrationTerminal", AppConfig.Current.TerminalName);
                            IntegrationHub.Start();
                        }
                    }
                    Reload();
                });
                return;
            }
        }

        // === Onay bekleyen siparişler ===
        private static RectangleF AcceptRect(Rectangle r) => new RectangleF(r.Right - 300, r.Bottom - 62, 160, 50);
        private static RectangleF RejectRect(Rectangle r) => new RectangleF(r.Right - 130, r.Bottom - 62, 118, 50);

        /// <summary>
        /// Lays out from the top at fixed offsets: the header, the customer line at +38, the
        /// address (up to 36 px) at +70, the items at +106 and the note at +140. Total and payment
        /// hint sit at -62 and -32 from the bottom. With PendingHeight 236 the note ends at 162,
        /// above the total at 174.
        /// </summary>
        private void PaintPending(Graphics g, Rectangle r, object o, ItemState st)
        {
            var order = (Order)o;
            Color brand = PlatformCatalog.BrandColor(order.Platform);
            RectangleF box = new RectangleF(r.X, r.Y, r.Width, r.Height);
            Theme.FillRound(g, Theme.Lighten(brand, 0.93f), box, 14f);
            // The blink flag alternates between a thick full-brand border and a thinner, lighter
            // one.
            Theme.DrawRound(g, _blinkOn ? brand : Theme.Lighten(brand, 0.5f), box, 14f, _blinkOn ? 2.5f : 1.5f);

            // Platform logosu
            RectangleF logo = new RectangleF(r.X + 14, r.Y + 14, 48, 48);
            Theme.FillRound(g, brand, logo, 12f);
            Theme.DrawText(g, PlatformCatalog.Short(order.Platform), Theme.Font(13f, FontStyle.Bold), Color.White, logo, StringAlignment.Center, StringAlignment.Center);
            Theme.DrawText(g, order.Platform + "  •  " + order.PlatformOrderId, Theme.Semi(11f), Theme.Text, new RectangleF(r.X + 74, r.Y + 12, r.Width - 200, 24), StringAlignment.Near, StringAlignment.Center);
            string ago = Theme.Elapsed(order.CreatedAt);
            // Elapsed returns "şimdi" for a fresh order, which is shown as its own phrase; any
            // other value gets " önce" appended.
            Theme.DrawText(g, ago == "şimdi" ? "az önce" : ago + " önce", Theme.Semi(9.5f), Theme.Danger, new RectangleF(r.Right - 130, r.Y + 12, 116, 24), StringAlignment.Far, StringAlignment.Center);

            Theme.DrawText(g, order.CustomerName + "  •  " + order.Phone, Theme.F(10f), Theme.TextMuted, new RectangleF(r.X + 74, r.Y + 38, r.Width - 90, 22), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawText(g, order.DeliveryAddress, Theme.F(9.5f), Theme.TextMuted, new RectangleF(r.X + 14, r.Y + 70, r.Width - 28, 36), StringAlignment.Near, StringAlignment.Near, true, true);

            string items;
            // The item strip is drawn only when a summary exists and is non-empty, so an order
            // whose items are all cancelled shows no strip.
            if (_pendingItems.TryGetValue(order.Id, out items) && items.Length > 0)
            {
                RectangleF itemsBox = new RectangleF(r.X + 14, r.Y + 106, r.Width - 28, 30);
                Theme.FillRound(g, Color.White, itemsBox, 8f);
                Icons.Draw(g, Icons.Bag, new RectangleF(itemsBox.X + 4, itemsBox.Y, 26, itemsBox.Height), brand, 13);
                Theme.DrawText(g, items, Theme.Semi(9.5f), Theme.Text, new RectangleF(itemsBox.X + 32, itemsBox.Y, itemsBox.Width - 40, itemsBox.Height), StringAlignment.Near, StringAlignment.Center);
            }
            if (!string.IsNullOrWhiteSpace(order.Note))
                Theme.DrawText(g, "Not: " + order.Note, Theme.Font(9.5f, FontStyle.Italic), Theme.Danger, new RectangleF(r.X + 14, r.Y + 140, r.Width - 28, 22), StringAlignment.Near, StringAlignment.Center);

            Theme.DrawText(g, Theme.Money(order.Total), Theme.Font(16f, FontStyle.Bold), Theme.Text, new RectangleF(r.X + 14, r.Bottom - 62, 180, 30), StringAlignment.Near, StringAlignment.Center);
            Theme.DrawText(g, order.PaymentHint, Theme.Semi(9f), order.IsPrepaid ? Theme.Success : Theme.Warning, new RectangleF(r.X + 14, r.Bottom - 32, 220, 22), StringAlignment.Near, StringAlignment.Center);

            // Onayla / Reddet
            RectangleF ok = AcceptRect(r), no = RejectRect(r);
            Theme.FillRound(g, Theme.Success, ok, 10f);
            Icons.Draw(g, Icons.Check, new RectangleF(ok.X + 8, ok.Y, 30, ok.Height), Color.White, 16);
            Theme.DrawText(g, "ONAYLA", Theme.Font(11.5f, FontStyle.Bold), Color.White, new RectangleF(ok.X + 28, ok.Y, ok.Width - 28, ok.Height), StringAlignment.Center, StringAlignment.Center);
            Theme.FillRound(g, Color.White, no, 10f);
            Theme.DrawRound(g, Theme.Danger, no, 10f, 1.5f);
            Theme.DrawText(g, "Reddet", Theme.Semi(11f), Theme.Danger, no, StringAlignment.Center, StringAlignment.Center);
        }

        private void PendingClick(Order o, Point local)
        {
            // Rebuilds the card at the origin, because the click point is relative to the item.
            // The width is the view width minus its horizontal padding, and the height is
            // PendingHeight.
            Rectangle r = new Rectangle(0, 0, _pending.Width - _pending.Pad.Horizontal, PendingHeight);
            if (AcceptRect(r).Contains(local)) AcceptOrder(o);
            else if (RejectRect(r).Contains(local)) RejectOrder(o);
            else DeliveryActions.Show(o);
            // Reload runs after every click, including one on the delivery dialog path.
            Reload();
        }

        /// <summary>
        /// Static and public, so it can be called without an instance of this page. It passes the
        /// order Id to the hub and then shows a confirmation.
        /// </summary>
        public static void AcceptOrder(Order o)
        {
            IntegrationHub.Accept(o.Id);
            Toast.Show(o.Platform + " siparişi onaylandı, mutfağa iletildi", ToastKind.Success);
        }

        /// <summary>
        /// Returns false when the reason dialog gives a negative index, taken as a cancel, and
        /// nothing is sent. Otherwise the chosen index picks the reason text sent to the hub, and
        /// the method returns true.
        /// </summary>
        public static bool RejectOrder(Order o)
        {
            string[] reasons = { "Restoran yoğun", "Ürün tükendi", "Teslimat bölgesi dışında", "Restoran kapanıyor", "Diğer" };
            int sel = Dlg.Choice("Red nedeni", reasons, o.Platform + " • " + o.CustomerName, Icons.Close);
            if (sel < 0) return false;
            IntegrationHub.Reject(o.Id, reasons[sel]);
            Toast.Show("Sipariş reddedildi", ToastKind.Warning);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // The blink timer is disposed only on an explicit dispose, not when called from a
            // finalizer.
            if (disposing) _blink.Dispose();
            base.Dispose(disposing);
        }
    }
}

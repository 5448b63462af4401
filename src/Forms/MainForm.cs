/*
 * Builds the borderless, maximized main window of the restaurant app. It has a collapsible sidebar
 * menu, a header with a title, subtitle and action buttons, an offline banner, and a host panel
 * that shows one page at a time. Menu entries are registered with a permission check and a
 * factory. Navigate creates a page on first use and keeps it for reuse, while pages opened through
 * Push are disposed once they are left. A 15-second timer refreshes the subtitle, enforces
 * auto-lock from the idle filter's last input time, and starts periodic backup and update checks.
 * Event subscriptions made in the constructor are removed in OnFormClosed, and LoggedOut tells the
 * caller whether the close was a lock or logout rather than an exit.
 */
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Pages;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;

namespace TorraLia.Forms
{
    /// <summary>
    /// Ana ekran: sol menü + üst çubuk + sayfa alanı. Sayfalar tembel oluşturulur,
    /// bir kez açıldıktan sonra cache'den gösterilir; geri gidiş yığınla.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// One menu entry. Visible is evaluated once in BuildNav, and Shown records whether the
        /// entry made it into the menu. Create runs lazily and its result is cached in Page. A
        /// non-null Page also marks a page as menu-owned, so Navigate and GoBack never dispose it.
        /// </summary>
        private class NavItem
        {
            public string Key, Text;
            public char Icon;
            public Func<bool> Visible;
            public Func<PageBase> Create;
            public bool Shown;
            public PageBase Page;
        }

        private const int SidebarWide = 236, SidebarNarrow = 84;
        private const int NavMargin = 14, NavIconLeft = 12, NavIconSize = 32, NavTextGap = 12;
        /// <summary>
        /// 14 + 12 + 32 + 12 = 70, so every wide-only label starts just right of the icon column.
        /// </summary>
        private const int SidebarTextX = NavMargin + NavIconLeft + NavIconSize + NavTextGap;
        private const int HeaderItemHeight = 48;

        /// <summary>
        /// Insertion order matters: it sets the menu order and, through the indexes, the slide
        /// direction used by Navigate.
        /// </summary>
        private readonly List<NavItem> _nav = new List<NavItem>();
        private readonly Panel _sidebar, _header, _host, _offline;
        private readonly NavMenu _menu;
        private readonly Label _title, _subtitle;
        private readonly PosButton _bell, _collapse;
        /// <summary>
        /// Labels hidden while the sidebar is collapsed, because only the icon column fits in the
        /// narrow width.
        /// </summary>
        private readonly Control[] _wideOnly;
        private readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Pages left behind by Push, restored by GoBack. Navigate clears the stack and disposes
        /// any page not owned by a menu item.
        /// </summary>
        private readonly Stack<PageBase> _back = new Stack<PageBase>();
        private readonly IdleFilter _idle = new IdleFilter();
        /// <summary>
        /// Read by the caller after the form closes: true for a manual lock or auto-lock, false for
        /// a plain exit.
        /// </summary>
        public bool LoggedOut { get; private set; }
        /// <summary>
        /// Set for the duration of the sidebar animation so a second toggle cannot start from a
        /// half-finished width.
        /// </summary>
        private bool _animating;
        private PageBase _current;

        /// <summary>
        /// Runs on every clock tick. A non-positive AutoLockMinutes disables locking. Example: with
        /// 5 minutes and the last input 6 minutes ago, no unsaved work and no other modal form
        /// open, it writes an audit entry, sets LoggedOut and closes. Because the timer ticks every
        /// 15 seconds, the lock can come up to 15 seconds late.
        /// </summary>
        private void CheckIdle()
        {
            int minutes = Prefs.AutoLockMinutes;
            if (minutes <= 0 || LoggedOut || (DateTime.Now - _idle.LastInput).TotalMinutes < minutes) return;
            // Yarım kalmış bir ödeme/sipariş varsa gizli bir hareketle sonlandırma
            if (_current?.HasUnsavedWork == true) return;
            // Onay/sipariş penceresi açıkken arka planı gizlice kapatma: kullanıcı yazmakta olduğu verinin
            // yalnız bir kısmını kaydetmiş olabilir. Kilitleme bir sonraki boş bekleme anına kalır.
            if (Application.OpenForms.Cast<Form>().Any(f => f != this && f.Modal)) return;
            Audit.Log("Otomatik Kilit", Session.User?.FullName + " • " + minutes + " dk işlem yapılmadı");
            LoggedOut = true; Close();
        }
        /// <summary>
        /// Newest first, capped at 50 entries by OnNotification. _unread drives the bell badge, and
        /// _ticks counts clock ticks for the slower periodic jobs.
        /// </summary>
        private readonly List<AppNotification> _notifications = new List<AppNotification>();
        private int _unread, _ticks;

        public MainForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // KeyPreview lets OnKeyDown see F11 even when a child control has focus.
            KeyPreview = true;
            Text = "TorraLia Pro";
            Icon = AppIcon.Get();
            Font = Theme.F(10F);
            // Registered so dialogs can find the main window. OnFormClosed sets it back to null.
            Dlg.MainWindow = this;

            _sidebar = new Panel { Dock = DockStyle.Left, Width = SidebarWide, BackColor = Theme.Sidebar };
            var brand = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Sidebar };
            // 14 + 12 + 32 / 2 = 42, which is exactly half of SidebarNarrow (84). The logo and
            // collapse button are therefore centred in both sidebar widths.
            int compactCenter = NavMargin + NavIconLeft + NavIconSize / 2;
            var logo = new PictureBox { Image = Ui.AssetImage("logo.png"), SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(44, 44), Location = new Point(compactCenter - 22, 24), BackColor = Color.Transparent };
            var brandText = new Label { Text = "TorraLia", Font = Theme.Font(15F, FontStyle.Bold, "Segoe UI"),
                ForeColor = Color.White, AutoSize = true, Location = new Point(SidebarTextX - 2, 22), BackColor = Color.Transparent };
            var sub = new Label { Text = "PRO • RESTORAN", Font = Theme.Semi(8F), ForeColor = Theme.Primary, AutoSize = true,
                Location = new Point(SidebarTextX, 51), BackColor = Color.Transparent };
            brand.Controls.AddRange(new Control[] { logo, brandText, sub });

            _menu = new NavMenu { Dock = DockStyle.Fill, Pad = NavMargin, IconLeft = NavIconLeft, IconBox = NavIconSize, TextGap = NavTextGap };
            _menu.ItemClick += Navigate;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = Theme.Sidebar, Padding = new Padding(0) };
            bottom.Paint += (s, e) => { using (var p = new Pen(Theme.SidebarHover)) e.Graphics.DrawLine(p, NavMargin, 0, bottom.Width - NavMargin, 0); };
            bottom.Resize += (s, e) => bottom.Invalidate();
            _collapse = new PosButton { Icon = Icons.Menu, CustomColor = Theme.SidebarHover, Size = new Size(44, 44),
                Location = new Point(compactCenter - 22, 16), IconSize = 18 };
            _collapse.Click += (s, e) => ToggleSidebar();
            var terminal = new Label { Text = AppConfig.Current?.TerminalName, Font = Theme.Semi(9.5F), ForeColor = Theme.SidebarText,
                AutoSize = false, AutoEllipsis = true, Location = new Point(SidebarTextX, 18), Size = new Size(152, 20), BackColor = Color.Transparent };
            var info = new Label { Text = "v" + UpdateService.CurrentText + "  •  " + AppConfig.Current?.Server,
                Font = Theme.F(8.5F), ForeColor = Theme.Hex("#5D658E"), AutoEllipsis = true,
                Location = new Point(SidebarTextX, 39), Size = new Size(152, 18), BackColor = Color.Transparent };
            bottom.Controls.AddRange(new Control[] { _collapse, terminal, info });
            _wideOnly = new Control[] { brandText, sub, terminal, info };

            // WinForms docks the last-added control first, so brand takes the top and bottom takes
            // the bottom before the Fill menu gets the remaining space.
            _sidebar.Controls.Add(_menu);
            _sidebar.Controls.Add(bottom);
            _sidebar.Controls.Add(brand);

            _header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Bg,
                Padding = new Padding(24, 0, 24, 0) };
            _title = new Label { Font = Theme.Font(19F, FontStyle.Bold, "Segoe UI"), ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(24, 12), BackColor = Color.Transparent, UseMnemonic = false };
            _subtitle = new Label { Font = Theme.F(9.5F), ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(26, 46), BackColor = Color.Transparent, UseMnemonic = false };
            _header.Controls.Add(_title); _header.Controls.Add(_subtitle);
            new BunifuDragControl { TargetControl = _header, Fixed = true, Horizontal = false, Vertical = false };

            // Right-to-left flow puts the first-added control (the close button) at the far right.
            // Top padding of (76 - 48) / 2 = 14 centres the 48-pixel buttons vertically.
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                Width = 640, Padding = new Padding(0, (_header.Height - HeaderItemHeight) / 2, 0, 0),
                BackColor = Theme.Bg, WrapContents = false };
            // Exit needs the optional confirmation and then the current page's consent. With no
            // page shown, the window closes at once.
            var closeBtn = HeaderButton(Icons.Power, "Kapat", () =>
            {
                if (Prefs.ConfirmExit && !Dlg.Confirm("Programdan çıkılsın mı?", "Çıkış", "Çık", "Vazgeç")) return;
                if (_current?.CanLeave() ?? true) Close();
            });
            var lockBtn = HeaderButton(Icons.Lock, "Kilitle / Kullanıcı değiştir", Logout);
            var minBtn = HeaderButton(Icons.WinMin, "Simge durumuna küçült", () => WindowState = FormWindowState.Minimized);
            var touchBtn = HeaderButton(Icons.Keyboard, "Dokunmatik klavye", Ui.OpenTouchKeyboard);
            _bell = HeaderButton(Icons.Bell, "Bildirimler", ShowNotifications);
            var userChip = new UserChip(Session.User) { Height = HeaderItemHeight, Margin = new Padding(0, 0, 8, 0) };
            right.Controls.AddRange(new Control[] { closeBtn, lockBtn, minBtn, touchBtn, _bell, userChip });
            _header.Controls.Add(right);

            // Çevrimdışı şeridi — sunucu yanıt vermezken yapılan her kaydetme başarısız olur.
            // Bunu belli belirsiz toast ile değil, sürekli görünen bir şerit olarak göstermek gerekir.
            _offline = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Theme.Danger };
            _offline.Paint += (s, e) =>
            {
                Theme.HighQuality(e.Graphics);
                Icons.Draw(e.Graphics, Icons.Warning, new RectangleF(20f, 0, 30, _offline.Height), Color.White, 16);
                Theme.DrawText(e.Graphics, "Sunucu bağlantısı kesildi. Yeniden bağlanılmaya çalışılıyor... Bu sırada yapılan işlemler kaydedilemeyebilir.",
                    Theme.Semi(10), Color.White, new RectangleF(54, 0, _offline.Width - SidebarTextX, _offline.Height));
            };

            // Added first so it docks last: the sidebar takes the full left edge, the header and
            // banner stack at the top of the rest, and the host fills what remains.
            _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            Controls.Add(_host);
            Controls.Add(_offline);
            Controls.Add(_header);
            Controls.Add(_sidebar);

            // The menu must exist before OnShown picks the first page by key.
            BuildNav();
            _clock.Tick += (s, e) =>
            {
                UpdateSubtitle(); CheckIdle(); UpdateFlow.Tick();
                // With a 15-second interval, every 240 ticks is one hour (backup attempt) and
                // every 480 ticks is two hours (update check).
                if (++_ticks % 240 == 0) BackupService.TryAuto();
                if (_ticks % 480 == 0) UpdateFlow.CheckInBackground();
            };
            _clock.Start();
            // The filter stays installed for the whole application until OnFormClosed removes it.
            Application.AddMessageFilter(_idle);
            Sync.Changed += OnSync;
            Sync.Notification += OnNotification;
            Sync.ConnectionChanged += OnConnection;
            TorraLia.Services.Integrations.IntegrationHub.Error += OnIntegrationError;
            // The integration hub is started only for the active terminal, but OnFormClosed stops
            // it either way.
            if (TorraLia.Services.Integrations.IntegrationHub.IsThisTerminalActive)
                TorraLia.Services.Integrations.IntegrationHub.Start();
        }

        /// <summary>
        /// Creates a 48-pixel outline button. Its action runs through Ui.Guard, and its tooltip
        /// text comes from tip.
        /// </summary>
        private PosButton HeaderButton(char icon, string tip, Action a)
        {
            var b = new PosButton { Icon = icon, Style = BtnStyle.Outline, Size = new Size(HeaderItemHeight, HeaderItemHeight), Margin = new Padding(8, 0, 0, 0), IconSize = 18, Radius = 12 };
            b.Click += (s, e) => Ui.Guard(a);
            var tt = new ToolTip(); tt.SetToolTip(b, tip);
            return b;
        }

        // ------------------------------------------------------------ Menü
        private void BuildNav()
        {
            // Each entry's permission check decides visibility. The dashboard is gated by the same
            // permission as the reports page.
            Add("dashboard", "Ana Sayfa", Icons.Home, () => Session.Can("raporlar"), () => new DashboardPage());
            Add("tables", "Masalar", Icons.Grid, () => Session.Can("masa_siparis"), () => new TablesPage());
            Add("delivery", "Paket Servis", Icons.Car, () => Session.Can("paket_siparis") || Session.Can("kurye_yonet"), () => new DeliveryPage());
            Add("online", "Online Siparişler", Icons.Globe, () => Session.Can("online_siparis"), () => new OnlinePage());
            Add("kitchen", "Mutfak Ekranı", Icons.Pizza, () => Session.Can("mutfak_ekrani"), () => new KitchenPage());
            Add("courier", "Teslimatlarım", Icons.Bus, () => Session.Can("kurye_ekrani") && !Session.Can("kurye_yonet"), () => new CourierPage());
            Add("reservations", "Rezervasyonlar", Icons.CalendarClock, () => Session.Can("rezervasyon"), () => new ReservationsPage());
            Add("customers", "Müşteriler", Icons.People, () => Session.Can("musteriler"), () => new CustomersPage());
            Add("products", "Ürünler & Menü", Icons.Tag, () => Session.Can("urun_yonetimi"), () => new ProductsPage());
            Add("stock", "Stok Takibi", Icons.Box, () => Session.Can("stok_yonetimi"), () => new StockPage());
            Add("cash", "Kasa", Icons.Money, () => Session.Can("kasa_islemleri"), () => new CashPage());
            Add("reports", "Raporlar", Icons.Chart, () => Session.Can("raporlar"), () => new ReportsPage());
            Add("settings", "Ayarlar", Icons.Settings, () => Session.Can("ayarlar") || Session.Can("kullanici_yonetimi"), () => new SettingsPage());

            // Visibility is decided once here, so permission changes made while this form is open
            // do not change the menu.
            foreach (var n in _nav.Where(n => n.Visible()))
            {
                _menu.Add(n.Key, n.Text, n.Icon);
                n.Shown = true;
            }
        }

        /// <summary>
        /// Flips _collapsed immediately and animates the width over 240 ms. Labels are hidden
        /// before a collapse starts and shown only after an expansion finishes, so they never
        /// appear in a narrower sidebar. Passing animate false applies the final width at once, as
        /// OnShown does at startup.
        /// </summary>
        private void ToggleSidebar(bool animate = true)
        {
            if (_animating) return;
            _collapsed = !_collapsed;
            bool collapsing = _collapsed;
            if (collapsing) SetSidebarTexts(false);
            int from = _sidebar.Width, to = _collapsed ? SidebarNarrow : SidebarWide;
            Action finish = () =>
            {
                _animating = false; _sidebar.Width = to;
                if (!collapsing) SetSidebarTexts(true);
                // The current page is laid out again so it adapts to the new host width.
                _current?.PerformLayout();
            };
            if (!animate) { finish(); return; }
            _animating = true;
            Anim.Run("sidebar", 240, t => _sidebar.Width = Anim.Lerp(from, to, t), finish);
        }

        private void SetSidebarTexts(bool visible)
        {
            foreach (var c in _wideOnly) c.Visible = visible;
        }

        private bool _collapsed;

        /// <summary>
        /// Picks the start page. The configured StartPage is used only if that entry is in the
        /// menu. Otherwise it tries dashboard, tables, kitchen and courier, each by the same
        /// permission that made it visible, then the first shown entry. Example: a StartPage of
        /// "stock" for a user without stock permission falls through to the chain.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            string pref = AppConfig.Current?.StartPage;
            string first = !string.IsNullOrEmpty(pref) && _nav.Any(n => n.Key == pref && n.Shown)
                ? pref
                : Session.Can("raporlar") ? "dashboard"
                : Session.Can("masa_siparis") ? "tables"
                : Session.Can("mutfak_ekrani") ? "kitchen"
                : Session.Can("kurye_ekrani") && !Session.Can("kurye_yonet") ? "courier" : (_nav.FirstOrDefault(n => n.Shown)?.Key);
            if (first != null) Navigate(first);
            // The sidebar starts collapsed if configured, or for users who can see the kitchen
            // screen but not table orders.
            if ((AppConfig.Current?.SidebarCollapsed == true || (Session.Can("mutfak_ekrani") &&
                !Session.Can("masa_siparis"))) && !_collapsed) ToggleSidebar(false);
            BackupService.TryAuto();
            // The update flow may apply an update only while this window is alive and the current
            // page has no unsaved work.
            UpdateFlow.CanApplyNow = () => !IsDisposed && _current?.HasUnsavedWork != true;
            UpdateFlow.ExitApp = () => { if (!IsDisposed) Close(); };
            UpdateFlow.CheckInBackground();
            Toast.Show("Hoş geldiniz", Session.User.FullName + " • " + Session.User.RoleName, ToastKind.Success, false);
        }

        /// <summary>
        /// Switches to a menu page. Unknown or hidden keys are ignored, and nothing happens if the
        /// current page refuses to be left. Re-selecting the page already shown is a no-op only
        /// when the back stack is empty; otherwise it clears the stack and shows the page again.
        /// </summary>
        public void Navigate(string key)
        {
            var item = _nav.FirstOrDefault(x => x.Key == key && x.Shown);
            if (item == null) return;
            if (_current != null && !_current.CanLeave()) return;
            if (_current != null && item.Page == _current && _back.Count == 0) return;
            // Eski listelerdeki/derin sayfalardaki modülleri serbest bırak, bellekte kimse kalmasın
            foreach (var p in _back.Where(p => !_nav.Any(x => x.Page == p)).ToList()) p.Dispose();
            _back.Clear();
            // A disposed cached page is recreated, so a menu page that was disposed elsewhere
            // still opens.
            if (item.Page == null || item.Page.IsDisposed) item.Page = item.Create();
            // Gives -1 when the current page is not a menu page. Example: Tables (index 1) to Cash
            // (index 10) slides forward (1), and back to Home (0) slides backward (-1).
            int oldIndex = _nav.FindIndex(x => x.Page == _current && _current != null);
            int newIndex = _nav.IndexOf(item);
            var leaving = _current;
            _menu.Select(item.Key, animate: true);
            Show(item.Page, oldIndex < 0 || newIndex > oldIndex ? 1 : -1);
            // The page being left is disposed only if it was a pushed page; menu pages stay
            // cached.
            if (leaving != null && leaving != item.Page && !_nav.Any(x => x.Page == leaving)) leaving.Dispose();
        }

        /// <summary>
        /// Opens a page on top of the current one. The current page goes onto the back stack and is
        /// restored intact by GoBack.
        /// </summary>
        public void Push(PageBase page)
        {
            if (_current != null && !_current.CanLeave()) return;
            if (_current != null) _back.Push(_current);
            Show(page, 1);
        }

        /// <summary>
        /// With an empty stack it falls back to the tables page, which Navigate ignores if that
        /// entry is not in the menu. The page being left is disposed unless a menu item owns it.
        /// </summary>
        public void GoBack()
        {
            var leaving = _current;
            if (_back.Count == 0) { Navigate("tables"); return; }
            Show(_back.Pop(), -1);
            if (leaving != null && !_nav.Any(n => n.Page == leaving)) leaving.Dispose();
        }

        /// <summary>
        /// Snapshots the old page into a curtain overlay, swaps pages under it with layout
        /// suspended, then snapshots the new page and plays the slide. A direction of 0, or a page
        /// without a handle, switches without animation.
        /// </summary>
        private void Show(PageBase page, int direction)
        {
            Bitmap old = direction != 0 && _current != null && _current.IsHandleCreated ? PageTransition.Snapshot(_current) : null;
            PageTransition curtain = null;
            if (old != null) { curtain = new PageTransition(old, direction); _host.Controls.Add(curtain); curtain.BringToFront(); curtain.Update(); }
            _host.SuspendLayout();
            // The old page is only removed from the host, not disposed; the callers decide
            // disposal.
            if (_current != null && _current != page) _host.Controls.Remove(_current);
            if (!_host.Controls.Contains(page)) _host.Controls.Add(page);
            curtain?.BringToFront();
            _current = page;
            // Leaving the order screen resets the customer display.
            if (!(page is OrderPage)) CustomerDisplay.Idle();
            _host.ResumeLayout(true);
            UpdateSubtitle();
            Ui.Guard(page.OnActivated);
            page.PerformLayout();
            page.Focus();
            if (curtain != null)
            {
                Bitmap next = PageTransition.Snapshot(page);
                // If the new page cannot be captured, the curtain is disposed and the page is
                // shown without the slide.
                if (next == null) { curtain.Dispose(); return; }
                curtain.Play(next, () => page.Focus());
            }
        }

        public void RefreshTitle() => UpdateSubtitle();

        /// <summary>
        /// A page without a subtitle shows the current date and time. Because the clock tick calls
        /// this method, the shown minute keeps advancing.
        /// </summary>
        private void UpdateSubtitle()
        {
            if (_current == null) return;
            _title.Text = _current.Title;
            string sub = _current.Subtitle;
            _subtitle.Text = string.IsNullOrEmpty(sub) ? DateTime.Now.ToString("dd MMMM yyyy dddd, HH:mm") : sub;
        }

        /// <summary>
        /// Settings are reloaded before the page is told, so the page sees the new values. Both
        /// steps swallow exceptions so one failure does not stop the other.
        /// </summary>
        private void OnSync(HashSet<string> topics)
        {
            if (topics.Contains("settings"))
            {
                try { AppSettings.Reload(); } catch { }
            }
            try { _current?.OnSync(topics); } catch { }
        }

        private void OnNotification(AppNotification n)
        {
            // Example: with 50 stored, a new entry makes 51 and the one now at index 50 (the
            // oldest) is dropped.
            _notifications.Insert(0, n);
            if (_notifications.Count > 50) _notifications.RemoveAt(50);
            _unread++;
            _bell.Badge = _unread.ToString();
            var kind = n.Kind == "success" ? ToastKind.Success : n.Kind == "warning" ? ToastKind.Warning : n.Kind == "online" ? ToastKind.Online : ToastKind.Info;
            // The sound is played unless NotifySound is explicitly false, so a missing setting
            // counts as on.
            if (AppConfig.Current?.NotifySound != false) { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }
            Toast.Show(n.Title, n.Message, kind, true);
        }

        private void OnConnection(bool online)
        {
            _offline.Height = online ? 0 : 40;
            if (online) Toast.Show("Sunucu bağlantısı yeniden kuruldu.", ToastKind.Success);
        }
        /// <summary>
        /// BeginInvoke moves the toast onto the UI thread. Errors raised before the window handle
        /// exists are dropped.
        /// </summary>
        private void OnIntegrationError(string msg)
        {
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() => Toast.Show("Entegrasyon hatası", msg, ToastKind.Error, false)));
        }

        /// <summary>
        /// Opening the list marks everything read and clears the badge before the dialog appears.
        /// </summary>
        private void ShowNotifications()
        {
            _unread = 0; _bell.Badge = null;
            var dlg = new DialogBase("Bildirimler", 560, 640, Icons.Bell);
            var list = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White,
                Gap = 8, Pad = new Padding(0), RowHeight = o => 76,
                EmptyText = "Bildirim yok", EmptyIcon = Icons.Bell,
                Painter = (g, r, o, st) =>
                {
                    var n = (AppNotification)o;
                    Color c = n.Kind == "success" ? Theme.Success : n.Kind == "warning" ? Theme.Warning : n.Kind == "online" ? Theme.Purple : Theme.Info;
                    Theme.FillRound(g, Theme.SurfaceAlt, r, 10);
                    Theme.FillRound(g, c, new RectangleF(r.X, r.Y, 5, r.Height), 2);
                    Theme.DrawText(g, n.Title, Theme.Semi(11), Theme.Text, new RectangleF(r.X + 18, r.Y + 10, r.Width - 110, 24), StringAlignment.Near);
                    Theme.DrawText(g, n.CreatedAt.ToString("HH:mm"), Theme.F(9), Theme.TextMuted, new RectangleF(r.Right - 90, r.Y + 10, 76, 24), StringAlignment.Far);
                    Theme.DrawText(g, n.Message, Theme.F(10), Theme.TextMuted, new RectangleF(r.X + 18, r.Y + 36, r.Width - 30, 34), StringAlignment.Near, StringAlignment.Near, wrap: true);
                }
            };
            list.SetItems(_notifications);
            dlg.Content.Controls.Add(list);
            dlg.AddButton("Kapat", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
            Dlg.Show(dlg);
        }

        /// <summary>
        /// Closes with LoggedOut set, but only if the current page allows leaving.
        /// </summary>
        private void Logout()
        {
            if (_current != null && !_current.CanLeave()) return;
            LoggedOut = true;
            Close();
        }

        /// <summary>
        /// Removes every handler and filter added in the constructor so those sources no longer
        /// reference this closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Sync.Changed -= OnSync; Sync.Notification -= OnNotification; Sync.ConnectionChanged -= OnConnection;
            TorraLia.Services.Integrations.IntegrationHub.Error -= OnIntegrationError;
            TorraLia.Services.Integrations.IntegrationHub.Stop();
            Application.RemoveMessageFilter(_idle);
            CustomerDisplay.Idle();
            Dlg.MainWindow = null;
            base.OnFormClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // F11 toggles between maximized and normal size.
            if (e.KeyCode == Keys.F11) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is owned by this form and stops ticking once disposed.
            if (disposing) _clock.Dispose();
            base.Dispose(disposing);
        }

        // Klavyeyle çalışanlar da otomatik kilit süresini sıfırlayamadan kilitlenmesin:
        // pencerede okunan her giriş olayı hareketsizlik sayacını sıfırlar.
        private sealed class IdleFilter : IMessageFilter
        {
            /// <summary>
            /// Starts at creation time, so the idle period counts from when the window opened.
            /// </summary>
            public DateTime LastInput = DateTime.Now;
            public bool PreFilterMessage(ref Message m)
            {
                // Any message whose code is in this list refreshes LastInput. Returning false lets
                // every message continue to its control unchanged.
                if (m.Msg == 0x100 || m.Msg == 0x104 || m.Msg == 0x200 || m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0x20A || m.Msg == 0x246)
                    LastInput = DateTime.Now;
                return false;
            }
        }

        /// <summary>
        /// Only registers the entry; BuildNav decides afterwards whether it reaches the menu.
        /// </summary>
        private void Add(string key, string text, char icon, Func<bool> visible, Func<PageBase> create)
        {
            _nav.Add(new NavItem { Key = key, Text = text, Icon = icon, Visible = visible, Create = create });
        }
    }
}

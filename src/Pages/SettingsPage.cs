/*
 * Builds the settings screen: a category list on the left and a host panel on the right that shows
 * one settings sheet at a time. The constructor fills _items with section-header strings and Cat
 * entries, skips categories the current session may not see, then removes any header left with no
 * entries before handing the list to _nav. Clicking a Cat, or activating the page, calls Select,
 * which disposes the old sheet and runs that Cat's Build delegate to make a new one, so a sheet
 * reads current values each time it opens. Most Build methods load values from AppSettings, Prefs
 * or AppConfig.Current into controls and write them back only when a footer button is pressed; the
 * two terminal sheets save through AppConfig, and the others save through AppSettings followed by
 * Saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    public class SettingsPage : PageBase
    {
        public override string Title => "Ayarlar";
        public override string Subtitle => "Restoran, cihaz, kullanıcı ve entegrasyon ayarları";

        /// <summary>
        /// Category list. Its items are exactly _items, and its Selected holds the Cat whose sheet
        /// is shown, which OnActivated reuses to reopen the same category.
        /// </summary>
        private readonly ItemView _nav;
        /// <summary>
        /// Content area. Select clears it before each build, so it holds at most the one sheet
        /// built for the selected Cat, or nothing if that build produced no control.
        /// </summary>
        private readonly Panel _host;

        /// <summary>
        /// One menu entry. Key is used by Select(string) and as the ItemView key, Title, Desc and
        /// Icon are drawn by PaintNav, and Build is called again on every selection rather than
        /// once.
        /// </summary>
        private class Cat
        {
            public string Key, Title, Desc;
            public char Icon;
            public Func<Control> Build;
        }

        /// <summary>
        /// Mixed list of header strings and Cat objects in display order. RowHeight, KeyOf and
        /// PaintNav tell the two apart by type, so anything else added here would be painted as a
        /// Cat and fail the cast.
        /// </summary>
        private readonly List<object> _items = new List<object>();

        public SettingsPage()
        {
            // ---------------- menü kategorileri ----------------
            void G(string header) => _items.Add(header);
            // These rights are read once, when the page is constructed, so the set of visible
            // categories is fixed for this instance; BuildSecurity and BuildAbout read rights
            // again when they build.
            bool canEdit = Session.Can("ayarlar");
            bool canUsers = Session.Can("kullanici_yonetimi");
            bool canLog = Session.Can("raporlar");

            // Headers are added unconditionally; the backward loop after the list removes headers
            // whose categories were all hidden.
            G("İŞLETME");
            AddCat("general", "İşletme Bilgileri", "Ad, iletişim, vergi bilgileri", Icons.Building, BuildGeneral, canEdit);
            AddCat("orders", "Sipariş & Satış", "Masa, ürün ekleme, stok, notlar", Icons.Cart, BuildOrders, canEdit);
            AddCat("payment", "Ödeme & Kasa", "Yöntemler, indirim, fiş", Icons.Card, BuildPayment, canEdit);
            AddCat("print", "Fiş & Yazıcılar", "Yazıcı, kağıt, fiş düzeni", Icons.Print, BuildPrint, canEdit);
            AddCat("kitchen", "Mutfak Ekranı", "Süre uyarıları, sesli bildirim", Icons.Pizza, BuildKitchen, canEdit);
            G("PERSONEL & YERLEŞİM");
            AddCat("floor", "Bölgeler & Masalar", "Salon, bahçe, masa düzeni", Icons.Grid, () => Wrap("Bölgeler & Masalar", "Bölgeleri ve masaları düzenleyin; toplu masa ekleyin", Icons.Grid, new FloorEditor()), canEdit);
            AddCat("users", "Kullanıcılar", "Personel hesapları, PIN", Icons.People, () => Wrap("Kullanıcılar", "Personel hesapları, roller ve hızlı giriş PIN'leri", Icons.People, new UsersEditor()), canUsers);
            AddCat("roles", "Roller & Yetkiler", "Garson, kasiyer, mutfak yetkileri", Icons.Key, () => Wrap("Roller & Yetkiler", "Her rolün hangi işlemleri yapabileceğini belirleyin", Icons.Key, new RolesEditor()), canUsers);
            // Security, device and about pass no flag, so they are listed for every user;
            // BuildSecurity disables its own editing controls and omits the save button without
            // the ayarlar right.
            AddCat("security", "Güvenlik", "Otomatik kilit, şifre", Icons.Lock, BuildSecurity);
            G("CİHAZ & BAĞLANTILAR");
            AddCat("device", "Bu Terminal", "Açılış, görünüm, bağlantı", Icons.Laptop, BuildDevice);
            AddCat("display", "Müşteri Ekranı", "İkinci ekran, reklamlar", Icons.Monitor, BuildCustomerDisplay, canEdit);
            AddCat("integrations", "Entegrasyonlar", "Yemeksepeti, Getir, Trendyol", Icons.Globe, () => Wrap("Entegrasyonlar", "Online sipariş platformlarının bağlantı ayarları", Icons.Globe, new IntegrationsEditor()), canEdit);
            G("SİSTEM");
            AddCat("backup", "Yedekleme", "Otomatik ve elle yedek", Icons.Archive, BuildBackup, canEdit);
            // The log is listed with either the ayarlar right or the raporlar right.
            AddCat("log", "İşlem Geçmişi", "Kim, ne zaman, ne yaptı", Icons.History, BuildLog, canEdit || canLog);
            AddCat("about", "Sistem Bilgisi", "Sürüm, veritabanı, kurulum", Icons.Info, BuildAbout);

            // Walks backwards so RemoveAt does not shift indices still to be checked. A header is
            // removed when it is the last item or is directly followed by another header. For
            // example, with canEdit false every İŞLETME entry is skipped, so that header is
            // followed straight by the next header and is removed, while PERSONEL & YERLEŞİM keeps
            // its header because security is always added.
            for (int i = _items.Count - 1; i >= 0; i--)
                if (_items[i] is string && (i == _items.Count - 1 || _items[i + 1] is string)) _items.RemoveAt(i);

            // ---------------- kategori menüsü (sol) ----------------
            var menu = new RoundPanel { Dock = DockStyle.Left, Width = 290, Padding = new Padding(8, 10, 12, 10) };
            // SelectOnClick is off, so the highlighted row changes only through Select(Cat), which
            // also rebuilds the content. Header rows are 34 pixels and Cat rows 58; a header
            // string serves as its own key, and a Cat uses its Key.
            _nav = new ItemView
            {
                Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White,
                Gap = 2, Pad = new Padding(2, 2, 4, 2), SelectOnClick = false,
                RowHeight = o => o is string ? 34 : 58,
                KeyOf = o => o is Cat c ? c.Key : o
            };
            _nav.Painter = PaintNav;
            // Only Cat items react to a click; clicks on header rows are ignored.
            _nav.ItemClick += o =>
            {
                if (o is Cat c) Select(c);
            };
            menu.Controls.Add(_nav);
            // The list is handed over only after the header trim, so empty section headers never
            // reach the view.
            _nav.SetItems(_items);

            _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(20, 0, 0, 0) };
            // The Fill-docked host is added before the Left-docked menu, following the usual
            // WinForms rule that a Fill control goes in first so the edge-docked control takes its
            // strip and the host fills the rest.
            Controls.Add(_host);
            Controls.Add(menu);
        }

        /// <summary>
        /// A category whose visible flag is false never enters _items, so neither the menu nor
        /// Select(string) can reach it.
        /// </summary>
        private void AddCat(string key, string title, string desc, char icon, Func<Control> build, bool visible = true)
        {
            if (visible) _items.Add(new Cat { Key = key, Title = title, Desc = desc, Icon = icon, Build = build });
        }

        /// <summary>
        /// Each activation rebuilds the current sheet, or the first Cat in _items on the first
        /// visit, so values changed elsewhere are re-read; edits left unsaved on the previous sheet
        /// are discarded.
        /// </summary>
        public override void OnActivated()
        {
            var first = _nav.Selected as Cat ?? _items.OfType<Cat>().FirstOrDefault();
            if (first != null) Select(first);
        }

        /// <summary>
        /// Looks up a category by Key for buttons inside sheets; an unknown or hidden key does
        /// nothing. Calling it with the key of the sheet already shown rebuilds that sheet, which
        /// the backup and update buttons use to show new status after an action.
        /// </summary>
        private void Select(string key)
        {
            var c = _items.OfType<Cat>().FirstOrDefault(x => x.Key == key);
            if (c != null) Select(c);
        }

        /// <summary>
        /// Switches the shown sheet: marks the Cat as selected, repaints the list so the highlight
        /// moves, disposes and removes the old content, then builds and docks the new one.
        /// </summary>
        private void Select(Cat c)
        {
            _nav.Selected = c;
            _nav.Invalidate();
            // Old controls are disposed and not only detached by Clear, so handlers attached to
            // Disposed, such as the one that disposes BuildLog's timer, run when the user switches
            // category.
            foreach (Control ct in _host.Controls) ct.Dispose();
            _host.Controls.Clear();
            Control content = null;
            // The build runs through Ui.Guard. If content is still null afterwards, the method
            // returns with the host empty, since the old sheet has already been removed.
            Ui.Guard(() => content = c.Build());
            if (content == null) return;
            content.Dock = DockStyle.Fill;
            _host.Controls.Add(content);
        }

        /// <summary>
        /// Painter for _nav. A header is drawn as small caption text. A Cat is drawn as a rounded
        /// card with a 38-pixel icon tile centred vertically, its title on the upper line and its
        /// description below; with a 58-pixel row the tile starts at r.Y + (58 − 38) / 2 = r.Y +
        /// 10.
        /// </summary>
        private void PaintNav(Graphics g, Rectangle r, object o, ItemState st)
        {
            if (o is string header)
            {
                Theme.DrawText(g, header, Theme.Semi(8.5f), Theme.TextLight, new RectangleF(r.X + 12, r.Y + 8, r.Width - 16, r.Height - 8), StringAlignment.Near, StringAlignment.Center, true);
                return;
            }
            // Anything that is not a string is treated as a Cat, which holds because _items
            // contains only these two types.
            var c = (Cat)o;
            bool sel = st.Selected;
            // Card fill: the soft primary colour when selected, otherwise the alternate surface
            // colour on hover, otherwise white; the icon tile and title switch to the primary
            // palette only when selected.
            Theme.FillRound(g, sel ? Theme.PrimarySoft : st.Hover ? Theme.SurfaceAlt : Color.White, r, 12);
            var ic = new RectangleF(r.X + 10, r.Y + (r.Height - 38) / 2f, 38, 38);
            Theme.FillRound(g, sel ? Theme.Primary : Theme.Bg, ic, 11);
            Icons.Draw(g, c.Icon, ic, sel ? Color.White : Theme.TextMuted, 16);
            Theme.DrawText(g, c.Title, Theme.Semi(10.5f), sel ? Theme.PrimaryDark : Theme.Text, new RectangleF(r.X + 58, r.Y + 9, r.Width - 64, 22), StringAlignment.Near, StringAlignment.Center, true);
            Theme.DrawText(g, c.Desc, Theme.F(8.5f), Theme.TextMuted, new RectangleF(r.X + 58, r.Y + 30, r.Width - 64, 18), StringAlignment.Near, StringAlignment.Center, true);
        }

        // ============================================================
        //  Küçük yardımcılar
        // ============================================================

        private static InputBox Txt(string v, int w = 420, string hint = null) => Ui.Input(v ?? "", false, w, hint);
        /// <summary>
        /// Formats with tr-TR and at most two decimals, so 12.5 is shown as "12,5" and 10.00 as
        /// "10".
        /// </summary>
        private static InputBox Num(decimal v, int w = 140) => Ui.Input(v.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR")), false, w);
        /// <summary>
        /// Parses the box, clamps to min..max, then truncates toward zero. With 1..5, an entry of 7
        /// gives 5, 0.5 is raised to 1 by the clamp, and 2.9 becomes 2.
        /// </summary>
        private static int Int(InputBox b, int min, int max) => (int)Math.Max(min, Math.Min(max, Ui.ParseDecimal(b.Text)));

        /// <summary>
        /// Builds a drop-down and clamps the starting index into range, so a stored value missing
        /// from a key array (IndexOf gives −1) selects the first label. labels must hold at least
        /// one entry, because index 0 is read even when the list is empty.
        /// </summary>
        private static SelectBox Sel(IList<string> labels, int index, int w = 280)
        {
            var s = new SelectBox { Width = w };
            s.SetItems(labels);
            s.SelectedItem = labels[Math.Max(0, Math.Min(labels.Count - 1, index))];
            return s;
        }

        /// <summary>
        /// Returns the position of the selected item in the box's list, or −1 if nothing is
        /// selected; callers clamp −1 to 0 with Math.Max and so fall back to the first key.
        /// </summary>
        private static int Idx(SelectBox s) => s.Items.Cast<object>().ToList().IndexOf(s.SelectedItem);

        /// <summary>
        /// Shows a list with one entry per line; the save handlers turn the text back into a stored
        /// list with Prefs.Join.
        /// </summary>
        private static TextArea Area(IEnumerable<string> lines, int h = 120) =>
            new TextArea { Height = h, Text = string.Join(Environment.NewLine, lines) };

        /// <summary>
        /// Turns free text into a stored list. It splits on space, semicolon, pipe or tab, parses
        /// each piece, drops values that are zero or negative, keeps the first max, and joins them
        /// with "|" through Prefs.Inv. For example, "50 0 100;200 500" with max 3 stores 50, 100
        /// and 200 in that order; duplicates are kept.
        /// </summary>
        private static string Amounts(string s, int max) =>
            string.Join("|", (s ?? "").Split(new[] { ' ', ';', '|', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Ui.ParseDecimal).Where(d => d > 0).Take(max).Select(Prefs.Inv));

        /// <summary>
        /// Display form of a stored list: values separated by spaces in tr-TR format with at most
        /// two decimals, ready to be edited and passed back to the other overload.
        /// </summary>
        private static string Amounts(IEnumerable<decimal> list) => string.Join(" ", list.Select(x => x.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"))));

        /// <summary>
        /// Primary footer button with the fixed caption and size used by every sheet; the action is
        /// the sheet's own save handler.
        /// </summary>
        private static PosButton SaveBtn(Action a) => Ui.Button("Kaydet", Icons.Check, BtnStyle.Primary, 180, 52, a);

        /// <summary>
        /// Common tail of the AppSettings-based save handlers: marks settings as touched through
        /// Db.Touch, writes an audit entry naming the section, and shows a success toast. The
        /// terminal and customer-display sheets do not call it.
        /// </summary>
        private static void Saved(string what)
        {
            Db.Touch("settings");
            Audit.Log("Ayarlar", what + " güncellendi");
            Toast.Show("Ayarlar kaydedildi", what, ToastKind.Success);
        }

        /// <summary>
        /// Read-only value label for information rows. Null or empty text shows a dash, and a
        /// MaximumSize of 520 with height 0 lets AutoSize wrap long text onto more lines instead of
        /// growing wider.
        /// </summary>
        private static Label Value(string text, Color? color = null)
        {
            var l = Ui.Label(string.IsNullOrEmpty(text) ? "—" : text, 10.5f, true, color);
            l.AutoSize = true;
            l.MaximumSize = new Size(520, 0);
            l.TextAlign = ContentAlignment.MiddleRight;
            return l;
        }

        /// <summary>
        /// Places a standalone editor control in a SettingsSheet so that floor, users, roles and
        /// integrations get the same header style as the sheets built here.
        /// </summary>
        private static Control Wrap(string title, string desc, char icon, Control editor)
        {
            var sheet = new SettingsSheet(title, desc, icon);
            sheet.FillWith(editor);
            return sheet;
        }

        // ============================================================
        //  İşletme
        // ============================================================

        private Control BuildGeneral()
        {
            // Each box starts from its AppSettings key with an empty default; the save handler
            // writes all seven keys back trimmed.
            var page = new SettingsSheet("İşletme Bilgileri", "Fişlerde, giriş ekranında ve müşteri ekranında görünen restoran bilgileri", Icons.Building);

            var s = page.Section("Restoran", "Tüm terminallerde ortak kullanılır", Icons.Building);
            var name = s.Add("Restoran adı", "Fiş başlığı, giriş ekranı ve müşteri ekranında görünür", Txt(AppSettings.Get("RestaurantName", "")));
            var phone = s.Add("Telefon", "Fişte ve müşteri ekranının alt bandında gösterilir", Txt(AppSettings.Get("RestaurantPhone", ""), 300));
            var web = s.Add("Web sitesi / sosyal medya", "Doluysa fiş başlığında yazdırılır (ör. instagram.com/restoran)", Txt(AppSettings.Get("RestaurantWeb", "")));
            var mail = s.Add("E-posta", "İletişim ve raporlar için", Txt(AppSettings.Get("RestaurantEmail", "")));
            var addr = s.Block("Adres", "Fişin üst kısmında yazdırılır", Txt(AppSettings.Get("RestaurantAddress", ""), 420), true);

            var f = page.Section("Resmi bilgiler", "Doluysa fiş başlığında yazdırılır", Icons.Bank, Theme.Info);
            var title = f.Add("Ticari unvan", "Restoran adından farklıysa (ör. ABC Gıda Ltd. Şti.)", Txt(AppSettings.Get("CompanyTitle", "")));
            var tax = f.Add("Vergi dairesi / numarası", "Ör. Kadıköy VD / 1234567890", Txt(AppSettings.Get("TaxInfo", "")));

            page.Footer(SaveBtn(() =>
            {
                // Only the restaurant name is required, and whitespace counts as empty. The check
                // runs before any Set call, so a failed save writes none of the fields.
                if (string.IsNullOrWhiteSpace(name.Text)) { Dlg.Warn("Restoran adı boş olamaz."); return; }
                AppSettings.Set("RestaurantName", name.Text.Trim());
                AppSettings.Set("RestaurantPhone", phone.Text.Trim());
                AppSettings.Set("RestaurantWeb", web.Text.Trim());
                AppSettings.Set("RestaurantEmail", mail.Text.Trim());
                AppSettings.Set("RestaurantAddress", addr.Text.Trim());
                AppSettings.Set("CompanyTitle", title.Text.Trim());
                AppSettings.Set("TaxInfo", tax.Text.Trim());
                Saved("İşletme bilgileri");
            }));
            return page;
        }

        private Control BuildOrders()
        {
            // Toggles and numbers start from Prefs properties, and the handler writes to
            // AppSettings keys with the same names, converting toggle states with Prefs.Bool and
            // decimals with Prefs.Inv.
            var page = new SettingsSheet("Sipariş & Satış", "Masa servisi, ürün ekleme, stok kontrolü ve paket servis kuralları", Icons.Cart);

            var a = page.Section("Masa servisi", null, Icons.Grid);
            var guests = a.Add<Toggle>("Masa açılırken kişi sayısı sorulsun", "Kapalıyken kişi sayısı sipariş ekranındaki kişi düğmesinden girilebilir", Ui.Switch(Prefs.AskGuestCount));
            var back = a.Add<Toggle>("Gönder'e basınca masalar ekranına dönülsün", "Kapalıyken sipariş ekranında kalınır; garson ürün eklemeye devam edebilir", Ui.Switch(Prefs.ReturnAfterSend));
            var longMin = a.Add("Uzun süredir açık masa uyarısı (dakika)", "Bu süreyi aşan masaların süresi kırmızı gösterilir. 0 = kapalı", Num(Prefs.TableLongMinutes));

            var b = page.Section("Ürün ekleme & stok", null, Icons.Box, Theme.Teal);
            var merge = b.Add<Toggle>("Aynı ürün tekrar eklenince miktar artırılsın", "Kapalıyken her dokunuş ayrı satır olarak eklenir (ayrı not yazmak için kullanışlı)", Ui.Switch(Prefs.MergeSameItems));
            // stockKeys and the labels given to Sel are parallel arrays: the label at index i
            // stands for stockKeys[i], so both must change together. A stored StockMode missing
            // from the array selects the first label, "warn".
            var stockKeys = new[] { "warn", "block", "off" };
            var stock = b.Add("Stok yetersizken", "Stok takibi açık ürünler için geçerlidir",
                Sel(new[] { "Uyar, onaylanırsa ekle", "Satışı engelle", "Kontrol etme" }, Array.IndexOf(stockKeys, Prefs.StockMode)));

            var c = page.Section("Paket servis", null, Icons.Car, Theme.Info);
            var fee = c.Add("Varsayılan teslimat ücreti (₺)", "Yeni paket siparişlere otomatik eklenir", Num(Prefs.DeliveryFee));
            var min = c.Add("Minimum paket sipariş tutarı (₺)", "Altındaki paket siparişlerde uyarı verilir. 0 = kapalı", Num(Prefs.MinDeliveryOrder));

            var d = page.Section("Listeler", "Her satıra bir değer yazın", Icons.List, Theme.Purple);
            var notes = d.Block("Hızlı ürün notları", "Ürüne not eklerken tek dokunuşla seçilebilen öneriler", Area(Prefs.NoteSuggestions, 140), true);
            var reasons = d.Block("İptal nedenleri", "İçinde 'Zayi' veya 'Fire' geçen nedenlerde ürün stoğa geri dönmez", Area(AppSettings.CancelReasons, 120), true);

            page.Footer(SaveBtn(() =>
            {
                // At least one cancel reason is required; the note list and every other field may
                // be left empty.
                if (string.IsNullOrWhiteSpace(reasons.Text)) { Dlg.Warn("En az bir iptal nedeni girin."); return; }
                AppSettings.Set("AskGuestCount", Prefs.Bool(guests.Value));
                AppSettings.Set("ReturnAfterSend", Prefs.Bool(back.Value));
                // Clamped to 0–1440 minutes; 0 stays 0, which the hint treats as off, and anything
                // beyond a day becomes 1440.
                AppSettings.Set("TableLongMinutes", Int(longMin, 0, 1440).ToString());
                AppSettings.Set("MergeSameItems", Prefs.Bool(merge.Value));
                // If nothing is selected, Idx gives −1, which the clamp turns into index 0, so
                // "warn" is stored.
                AppSettings.Set("StockMode", stockKeys[Math.Max(0, Idx(stock))]);
                // Negative fees and minimums are stored as 0; Prefs.Inv formats the decimal for
                // storage.
                AppSettings.Set("DeliveryFee", Prefs.Inv(Math.Max(0, Ui.ParseDecimal(fee.Text))));
                AppSettings.Set("MinDeliveryOrder", Prefs.Inv(Math.Max(0, Ui.ParseDecimal(min.Text))));
                AppSettings.Set("NoteSuggestions", Prefs.Join(notes.Text));
                AppSettings.Set("CancelReasons", Prefs.Join(reasons.Text));
                Saved("Sipariş ve satış ayarları");
            }));
            return page;
        }

        private Control BuildPayment()
        {
            // Methods, quick amounts, receipt mode and discount limits are all written in one
            // handler, so a single click stores the whole sheet.
            var page = new SettingsSheet("Ödeme & Kasa", "Ödeme yöntemleri, hızlı tutarlar, indirim sınırları ve fiş yazdırma", Icons.Card);

            var a = page.Section("Ödeme yöntemleri", "Kapatılan yöntemler ödeme ekranında pasif görünür", Icons.Money, Theme.Success);
            // The cash toggle is shown always on and disabled. It is not kept in a variable or
            // read on save, so there is no stored key for cash.
            a.Add<Toggle>("Nakit", "Her zaman açıktır; fazla girilen tutar para üstü olarak hesaplanır", Ui.Switch(true)).Enabled = false;
            var card = a.Add<Toggle>("Kredi kartı", null, Ui.Switch(Prefs.PayCard));
            var meal = a.Add<Toggle>("Yemek kartı", "Aşağıdaki listeden kart türü seçilir", Ui.Switch(Prefs.PayMealCard));
            var other = a.Add<Toggle>("Diğer ödemeler", "Havale, cari hesap gibi ödemeler", Ui.Switch(Prefs.PayOther));
            var mealList = a.Block("Yemek kartı türleri", "Her satıra bir kart (tek kart yazılırsa seçim sorulmaz)", Area(Prefs.MealCards, 120), true);
            var otherList = a.Block("Diğer ödeme türleri", "Her satıra bir tür", Area(Prefs.OtherPayments, 100), true);

            var b = page.Section("Ödeme ekranı", null, Icons.Calculator, Theme.Info);
            // The box shows the stored amounts space-separated; on save Amounts(quick.Text, 3)
            // keeps at most the first three positive values.
            var quick = b.Add("Hızlı tutar düğmeleri", "Girilen tutara eklenir; en fazla 3 tutar, boşlukla ayırın (ör. 50 100 200)", Txt(Amounts(Prefs.QuickAmounts), 240));
            // modeKeys runs parallel to the receipt labels below: index 0 is none, 1 is ask, 2 is
            // auto.
            var modeKeys = new[] { "none", "ask", "auto" };
            var mode = b.Add("Hesap kapanınca satış fişi", "Otomatikte fiş yazıcısına gönderilir",
                Sel(new[] { "Yazdırma", "Her seferinde sor", "Otomatik yazdır" }, Array.IndexOf(modeKeys, Prefs.ReceiptMode)));

            var c = page.Section("İndirim", "İndirim yetkisi Roller & Yetkiler bölümünden verilir", Icons.Percent, Theme.Danger);
            var presets = c.Add("Hazır indirim oranları (%)", "İndirim menüsünde düğme olarak görünür; en fazla 6 oran", Txt(Amounts(Prefs.DiscountPresets), 240));
            var max = c.Add("En yüksek indirim oranı (%)", "Bu oranın üzerinde indirim yapılamaz. 0 = sınırsız", Num(Prefs.MaxDiscountPercent));

            page.Footer(SaveBtn(() =>
            {
                // The maximum discount is clamped to 0–100 before it is stored, so 150 becomes 100
                // and −5 becomes 0.
                decimal m = Math.Max(0, Math.Min(100, Ui.ParseDecimal(max.Text)));
                AppSettings.Set("PayCard", Prefs.Bool(card.Value));
                AppSettings.Set("PayMealCard", Prefs.Bool(meal.Value));
                AppSettings.Set("PayOther", Prefs.Bool(other.Value));
                AppSettings.Set("MealCards", Prefs.Join(mealList.Text));
                AppSettings.Set("OtherPayments", Prefs.Join(otherList.Text));
                AppSettings.Set("QuickAmounts", Amounts(quick.Text, 3));
                AppSettings.Set("ReceiptMode", modeKeys[Math.Max(0, Idx(mode))]);
                // AutoPrintReceipt is stored next to ReceiptMode and is true only for index 2,
                // "auto". With no selection Idx is −1, ReceiptMode falls back to "none", and
                // AutoPrintReceipt is false, so the two keys agree.
                AppSettings.Set("AutoPrintReceipt", Prefs.Bool(Idx(mode) == 2));
                // At most the first six positive rates are kept.
                AppSettings.Set("DiscountPresets", Amounts(presets.Text, 6));
                AppSettings.Set("MaxDiscountPercent", Prefs.Inv(m));
                Saved("Ödeme ayarları");
            }));
            return page;
        }

        private Control BuildPrint()
        {
            // Index 0 is a sentinel meaning no printer and preview instead. PrinterName maps it
            // back to an empty string, and PrinterBox selects it when the stored name is empty or
            // not in the current list.
            var printers = new List<string> { "(Önizleme göster)" };
            printers.AddRange(PrintService.Printers());

            var page = new SettingsSheet("Fiş & Yazıcılar", "Yazıcı seçimi, kağıt boyutu ve fişte görünecek bilgiler (tüm restorana uygulanır)", Icons.Print);
            var a = page.Section("Yazıcılar", "Yazıcı seçilmezse fiş ekranda önizleme olarak açılır", Icons.Print);
            // PrinterBox and PrinterName are local functions declared further down; C# allows
            // calling them earlier in the method, and both use the printers list built above.
            var receipt = a.Add("Adisyon / satış fişi yazıcısı", "Kasadaki termal yazıcı", PrinterBox("ReceiptPrinter"));
            var kitchen = a.Add("Mutfak yazıcısı", "Mutfak fişleri bu yazıcıdan çıkar", PrinterBox("KitchenPrinter"));
            var autoK = a.Add<Toggle>("Mutfağa gönderilen siparişler otomatik yazdırılsın", "Mutfak ekranı kullanılmıyorsa açık tutun", Ui.Switch(AppSettings.GetBool("AutoPrintKitchen")));

            var b = page.Section("Fiş düzeni", null, Icons.Page, Theme.Info);
            // Only two widths are offered: index 1 means 58 mm and anything else 80 mm, so a
            // stored width other than 58 is shown as 80 mm and saved as 80.
            var paper = b.Add("Kağıt genişliği", null, Sel(new[] { "80 mm (standart)", "58 mm (dar)" }, Prefs.PaperWidth == 58 ? 1 : 0, 220));
            // Copies are clamped to 1–5 on save, so 0 becomes 1 and 9 becomes 5.
            var copies = b.Add("Adisyon kopya sayısı", "1–5", Num(Prefs.ReceiptCopies, 100));
            var header = b.Add("Fiş üst notu", "Restoran bilgilerinin altına yazdırılır (ör. Wi-Fi şifresi)", Txt(Prefs.ReceiptHeaderNote));
            var footer = b.Add("Fiş alt yazısı", "Fişin en altında yazdırılır", Txt(AppSettings.Get("ReceiptFooter", "")));
            var waiter = b.Add<Toggle>("Garson adı yazdırılsın", null, Ui.Switch(Prefs.ReceiptShowWaiter));
            var vat = b.Add<Toggle>("KDV dökümü yazdırılsın", "Toplamın üzerinde oranlara göre KDV tutarları", Ui.Switch(Prefs.ReceiptShowVat));
            var legal = b.Add<Toggle>("\"Mali değeri yoktur\" ibaresi", "Adisyon yazıcısı yazar kasa değilse açık tutulması önerilir", Ui.Switch(Prefs.ReceiptLegalNote));

            var k = page.Section("Mutfak fişi", null, Icons.Pizza, Theme.Primary);
            var kCopies = k.Add("Mutfak fişi kopya sayısı", "1–5", Num(Prefs.KitchenCopies, 100));
            var big = k.Add<Toggle>("Büyük yazı", "Ürün adları uzaktan okunacak büyüklükte yazdırılır", Ui.Switch(Prefs.KitchenBigFont));

            // Writes every print key. With test true the Saved tail of audit entry and toast is
            // skipped, and the test button marks settings as touched itself before printing.
            void Save(bool test)
            {
                AppSettings.Set("ReceiptPrinter", PrinterName(receipt));
                AppSettings.Set("KitchenPrinter", PrinterName(kitchen));
                AppSettings.Set("AutoPrintKitchen", Prefs.Bool(autoK.Value));
                AppSettings.Set("PaperWidth", Idx(paper) == 1 ? "58" : "80");
                AppSettings.Set("ReceiptCopies", Int(copies, 1, 5).ToString());
                AppSettings.Set("ReceiptHeaderNote", header.Text.Trim());
                AppSettings.Set("ReceiptFooter", footer.Text.Trim());
                AppSettings.Set("ReceiptShowWaiter", Prefs.Bool(waiter.Value));
                AppSettings.Set("ReceiptShowVat", Prefs.Bool(vat.Value));
                AppSettings.Set("ReceiptLegalNote", Prefs.Bool(legal.Value));
                AppSettings.Set("KitchenCopies", Int(kCopies, 1, 5).ToString());
                AppSettings.Set("KitchenBigFont", Prefs.Bool(big.Value));
                if (!test) Saved("Fiş ve yazıcı ayarları");
            }

            // Starts the box on the sentinel, then looks for an exact match of the stored name; a
            // name not among the listed printers falls back to the sentinel, so saving the sheet
            // then stores an empty printer name.
            SelectBox PrinterBox(string key)
            {
                var cur = AppSettings.Get(key, "");
                var box = Sel(printers, 0, 360);
                box.SelectedItem = !string.IsNullOrEmpty(cur) ? printers.FirstOrDefault(p => p == cur) ?? printers[0] : printers[0];
                return box;
            }

            // Gives "" for the sentinel and for a null selection, and the printer name otherwise.
            string PrinterName(SelectBox s) => s.SelectedItem as string == printers[0] ? "" : (s.SelectedItem as string ?? "");

            page.Footer(
                SaveBtn(() => Save(false)),
                Ui.Button("Kaydet ve Deneme Fişi", Icons.Print, BtnStyle.Outline, 240, 52, () =>
                {
                    // Saves first, without an audit entry, and then prints a test receipt on the
                    // selected receipt printer; with the sentinel selected PrintTest receives an
                    // empty name.
                    Save(true);
                    Db.Touch("settings");
                    PrintService.PrintTest(PrinterName(receipt));
                }));
            return page;
        }

        private Control BuildKitchen()
        {
            var page = new SettingsSheet("Mutfak Ekranı", "Sipariş fişlerinin renk uyarıları ve bildirimler", Icons.Pizza);

            var s = page.Section("Süre uyarıları", "Fiş başlığının rengi siparişin mutfakta bekleme süresine göre değişir", Icons.Clock, Theme.Warning);
            var warn = s.Add("Turuncu uyarı (dakika)", "Bu süreden sonra fiş turuncu olur", Num(Prefs.KdsWarnMinutes, 120));
            var late = s.Add("Kırmızı / gecikmiş (dakika)", "Bu süreden sonra fiş kırmızı olur ve 'Geciken' sayısına eklenir", Num(Prefs.KdsLateMinutes, 120));
            s.Note("Yeşil: yeni sipariş  •  Turuncu: hazırlanma süresi uzuyor  •  Kırmızı: gecikmiş sipariş");

            var b = page.Section("Bildirim", null, Icons.Bell, Theme.Info);
            var sound = b.Add<Toggle>("Yeni siparişte sesli uyarı", "Mutfak ekranı açıkken yeni fiş geldiğinde Windows uyarı sesi çalınır", Ui.Switch(Prefs.KdsSound));

            page.Footer(SaveBtn(() =>
            {
                // Warning time is clamped to 1–240 and late time to 2–480, and late must then be
                // strictly greater. Warn 15 with late 10 is rejected and warn 15 with late 20 is
                // saved; warn 300 with late 250 becomes 240 and 250 and passes, because clamping
                // happens before the comparison.
                int w = Int(warn, 1, 240), l = Int(late, 2, 480);
                if (l <= w) { Dlg.Warn("Kırmızı uyarı süresi turuncu uyarı süresinden büyük olmalıdır."); return; }
                AppSettings.Set("KdsWarnMinutes", w.ToString());
                AppSettings.Set("KdsLateMinutes", l.ToString());
                AppSettings.Set("KdsSound", Prefs.Bool(sound.Value));
                Saved("Mutfak ekranı ayarları");
            }));
            return page;
        }

        private Control BuildSecurity()
        {
            // The menu shows this sheet to every user, so it checks the right itself: without
            // ayarlar the lock and exit controls are disabled and no footer is added, leaving the
            // sheet read-only except for the password button.
            bool canEdit = Session.Can("ayarlar");
            var page = new SettingsSheet("Güvenlik", "Oturum güvenliği, şifre ve yetkili onayı", Icons.Lock);

            var a = page.Section("Oturum", canEdit ? "Tüm terminallere uygulanır" : "Bu ayarları yalnızca yetkili kullanıcılar değiştirebilir", Icons.Lock, Theme.Danger);
            // Preset lock times in minutes, with 0 meaning off; the labels list is built from this
            // array and kept parallel to it.
            var mins = new[] { 0, 1, 2, 5, 10, 15, 30, 60 };
            int mi = Array.IndexOf(mins, Prefs.AutoLockMinutes);
            var labels = mins.Select(x => x == 0 ? "Kapalı" : x + " dakika").ToList();
            // If the stored lock time is not a preset, it is appended to both labels and mins and
            // preselected, so saving without touching the box keeps it. A stored 45 adds "45
            // dakika" at index 8, after the eight presets.
            if (mi < 0) { labels.Add(Prefs.AutoLockMinutes + " dakika"); mins = mins.Concat(new[] { Prefs.AutoLockMinutes }).ToArray(); mi = mins.Length - 1; }
            var lockSel = a.Add("Boşta kalınca otomatik kilitle", "Belirtilen süre ekrana dokunulmazsa giriş ekranına dönülür (gönderilmemiş sipariş varken kilitlenmez)", Sel(labels, mi, 200));
            var exit = a.Add<Toggle>("Programdan çıkarken onay iste", null, Ui.Switch(Prefs.ConfirmExit));
            // Both controls are enabled or disabled by the same right through a chained
            // assignment.
            lockSel.Enabled = exit.Enabled = canEdit;

            // User may be null; the null-conditional accesses then give empty text, and the
            // subtitle ends in " ()".
            var b = page.Section("Şifre & PIN", "Oturum açan kullanıcı: " + Session.User?.FullName + " (" + Session.User?.RoleName + ")", Icons.Key, Theme.Purple);
            // The change button is available to every signed-in user, regardless of the ayarlar
            // right.
            b.Add("Kendi şifremi / PIN'imi değiştir", "Hızlı giriş için 4 haneli PIN, kullanıcı adıyla giriş için şifre",
                Ui.Button("Değiştir", Icons.Key, BtnStyle.Outline, 160, 46, ChangeOwnCredentials));

            var ap = page.Section("Yetkili onayı", null, Icons.People, Theme.Info);
            ap.Note("Yetkisi olmayan bir kullanıcı ürün iptali, ikram, indirim veya ödeme silme gibi bir işlem yapmak istediğinde, yetkili bir kullanıcının PIN kodu istenir. Onaylar İşlem Geçmişi'ne kaydedilir.");
            // The roles button appears only with kullanici_yonetimi, the same condition that adds
            // the roles category, so Select("roles") finds its target whenever the button exists.
            if (Session.Can("kullanici_yonetimi"))
                ap.Add("Rollerin yetkilerini düzenle", null, Ui.Button("Roller & Yetkiler", Icons.ChevronRight, BtnStyle.Soft, 200, 46, () => Select("roles")));

            if (canEdit)
                page.Footer(SaveBtn(() =>
                {
                    // mins and the labels stay parallel even when an extra value was appended, so
                    // the selected index maps straight to minutes; no selection stores mins[0], 0.
                    AppSettings.Set("AutoLockMinutes", mins[Math.Max(0, Idx(lockSel))].ToString());
                    AppSettings.Set("ConfirmExit", Prefs.Bool(exit.Value));
                    Saved("Güvenlik ayarları");
                }));
            return page;
        }

        /// <summary>
        /// Lets the signed-in user change their own password, their PIN, or both, in an EditDialog.
        /// The OnSave callback returns false on every validation or save failure and true after
        /// saving and auditing; the toast appears only when the dialog ends with OK.
        /// </summary>
        private static void ChangeOwnCredentials()
        {
            var u = Session.User;
            // Without a signed-in user the method returns without opening the dialog.
            if (u == null) return;
            var d = new EditDialog("Şifre / PIN Değiştir", 640, 380, Icons.Key);
            var pw = d.TextField("Yeni şifre (değişmeyecekse boş)", "", 280, true);
            var pw2 = d.TextField("Yeni şifre (tekrar)", "", 280, true);
            var pin = d.TextField("Yeni PIN (4 hane, değişmeyecekse boş)", "", 280, true);
            d.OnSave(() =>
            {
                string p = pin.Text.Trim();
                // At least one of password or PIN is required. The password is compared with its
                // repeat untrimmed and must be at least 4 characters when given; the PIN is
                // trimmed and must be exactly 4 digits. An empty password with PIN " 1234 " passes
                // as "1234", while "12a4" or "123" is rejected.
                if (pw.Text.Length == 0 && p.Length == 0) { Dlg.Warn("Yeni şifre veya PIN girin."); return false; }
                if (pw.Text != pw2.Text) { Dlg.Warn("Şifreler eşleşmiyor."); return false; }
                if (pw.Text.Length > 0 && pw.Text.Length < 4) { Dlg.Warn("Şifre en az 4 karakter olmalıdır."); return false; }
                if (p.Length > 0 && (p.Length != 4 || !p.All(char.IsDigit))) { Dlg.Warn("PIN 4 haneli rakamlardan oluşmalıdır."); return false; }
                // The password and trimmed PIN are passed as entered, including an empty string
                // for the field left blank; a non-null result is shown as the warning text and the
                // save is refused.
                string err = UserService.SaveUser(u, pw.Text, p);
                if (err != null) { Dlg.Warn(err); return false; }
                // The audit text names only what changed, joining the two parts with " ve " when
                // both were given, so changing only the PIN logs "kendi PIN'ini değiştirdi".
                Audit.Log("Şifre Değişikliği", u.FullName + " kendi " + (pw.Text.Length > 0 ? "şifresini" : "") + (pw.Text.Length > 0 && p.Length > 0 ? " ve " : "") + (p.Length > 0 ? "PIN'ini" : "") + " değiştirdi");
                return true;
            });
            if (Dlg.Show(d) == DialogResult.OK) Toast.Show("Bilgileriniz güncellendi", ToastKind.Success);
        }

        private Control BuildDevice()
        {
            // Edits AppConfig.Current directly and persists with cfg.Save, not AppSettings; Saved
            // is not called, so this sheet writes no audit entry and does not touch the settings
            // table.
            var cfg = AppConfig.Current;
            var page = new SettingsSheet("Bu Terminal", "Yalnızca bu bilgisayara (" + cfg.TerminalName + ") uygulanan ayarlar", Icons.Laptop);

            // Key and label pairs for the start page; the empty key is the automatic choice. A
            // null StartPage is compared as "" and so selects index 0, and an unknown key gives
            // FindIndex −1, which the clamp also turns into 0.
            var pages = new (string Key, string Label)[]
            {
                ("", "Otomatik (yetkiye göre)"), ("dashboard", "Ana Sayfa"), ("tables", "Masalar"),
                ("delivery", "Paket Servis"), ("online", "Online Siparişler"), ("kitchen", "Mutfak Ekranı"),
                ("courier", "Teslimatlarım"), ("cash", "Kasa")
            };
            var v = page.Section("Açılış & görünüm", null, Icons.Monitor);
            var start = v.Add("Girişten sonra açılacak ekran", "Ör. mutfak bilgisayarında Mutfak Ekranı, garson tabletinde Masalar",
                Sel(pages.Select(x => x.Label).ToList(), Math.Max(0, Array.FindIndex(pages, x => x.Key == (cfg.StartPage ?? "")))));
            var collapsed = v.Add<Toggle>("Sol menü daraltılmış başlasın", "Küçük ekranlarda içerik için daha fazla yer kalır", Ui.Switch(cfg.SidebarCollapsed));
            // TileSize is used directly as the label index, and Sel clamps an out-of-range value
            // into 0–2.
            var tile = v.Add("Ürün kartı boyutu", "Sipariş ekranındaki ürün düğmeleri; büyük boyut dokunmatik ekranlar için uygundur",
                Sel(new[] { "Küçük", "Orta", "Büyük" }, cfg.TileSize, 200));
            var sound = v.Add<Toggle>("Bildirim sesi", "Online sipariş ve bildirim geldiğinde ses çalınır", Ui.Switch(cfg.NotifySound));

            var t = page.Section("Veritabanı bağlantısı", "Tüm terminaller aynı SQL Server veritabanına bağlanarak verileri anlık paylaşır", Icons.Globe, Theme.Info);
            t.Add("Terminal adı", null, Value(cfg.TerminalName));
            t.Add("Bilgisayar", null, Value(Environment.MachineName));
            t.Add("SQL Server", null, Value(cfg.Server));
            t.Add("Veritabanı", null, Value(cfg.Database));
            t.Add("Kimlik doğrulama", null, Value(cfg.WindowsAuth ? "Windows" : "SQL (" + cfg.UserId + ")"));
            t.Add("Ayar dosyası", null, Value(AppConfig.FilePath, Theme.TextMuted));
            t.Add("Bağlantı ayarlarını değiştir", "Değişiklikten sonra program yeniden başlatılır",
                Ui.Button("Değiştir", Icons.Globe, BtnStyle.Outline, 160, 46, () =>
                {
                    // ConnectionForm receives the same cfg object. The app restarts only when the
                    // form returns OK and the user confirms; otherwise the current session keeps
                    // its connection.
                    using (var f = new ConnectionForm(cfg))
                        if (f.ShowDialog(FindForm()) == DialogResult.OK && Dlg.Confirm("Ayarlar kaydedildi. Program yeniden başlatılsın mı?", "Yeniden Başlat", "Yeniden Başlat", "Vazgeç"))
                            Application.Restart();
                }));

            page.Footer(SaveBtn(() =>
            {
                // Stores the key of the chosen page rather than its label, and clamps an empty
                // selection to the automatic entry.
                cfg.StartPage = pages[Math.Max(0, Idx(start))].Key;
                cfg.SidebarCollapsed = collapsed.Value;
                cfg.TileSize = Math.Max(0, Idx(tile));
                cfg.NotifySound = sound.Value;
                // Only the four fields on this sheet are changed before cfg.Save; the connection
                // fields are changed only through ConnectionForm.
                cfg.Save();
                Toast.Show("Terminal ayarları kaydedildi", "Açılış ekranı ve menü ayarı bir sonraki girişte geçerli olur", ToastKind.Success);
            }));
            return page;
        }

        // ============================================================
        //  Müşteri ekranı
        // ============================================================

        private Control BuildCustomerDisplay()
        {
            // Works on AppConfig.Current like the terminal sheet; the save button persists with
            // cfg.Save, and the preview changes cfg only for its duration.
            var cfg = AppConfig.Current;
            var page = new SettingsSheet("Müşteri Ekranı", "Çift ekranlı kasalarda müşteriye dönük ekranda reklam, adisyon ve ödeme bilgisi", Icons.Monitor);

            // Only non-primary screens are candidates, and screens[i] pairs with labels[i]
            // whenever at least one such screen exists.
            var screens = Screen.AllScreens.Where(s => !s.Primary).ToList();
            // Extra screens are numbered from 2 because the primary screen is number 1, so the
            // first non-primary screen appears as "Ekran 2" with its resolution and its device
            // name without the leading \\.\ part.
            var labels = screens.Select((s, i) => $"Ekran {i + 2}  •  {s.Bounds.Width}×{s.Bounds.Height}  ({s.DeviceName.Replace(@"\\.\", "")})").ToList();
            // The placeholder label keeps Sel's list non-empty on single-screen machines; Save
            // maps it to an empty CustomerScreen because its index 0 is not below screens.Count of
            // 0.
            if (labels.Count == 0) labels.Add("İkinci ekran algılanmadı");

            var a = page.Section("Ekran", screens.Count == 0
                ? "Bu bilgisayarda tek ekran algılandı. İkinci monitör bağlandığında müşteri ekranı otomatik olarak orada açılır."
                : $"{screens.Count + 1} ekran algılandı. Müşteri ekranı seçilen monitörde tam ekran açılır, kasiyerin çalışmasını etkilemez.",
                Icons.Monitor, screens.Count == 0 ? Theme.Warning : Theme.Success);
            var enabled = a.Add<Toggle>("Bu bilgisayarda müşteri ekranını kullan", "Bu ayar yalnızca bu terminale uygulanır", Ui.Switch(cfg.CustomerDisplay));
            // A stored device name that is not among the current screens gives FindIndex −1, which
            // the clamp turns into the first extra screen.
            var monitor = a.Add("Müşteri ekranı monitörü", null, Sel(labels, Math.Max(0, screens.FindIndex(s => s.DeviceName == cfg.CustomerScreen)), 360));

            var r = page.Section("Reklamlar", "Bekleme sırasında tam ekran, sipariş alınırken ekranın sağında gösterilir", Icons.Eye, Theme.Purple);
            var seconds = r.Add("Slayt süresi (saniye)", "3–120", Num(cfg.AdSeconds, 120));
            // The box starts with AdsFolderOrDefault, while Save stores whatever the box holds,
            // trimmed, into AdsFolder.
            var folder = Txt(cfg.AdsFolderOrDefault, 520);
            // A hand-placed row: text box at x 0 with width 520, browse button at x 532, open
            // button at x 664, all inside an 820-pixel panel.
            var pathPanel = new Panel { Size = new Size(820, 44), BackColor = Color.White };
            pathPanel.Controls.Add(folder);
            var browse = Ui.Button("Seç...", Icons.Folder, BtnStyle.Outline, 120, 44, () =>
            {
                using (var f = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Reklam görsellerinin bulunduğu klasörü seçin" })
                    if (f.ShowDialog(FindForm()) == DialogResult.OK) folder.Text = f.SelectedPath;
            });
            var open = Ui.Button("Klasörü Aç", Icons.Folder, BtnStyle.Soft, 150, 44, () =>
            {
                // The folder is created first so Explorer can open it even before any image has
                // been copied there; CreateDirectory leaves an existing folder as it is.
                Directory.CreateDirectory(folder.Text.Trim());
                Process.Start("explorer.exe", "\"" + folder.Text.Trim() + "\"");
            });
            browse.Location = new Point(532, 0);
            open.Location = new Point(664, 0);
            pathPanel.Controls.Add(browse);
            pathPanel.Controls.Add(open);
            r.Block("Reklam klasörü", "JPG, PNG, BMP veya GIF görseller (önerilen 1920×1080, dosya adına göre sıralanır). Klasör boşsa hazır tanıtım görselleri ve menüden seçilen \"Günün Önerisi\" slaytları gösterilir.", pathPanel, false);

            // Copies the sheet's values into cfg without persisting them; the save button calls it
            // before cfg.Save, and the preview calls it for its temporary run.
            void Save()
            {
                cfg.CustomerDisplay = enabled.Value;
                int idx = Idx(monitor);
                // A valid screen index stores that screen's device name; the placeholder or no
                // selection stores "".
                cfg.CustomerScreen = idx >= 0 && idx < screens.Count ? screens[idx].DeviceName : "";
                cfg.AdsFolder = folder.Text.Trim();
                // Slide time is clamped to 3–120 seconds, so 1 becomes 3 and 300 becomes 120.
                cfg.AdSeconds = Int(seconds, 3, 120);
            }

            page.Footer(
                SaveBtn(() =>
                {
                    Save();
                    cfg.Save();
                    // Start(false) returns whether a display was opened; the toast picks one of
                    // three messages from cfg.CustomerDisplay and that result.
                    bool shown = CustomerDisplay.Start(false);
                    Toast.Show("Müşteri ekranı", cfg.CustomerDisplay
                        ? (shown ? "Ayarlar kaydedildi, ekran açıldı" : "Ayarlar kaydedildi; ikinci ekran bulunamadı")
                        : "Müşteri ekranı kapatıldı", ToastKind.Success);
                }),
                Ui.Button("Önizleme", Icons.Laptop, BtnStyle.Outline, 160, 52, () =>
                {
                    // The preview reads the edits from cfg, which then gets its saved values back.
                    var keep = cfg.Clone();
                    Save(); CustomerDisplay.Start(true);
                    // Exactly the four fields that Save writes are restored here, so any field
                    // later added to Save must also be restored here or the preview would leave it
                    // changed in memory.
                    cfg.CustomerDisplay = keep.CustomerDisplay; cfg.CustomerScreen = keep.CustomerScreen; cfg.AdsFolder = keep.AdsFolder; cfg.AdSeconds = keep.AdSeconds;
                }));
            return page;
        }

        // ============================================================
        //  Yedek
        // ============================================================

        private Control BuildBackup()
        {
            var page = new SettingsSheet("Yedekleme", "Veritabanının (tüm sipariş, ürün, müşteri ve ayarlar) yedeğini alın", Icons.Archive);

            // When the database server is on this machine the sheet lists backup files and offers
            // a folder button; otherwise it shows only a note that the files are on the server.
            bool local = BackupService.IsLocalServer;
            var last = BackupService.LastBackup;
            // The last automatic backup error is shown as its own row only when the stored text is
            // not empty.
            var err = AppSettings.Get("LastBackupError", "");

            // The status colour is the warning colour until a backup has been recorded and the
            // success colour afterwards.
            var s = page.Section("Durum", null, Icons.Archive, last == null ? Theme.Warning : Theme.Success);
            s.Add("Son yedek", last == null ? "Henüz yedek alınmadı" : AppSettings.Get("LastBackupFile", ""),
                Value(last == null ? "Yok" : last.Value.ToString("dd MMMM yyyy, HH:mm"), last == null ? Theme.Warning : Theme.Success));
            if (!string.IsNullOrEmpty(err)) s.Add("Son otomatik yedek hatası", err, Value("Hata", Theme.Danger));
            s.Add("Şimdi yedek al", "Yedek alma birkaç saniye sürebilir; bu sırada program kullanılabilir",
                Ui.Button("Şimdi Yedekle", Icons.Archive, BtnStyle.Primary, 200, 46, () =>
                {
                    // BackupNow runs synchronously inside the click handler, so the wait cursor
                    // covers the call; if it throws, the cursor reset, the dialog and the refresh
                    // are skipped.
                    Cursor.Current = Cursors.WaitCursor;
                    string f = BackupService.BackupNow();
                    Cursor.Current = Cursors.Default;
                    Dlg.Success("Yedek alındı:\n\n" + f, "Yedekleme");
                    // Rebuilds this sheet so the status row and the file list show the new backup.
                    Select("backup");
                }));

            var a = page.Section("Otomatik yedek", "Gün içinde ilk açılan (veya açık olan) terminal o günün yedeğini alır", Icons.Sync, Theme.Info);
            var auto = a.Add<Toggle>("Her gün otomatik yedek al", null, Ui.Switch(Prefs.AutoBackup));
            string suggested = BackupService.SuggestedFolder;
            // The suggested folder is passed as hint text and named in the description. Saving an
            // empty box stores an empty BackupFolder, and the description says the suggested
            // folder or the SQL Server default is then used.
            var folder = a.Add("Yedek klasörü", "SQL Server'ın kurulu olduğu bilgisayardaki klasör. Boş bırakılırsa: " + (string.IsNullOrEmpty(suggested) ? "SQL Server varsayılanı" : suggested), Txt(Prefs.BackupFolder, 380, suggested));
            // The hint depends on local, because old files are removed only by a program running
            // on the server machine; the value itself is saved either way.
            var keep = a.Add("Yedekleri sakla (gün)", local ? "Daha eski yedek dosyaları otomatik silinir" : "Eski yedekler yalnızca sunucu bilgisayarında açılan programdan silinebilir", Num(Prefs.BackupKeepDays, 120));

            var b = page.Section("Yedek dosyaları", local ? BackupService.Folder : "Yedek dosyaları sunucu bilgisayarındadır; listeyi görmek için programı sunucuda açın", Icons.Folder, Theme.Teal);
            if (local)
            {
                var files = BackupService.List();
                // List height follows the file count at 52 pixels per row plus 12, bounded to
                // 80–300: 3 files give 168, 10 files give 532 and are capped at 300, and no files
                // give 12, raised to 80 to fit the empty text.
                var list = new ItemView
                {
                    Height = Math.Min(300, Math.Max(80, files.Count * 52 + 12)), GridMode = false, BackColor = Color.White,
                    Gap = 4, Pad = new Padding(0, 4, 4, 4), RowHeight = _ => 48, SelectOnClick = false, EmptyText = "Bu klasörde yedek yok", EmptyIcon = Icons.Archive
                };
                list.Painter = (g, r, o, st) =>
                {
                    // Items come from BackupService.List, so each one is a BackupFile.
                    var f = (BackupService.BackupFile)o;
                    Theme.FillRound(g, st.Hover ? Theme.SurfaceAlt : Theme.Bg, r, 10);
                    Icons.Draw(g, Icons.Archive, new RectangleF(r.X + 8, r.Y, 30, r.Height), Theme.Teal, 15);
                    // The file name gets the row width minus 300 pixels, leaving room for the
                    // date, drawn 250 pixels from the right edge in a 140-pixel box, and the size,
                    // drawn 100 pixels from the right in an 88-pixel box.
                    Theme.DrawText(g, Path.GetFileName(f.Path), Theme.Semi(10), Theme.Text, new RectangleF(r.X + 44, r.Y, r.Width - 300, r.Height), StringAlignment.Near, StringAlignment.Center, true);
                    Theme.DrawText(g, f.Date.ToString("dd.MM.yyyy HH:mm"), Theme.F(9.5f), Theme.TextMuted, new RectangleF(r.Right - 250, r.Y, 140, r.Height), StringAlignment.Far, StringAlignment.Center, true);
                    // Bytes are divided by 1024 twice and shown with one decimal, so 5,242,880
                    // bytes show as 5.0 MB.
                    Theme.DrawText(g, (f.Size / 1024m / 1024m).ToString("0.0") + " MB", Theme.Semi(9.5f), Theme.Text, new RectangleF(r.Right - 100, r.Y, 88, r.Height), StringAlignment.Far, StringAlignment.Center, true);
                };
                list.SetItems(files);
                b.Block(null, null, list, true);
                b.Add("Klasörü aç", null, Ui.Button("Klasörü Aç", Icons.Folder, BtnStyle.Soft, 160, 46, () =>
                {
                    Directory.CreateDirectory(BackupService.Folder);
                    Process.Start("explorer.exe", "\"" + BackupService.Folder + "\"");
                }));
            }
            // The restore note is shown whether or not the files are local.
            b.Note("Geri yükleme: Programı tüm terminallerde kapatın, SQL Server Management Studio'da veritabanına sağ tıklayıp Tasks > Restore > Database ile .bak dosyasını seçin.");

            page.Footer(SaveBtn(() =>
            {
                AppSettings.Set("AutoBackup", Prefs.Bool(auto.Value));
                AppSettings.Set("BackupFolder", folder.Text.Trim());
                // Retention is clamped to 1–365 days, so 0 is stored as 1.
                AppSettings.Set("BackupKeepDays", Int(keep, 1, 365).ToString());
                Saved("Yedekleme ayarları");
                // With automatic backup on, TryAuto is called right after the settings are saved
                // rather than waiting for a later start.
                if (auto.Value) BackupService.TryAuto();
            }));
            return page;
        }

        // ============================================================
        //  İşlem geçmişi
        // ============================================================

        private Control BuildLog()
        {
            var page = new SettingsSheet("İşlem Geçmişi", "Giriş-çıkış, iptal, indirim, ikram, ödeme silme ve ayar değişiklikleri", Icons.History);

            // The panel holds a Top-docked filter bar and a Fill-docked grid; the grid is added
            // first for the same docking-order reason as in the constructor.
            var panel = new Panel { BackColor = Theme.Bg };
            var filterBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(0, 4, 0, 8) };
            // The default range covers the last seven days, today and the six before it.
            var from = Ui.Date(DateTime.Today.AddDays(-6), 230);
            var to = Ui.Date(DateTime.Today, 230);
            var q = Ui.Search("İşlem, detay veya kullanıcı ara...", 320);
            q.Margin = new Padding(0, 0, 10, 0);
            to.Margin = from.Margin = new Padding(0, 0, 10, 0);

            var grid = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            var gd = Ui.Grid();
            gd.Dock = DockStyle.Fill;
            gd.AutoGenerateColumns = false;
            Ui.Col(gd, "CreatedAt", "Tarih", 70, "dd.MM.yyyy HH:mm");
            Ui.Col(gd, "UserName", "Kullanıcı", 70);
            Ui.Col(gd, "Action", "İşlem", 70);
            Ui.Col(gd, "Detail", "Detay", 220);
            Ui.Col(gd, "Terminal", "Terminal", 60);
            grid.Controls.Add(gd);

            var count = Ui.Label("", 9.5f, false, Theme.TextMuted);
            count.Margin = new Padding(6, 14, 0, 0);

            // Reads at most 2000 entries, newest first by Id. The date range is half-open, from
            // the start of the from day to the start of the day after the to day, so every entry
            // on the end day is included. An empty search term matches everything through the @q =
            // '' test, and the LEFT JOIN keeps entries without a matching user, whose UserName is
            // then ''.
            void Load()
            {
                var t = Db.Table(@"SELECT TOP 2000 a.CreatedAt, ISNULL(u.FullName, '') AS UserName, a.Action, a.Detail, a.Terminal
                                    FROM ActivityLog a LEFT JOIN Users u ON u.Id = a.UserId
                                    WHERE a.CreatedAt >= @f AND a.CreatedAt < @t
                                      AND (@q = '' OR a.Action LIKE @like OR a.Detail LIKE @like OR u.FullName LIKE @like)
                                    ORDER BY a.Id DESC",
                    new { f = from.Value.Date, t = to.Value.Date.AddDays(1), q = q.Text.Trim(), like = "%" + q.Text.Trim() + "%" });
                gd.DataSource = t;
                // Exactly 2000 rows is reported as a cut-off list, since TOP does not tell whether
                // more rows exist.
                count.Text = t.Rows.Count >= 2000 ? "İlk 2000 kayıt gösteriliyor" : t.Rows.Count + " kayıt";
            }
            // A change in either date reloads at once through Ui.Guard.
            from.ValueChanged += (s, e) => Ui.Guard(Load);
            to.ValueChanged += (s, e) => Ui.Guard(Load);
            // Typing in the search box is debounced: each change restarts the 400 ms timer, and
            // Tick stops it before loading, so a single query runs 400 ms after the last
            // keystroke.
            var timer = new Timer { Interval = 400 };
            timer.Tick += (s, e) => { timer.Stop(); Ui.Guard(Load); };
            q.OnValueChanged += (s, e) => { timer.Stop(); timer.Start(); };
            // The timer is not a child control, so it is disposed explicitly when the panel is
            // disposed, which happens when Select removes this sheet.
            panel.Disposed += (s, e) => timer.Dispose();

            // The filter bar holds the date pickers, the search box, the refresh button and the
            // row count in that order without wrapping; the refresh button calls Load directly.
            filterBar.Controls.AddRange(new Control[] { from, to, q, Ui.Button("Yenile", Icons.Sync, BtnStyle.Outline, 130, 46, Load), count });
            panel.Controls.Add(grid);
            panel.Controls.Add(filterBar);
            page.FillWith(panel);
            // The first load runs while the sheet is being built, so the grid opens already filled
            // for the default range.
            Ui.Guard(Load);
            return page;
        }

        // ============================================================
        //  Sistem bilgisi
        // ============================================================

        private Control BuildAbout()
        {
            var cfg = AppConfig.Current;
            var page = new SettingsSheet("Sistem Bilgisi", "Program, veritabanı ve çoklu bilgisayar kurulumu", Icons.Info);

            var a = page.Section("Program", null, Icons.Laptop);
            // The version shown is the assembly version cut to three components.
            a.Add("TorraLia Pro", "Restoran yönetim sistemi", Value("Sürüm " + typeof(SettingsPage).Assembly.GetName().Version.ToString(3)));
            a.Add("İşletim sistemi", null, Value(Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 bit)" : "")));
            a.Add("Bilgisayar / terminal", null, Value(Environment.MachineName + "  •  " + cfg.TerminalName));
            a.Add("Ekranlar", null, Value(string.Join(", ", Screen.AllScreens.Select(s => $"{s.Bounds.Width}×{s.Bounds.Height}" + (s.Primary ? " (ana)" : "")))));

            // A downloaded update that is waiting to be installed adds an install row and gives
            // the section the success colour.
            var upd = UpdateService.Pending;
            var u = page.Section("Güncelleme", "Yeni sürümler internetten indirilir; tüm terminaller kendini ayrı ayrı günceller",
                Icons.Download, upd != null ? Theme.Success : Theme.Info);
            if (upd != null)
            {
                u.Add("Sürüm " + upd.Version.ToString(3) + " indirildi", UpdateService.ApplyOnExit ? "Program kapatıldığında kurulacak" : "Kurulmayı bekliyor",
                    Ui.Button("Şimdi Kur", Icons.Download, BtnStyle.Success, 170, 46, () => UpdateFlow.Run(true)));
            }
            var last = UpdateService.LastCheck;
            // The hint shows the time of the last check and appends the last error when there is
            // one; without a check in this session it says so instead.
            u.Add("Güncellemeleri denetle", last == null ? "Bu oturumda henüz denetlenmedi" : $"Son denetim: {last:HH:mm}" + (UpdateService.LastError != null ? "  •  Hata: " + UpdateService.LastError : ""),
                Ui.Button("Denetle", Icons.Sync, BtnStyle.Primary, 170, 46, async () => { await UpdateFlow.Run(true); Select("about"); }));
            // Both controls are created only with the ayarlar right, and the footer is added only
            // when autoCheck exists, so url is not null whenever the save handler runs.
            Toggle autoCheck = null;
            InputBox url = null;
            if (Session.Can("ayarlar"))
            {
                autoCheck = u.Add<Toggle>("Otomatik denetle", "Girişte ve iki saatte bir denetlenir; yeni sürüm varsa indirilip size sorulur", Ui.Switch(UpdateService.AutoCheck));
                url = u.Add("Güncelleme adresi", "version.json ve kurulum dosyasının bulunduğu klasör", Txt(AppSettings.Get("UpdateUrl", ""), 420, "https://updates.example/pos/"));
            }
            u.Note("Güncelleme kurulurken program kapanır, dosyalar yenilenir ve program kendiliğinden yeniden açılır. Zorunlu işaretlenen sürümler sorulmadan kurulur.");

            var b = page.Section("Veritabanı", cfg.Server + "  •  " + cfg.Database, Icons.Globe, Theme.Info);
            // All database figures are fetched inside one try. A failure adds a note with the
            // exception message, while rows added before the failure stay in place.
            try
            {
                // Only the first line of @@VERSION is shown; a null result becomes an empty string
                // before the split.
                string ver = (Db.Scalar<string>("SELECT @@VERSION") ?? "").Split('\n')[0].Trim();
                // sys.database_files reports size in 8 KB pages, so size × 8 / 1024 gives
                // megabytes: 12,800 pages give 100.0 MB. Sizes over 8000 MB are shown in the
                // danger colour, close to the 10 GB limit that the hint mentions.
                decimal mb = Db.Scalar<decimal>("SELECT CAST(SUM(CAST(size AS BIGINT)) * 8.0 / 1024 AS DECIMAL(18,1)) FROM sys.database_files");
                // MIN over an empty Orders table returns null, and then the orders row has no
                // first-order hint.
                var first = Db.Scalar<DateTime?>("SELECT MIN(CreatedAt) FROM Orders");
                b.Add("SQL Server", null, Value(ver));
                b.Add("Veritabanı boyutu", "SQL Server Express sürümünde veritabanı başına 10 GB sınırı vardır",
                    Value(mb.ToString("0.0") + " MB", mb > 8000 ? Theme.Danger : (Color?)null));
                b.Add("Siparişler", first == null ? null : "İlk sipariş: " + first.Value.ToString("dd MMMM yyyy"),
                    Value(Db.Scalar<int>("SELECT COUNT(*) FROM Orders").ToString("N0")));
                b.Add("Ürünler / kategoriler", null, Value($"{Db.Scalar<int>("SELECT COUNT(*) FROM Products"):N0} / {Db.Scalar<int>("SELECT COUNT(*) FROM Categories"):N0}"));
                b.Add("Müşteriler", null, Value(Db.Scalar<int>("SELECT COUNT(*) FROM Customers").ToString("N0")));
                // Only users with IsActive = 1 are counted.
                b.Add("Kullanıcılar", null, Value(Db.Scalar<int>("SELECT COUNT(*) FROM Users WHERE IsActive=1").ToString("N0") + " aktif"));
            }
            catch (Exception ex) { b.Note("Veritabanı bilgisi alınamadı: " + ex.Message); }

            var n = page.Section("Çoklu bilgisayar kurulumu", "Kasa, garson tableti ve mutfak ekranı aynı verileri paylaşır", Icons.People, Theme.Purple);
            n.Note("1) Sunucu bilgisayarda SQL Server Express kurulu olsun; SQL Server Configuration Manager'dan TCP/IP protokolünü açın ve SQL Browser hizmetini çalıştırın.");
            n.Note("2) Windows Güvenlik Duvarı'nda SQL Server (1433/TCP) ve SQL Browser (1434/UDP) için izin verin.");
            // The example server name uses this machine's name followed by the SQLEXPRESS instance
            // name.
            n.Note("3) Diğer bilgisayarlarda programı kurup bağlantı ayarlarında sunucu olarak \"" + Environment.MachineName + "\\SQLEXPRESS\" (veya IP\\SQLEXPRESS) yazın.");
            n.Note("4) Ağ üzerinden bağlanırken SQL kimlik doğrulaması (ör. sa kullanıcısı) kullanmanız önerilir. Masalar, siparişler, mutfak ve kurye ekranları birkaç saniye içinde her yerde güncellenir.");

            // The save button appears only for users who got the update controls above, and it
            // stores the auto-check flag and the trimmed address.
            if (autoCheck != null)
                page.Footer(SaveBtn(() =>
                {
                    AppSettings.Set("UpdateAutoCheck", Prefs.Bool(autoCheck.Value));
                    AppSettings.Set("UpdateUrl", url.Text.Trim());
                    Saved("Güncelleme ayarları");
                }));
            return page;
        }
    }
}

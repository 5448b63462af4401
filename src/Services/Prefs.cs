using System;
using System.Globalization;
using System.Linq;

namespace TorraLia.Services
{
    /// <summary>
    /// Ayarlar ekranından yönetilen işletme davranış bayrakları. AppSettings
    /// üzerine ince bir sarıcı: varsayılanlar boş/eksik olunca eski davranış
    /// aynen korunur (AskGuestCount=false, MergeSameItems=true, ReturnAfterSend=true).
    /// </summary>
    public static class Prefs
    {
        // Stok uyarı politikası
        public const string StockWarn = "warn";   // sadece uyarı
        public const string StockBlock = "block";  // engelle
        public const string StockOff = "off";    // kontrol etme

        /// <summary>
        /// An empty or missing value yields the default, so clearing a setting in the settings
        /// screen restores the built-in behaviour.
        /// </summary>
        private static string S(string key, string def)
        {
            var v = AppSettings.Get(key, null);
            return string.IsNullOrEmpty(v) ? def : v;
        }
        private static bool B(string key, bool def)
        {
            var v = AppSettings.Get(key, null);
            // Only the exact lowercase text "true" counts as true; "True", "1" or "yes" all read
            // as false, while an empty value falls back to the default.
            return string.IsNullOrEmpty(v) ? def : v == "true";
        }
        private static int I(string key, int def, int min, int max)
        {
            int n;
            // A value that does not parse returns the default unclamped, while a parsed value is
            // clamped into [min, max]; for example 2000 with max 1440 becomes 1440.
            return !int.TryParse(AppSettings.Get(key, null), out n) ? def : Math.Max(min, Math.Min(max, n));
        }
        private static decimal D(string key, decimal def)
        {
            decimal n;
            // Parsing uses the invariant culture, so "12.5" means twelve and a half and is written
            // back by Inv; a comma-decimal text such as "12,5" does not read as 12.5.
            return !decimal.TryParse(AppSettings.Get(key, null), NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? def : n;
        }
        /// <summary>'|' ile ayrılmış liste, boş girişler atılarak.</summary>
        private static string[] L(string key, string def)
        {
            // Entries are trimmed and blank entries dropped, so "a| |b|" yields just "a" and "b";
            // an empty setting yields the default list.
            return S(key, def).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
        public static string Inv(decimal v) { return v.ToString(CultureInfo.InvariantCulture); }
        public static string Bool(bool v) { return v ? "true" : "false"; }
        /// <summary>
        /// Each non-blank input line becomes one entry; a '|' inside a line is replaced by '/' so
        /// it cannot split the entry when L reads it back.
        /// </summary>
        public static string Join(string multiline) { return string.Join("|", (multiline ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Replace("|", "/")).Where(x => x.Length > 0)); }

        /// <summary>Masa seçerken kaç kişi olduğu sorulsun mu?</summary>
        public static bool AskGuestCount { get { return B("AskGuestCount", false); } }
        /// <summary>Aynı ürün aynı olduğunda satır birleşsin mi?</summary>
        public static bool MergeSameItems { get { return B("MergeSameItems", true); } }
        /// <summary>Gönder sonrası masaya dönülsün mü?</summary>
        public static bool ReturnAfterSend { get { return B("ReturnAfterSend", true); } }
        /// <summary>Stok politikası: warn | block | off</summary>
        public static string StockMode { get { return S("StockMode", StockWarn); } }
        /// <summary>Masa uzun süredir açık uyarısı (dk; 0 = kapalı)</summary>
        public static int TableLongMinutes { get { return I("TableLongMinutes", 120, 0, 1440); } }
        /// <summary>Sipariş notu hazır seçenekleri ('|'le ayrılmış; */not paneli)</summary>
        public static string[] NoteSuggestions { get { return L("NoteSuggestions", "Az pişmiş|Orta pişmiş|İyi pişmiş|Soğansız|Acılı|Acısız|Sossuz|Bol soslu|Tuzsuz|Buzsuz|Limonlu|Ekmeksiz|Paket|Önce bunu getir|Alerji var"); } }

        // ---- Paket/Adres/Gel-Al ----
        /// <summary>Adres siparişi için paket ücreti</summary>
        public static decimal DeliveryFee { get { return D("DeliveryFee", 0); } }
        /// <summary>Adrese servis tutarı alt sınırı (0 = sınırsız)</summary>
        public static decimal MinDeliveryOrder { get { return D("MinDeliveryOrder", 0); } }

        // ---- Ödeme şekilleri (tepside gösterilecekler) ----
        public static bool PayCard { get { return B("PayCard", true); } }
        public static bool PayMealCard { get { return B("PayMealCard", true); } }
        public static bool PayOther { get { return B("PayOther", true); } }
        public static string[] MealCards { get { return L("MealCards", "Multinet|Pluxee (Sodexo)|Edenred (Ticket)|Setcard|Metropol|Tokenflex"); } }
        public static string[] OtherPayments { get { return L("OtherPayments", "Havale / EFT|Online Ödeme|Cari Hesap|Çek / Senet"); } }
        /// <summary>Tepside hızlı tutar butonları (TL)</summary>
        public static decimal[] QuickAmounts { get { return L("QuickAmounts", "100|200").Select(x => { decimal n; return decimal.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? n : 0; }).Where(d => d > 0).Take(3).ToArray(); } }

        // ---- İndirim & iptal onayları ----
        /// <summary>İndirim butonları (%; varsayılan 5/10/15/20/25/50)</summary>
        public static decimal[] DiscountPresets { get { return L("DiscountPresets", "5|10|15|20|25|50").Select(x => { decimal n; return decimal.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? n : 0; }).Where(d => d > 0 && d <= 100).Take(6).ToArray(); } }
        /// <summary>%'den fazla indirim engelleme sınırı (0 = sınırsız)</summary>
        public static decimal MaxDiscountPercent { get { return D("MaxDiscountPercent", 0); } }

        // ---- Fiş yazdırma ----
        /// <summary>none | ask | auto (ödemede otomatik fiş). Eski AutoPrintReceipt=true işaretlenmiş kurulumlar Otomatik olur.</summary>
        public const string ReceiptNone = "none", ReceiptAsk = "ask", ReceiptAuto = "auto";
        /// <summary>
        /// An explicit ReceiptMode wins; only when it is unset does the AutoPrintReceipt flag map
        /// to "auto" or "none". The stored text is returned as is, not checked against the three
        /// constants.
        /// </summary>
        public static string ReceiptMode
        {
            get
            {
                var v = AppSettings.Get("ReceiptMode", null);
                if (!string.IsNullOrEmpty(v)) return v;
                return AppSettings.GetBool("AutoPrintReceipt") ? ReceiptAuto : ReceiptNone;
            }
        }
        /// <summary>
        /// İndirim tutarı izin verilen sınır içinde mi? amount = indirim toplamı;
        /// gross = indirime konu matrah (bu sipariş için hesaplanan ara toplam).
        /// false dönerse uyarı zaten gösterildi — çağıran UI yazmamalı.
        /// </summary>
        public static bool CheckDiscount(decimal amount, decimal gross)
        {
            // A zero or negative limit, gross or amount means there is nothing to enforce, so the
            // discount is allowed.
            decimal max = MaxDiscountPercent;
            if (max <= 0 || gross <= 0 || amount <= 0) return true;
            // The limit is rounded to two decimals before comparing; with gross 333.33 and max 10,
            // the limit is 33.33, so 33.33 passes and 33.34 is refused.
            if (amount <= Math.Round(gross * max / 100, 2)) return true;
            UI.Dlg.Warn("İndirim en fazla %" + max.ToString("0.##") + " olabilir (" + UI.Theme.Money(Math.Round(gross * max / 100, 2)) + ").\nSınır Ayarlar > Ödeme & Kasa bölümünden değiştirilebilir.");
            return false;
        }
        // ---- Yazıcı / fiş çıktısı ----
        /// <summary>Fiş kağıt genişliği (58/80 mm; geçerli olmayan = 80)</summary>
        public static int PaperWidth { get { return I("PaperWidth", 80, 58, 80) >= 70 ? 80 : 58; } }
        public static bool ReceiptShowVat { get { return B("ReceiptShowVat", true); } }
        public static bool ReceiptShowWaiter { get { return B("ReceiptShowWaiter", true); } }
        public static bool ReceiptLegalNote { get { return B("ReceiptLegalNote", true); } }
        /// <summary>Fiş üst başlık — serbest metin (başlığın altında ortalanarak basılır)</summary>
        public static string ReceiptHeaderNote { get { return S("ReceiptHeaderNote", ""); } }
        /// <summary>Otomatik/önizlemesiz fişte fiş nüshası (1-5)</summary>
        public static int ReceiptCopies { get { return I("ReceiptCopies", 1, 1, 5); } }
        /// <summary>Mutfak nüshası</summary>
        public static int KitchenCopies { get { return I("KitchenCopies", 1, 1, 5); } }
        /// <summary>Mutfak fişinde ürün satırları büyük yazı</summary>
        public static bool KitchenBigFont { get { return B("KitchenBigFont", true); } }
        /// <summary>KDS uyarı eşikleri (dk): geçince sarı/kırmızı</summary>
        public static int KdsWarnMinutes { get { return I("KdsWarnMinutes", 10, 1, 240); } }
        /// <summary>
        /// The late threshold is always at least one minute past the warn threshold, so warn 30
        /// with late 20 gives late 31 and yellow always comes before red.
        /// </summary>
        public static int KdsLateMinutes { get { return Math.Max(KdsWarnMinutes + 1, I("KdsLateMinutes", 20, 2, 480)); } }
        public static bool KdsSound { get { return B("KdsSound", true); } }
        /// <summary>Otomatik kilit süresi (dk; 0 = kapalı)</summary>
        public static int AutoLockMinutes { get { return I("AutoLockMinutes", 0, 0, 240); } }
        /// <summary>Programdan çıkarken sor</summary>
        public static bool ConfirmExit { get { return B("ConfirmExit", true); } }
        /// <summary>Açılışta otomatik yedek + eski yedekleri temizle</summary>
        public static bool AutoBackup { get { return B("AutoBackup", false); } }
        public static string BackupFolder { get { return S("BackupFolder", ""); } }
        public static int BackupKeepDays { get { return I("BackupKeepDays", 14, 1, 365); } }
    }
}

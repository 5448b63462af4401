using System.Collections.Generic;
using System.Linq;

namespace TorraLia.Services
{
    /// <summary>Sistemdeki yetki anahtarları ve ekranda gösterilen açıklamaları.</summary>
    public static class Perm
    {
        /// <summary>
        /// These strings are what gets stored in comma-joined permission lists. Changing a value
        /// means lists saved earlier no longer match it.
        /// </summary>
        public const string TableOrder = "masa_siparis";              // masa siparişi alma
        public const string DeliveryOrder = "paket_siparis";           // paket/gel-al/online sipariş girme
        public const string TakePayment = "odeme_al";                 // ödeme alma / hesap kapatma
        public const string Discount = "indirim";                     // indirim uygulama
        public const string CancelItem = "urun_iptal";                // mutfağa gönderilmiş ürünü iptal
        public const string Complimentary = "ikram";                  // ikram işaretleme
        public const string TransferTable = "masa_aktar";             // masa/ürün aktarma
        public const string MergeTables = "masa_birlestir";           // masa birleştirme
        /// <summary>
        /// Without this key a user is limited to their own tables; the key covers work on another
        /// waiter's table.
        /// </summary>
        public const string OthersTables = "diger_garson_masalari";    // başka garsonun masasında işlem
        public const string Kitchen = "mutfak_ekrani";                // mutfak ekranı
        public const string Courier = "kurye_ekrani";                 // kurye ekranı (kendi teslimatları)
        public const string CourierManage = "kurye_yonet";            // kurye atama/teslimat takibi
        public const string Online = "online_siparis";                // online platform siparişleri
        public const string Products = "urun_yonetimi";               // ürün/kategori yönetimi
        public const string Stock = "stok_yonetimi";                  // stok yönetimi
        public const string Users = "kullanici_yonetimi";             // kullanıcı/rol yönetimi
        public const string Settings = "ayarlar";                    // sistem ayarları
        public const string Reports = "raporlar";                     // raporlar
        public const string Cash = "kasa_islemleri";                  // kasa/gün sonu
        public const string Reservations = "rezervasyon";             // rezervasyon yönetimi
        public const string Customers = "musteriler";                 // müşteri yönetimi
        public const string Reprint = "adisyon_yazdir";               // adisyon yazdırma
        public const string CancelOrder = "siparis_iptal";            // siparişin tamamını iptal etme

        /// <summary>Yetki anahtarı → görünen açıklama.</summary>
        public static readonly Dictionary<string, string> All = new Dictionary<string, string>
        {
            { TableOrder, "Masa siparişi alma" },
            { DeliveryOrder, "Paket / gel-al sipariş alma" },
            { TakePayment, "Ödeme alma / hesap kapatma" },
            { Discount, "İndirim uygulama" },
            { CancelItem, "Mutfağa gönderilmiş ürünü iptal" },
            { Complimentary, "İkram işaretleme" },
            { CancelOrder, "Siparişin tamamını iptal" },
            { TransferTable, "Masa / ürün aktarma" },
            { MergeTables, "Masa birleştirme" },
            { OthersTables, "Başka garsonun masasında işlem" },
            { Reprint, "Adisyon yazdırma" },
            { Kitchen, "Mutfak ekranı" },
            { Courier, "Kurye ekranı (kendi teslimatları)" },
            { CourierManage, "Kurye atama ve teslimat takibi" },
            { Online, "Online platform siparişleri" },
            { Reservations, "Rezervasyon yönetimi" },
            { Customers, "Müşteri yönetimi" },
            { Products, "Ürün ve kategori yönetimi" },
            { Stock, "Stok yönetimi" },
            { Cash, "Kasa işlemleri / gün sonu" },
            { Reports, "Raporlar" },
            { Users, "Kullanıcı ve rol yönetimi" },
            { Settings, "Sistem ayarları" },
        };

        /// <summary>
        /// The comma-joined list of every key in All, in the same form that Parse reads back.
        /// </summary>
        public static string AllKeys => string.Join(",", All.Keys);

        /// <summary>
        /// Same format as AllKeys. Keys are joined as given, without trimming or duplicate removal.
        /// </summary>
        public static string Join(params string[] keys) => string.Join(",", keys);

        /// <summary>Virgüllü liste → küme; boşluk/boş girdileri temizler.</summary>
        public static HashSet<string> Parse(string s)
            => new HashSet<string>(
                (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
    }
}

namespace TorraLia.Models
{
    /// <summary>
    /// The display state of a dining table.
    /// </summary>
    public enum TableState { Bos = 0, Dolu = 1, HesapIstendi = 2, Rezerve = 3, Hazir = 4 }
    public enum OrderType { Masa = 1, Paket = 2, GelAl = 3, Online = 4 }
    /// <summary>
    /// The numeric values are stored in Orders.Status (TINYINT), so they must not be renumbered.
    /// </summary>
    public enum OrderStatus { Acik = 0, Kapali = 1, Iptal = 2, Birlesti = 3 }
    /// <summary>
    /// The value 9 is also hard-coded in vOrders as the cancelled status that is excluded from
    /// totals. Changing Iptal here means changing the view as well.
    /// </summary>
    public enum ItemStatus { Bekliyor = 0, Mutfakta = 1, Hazirlaniyor = 2, Hazir = 3, Servis = 4, Iptal = 9 }
    /// <summary>
    /// These values are stored in Orders.DeliveryStatus, whose column default of 0 means
    /// OnayBekliyor.
    /// </summary>
    public enum DeliveryStatus { OnayBekliyor = 0, Hazirlaniyor = 1, Hazir = 2, Yolda = 3, Teslim = 4, Iptal = 5 }
    /// <summary>
    /// Payments.Method holds the name as text; platform payments are stored as "Online".
    /// </summary>
    public enum PayMethod { Online }
}

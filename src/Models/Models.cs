/*
 * Plain data classes for a restaurant point of sale. They cover floor tables with their open-bill
 * summary, products and categories, orders and their lines, reservations, platform integration
 * settings, users, customers, payments, stock and cash movements, notifications, kitchen tickets
 * and the customer-display summary. Almost every member is a settable property that other code
 * fills. The computed members are TableInfo.State, the two Remaining properties,
 * OrderItem.LineTotal and DisplayOrder.From, which builds a display summary from order lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraLia.Models
{
    // ================================================================
    // Masa
    // ================================================================

    /// <summary>Masa ızgarasındaki bir masa ve o anki adisyon özeti.</summary>
    public class TableInfo
    {
        public int Id { get; set; }
        public int AreaId { get; set; }
        public string Name { get; set; }
        public int Capacity { get; set; }
        /// <summary>
        /// Null when the table has no open order; a value here outranks any reservation in State,
        /// and the tables page uses it as the occupied flag for tab badges, the summary strip and
        /// the open-amount sum.
        /// </summary>
        public int? OrderId { get; set; }
        /// <summary>
        /// With Paid, read by the tables page to total what open tables still owe as Total − Paid.
        /// </summary>
        public decimal Total { get; set; }
        public decimal Paid { get; set; }
        public DateTime? OpenedAt { get; set; }
        public string WaiterName { get; set; }
        public bool BillRequested { get; set; }
        public int GuestCount { get; set; }
        public int ReadyCount { get; set; }
        public string ReservationName { get; set; }
        public DateTime? ReservationAt { get; set; }
        /// <summary>
        /// Recomputed on every read in fixed precedence: open order first, then reservation, then
        /// free. Inside an open order BillRequested beats ReadyCount, so OrderId = 7, BillRequested
        /// = false, ReadyCount = 2 gives Hazir, and the same table with BillRequested = true gives
        /// HesapIstendi. ReservationName only counts when OrderId is null.
        /// </summary>
        public TableState State
        {
            get
            {
                if (OrderId != null) return BillRequested ? TableState.HesapIstendi
                                         : ReadyCount > 0 ? TableState.Hazir : TableState.Dolu;
                if (ReservationName != null) return TableState.Rezerve;
                return TableState.Bos;
            }
        }
    }

    // ================================================================
    // Ürün / Katalog
    // ================================================================

    public class Product
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// A newly built Product starts with VatRate 10, Unit "Adet", IsActive true and
        /// SendToKitchen true until these are assigned.
        /// </summary>
        public decimal VatRate { get; set; } = 10;
        public string Barcode { get; set; }
        public bool TrackStock { get; set; }
        public decimal StockQty { get; set; }
        public decimal CriticalStock { get; set; }
        public string Unit { get; set; } = "Adet";
        public string Color { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        public decimal CostPrice { get; set; }
        public string Description { get; set; }
        public bool SendToKitchen { get; set; } = true;

        /// <summary>
        /// Returns Name, so any list control or string conversion that calls ToString shows the
        /// product name.
        /// </summary>
        public override string ToString() => Name;
    }

    // ================================================================
    // Sipariş (adisyon)
    // ================================================================

    /// <summary>
    /// Bir masa / paket / gel-al işleminde açık olan adisyon.
    /// </summary>
    public class Order
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public OrderType OrderType { get; set; }
        public int? TableId { get; set; }
        public string TableName { get; set; }
        public int? CustomerId { get; set; }
        public int? WaiterId { get; set; }
        public string WaiterName { get; set; }
        public OrderStatus Status { get; set; }

        public string Platform { get; set; }
        public string PlatformOrderId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public int? CourierId { get; set; }
        public string CourierName { get; set; }

        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public string DeliveryAddress { get; set; }
        public string Note { get; set; }

        public int GuestCount { get; set; }
        /// <summary>
        /// Discount plays no part in Remaining below, which compares Total and Paid only.
        /// </summary>
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
        public decimal Paid { get; set; }
        public bool BillRequested { get; set; }
        public bool IsPrepaid { get; set; }
        public string PaymentHint { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public DateTime? DispatchedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public int CreatedBy { get; set; }

        /// <summary>
        /// Clamped at zero, so an overpaid order reads as settled: Total 100 with Paid 120 gives 0,
        /// not −20; Total 100 with Paid 40 gives 60.
        /// </summary>
        public decimal Remaining => Math.Max(0, Total - Paid);
    }

    public class OrderItem
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal VatRate { get; set; }
        public string Note { get; set; }              // "az soğansız", "acılı" gibi
        public ItemStatus Status { get; set; }
        public bool SendToKitchen { get; set; } = true;
        public DateTime? SentAt { get; set; }         // mutfağa gönderilme
        public DateTime? ReadyAt { get; set; }        // hazır olma
        public int? WaiterId { get; set; }
        public decimal PaidQty { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CancelReason { get; set; }
        public bool IsComplimentary { get; set; }
        /// <summary>
        /// Priced on each read as Quantity × UnitPrice, with a decimal quantity so fractions work:
        /// 1.5 × 80 = 120. A cancelled (Iptal) or complimentary line yields 0 but keeps its
        /// Quantity and UnitPrice; VatRate is not applied here.
        /// </summary>
        public decimal LineTotal => (Status == ItemStatus.Iptal || IsComplimentary) ? 0 : Quantity * UnitPrice;
        /// <summary>
        /// True while Id still holds the int default of 0.
        /// </summary>
        public bool IsNew => Id == 0;
        /// <summary>
        /// MemberwiseClone copies shallowly, which is enough here because every property is a value
        /// type or a string, so edits to the copy do not reach the source line.
        /// </summary>
        public OrderItem Clone() => (OrderItem)MemberwiseClone();
    }

    // ================================================================
    // Rezervasyon / entegrasyon
    // ================================================================

    public class Reservation
    {
        public int Id { get; set; }
        public int? TableId { get; set; }
        public string TableName { get; set; }
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public DateTime ReservedAt { get; set; }
        /// <summary>
        /// New reservations default to two guests.
        /// </summary>
        public int GuestCount { get; set; } = 2;
        public string Note { get; set; }
        public int Status { get; set; }              // 0 bekliyor, 1 geldi, 2 iptal
        /// <summary>
        /// Any Status other than 0 or 1, not just 2, reads as İptal.
        /// </summary>
        public string StatusText => Status == 0 ? "Bekliyor" : Status == 1 ? "Geldi" : "İptal";
    }

    public class IntegrationConfig
    {
        public int Id { get; set; }
        public string Platform { get; set; }
        public bool IsEnabled { get; set; }
        public bool AutoAccept { get; set; }
        /// <summary>
        /// A new config starts with SimulationMode true and PollSeconds 30 until these are set.
        /// </summary>
        public bool SimulationMode { get; set; } = true;
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }
        public string RestaurantId { get; set; }
        public int PollSeconds { get; set; } = 30;
        public DateTime? LastSync { get; set; }
        public string LastError { get; set; }
    }

    // ================================================================
    // Kullanıcı / rol
    // ================================================================

    public class User
    {
        public int Id { get; set; }
        public string FullName { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public string Permissions { get; set; }
        public bool IsActive { get; set; }
        public string Color { get; set; }
        public string Phone { get; set; }
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Permissions { get; set; }
    }

    // ================================================================
    // Müşteri / katalog / salon
    // ================================================================

    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string AddressNote { get; set; }
        public string Note { get; set; }
        /// <summary>Not columns: summed over the customer's orders for the list.</summary>
        public int OrderCount { get; set; }
        public decimal TotalSpent { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class Area
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
    }

    public class DiningTable
    {
        public int Id { get; set; }
        public int AreaId { get; set; }
        public string AreaName { get; set; }
        public string Name { get; set; }
        public int Capacity { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    // ================================================================
    // Ödeme / stok / kasa
    // ================================================================

    public class Payment
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public decimal Amount { get; set; }
        public string Method { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class StockMovement
    {
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }         // + giriş, - çıkış
        public string Type { get; set; }
        public string Note { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class CashMovement
    {
        public string Type { get; set; }              // Açılış, Giriş, Çıkış
        public decimal Amount { get; set; }
        public string Description { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class AppNotification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Kind { get; set; }              // info, warning, success, online
        public DateTime CreatedAt { get; set; }
    }

    // ================================================================
    // Mutfak / müşteri ekranı
    // ================================================================

    /// <summary>Mutfak ekranında bir siparişin henüz bitmemiş kalemleri.</summary>
    public class KitchenTicket
    {
        public Order Order { get; set; }
        /// <summary>
        /// Starts as an empty list so lines can be added without a null check.
        /// </summary>
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        public DateTime FirstSent { get; set; }
    }

    /// <summary>Müşteri ekranına giden adisyon özeti.</summary>
    public class DisplayOrder
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        /// <summary>
        /// When built through From, holds the non-cancelled lines; complimentary lines stay and
        /// show with LineTotal 0.
        /// </summary>
        public List<OrderItem> Lines { get; set; }
        public decimal Discount { get; set; }
        public decimal Paid { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Clamped like Order.Remaining, which matters here because Total goes negative when the
        /// discount exceeds the line sum.
        /// </summary>
        public decimal Remaining => Math.Max(0, Total - Paid);

        /// <summary>Cancelled lines are left out; the total is the lines less the discount.</summary>
        public static DisplayOrder From(string title, string subtitle, IEnumerable<OrderItem> items, decimal discount, decimal paid)
        {
            // Materialised once, so Lines and the Total sum share one snapshot and the source is
            // enumerated a single time. Dropping cancelled lines changes what is listed, not the
            // sum, since their LineTotal is already 0.
            var list = items.Where(i => i.Status != ItemStatus.Iptal).ToList();
            return new DisplayOrder { Title = title, Subtitle = subtitle, Lines = list, Discount = discount, Paid = paid, Total = list.Sum(i => i.LineTotal) - discount };
        }
    }
}

/*
 * Handles take-away and delivery orders after they are placed: listing them for the board and for
 * each courier, assigning couriers, moving the delivery status on and collecting payment on
 * delivery. Every change runs in Db.Tx and touches the delivery and orders topics among others.
 * Integrations are notified only after Deliver's transaction commits, and kitchen printing happens
 * only after Create's transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services.Integrations;

namespace TorraLia.Services
{
    /// <summary>Paket servis / gel-al / online teslimat akışı ve kurye işlemleri.</summary>
    public static class DeliveryService
    {
        /// <summary>Teslimat panosu: açık paket, gel-al ve onaylanmış online siparişler ile bugün kapananlar.</summary>
        public static List<Order> Board()
            => Db.Query<Order>(OrderService.OrderSql + @" WHERE OrderType IN (2,3,4) AND Status<>3 AND DeliveryStatus<>0
                AND (Status=0 OR ISNULL(DeliveredAt,ClosedAt) >= CAST(GETDATE() AS DATE)) ORDER BY CreatedAt", null);

        /// <summary>Kurye ekranını gören (kurye yönetimi yetkisi olmayan) aktif kullanıcılar.</summary>
        public static List<User> Couriers()
            => Session.ActiveUsers().Where(u =>
            {
                // Users who can manage couriers are left out, even when they also hold the courier
                // permission.
                var p = Perm.Parse(u.Permissions);
                return p.Contains(Perm.Courier) && !p.Contains(Perm.CourierManage);
            }).ToList();

        /// <summary>Kurye → üzerindeki açık teslimat sayısı (boştaki kuryeler listede yok).</summary>
        public static Dictionary<int, int> ActiveCountByCourier()
            => Db.Table("SELECT CourierId, COUNT(*) FROM Orders WHERE Status=0 AND CourierId IS NOT NULL AND DeliveryStatus IN (1,2,3) GROUP BY CourierId", null)
                .Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r[0]), r => Convert.ToInt32(r[1]));

        /// <summary>Kurye ata; null kuryeyi kaldırır.</summary>
        public static void AssignCourier(int orderId, int? courierId)
        {
            Db.Tx(s =>
            {
                // A null courierId is sent as a NULL typed from int?, which clears the assignment.
                s.Exec("UPDATE Orders SET CourierId=@courierId WHERE Id=@orderId", new { courierId, orderId });
                string name = courierId == null ? "kurye kaldırıldı" : s.Scalar<string>("SELECT FullName FROM Users WHERE Id=@courierId", new { courierId });
                Audit.Log(s, "Kurye Atama", $"Sipariş #{orderId} → {name}");
                Db.Touch(s, "delivery", "orders");
            });
        }

        public static void SetStatus(int orderId, DeliveryStatus st)
        {
            Db.Tx(s =>
            {
                // Status 3 stamps DispatchedAt and status 4 stamps DeliveredAt. Any other status
                // leaves both times as they were, so moving back to an earlier status does not
                // clear them.
                s.Exec(@"UPDATE Orders SET DeliveryStatus=@st, DispatchedAt = CASE WHEN @st = 3 THEN GETDATE() ELSE DispatchedAt END,
                         DeliveredAt = CASE WHEN @st = 4 THEN GETDATE() ELSE DeliveredAt END WHERE Id=@orderId", new { st = (int)st, orderId });
                Db.Touch(s, "delivery", "orders", "online");
            });
        }

        /// <summary>Teslim et: kalan tutar verilen yöntemle tahsil edilir, ödemesi tamamlanan sipariş kapanır.</summary>
        public static void Deliver(int orderId, string paymentMethod)
        {
            Db.Tx(s =>
            {
                // The order is read inside the transaction, so Remaining reflects payments already
                // made. When Remaining is zero or less, no payment is inserted.
                var o = OrderService.Get(s, orderId);
                if (o.Remaining > 0)
                {
                    s.Exec("INSERT INTO Payments(OrderId, Amount, Method, UserId, Note) VALUES(@orderId,@amount,@paymentMethod,@u,@note)",
                        new { orderId, amount = o.Remaining, paymentMethod, u = Session.UserId, note = "Teslimatta tahsil" });
                }
                s.Exec("UPDATE Orders SET DeliveryStatus=4, DeliveredAt=GETDATE() WHERE Id=@orderId", new { orderId });
                // Re-read after the payment insert so that Paid includes it.
                o = OrderService.Get(s, orderId);
                // teslim edilmiş siparişler ödemeyle birlikte kapanır
                if (o.Total - o.Paid <= 0.009m)
                {
                    // The order closes when less than a cent remains. For example, Total 100.00
                    // and Paid 99.995 leaves 0.005, which is within 0.009. Its items in statuses 0
                    // to 3 move to status 4 at the same time.
                    s.Exec("UPDATE Orders SET Status=1, ClosedAt=GETDATE(), BillRequested=0 WHERE Id=@orderId", new { orderId });
                    s.Exec("UPDATE OrderItems SET Status=4 WHERE OrderId=@orderId AND Status IN (0,1,2,3)", new { orderId });
                }
                Db.Touch(s, "tables", "orders", "kitchen", "delivery");
            });
            // Runs after the commit, and runs even when the order stays open because payment is
            // still short.
            IntegrationHub.NotifyStatus(orderId, DeliveryStatus.Teslim);
        }

        /// <summary>Kuryenin açık teslimatları ve bugün teslim ettikleri.</summary>
        public static List<Order> ForCourier(int courierId)
            => Db.Query<Order>(OrderService.OrderSql + @" WHERE CourierId=@courierId AND Status<>3
                AND (Status=0 OR ISNULL(DeliveredAt,ClosedAt) >= CAST(GETDATE() AS DATE)) ORDER BY Status, CreatedAt", new { courierId });

        /// <summary>Yeni paket / gel-al siparişi; teslimat ücreti ayrı satır olarak eklenir. Dönüş: sipariş ID.</summary>
        public static int Create(OrderType type, Customer c, List<OrderItem> items, string note, string paymentHint, decimal deliveryFee)
        {
            var id = Db.Tx(s =>
            {
                // nothing for the kitchen: the order is ready at once
                var ds = items.Any(i => i.SendToKitchen) ? DeliveryStatus.Hazirlaniyor : DeliveryStatus.Hazir;
                // The delivery status chosen above is stored on the new order. The null and 0
                // arguments leave it without a table.
                int oid = OrderService.CreateOrder(s, type, null, 0, c, null, null, note, paymentHint, false, ds);
                var lines = items.ToList();
                // The fee goes only into the copied list, as a line with ProductId 0 and VAT 10,
                // so the caller's list and the kitchen print never contain it.
                if (deliveryFee > 0)
                    lines.Add(new OrderItem { ProductId = 0, ProductName = "Paket Servis Ücreti", Quantity = 1, UnitPrice = deliveryFee, VatRate = 10, SendToKitchen = false });
                OrderService.InsertItems(s, oid, lines);
                Db.Touch(s, "delivery", "kitchen", "orders");
                return oid;
            });
            // Kitchen printing gets the original items and happens only after the commit, so a
            // failed transaction prints nothing.
            PrintService.AutoKitchen(id, items);
            return id;
        }
    }
}

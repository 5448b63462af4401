using System;
using System.Collections.Generic;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Mutfak ekranı: açık siparişlerin mutfak fişleri, ürün durumu, hazır / geri çağırma.</summary>
    public static class KitchenService
    {
        /// <summary>Her açık sipariş için bir fiş: mutfakta veya hazırlanıyor durumundaki kalemler, en eski önce.</summary>
        public static List<KitchenTicket> ActiveTickets()
        {
            using (var s = Db.Open())
            {
                // Online orders still awaiting approval already hold kitchen items, but they are
                // not cooked until accepted.
                var items = s.Query<OrderItem>(
                    @"SELECT i.* FROM OrderItems i JOIN Orders o ON o.Id = i.OrderId
                      WHERE o.Status = 0 AND i.SendToKitchen = 1 AND i.Status IN (1,2) AND NOT (o.OrderType = 4 AND o.DeliveryStatus = 0)
                      ORDER BY i.SentAt, i.Id", null);
                var orders = s.Query<Order>(OrderService.OrderSql +
                    @" v WHERE v.Status = 0 AND NOT (v.OrderType = 4 AND v.DeliveryStatus = 0)
                       AND EXISTS (SELECT 1 FROM OrderItems i WHERE i.OrderId = v.Id AND i.SendToKitchen = 1 AND i.Status IN (1,2))", null)
                    .ToDictionary(o => o.Id);
                return items.GroupBy(i => i.OrderId)
                    .Where(g => orders.ContainsKey(g.Key))
                    .Select(g => new KitchenTicket
                    {
                        Order = orders[g.Key],
                        Items = g.ToList(),
                        FirstSent = g.Min(i => i.SentAt) ?? orders[g.Key].CreatedAt
                    })
                    .OrderBy(t => t.FirstSent)
                    .ToList();
            }
        }

        /// <summary>Tek kalemin durumunu değiştir; Hazır olunca hazır olma saati yazılır.</summary>
        public static void SetItemStatus(int itemId, ItemStatus st)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE OrderItems SET Status=@st, ReadyAt = CASE WHEN @st = 3 THEN GETDATE() ELSE ReadyAt END WHERE Id=@itemId AND Status<>9",
                    new { st = (int)st, itemId });
                int orderId = s.Scalar<int>("SELECT OrderId FROM OrderItems WHERE Id=@itemId", new { itemId });
                OrderReady(s, orderId);
                Db.Touch(s, "kitchen", "tables", "delivery");
            });
        }

        /// <summary>"Başla": siparişin bekleyen mutfak kalemleri hazırlanıyor durumuna geçer.</summary>
        public static void StartOrder(int orderId)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE OrderItems SET Status=2 WHERE OrderId=@orderId AND Status=1 AND SendToKitchen=1", new { orderId });
                Db.Touch(s, "kitchen");
            });
        }

        /// <summary>"TÜMÜ HAZIR": siparişin açık mutfak kalemlerinin hepsi hazır.</summary>
        public static void BumpOrder(int orderId)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE OrderItems SET Status=3, ReadyAt=GETDATE() WHERE OrderId=@orderId AND Status IN (1,2) AND SendToKitchen=1", new { orderId });
                OrderReady(s, orderId);
                Db.Touch(s, "kitchen", "tables", "delivery");
            });
        }

        /// <summary>Son 2 saatte hazırlanan kalemler (geri çağırmak için), en yeni önce.</summary>
        public static List<OrderItem> RecentlyReady()
            => Db.Query<OrderItem>(
                @"SELECT TOP 200 * FROM OrderItems WHERE SendToKitchen=1 AND Status IN (3,4) AND ReadyAt >= DATEADD(HOUR,-2,GETDATE())
                  ORDER BY ReadyAt DESC", null);

        /// <summary>Hazır/servis edilmiş kalemi tekrar mutfak ekranına al.</summary>
        public static void Recall(int itemId)
        {
            Db.Tx(s =>
            {
                if (s.Exec("UPDATE OrderItems SET Status=1, ReadyAt=NULL WHERE Id=@itemId AND Status IN (3,4)", new { itemId }) == 0) return;
                // a parcel waiting for its courier goes back to preparing
                s.Exec(@"UPDATE Orders SET DeliveryStatus=1 WHERE Id=(SELECT OrderId FROM OrderItems WHERE Id=@itemId)
                         AND OrderType<>1 AND DeliveryStatus=2", new { itemId });
                Audit.Log(s, "Mutfak Geri Çağırma", "Kalem #" + itemId);
                Db.Touch(s, "kitchen", "tables", "delivery");
            });
        }

        /// <summary>Siparişte mutfakta bekleyen kalem kalmadıysa masa dışı sipariş "Hazır"a geçer.</summary>
        private static void OrderReady(DbSession s, int orderId)
        {
            if (s.Scalar<int>("SELECT COUNT(*) FROM OrderItems WHERE OrderId=@orderId AND SendToKitchen=1 AND Status IN (1,2)", new { orderId }) > 0) return;
            s.Exec("UPDATE Orders SET DeliveryStatus=2 WHERE Id=@orderId AND OrderType<>1 AND DeliveryStatus=1", new { orderId });
        }
    }
}

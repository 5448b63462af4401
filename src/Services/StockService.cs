/*
 * Changes product stock inside a caller's database session, writing a StockMovements row for each
 * change. It raises a notification when stock first drops into the critical level. Manual and
 * Count each open their own transaction through Db.Tx and route through Apply, with Count turning
 * a counted quantity into a delta.
 */
using System;
using System.Collections.Generic;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    public static class StockService
    {
        /// <summary>Stok hareketi kaydı ile birlikte miktarı düzeltir</summary>
        public static void Apply(DbSession s, int productId, decimal delta, string type, string note, int? orderId = null)
        {
            // Only products with TrackStock=1 are updated; for any other product, or an unknown
            // Id, nothing is logged, notified or touched.
            int rows = s.Exec("UPDATE Products SET StockQty = StockQty + @delta WHERE Id=@productId AND TrackStock=1", new { delta, productId });
            if (rows == 0) return;
            LogOnly(s, productId, delta, type, note, orderId);
            var p = s.First<Product>("SELECT Name, StockQty, CriticalStock FROM Products WHERE Id=@productId", new { productId });
            // Fires only on the step that crosses the threshold. With CriticalStock 5, stock 7 and
            // delta -3, the new 4 is at or below 5 while the previous 7 was above it, so it
            // notifies. A further -1 stays silent because the previous 4 was not above 5.
            if (delta < 0 && p != null && p.StockQty <= p.CriticalStock && p.StockQty - delta > p.CriticalStock)
                Sync.Notify(s, "Kritik Stok", $"{p.Name} kritik seviyede: {p.StockQty:0.##}", null, "Yönetici,Müdür", "warning");
            Db.Touch(s, "stock");
        }

        public static void LogOnly(DbSession s, int productId, decimal qty, string type, string note, int? orderId = null)
        {
            s.Exec("INSERT INTO StockMovements(ProductId, Quantity, Type, Note, UserId, OrderId) VALUES(@productId,@qty,@type,@note,@u,@orderId)",
                new { productId, qty, type, note, u = Session.UserId, orderId });
        }

        /// <summary>Manuel stok girişi/çıkışı (sipariş olmadan)</summary>
        public static void Manual(int productId, decimal delta, string type, string note)
        {
            Db.Tx(s =>
            {
                Apply(s, productId, delta, type, note);
                Db.Touch(s, "products");
            });
        }

        /// <summary>Sayımda bulunan gerçek miktarı yansıt</summary>
        public static void Count(int productId, decimal actual, string note)
        {
            Db.Tx(s =>
            {
                // Example: StockQty 12 and a count of 10 apply a delta of -2, logged with type
                // "Sayım".
                var current = s.Scalar<decimal>("SELECT StockQty FROM Products WHERE Id=@productId", new { productId });
                Apply(s, productId, actual - current, "Sayım", note);
                Db.Touch(s, "products");
            });
        }

        public static List<Product> StockProducts() =>
            Db.Query<Product>("SELECT p.*, c.Name AS CategoryName FROM Products p JOIN Categories c ON c.Id=p.CategoryId WHERE p.TrackStock=1 ORDER BY c.SortOrder, p.Name", null);

        public static List<StockMovement> Movements(DateTime from, DateTime to, int? productId = null) =>
            Db.Query<StockMovement>(@"SELECT TOP 2000 m.*, p.Name AS ProductName, u.FullName AS UserName FROM StockMovements m
                JOIN Products p ON p.Id=m.ProductId LEFT JOIN Users u ON u.Id=m.UserId
                WHERE m.CreatedAt >= @from AND m.CreatedAt < @to AND (@productId IS NULL OR m.ProductId=@productId)
                ORDER BY m.Id DESC", new { from, to, productId });
    }
}

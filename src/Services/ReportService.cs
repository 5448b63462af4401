/*
 * Runs the sales reports over a half-open time range, with from inclusive and to exclusive. Order
 * figures use closed orders (Status=1) filtered by ClosedAt, while payment, cancellation and item
 * figures filter on their own CreatedAt, so different methods can disagree for the same range.
 * Chart methods return label/amount pairs, with ByHour and ByDay padding empty slots with zero.
 * Grid methods return DataTables whose column aliases become the column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TorraLia.Data;

namespace TorraLia.Services
{
    public static class ReportService
    {
        /// <summary>Seçili aralık için özet sayılar.</summary>
        public static SalesSummary Summary(DateTime from, DateTime to)
        {
            using (var s = Db.Open())
            {
                // Total is the amount after discount, so Gross adds Discount back: Total 90 with
                // Discount 10 counts as Gross 100 and Net 90. ISNULL turns an empty range into
                // zeros, because Convert would throw on DBNull.
                var r = s.Table(@"SELECT COUNT(*) Cnt, ISNULL(SUM(Total + Discount),0) Gross, ISNULL(SUM(Discount),0) Disc, ISNULL(SUM(Total),0) Net, ISNULL(SUM(GuestCount),0) Guests
                                   FROM vOrders WHERE Status=1 AND ClosedAt >= @from AND ClosedAt < @to", new { from, to }).Rows[0];
                return new SalesSummary
                {
                    OrderCount = Convert.ToInt32(r["Cnt"]),
                    Gross = Convert.ToDecimal(r["Gross"]),
                    Discount = Convert.ToDecimal(r["Disc"]),
                    Net = Convert.ToDecimal(r["Net"]),
                    GuestCount = Convert.ToInt32(r["Guests"]),
                    Collected = s.Scalar<decimal>("SELECT ISNULL(SUM(Amount),0) FROM Payments WHERE CreatedAt >= @from AND CreatedAt < @to", new { from, to }),
                    CancelledAmount = s.Scalar<decimal>("SELECT ISNULL(SUM(Quantity*UnitPrice),0) FROM OrderItems WHERE Status=9 AND CreatedAt >= @from AND CreatedAt < @to", new { from, to }),
                    Complimentary = s.Scalar<decimal>("SELECT ISNULL(SUM(Quantity*UnitPrice),0) FROM OrderItems WHERE IsComplimentary=1 AND Status<>9 AND CreatedAt >= @from AND CreatedAt < @to", new { from, to }),
                    OpenAmount = s.Scalar<decimal>("SELECT ISNULL(SUM(Total-Paid),0) FROM vOrders WHERE Status=0", null)
                };
            }
        }

        public static List<KeyValuePair<string, decimal>> ByPaymentMethod(DateTime from, DateTime to)
        {
            return Pairs(Db.Table("SELECT Method, SUM(Amount) FROM Payments WHERE CreatedAt >= @from AND CreatedAt < @to GROUP BY Method ORDER BY 2 DESC", new { from, to }));
        }

        public static List<KeyValuePair<string, decimal>> ByHour(DateTime from, DateTime to)
        {
            var dict = Db.Table("SELECT DATEPART(HOUR, CreatedAt), SUM(Amount) FROM Payments WHERE CreatedAt >= @from AND CreatedAt < @to GROUP BY DATEPART(HOUR, CreatedAt)", new { from, to })
                .Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r[0]), r => Convert.ToDecimal(r[1]));
            var list = new List<KeyValuePair<string, decimal>>();
            // Hours 8 to 23 are always listed, with zero when empty. Hours before 8 are appended
            // after 23 only if they had payments, so a payment at 01:30 adds "01" after "23".
            for (int h = 8; h <= 23; h++) list.Add(new KeyValuePair<string, decimal>(h.ToString("00"), dict.TryGetValue(h, out var v) ? v : 0));
            foreach (var h in dict.Keys.Where(k => k < 8).OrderBy(k => k))
                list.Add(new KeyValuePair<string, decimal>(h.ToString("00"), dict[h]));
            return list;
        }

        public static List<KeyValuePair<string, decimal>> ByDay(DateTime from, DateTime to)
        {
            var dict = Db.Table("SELECT CAST(CreatedAt AS DATE), SUM(Amount) FROM Payments WHERE CreatedAt >= @from AND CreatedAt < @to GROUP BY CAST(CreatedAt AS DATE)", new { from, to })
                .Rows.Cast<DataRow>().ToDictionary(r => (DateTime)r[0], r => Convert.ToDecimal(r[1]));
            var list = new List<KeyValuePair<string, decimal>>();
            // Adds one entry per calendar day while the day start is before to, capped at 62. For
            // example, day 1 00:00 to day 4 00:00 yields three entries. The lookup matches because
            // CAST AS DATE comes back as a midnight DateTime.
            for (var d = from.Date; d < to && list.Count < 62; d = d.AddDays(1))
                list.Add(new KeyValuePair<string, decimal>(d.ToString("dd.MM"), dict.TryGetValue(d, out var v) ? v : 0));
            return list;
        }

        /// <summary>
        /// Lists the top 50 product names by amount. Cancelled and complimentary items are left
        /// out, and the range applies to the order's ClosedAt rather than the item's time.
        /// </summary>
        public static DataTable TopProducts(DateTime from, DateTime to) => Db.Table(@"
            SELECT TOP 50 i.ProductName AS [Ürün], SUM(i.Quantity) AS [Miktar], SUM(i.Quantity*i.UnitPrice) AS [Tutar]
            FROM OrderItems i JOIN Orders o ON o.Id=i.OrderId
            WHERE o.Status=1 AND i.Status<>9 AND i.IsComplimentary=0 AND o.ClosedAt >= @from AND o.ClosedAt < @to
            GROUP BY i.ProductName ORDER BY 3 DESC", new { from, to });

        /// <summary>
        /// Items whose product or category does not join end up in the NULL group, which gets the
        /// ISNULL fallback label.
        /// </summary>
        public static DataTable ByCategory(DateTime from, DateTime to) => Db.Table(@"
            SELECT ISNULL(c.Name, N'Diğer') AS [Kategori], SUM(i.Quantity) AS [Miktar], SUM(i.Quantity*i.UnitPrice) AS [Tutar]
            FROM OrderItems i JOIN Orders o ON o.Id=i.OrderId LEFT JOIN Products p ON p.Id=i.ProductId LEFT JOIN Categories c ON c.Id=p.CategoryId
            WHERE o.Status=1 AND i.Status<>9 AND i.IsComplimentary=0 AND o.ClosedAt >= @from AND o.ClosedAt < @to
            GROUP BY c.Name ORDER BY 3 DESC", new { from, to });

        /// <summary>
        /// Orders without a waiter share one NULL group, shown under the fallback label.
        /// </summary>
        public static DataTable ByWaiter(DateTime from, DateTime to) => Db.Table(@"
            SELECT ISNULL(WaiterName, N'(Paket / Online)') AS [Personel], COUNT(*) AS [Sipariş], SUM(GuestCount) AS [Kişi], SUM(Total) AS [Ciro]
            FROM vOrders WHERE Status=1 AND ClosedAt >= @from AND ClosedAt < @to GROUP BY WaiterName ORDER BY 4 DESC", new { from, to });

        /// <summary>
        /// The CASE is repeated in GROUP BY because SQL Server cannot group by a select-list alias,
        /// so both copies must change together.
        /// </summary>
        public static DataTable ByOrderType(DateTime from, DateTime to) => Db.Table(@"
            SELECT CASE OrderType WHEN 1 THEN N'Masa' WHEN 2 THEN N'Paket Servis' WHEN 3 THEN N'Gel-Al' ELSE ISNULL(Platform, N'Online') END AS [Tür],
                   COUNT(*) AS [Sipariş], SUM(Total) AS [Ciro]
            FROM vOrders WHERE Status=1 AND ClosedAt >= @from AND ClosedAt < @to
            GROUP BY CASE OrderType WHEN 1 THEN N'Masa' WHEN 2 THEN N'Paket Servis' WHEN 3 THEN N'Gel-Al' ELSE ISNULL(Platform, N'Online') END ORDER BY 3 DESC", new { from, to });

        public static DataTable Cancellations(DateTime from, DateTime to) => Db.Table(@"
            SELECT i.CreatedAt AS [Tarih], i.ProductName AS [Ürün], i.Quantity AS [Miktar], i.Quantity*i.UnitPrice AS [Tutar], i.CancelReason AS [Neden], u.FullName AS [İptal Eden]
            FROM OrderItems i LEFT JOIN Users u ON u.Id=i.CancelledBy WHERE i.Status=9 AND i.CreatedAt >= @from AND i.CreatedAt < @to ORDER BY i.Id DESC", new { from, to });

        /// <summary>
        /// Filters by CreatedAt rather than ClosedAt, so open orders created in the range are
        /// listed; rows with Status=3 are excluded.
        /// </summary>
        public static DataTable Orders(DateTime from, DateTime to) => Db.Table(@"
            SELECT Id AS [No], OrderNo AS [Günlük No], CreatedAt AS [Açılış], ClosedAt AS [Kapanış],
                   CASE OrderType WHEN 1 THEN N'Masa' WHEN 2 THEN N'Paket' WHEN 3 THEN N'Gel-Al' ELSE ISNULL(Platform, N'Online') END AS [Tür],
                   ISNULL(TableName, CustomerName) AS [Masa/Müşteri], WaiterName AS [Garson],
                   CASE Status WHEN 0 THEN N'Açık' WHEN 1 THEN N'Kapalı' WHEN 2 THEN N'İptal' ELSE N'Birleşti' END AS [Durum],
                   Discount AS [İndirim], Total AS [Tutar], Paid AS [Ödenen]
            FROM vOrders WHERE CreatedAt >= @from AND CreatedAt < @to AND Status<>3 ORDER BY Id DESC", new { from, to });

        /// <summary>
        /// Returns only the newest 2000 entries in the range.
        /// </summary>
        public static DataTable ActivityLog(DateTime from, DateTime to) => Db.Table(@"
            SELECT TOP 2000 a.CreatedAt AS [Tarih], u.FullName AS [Kullanıcı], a.Terminal AS [Terminal], a.Action AS [İşlem], a.Detail AS [Detay]
            FROM ActivityLog a LEFT JOIN Users u ON u.Id=a.UserId WHERE a.CreatedAt >= @from AND a.CreatedAt < @to ORDER BY a.Id DESC", new { from, to });

        /// <summary>
        /// Reads column 0 as the label and column 1 as the amount by position, because the feeding
        /// queries leave SUM unnamed.
        /// </summary>
        static List<KeyValuePair<string, decimal>> Pairs(DataTable dt) =>
            dt.Rows.Cast<DataRow>().Select(r => new KeyValuePair<string, decimal>(Convert.ToString(r[0]), Convert.ToDecimal(r[1]))).ToList();
    }
}

/*
 * Integration tests that write rows straight into the tables through Fixture, then check the
 * stock, cash and report services against totals worked out by hand. KnownDay builds one random
 * far-off day with two closed orders and their payments, so each report test sums only its own
 * rows. Every test calls TestDb.Use first, directly or through KnownDay, so the database exists
 * before Fixture runs any SQL. The expected values follow from the KnownDay data: gross 160,
 * discount 10, and net and collected 150.
 */
using System;
using System.Data;
using System.Linq;
using TorraLia.Data;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    /// <summary>Rows written straight into the tables, on days far from now so other tests' data stays out.</summary>
    static class Fixture
    {
        /// <summary>
        /// Seeded from a new Guid's hash so that separate test runs draw different days instead of
        /// repeating one fixed sequence.
        /// </summary>
        static readonly Random Rnd = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Picks one of 20000 days after a fixed far-future start, so two KnownDay instances clash
        /// only if they draw the same offset.
        /// </summary>
        public static DateTime NewDay() => new DateTime(2090, 1, 1).AddDays(Rnd.Next(20000));
        /// <summary>
        /// Eight hex characters of a Guid, added to names so the lookups in assertions match only
        /// this test's products and categories.
        /// </summary>
        public static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);

        public static int Category(string name) =>
            Db.Scalar<int>("INSERT INTO Categories(Name) OUTPUT INSERTED.Id VALUES(@name)", new { name });

        public static int Product(int cat, string name, decimal price, decimal vat, bool kitchen = true, bool track = false, decimal qty = 0) =>
            Db.Scalar<int>(@"INSERT INTO Products(CategoryId, Name, Price, VatRate, SendToKitchen, TrackStock, StockQty)
                OUTPUT INSERTED.Id VALUES(@cat,@name,@price,@vat,@kitchen,@track,@qty)", new { cat, name, price, vat, kitchen, track, qty });

        /// <summary>
        /// OrderNo is always 1. Type 1 gets the lowest DiningTables Id as its table, and other
        /// types get none. A closed order gets Status 1 and a ClosedAt equal to its creation time;
        /// an open one gets Status 0 and no ClosedAt.
        /// </summary>
        public static int Order(int type, int? waiter, int guests, decimal discount, DateTime at, bool closed, string note = null) =>
            Db.Scalar<int>(@"INSERT INTO Orders(OrderNo, OrderType, TableId, WaiterId, Status, GuestCount, Discount, Note, CreatedAt, ClosedAt)
                OUTPUT INSERTED.Id VALUES(1,@type,@table,@waiter,@status,@guests,@discount,@note,@at,@closedAt)",
                new { type, table = type == 1 ? Db.Scalar<int?>("SELECT MIN(Id) FROM DiningTables", null) : null, waiter,
                      status = closed ? 1 : 0, guests, discount, note, at, closedAt = closed ? at : (DateTime?)null });

        /// <summary>
        /// Status 9 is the value KnownDay uses for a cancelled line with a CancelReason, and comp
        /// marks a line given free.
        /// </summary>
        public static void Item(int order, int product, string name, decimal qty, decimal price, decimal vat, DateTime at,
            int status = 0, bool comp = false, bool kitchen = true, string note = null, string reason = null) =>
            Db.Exec(@"INSERT INTO OrderItems(OrderId, ProductId, ProductName, Quantity, UnitPrice, VatRate, Status, IsComplimentary, SendToKitchen, Note, CancelReason, CreatedAt)
                VALUES(@order,@product,@name,@qty,@price,@vat,@status,@comp,@kitchen,@note,@reason,@at)",
                new { order, product, name, qty, price, vat, status, comp, kitchen, note, reason, at });

        /// <summary>
        /// Payments are stored under UserId 0 with the time given, and the hourly and
        /// payment-method reports group them by that time and method.
        /// </summary>
        public static void Pay(int order, decimal amount, string method, DateTime at) =>
            Db.Exec("INSERT INTO Payments(OrderId, Amount, Method, UserId, CreatedAt) VALUES(@order,@amount,@method,0,@at)", new { order, amount, method, at });
    }

    /// <summary>
    /// A day with two closed orders. Table order: 2 × X at 50 (VAT 10), 1 × Y at 30 (VAT 20), one X on the house,
    /// one Y cancelled, discount 10, 2 guests: total 120, paid 100 cash at 12:30 and 20 by card at 13:10.
    /// Delivery order: 1 × Y, total 30, paid by card at 20:00.
    /// </summary>
    class KnownDay
    {
        public readonly DateTime Day = Fixture.NewDay();
        public readonly string X, Y, Cat, Waiter;
        public readonly int TableOrder, DeliveryOrder;

        /// <summary>
        /// Table gross is 2×50 + 30 = 130, less the discount of 10 = 120, which matches its
        /// payments of 100 + 20. The free X (50) and the cancelled Y (30) stay out of gross. Adding
        /// the delivery's 30 gives a gross of 160 and net and collected of 150.
        /// </summary>
        public KnownDay()
        {
            TestDb.Use();
            var tag = Fixture.Tag();
            X = "Köfte " + tag; Y = "Ayran " + tag; Cat = "Kategori " + tag;
            int cat = Fixture.Category(Cat), x = Fixture.Product(cat, X, 50, 10), y = Fixture.Product(cat, Y, 30, 20);
            // The first user by Id serves as waiter, and ReportTablesForADay expects its FullName
            // in the waiter table.
            var w = Db.First<Models.User>("SELECT TOP 1 * FROM Users ORDER BY Id", null);
            Waiter = w.FullName;
            DateTime noon = Day.AddHours(12).AddMinutes(30), evening = Day.AddHours(20);
            TableOrder = Fixture.Order(1, w.Id, 2, 10, noon, true);
            Fixture.Item(TableOrder, x, X, 2, 50, 10, noon);
            Fixture.Item(TableOrder, y, Y, 1, 30, 20, noon);
            Fixture.Item(TableOrder, x, X, 1, 50, 10, noon, comp: true);
            Fixture.Item(TableOrder, y, Y, 1, 30, 20, noon, status: 9, reason: "Müşteri vazgeçti");
            Fixture.Pay(TableOrder, 100, "Nakit", noon);
            Fixture.Pay(TableOrder, 20, "Kredi Kartı", Day.AddHours(13).AddMinutes(10));
            DeliveryOrder = Fixture.Order(2, null, 0, 0, evening, true);
            Fixture.Item(DeliveryOrder, y, Y, 1, 30, 20, evening);
            Fixture.Pay(DeliveryOrder, 30, "Kredi Kartı", evening);
        }

        /// <summary>Records the movement as the cash page does, then moves it onto the day.</summary>
        public void Cash(string type, decimal amount)
        {
            // A unique description lets the UPDATE below find exactly this movement.
            var desc = "Test " + Fixture.Tag();
            CashService.Add(type, amount, desc);
            // Moves the movement to 09:00 on Day so that a summary over Day picks it up together
            // with the KnownDay orders.
            Db.Exec("UPDATE CashMovements SET CreatedAt=@at WHERE Description=@desc", new { at = Day.AddHours(9), desc });
        }
    }

    public class StockCashReportTests
    {
        [Fact]
        public void StockReceivedWrittenOffAndCountedMoveQtyAndRecordType()
        {
            TestDb.Use();
            var tag = Fixture.Tag();
            int cat = Fixture.Category("Stok " + tag);
            int id = Fixture.Product(cat, "Un " + tag, 10, 10, track: true, qty: 10);
            // The untracked product starts at the same 10, so the assertion below shows that
            // Manual leaves it unchanged.
            int untracked = Fixture.Product(cat, "Su " + tag, 10, 10, track: false, qty: 10);

            StockService.Manual(id, 5, "Giriş", "Tedarikçi girişi");
            StockService.Manual(id, -2, "Fire", "Fire");
            // Stock is 10 + 5 − 2 = 13 at this point, so counting 9 should record a Sayım movement
            // of 9 − 13 = −4.
            StockService.Count(id, 9, "Sayım: 13 → 9");
            StockService.Manual(untracked, 5, "Giriş", "");

            decimal Qty(int p) => Db.Scalar<decimal>("SELECT StockQty FROM Products WHERE Id=@p", new { p });
            Assert.Equal(9m, Qty(id));
            Assert.Equal(10m, Qty(untracked));
            DateTime from = DateTime.Now.AddDays(-1), to = DateTime.Now.AddDays(1);
            // Reverse turns the list into call order, so the assertion expects Movements to return
            // the newest movement first.
            var moves = StockService.Movements(from, to, id).Select(m => (m.Type, m.Quantity)).Reverse();
            Assert.Equal(new[] { ("Giriş", 5m), ("Fire", -2m), ("Sayım", -4m) }, moves);
            Assert.Empty(StockService.Movements(from, to, untracked));
            Assert.Contains(StockService.StockProducts(), p => p.Id == id && p.CategoryName == "Stok " + tag);
        }

        [Fact]
        public void CashSummaryExpectsOpeningPlusCashSalesPlusInMinusOut()
        {
            var k = new KnownDay();
            k.Cash("Açılış", 500); k.Cash("Giriş", 40); k.Cash("Çıkış", 70);

            // Expected cash is 500 opening + 100 cash payment + 40 in − 70 out = 570. The card
            // payments of 20 and 30 count only in TotalSales, 150.
            var s = CashService.Summary(k.Day, k.Day.AddDays(1));
            Assert.Equal((500m, 100m, 40m, 70m, 570m), (s.Opening, s.CashSales, s.CashIn, s.CashOut, s.ExpectedCash));
            Assert.Equal(150m, s.TotalSales);
            // Three movements, the ones added above; the day range keeps other tests' cash
            // movements out.
            Assert.Equal(3, CashService.Movements(k.Day, k.Day.AddDays(1)).Count);
        }

        [Fact]
        public void SummaryAndTakingsForADay()
        {
            var k = new KnownDay();
            DateTime from = k.Day, to = k.Day.AddDays(1);

            var s = ReportService.Summary(from, to);
            // There are 2 orders and 2 + 0 guests. Cancelled 30 and complimentary 50 are the Y and
            // X lines kept out of gross, and the average ticket is 150 / 2 = 75.
            Assert.Equal((2, 2, 160m, 10m, 150m, 150m), (s.OrderCount, s.GuestCount, s.Gross, s.Discount, s.Net, s.Collected));
            Assert.Equal((30m, 50m, 75m), (s.CancelledAmount, s.Complimentary, s.AvgTicket));

            Assert.Equal(new[] { ("Nakit", 100m), ("Kredi Kartı", 50m) }, ReportService.ByPaymentMethod(from, to).Select(p => (p.Key, p.Value)));
            var hours = ReportService.ByHour(from, to);
            // ByHour returns 16 hourly entries, zero where nothing was paid. Each payment falls in
            // the hour of its own time, so the 13:10 card payment lands in 13, apart from the
            // 12:30 cash payment.
            Assert.Equal(16, hours.Count);
            Assert.Equal(new[] { ("12", 100m), ("13", 20m), ("20", 30m) }, hours.Where(h => h.Value != 0).Select(h => (h.Key, h.Value)));
            // The range is widened to two days to check that a day without sales still appears,
            // with 0.
            var days = ReportService.ByDay(from, to.AddDays(1));
            Assert.Equal(new[] { (from.ToString("dd.MM"), 150m), (to.ToString("dd.MM"), 0m) }, days.Select(d => (d.Key, d.Value)));
        }

        [Fact]
        public void ReportTablesForADay()
        {
            var k = new KnownDay();
            DateTime from = k.Day, to = k.Day.AddDays(1);
            // Turns every non-string cell into a decimal, so integer and decimal columns both
            // compare equal to the m-suffixed literals below.
            object[][] Rows(DataTable t) => t.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v is string ? v : Convert.ToDecimal(v)).ToArray()).ToArray();

            // X's quantity is 2, not 3, because the free X is left out. Y's 2 units at 60 are the
            // table and delivery lines; the cancelled one is excluded.
            Assert.Equal(new[] { new object[] { k.X, 2m, 100m }, new object[] { k.Y, 2m, 60m } }, Rows(ReportService.TopProducts(from, to)));
            Assert.Equal(new[] { new object[] { k.Cat, 4m, 160m } }, Rows(ReportService.ByCategory(from, to)));
            // The waiter row has 1 order, 2 guests and the discounted 120. The delivery order,
            // which has no waiter, is grouped under its own label.
            Assert.Equal(new[] { new object[] { k.Waiter, 1m, 2m, 120m }, new object[] { "(Paket / Online)", 1m, 0m, 30m } }, Rows(ReportService.ByWaiter(from, to)));
            Assert.Equal(new[] { new object[] { "Masa", 1m, 120m }, new object[] { "Paket Servis", 1m, 30m } }, Rows(ReportService.ByOrderType(from, to)));

            var orders = ReportService.Orders(from, to).Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r["No"]), (string)r["Tür"], (string)r["Durum"], Convert.ToDecimal(r["Tutar"])));
            // The delivery order, created later in the day, is expected first.
            Assert.Equal(new[] { (k.DeliveryOrder, "Paket", "Kapalı", 30m), (k.TableOrder, "Masa", "Kapalı", 120m) }, orders);
            // Only the status 9 line counts as a cancellation: quantity 1 at 30, with its reason.
            var c = ReportService.Cancellations(from, to).Rows.Cast<DataRow>().Single();
            Assert.Equal((k.Y, 1m, 30m, "Müşteri vazgeçti"), ((string)c["Ürün"], Convert.ToDecimal(c["Miktar"]), Convert.ToDecimal(c["Tutar"]), (string)c["Neden"]));
        }
    }
}

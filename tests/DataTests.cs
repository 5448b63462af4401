/*
 * Checks the data layer directly: schema setup, rollback in Tx, the unique key on platform orders,
 * how query results map to properties, and the per-topic version counter. xUnit builds a new
 * instance for each test, so the constructor points every test at the test database. Tag gives
 * names and keys an eight-character random part, so rows left by earlier runs do not collide.
 */
using System;
using System.Data.SqlClient;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class DataTests
    {
        public DataTests() => TestDb.Use();

        static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void SchemaRunTwiceSeedsOnce()
        {
            // Running the database and schema setup again over an existing database must not add a
            // second copy of any seeded row. The seeded admin password must still verify
            // afterwards.
            Schema.EnsureDatabase(AppConfig.Current);
            Schema.EnsureSchema();

            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Users WHERE Username='admin'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Roles WHERE Name=N'Yönetici'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM DiningTables WHERE Name='S-1'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Settings WHERE K='SchemaVersion'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Integrations WHERE Platform='Yemeksepeti'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM SyncVersion WHERE Topic='tables'"));
            Assert.True(Security.Verify("admin", Db.Scalar<string>("SELECT PasswordHash FROM Users WHERE Username='admin'")));
        }

        [Fact]
        public void TxThatThrowsLeavesNothingBehind()
        {
            string name = "Tx-" + Tag();
            long before = Db.Scalar<long>("SELECT Version FROM SyncVersion WHERE Topic='tables'");
            // The insert and the version bump both run inside the transaction before the throw.
            // Both must be rolled back, and Tx must let the original exception through unchanged.
            var ex = Assert.Throws<InvalidOperationException>(() => Db.Tx(s =>
            {
                s.Exec("INSERT INTO Areas(Name, SortOrder) VALUES(@name, 99)", new { name });
                Db.Touch(s, Topics.Tables);
                throw new InvalidOperationException("iptal");
            }));
            Assert.Equal("iptal", ex.Message);
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM Areas WHERE Name=@name", new { name }));
            Assert.Equal(before, Db.Scalar<long>("SELECT Version FROM SyncVersion WHERE Topic='tables'"));
        }

        [Fact]
        public void DuplicatePlatformOrderRaisesTheNumberIntegrationHubCatches()
        {
            string ext = "E-" + Tag();
            int Import() => Db.Tx(s => OrderService.CreateOrder(s, OrderType.Online, null, 0, null, "Yemeksepeti", ext));
            Import();
            // The second import with the same platform and external id fails in the database. SQL
            // Server reports 2601 for a duplicate key in a unique index and 2627 for a unique or
            // primary key constraint, so either number is accepted.
            var ex = Assert.Throws<SqlException>(() => Import());
            Assert.True(ex.Number == 2601 || ex.Number == 2627, "SqlException " + ex.Number);
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE Platform='Yemeksepeti' AND PlatformOrderId=@ext", new { ext }));
        }

        [Fact]
        public void QueryMapsTinyintToEnumsBitToBoolAndNullToNull()
        {
            int id = Db.Tx(s => OrderService.CreateOrder(s, OrderType.Paket, null, 2, null, note: null, prepaid: true, deliveryStatus: DeliveryStatus.Hazir));
            // The raw Status value 3 must read back as ItemStatus.Hazir. The expected total of 50
            // is 2 × 25 from this single row.
            Db.Exec("INSERT INTO OrderItems(OrderId, ProductId, ProductName, Quantity, UnitPrice, Status) VALUES(@id, 1, 'Çay', 2, 25, 3)", new { id });

            var o = OrderService.Get(id);
            Assert.Equal(OrderType.Paket, o.OrderType);
            Assert.Equal(OrderStatus.Acik, o.Status);
            Assert.Equal(DeliveryStatus.Hazir, o.DeliveryStatus);
            Assert.True(o.IsPrepaid);
            Assert.False(o.BillRequested);
            Assert.Null(o.TableId);
            Assert.Null(o.ClosedAt);
            Assert.Null(o.Note);
            Assert.Equal(50m, o.Total);

            var item = Assert.Single(OrderService.GetItems(id));
            Assert.Equal(ItemStatus.Hazir, item.Status);
            Assert.Null(item.ReadyAt);
        }

        [Fact]
        public void TouchBumpsItsTopicVersion()
        {
            string topic = "t-" + Tag();
            // A topic that has no row yet starts at version 1. The second call, made inside a
            // transaction, raises it to 2.
            Db.Touch(topic);
            Assert.Equal(1L, Db.Scalar<long>("SELECT Version FROM SyncVersion WHERE Topic=@topic", new { topic }));
            Db.Tx(s => Db.Touch(s, topic));
            Assert.Equal(2L, Db.Scalar<long>("SELECT Version FROM SyncVersion WHERE Topic=@topic", new { topic }));
        }
    }
}

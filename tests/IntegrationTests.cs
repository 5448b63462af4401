/*
 * Runs online orders end to end against a Python stub of the platform API that each test starts
 * for itself. Tests queue orders on the stub through its underscore endpoints and point a
 * platform's config at it. They then import, accept, reject or report status through
 * IntegrationHub. Fetch does one polling round for one platform, and the stub's /_log endpoint
 * returns the calls it received, so assertions can read headers and bodies back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.Services.Integrations;
using Xunit;

namespace TorraLia.Tests
{
    /// <summary>Online orders through IntegrationHub, against stubs/PlatformApi started on a free port.</summary>
    public class IntegrationTests : IDisposable
    {
        /// <summary>
        /// The stub process is killed in Dispose. xUnit creates a fresh instance, and so a fresh
        /// stub, for every test.
        /// </summary>
        private readonly Process _api;
        private readonly string _url;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public IntegrationTests()
        {
            TestDb.Use();
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs/PlatformApi/platform_api.py"))) dir = dir.Parent;
            // Port 0 lets the operating system pick a free port. The stub's first output line is
            // "listening on " followed by its base URL, and it is read before any call is made.
            _api = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir.FullName, "stubs/PlatformApi/platform_api.py") + "\" --port 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
            _url = _api.StandardOutput.ReadLine().Replace("listening on ", "");
        }

        public void Dispose() { _api.Kill(); }

        /// <summary>
        /// A null body makes a GET request; any body is posted with UploadString.
        /// </summary>
        private string Call(string path, string body = null)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                return body == null ? wc.DownloadString(_url + path) : wc.UploadString(_url + path, body);
        }

        private static string NewId() => "T" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Aims a seeded platform config at the given URL, with simulation and auto-accept off so
        /// imported orders wait for approval. It stays disabled by default, so only the test's own
        /// Fetch calls import.
        /// </summary>
        private IntegrationConfig Live(string platform, string url, bool enabled = false)
        {
            var cfg = IntegrationHub.Configs().First(c => c.Platform == platform);
            cfg.IsEnabled = enabled; cfg.SimulationMode = false; cfg.AutoAccept = false;
            cfg.BaseUrl = url; cfg.ApiKey = "anahtar-1"; cfg.ApiSecret = "gizli"; cfg.RestaurantId = "R-42";
            IntegrationHub.Save(cfg);
            return cfg;
        }

        // As IntegrationHub's timer does for one platform.
        private static List<int?> Fetch(IntegrationConfig cfg)
        {
            var a = PlatformCatalog.Create(cfg);
            return a.FetchNewOrders().Select(po => IntegrationHub.Import(cfg, a, po)).ToList();
        }

        private List<Dictionary<string, object>> Log(int count)
        {
            // Polls until at least count calls are logged or the hundredth retry, about ten
            // seconds, is reached. It then returns whatever has been logged, so a slow stub shows
            // up as a failed assertion rather than a hang.
            for (int i = 0; ; i++)
            {
                var log = Json.Deserialize<List<Dictionary<string, object>>>(Call("/_log"));
                if (log.Count >= count || i == 100) return log;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void PlatformOrder_IsImportedOnce_WithItsCustomerAndProducts()
        {
            var products = CatalogService.Products(true).Where(p => p.Price > 0).Take(2).ToList();
            string id = NewId(), phone = "0533 " + new Random().Next(1000000, 9999999);
            Call("/_orders", Json.Serialize(new
            {
                id, customer = new { name = "Ayşe Demir" }, phone, address = "Moda Cad. 5", note = "Zile basmayın",
                paymentType = "Online Ödendi", isPrepaid = true,
                items = new object[]
                {
                    new { code = products[0].Id.ToString(), name = products[0].Name, quantity = 2, price = 100.5m },
                    new { code = "", name = products[1].Name, quantity = 1, price = 50m },
                    new { code = "X9", name = "Menüde olmayan", quantity = 1, price = 10m },
                }
            }));
            var cfg = Live("Yemeksepeti", _url);

            int orderId = Fetch(cfg).Single().Value;
            Assert.Equal(new int?[] { null }, Fetch(cfg));   // offered again until accepted, added once

            var o = OrderService.Get(orderId);
            Assert.Equal(OrderType.Online, o.OrderType);
            Assert.Equal(DeliveryStatus.OnayBekliyor, o.DeliveryStatus);
            Assert.Contains(IntegrationHub.Pending(), p => p.Id == orderId);
            var cust = CustomerService.FindByPhone(phone);
            Assert.Equal(cust.Id, o.CustomerId);
            Assert.Equal("Yemeksepeti", cust.Note);
            var items = OrderService.GetItems(orderId);
            // Items match a product by code, then by name when the code is empty, and otherwise
            // become product 0 with their own name. The online payment is 2 × 100.5 + 50 + 10 =
            // 261.
            Assert.Equal(new[] { products[0].Id, products[1].Id, 0 }, items.Select(i => i.ProductId));
            Assert.Equal("Menüde olmayan", items[2].ProductName);
            Assert.Equal(261m, OrderService.GetPayments(orderId).Single(p => p.Method == "Online").Amount);
        }

        [Fact]
        public void AcceptRejectAndStatus_ReachThePlatform()
        {
            var product = CatalogService.Products(true).First(p => p.Price > 0);
            string a = NewId(), r = NewId();
            Call("/_orders", Json.Serialize(new[] { a, r }.Select(x => new
            {
                id = x, customerName = "Can Er", items = new[] { new { code = product.Id.ToString(), name = product.Name, quantity = 1 } }
            })));
            var cfg = Live("Getir Yemek", _url);
            var ids = Fetch(cfg);

            IntegrationHub.Accept(ids[0].Value);
            IntegrationHub.Reject(ids[1].Value, "Ürün tükendi");
            // Waits for the accept and reject calls to reach the stub before the status call, so
            // the status entry is logged last. First is used for the accepted order because its
            // status call carries the same order id.
            Log(2);
            IntegrationHub.NotifyStatus(ids[0].Value, DeliveryStatus.Yolda);

            var log = Log(3);
            var acc = log.First(e => (string)e["orderId"] == a);
            var rej = log.Single(e => (string)e["orderId"] == r);
            Assert.Equal("accept", acc["action"]);
            Assert.Equal("Bearer anahtar-1", ((Dictionary<string, object>)acc["headers"])["Authorization"]);
            Assert.Equal("R-42", ((Dictionary<string, object>)acc["headers"])["X-Restaurant-Id"]);
            Assert.Equal("reject", rej["action"]);
            Assert.Equal("Ürün tükendi", ((Dictionary<string, object>)rej["body"])["reason"]);
            Assert.Equal("Yolda", ((Dictionary<string, object>)log.Last()["body"])["status"]);
            // Neither order is offered again. The accepted one moves to Hazirlaniyor and the
            // rejected one is cancelled.
            Assert.Empty(Fetch(cfg));
            Assert.Equal(DeliveryStatus.Hazirlaniyor, OrderService.Get(ids[0].Value).DeliveryStatus);
            Assert.Equal(OrderStatus.Iptal, OrderService.Get(ids[1].Value).Status);
        }

        [Fact]
        public void Hub_ImportsFromEnabledPlatforms_AndStoresAnErrorAnswer()
        {
            string id = NewId();
            Call("/_orders", Json.Serialize(new { id, customerName = "Ece Kaya", items = new[] { new { name = "Ayran", quantity = 1, price = 20 } } }));
            Live("Trendyol Yemek", _url, true);
            Live("Migros Yemek", _url + "/yok", true);
            // Clearing LastSync lets the loop below wait, up to 200 × 100 ms, until every enabled
            // platform has finished a round. The second platform points at a path the stub answers
            // with 404.
            Db.Exec("UPDATE Integrations SET LastSync=NULL WHERE IsEnabled=1", null);
            AppSettings.Set("IntegrationTerminal", AppConfig.Current.TerminalName);
            var errors = new List<string>();
            Action<string> onError = errors.Add;
            IntegrationHub.Error += onError;
            try
            {
                IntegrationHub.Start();
                for (int i = 0; i < 200 && IntegrationHub.Configs().Any(c => c.IsEnabled && c.LastSync == null); i++)
                    Thread.Sleep(100);
            }
            finally
            {
                IntegrationHub.Stop();
                IntegrationHub.Error -= onError;
                // Turns every enabled platform off again so its live settings do not stay active
                // for later tests.
                foreach (var c in IntegrationHub.Configs().Where(c => c.IsEnabled)) { c.IsEnabled = false; IntegrationHub.Save(c); }
            }

            var cfgs = IntegrationHub.Configs();
            Assert.Null(cfgs.Single(c => c.Platform == "Trendyol Yemek").LastError);
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE Platform=N'Trendyol Yemek' AND PlatformOrderId=@id", new { id }));
            Assert.StartsWith("HTTP 404: ", cfgs.Single(c => c.Platform == "Migros Yemek").LastError);
            Assert.Contains(errors, e => e.StartsWith("Migros Yemek: HTTP 404"));
        }

        [Fact]
        public void TestOrder_IsSimulatedAndImported()
        {
            var cfg = IntegrationHub.Configs().First(c => c.Platform == "Yemeksepeti");
            // SimulationMode is set on the object only and is not saved. CreateTestOrder must
            // still produce an order with a YS- prefixed id whose items all map to real products.
            cfg.SimulationMode = true;

            int? id = IntegrationHub.CreateTestOrder(cfg);

            var o = OrderService.Get(id.Value);
            Assert.Equal("Yemeksepeti", o.Platform);
            Assert.StartsWith("YS-", o.PlatformOrderId);
            Assert.All(OrderService.GetItems(id.Value), i => Assert.True(i.ProductId > 0));
        }
    }
}

/*
 * Turns an integration configuration into a platform adapter and supplies per-platform display
 * data. Create picks a simulated adapter or a REST one from the SimulationMode flag; both
 * implement the same fetch, accept, reject, status and connection-test calls. The REST adapter
 * builds credentialed requests against the configured base address and sends them synchronously
 * through one shared HttpClient. It reads loosely shaped JSON orders through the Str and Dec
 * fallbacks. The simulated adapter fabricates occasional orders from the local product catalog and
 * turns the other calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using TorraLia.Models;

namespace TorraLia.Services.Integrations
{
    /// <summary>Bilinen yemek platformlarının katalog bilgileri (API adresleri değişebildiği için adaptör ayarlardan okunur).</summary>
    public static class PlatformCatalog
    {
        /// <summary>
        /// BrandColor and Short match these exact strings; any other name gets their default
        /// branch.
        /// </summary>
        public static readonly string[] Names = { "Yemeksepeti", "Getir Yemek", "Trendyol Yemek", "Migros Yemek" };

        public static Color BrandColor(string platform)
        {
            switch (platform)
            {
                case "Yemeksepeti": return Color.FromArgb(250, 0, 80);
                case "Getir Yemek": return Color.FromArgb(93, 62, 188);
                case "Trendyol Yemek": return Color.FromArgb(242, 122, 26);
                case "Migros Yemek": return Color.FromArgb(255, 130, 0);
                default: return Color.FromArgb(59, 130, 246);
            }
        }

        /// <summary>
        /// Short codes prefix simulated order ids; any unlisted or null platform yields ON.
        /// </summary>
        public static string Short(string platform)
        {
            switch (platform)
            {
                case "Yemeksepeti": return "YS";
                case "Getir Yemek": return "GY";
                case "Trendyol Yemek": return "TY";
                case "Migros Yemek": return "MY";
                default: return "ON";
            }
        }

        public static string DefaultBaseUrl(string platform) => "";

        /// <summary>
        /// SimulationMode alone decides. The REST adapter does not check for a base address until
        /// its first request.
        /// </summary>
        public static IPlatformAdapter Create(IntegrationConfig cfg) =>
            cfg.SimulationMode ? (IPlatformAdapter)new SimulatedAdapter(cfg) : new RestPlatformAdapter(cfg);
    }

    /// <summary>
    /// Her yemek platformu için aynı REST sözleşmesi.
    /// Platform-özel alan adları burada toleranslı okunur.
    /// </summary>
    public class RestPlatformAdapter : IPlatformAdapter
    {
        private readonly IntegrationConfig _cfg;
        /// <summary>
        /// One client and one serializer are shared by all instances, set up once in the static
        /// constructor.
        /// </summary>
        private static readonly HttpClient Http;
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json;

        static RestPlatformAdapter()
        {
            Json = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The |= adds TLS 1.2 without removing protocols already enabled for the process.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        public RestPlatformAdapter(IntegrationConfig cfg) { _cfg = cfg; }

        /// <summary>
        /// A missing base address throws here, before any network call. Base and path are joined
        /// with exactly one slash, whatever trailing or leading slashes they carry. Each of the
        /// three credential headers is sent only when its value is set, and a body, if given, is
        /// serialized as UTF-8 JSON.
        /// </summary>
        private HttpRequestMessage Req(HttpMethod m, string path, object body = null)
        {
            if (string.IsNullOrWhiteSpace(_cfg.BaseUrl)) throw new InvalidOperationException("API adresi tanımlı değil.");
            var url = _cfg.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
            var req = new HttpRequestMessage(m, url);
            if (!string.IsNullOrEmpty(_cfg.ApiKey)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cfg.ApiKey);
            if (!string.IsNullOrEmpty(_cfg.ApiSecret)) req.Headers.TryAddWithoutValidation("X-Api-Secret", _cfg.ApiSecret);
            if (!string.IsNullOrEmpty(_cfg.RestaurantId)) req.Headers.TryAddWithoutValidation("X-Restaurant-Id", _cfg.RestaurantId);
            if (body != null) req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            return req;
        }

        /// <summary>
        /// Blocks the caller until the response arrives. Any non-success status throws with the
        /// numeric code and the response body, so callers such as TestConnection surface the
        /// server's error text.
        /// </summary>
        private string Send(HttpRequestMessage r)
        {
            var resp = Http.SendAsync(r).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) throw new Exception("HTTP " + (int)resp.StatusCode + ": " + body);
            return body;
        }

        /// <summary>
        /// Accepts either a top-level array or an object holding an orders array. Any other shape,
        /// or an empty body, gives an empty list.
        /// </summary>
        public List<PlatformOrder> FetchNewOrders()
        {
            var json = Send(Req(HttpMethod.Get, "orders/new"));
            var list = new List<PlatformOrder>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            var root = Json.DeserializeObject(json);
            object[] arr = root as object[];
            object ordersValue = null;
            // ordersValue is only read when the lookup succeeded; an orders value that is not an
            // array leaves arr null.
            if (arr == null) arr = (root as Dictionary<string, object>)?.TryGetValue("orders", out ordersValue) == true ? ordersValue as object[] : null;
            // Array elements that are not JSON objects are skipped.
            foreach (var o in (arr ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                var po = new PlatformOrder
                {
                    ExternalId = Str(o, "id", "orderId"),
                    CustomerName = Str(o, "customerName", "customer"),
                    Phone = Str(o, "phone", "customerPhone"),
                    Address = Str(o, "address", "deliveryAddress"),
                    Note = Str(o, "note", "customerNote"),
                    PaymentType = Str(o, "paymentType", "paymentMethod"),
                    IsPrepaid = Str(o, "isPrepaid", "prepaid").Equals("true", StringComparison.OrdinalIgnoreCase),
                };
                // A missing or non-array items value leaves the order without items; quantity
                // defaults to 1 and price to 0.
                if (o.TryGetValue("items", out var its) && its is object[] items)
                {
                    foreach (var it in items.OfType<Dictionary<string, object>>())
                        po.Items.Add(new PlatformOrderItem
                        {
                            Code = Str(it, "code", "productCode"),
                            Name = Str(it, "name", "productName"),
                            Quantity = Dec(it, "quantity", "count", 1),
                            Price = Dec(it, "price", "unitPrice", 0),
                            Note = Str(it, "note"),
                        });
                }
                // Orders without an id are dropped, since accept, reject and status calls address
                // orders by it.
                if (!string.IsNullOrEmpty(po.ExternalId)) list.Add(po);
            }
            return list;
        }

        /// <summary>
        /// Ids are escaped into the path; accept sends an empty JSON object as its body.
        /// </summary>
        public void Accept(string id) { Send(Req(HttpMethod.Post, "orders/" + Uri.EscapeDataString(id) + "/accept", new { })); }
        public void Reject(string id, string reason) { Send(Req(HttpMethod.Post, "orders/" + Uri.EscapeDataString(id) + "/reject", new { reason })); }
        /// <summary>
        /// The status is sent as the enum member's name.
        /// </summary>
        public void UpdateStatus(string id, DeliveryStatus st)
        { Send(Req(HttpMethod.Post, "orders/" + Uri.EscapeDataString(id) + "/status", new { status = st.ToString() })); }

        /// <summary>
        /// A successful new-orders fetch counts as a working connection and returns null, while any
        /// failure returns its message. The fetched orders are discarded.
        /// </summary>
        public string TestConnection()
        {
            try { FetchNewOrders(); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Keys are tried in order and the first non-null value wins. A nested object with a name
        /// field yields that name, so customer: {name: X} gives X; other values convert with
        /// invariant culture. No match gives an empty string, never null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, params string[] keys)
        {
            foreach (var k in keys)
                if (d.TryGetValue(k, out var v) && v != null)
                {
                    if (v is Dictionary<string, object> sub && sub.TryGetValue("name", out var n)) return Convert.ToString(n);
                    return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                }
            return "";
        }
        /// <summary>
        /// The first key found decides, and a null value there returns def. Values convert with
        /// invariant culture, so the string "2.5" reads as two and a half.
        /// </summary>
        private static decimal Dec(Dictionary<string, object> d, string k1, string k2, decimal def)
        {
            if ((d.TryGetValue(k1, out var v) || d.TryGetValue(k2, out v)) && v != null)
                return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
            return def;
        }
    }

    /// <summary>Simülasyon modunda gerçekçi sahte siparişler üreten test adaptörü.</summary>
    public class SimulatedAdapter : IPlatformAdapter
    {
        private readonly IntegrationConfig _cfg;
        public SimulatedAdapter(IntegrationConfig cfg) { _cfg = cfg; }
        // One generator per thread: the screen's test order and the polling timer use it at once.
        [ThreadStatic] private static Random _rnd;
        /// <summary>
        /// Seeding from a new Guid's hash keeps generators created at the same moment on different
        /// threads from producing the same sequence.
        /// </summary>
        private static Random Rnd => _rnd ?? (_rnd = new Random(Guid.NewGuid().GetHashCode()));
        private static readonly string[] Names = { "Elif Yılmaz", "Burak Şahin", "Selin Aydın", "Emre Koç", "Deniz Öztürk", "Kerem Çelik", "Ece Yıldırım", "Oğuz Kaplan" };
        private static readonly string[] Streets = { "Bağdat Cad. No:", "Moda Sok. No:", "Cumhuriyet Mah. 12. Sok. No:", "Barbaros Bulv. No:", "İnönü Cad. No:", "Fenerbahçe Mah. Lale Sok. No:" };
        private static readonly string[] Notes = { "", "", "Zile basmayın, arayın lütfen.", "Kapıya bırakın.", "Bol sos olsun.", "Soğan olmasın.", "Çatal bıçak istemiyorum." };

        public List<PlatformOrder> FetchNewOrders()
        {
            var list = new List<PlatformOrder>();
            // Yields an order on roughly 35% of polls and an empty list otherwise.
            if (Rnd.NextDouble() > 0.35) return list;
            // Products with a zero or negative price are excluded, and an empty catalog means no
            // order.
            var products = CatalogService.Products(true).Where(p => p.Price > 0).ToList();
            if (products.Count == 0) return list;
            // The id joins the short code, the time as HHmmss and a number from 100 to 998. For
            // example, code YS at 14:05:09 gives YS-140509 followed by three digits.
            var po = new PlatformOrder
            {
                ExternalId = PlatformCatalog.Short(_cfg.Platform) + "-" + DateTime.Now.ToString("HHmmss") + Rnd.Next(100, 999),
                CustomerName = Names[Rnd.Next(Names.Length)],
                Phone = "05" + Rnd.Next(30, 59) + " " + Rnd.Next(100, 999) + " " + Rnd.Next(10, 99) + " " + Rnd.Next(10, 99),
                Address = Streets[Rnd.Next(Streets.Length)] + Rnd.Next(1, 120) + " D:" + Rnd.Next(1, 20) + " Kadıköy/İstanbul",
                Note = Notes[Rnd.Next(Notes.Length)],
                IsPrepaid = Rnd.NextDouble() < 0.7,
            };
            // Prepaid orders, about 70%, are marked as paid online; the rest split evenly between
            // cash and card at the door.
            po.PaymentType = po.IsPrepaid ? "Online Ödendi" : (Rnd.NextDouble() < 0.5 ? "Kapıda Nakit" : "Kapıda Kredi Kartı");
            // One to four distinct products are picked by random sort keys, each with quantity 1
            // or 2 at its catalog price, fewer if the catalog is smaller.
            int n = Rnd.Next(1, 5);
            foreach (var p in products.OrderBy(_ => Rnd.Next()).Take(n))
                po.Items.Add(new PlatformOrderItem { Code = p.Id.ToString(), Name = p.Name, Quantity = Rnd.Next(1, 3), Price = p.Price });
            list.Add(po);
            return list;
        }
        /// <summary>
        /// The simulator has nothing to notify, so these calls do nothing and its connection test
        /// always reports success.
        /// </summary>
        public void Accept(string externalId) { }
        public void Reject(string externalId, string reason) { }
        public void UpdateStatus(string externalId, DeliveryStatus status) { }
        public string TestConnection() => null;
    }
}

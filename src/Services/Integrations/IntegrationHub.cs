/*
 * Polls each enabled platform integration on a five-second timer, but only on the terminal named
 * in the IntegrationTerminal setting, and writes every fetched order into the Online channel on
 * one transaction handle. Import skips duplicates by platform plus external id, both with a count
 * query and by catching unique-key violations when two terminals race. Accept, Reject and
 * NotifyStatus first change local state and then push the change to the platform on a background
 * task, so a platform failure does not undo POS work. Failures are reported through the Error
 * event and, per integration, the LastError column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services.Integrations
{
    /// <summary>
    /// POS ile platform entegrasyonları arasındaki köprü: yeni siparişi çeker, Online kanalına yazar
    /// ve durum değişikliklerini adaptör üzerinden platforma bildirir.
    /// </summary>
    public static class IntegrationHub
    {
        /// <summary>
        /// Created by Start and disposed by Stop; Start disposes any earlier timer first, so
        /// calling it twice leaves one timer.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Reentrancy flag that is 1 while a Tick runs, so a slow poll makes later ticks return at
        /// once instead of overlapping.
        /// </summary>
        private static int _busy;
        /// <summary>
        /// Raised on timer or thread-pool threads, not the caller's thread, carrying an exception
        /// message that Tick prefixes with the platform name.
        /// </summary>
        public static event Action<string> Error;

        /// <summary>Köprüyü yalnız ayarlarda seçili terminal sürer.</summary>
        public static bool IsThisTerminalActive
        {
            // Case-insensitive name match; with no current AppConfig the right side is null, so no
            // terminal is active even when the setting is empty.
            get { return string.Equals(AppSettings.Get("IntegrationTerminal", ""), AppConfig.Current?.TerminalName, StringComparison.OrdinalIgnoreCase); }
        }

        public static List<IntegrationConfig> Configs()
        {
            return Db.Query<IntegrationConfig>("SELECT * FROM Integrations ORDER BY Id");
        }

        public static void Save(IntegrationConfig c)
        {
            // Writes only the editable connection fields; LastSync and LastError are left for Tick
            // to maintain.
            Db.Exec(@"UPDATE Integrations SET IsEnabled=@IsEnabled, SimulationMode=@SimulationMode, AutoAccept=@AutoAccept, BaseUrl=@BaseUrl,
                      ApiKey=@ApiKey, ApiSecret=@ApiSecret, RestaurantId=@RestaurantId, PollSeconds=@PollSeconds WHERE Id=@Id",
                new { c.IsEnabled, c.SimulationMode, c.AutoAccept, c.BaseUrl, c.ApiKey, c.ApiSecret, c.RestaurantId, c.PollSeconds, c.Id });
            Db.Touch("online");
        }

        public static void Start()
        {
            Stop();
            // First tick after 5 s, then every 5 s; each integration's own PollSeconds is enforced
            // inside Tick, not by this period.
            _timer = new Timer(_ => Tick(), null, 5000, 5000);
        }

        public static void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static void Tick()
        {
            // Exchange returns the old value, so only the caller that flips 0 to 1 proceeds; the
            // finally resets the flag even after a failure.
            if (!IsThisTerminalActive || Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                foreach (var cfg in Configs().Where(c => c.IsEnabled))
                {
                    // Throttle: with PollSeconds 30 and a sync 12 s ago the integration is
                    // skipped; PollSeconds below 10 is raised to 10, so 5 still waits 10 s. An
                    // integration that has never synced runs at once.
                    if (cfg.LastSync.HasValue && (DateTime.Now - cfg.LastSync.Value).TotalSeconds < Math.Max(10, cfg.PollSeconds)) continue;
                    string err = null;
                    try
                    {
                        // A fresh adapter per poll; an exception in the fetch or in any Import
                        // stops the remaining orders of this platform until its next poll.
                        var adapter = PlatformCatalog.Create(cfg);
                        foreach (var po in adapter.FetchNewOrders()) Import(cfg, adapter, po);
                    }
                    catch (Exception ex) { err = ex.Message; Error?.Invoke(cfg.Platform + ": " + ex.Message); }
                    // LastSync is stamped even after a failure, so a failing platform is retried
                    // only after its interval; err is null on success, which clears an earlier
                    // error.
                    Db.Exec("UPDATE Integrations SET LastSync=GETDATE(), LastError=@err WHERE Id=@Id", new { err, cfg.Id });
                }
            }
            catch { /* köprü bir sonraki tikte yeniden dener */ }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        // ---------------- İçeri alma -----------------------------

        /// <summary>Dışarıdaki siparişi bir kez Online kanalına yazar. Tekrarda null döner.</summary>
        public static int? Import(IntegrationConfig cfg, IPlatformAdapter adapter, PlatformOrder po)
        {
            // Quick duplicate check; the unique-key catch below covers the race this query cannot.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE Platform=@p AND PlatformOrderId=@id", new { p = cfg.Platform, id = po.ExternalId }) > 0)
                return null;

            // Lookup order per item: exact barcode, then Id text plus case-insensitive name, then
            // name alone; an unmatched item keeps ProductId 0 and the platform's name.
            var products = CatalogService.Products(false);
            var items = po.Items.Select(pi =>
            {
                // Önce barkod/kod, sonra ad
                var prod = products.FirstOrDefault(x => x.Barcode != null && x.Barcode == pi.Code)
                           ?? products.FirstOrDefault(x => x.Id.ToString() == pi.Code && string.Equals(x.Name, pi.Name, StringComparison.CurrentCultureIgnoreCase))
                           ?? products.FirstOrDefault(x => string.Equals(x.Name, pi.Name, StringComparison.CurrentCultureIgnoreCase));
                // Defaults: a price of 0 takes the catalogue price (0 when unmatched); with no
                // matched product VAT is 10 and kitchen routing is on.
                return new OrderItem
                {
                    ProductId = prod?.Id ?? 0, ProductName = prod?.Name ?? pi.Name,
                    Quantity = pi.Quantity <= 0 ? 1 : pi.Quantity,
                    UnitPrice = pi.Price > 0 ? pi.Price : prod?.Price ?? 0,
                    VatRate = prod?.VatRate ?? 10, Note = pi.Note,
                    SendToKitchen = prod?.SendToKitchen ?? true
                };
            }).ToList();

            // Müşteri: aynı telefon varsa kartına bağla, yoksa platform notuyla aç
            var existing = string.IsNullOrWhiteSpace(po.Phone) ? null : CustomerService.FindByPhone(po.Phone);
            int id;
            try
            {
                // Customer card, order, items, optional payment, notification and touches all run
                // on the same transaction handle s.
                id = Db.Tx(s =>
                {
                    // With no phone the order carries an unsaved customer with Id 0 holding only
                    // the platform's name and address.
                    var cust = new Customer { Id = existing?.Id ?? 0, Name = po.CustomerName, Phone = po.Phone, Address = po.Address };
                    // A known phone reuses that card's Id; otherwise a new card is saved with the
                    // platform name as its note.
                    if (existing == null && !string.IsNullOrWhiteSpace(po.Phone))
                        cust.Id = CustomerService.Save(s, new Customer { Name = po.CustomerName, Phone = po.Phone, Address = po.Address, Note = cfg.Platform });

                    // AutoAccept decides whether the order starts as Hazirlaniyor or as
                    // OnayBekliyor.
                    int oid = OrderService.CreateOrder(s, OrderType.Online, null, 0, cust, cfg.Platform, po.ExternalId, po.Note,
                                                       po.PaymentType, po.IsPrepaid, cfg.AutoAccept ? DeliveryStatus.Hazirlaniyor : DeliveryStatus.OnayBekliyor);
                    OrderService.InsertItems(s, oid, items);

                    if (po.IsPrepaid)
                    {
                        // Prepaid total is recomputed from the normalised items, e.g. 2 × 45 + 1 ×
                        // 30 = 120, and stored as an Online payment by user 0.
                        decimal total = items.Sum(i => i.Quantity * i.UnitPrice);
                        s.Exec("INSERT INTO Payments(OrderId, Amount, Method, UserId, Note) VALUES(@oid,@total,@m,0,@note)",
                            new { oid, total, m = nameof(PayMethod.Online), note = cfg.Platform });
                    }
                    Sync.Notify(s, "Yeni Online Sipariş", cfg.Platform + ": " + po.CustomerName + " - " + items.Sum(i => i.Quantity * i.UnitPrice).ToString("N2") + " ₺",
                                targetRole: "Kasiyer,Müdür,Yönetici", kind: "online");
                    Db.Touch(s, "online", "delivery", "kitchen", "orders");
                    return oid;
                });
            }
            catch (System.Data.SqlClient.SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // Errors 2601 and 2627 are SQL Server duplicate-key violations of a unique index
                // or constraint.
                return null; // aynı anda iki terminal çekti, diğeri kaydetti
            }

            // Runs only after the insert succeeded, so only the terminal whose insert won accepts
            // on the platform and prints; a failed platform accept goes to Error while the order
            // stays imported.
            if (cfg.AutoAccept)
            {
                Try(() => adapter.Accept(po.ExternalId));
                PrintService.AutoKitchen(id, items);
            }
            return id;
        }

        // ---------------- Listeler -------------------------------

        /// <summary>Onay bekleyen online siparişler.</summary>
        public static List<Order> Pending()
        {
            // DeliveryStatus moves from 0 to 1 in Accept, which drops the order from this list.
            return Db.Query<Order>("SELECT * FROM vOrders WHERE OrderType=4 AND Status=0 AND DeliveryStatus=0 ORDER BY CreatedAt");
        }

        /// <summary>Son 12 saatte işlem görmüş online siparişler (en çok 100).</summary>
        public static List<Order> Recent()
        {
            // Everything in the 12-hour window that is no longer awaiting approval, newest first.
            return Db.Query<Order>("SELECT TOP 100 * FROM vOrders WHERE OrderType=4 AND CreatedAt >= DATEADD(HOUR,-12,GETDATE()) AND NOT (Status=0 AND DeliveryStatus=0) ORDER BY CreatedAt DESC");
        }

        // ---------------- POS'tan platforma durum gönder ---------

        /// <summary>Pending → Accepted.</summary>
        public static void Accept(int orderId)
        {
            // Loaded before the transaction for the audit text and the later adapter call.
            var o = OrderService.Get(orderId);
            bool accepted = Db.Tx(s =>
            {
                // The conditional update lets acceptance happen once: a second click or terminal
                // matches zero rows and returns without contacting the platform or printing.
                if (s.Exec("UPDATE Orders SET DeliveryStatus=1 WHERE Id=@orderId AND DeliveryStatus=0", new { orderId }) == 0) return false;
                // Stamps every item of the order as sent.
                s.Exec("UPDATE OrderItems SET SentAt=GETDATE() WHERE OrderId=@orderId", new { orderId });
                Audit.Log(s, "Online Onay", o.Platform + " " + o.PlatformOrderId);
                Db.Touch(s, "online", "kitchen", "delivery");
                return true;
            });
            if (!accepted) return;
            // Fire-and-forget; the kitchen print below does not wait for the platform.
            RunAdapter(o, a => a.Accept(o.PlatformOrderId));
            PrintService.AutoKitchen(orderId, OrderService.GetItems(orderId));
        }

        public static void Reject(int orderId, string reason)
        {
            var o = OrderService.Get(orderId);
            // Cancels locally first; the platform rejection then runs on a background task and its
            // failure does not restore the order.
            OrderService.CancelOrder(orderId, "Online red: " + reason, true);
            RunAdapter(o, a => a.Reject(o.PlatformOrderId, reason));
        }

        /// <summary>Preparing / OutForDelivery / Delivered.</summary>
        public static void NotifyStatus(int orderId, DeliveryStatus st)
        {
            var o = OrderService.Get(orderId);
            // Also returns when the order is not found, since o?.OrderType is then null.
            if (o?.OrderType != OrderType.Online) return;
            RunAdapter(o, a => a.UpdateStatus(o.PlatformOrderId, st));
        }

        /// <summary>Simülasyonda taze bir sipariş üretir.</summary>
        public static int? CreateTestOrder(IntegrationConfig cfg)
        {
            var a = new SimulatedAdapter(cfg);
            PlatformOrder po = null;
            // Up to 20 fetches because a simulated fetch may yield no order; if all 20 are empty,
            // null is returned.
            for (int i = 0; i < 20 && po == null; i++) po = a.FetchNewOrders().FirstOrDefault();
            // Import can still return null when that ExternalId was already imported.
            return po != null ? Import(cfg, a, po) : (int?)null;
        }

        private static void RunAdapter(Order o, Action<IPlatformAdapter> action)
        {
            // Adapter is chosen by platform name; an order whose platform has no configuration row
            // is skipped without any report, and IsEnabled is not checked here.
            var cfg = Configs().FirstOrDefault(c => c.Platform == o.Platform);
            if (cfg == null) return;
            // Adapter creation and the call both run inside Try, so their exceptions become Error
            // events rather than faults of the task.
            Task.Run(() => Try(() => action(PlatformCatalog.Create(cfg))));
        }

        /// <summary>
        /// Swallows every exception after passing its message to Error.
        /// </summary>
        private static void Try(Action a) { try { a(); } catch (Exception ex) { Error?.Invoke(ex.Message); } }
    }
}

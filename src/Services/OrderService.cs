/*
 * Runs the restaurant's order lifecycle against the database through the Db helper and the
 * DbSession transactions it hands out. Covered: reading tables and orders, opening orders, adding
 * items with stock deduction, partial or full cancellation, moving and merging between tables, and
 * taking or deleting payments. Almost every write runs inside Db.Tx and ends with Db.Touch naming
 * channels such as tables, kitchen, orders or delivery. CreateOrder, InsertItems, Merge and
 * CloseIfEmpty take the caller's session and must run inside that caller's transaction. Kitchen
 * printing runs only after Db.Tx has returned, and the acting user comes from Session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Tüm sipariş yaşam döngüsü: masa ekranı, paket/gel-al/online, ödeme, iptal, indirim, birleştirme.</summary>
    public static class OrderService
    {
        /// <summary>Sipariş okuma sorgusu (vOrders görünümü).</summary>
        public const string OrderSql = "SELECT * FROM vOrders";

        #region Masalar

        /// <summary>
        /// Returns one row per active table, ordered by area sort order, then table sort order. The
        /// first OUTER APPLY picks the lowest-Id open dine-in order (Status 0, OrderType 1), so a
        /// free table still appears, with a null OrderId and zero totals. ReadyCount counts kitchen
        /// items in Status 3. The second OUTER APPLY shows the earliest Status 0 reservation
        /// between one hour ago and three hours ahead.
        /// </summary>
        public static List<TableInfo> GetTables()
        {
            return Db.Query<TableInfo>(
                @"
SELECT t.Id, t.AreaId, t.Name, t.Capacity, o.Id AS OrderId, ISNULL(o.Total,0) AS Total, ISNULL(o.Paid,0) AS Paid, o.CreatedAt AS OpenedAt,
       o.WaiterName, ISNULL(o.BillRequested,0) AS BillRequested, ISNULL(o.GuestCount,0) AS GuestCount,
       ISNULL((SELECT COUNT(*) FROM OrderItems i WHERE i.OrderId = o.Id AND i.Status = 3 AND i.SendToKitchen = 1), 0) AS ReadyCount,
       r.CustomerName AS ReservationName, r.ReservedAt AS ReservationAt
FROM DiningTables t
JOIN Areas a ON a.Id = t.AreaId
OUTER APPLY (SELECT TOP 1 * FROM vOrders v WHERE v.TableId = t.Id AND v.Status = 0 AND v.OrderType = 1 ORDER BY v.Id) o
OUTER APPLY (SELECT TOP 1 CustomerName, ReservedAt FROM Reservations x WHERE x.TableId = t.Id AND x.Status = 0
             AND x.ReservedAt BETWEEN DATEADD(HOUR, -1, GETDATE()) AND DATEADD(HOUR, 3, GETDATE()) ORDER BY x.ReservedAt) r
WHERE t.IsActive = 1
ORDER BY a.SortOrder, a.Id, t.SortOrder, t.Id", null);
        }

        /// <summary>
        /// Reads through the vOrders view, so fields such as Total and Paid come from the view
        /// rather than the Orders table.
        /// </summary>
        public static Order Get(int id) => Db.First<Order>(OrderSql + " WHERE Id=@id", new { id });
        /// <summary>
        /// Reads on the given session, so inside a transaction it sees rows that transaction has
        /// already written; AddPayment relies on this.
        /// </summary>
        public static Order Get(DbSession s, int id) => s.First<Order>(OrderSql + " WHERE Id=@id", new { id });

        /// <summary>
        /// Returns every row in insertion order, including cancelled (Status 9) tracking rows.
        /// </summary>
        public static List<OrderItem> GetItems(int orderId) => Db.Query<OrderItem>("SELECT * FROM OrderItems WHERE OrderId=@orderId ORDER BY Id", new { orderId });
        /// <summary>
        /// LEFT JOIN keeps payments whose UserId matches no user, such as online payments stored
        /// with UserId 0; their UserName is null.
        /// </summary>
        public static List<Payment> GetPayments(int orderId) => Db.Query<Payment>(
            "SELECT p.*, u.FullName AS UserName FROM Payments p LEFT JOIN Users u ON u.Id=p.UserId WHERE p.OrderId=@orderId ORDER BY p.Id", new { orderId });

        /// <summary>Masadaki açık masa siparişinin ID'si (yoksa null). Satır kilitlenerek okunur.</summary>
        public static int? OpenOrderIdForTable(DbSession s, int tableId)
            => s.Scalar<int?>("SELECT TOP 1 Id FROM Orders WITH (UPDLOCK) WHERE TableId=@tableId AND Status=0 AND OrderType=1 ORDER BY Id", new { tableId });

        /// <summary>
        /// Inserts a new open order (Status 0) and returns its Id via OUTPUT INSERTED.Id. The
        /// caller supplies the session and transaction.
        /// </summary>
        public static int CreateOrder(DbSession s, OrderType type, int? tableId, int guestCount = 0,
            Customer customer = null, string platform = null, string platformOrderId = null, string note = null,
            string paymentHint = null, bool prepaid = false, DeliveryStatus deliveryStatus = DeliveryStatus.Hazirlaniyor)
        {
            // Order numbers restart each day: the next number is MAX(OrderNo)+1 over orders
            // created since midnight, so the first order of the day gets 1 and, if today's maximum
            // is 41, the next gets 42. UPDLOCK and HOLDLOCK make concurrent transactions wait here
            // instead of reading the same maximum.
            int orderNo = s.Scalar<int>("SELECT ISNULL(MAX(OrderNo),0)+1 FROM Orders WITH (UPDLOCK, HOLDLOCK) WHERE CreatedAt >= CAST(GETDATE() AS DATE)", null);
            // Only dine-in orders record a waiter, taken from the logged-in user; other types
            // store null.
            int? waiter = type == OrderType.Masa ? Session.User?.Id : null;
            // CustomerId is stored only for a customer with a positive Id. The address gets the
            // note appended in parentheses, so Address "Main St 5" with note "door 2" becomes
            // "Main St 5 (door 2)".
            return s.Scalar<int>(
                @"INSERT INTO Orders(OrderNo, OrderType, TableId, CustomerId, WaiterId, Status, Platform, PlatformOrderId, DeliveryStatus,
                        CustomerName, Phone, DeliveryAddress, Note, GuestCount, IsPrepaid, PaymentHint, CreatedBy)
                    OUTPUT INSERTED.Id
                    VALUES(@no, @type, @tableId, @cid, @waiter, 0, @platform, @platformOrderId, @ds, @cname, @phone, @addr, @note, @guestCount, @prepaid, @paymentHint, @by)",
                new
                {
                    no = orderNo,
                    type = (int)type,
                    tableId,
                    cid = customer?.Id > 0 ? (int?)customer.Id : null,
                    waiter,
                    platform,
                    platformOrderId,
                    ds = (int)deliveryStatus,
                    cname = CustomerService.NameCase(customer?.Name),
                    phone = customer?.Phone,
                    addr = customer == null ? null : customer.Address + (string.IsNullOrWhiteSpace(customer.AddressNote) ? "" : " (" + customer.AddressNote + ")"),
                    note,
                    guestCount,
                    prepaid,
                    paymentHint,
                    by = Session.UserId,
                });
        }

        /// <summary>Masadan sipariş gönder (ilk gönderim: sipariş aç). Stok düşer.</summary>
        public static int SendTableItems(int tableId, int? orderId, List<OrderItem> newItems, int guestCount)
        {
            // The lookup or creation of the order, the item inserts and the stock moves all run in
            // one transaction; kitchen printing below runs only after Db.Tx returns the id.
            var id = Db.Tx(s =>
            {
                // An explicit orderId wins. Otherwise the table's open order is read with an
                // update lock, so two terminals sending to the same empty table queue behind each
                // other.
                int? oid = orderId ?? OpenOrderIdForTable(s, tableId);
                if (oid == null)
                {
                    // The first send to a table opens its order, with the given guest count.
                    oid = CreateOrder(s, OrderType.Masa, tableId, guestCount);
                }
                else if (guestCount > 0)
                {
                    // For an existing order, a guestCount of zero or less leaves the stored count
                    // unchanged.
                    s.Exec("UPDATE Orders SET GuestCount=@guestCount WHERE Id=@oid", new { guestCount, oid });
                }
                InsertItems(s, oid.Value, newItems);
                Db.Touch(s, "tables", "kitchen", "orders");
                return oid.Value;
            });
            // mutfak fişleri otomatik yazdırılır
            PrintService.AutoKitchen(id, newItems);
            return id;
        }

        /// <summary>Açık bir siparişe (paket/gel-al/online) kalem ekleme.</summary>
        public static void AddItems(int orderId, List<OrderItem> items)
        {
            Db.Tx(s =>
            {
                // Items and their stock deductions share this transaction with the delivery-status
                // reset below.
                InsertItems(s, orderId, items);
                // hazır durumdaki masa dışı siparişe yeni kalem gelirse tekrar hazırlanıyor durumuna döner
                s.Exec("UPDATE Orders SET DeliveryStatus=1 WHERE Id=@orderId AND OrderType<>1 AND DeliveryStatus=2", new { orderId });
                Db.Touch(s, "tables", "kitchen", "orders", "delivery");
            });
            // Printing uses the items passed in, after the transaction has finished.
            PrintService.AutoKitchen(orderId, items);
        }

        /// <summary>Kalemleri INSERT + stok düşüşü — çağıran işlem (tx) içinde olmalı.</summary>
        public static void InsertItems(DbSession s, int orderId, List<OrderItem> items)
        {
            // Inserts each item separately and deducts its stock right after, so the caller's
            // transaction must wrap the loop to keep rows and stock together.
            foreach (var it in items)
            {
                // Items not sent to the kitchen skip preparation and start as already served.
                var status = it.SendToKitchen ? ItemStatus.Mutfakta : ItemStatus.Servis;
                s.Exec(
                    @"INSERT INTO OrderItems(OrderId, ProductId, ProductName, Quantity, UnitPrice, VatRate, Note, Status, SentAt, WaiterId, SendToKitchen, IsComplimentary)
                         VALUES(@orderId, @ProductId, @ProductName, @Quantity, @UnitPrice, @VatRate, @Note, @st, GETDATE(), @w, @SendToKitchen, @IsComplimentary)",
                    new
                    {
                        orderId,
                        it.ProductId,
                        it.ProductName,
                        it.Quantity,
                        it.UnitPrice,
                        it.VatRate,
                        it.Note,
                        st = (int)status,
                        w = Session.User?.Id,
                        it.SendToKitchen,
                        it.IsComplimentary,
                    });
                // Deducts the sold quantity, recorded as a sale with the order number as its
                // reference.
                StockService.Apply(s, it.ProductId, -it.Quantity, "Satış", "Sipariş #" + orderId, orderId);
            }
        }

        #endregion

        #region İptal / İkram / Not

        /// <summary>Ürün iptali: kayıt iz olarak kalır (durum İptal). İstenirse stoğa iade. Kalem silinmez.</summary>
        public static void CancelItem(int itemId, decimal qty, string reason, bool returnToStock)
        {
            // Cancelled quantities stay as Status 9 rows, so item history and reports keep them.
            Db.Tx(s =>
            {
                // Locks the row so two concurrent cancellations cannot both read the same
                // quantity.
                var it = s.First<OrderItem>("SELECT * FROM OrderItems WITH (UPDLOCK) WHERE Id=@itemId", new { itemId });
                // A missing or already-cancelled item makes the call a no-op.
                if (it == null || it.Status == ItemStatus.Iptal) return;
                // Clamps the request to the item's quantity, so asking to cancel 5 of 3 cancels 3.
                qty = Math.Min(qty, it.Quantity);

                // Partial cancel, e.g. 1 of 3: the original row drops to 2 and a new Status 9 row
                // with quantity 1 carries the reason and the canceller.
                if (qty < it.Quantity)
                {
                    // kısmi iptal — kalemi böl: bir satır miktar azalır, iptal edilen miktarla yeni izleme satırı açılır
                    s.Exec("UPDATE OrderItems SET Quantity = Quantity - @qty WHERE Id=@itemId", new { qty, itemId });
                    s.Exec(@"INSERT INTO OrderItems(OrderId, ProductId, ProductName, Quantity, UnitPrice, VatRate, Note, Status, SentAt, WaiterId, SendToKitchen, CancelReason, CancelledBy)
                             SELECT OrderId, ProductId, ProductName, @qty, UnitPrice, VatRate, Note, 9, SentAt, WaiterId, SendToKitchen, @reason, @by FROM OrderItems WHERE Id=@itemId",
                        new { qty, itemId, reason, by = Session.UserId });
                }
                else
                {
                    // A full cancel marks the existing row instead of adding a new one.
                    s.Exec("UPDATE OrderItems SET Status=9, CancelReason=@reason, CancelledBy=@by WHERE Id=@itemId",
                        new { reason, by = Session.UserId, itemId });
                }
                if (returnToStock)
                {
                    // Adds the cancelled quantity back to stock.
                    StockService.Apply(s, it.ProductId, qty, "İade", "İptal: " + reason, it.OrderId);
                }
                else
                {
                    // stoğa dönmüyor — fire satırı iz kalsın
                    StockService.LogOnly(s, it.ProductId, 0, "Fire", $"{qty:0.##} {it.ProductName} iptal (stoğa dönmedi): {reason}", it.OrderId);
                }
                // The audit text records the clamped quantity, not the requested one.
                Audit.Log(s, "Ürün İptal", $"Sipariş #{it.OrderId} - {qty:0.##} x {it.ProductName} - {reason}");
                Db.Touch(s, "tables", "kitchen", "orders");
            });
        }

        public static void SetComplimentary(int itemId, bool value)
        {
            Db.Tx(s =>
            {
                // Only flips the flag; no existence or status check is made on the item.
                s.Exec("UPDATE OrderItems SET IsComplimentary=@value WHERE Id=@itemId", new { value, itemId });
                Audit.Log(s, value ? "İkram" : "İkram Geri Alındı", "Kalem #" + itemId);
                Db.Touch(s, "tables", "orders");
            });
        }

        public static void UpdateItemNote(int itemId, string note)
        {
            // Runs without a transaction and refreshes only the kitchen channel.
            Db.Exec("UPDATE OrderItems SET Note=@note WHERE Id=@itemId", new { note, itemId });
            Db.Touch("kitchen");
        }

        /// <summary>Masada: hazır ürünleri serviste olarak işaretle.</summary>
        public static void MarkServed(int orderId)
        {
            Db.Tx(s =>
            {
                // Only items in Status 3 move to Status 4; items in any other state are untouched.
                s.Exec("UPDATE OrderItems SET Status=4 WHERE OrderId=@orderId AND Status=3", new { orderId });
                Db.Touch(s, "tables", "kitchen");
            });
        }

        #endregion

        #region İndirim / not / garson

        public static void ApplyDiscount(int orderId, decimal amount)
        {
            Db.Tx(s =>
            {
                // Overwrites the discount rather than adding to it: applying 20 and then 30 leaves
                // 30.
                s.Exec("UPDATE Orders SET Discount=@amount WHERE Id=@orderId", new { amount, orderId });
                Audit.Log(s, "İndirim", $"Sipariş #{orderId} indirim: {amount:N2}");
                Db.Touch(s, "tables", "orders");
            });
        }

        public static void SetBillRequested(int orderId, bool value)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE Orders SET BillRequested=@value WHERE Id=@orderId", new { value, orderId });
                Db.Touch(s, "tables");
            });
        }

        public static void SetGuestCount(int orderId, int guests)
        {
            // Touches no channel, unlike the other order setters.
            Db.Exec("UPDATE Orders SET GuestCount=@guests WHERE Id=@orderId", new { guests, orderId });
        }

        public static void SetNote(int orderId, string note)
            => Db.Exec("UPDATE Orders SET Note=@note WHERE Id=@orderId", new { note, orderId });

        public static void ChangeWaiter(int orderId, int waiterId)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE Orders SET WaiterId=@waiterId WHERE Id=@orderId", new { waiterId, orderId });
                Db.Touch(s, "tables");
            });
        }

        #endregion

        #region Masa aktarma / birleştirme

        /// <summary>Masa aktar (tüm sipariş). Hedef masa doluysa siparişleri BİRLEŞTİRİR.
        /// Dönüş: sipariş bu masada kaldıysa kendi ID'si, birleştiyse hedef siparişin ID'si.</summary>
        public static int TransferOrder(int orderId, int targetTableId)
        {
            // Either reassigns the order to the new table or, if that table already has an open
            // order, merges into it. All steps share one transaction.
            return Db.Tx(s =>
            {
                // The target table's open order is read under an update lock.
                int? target = OpenOrderIdForTable(s, targetTableId);
                int outId;
                // An empty target table, or a transfer onto the order's own table, just changes
                // TableId.
                if (target == null || target == orderId)
                {
                    s.Exec("UPDATE Orders SET TableId=@targetTableId WHERE Id=@orderId", new { targetTableId, orderId });
                    outId = orderId;
                }
                else
                {
                    // An occupied target absorbs this order: items, payments, discount and guests
                    // move and this order is closed.
                    Merge(s, new[] { orderId }, target.Value);
                    outId = target.Value;
                }
                // The table name is read only for the audit text.
                string name = s.Scalar<string>("SELECT Name FROM DiningTables WHERE Id=@targetTableId", new { targetTableId });
                Audit.Log(s, "Masa Aktarma", $"Sipariş #{orderId} → {name}");
                Db.Touch(s, "tables", "kitchen", "orders");
                return outId;
            });
        }

        /// <summary>Masa(lar)ı birleştir: hedef siparişe al, kaynaklar kapalı görünür.</summary>
        public static void MergeTables(IEnumerable<int> sourceOrderIds, int targetOrderId)
        {
            Db.Tx(s =>
            {
                // The target is filtered out of the sources, since merging an order into itself
                // would close it.
                Merge(s, sourceOrderIds.Where(x => x != targetOrderId).ToArray(), targetOrderId);
                // The audit text lists the ids as passed in, including the target if the caller
                // gave it.
                Audit.Log(s, "Masa Birleştirme", $"{string.Join(",", sourceOrderIds)} → #{targetOrderId}");
                Db.Touch(s, "tables", "kitchen", "orders");
            });
        }

        /// <summary>
        /// For each source, moves the items and payments to the target, adds the source's discount
        /// and guest count to it, then closes the source.
        /// </summary>
        private static void Merge(DbSession s, int[] sources, int target)
        {
            foreach (var src in sources)
            {
                s.Exec("UPDATE OrderItems SET OrderId=@target WHERE OrderId=@src", new { target, src });
                s.Exec("UPDATE Payments SET OrderId=@target WHERE OrderId=@src", new { target, src });
                // The CROSS JOIN pairs the single target row with the single source row. A target
                // discount of 10 and a source discount of 5 give 15.
                s.Exec(@"UPDATE t SET t.Discount = t.Discount + o.Discount, t.GuestCount = t.GuestCount + o.GuestCount
                         FROM Orders t CROSS JOIN Orders o WHERE t.Id=@target AND o.Id=@src", new { target, src });
                // kaynak sipariş kapatılır, notuna hedef siparişin numarası yazılır
                s.Exec("UPDATE Orders SET Status=3, ClosedAt=GETDATE(), Discount=0, Note=ISNULL(Note,'') + N' [Birleşti → #' + CAST(@target AS NVARCHAR) + N']' WHERE Id=@src", new { target, src });
            }
        }

        /// <summary>Ürün aktarma: seçilen kalemleri hedef masa siparişine taşı. Hedef masada açık sipariş yoksa
        /// oluşturur. Kısmi adetli taşıma satırı bölüp yeni kayıt açar.</summary>
        public static void MoveItems(int sourceOrderId, List<(int itemId, decimal qty)> moves, int targetTableId)
        {
            // Moves all or part of selected items to the target table's order inside one
            // transaction, then closes the source if nothing is left.
            Db.Tx(s =>
            {
                // If the target table has no open order, one is created with 1 guest.
                int target = OpenOrderIdForTable(s, targetTableId)
                    ?? CreateOrder(s, OrderType.Masa, targetTableId, 1);
                foreach (var (itemId, qty) in moves)
                {
                    // Each item is locked and re-read so its current quantity and owner are used.
                    var it = s.First<OrderItem>("SELECT * FROM OrderItems WITH (UPDLOCK) WHERE Id=@itemId", new { itemId });
                    // Entries for missing items, or items not on the source order, are silently
                    // skipped.
                    if (it == null || it.OrderId != sourceOrderId) continue;
                    // A quantity at or above the row's quantity moves the whole row.
                    if (qty >= it.Quantity)
                    {
                        s.Exec("UPDATE OrderItems SET OrderId=@target WHERE Id=@itemId", new { target, itemId });
                    }
                    else
                    {
                        // Split move, e.g. 1 of 3: the source row keeps 2 and a copy with 1 goes
                        // to the target, keeping status, times and complimentary flag.
                        s.Exec("UPDATE OrderItems SET Quantity = Quantity - @qty WHERE Id=@itemId", new { qty, itemId });
                        s.Exec(@"INSERT INTO OrderItems(OrderId, ProductId, ProductName, Quantity, UnitPrice, VatRate, Note, Status, SentAt, ReadyAt, WaiterId, SendToKitchen, IsComplimentary, CreatedAt)
                                 SELECT @target, ProductId, ProductName, @qty, UnitPrice, VatRate, Note, Status, SentAt, ReadyAt, WaiterId, SendToKitchen, IsComplimentary, CreatedAt
                                 FROM OrderItems WHERE Id=@itemId", new { target, qty, itemId });
                    }
                }
                // Must follow the moves so it counts what actually remains on the source.
                CloseIfEmpty(s, sourceOrderId);
                string name = s.Scalar<string>("SELECT Name FROM DiningTables WHERE Id=@targetTableId", new { targetTableId });
                // The count is the number of requested entries, skipped ones included.
                Audit.Log(s, "Ürün Aktarma", $"Sipariş #{sourceOrderId} → {name} ({moves.Count} kalem)");
                Db.Touch(s, "tables", "kitchen", "orders");
            });
        }

        /// <summary>
        /// Sets Status 2 only when no non-cancelled items and no payments remain; an order with any
        /// payment stays open even with no items.
        /// </summary>
        private static void CloseIfEmpty(DbSession s, int orderId)
        {
            int remaining = s.Scalar<int>("SELECT COUNT(*) FROM OrderItems WHERE OrderId=@orderId AND Status<>9", new { orderId });
            decimal paid = s.Scalar<decimal>("SELECT ISNULL(SUM(Amount),0) FROM Payments WHERE OrderId=@orderId", new { orderId });
            if (remaining == 0 && paid == 0)
            {
                s.Exec("UPDATE Orders SET Status=2, ClosedAt=GETDATE() WHERE Id=@orderId", new { orderId });
            }
        }

        #endregion

        #region Ödeme

        /// <summary>Ödeme al. paidItems verilirse kalem bazlı ödenen miktar PaidQty'ye eklenir (adet kadar sınırlı).
        /// Toplam tamamlandıysa masa, gel-al ve teslim edilmiş siparişler kapanır. Dönüş: kapandıysa true.</summary>
        public static bool AddPayment(int orderId, decimal amount, string method, string note = null, List<(int itemId, decimal qty)> paidItems = null)
        {
            // Records the payment, updates per-item paid quantities, then re-reads the order in
            // the same transaction to decide whether it closes. Returns true only when it closed.
            return Db.Tx(s =>
            {
                // A zero or negative amount inserts no payment row but still applies paidItems and
                // rechecks closing.
                if (amount > 0)
                {
                    s.Exec("INSERT INTO Payments(OrderId, Amount, Method, UserId, Note) VALUES(@orderId,@amount,@method,@u,@note)",
                        new { orderId, amount, method, u = Session.UserId, note });
                }
                if (paidItems != null)
                {
                    foreach (var (itemId, qty) in paidItems)
                    {
                        // PaidQty is capped at Quantity: PaidQty 1, Quantity 2 and qty 3 give 2.
                        s.Exec("UPDATE OrderItems SET PaidQty = CASE WHEN PaidQty + @qty > Quantity THEN Quantity ELSE PaidQty + @qty END WHERE Id=@itemId", new { qty, itemId });
                    }
                }
                // The session overload is needed so Paid includes the payment inserted above.
                var o = Get(s, orderId);
                bool closed = false;
                // A remainder up to 0.009 counts as fully paid, as does overpayment. Total 100
                // with Paid 99.995 leaves 0.005 and closes.
                if (o.Total - o.Paid <= 0.009m)
                {
                    // masa ve gel-al siparişleri ile teslim edilmiş siparişler ödemeyle birlikte kapanır
                    if (o.OrderType == OrderType.Masa || o.OrderType == OrderType.GelAl || o.DeliveryStatus == DeliveryStatus.Teslim)
                    {
                        // Delivery and online orders not yet in Teslim stay open even when fully
                        // paid. Closing also clears the bill request.
                        s.Exec("UPDATE Orders SET Status=1, ClosedAt=GETDATE(), BillRequested=0 WHERE Id=@orderId", new { orderId });
                        // henüz servis edilmemiş kalemler servis edilmiş sayılır
                        s.Exec("UPDATE OrderItems SET Status=4 WHERE OrderId=@orderId AND Status IN (0,1,2,3)", new { orderId });
                        closed = true;
                    }
                }
                Db.Touch(s, "tables", "orders", "kitchen", "delivery");
                return closed;
            });
        }

        /// <summary>Kasa düzeltmesi: yanlış girilen ödemeyi sil (kasa raporu/Z'den düşer). İşlem loga yazılır.</summary>
        public static void DeletePayment(int paymentId)
        {
            Db.Tx(s =>
            {
                // Reads the payment first so the audit entry can record its order, amount and
                // method.
                var pay = s.First<Payment>("SELECT * FROM Payments WHERE Id=@paymentId", new { paymentId });
                // An unknown id does nothing and writes no audit entry.
                if (pay == null) return;
                s.Exec("DELETE FROM Payments WHERE Id=@paymentId", new { paymentId });
                Audit.Log(s, "Ödeme Silindi", $"Sipariş #{pay.OrderId} - {pay.Amount:N2} {pay.Method}");
                Db.Touch(s, "tables", "orders");
            });
        }

        /// <summary>Siparişi tamamen iptal et — stok iade (isteğe bağlı), yalnız online platform ödemeleri silinir.</summary>
        public static void CancelOrder(int orderId, string reason, bool returnToStock = true)
        {
            Db.Tx(s =>
            {
                // Only non-cancelled items are processed, so items cancelled earlier are not
                // returned to stock a second time.
                foreach (var it in s.Query<OrderItem>("SELECT * FROM OrderItems WHERE OrderId=@orderId AND Status<>9", new { orderId }))
                {
                    s.Exec("UPDATE OrderItems SET Status=9, CancelReason=@reason, CancelledBy=@by WHERE Id=@Id", new { reason, by = Session.UserId, it.Id });
                    if (returnToStock)
                    {
                        // Returns each item's full remaining quantity to stock.
                        StockService.Apply(s, it.ProductId, it.Quantity, "İade", "Sipariş iptali", orderId);
                    }
                }
                // kullanıcısız (UserId=0) online ödemeler silinir; kasada alınan ödemeler korunur
                s.Exec("DELETE FROM Payments WHERE OrderId=@orderId AND Method=N'Online' AND UserId=0", new { orderId });
                // Sets Status 2 for every order type; DeliveryStatus becomes 5 only for OrderType
                // values 2 and 4 and is kept for the rest.
                s.Exec("UPDATE Orders SET Status=2, ClosedAt=GETDATE(), DeliveryStatus=CASE WHEN OrderType IN (2,4) THEN 5 ELSE DeliveryStatus END WHERE Id=@orderId", new { orderId });
                Audit.Log(s, "Sipariş İptal", $"Sipariş #{orderId} - {reason}");
                Db.Touch(s, "tables", "orders", "kitchen", "delivery", "online");
            });
        }

        #endregion

        /// <summary>
        /// Unknown enum values fall back to their enum name.
        /// </summary>
        public static string TypeText(OrderType t) => t switch
        {
            OrderType.Masa => "Masa",
            OrderType.Paket => "Paket Servis",
            OrderType.GelAl => "Gel-Al",
            OrderType.Online => "Online",
            _ => t.ToString()
        };

        /// <summary>
        /// Unknown delivery states fall back to their enum name.
        /// </summary>
        public static string DeliveryText(DeliveryStatus d) => d switch
        {
            DeliveryStatus.OnayBekliyor => "Onay Bekliyor",
            DeliveryStatus.Hazirlaniyor => "Hazırlanıyor",
            DeliveryStatus.Hazir => "Hazır",
            DeliveryStatus.Yolda => "Yolda",
            DeliveryStatus.Teslim => "Teslim Edildi",
            DeliveryStatus.Iptal => "İptal",
            _ => d.ToString()
        };

        /// <summary>
        /// Bekliyor is shown as "Gönderilmedi"; unknown values fall back to their enum name.
        /// </summary>
        public static string ItemStatusText(ItemStatus st) => st switch
        {
            ItemStatus.Bekliyor => "Gönderilmedi",
            ItemStatus.Mutfakta => "Mutfakta",
            ItemStatus.Hazirlaniyor => "Hazırlanıyor",
            ItemStatus.Hazir => "Hazır",
            ItemStatus.Servis => "Servis edildi",
            ItemStatus.Iptal => "İptal",
            _ => st.ToString()
        };
    }
}

/*
 * Follows kitchen and delivery work through KitchenService and DeliveryService, using seeded
 * products and courier users, logged in as admin by the constructor before each test. Item copies
 * a seeded product's price, VAT rate and kitchen flag into an order line. NewParcel makes a
 * delivery order with two such lines for a new customer and can hand it to a courier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class KitchenDeliveryTests
    {
        public KitchenDeliveryTests()
        {
            TestDb.Use();
            Session.LoginWithPassword("admin", "admin");
        }

        static OrderItem Item(string name)
        {
            var p = CatalogService.Products(true).Single(x => x.Name == name);
            return new OrderItem { ProductId = p.Id, ProductName = p.Name, Quantity = 1, UnitPrice = p.Price, VatRate = p.VatRate, SendToKitchen = p.SendToKitchen };
        }

        static int Courier(string username) => DeliveryService.Couriers().Single(u => u.Username == username).Id;

        static int NewParcel(int? courierId = null, OrderType type = OrderType.Paket)
        {
            // The random parts keep each test customer distinct across runs.
            var c = new Customer { Name = "test " + Guid.NewGuid().ToString("N").Substring(0, 8), Phone = "0532 " + new Random().Next(1000000, 9999999), Address = "Test Sok. 1" };
            c.Id = CustomerService.Save(c);
            // Kapıda Nakit and 25 are passed to Create. The delivery test's expected total of 320
            // + 40 + 25 includes this 25 on top of the two items.
            int id = DeliveryService.Create(type, c, new List<OrderItem> { Item("Izgara Köfte"), Item("Ayran") }, null, "Kapıda Nakit", 25);
            if (courierId != null) DeliveryService.AssignCourier(id, courierId);
            return id;
        }

        [Fact]
        public void TableItemGoesThroughKitchenToReadyAndComesBackOnRecall()
        {
            var table = OrderService.GetTables().First(t => t.OrderId == null);
            // The ticket must hold only Adana Kebap. Kola is sent as well, but its copied kitchen
            // flag keeps it off the ticket.
            int oid = OrderService.SendTableItems(table.Id, null, new List<OrderItem> { Item("Adana Kebap"), Item("Kola") }, 2);

            var ticket = KitchenService.ActiveTickets().Single(t => t.Order.Id == oid);
            var it = Assert.Single(ticket.Items);
            Assert.Equal("Adana Kebap", it.ProductName);

            // two taps, as the board does: Mutfakta → Hazırlanıyor → Hazır
            KitchenService.SetItemStatus(it.Id, ItemStatus.Hazirlaniyor);
            Assert.Equal(ItemStatus.Hazirlaniyor, KitchenService.ActiveTickets().Single(t => t.Order.Id == oid).Items[0].Status);
            KitchenService.SetItemStatus(it.Id, ItemStatus.Hazir);
            // Once its only kitchen item is Hazir, the ticket leaves the active list. The table
            // tile then counts one ready item, and the item shows among the recently ready items
            // with a ReadyAt time.
            Assert.DoesNotContain(KitchenService.ActiveTickets(), t => t.Order.Id == oid);
            Assert.Equal(1, OrderService.GetTables().Single(t => t.Id == table.Id).ReadyCount);
            Assert.NotNull(KitchenService.RecentlyReady().Single(i => i.Id == it.Id).ReadyAt);

            // Recall takes the ready item back to Mutfakta. This puts the ticket back on the
            // active list and drops the item from the recently ready list.
            KitchenService.Recall(it.Id);
            Assert.Equal(ItemStatus.Mutfakta, KitchenService.ActiveTickets().Single(t => t.Order.Id == oid).Items.Single().Status);
            Assert.DoesNotContain(KitchenService.RecentlyReady(), i => i.Id == it.Id);
        }

        [Fact]
        public void DeliveryOrderIsCreatedReadiedAssignedDispatchedAndDeliveredClosed()
        {
            int id = NewParcel();
            var o = OrderService.Get(id);
            Assert.NotNull(o.CustomerId);
            Assert.Equal("Test Sok. 1", o.DeliveryAddress);
            Assert.Equal(320 + 40 + 25, o.Total);
            Assert.Equal(DeliveryStatus.Hazirlaniyor, o.DeliveryStatus);
            Assert.Contains(DeliveryService.Board(), x => x.Id == id);

            // Starting and then bumping the order moves its delivery status from Hazirlaniyor to
            // Hazir.
            KitchenService.StartOrder(id);
            KitchenService.BumpOrder(id);
            Assert.Equal(DeliveryStatus.Hazir, OrderService.Get(id).DeliveryStatus);

            int kurye = Courier("kurye1");
            DeliveryService.AssignCourier(id, kurye);
            Assert.True(DeliveryService.ActiveCountByCourier()[kurye] >= 1);
            // Setting Yolda stamps DispatchedAt. Deliver then records one payment of the full
            // total by the given method, closes the order and marks it Teslim. The delivered order
            // stays in the courier's list.
            DeliveryService.SetStatus(id, DeliveryStatus.Yolda);
            Assert.NotNull(OrderService.Get(id).DispatchedAt);

            DeliveryService.Deliver(id, "Kredi Kartı");
            o = OrderService.Get(id);
            Assert.Equal(OrderStatus.Kapali, o.Status);
            Assert.Equal(DeliveryStatus.Teslim, o.DeliveryStatus);
            Assert.Equal(o.Total, o.Paid);
            Assert.Equal("Kredi Kartı", OrderService.GetPayments(id).Single().Method);
            Assert.Contains(DeliveryService.ForCourier(kurye), x => x.Id == id);
        }

        [Fact]
        public void CourierSeesOwnOrdersAndUnclaimedOnes()
        {
            int me = Courier("kurye1"), other = Courier("kurye2");
            // Creates four orders: one for this courier, one for the other courier, one
            // unassigned, and a take-away order with no courier.
            int mine = NewParcel(me), theirs = NewParcel(other), free = NewParcel(), gelAl = NewParcel(null, OrderType.GelAl);

            var my = DeliveryService.ForCourier(me).Select(o => o.Id).ToList();
            Assert.Contains(mine, my);
            Assert.DoesNotContain(theirs, my);
            Assert.DoesNotContain(free, my);

            // the courier page's waiting list
            var waiting = DeliveryService.Board().Where(o => o.Status == OrderStatus.Acik && o.CourierId == null && o.OrderType != OrderType.GelAl
                && (o.DeliveryStatus == DeliveryStatus.Hazir || o.DeliveryStatus == DeliveryStatus.Hazirlaniyor)).Select(o => o.Id).ToList();
            // ForCourier lists only the courier's own orders. The waiting list takes open,
            // unassigned, non-take-away orders that are being prepared or are ready, so only the
            // free parcel qualifies.
            Assert.Contains(free, waiting);
            Assert.DoesNotContain(mine, waiting);
            Assert.DoesNotContain(gelAl, waiting);

            // "Teslimatı Bırak" puts it back on the waiting list
            DeliveryService.AssignCourier(mine, null);
            // Passing null clears the courier, so the order leaves that courier's list.
            Assert.DoesNotContain(DeliveryService.ForCourier(me), o => o.Id == mine);
            Assert.Null(OrderService.Get(mine).CourierId);
        }

        [Fact]
        public void Refusals()
        {
            // managers (all keys, or kurye_yonet) are not offered as couriers
            var couriers = DeliveryService.Couriers().Select(u => u.Username).ToList();
            Assert.Contains("kurye1", couriers);
            Assert.DoesNotContain("admin", couriers);
            Assert.DoesNotContain("kasa", couriers);

            // an online order awaiting approval is neither cooked nor on the delivery board
            int online = Db.Tx(s =>
            {
                // The order is created directly in OnayBekliyor, with its payment marked as
                // prepaid.
                int id = OrderService.CreateOrder(s, OrderType.Online, null, 0, null, "Yemeksepeti", Guid.NewGuid().ToString("N"), null, "Online Ödendi", true, DeliveryStatus.OnayBekliyor);
                OrderService.InsertItems(s, id, new List<OrderItem> { Item("Künefe") });
                return id;
            });
            Assert.DoesNotContain(KitchenService.ActiveTickets(), t => t.Order.Id == online);
            Assert.DoesNotContain(DeliveryService.Board(), o => o.Id == online);

            // a cancelled item can't be tapped forward, and an item still cooking can't be recalled
            int id2 = NewParcel();
            var items = OrderService.GetItems(id2);
            var kofte = items.Single(i => i.SendToKitchen);
            OrderService.CancelItem(kofte.Id, 1, "test", false);
            // The cancelled row keeps Iptal, because SetItemStatus does not move it to Hazir.
            KitchenService.SetItemStatus(kofte.Id, ItemStatus.Hazir);
            Assert.Equal(ItemStatus.Iptal, OrderService.GetItems(id2).Single(i => i.Id == kofte.Id).Status);
            int id3 = NewParcel();
            var cooking = OrderService.GetItems(id3).Single(i => i.SendToKitchen);
            // A newly created parcel's kitchen item is still Mutfakta, and Recall leaves it there.
            KitchenService.Recall(cooking.Id);
            Assert.Equal(ItemStatus.Mutfakta, OrderService.GetItems(id3).Single(i => i.Id == cooking.Id).Status);
        }
    }
}

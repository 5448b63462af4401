/*
 * Follows one customer through CustomerService. Saving normalises the name, and a paid take-away
 * order gives the customer history. Lookup by phone, search and deletion are then checked against
 * that history, and a random seven-digit tail keeps the phone number distinct between runs.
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
    public class CustomerServiceTests
    {
        [Fact]
        public void CustomerSavedFoundAndShownWithHistory()
        {
            TestDb.Use();
            string tail = new Random().Next(1000000, 9999999).ToString();
            var c = new Customer { Name = " şükrü ılgaz ", Phone = "0532 " + tail, Address = "Çiçek Sok. 5" };
            CustomerService.Save(c);
            // Save trims the name and upper-cases it with Turkish letters, writing the result back
            // into the object.
            Assert.Equal("ŞÜKRÜ ILGAZ", c.Name);

            // a closed take-away order of 2 x 45 for this customer
            int oid = Db.Tx(s =>
            {
                int id = OrderService.CreateOrder(s, OrderType.GelAl, null, 0, c);
                OrderService.InsertItems(s, id, new List<OrderItem> { new OrderItem { ProductId = 0, ProductName = "Test", Quantity = 2, UnitPrice = 45, SendToKitchen = false } });
                return id;
            });
            Assert.True(OrderService.AddPayment(oid, 90, "Nakit"));

            // The same digits, written with a country code and punctuation, still find the
            // customer; an empty phone finds none.
            Assert.Equal(c.Id, CustomerService.FindByPhone("+90 (532) " + tail.Substring(0, 3) + "-" + tail.Substring(3)).Id);
            Assert.Null(CustomerService.FindByPhone(""));

            // The search is written without Turkish letters and still matches. The one paid order
            // of 2 × 45 gives an order count of 1 and a total spent of 90.
            var found = CustomerService.Search("sukru ilgaz").Single(x => x.Id == c.Id);
            Assert.Equal(1, found.OrderCount);
            Assert.Equal(90, found.TotalSpent);
            Assert.Equal(oid, CustomerService.History(c.Id).Single().Id);

            // a customer with order history is kept
            Assert.False(CustomerService.Delete(c.Id));
            var other = new Customer { Name = "Geçici" };
            CustomerService.Save(other);
            Assert.True(CustomerService.Delete(other.Id));
        }
    }
}

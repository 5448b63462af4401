/*
 * Drives OrderService the way the order page and payment dialog call it. Each test gets tables in
 * a new area and new products, sends lines to a table, and checks totals, stock, item statuses and
 * table occupancy after cancelling, gifting, discounting, moving, merging and paying. Modal, All
 * and Click let the dialog tests run modal WinForms dialogs unattended: a timer answers each
 * dialog as it opens, and OnClick invoked by reflection stands in for a tap. These helpers are
 * internal, and CatalogServiceTests uses them for the products page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Pages;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;
using Xunit;

namespace TorraLia.Tests
{
    /// <summary>The order page's and payment dialog's jobs through OrderService, called as the page calls it,
    /// on tables of an area of their own.</summary>
    public class OrderServiceTests
    {
        /// <summary>
        /// Each call creates an area with a fresh tag and n tables numbered from 1 with capacity 4,
        /// so tests never share a table or find an order already open on one.
        /// </summary>
        static int[] Tables(int n)
        {
            TestDb.Use();
            var tag = Fixture.Tag();
            var a = new Area { Name = "Sipariş " + tag, SortOrder = 50 };
            FloorService.SaveArea(a);
            FloorService.AddTables(a.Id, tag + "-", 1, n, 4);
            return OrderService.GetTables().Where(t => t.AreaId == a.Id).Select(t => t.Id).ToArray();
        }

        /// <summary>
        /// Each product gets its own category. The flag before the last argument is true only when
        /// a stock is given, and the last argument carries that stock, or 0.
        /// </summary>
        static int Product(decimal price, decimal? stock = null)
        {
            var tag = Fixture.Tag();
            return Fixture.Product(Fixture.Category("Kategori " + tag), "Ürün " + tag, price, 10, true, stock != null, stock ?? 0);
        }

        /// <summary>An unsent line as OrderPage.AddProduct builds it.</summary>
        static OrderItem Line(int product, decimal qty, decimal price, bool kitchen = true, bool gift = false) =>
            new OrderItem { ProductId = product, ProductName = "Ürün #" + product, Quantity = qty, UnitPrice = price, VatRate = 10,
                SendToKitchen = kitchen, IsComplimentary = gift, Status = ItemStatus.Bekliyor, CreatedAt = DateTime.Now };

        /// <summary>
        /// Sends with no known order id and 0 guests. The first test shows that a second send joins
        /// the table's open order.
        /// </summary>
        static int Send(int table, params OrderItem[] items) => OrderService.SendTableItems(table, null, items.ToList(), 0);
        static decimal Stock(int product) => Db.Scalar<decimal>("SELECT StockQty FROM Products WHERE Id=@product", new { product });
        static int? OpenOrder(int table) => OrderService.GetTables().Single(t => t.Id == table).OrderId;

        /// <summary>As OrderPage.CancelSaved: stock goes back unless the reason names waste.</summary>
        static void Cancel(OrderItem it, decimal qty, string reason) =>
            OrderService.CancelItem(it.Id, qty, reason, !reason.ToLower().Contains("zayi") && !reason.ToLower().Contains("fire"));

        /// <summary>Runs act; each dialog it opens goes to the next step, or with no step (null) left its message is
        /// recorded and it is closed. Returns the recorded messages.</summary>
        internal static List<string> Modal(Action act, params Action<Form>[] steps)
        {
            // said collects the recorded messages, busy holds dialogs whose step is still running,
            // and next counts the steps already used.
            var said = new List<string>(); var busy = new HashSet<Form>(); int next = 0;
            // A WinForms timer ticks on the UI thread and keeps ticking inside the message loop of
            // a modal dialog, so it reaches dialogs that act opens and waits on.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var top = Application.OpenForms.OfType<DialogBase>().LastOrDefault(f => f.Visible);
                    // A dialog stays in busy while its step runs. If that step opens another
                    // dialog, the parent is skipped until the child closes and the step returns,
                    // and only then can the next step go to the parent.
                    if (top == null || busy.Contains(top)) return;
                    busy.Add(top);
                    // Steps are taken in order. A null step, or running out of steps, records the
                    // dialog's label texts joined by spaces and then closes it.
                    var step = (next < steps.Length ? steps[next++] : null)
                        ?? (f => { said.Add(string.Join(" ", ((DialogBase)f).Content.Controls.OfType<Label>().Select(l => l.Text))); f.Close(); });
                    // BeginInvoke runs the step after the tick returns, so a step that opens a
                    // nested modal dialog does not block the timer.
                    top.BeginInvoke(new Action(() => { step(top); busy.Remove(top); }));
                };
                timer.Start();
                act();
            }
            return said;
        }

        /// <summary>
        /// Returns every descendant of c depth-first, each parent before its children; c itself is
        /// not included.
        /// </summary>
        internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// Calls the protected OnClick on the first PosButton with this text, which raises its
        /// Click handlers as a tap would.
        /// </summary>
        internal static void Click(Control root, string text) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(All(root).OfType<PosButton>().First(b => b.Text == text), new object[] { EventArgs.Empty });

        [Fact]
        public void TableOrderSentWithItemsStockAndTheDaysNumber()
        {
            var t = Tables(1);
            int food = Product(100), drink = Product(40, 20);
            // OrderNo continues from the highest number among today's orders, so the new order
            // must get that number plus one.
            int before = Db.Scalar<int>("SELECT ISNULL(MAX(OrderNo),0) FROM Orders WHERE CreatedAt >= CAST(GETDATE() AS DATE)", null);
            // Worked: 2 × 100 plus 3 × 40 gives 320. The drink's stock drops from 20 to 17 with a
            // sale movement of -3, and the line sent with kitchen false goes straight to Servis.
            int id = OrderService.SendTableItems(t[0], null, new List<OrderItem> { Line(food, 2, 100), Line(drink, 3, 40, kitchen: false) }, 2);

            var o = OrderService.Get(id);
            Assert.Equal(before + 1, o.OrderNo);
            Assert.Equal(t[0], o.TableId);
            Assert.Equal(2, o.GuestCount);
            Assert.Equal(320m, o.Total);
            Assert.Equal(new[] { ItemStatus.Mutfakta, ItemStatus.Servis }, OrderService.GetItems(id).Select(i => i.Status).ToArray());
            Assert.Equal(17m, Stock(drink));
            Assert.Equal(-3m, Db.Scalar<decimal>("SELECT Quantity FROM StockMovements WHERE OrderId=@id AND Type=N'Satış'", new { id }));
            Assert.Equal(id, OpenOrder(t[0]));
            // a page that does not know the order yet adds to the table's open order
            Assert.Equal(id, Send(t[0], Line(food, 1, 100)));
            Assert.Equal(3, OrderService.GetItems(id).Count);
        }

        [Fact]
        public void SentItemCancelledWithAReason()
        {
            var t = Tables(1);
            int p = Product(50, 10);
            int id = Send(t[0], Line(p, 3, 50));
            Cancel(OrderService.GetItems(id).Single(), 1, "Müşteri vazgeçti");
            var rows = OrderService.GetItems(id);
            // Cancelling 1 of 3 splits the row: 2 stay live and a new row of 1 carries the reason.
            // Stock goes 10 − 3 + 1 = 8, and the total is 2 × 50 = 100.
            Assert.Equal(new[] { 2m, 1m }, rows.Select(i => i.Quantity));
            Assert.Equal(new[] { null, "Müşteri vazgeçti" }, rows.Select(i => i.CancelReason));
            Assert.Equal(8m, Stock(p));
            Assert.Equal(100m, OrderService.Get(id).Total);

            // a waste reason: no stock back, a Fire movement instead
            Cancel(rows[0], 5, "Zayi / Fire");
            Assert.Equal(8m, Stock(p));
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM StockMovements WHERE OrderId=@id AND Type=N'Fire'", new { id }));
            Assert.Equal(0m, OrderService.Get(id).Total);
            // a cancelled row is not cancelled twice
            Cancel(rows[0], 2, "Müşteri vazgeçti");
            Assert.Equal(8m, Stock(p));
        }

        [Fact]
        public void ComplimentaryOnAndOff()
        {
            var t = Tables(1);
            int p = Product(80), drink = Product(20, 5);
            int id = Send(t[0], Line(p, 1, 80), Line(drink, 1, 20, gift: true));
            // a line sent on the house is left out of the total but still leaves the stock
            Assert.Equal(80m, OrderService.Get(id).Total);
            Assert.Equal(4m, Stock(drink));
            // The gift line is left out, so the total is 80, yet the drink's stock still went from
            // 5 to 4. Marking the 80 line complimentary then brings the total to 0, and clearing
            // the mark restores 80.
            var it = OrderService.GetItems(id)[0];
            OrderService.SetComplimentary(it.Id, true);
            Assert.True(OrderService.GetItems(id)[0].IsComplimentary);
            Assert.Equal(0m, OrderService.Get(id).Total);
            OrderService.SetComplimentary(it.Id, false);
            Assert.Equal(80m, OrderService.Get(id).Total);
        }

        [Fact]
        public void DiscountWithinTheLimitAndOneAboveRefused()
        {
            var t = Tables(1);
            int id = Send(t[0], Line(Product(100), 2, 100));
            AppSettings.Set("MaxDiscountPercent", "10");
            try
            {
                // With a 10 percent limit, 20 off 200 is exactly at the limit and passes. 20.01 is
                // over the limit, so CheckDiscount shows a message, which Modal records, and
                // returns false. The limit is reset to empty afterwards.
                Assert.True(Prefs.CheckDiscount(20, 200));
                OrderService.ApplyDiscount(id, Math.Min(20, 200));
                Assert.Equal(180m, OrderService.Get(id).Total);
                bool ok = true;
                var said = Modal(() => ok = Prefs.CheckDiscount(20.01m, 200));
                Assert.False(ok);
                Assert.StartsWith("İndirim en fazla %10 olabilir", said.Single());
            }
            finally { AppSettings.Set("MaxDiscountPercent", ""); }
        }

        [Fact]
        public void OrderTransferredToAFreeTableThenMergedIntoAnOccupiedOne()
        {
            var t = Tables(3);
            int p = Product(100);
            int a = Send(t[0], Line(p, 1, 100)), b = Send(t[2], Line(p, 2, 100));
            // Moving to the free t[1] keeps the same order id and frees t[0].
            Assert.Equal(a, OrderService.TransferOrder(a, t[1]));
            Assert.Equal(t[1], OrderService.Get(a).TableId);
            Assert.Null(OpenOrder(t[0]));

            OrderService.ApplyDiscount(a, 5);
            OrderService.ApplyDiscount(b, 10);
            // to the table it already stands on: nothing to merge
            Assert.Equal(a, OrderService.TransferOrder(a, t[1]));
            Assert.Equal((OrderStatus.Acik, 5m, a), (OrderService.Get(a).Status, OrderService.Get(a).Discount, OpenOrder(t[1])));
            // Moving onto the occupied t[2] merges a into b. a becomes Birlesti with a note naming
            // b, and b's total is 100 + 200 − 5 − 10 = 285, so both discounts carry over.
            Assert.Equal(b, OrderService.TransferOrder(a, t[2]));
            var src = OrderService.Get(a);
            Assert.Equal(OrderStatus.Birlesti, src.Status);
            Assert.Contains("[Birleşti → #" + b + "]", src.Note);
            Assert.Equal(285m, OrderService.Get(b).Total);
            Assert.Equal(2, OrderService.GetItems(b).Count);
            Assert.Null(OpenOrder(t[1]));
        }

        [Fact]
        public void TablesMergedWithTheirPayments()
        {
            var t = Tables(3);
            int p = Product(30);
            int a = Send(t[0], Line(p, 1, 30)), b = Send(t[1], Line(p, 2, 30)), c = Send(t[2], Line(p, 1, 30));
            OrderService.AddPayment(b, 10, "Nakit");
            // Merging b and c into a gives 30 + 60 + 30 = 120. b's payment of 10 moves along and
            // becomes the target's paid amount.
            OrderService.MergeTables(new List<int> { b, c }, a);
            var o = OrderService.Get(a);
            Assert.Equal(120m, o.Total);
            Assert.Equal(10m, o.Paid);
            Assert.All(new[] { b, c }, x => Assert.Equal(OrderStatus.Birlesti, OrderService.Get(x).Status));
            Assert.Null(OpenOrder(t[1]));
        }

        [Fact]
        public void ItemsMovedToAnotherTable()
        {
            var t = Tables(2);
            int p = Product(50), q = Product(20);
            int a = Send(t[0], Line(p, 3, 50), Line(q, 1, 20));
            var items = OrderService.GetItems(a);
            // Moving one unit of each line to the free t[1] opens an order there worth 50 + 20 =
            // 70 and leaves 2 units of the first line on a.
            OrderService.MoveItems(a, new List<(int, decimal)> { (items[0].Id, 1), (items[1].Id, 1) }, t[1]);
            int b = OpenOrder(t[1]).Value;
            Assert.Equal(70m, OrderService.Get(b).Total);
            Assert.Equal(2m, OrderService.GetItems(a).Single().Quantity);

            // moving what is left closes the emptied source order
            OrderService.MoveItems(a, new List<(int, decimal)> { (items[0].Id, 2) }, t[1]);
            // b then holds 70 + 2 × 50 = 170. a is left empty, so it is cancelled rather than
            // closed, which frees t[0].
            Assert.Equal(OrderStatus.Iptal, OrderService.Get(a).Status);
            Assert.Equal(170m, OrderService.Get(b).Total);
            Assert.Null(OpenOrder(t[0]));
        }

        [Fact]
        public void PaymentByItemLeavesARemainderThenTheRestClosesTheOrder()
        {
            var t = Tables(1);
            int id = Send(t[0], Line(Product(50), 2, 50), Line(Product(30), 1, 30));
            OrderService.SetBillRequested(id, true);
            var items = OrderService.GetItems(id);
            // The total is 2 × 50 + 30 = 130. Paying 100 against both units of the first line
            // leaves 30, and AddPayment returns false because the order stays open.
            Assert.False(OrderService.AddPayment(id, 100, "Kredi Kartı", null, new List<(int, decimal)> { (items[0].Id, 2) }));
            var o = OrderService.Get(id);
            Assert.Equal(OrderStatus.Acik, o.Status);
            Assert.Equal(30m, o.Remaining);
            Assert.Equal(2m, OrderService.GetItems(id)[0].PaidQty);

            // Paying the last 30 makes AddPayment return true. The order closes, the bill request
            // is cleared and every item is set to Servis.
            Assert.True(OrderService.AddPayment(id, 30, "Nakit"));
            o = OrderService.Get(id);
            Assert.Equal(OrderStatus.Kapali, o.Status);
            Assert.NotNull(o.ClosedAt);
            Assert.False(o.BillRequested);
            Assert.All(OrderService.GetItems(id), i => Assert.Equal(ItemStatus.Servis, i.Status));
            Assert.Equal(new[] { "Kredi Kartı", "Nakit" }, OrderService.GetPayments(id).Select(x => x.Method));
            Assert.Null(OpenOrder(t[0]));
        }

        [Fact]
        public void PaymentDeleted()
        {
            var t = Tables(1);
            int id = Send(t[0], Line(Product(100), 1, 100));
            OrderService.AddPayment(id, 40, "Nakit");
            // Deleting the only payment of 40 returns the remaining amount to the full 100 and
            // writes one activity log entry naming the order.
            OrderService.DeletePayment(OrderService.GetPayments(id).Single().Id);
            Assert.Empty(OrderService.GetPayments(id));
            Assert.Equal(100m, OrderService.Get(id).Remaining);
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM ActivityLog WHERE Action=N'Ödeme Silindi' AND Detail LIKE @d", new { d = "Sipariş #" + id + " -%" }));
        }

        [Fact]
        public void WholeOrderCancelled()
        {
            var t = Tables(1);
            int p = Product(50, 10);
            int id = Send(t[0], Line(p, 2, 50), Line(Product(20), 1, 20));
            // Cancelling with restock on returns both units, so the tracked product is back at 10,
            // and every line carries the reason.
            OrderService.CancelOrder(id, "Müşteri vazgeçti", true);
            Assert.Equal(OrderStatus.Iptal, OrderService.Get(id).Status);
            Assert.All(OrderService.GetItems(id), i => Assert.Equal("Müşteri vazgeçti", i.CancelReason));
            Assert.Equal(10m, Stock(p));
            Assert.Null(OpenOrder(t[0]));
        }

        [Fact]
        public void NoteGuestsWaiterAndServedItems()
        {
            var t = Tables(1);
            int id = Send(t[0], Line(Product(50), 1, 50));
            var it = OrderService.GetItems(id).Single();
            OrderService.UpdateItemNote(it.Id, "Acısız");
            OrderService.SetNote(id, "Doğum günü");
            OrderService.SetGuestCount(id, 4);
            var waiter = Session.ActiveUsers().First(u => u.Username == "garson1");
            OrderService.ChangeWaiter(id, waiter.Id);
            // Status 3 reads as Hazir, as DataTests shows, and MarkServed must then move this line
            // to Servis.
            Db.Exec("UPDATE OrderItems SET Status=3 WHERE Id=@Id", new { it.Id });
            OrderService.MarkServed(id);

            var o = OrderService.Get(id);
            Assert.Equal(("Doğum günü", 4, waiter.FullName), (o.Note, o.GuestCount, o.WaiterName));
            it = OrderService.GetItems(id).Single();
            Assert.Equal(("Acısız", ItemStatus.Servis), (it.Note, it.Status));
        }

        [Fact]
        public void SupervisorPinApprovesAndOthersAreRefused()
        {
            TestDb.Use();
            // PIN 1234 authorizes admin for indirim; 2222 and 9999 both give null.
            Assert.Equal("admin", Session.Authorize("1234", "indirim")?.Username);
            Assert.Null(Session.Authorize("2222", "indirim"));
            Assert.Null(Session.Authorize("9999", "indirim"));
        }

        [Fact]
        public void TablePickerListsFreeTablesFirstAndAsksForOne()
        {
            var t = Tables(3);
            Send(t[0], Line(Product(10), 1, 10));
            // The filter offers only t[0] and t[1]. t[0] is occupied, so the free t[1] must be
            // listed first.
            var dlg = new TablePickerDialog("Hedef masa", false, x => t.Contains(x.Id) && x.Id != t[2]);
            List<int> listed = null;
            var r = DialogResult.None;
            // The first step records the list and taps Seç with nothing chosen. The warning that
            // opens goes to the null step and is recorded. Once the parent's step returns, the
            // third step picks the first item and confirms.
            var said = Modal(() => r = Dlg.Show(dlg),
                f => { listed = All(f).OfType<ItemView>().Single().Items.Cast<TableInfo>().Select(x => x.Id).ToList(); Click(f, "Seç"); },
                null,
                f => { var v = All(f).OfType<ItemView>().Single(); v.Selected = v.Items[0]; Click(f, "Seç"); });
            Assert.Equal(new[] { t[1], t[0] }, listed);
            Assert.Equal("Bir masa seçin.", said.Single());
            Assert.Equal(DialogResult.OK, r);
            Assert.Equal(t[1], dlg.Picked.Single().Id);
        }

        [Fact]
        public void PickerListAndTabsScrollByPartWheelStepsAndStayInRange()
        {
            // OnMouseWheel is protected and _scroll is private, so both are reached by reflection.
            var wheel = typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic);
            int Scrolled(Control c) => (int)c.GetType().GetField("_scroll", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);
            // a touchpad sends a third of a notch at a time
            var view = new ItemView { Size = new System.Drawing.Size(400, 300) };
            view.SetItems(Enumerable.Range(1, 40));
            // A delta of -40 is a third of the 120 per notch, and it must still scroll the list.
            wheel.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -40) });
            Assert.True(Scrolled(view) > 0);
            // tabs scrolled to their end come back into view when they shrink
            using (var strip = new TabStrip { Size = new System.Drawing.Size(300, 50) })
            {
                Assert.NotEqual(IntPtr.Zero, strip.Handle);
                strip.SetTabs(Enumerable.Range(1, 12).Select(i => new TabStrip.Tab { Text = "Salon " + i }));
                // -2400 is twenty notches, which scrolls to the end of twelve tabs. Replacing them
                // with a single tab must bring the scroll back to 0.
                wheel.Invoke(strip, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -2400) });
                Assert.True(Scrolled(strip) > 0);
                strip.SetTabs(new[] { new TabStrip.Tab { Text = "Bahçe" } });
                Assert.Equal(0, Scrolled(strip));
            }
        }

        [Fact]
        public void ItemSplitAsksForAnItemThenTakesAll()
        {
            var t = Tables(1);
            int id = Send(t[0], Line(Product(50), 3, 50), Line(Product(20), 1, 20));
            var dlg = new ItemSplitDialog("Aktarılacak ürünleri seçin", OrderService.GetItems(id), i => i.Quantity);
            var r = DialogResult.None;
            // Tamam with nothing chosen opens a warning, which the null step records. Tümünü Seç
            // and then Tamam close the dialog with OK, and the selection holds each line's full
            // quantity, 3 and 1.
            var said = Modal(() => r = Dlg.Show(dlg), f => Click(f, "Tamam"), null, f => { Click(f, "Tümünü Seç"); Click(f, "Tamam"); });
            Assert.Equal("En az bir ürün seçin.", said.Single());
            Assert.Equal(DialogResult.OK, r);
            Assert.Equal(new[] { 3m, 1m }, dlg.Selection.Values);
        }
    }
}

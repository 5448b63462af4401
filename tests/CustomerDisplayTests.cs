using System.Linq;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.UI;
using Xunit;

namespace TorraLia.Tests
{
    public class CustomerDisplayTests
    {
        static Form Shown() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().DeclaringType == typeof(CustomerDisplay));

        /// <summary>Off, or on with no second screen (xvfb-run has one), it opens nothing; the preview opens on the
        /// primary screen and takes the order; Start(false) closes it again.</summary>
        [Fact]
        public void OpensOnlyWhenOnWithASecondScreenOrAsAPreview()
        {
            TestDb.Use();
            var cfg = AppConfig.Current;
            try
            {
                cfg.CustomerDisplay = false;
                Assert.False(CustomerDisplay.Start(false));
                CustomerDisplay.Idle();
                Assert.Null(Shown());
                cfg.CustomerDisplay = true;
                Assert.Equal(Screen.AllScreens.Length > 1, CustomerDisplay.Start(false));

                Assert.True(CustomerDisplay.Start(true));
                Assert.Equal(Screen.PrimaryScreen.Bounds, Shown().Bounds);
                CustomerDisplay.Order(DisplayOrder.From("Masa 1", null, new[] { new OrderItem { ProductName = "Çay", Quantity = 2, UnitPrice = 25 } }, 0, 0));
                Shown().Refresh();
                cfg.CustomerDisplay = false;
                CustomerDisplay.Start(false);
                Assert.Null(Shown());
            }
            finally { cfg.CustomerDisplay = false; }
        }

        /// <summary>While the payment or thank-you view is shown, an order pushed by the order page's reload leaves it
        /// in place; Idle ends the payment view and the order shows again.</summary>
        [Fact]
        public void OrderDoesNotReplaceThePaymentOrThankYouView()
        {
            TestDb.Use();
            var d = DisplayOrder.From("Masa 1", null, new[] { new OrderItem { ProductName = "Çay", Quantity = 2, UnitPrice = 25 } }, 0, 0);
            try
            {
                CustomerDisplay.Start(true);
                var mode = Shown().GetType().GetField("Mode");
                CustomerDisplay.Payment(d, 20);
                CustomerDisplay.Order(d);
                Assert.Equal("Payment", mode.GetValue(Shown()).ToString());
                CustomerDisplay.Idle();
                CustomerDisplay.Order(d);
                Assert.Equal("Order", mode.GetValue(Shown()).ToString());
                CustomerDisplay.Thanks(30);
                CustomerDisplay.Order(d);
                Assert.Equal("Thanks", mode.GetValue(Shown()).ToString());
            }
            finally { CustomerDisplay.Start(false); }
        }
    }
}

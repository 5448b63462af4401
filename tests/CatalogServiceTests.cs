/*
 * Exercises the catalogue through CatalogService and the products page against the test database.
 * Each test calls TestDb.Use, saves its own category and product, and then finds them again by the
 * Id that Save wrote back into the object. The checks cover the listing queries, stock movements,
 * bulk pricing and the rules for deletion.
 */
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Pages;
using TorraLia.Services;
using TorraLia.UI.Controls;
using Xunit;

namespace TorraLia.Tests
{
    public class CatalogServiceTests
    {
        [Fact]
        public void ProductSavedListedAndBulkPriced()
        {
            TestDb.Use();
            var c = new Category { Name = "Test Kategori", Color = "#F59E0B", SortOrder = 99 };
            CatalogService.SaveCategory(c);
            // The expected results are that an empty barcode comes back as null, and that a
            // stock-tracked product saved with a quantity gets stock movements summing to that
            // quantity.
            var p = new Product { CategoryId = c.Id, Name = "Test Limonata", Price = 50, Barcode = "", TrackStock = true, StockQty = 12 };
            CatalogService.SaveProduct(p);

            var listed = CatalogService.Products(true).Single(x => x.Id == p.Id);
            Assert.Equal("Test Kategori", listed.CategoryName);
            Assert.Null(listed.Barcode);
            Assert.Equal(12, Db.Scalar<decimal>("SELECT SUM(Quantity) FROM StockMovements WHERE ProductId=@Id", new { p.Id }));

            // an edit leaves the stock as it is (the page writes back the quantity it loaded)
            p.StockQty = 0; p.Price = 55;
            CatalogService.SaveProduct(p);
            Assert.Equal(12, CatalogService.Products(false).Single(x => x.Id == p.Id).StockQty);

            // ProductsPage.BulkPrice: +10 % on the selected category, rounded to whole lira
            Db.Tx(s => s.Exec("UPDATE Products SET Price = ROUND(Price * @factor, 0) WHERE (@cat = 0 OR CategoryId = @cat)", new { factor = 1.1m, cat = c.Id }));
            // Worked: the price 55 set by the edit, times 1.1, is 60.5. SQL Server's ROUND to 0
            // places rounds the half away from zero, giving 61.
            Assert.Equal(61, CatalogService.Products(false).Single(x => x.Id == p.Id).Price);

            // through the page: a cut of 100 % is refused and leaves the prices
            Session.LoginWithPassword("admin", "admin");
            using (var page = new ProductsPage())
            {
                // Modal answers the dialogs in turn. The NumPad step enters 100 and confirms, and
                // the next dialog gets its %100 indir button pressed. The refusal that follows has
                // no step left, so its label text is recorded and the dialog is closed.
                var said = OrderServiceTests.Modal(() => OrderServiceTests.Click(page, "Fiyat Güncelle"),
                    f => { var pad = OrderServiceTests.All(f).OfType<NumPad>().Single(); pad.Value = "100"; pad.Press("OK"); },
                    f => OrderServiceTests.Click(f, "%100 indir"));
                Assert.Contains("%100'den küçük", said.Single());
            }
            Assert.Equal(61, CatalogService.Products(false).Single(x => x.Id == p.Id).Price);
        }

        [Fact]
        public void CategoryDeletionRefusedWhileProductsUseIt()
        {
            TestDb.Use();
            var c = new Category { Name = "Silinecek", Color = "#EF4444" };
            CatalogService.SaveCategory(c);
            var p = new Product { CategoryId = c.Id, Name = "Geçici Ürün", Price = 10 };
            CatalogService.SaveProduct(p);

            // DeleteCategory and DeleteProduct return null on success and a non-null message when
            // they refuse. The category therefore survives until its only product is gone.
            Assert.NotNull(CatalogService.DeleteCategory(c.Id));
            Assert.Contains(CatalogService.Categories(false), x => x.Id == c.Id);

            Assert.Null(CatalogService.DeleteProduct(p.Id));
            Assert.Null(CatalogService.DeleteCategory(c.Id));
            Assert.DoesNotContain(CatalogService.Categories(false), x => x.Id == c.Id);
        }

        [Fact]
        public void ProductWithHistoryIsDeactivatedNotDeleted()
        {
            TestDb.Use();
            var c = new Category { Name = "Geçmişli", Color = "#22C55E" };
            CatalogService.SaveCategory(c);
            var p = new Product { CategoryId = c.Id, Name = "Stoklu Ürün", Price = 10, TrackStock = true, StockQty = 3 };
            CatalogService.SaveProduct(p);

            // The movement written for the starting quantity of 3 gives the product history, so
            // deletion is refused and the product is set inactive instead. Products(true) leaves
            // it out, while Products(false) still lists it.
            Assert.NotNull(CatalogService.DeleteProduct(p.Id));
            Assert.False(CatalogService.Products(false).Single(x => x.Id == p.Id).IsActive);
            Assert.DoesNotContain(CatalogService.Products(true), x => x.Id == p.Id);
        }
    }
}

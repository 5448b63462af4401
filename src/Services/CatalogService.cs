/*
 * Reads and writes the menu's category and product tables. Every write runs inside Db.Tx, logs an
 * audit entry and touches the products topic (and the stock topic for products) in the same
 * transaction, so other terminals reload only after the commit. New rows are inserted with OUTPUT
 * INSERTED.Id, and that id is written back onto the object that was passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Kategoriler ve ürünler (menü).</summary>
    public static class CatalogService
    {
        /// <summary>
        /// Sorting by SortOrder and then Id gives a stable order when sort values tie.
        /// </summary>
        public static List<Category> Categories(bool activeOnly) =>
            Db.Query<Category>("SELECT * FROM Categories" + (activeOnly ? " WHERE IsActive=1" : "") + " ORDER BY SortOrder, Id", null);

        /// <summary>Satıştaki ürünler: ürün ve kategorisi aktif olmalı.</summary>
        public static List<Product> Products(bool activeOnly) =>
            Db.Query<Product>("SELECT p.*, c.Name AS CategoryName FROM Products p JOIN Categories c ON c.Id=p.CategoryId" +
                (activeOnly ? " WHERE p.IsActive=1 AND c.IsActive=1" : "") + " ORDER BY c.SortOrder, c.Id, p.SortOrder, p.Name", null);

        public static int SaveCategory(Category c)
        {
            return Db.Tx(s =>
            {
                // Id 0 marks a new category. The inserted id is stored back into c, so saving the
                // same object again performs an update.
                if (c.Id == 0)
                    c.Id = s.Scalar<int>("INSERT INTO Categories(Name, Color, SortOrder, IsActive) OUTPUT INSERTED.Id VALUES(@Name,@Color,@SortOrder,@IsActive)",
                        new { c.Name, c.Color, c.SortOrder, c.IsActive });
                else
                    s.Exec("UPDATE Categories SET Name=@Name, Color=@Color, SortOrder=@SortOrder, IsActive=@IsActive WHERE Id=@Id",
                        new { c.Name, c.Color, c.SortOrder, c.IsActive, c.Id });
                Audit.Log(s, "Kategori", c.Name);
                Db.Touch(s, "products");
                return c.Id;
            });
        }

        /// <summary>Ürünü olan kategori silinmez; dönüş: uyarı metni ya da null.</summary>
        public static string DeleteCategory(int id)
        {
            return Db.Tx(s =>
            {
                // The count check and the delete share one transaction. When products exist, the
                // warning is returned and nothing is changed, audited or touched.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Products WHERE CategoryId=@id", new { id }) > 0)
                    return "Bu kategoride ürün var. Önce ürünleri başka kategoriye taşıyın veya silin.";
                string name = s.Scalar<string>("SELECT Name FROM Categories WHERE Id=@id", new { id });
                s.Exec("DELETE FROM Categories WHERE Id=@id", new { id });
                Audit.Log(s, "Kategori Silindi", name);
                Db.Touch(s, "products");
                return null;
            });
        }

        /// <summary>Mevcut üründe stok miktarı yazılmaz — stok değişiklikleri StockService üzerinden.</summary>
        public static int SaveProduct(Product p)
        {
            return Db.Tx(s =>
            {
                // A blank or whitespace-only barcode is stored as NULL rather than as an empty
                // string.
                var args = new
                {
                    p.Id, p.CategoryId, p.Name, p.Price, p.VatRate, Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode,
                    p.TrackStock, p.StockQty, p.CriticalStock, p.Unit, p.Color, p.IsActive, p.SendToKitchen, p.SortOrder, p.CostPrice, p.Description
                };
                if (p.Id == 0)
                {
                    // On insert the opening StockQty goes into the row. When stock is tracked and
                    // the quantity is non-zero, it is also passed to StockService.LogOnly within
                    // the same transaction.
                    p.Id = s.Scalar<int>(@"INSERT INTO Products(CategoryId, Name, Price, VatRate, Barcode, TrackStock, StockQty, CriticalStock, Unit, Color, IsActive, SendToKitchen, SortOrder, CostPrice, Description)
                        OUTPUT INSERTED.Id
                        VALUES(@CategoryId,@Name,@Price,@VatRate,@Barcode,@TrackStock,@StockQty,@CriticalStock,@Unit,@Color,@IsActive,@SendToKitchen,@SortOrder,@CostPrice,@Description)", args);
                    // açılış stoğu hareket olarak iz bırakır
                    if (p.TrackStock && p.StockQty != 0) StockService.LogOnly(s, p.Id, p.StockQty, "Giriş", "Açılış stoğu");
                }
                else
                {
                    // The same args object serves both statements; its StockQty simply has no
                    // place in this SET list.
                    s.Exec(@"UPDATE Products SET CategoryId=@CategoryId, Name=@Name, Price=@Price, VatRate=@VatRate, Barcode=@Barcode, TrackStock=@TrackStock,
                        CriticalStock=@CriticalStock, Unit=@Unit, Color=@Color, IsActive=@IsActive, SendToKitchen=@SendToKitchen, SortOrder=@SortOrder,
                        CostPrice=@CostPrice, Description=@Description WHERE Id=@Id", args);
                }
                Audit.Log(s, "Ürün", $"{p.Name} - {p.Price:N2}");
                Db.Touch(s, "products", "stock");
                return p.Id;
            });
        }

        /// <summary>Geçmişte kullanılmış ürün silinmez, pasif yapılır; dönüş: bilgi metni ya da null.</summary>
        public static string DeleteProduct(int id)
        {
            return Db.Tx(s =>
            {
                string name = s.Scalar<string>("SELECT Name FROM Products WHERE Id=@id", new { id });
                string msg = null;
                // Order lines and stock movements both count as history. For example, 0 lines plus
                // 2 movements gives 2, so the product is only deactivated.
                if (s.Scalar<int>("SELECT (SELECT COUNT(*) FROM OrderItems WHERE ProductId=@id) + (SELECT COUNT(*) FROM StockMovements WHERE ProductId=@id)", new { id }) > 0)
                {
                    s.Exec("UPDATE Products SET IsActive=0 WHERE Id=@id", new { id });
                    msg = "Ürün geçmiş kayıtlarda kullanıldığı için silinmedi, pasif yapıldı.";
                }
                else
                {
                    s.Exec("DELETE FROM Products WHERE Id=@id", new { id });
                }
                // The audit label records whether the row was deleted or deactivated.
                Audit.Log(s, msg == null ? "Ürün Silindi" : "Ürün Pasif", name);
                Db.Touch(s, "products", "stock");
                return msg;
            });
        }
    }
}

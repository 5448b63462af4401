/*
 * Runs a menu-management page with a category list on the left and a product grid on the right.
 * The category list has a built-in "Tüm Ürünler" entry with Id 0 that means "no category filter".
 * Reload loads categories and products from CatalogService, rebuilds the category list and calls
 * FillGrid, which filters products by the selected category and the search text and wraps each one
 * in a ProductRow for the grid. Reload runs when the page is activated, on a "products" sync,
 * after each save or delete, when the passive toggle changes and after a bulk price change. The
 * edit dialogs change the Category or Product object they are given inside their save callback and
 * then persist it through CatalogService. Bulk pricing changes the Products table directly in one
 * transaction, writes an audit entry and touches the "products" topic.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.Data;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>Kategoriler ve ürünler — menü yönetimi.</summary>
    public class ProductsPage : PageBase
    {
        /// <summary>
        /// Holds the Id 0 entry followed by the real categories. Its selection drives FillGrid,
        /// DeleteCategory, BulkPrice and the default category of a new product.
        /// </summary>
        private readonly ItemView _catView;
        private readonly BunifuCustomDataGrid _grid;
        private readonly InputBox _search;
        /// <summary>
        /// Only the real categories, without the Id 0 entry; EditProduct refuses to open while this
        /// list is empty.
        /// </summary>
        private List<Category> _cats = new List<Category>();
        /// <summary>
        /// Filtered by _showPassive when loaded, so the subtitle and the per-category counts follow
        /// the toggle.
        /// </summary>
        private List<Product> _products = new List<Product>();
        private bool _showPassive;

        public override string Title { get { return "Ürünler & Menü"; } }
        public override string Subtitle
        {
            // Counts only active products; while passive ones are hidden, every loaded product is
            // active anyway.
            get { return _cats.Count + " kategori • " + _products.Count(p => p.IsActive) + " aktif ürün"; }
        }

        public ProductsPage()
        {
            // ===== Sol: kategoriler =====
            var catWrap = new RoundPanel { Dock = DockStyle.Left, Width = 300,
                Padding = new Padding(10, 10, 14, 12) };
            var hd = new Label { Text = "Kategoriler", Dock = DockStyle.Top, Height = 36,
                Font = Theme.Semi(12), ForeColor = Theme.Text, BackColor = Color.White,
                Padding = new Padding(4, 6, 0, 0) };

            _catView = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White,
                Gap = 4, Pad = new Padding(0, 4, 6, 4), RowHeight = o => 48,
                KeyOf = o => ((Category)o).Id };
            _catView.Painter = (g, r, o, st) =>
            {
                var c = (Category)o;
                Theme.FillRound(g, st.Selected ? Theme.PrimarySoft : (st.Hover ? Theme.SurfaceAlt : Color.White),
                    r, 10);
                // The Id 0 entry has no colour of its own, so it uses the sidebar colour.
                using (var b = new SolidBrush(c.Id == 0 ? Theme.Sidebar : Theme.Hex(c.Color)))
                    g.FillEllipse(b, r.X + 12, r.Y + 16, 16, 16);
                Theme.DrawText(g, c.Name, st.Selected ? Theme.Semi(10.5f) : Theme.F(10.5f),
                    c.IsActive ? Theme.Text : Theme.TextLight,
                    new RectangleF(r.X + 38, r.Y, r.Width - 90, r.Height), StringAlignment.Near);
                // The Id 0 entry counts every loaded product, while a real category counts only
                // its own.
                int cnt = c.Id == 0 ? _products.Count : _products.Count(p => p.CategoryId == c.Id);
                Theme.DrawText(g, cnt.ToString(), Theme.Semi(9.5f), Theme.TextMuted,
                    new RectangleF(r.Right - 50, r.Y, 40, r.Height), StringAlignment.Far);
            };
            _catView.ItemClick += o => FillGrid();
            // A long press on the Id 0 entry does nothing; for real categories the edit runs
            // through Ui.Guard.
            _catView.ItemLongPress += o => { if (((Category)o).Id != 0) Ui.Guard(() => EditCategory((Category)o)); };

            var catAct = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White,
                Padding = new Padding(0, 8, 0, 0) };
            // A new category goes after the existing ones and takes the palette colour at index
            // count modulo palette length; for example, with 5 categories and 4 colours it gets
            // index 1.
            catAct.Controls.Add(Ui.Button("Ekle", Icons.Add, BtnStyle.Soft, 86, 46, () =>
                EditCategory(new Category { SortOrder = _cats.Count + 1, Color = Theme.Palette[_cats.Count % Theme.Palette.Length] })));
            // The edit button ignores the Id 0 entry and an empty selection.
            catAct.Controls.Add(Ui.Button("", Icons.Edit, BtnStyle.Outline, 50, 46, () =>
            { if (_catView.Selected is Category c && c.Id != 0) EditCategory(c); }));
            catAct.Controls.Add(Ui.Button("", Icons.Delete, BtnStyle.Outline, 50, 46, DeleteCategory));

            // The Fill control is added first and the Bottom and Top controls after it, so
            // WinForms docks the header and action bar first and the list takes the space left
            // over.
            catWrap.Controls.Add(_catView);
            catWrap.Controls.Add(catAct);
            catWrap.Controls.Add(hd);

            // ===== Sağ: ürünler =====
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 0, 0, 0), BackColor = Theme.Bg };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg,
                WrapContents = false };
            _search = Ui.Search("Ürün adı veya barkod ara...", 320);
            _search.Margin = new Padding(0, 4, 16, 0);
            // Each change to the search text filters the already loaded products again; nothing is
            // reloaded from the service.
            _search.OnValueChanged += (s, e) => FillGrid();
            tools.Controls.Add(_search);
            // When "Tüm Ürünler" is selected, its Id of 0 is not null, so CategoryId becomes 0 and
            // the dialog opens with no category chosen. Only an empty selection falls back to the
            // first category.
            tools.Controls.Add(Btn("Yeni Ürün", Icons.Add, BtnStyle.Primary, 160, () => EditProduct(new Product
            {
                CategoryId = (_catView.Selected as Category)?.Id ?? _cats.FirstOrDefault()?.Id ?? 0,
                VatRate = 10
            })));
            tools.Controls.Add(Btn("Düzenle", Icons.Edit, BtnStyle.Outline, 140, () => { var p = Current(); if (p != null) EditProduct(p); }));
            tools.Controls.Add(Btn("Sil", Icons.Delete, BtnStyle.Outline, 100, DeleteProduct));
            tools.Controls.Add(Btn("Fiyat Güncelle", Icons.Percent, BtnStyle.Outline, 170, BulkPrice));
            var passive = Btn("Pasifler", Icons.Eye, BtnStyle.Outline, 130, null);
            // Flips the flag, shows it on the button and reloads, because the passive filter is
            // applied in Reload and not in FillGrid.
            passive.Click += (s, e) => { _showPassive = !_showPassive; passive.Checked = _showPassive; Reload(); };
            tools.Controls.Add(passive);

            var gridWrap = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _grid = Ui.Grid();
            _grid.Dock = DockStyle.Fill;
            _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, "Name", "Ürün", 200);
            Ui.Col(_grid, "CategoryName", "Kategori", 110);
            Ui.Col(_grid, "Price", "Fiyat", 80, "N2", center: true);
            Ui.Col(_grid, "VatRate", "KDV %", 55, "0", center: true);
            Ui.Col(_grid, "Barcode", "Barkod", 110);
            Ui.Col(_grid, "StockText", "Stok", 80, center: true);
            Ui.Col(_grid, "KitchenText", "Mutfak", 60);
            Ui.Col(_grid, "ActiveText", "Durum", 60);
            _grid.CellDoubleClick += (s, e) => { var p = Current(); if (p != null) Ui.Guard(() => EditProduct(p)); };
            _grid.CellFormatting += (s, e) =>
            {
                // Skips header cells (RowIndex -1) and rows that are not bound to a ProductRow.
                if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].DataBoundItem is ProductRow r)) return;
                // With CriticalStock 5, a quantity of 0 shows red, 3 shows the warning colour and
                // 8 shows green. The passive check runs afterwards, so it overrides these colours.
                if (_grid.Columns[e.ColumnIndex].Name == "StockText" && r.P.TrackStock)
                    e.CellStyle.ForeColor = r.P.StockQty <= 0 ? Theme.Danger : (r.P.StockQty <= r.P.CriticalStock ? Theme.Warning : Theme.Success);
                if (!r.P.IsActive) e.CellStyle.ForeColor = Theme.TextLight;
            };
            gridWrap.Controls.Add(_grid);

            right.Controls.Add(gridWrap);
            right.Controls.Add(tools);

            Controls.Add(right);
            Controls.Add(catWrap);
        }

        /// <summary>
        /// Toolbar buttons share a height of 48 and a right margin of 8.
        /// </summary>
        private PosButton Btn(string text, char icon, BtnStyle style, int w, Action a)
        {
            var b = Ui.Button(text, icon, style, w, 48, a);
            b.Margin = new Padding(0, 4, 8, 0);
            return b;
        }

        public override void OnActivated() { Reload(); }
        /// <summary>
        /// Other topics are ignored; BulkPrice touches "products", which also triggers this.
        /// </summary>
        public override void OnSync(HashSet<string> topics) { if (topics.Contains("products")) Reload(); }

        private void Reload()
        {
            _cats = CatalogService.Categories(false);
            _products = CatalogService.Products(false).Where(p => _showPassive || p.IsActive).ToList();
            // The Id 0 entry is rebuilt on every reload and placed before the real categories.
            _catView.SetItems(new Category[] { new Category { Id = 0, Name = "Tüm Ürünler" } }.Concat(_cats), true);
            // When the list has no selection, it falls back to the first item, which is the Id 0
            // entry.
            if (_catView.Selected == null && _catView.Items.Count > 0) _catView.Selected = _catView.Items[0];
            FillGrid();
            // Main can be null, so the title is refreshed only when it is set.
            if (Main != null) Main.RefreshTitle();
        }

        private void FillGrid()
        {
            // No selection is treated like Id 0, meaning all products.
            int cat = (_catView.Selected as Category)?.Id ?? 0;
            string q = (_search.Text ?? "").Trim();
            var rows = _products
                .Where(p => (cat == 0 || p.CategoryId == cat) && TextSearch.MatchFields(q, p.Name, p.Barcode))
                .Select(p => new ProductRow { P = p }).ToList();
            // A new list of wrappers is bound each time. The category list is repainted so its
            // counts match.
            _grid.DataSource = rows;
            _catView.Invalidate();
        }

        /// <summary>
        /// Returns null when the grid has no current row.
        /// </summary>
        private Product Current() { return (_grid.CurrentRow?.DataBoundItem as ProductRow)?.P; }

        private void EditCategory(Category c)
        {
            var dlg = new EditDialog(c.Id == 0 ? "Yeni Kategori" : "Kategori Düzenle", 700, 460, Icons.Tag);
            var name = dlg.TextField("Kategori adı", c.Name, 400);
            var order = dlg.NumberField("Sıra", c.SortOrder, 160);
            var color = dlg.ColorField("Renk", c.Color, 620);
            var active = dlg.SwitchField("Aktif", c.IsActive, 300);
            dlg.OnSave(() =>
            {
                // The checks run before any field is written, so a failed check leaves the object
                // unchanged.
                if (!EditDialog.Require((name, "Kategori adı"))) return false;
                c.Name = name.Text.Trim();
                // The number is cut to an int, so 2.7 becomes 2.
                c.SortOrder = (int)Ui.ParseDecimal(order.Text);
                c.Color = color.Value;
                c.IsActive = active.Value;
                CatalogService.SaveCategory(c);
                return true;
            });
            if (Dlg.Show(dlg) == DialogResult.OK) { Toast.Show("Kategori kaydedildi", ToastKind.Success); Reload(); }
        }

        private void DeleteCategory()
        {
            // Returns without action for the Id 0 entry or when nothing is selected.
            if (!(_catView.Selected is Category c) || c.Id == 0) return;
            if (!Dlg.Confirm("'" + c.Name + "' kategorisi silinsin mi?", "Kategori Sil", "Sil")) return;
            // The service returns an error message or null. On an error the list is not reloaded.
            string err = CatalogService.DeleteCategory(c.Id);
            if (err != null) { Dlg.Warn(err); return; }
            Reload();
        }

        private void EditProduct(Product p)
        {
            // A product needs a real category, so the dialog will not open without one.
            if (_cats.Count == 0) { Dlg.Warn("Önce bir kategori ekleyin."); return; }
            var dlg = new EditDialog(p.Id == 0 ? "Yeni Ürün" : "Ürün Düzenle", 760, 760, Icons.Tag);
            var name = dlg.TextField("Ürün adı", p.Name, 440);
            var cat = dlg.SelectField("Kategori", _cats, c => c.Id == p.CategoryId, c => c.Name, 240);
            var price = dlg.NumberField("Satış fiyatı (₺, KDV dahil)", p.Price, 220, true);
            var cost = dlg.NumberField("Maliyet (₺)", p.CostPrice, 200, true);
            // If the current rate is not one of 0, 1, 10 or 20, nothing is preselected and saving
            // falls back to 10.
            var vat = dlg.SelectField("KDV oranı", new decimal[] { 0, 1, 10, 20 }, x => x == p.VatRate, x => "%" + x.ToString("0"), 200);
            var barcode = dlg.TextField("Barkod", p.Barcode, 300);
            // A null unit preselects "Adet".
            var unit = dlg.SelectField("Birim", new[] { "Adet", "Porsiyon", "Kg", "Gr", "Lt", "Şişe", "Kutu" },
                x => x == (p.Unit ?? "Adet"), null, 200);
            var kitchen = dlg.SwitchField("Mutfağa gönder", p.SendToKitchen, 220, "Mutfak ekranı / fişi");
            var active = dlg.SwitchField("Satışta", p.IsActive, 200);
            var track = dlg.SwitchField("Stok takibi", p.TrackStock, 220, "Satışta stoktan düşer");
            // For an existing product the stock amount is shown read-only, yet the save callback writes it
            // back unchanged. For a new product it is the opening stock.
            var qty = dlg.NumberField(p.Id == 0 ? "Açılış stoğu" : "Mevcut stok (Stok sayfasından değiştirilir)", p.StockQty, 300, true);
            // The stock field can be edited only for a new product.
            qty.Enabled = p.Id == 0;
            var crit = dlg.NumberField("Kritik seviye", p.CriticalStock, 200, true);
            // A null colour is shown as an empty value.
            var color = dlg.ColorField("Döşeme rengi (boş: kategori rengi)", p.Color ?? "", 660);
            dlg.OnSave(() =>
            {
                if (!EditDialog.Require((name, "Ürün adı"))) return false;
                if (cat.SelectedItem == null) { Dlg.Warn("Kategori seçin."); return false; }
                string bc = barcode.Text.Trim();
                // Barcodes are checked for uniqueness against every product, passive ones included,
                // even when the list hides them.
                if (bc.Length > 0 && CatalogService.Products(false).Any(x => x.Id != p.Id && x.Barcode == bc))
                { Dlg.Warn("Bu barkod başka bir üründe kayıtlı."); return false; }
                p.Name = name.Text.Trim();
                // The cast is safe here because the list is built from _cats and the null case was
                // rejected above.
                p.CategoryId = ((Category)cat.SelectedItem).Id;
                p.Price = Ui.ParseDecimal(price.Text);
                p.CostPrice = Ui.ParseDecimal(cost.Text);
                p.VatRate = (decimal)(vat.SelectedItem ?? 10m);
                p.Barcode = bc;
                p.Unit = unit.SelectedItem as string ?? "Adet";
                p.SendToKitchen = kitchen.Value;
                p.IsActive = active.Value;
                p.TrackStock = track.Value;
                p.StockQty = Ui.ParseDecimal(qty.Text);
                p.CriticalStock = Ui.ParseDecimal(crit.Text);
                // For a product that had no colour, leaving the first palette colour in place
                // stores null, so the tile uses the category colour.
                p.Color = (color.Value == Theme.Palette[0] && string.IsNullOrEmpty(p.Color)) ? null : color.Value;
                CatalogService.SaveProduct(p);
                return true;
            });
            if (Dlg.Show(dlg) == DialogResult.OK) { Toast.Show("Ürün kaydedildi", ToastKind.Success); Reload(); }
        }

        private void DeleteProduct()
        {
            var p = Current();
            if (p == null) return;
            if (!Dlg.Confirm("'" + p.Name + "' silinsin mi?", "Ürün Sil", "Sil")) return;
            string err = CatalogService.DeleteProduct(p.Id);
            // Unlike a category delete, the message is only informational and the list reloads
            // anyway.
            if (err != null) Dlg.Info(err);
            Reload();
        }

        private void BulkPrice()
        {
            // Default percentage shown in the input dialog.
            int amount = 10;
            var cat = _catView.Selected as Category;
            string scope = (cat == null || cat.Id == 0) ? "tüm ürünlere" : "'" + cat.Name + "' kategorisine";

            decimal? val = Dlg.Number("Toplu fiyat güncelleme", amount, true,
                "Yüzde oranını girin (" + scope + " uygulanır). İndirim için ekranda '-' kullanmayın; sonraki adımda seçin.", " %");
            // Cancelling or entering 0 stops here.
            if (val == null || val == 0m) return;

            // 0 means a markup, 1 means a discount, and a negative value means the user cancelled.
            int dir = Dlg.Choice("Yön", new[] { "%" + val.Value.ToString("0.##") + " zam yap", "%" + val.Value.ToString("0.##") + " indir" }, null, Icons.Percent);
            if (dir < 0) return;
            // A discount of 100 percent or more would give a factor of zero or below.
            if (dir == 1 && val.Value >= 100m) { Dlg.Warn("İndirim oranı %100'den küçük olmalıdır."); return; }

            // Markup is val percent: 15 gives a factor of 1.15, and a 15 percent cut gives 0.85.
            decimal factor = dir == 0 ? (1 + val.Value / 100m) : (1 - val.Value / 100m);
            Db.Tx(s =>
            {
                // Rounds to whole units: 47.50 with a factor of 1.15 gives 54.625, which becomes
                // 55. Category 0 updates every row, passive products included, because no IsActive
                // filter is applied.
                s.Exec("UPDATE Products SET Price = ROUND(Price * @factor, 0) WHERE (@cat = 0 OR CategoryId = @cat)",
                    new { factor, cat = cat == null ? 0 : cat.Id });
                // Records the scope and factor, for example "tüm ürünlere x1.15".
                Audit.Log(s, "Toplu Fiyat", scope + " x" + factor.ToString("0.###"));
                // Marks the "products" topic so pages listening through OnSync reload.
                Db.Touch(s, "products");
            });
            Toast.Show("Fiyatlar güncellendi", ToastKind.Success);
            Reload();
        }

        /// <summary>
        /// Its property names match the grid column names, and P keeps the original Product for
        /// editing and formatting.
        /// </summary>
        private class ProductRow
        {
            public Product P;
            public string Name { get { return P.Name; } }
            public string CategoryName { get { return P.CategoryName; } }
            public decimal Price { get { return P.Price; } }
            public decimal VatRate { get { return P.VatRate; } }
            public string Barcode { get { return P.Barcode; } }
            /// <summary>
            /// Shows, for example, "12.5 Kg" for tracked stock and "—" when stock is not tracked.
            /// </summary>
            public string StockText { get { return P.TrackStock ? P.StockQty.ToString("0.##") + " " + P.Unit : "—"; } }
            public string KitchenText { get { return P.SendToKitchen ? "Evet" : "Hayır"; } }
            public string ActiveText { get { return P.IsActive ? "Aktif" : "Pasif"; } }
        }
    }
}

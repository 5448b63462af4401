/*
 * Shows stocked products as a filterable grid with four summary cards, and a second tab listing
 * the last 30 days of stock movements. Reload pulls the product list from StockService into
 * _items, which feeds the grid through Fill, the painted cards and the page subtitle. Entry, exit
 * and count actions pick a product, ask for a quantity, write through StockService and then call
 * Reload so every view shows the new numbers. Activation and sync events for the stock or products
 * topics also trigger Reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;
using Bunifu.Framework.UI;

namespace TorraLia.Pages
{
    /// <summary>Stok ekranı: stok durum listesi &amp; hareketler, giriş/çıkış/fire/sayım ve kritik stok uyarıları.</summary>
    public class StockPage : PageBase
    {
        public override string Title => "Stok Takibi";
        /// <summary>
        /// The critical count here uses StockQty &lt;= CriticalStock, so it includes out-of-stock
        /// items, while the critical filter tab and card only count items with stock above zero.
        /// </summary>
        public override string Subtitle => $"{_items.Count} stoklu ürün • {_items.Count(p => p.StockQty <= p.CriticalStock)} kritik";

        private readonly BunifuCustomDataGrid _grid, _moves;
        private List<Product> _items = new List<Product>();
        private readonly TabStrip _filter, _view;
        private readonly InputBox _search;
        private readonly Panel _cards, _stockHost, _movesHost;
        /// <summary>
        /// Read-only wrapper that exposes Product fields under the names the grid columns bind to,
        /// plus the derived Value and State.
        /// </summary>
        private class StockRow
        {
            public Product P;
            public string Name => P.Name;
            public string CategoryName => P.CategoryName;
            public decimal StockQty => P.StockQty;
            public string Unit => P.Unit;
            public decimal CriticalStock => P.CriticalStock;
            public decimal CostPrice => P.CostPrice;
            /// <summary>
            /// Negative stock is clamped to zero so an oversold item adds nothing to the value
            /// instead of subtracting from it. For example, -3 units at 10 gives 0, and 5 units at
            /// 10 gives 50. The summary card total in PaintCards uses the same formula.
            /// </summary>
            public decimal Value => Math.Max(0m, P.StockQty) * P.CostPrice;
            /// <summary>
            /// Out of stock is checked first, so it wins over critical. With critical 5, a quantity
            /// of 0 gives Tükendi, 3 gives Kritik and 6 gives Yeterli.
            /// </summary>
            public string State => P.StockQty <= 0 ? "Tükendi" : (P.StockQty <= P.CriticalStock ? "Kritik" : "Yeterli");
        }

        public StockPage()
        {
            _cards = new PaintPanel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.Bg };
            _cards.Paint += PaintCards;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false };
            _view = new TabStrip { Size = new Size(300, 50), Margin = new Padding(0, 4, 16, 0) };
            _view.SetTabs(new[] { new TabStrip.Tab { Text = "Stok Durumu", Tag = 0 }, new TabStrip.Tab { Text = "Hareketler", Tag = 1 } });
            // Only one host is visible at a time. Movements load when their tab is opened, and
            // after that only Reload refreshes them while they stay visible.
            _view.SelectedChanged += t => { _stockHost.Visible = (int)t.Tag == 0; _movesHost.Visible = (int)t.Tag == 1; if ((int)t.Tag == 1) LoadMoves(); };
            _search = Ui.Search("Ürün ara...", 220); _search.Margin = new Padding(0, 6, 16, 0);
            // Filtering runs on every keystroke against the cached _items, with no reload from the
            // service.
            _search.OnValueChanged += (_, __) => Fill();
            bar.Controls.Add(_view); bar.Controls.Add(_search);
            // Exit starts with the type Fire, but MoveStock replaces it with the exit type the
            // user picks.
            bar.Controls.Add(Btn("Stok Girişi", Icons.Add, BtnStyle.Success, 150, () => MoveStock("Giriş", 1)));
            bar.Controls.Add(Btn("Çıkış / Fire", Icons.Minus, BtnStyle.Danger, 150, () => MoveStock("Fire", -1)));
            bar.Controls.Add(Btn("Sayım", Icons.Calculator, BtnStyle.Info, 120, Count));
            bar.Controls.Add(Btn("", Icons.Sync, BtnStyle.Outline, 50, Reload));

            _filter = new TabStrip { Dock = DockStyle.Top, Height = 50 };
            _filter.SetTabs(new[] { new TabStrip.Tab { Text = "Tümü", Tag = 0 },
                new TabStrip.Tab { Text = "Kritik Seviye", Tag = 1, Color = Theme.Warning },
                new TabStrip.Tab { Text = "Tükenen", Tag = 2, Color = Theme.Danger } });
            _filter.SelectedChanged += _ => Fill();

            _stockHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            var wrap = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _grid = Ui.Grid(); _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, "Name", "Ürün", 180);
            Ui.Col(_grid, "CategoryName", "Kategori", 110);
            Ui.Col(_grid, "StockQty", "Mevcut", 70, "0.##", right: true);
            Ui.Col(_grid, "Unit", "Birim", 55);
            Ui.Col(_grid, "CriticalStock", "Kritik", 60, "0.##", right: true);
            Ui.Col(_grid, "CostPrice", "Maliyet", 70, "N2", right: true);
            Ui.Col(_grid, "Value", "Stok Değeri", 85, "N2", right: true);
            Ui.Col(_grid, "State", "Durum", 80);
            _grid.CellFormatting += (s, e) =>
            {
                // Header cells and rows without a StockRow are skipped.
                if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].DataBoundItem is StockRow r)) return;
                if (_grid.Columns[e.ColumnIndex].Name == "State" || _grid.Columns[e.ColumnIndex].Name == "StockQty")
                {
                    // Uses the same thresholds as StockRow.State, so the quantity and state cells
                    // always share a color.
                    e.CellStyle.ForeColor = r.StockQty <= 0 ? Theme.Danger : (r.StockQty <= r.CriticalStock ? Theme.Warning : Theme.Success);
                    e.CellStyle.Font = Theme.Semi(10.5f);
                }
            };
            wrap.Controls.Add(_grid);
            _stockHost.Controls.Add(wrap);
            // The filter strip is added after the grid wrapper, which makes it dock at the top
            // first, and the wrapper then fills the space below.
            _stockHost.Controls.Add(_filter);

            // hareketler sekmesi
            _movesHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            var movesWrap = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _moves = Ui.Grid(); _moves.Dock = DockStyle.Fill; _moves.AutoGenerateColumns = false;
            Ui.Col(_moves, "CreatedAt", "Tarih", 110, "dd.MM.yyyy HH:mm");
            Ui.Col(_moves, "ProductName", "Ürün", 160);
            Ui.Col(_moves, "Type", "Tür", 70);
            // The sign is always shown, so entries read +5 and exits read -5.
            Ui.Col(_moves, "Quantity", "Miktar", 70, "+0.##;-0.##;0", right: true);
            Ui.Col(_moves, "Note", "Açıklama", 200);
            Ui.Col(_moves, "UserName", "Kullanıcı", 110);
            _moves.CellFormatting += (s, e) => { if (e.RowIndex < 0 || _moves.Columns[e.ColumnIndex].Name != "Quantity") return;
                if (_moves.Rows[e.RowIndex].DataBoundItem is StockMovement m) e.CellStyle.ForeColor = m.Quantity < 0 ? Theme.Danger : Theme.Success; };
            movesWrap.Controls.Add(_moves);
            _movesHost.Controls.Add(movesWrap);

            // Docked controls are laid out from the last added, so the cards sit at the very top,
            // the toolbar goes under them, and the visible host fills the rest.
            Controls.Add(_stockHost); Controls.Add(_movesHost); Controls.Add(bar); Controls.Add(_cards);
        }
        /// <summary>
        /// Wraps Ui.Button with a fixed height of 48 and an 8-pixel right gap for the toolbar flow.
        /// </summary>
        private PosButton Btn(string t, char i, BtnStyle s, int w, Action a) { var b = Ui.Button(t, i, s, w, 48, a); b.Margin = new Padding(0, 4, 8, 0); return b; }

        public override void OnActivated() => Reload();
        /// <summary>
        /// Other topics are ignored, so unrelated sync events do not re-query stock.
        /// </summary>
        public override void OnSync(HashSet<string> topics) { if (topics.Contains("stock") || topics.Contains("products")) Reload(); }
        private void Reload()
        {
            _items = StockService.StockProducts();
            Fill();
            // If the movements tab is hidden, its grid is not refreshed and keeps whatever it last
            // loaded.
            if (_movesHost.Visible) LoadMoves();
            _cards.Invalidate();
            // Refreshes the header so the Subtitle counts match the new _items.
            Main?.RefreshTitle();
        }
        private void Fill()
        {
            // Filter 0 is used when no tab is selected, and a null search text counts as empty.
            int f = (int?)_filter.SelectedTab?.Tag ?? 0; string q = (_search.Text ?? "").Trim();
            // Filter 1 keeps only items above zero and at or below critical stock, and filter 2
            // keeps items at zero or below. Each match is wrapped in a new StockRow.
            _grid.DataSource = _items.Where(p => (f == 0 || (f == 1 && p.StockQty > 0 && p.StockQty <= p.CriticalStock)
                || (f == 2 && p.StockQty <= 0)) && TextSearch.Matches(p.Name, q)).Select(p => new StockRow { P = p }).ToList();
        }
        /// <summary>
        /// The window starts at midnight 30 days ago and ends one minute after now, so movements
        /// written a moment earlier are included.
        /// </summary>
        private void LoadMoves() => _moves.DataSource = StockService.Movements(DateTime.Today.AddDays(-30), DateTime.Now.AddMinutes(1));

        private void PaintCards(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Theme.Bg);
            var items = new[] { ("Stoklu ürün", _items.Count.ToString(), Theme.Info, Icons.Box),
                ("Kritik seviyede", _items.Count(p => p.StockQty > 0 && p.StockQty <= p.CriticalStock).ToString(), Theme.Warning, Icons.Warning),
                ("Tükenen", _items.Count(p => p.StockQty <= 0).ToString(), Theme.Danger, Icons.Close),
                ("Toplam stok değeri", Theme.Money(_items.Sum(p => Math.Max(0m, p.StockQty) * p.CostPrice)), Theme.Success, Icons.Money) };
            // Four cards with three 14-pixel gaps. For a width of 1000, w is 239.5 and the cards
            // start at 0, 253.5, 507 and 760.5, each 237.5 wide.
            float w = (_cards.Width - 42) / 4f;
            for (int i = 0; i < items.Length; i++)
            {
                var (title, value, c, ic) = items[i];
                var card = new RectangleF(i * (w + 14), 4, w - 2, 86);
                Theme.Card(g, card, 14, Color.White, Theme.Border, 4);
                var ico = new RectangleF(card.X + 16, card.Y + 19, 48, 48);
                using (var b = new SolidBrush(Theme.Lighten(c, .85f))) g.FillEllipse(b, ico);
                Icons.Draw(g, ic, ico, c, 20);
                Theme.DrawText(g, title, Theme.F(9.5f), Theme.TextMuted, new RectangleF(card.X + 78, card.Y + 16, card.Width - 90, 22), center: true);
                Theme.DrawText(g, value, Theme.Font(16, FontStyle.Bold), Theme.Text, new RectangleF(card.X + 78, card.Y + 38, card.Width - 90, 32), center: true);
            }
        }

        private Product PickProduct(string title)
        {
            // A row selected in the stock grid is used directly, but only while the stock tab is
            // visible. Otherwise the user picks from a dialog.
            var sel = (_grid.CurrentRow?.DataBoundItem as StockRow)?.P;
            if (sel != null && _stockHost.Visible) return sel;
            var d = new DialogBase(title, 640, 700, Icons.Box);
            // Set by the item click just before the dialog closes. It stays null if the user
            // cancels.
            Product picked = null;
            var lv = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White, Gap = 4, Pad = new Padding(0, 4, 6, 4) };
            lv.RowHeight = _ => 50;
            lv.Painter = (g, r, o, st) =>
            {
                var p = (Product)o;
                Theme.FillRound(g, st.Hover ? Theme.PrimarySoft : Theme.SurfaceAlt, r, 8);
                Theme.DrawText(g, p.Name, Theme.Semi(10.5f), Theme.Text, new RectangleF(r.X + 14, r.Y, r.Width - 140, r.Height), center: true);
                Theme.DrawText(g, $"{p.StockQty:0.##} {p.Unit}", Theme.Semi(10f), Theme.TextMuted, new RectangleF(r.Right - 130, r.Y, 116, r.Height), StringAlignment.Far, center: true);
            };
            lv.ItemClick += o => { picked = (Product)o; d.Finish(DialogResult.OK); };
            // The dialog lists every item in _items, ignoring the grid's filter and search text.
            lv.SetItems(_items);
            d.Content.Controls.Add(lv);
            d.AddButton("Vazgeç", BtnStyle.Secondary, result: DialogResult.Cancel, width: 120);
            Dlg.Show(d);
            return picked;
        }

        private void MoveStock(string type, int sign)
        {
            // Without the stock management permission the action stops before a product is asked
            // for.
            if (!OrderPage.RequirePermission("stok_yonetimi", null)) return;
            var prod = PickProduct(sign > 0 ? "Stok girişi • ürün seçin" : "Stok çıkışı • ürün seçin");
            if (prod == null) return;
            var qty = Dlg.Number($"{prod.Name} • {(sign > 0 ? "Giriş" : "Çıkış")} miktarı", null,
                hint: $"Mevcut: {prod.StockQty:0.##} {prod.Unit}", suffix: " " + prod.Unit);
            // Zero, negative or cancelled input stops here. The direction comes only from sign,
            // which is applied in the StockService.Manual calls below.
            if (qty == null || qty <= 0) return;
            if (sign < 0)
            {
                var labels = new[] { "Fire", "Zayi", "Personel", "İade (tedarikçiye)", "Diğer çıkış" };
                int k = Dlg.Choice("Çıkış türü", labels, null, Icons.Minus);
                if (k < 0) return;
                // Only the first two labels keep their own type. Personel, supplier return and
                // other exits are all saved as Çıkış, and the label tells them apart only through
                // the note.
                type = k == 0 ? "Fire" : (k == 1 ? "Zayi" : "Çıkış");
                var note = Dlg.Text("Açıklama", labels[k], multiline: false);
                // The quantity is negated so the service receives a negative change for exits. The
                // chosen label is used when no note is entered.
                StockService.Manual(prod.Id, -qty.Value, type, note ?? labels[k]);
            }
            else
            {
                var note = Dlg.Text("Açıklama", "Tedarikçi girişi", "Fatura no / tedarikçi bilgisi");
                // Entries are saved with a positive quantity and the type passed in by the caller.
                StockService.Manual(prod.Id, qty.Value, type, note ?? "");
            }
            // Uses prod from before Reload, so the toast shows the quantity that was entered, not
            // the new stock level.
            Toast.Show($"{prod.Name}: {(sign > 0 ? "+" : "-")}{qty:0.##} {prod.Unit}", ToastKind.Success);
            Reload();
        }
        private void Count()
        {
            if (!OrderPage.RequirePermission("stok_yonetimi", null)) return;
            var prod = PickProduct("Sayım • ürün seçin");
            if (prod == null) return;
            // The prompt starts at the current system quantity. Unlike MoveStock, zero is
            // accepted, because a count of zero is a valid result.
            var qty = Dlg.Number($"{prod.Name} • Sayılan miktar", prod.StockQty, hint: $"Sistemde görünen: {prod.StockQty:0.##} {prod.Unit}", suffix: " " + prod.Unit);
            if (qty == null) return;
            // The note keeps the old and new quantity, for example 12 → 9, so the movement history
            // shows what the count changed.
            StockService.Count(prod.Id, qty.Value, $"Sayım: {prod.StockQty:0.##} → {qty:0.##}");
            // The difference uses the stock read before the write. A system quantity of 12 counted
            // as 9 shows -3.
            Toast.Show($"{prod.Name} sayımı kaydedildi (fark: {qty.Value - prod.StockQty:+0.##;-0.##;0})", ToastKind.Success);
            Reload();
        }
    }
}

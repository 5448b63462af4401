/*
 * Lets the user choose, for each order item, a quantity between zero and a maximum supplied by the
 * caller, and collects it in Selection keyed by the item instances passed in. Clicking a row steps
 * its quantity up by one and wraps to zero, double-clicking jumps to the maximum, and the
 * select-all button sets every item to its maximum. The row painter reads Selection on each
 * repaint, so every handler that changes it calls Invalidate afterwards. The OK action refuses an
 * empty selection.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms; using TorraLia.Models; using TorraLia.Services; using TorraLia.UI; using TorraLia.UI.Controls;
namespace TorraLia.Pages
{
    public class ItemSplitDialog : DialogBase
    {
        private readonly ItemView _view; private readonly Func<OrderItem, decimal> _max;
        public Dictionary<OrderItem, decimal> Selection { get; }
        public ItemSplitDialog(string title, List<OrderItem> items, Func<OrderItem, decimal> maxQty) : base(title, 640, 700, Icons.List) { Selection = new Dictionary<OrderItem, decimal>(); _max = maxQty;
            // Rows with a quantity above zero get the highlighted fill and border, and items
            // missing from Selection read as 0.
            _view = new ItemView { GridMode = false, RowHeight = _ => 58, Dock = DockStyle.Fill, Painter = (g, r, o, st) => { var it = (OrderItem)o; Selection.TryGetValue(it, out var q);
                Theme.FillRound(g, q > 0 ? Theme.PrimarySoft : Theme.SurfaceAlt, r, 10f); if (q > 0) Theme.DrawRound(g, Theme.Primary, r, 10f, 1.5f);
                Theme.DrawText(g, it.ProductName, Theme.Semi(11f), Theme.Text, new RectangleF(r.X + 16, r.Y, r.Width - 220, r.Height));
                Theme.DrawText(g, $"{q:0.##} / {_max(it):0.##}", Theme.Semi(12f), q > 0 ? Theme.PrimaryDark : Theme.TextMuted, new RectangleF(r.Right - 200, r.Y, 90, r.Height), StringAlignment.Far); Theme.DrawText(g, Theme.Money(it.UnitPrice), Theme.F(10f), Theme.TextMuted, new RectangleF(r.Right - 104, r.Y, 90, r.Height), StringAlignment.Far); } };
            // A click wraps to zero once the next step would pass the maximum. With a max of 2.5
            // and q at 2, the next step is 3 > 2.5, so the item is removed. A fractional maximum
            // is therefore reached only by double-click or select-all.
            _view.SetItems(items); _view.ItemClick += o => { var it = (OrderItem)o; Selection.TryGetValue(it, out var q); q = q + 1 > _max(it) ? 0 : q + 1; if (q == 0) Selection.Remove(it); else Selection[it] = q; _view.Invalidate(); }; _view.DoubleClick += (s, e) => { if (_view.Selected is OrderItem it) { Selection[it] = _max(it); _view.Invalidate(); } };
            var b = new PosButton { Text = "Tümünü Seç", Icon = Icons.List, Style = BtnStyle.Soft, Size = new Size(160, 46) }; b.Click += (s, e) => { foreach (var it in items) Selection[it] = _max(it); _view.Invalidate(); };
            var limits = new Label { Text = "Sadece pozitif kalan miktar bu ekranda gösterilir.", AutoSize = false, Height = 32, Dock = DockStyle.Top, Font = Theme.F(9f), ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
            Content.Controls.Add(_view); Content.Controls.Add(limits); Content.Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White, Controls = { b } });
            AddButton("Tamam", BtnStyle.Primary, Icons.Check, () => { if (Selection.Count == 0) throw new Exception("En az bir ürün seçin."); }, DialogResult.OK, 140); AddButton("Vazgeç", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120); }
    }
}

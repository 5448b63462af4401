/*
 * Shows the tables that pass the caller's filter as cards grouped under area tabs, and collects
 * the chosen ones in Picked. The filtered list is built once in the constructor; each tab change
 * re-filters it by area without reloading. In single mode a double-click or the Select button adds
 * the highlighted table; in multi mode the Merge button adds every checked table. Neither button
 * closes the dialog while Picked is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI.Controls;

namespace TorraLia.UI
{
    /// <summary>Masa seçtirme diyaloğu: salon sekmeleri + masa kartları. Çağıran filtre verir.
    /// Seçilen masa(lar) Picked'te döner; multi=true ise işaretlenen masalar birleştirme için döner.</summary>
    public class TablePickerDialog : DialogBase
    {
        private readonly ItemView _view = new ItemView();
        private readonly TabStrip _areas = new TabStrip();
        /// <summary>
        /// Holds the tables after the caller's filter and sorting. Every tab change reads from this
        /// list.
        /// </summary>
        private List<TableInfo> _all;
        public List<TableInfo> Picked { get; } = new List<TableInfo>();

        public TablePickerDialog(string title, bool multi, Func<TableInfo, bool> filter, string message = null)
            : base(title, 860, 520, Icons.Grid)
        {
            _areas.Dock = DockStyle.Top; _areas.BackColor = Color.White;
            _areas.SelectedChanged += t => Fill();
            _view.Dock = DockStyle.Fill; _view.Columns = 6; _view.MultiSelect = multi;
            _view.Painter = (g, r, o, st) => TablePainter.Paint(g, r, (TableInfo)o, st);
            // Cards are identified by table Id.
            _view.KeyOf = o => ((TableInfo)o).Id;
            _view.TileMinWidth = 180; _view.TileHeight = 130;
            _view.Gap = 12;
            // In multi-select mode a double-click does nothing; tables are chosen by checking
            // them.
            _view.DoubleClick += (s, e) => { if (!multi && _view.Selected is TableInfo cur) { Picked.Add(cur); Finish(DialogResult.OK); } };
            Body.Controls.Add(_view);
            // The fill view is added before the top-docked tabs and message, so it takes the space
            // left after they dock.
            Body.Controls.Add(_areas);
            if (message != null) Body.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 30, Font = Theme.F(9.5f), ForeColor = Theme.TextMuted });
            _all = OrderService.GetTables();
            var ars = FloorService.Areas();
            // The first tab carries tag 0, which Fill treats as no area filter; the other tabs
            // carry their area Id.
            _areas.SetTabs(new[] { new TabStrip.Tab { Text = "Tüm Masalar", Tag = 0 } }.Concat(ars.Select(a => new TabStrip.Tab { Text = a.Name, Tag = a.Id })));
            _all = _all.Where(t => filter == null || filter(t)).ToList();
            // Free tables (no order) come first, then occupied ones, each group sorted by Id.
            _all = _all.OrderBy(t => t.OrderId == null ? 0 : 1).ThenBy(t => t.Id).ToList();
            _view.SetItems(_all, false);
            // A merge with nothing checked only warns and keeps the dialog open.
            if (multi) AddButton("Birleştir", BtnStyle.Warning, Icons.Merge, () => { Picked.AddRange(_view.CheckedItems.Cast<TableInfo>()); if (Picked.Count == 0) { Dlg.Warn("En az bir masa seçin."); return; } Finish(DialogResult.OK); }, DialogResult.None, 140);
            // In multi mode this button adds nothing itself, so it only closes when Picked is
            // already filled.
            AddButton("Seç", BtnStyle.Primary, Icons.Check, () => { if (!multi && _view.Selected is TableInfo cur) Picked.Add(cur); if (Picked.Count == 0) { Dlg.Warn("Bir masa seçin."); return; } Finish(DialogResult.OK); }, DialogResult.None, 130);
            AddButton("Vazgeç", BtnStyle.Secondary, '\0', null, DialogResult.Cancel, 120);
        }

        private void Fill()
        {
            // With no selected tab, or the first tab selected, the area is 0 and all tables are
            // shown.
            var area = (int?)_areas.SelectedTab?.Tag ?? 0;
            _view.SetItems(_all.Where(t => area == 0 || t.AreaId == area), false);
        }
    }
}

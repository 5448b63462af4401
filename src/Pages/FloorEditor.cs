/*
 * Builds a two-pane floor setup screen: a list of areas on the left and a tile grid of the
 * selected area's tables on the right. The selected area drives the table grid. Every path that
 * changes data ends in Reload or LoadTables, which read from FloorService again and repaint.
 * _areaList holds the areas from the last load and feeds both the default sort order for a new
 * area and the area picker in the table dialog. Edits go through modal EditDialog instances: their
 * save callbacks copy field values onto the model object and call the service, and return false to
 * keep the dialog open.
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

namespace TorraLia.Pages
{
    public class FloorEditor : Panel
    {
        private readonly ItemView _areas, _tables;
        /// <summary>
        /// Holds the areas from the last FloorService.Areas call and is replaced only in Reload, so
        /// the new-area order and the table dialog's area choices reflect that load, not live data.
        /// </summary>
        private List<Area> _areaList = new List<Area>();

        public FloorEditor()
        {
            BackColor = Theme.Bg;

            // sol: bölgeler
            RoundPanel left = new RoundPanel { Dock = DockStyle.Left, Width = 320, Padding = new Padding(10, 10, 14, 12) };
            Label lt = new Label { Text = "Bölgeler", Dock = DockStyle.Top, Height = 36, Font = Theme.Semi(12), BackColor = Color.White, ForeColor = Theme.Text, Padding = new Padding(4, 6, 0, 0) };
            _areas = new ItemView { Dock = DockStyle.Fill, GridMode = false, BackColor = Color.White, Gap = 4, Pad = new Padding(0, 4, 6, 4), RowHeight = _ => 48, KeyOf = o => ((Area)o).Id };
            _areas.Painter = (g, r, o, st) =>
            {
                Area a = (Area)o;
                // Selection wins over hover when choosing the row fill colour.
                Theme.FillRound(g, st.Selected ? Theme.PrimarySoft : st.Hover ? Theme.SurfaceAlt : Color.White, r, 10);
                Icons.Draw(g, Icons.Building, new RectangleF(r.X + 8, r.Y, 30, r.Height), Theme.Primary, 15);
                Theme.DrawText(g, a.Name, Theme.Semi(10.5f), Theme.Text, new RectangleF(r.X + 42, r.Y, r.Width - 50, r.Height), StringAlignment.Near, StringAlignment.Center);
            };
            // Clicking an area only refreshes the table tiles; LoadTables also invalidates this
            // list so the selection highlight repaints.
            _areas.ItemClick += o => LoadTables();
            FlowLayoutPanel bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
            // A new area's default sort order is one past the loaded count, e.g. with 3 areas it
            // starts at 4.
            bot.Controls.Add(Ui.Button("Ekle", Icons.Add, BtnStyle.Soft, 90, 46, () => EditArea(new Area { SortOrder = _areaList.Count + 1 })));
            bot.Controls.Add(Ui.Button("", Icons.Edit, BtnStyle.Outline, 50, 46, () => { var a = _areas.Selected as Area; if (a != null) EditArea(a); }));
            // The service reports a refused delete by returning a message, which is shown; Reload
            // runs either way so the list matches stored data after the attempt.
            bot.Controls.Add(Ui.Button("", Icons.Delete, BtnStyle.Outline, 50, 46, () => { var a = _areas.Selected as Area; if (a == null || !Dlg.Confirm(a.Name + " bölgesi silinsin mi?", "Bölge Sil", "Sil", "Vazgeç", true)) return; string e = FloorService.DeleteArea(a.Id); if (e != null) Dlg.Warn(e); Reload(); }));
            // WinForms docks controls in reverse order of adding, so the top label and bottom bar
            // claim their edges before the Fill list takes the remaining space.
            left.Controls.Add(_areas); left.Controls.Add(bot); left.Controls.Add(lt);

            // sağ: masalar
            Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 0, 0), BackColor = Theme.Bg };
            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg };
            // A new table needs a selected area; it starts in that area with capacity 4.
            tools.Controls.Add(Ui.Button("Masa Ekle", Icons.Add, BtnStyle.Primary, 150, 48, () => { var a = _areas.Selected as Area; if (a != null) EditTable(new DiningTable { AreaId = a.Id, Capacity = 4 }); }));
            tools.Controls.Add(Ui.Button("Toplu Masa Ekle", Icons.Grid, BtnStyle.Soft, 190, 48, BulkAdd));
            var hint = Ui.Label("Masayı düzenlemek için dokunun.", 9.5f, false, Theme.TextMuted);
            hint.Margin = new Padding(12, 16, 0, 0);
            tools.Controls.Add(hint);
            RoundPanel tp = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _tables = new ItemView { Dock = DockStyle.Fill, TileMinWidth = 140, TileHeight = 96, BackColor = Color.White, EmptyText = "Bu bölgede masa yok", EmptyIcon = Icons.Grid };
            _tables.Painter = (g, r, o, st) =>
            {
                DiningTable t = (DiningTable)o;
                Theme.Card(g, r, 14, st.Hover ? Theme.PrimarySoft : Theme.SurfaceAlt, Theme.Border, 3);
                Theme.DrawText(g, t.Name, Theme.Font(15, FontStyle.Bold), t.IsActive ? Theme.Text : Theme.TextLight, new RectangleF(r.X + 14, r.Y + 10, r.Width - 20, 34), StringAlignment.Near, StringAlignment.Center);
                Theme.DrawText(g, t.Capacity + " kişilik" + (t.IsActive ? "" : " • pasif"), Theme.F(9.5f), Theme.TextMuted, new RectangleF(r.X + 14, r.Y + 50, r.Width - 20, 24), StringAlignment.Near, StringAlignment.Center);
            };
            _tables.ItemClick += o => Ui.Guard(() => EditTable((DiningTable)o));
            tp.Controls.Add(_tables);
            right.Controls.Add(tp); right.Controls.Add(tools);

            // Same docking order as the left pane: the Fill panel is added first so the
            // left-docked panel keeps its 320 pixel width.
            Controls.Add(right); Controls.Add(left);
            // Called last, because LoadTables needs both item views to exist.
            Reload();
        }

        private void Reload()
        {
            _areaList = FloorService.Areas();
            _areas.SetItems(_areaList);
            // The first area is picked only when nothing is selected after SetItems, so an empty
            // floor leaves no selection and shows no tables.
            if (_areas.Selected == null && _areaList.Count > 0) _areas.Selected = _areaList[0];
            LoadTables();
        }
        private void LoadTables()
        {
            var a = _areas.Selected as Area;
            // With no selected area an empty list is shown; otherwise every table from
            // Tables(false) is filtered here by the selected area's Id.
            _tables.SetItems(a == null ? new List<DiningTable>() : FloorService.Tables(false).Where(t => t.AreaId == a.Id));
            _areas.Invalidate();
        }

        private void EditArea(Area a)
        {
            EditDialog d = new EditDialog(a.Id == 0 ? "Yeni Bölge" : "Bölge Düzenle", 560, 360, Icons.Building);
            InputBox name = d.TextField("Bölge adı (ör. Salon, Bahçe, Teras)", a.Name, 460);
            InputBox order = d.NumberField("Sıra", a.SortOrder, 160);
            d.OnSave(() =>
            {
                if (!EditDialog.Require((name, "Bölge adı"))) return false;
                // The order text is parsed with Ui.ParseDecimal and truncated by the int cast,
                // e.g. 2.7 becomes 2.
                a.Name = name.Text.Trim(); a.SortOrder = (int)Ui.ParseDecimal(order.Text);
                FloorService.SaveArea(a); return true;
            });
            if (Dlg.Show(d) == DialogResult.OK) Reload();
        }

        private void EditTable(DiningTable t)
        {
            EditDialog d = new EditDialog(t.Id == 0 ? "Yeni Masa" : "Masa " + t.Name, 620, 470, Icons.Grid);
            InputBox name = d.TextField("Masa adı / no", t.Name, 260);
            InputBox cap = d.NumberField("Kapasite", t.Capacity, 200);
            var area = d.SelectField<Area>("Bölge", _areaList, x => x.Id == t.AreaId, x => x.Name, 260);
            InputBox order = d.NumberField("Sıra", t.SortOrder, 200);
            Toggle active = d.SwitchField("Aktif", t.IsActive);
            // Only existing tables (Id not 0) get a delete button; with DialogResult.None the
            // dialog closes only through Finish(OK) after a successful delete, while a returned
            // error message keeps it open.
            if (t.Id != 0) d.AddButton("Sil", BtnStyle.Danger, Icons.Delete, () =>
            {
                if (!Dlg.Confirm(t.Name + " silinsin mi? (Geçmiş siparişi olan masalar pasif yapılır)", "Masa Sil", "Sil", "Vazgeç", true)) return;
                string e = FloorService.DeleteTable(t.Id); if (e != null) { Dlg.Warn(e); return; }
                d.Finish(DialogResult.OK);
            }, DialogResult.None, 110);
            d.OnSave(() =>
            {
                if (!EditDialog.Require((name, "Masa adı"))) return false;
                // Capacity is held to at least 1, e.g. 0 or -3 is stored as 1.
                t.Name = name.Text.Trim(); t.Capacity = Math.Max(1, (int)Ui.ParseDecimal(cap.Text));
                // If no area is chosen in the picker, the table keeps its current AreaId.
                t.AreaId = (area.SelectedItem as Area)?.Id ?? t.AreaId;
                t.SortOrder = (int)Ui.ParseDecimal(order.Text); t.IsActive = active.Value;
                FloorService.SaveTable(t); return true;
            });
            // A table moved to another area drops out of the tiles after LoadTables, since the
            // filter uses the selected area.
            if (Dlg.Show(d) == DialogResult.OK) LoadTables();
        }

        private void BulkAdd()
        {
            Area a = _areas.Selected as Area;
            if (a == null) return;
            EditDialog d = new EditDialog(a.Name + " • Toplu masa ekle", 620, 420, Icons.Grid);
            // The default prefix is the area name's first letter in upper case plus a hyphen, e.g.
            // "Bahçe" gives "B-".
            InputBox prefix = d.TextField("Ön ek (ör. S-, B-)", a.Name.Substring(0, 1).ToUpper() + "-", 200);
            // The start number defaults to one past this area's table count, e.g. 6 tables gives
            // 7.
            InputBox from = d.NumberField("Başlangıç no", FloorService.Tables(false).Count(t => t.AreaId == a.Id) + 1, 180);
            InputBox count = d.NumberField("Adet", 5, 180);
            InputBox cap = d.NumberField("Kapasite", 4, 180);
            d.OnSave(() =>
            {
                // Only the count is capped, at 100 (e.g. 250 becomes 100); the other numbers pass
                // as parsed and truncated, and the callback always returns true.
                FloorService.AddTables(a.Id, prefix.Text.Trim(), (int)Ui.ParseDecimal(from.Text), Math.Min(100, (int)Ui.ParseDecimal(count.Text)), (int)Ui.ParseDecimal(cap.Text));
                return true;
            });
            // The toast and refresh happen only when the dialog ends with OK.
            if (Dlg.Show(d) == DialogResult.OK) { Toast.Show("Masalar eklendi", ToastKind.Success); LoadTables(); }
        }
    }
}

/*
 * Shows one day's reservations in a grid, with a toolbar to change the day, add or edit a
 * reservation, and mark the selected one arrived or cancelled. Every path that changes the day, a
 * status or a saved reservation ends in Reload, which re-reads the day from ReservationService,
 * rebinds the grid and asks the main window to refresh the title. Subtitle is computed from the
 * current _list, so it only stays accurate because Reload refreshes the title after each new list.
 * Editing builds a dialog, writes the fields back into the same Reservation object on save, and
 * then reloads.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI;
using TorraLia.UI.Controls;

namespace TorraLia.Pages
{
    /// <summary>Rezervasyon defteri.</summary>
    public class ReservationsPage : PageBase
    {
        private readonly BunifuCustomDataGrid _grid;
        private readonly DateBox _date;
        /// <summary>
        /// Replaced on each Reload rather than mutated, and also used as the grid's DataSource.
        /// </summary>
        private System.Collections.Generic.List<Reservation> _list = new System.Collections.Generic.List<Reservation>();

        public override string Title => "Rezervasyonlar";
        public override string Subtitle =>
            $"{_date.Value:dd MMMM yyyy dddd} • {_list.Count(r => r.Status == 0)} bekleyen, {_list.Where(r => r.Status != 2).Sum(r => r.GuestCount)} kişi";

        public ReservationsPage()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false };
            _date = Ui.Date(DateTime.Today, 240);
            _date.Margin = new Padding(8, 8, 8, 0);
            _date.ValueChanged += (s, e) => Reload();
            // The arrow and Bugün buttons only assign _date.Value; the grid refresh comes from the
            // ValueChanged subscription above.
            bar.Controls.Add(Btn("", Icons.ChevronLeft, BtnStyle.Outline, 50, () => _date.Value = _date.Value.AddDays(-1)));
            bar.Controls.Add(_date);
            bar.Controls.Add(Btn("", Icons.ChevronRight, BtnStyle.Outline, 50, () => _date.Value = _date.Value.AddDays(1)));
            bar.Controls.Add(Btn("Bugün", Icons.Calendar, BtnStyle.Outline, 120, () => _date.Value = DateTime.Today));
            // A new reservation defaults to 20:00 on the day being viewed.
            bar.Controls.Add(Btn("Yeni Rezervasyon", Icons.Add, BtnStyle.Primary, 200, () => Edit(new Reservation { ReservedAt = _date.Value.Date.AddHours(20) })));
            bar.Controls.Add(Btn("Düzenle", Icons.Edit, BtnStyle.Outline, 130, () => { var r = Current(); if (r != null) Edit(r); }));
            bar.Controls.Add(Btn("Geldi", Icons.CheckBig, BtnStyle.Success, 110, () => SetStatus(1)));
            bar.Controls.Add(Btn("İptal", Icons.Close, BtnStyle.Danger, 110, () => SetStatus(2)));

            var panel = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12) };
            _grid = Ui.Grid();
            _grid.Dock = DockStyle.Fill;
            _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, nameof(Reservation.ReservedAt), "Saat", 60, "HH:mm");
            Ui.Col(_grid, nameof(Reservation.CustomerName), "Müşteri", 150);
            Ui.Col(_grid, nameof(Reservation.Phone), "Telefon", 110);
            Ui.Col(_grid, nameof(Reservation.GuestCount), "Kişi", 50, "0", true);
            Ui.Col(_grid, nameof(Reservation.TableName), "Masa", 70);
            Ui.Col(_grid, nameof(Reservation.Note), "Not", 220);
            Ui.Col(_grid, nameof(Reservation.StatusText), "Durum", 80);
            // Status 0 is purple, 1 is green, and any other value is red.
            _grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].DataBoundItem is Reservation r)) return;
                if (_grid.Columns[e.ColumnIndex].Name == nameof(Reservation.StatusText))
                    e.CellStyle.ForeColor = r.Status == 0 ? Theme.Purple
                        : r.Status == 1 ? Theme.Success : Theme.Danger;
            };
            // Uses the grid's current row rather than e.RowIndex, so a header double-click still
            // opens the selected reservation.
            _grid.CellDoubleClick += (s, e) => { var r = Current(); if (r != null) Ui.Guard(() => Edit(r)); };
            panel.Controls.Add(_grid);
            Controls.Add(panel);
            // The fill panel is added before the top bar; WinForms docks from the back of the
            // z-order, so the bar claims its strip first and the grid fills the rest.
            Controls.Add(bar);
        }

        private PosButton Btn(string text, char icon, BtnStyle style, int w, Action a)
        {
            var b = Ui.Button(text, icon, style, w, 48, a);
            b.Margin = new Padding(0, 4, 8, 0);
            return b;
        }

        private Reservation Current() => _grid.CurrentRow?.DataBoundItem as Reservation;

        public override void OnActivated() => Reload();
        public override void OnSync(System.Collections.Generic.HashSet<string> topics)
        {
            if (topics.Contains("reservations")) Reload();
        }

        private void Reload()
        {
            _list = ReservationService.ForDay(_date.Value);
            _grid.DataSource = _list;
            Main?.RefreshTitle();
        }

        private void SetStatus(int st)
        {
            var r = Current();
            // Without a selected row the button does nothing.
            if (r == null) return;
            ReservationService.SetStatus(r.Id, st);
            Reload();
        }

        private void Edit(Reservation r)
        {
            var tables = FloorService.Tables(true);
            var dlg = new EditDialog(r.Id == 0 ? "Yeni Rezervasyon" : "Rezervasyon Düzenle", 720, 560, Icons.CalendarClock);
            var name = dlg.TextField("Müşteri adı", r.CustomerName, 320);
            name.UpperCase = true;
            var phone = dlg.TextField("Telefon", r.Phone, 300);
            var date = dlg.DateField("Tarih", r.ReservedAt.Date, 300);
            // Slots run from i=16 to i=41 in 30-minute steps, so 08:00 through 20:30. The
            // preselection rounds the stored minute down, so 19:45 selects 19:30.
            var time = dlg.SelectField("Saat", Enumerable.Range(16, 26)
                .Select(i => TimeSpan.FromMinutes(i * 30)).ToList(),
                t => t == new TimeSpan(r.ReservedAt.Hour, r.ReservedAt.Minute >= 30 ? 30 : 0, 0),
                t => $"{(int)t.TotalHours % 24:00}:{t.Minutes:00}", 140);
            var guests = dlg.NumberField("Kişi sayısı", r.GuestCount, 160);
            // A placeholder with Id 0 heads the list so that a null TableId selects it.
            var table = dlg.SelectField("Masa (isteğe bağlı)",
                new[] { new DiningTable { Id = 0, Name = "Masa seçilmedi" } }.Concat(tables),
                t => t.Id == (r.TableId ?? 0), t => t.Id == 0 ? t.Name : $"{t.AreaName} • {t.Name} ({t.Capacity} kişilik)", 300);
            var note = dlg.TextField("Not", r.Note, 620);
            dlg.OnSave(() =>
            {
                if (!EditDialog.Require((name, "Müşteri adı"))) return false;
                var dt = date.Value;
                // Falls back to 20:00 when no slot is selected.
                var t = time.SelectedItem is TimeSpan ts ? ts : TimeSpan.FromHours(20);
                r.CustomerName = name.Text.Trim();
                r.Phone = phone.Text.Trim();
                // The minutes are taken modulo a day, and a day is added when the slot is 24 hours
                // or more; 20:30 gives 1230 minutes on the chosen date.
                r.ReservedAt = dt.Date.Add(TimeSpan.FromMinutes(t.TotalMinutes % (24 * 60))).AddDays(t.TotalHours >= 24 ? 1 : 0);
                // The cast truncates any fraction of the parsed number.
                r.GuestCount = (int)Ui.ParseDecimal(guests.Text);
                r.Note = note.Text.Trim();
                var tid = (table.SelectedItem as DiningTable)?.Id ?? 0;
                // Choosing the placeholder stores no table.
                r.TableId = tid == 0 ? (int?)null : tid;
                ReservationService.Save(r);
                return true;
            });
            // The toast and reload run only when the dialog returns OK.
            if (Dlg.Show(dlg) == DialogResult.OK) { Toast.Show("Rezervasyon kaydedildi", ToastKind.Success); Reload(); }
        }
    }
}

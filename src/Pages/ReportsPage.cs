/*
 * Shows sales reports for a chosen date range, with a row of summary cards and either charts or a
 * data grid. The range comes from preset tabs or two date boxes. ApplyRange and ManualDateChanged
 * keep the boxes in step and then lead to Reload. Reload fetches the summary from ReportService,
 * repaints the cards, calls ShowKind and refreshes the page title. ShowKind fills the charts or
 * the grid for the selected report tab and stores that data in _table, which Export writes out as
 * a semicolon-separated CSV file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TorraLia.UI;
using TorraLia.UI.Controls;
using TorraLia.Services;

namespace TorraLia.Pages
{
    public class ReportsPage : PageBase
    {
        readonly TabStrip _range;
        readonly TabStrip _kind;
        readonly DateBox _from, _to;
        readonly Panel _kpis;
        readonly Panel _chartsHost;
        readonly RoundPanel _gridCard;
        readonly Bunifu.Framework.UI.BunifuCustomDataGrid _grid;
        readonly BarChart _byTime, _byMethod, _topProducts;
        /// <summary>
        /// The data last loaded by ShowKind, kept so Export can write what the page shows.
        /// </summary>
        DataTable _table;

        public override string Title => "Raporlar";
        /// <summary>
        /// To is the exclusive midnight after the end day, so one second is taken off to print the
        /// inclusive last day; for 01.03–31.03, To is 01.04 00:00 and the subtitle shows 31.03.
        /// </summary>
        public override string Subtitle => $"{From:dd.MM.yyyy} – {To.AddSeconds(-1):dd.MM.yyyy}";

        /// <summary>
        /// The range is half-open [From, To): with both boxes on the 5th, From is the 5th 00:00 and
        /// To is the 6th 00:00, exactly one day.
        /// </summary>
        DateTime From => _from.Value.Date;
        DateTime To => _to.Value.Date.AddDays(1);

        public ReportsPage()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Bg, WrapContents = false };
            _range = new TabStrip { Size = new Size(640, 50), Margin = new Padding(0, 4, 12, 0) };
            // Each tab's Tag is its index, which ApplyRange switches on; index 5 is the custom
            // range.
            _range.SetTabs(new[] { "Bugün", "Dün", "Bu Hafta", "Bu Ay", "Geçen Ay", "Özel" }.Select((t, i) => new TabStrip.Tab { Text = t, Tag = i }));
            _range.SelectedChanged += t => ApplyRange((int)t.Tag);
            _from = Ui.Date(DateTime.Today, 190); _to = Ui.Date(DateTime.Today, 190);
            _from.Margin = _to.Margin = new Padding(0, 9, 8, 0);
            _from.ValueChanged += (s, e) => ManualDateChanged(_from);
            _to.ValueChanged += (s, e) => ManualDateChanged(_to);
            // Skipped while _applyingRange is set, so the corrections here and in ApplyRange do
            // not re-enter. When From passes To, the box that was not edited is moved to match the
            // edited one. If the custom tab is already selected it reloads here; otherwise it
            // selects tab 5 and leaves the reload to the range tab's change handler.
            void ManualDateChanged(DateBox changed)
            {
                if (_applyingRange) return;
                _applyingRange = true;
                if (_from.Value > _to.Value) { if (changed == _from) _to.Value = _from.Value; else _from.Value = _to.Value; }
                _applyingRange = false;
                if (_range.SelectedIndex != 5) _range.SelectedIndex = 5;
                else Reload();
            }
            bar.Controls.Add(_range); bar.Controls.Add(_from); bar.Controls.Add(_to);
            Btn("Excel (CSV)", Icons.Share, BtnStyle.Outline, 150, () => Export());
            // The Z report is printed for the same From/To range the page is showing.
            Btn("Z Raporu", Icons.Print, BtnStyle.Dark, 140, () => PrintService.PrintZReport(From, To, true));
            // Builds a button and adds it to the bar, so buttons appear after the date boxes in
            // call order.
            PosButton Btn(string text, char icon, BtnStyle style, int w, Action a) { var b = Ui.Button(text, icon, style, w, 48, a); b.Margin = new Padding(0, 4, 8, 0); bar.Controls.Add(b); return b; }

            _kpis = new PaintPanel { Dock = DockStyle.Top, Height = 112, BackColor = Theme.Bg };
            _kpis.Paint += PaintKpis;

            _kind = new TabStrip { Dock = DockStyle.Top, Height = 52, Pills = false };
            _kind.SetTabs(new[] { "Genel Bakış", "Ürünler", "Kategoriler", "Personel", "Sipariş Türleri", "Siparişler", "İptaller", "İşlem Kaydı" }
                .Select((t, i) => new TabStrip.Tab { Text = t, Tag = i }));
            _kind.SelectedChanged += t => ShowKind();

            _chartsHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Theme.Bg };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 55f)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            _byTime = new BarChart { Dock = DockStyle.Fill, Title = "Satış dağılımı", BackColor = Color.White };
            _byMethod = new BarChart { Dock = DockStyle.Fill, Title = "Ödeme yöntemleri", Horizontal = true, BarColor = Theme.Info, BackColor = Color.White };
            _topProducts = new BarChart { Dock = DockStyle.Fill, Title = "En çok satan ürünler", Horizontal = true, BarColor = Theme.Success, BackColor = Color.White };
            grid.Controls.Add(Wrap(_byTime), 0, 0);
            grid.Controls.Add(Wrap(_byMethod), 1, 0);
            var topWrap = Wrap(_topProducts); grid.Controls.Add(topWrap, 0, 1); grid.SetColumnSpan(topWrap, 2);
            _chartsHost.Controls.Add(grid);

            _gridCard = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12), Visible = false };
            _grid = Ui.Grid(); _grid.Dock = DockStyle.Fill; _gridCard.Controls.Add(_grid);

            // Top-docked controls added later take the higher strips, so the bar sits at the very
            // top, then the cards, then the report tabs, and the two fill panels share what is
            // left.
            Controls.Add(_chartsHost); Controls.Add(_gridCard); Controls.Add(_kind); Controls.Add(_kpis); Controls.Add(bar);
        }

        static RoundPanel Wrap(Control c) => new RoundPanel
        {
            Dock = DockStyle.Fill, Margin = new Padding(0, 6, 12, 6), Padding = new Padding(18, 14, 18, 14),
            Controls = { c }
        };

        /// <summary>
        /// Set while code writes the date boxes itself, so their change handlers do nothing.
        /// </summary>
        bool _applyingRange;
        /// <summary>
        /// The range is recomputed on each activation, so presets like "today" follow the current
        /// date; with no tab selected, the first preset is used.
        /// </summary>
        public override void OnActivated() => ApplyRange(_range.SelectedIndex < 0 ? 0 : _range.SelectedIndex);

        void ApplyRange(int i)
        {
            var now = DateTime.Today;
            DateTime f = now, t = now;
            switch (i)
            {
                case 1: f = t = now.AddDays(-1); break;
                // (DayOfWeek + 6) % 7 counts days since Monday: on Sunday (0 + 6) % 7 = 6 goes
                // back to Monday, and on Wednesday it gives 2.
                case 2: f = now.AddDays(-(((int)now.DayOfWeek + 6) % 7)); break;
                case 3: f = new DateTime(now.Year, now.Month, 1); break;
                // The previous month runs from its first day to the day before this month's first;
                // on 15 March this gives 1 February to the last day of February.
                case 4: f = new DateTime(now.Year, now.Month, 1).AddMonths(-1); t = new DateTime(now.Year, now.Month, 1).AddDays(-1); break;
                // Custom keeps whatever the boxes hold and only reloads.
                case 5: Reload(); return;
            }
            // Both boxes are set under the flag, so a briefly reversed pair (From after the old
            // To) is not "corrected" by ManualDateChanged.
            _applyingRange = true; _from.Value = f; _to.Value = t; _applyingRange = false;
            Reload();
        }

        /// <summary>
        /// Starts empty so PaintKpis can draw before the first Reload.
        /// </summary>
        SalesSummary _sum = new SalesSummary();

        void Reload()
        {
            _sum = ReportService.Summary(From, To);
            _kpis.Invalidate();
            ShowKind();
            Main?.RefreshTitle();
        }

        void ShowKind()
        {
            // A missing selection counts as the overview (0).
            int k = (int)(_kind.SelectedTab?.Tag ?? 0);
            _chartsHost.Visible = k == 0;
            _gridCard.Visible = k != 0;
            if (k == 0)
            {
                // A single-day range (span exactly 1 day) is charted by hour; anything longer is
                // charted by day.
                var span = To - From; bool byHour = span.TotalDays <= 1;
                _byTime.Title = byHour ? "Saatlik tahsilat" : "Günlük tahsilat";
                _byTime.SetData(byHour ? ReportService.ByHour(From, To) : ReportService.ByDay(From, To));
                _byMethod.SetData(ReportService.ByPaymentMethod(From, To));
                var tp = ReportService.TopProducts(From, To);
                // Takes the first eight rows, reading column 0 as the label, column 1 as the
                // figure in brackets and column 2 as the bar value, e.g. "Çay (12)".
                _topProducts.SetData(tp.Rows.Cast<DataRow>().Take(8)
                    .Select(r => new KeyValuePair<string, decimal>($"{r[0]} ({Convert.ToDecimal(r[1]):0.##})", Convert.ToDecimal(r[2]))));
                // On the overview, the top-products table is what Export writes.
                _table = tp;
                return;
            }
            switch (k)
            {
                case 1: _table = ReportService.TopProducts(From, To); break;
                case 2: _table = ReportService.ByCategory(From, To); break;
                case 3: _table = ReportService.ByWaiter(From, To); break;
                case 4: _table = ReportService.ByOrderType(From, To); break;
                case 5: _table = ReportService.Orders(From, To); break;
                case 6: _table = ReportService.Cancellations(From, To); break;
                default: _table = ReportService.ActivityLog(From, To); break;
            }
            _grid.AutoGenerateColumns = true; _grid.DataSource = _table;
        }

        void PaintKpis(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; Theme.HighQuality(g); g.Clear(Theme.Bg);
            var cells = new[]
            {
                ("Net satış", Theme.Money(_sum.Net), Theme.Primary, Icons.Trend),
                ("Tahsilat", Theme.Money(_sum.Collected), Theme.Success, Icons.Money),
                ("Sipariş / Kişi", $"{_sum.OrderCount} / {_sum.GuestCount}", Theme.Info, Icons.Cart),
                ("Ortalama adisyon", Theme.Money(_sum.AvgTicket), Theme.Purple, Icons.Chart),
                ("İndirim + İkram", Theme.Money(_sum.Discount + _sum.Complimentary), Theme.Warning, Icons.Percent),
                ("İptal", Theme.Money(_sum.CancelledAmount), Theme.Danger, Icons.Delete)
            };
            // The 60 px subtracted are the five 12 px gaps between six cards; at width 1260 each
            // card is 200 wide and the cards start at 0, 212, …, 1060.
            float cw = (_kpis.Width - 60) / 6f;
            for (int i = 0; i < cells.Length; i++)
            {
                var (label, val, color, icon) = cells[i];
                var r = new RectangleF(i * (cw + 12), 6, cw - 2, 92);
                Theme.Card(g, r, 14, Color.White, Theme.Border, 4);
                Theme.FillRound(g, color, new RectangleF(r.X + 14, r.Y + 14, 34, 34), 10);
                Icons.Draw(g, icon, new RectangleF(r.X + 14, r.Y + 14, 34, 34), Color.White, 15);
                Theme.DrawText(g, label, Theme.F(9f), Theme.TextMuted,
                    new RectangleF(r.X + 56, r.Y + 14, r.Width - 64, 34), StringAlignment.Near, StringAlignment.Center);
                Theme.DrawText(g, val, Theme.Font(14, FontStyle.Bold), Theme.Text,
                    new RectangleF(r.X + 14, r.Y + 54, r.Width - 24, 30), StringAlignment.Near, StringAlignment.Center);
            }
        }

        void Export()
        {
            // An empty or unloaded table shows a message instead of opening the save dialog.
            if (_table == null || _table.Rows.Count == 0) { Dlg.Info("Dışa aktarılacak veri yok."); return; }
            using var fd = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"Rapor_{_kind.SelectedTab?.Text}_{From:yyyyMMdd}.csv" };
            if (fd.ShowDialog(FindForm()) != DialogResult.OK) return;
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", _table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in _table.Rows)
                sb.AppendLine(string.Join(";", row.ItemArray.Select(v => (v is DateTime d ? d.ToString("dd.MM.yyyy HH:mm") : Convert.ToString(v)).Replace(";", ","))));
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(fd.FileName, sb.ToString(), new UTF8Encoding(true));
            Toast.Show("Rapor kaydedildi", Path.GetFileName(fd.FileName));
        }
    }
}

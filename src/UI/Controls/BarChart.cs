/*
 * Draws a titled bar chart of label/value pairs, as vertical columns or as horizontal rows
 * depending on Horizontal. SetData and Title each trigger a repaint. OnPaint draws the title band
 * and shows a placeholder when there is nothing to plot. Otherwise it scales every bar against the
 * largest value and hands off to PaintColumns or PaintRows. Column value labels use the compact
 * Short format, while rows use Theme.Money.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorraLia.UI.Controls
{
    /// <summary>Başlıklı çubuk grafik: dikey sütunlar (saat/gün) veya yatay sıralı çubuklar.</summary>
    public class BarChart : Control
    {
        private List<KeyValuePair<string, decimal>> _data = new List<KeyValuePair<string, decimal>>();
        private string _title;

        public string Title { get => _title; set { _title = value; Invalidate(); } }
        public bool Horizontal { get; set; }
        public Color BarColor { get; set; } = Theme.Primary;

        public BarChart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void SetData(IEnumerable<KeyValuePair<string, decimal>> data)
        {
            // The input is copied into a new list, so later changes to the caller's sequence don't
            // show. Null gives an empty chart.
            _data = data?.ToList() ?? new List<KeyValuePair<string, decimal>>();
            Invalidate();
        }

        /// <summary>
        /// Compact tr-TR labels: 2,500,000 becomes "2,5M", 12,500 becomes "12,5B", and values under
        /// 10,000 keep all their digits with a dot separator, as in 9.876.
        /// </summary>
        private static string Short(decimal v) =>
            v >= 1000000 ? (v / 1000000m).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR")) + "M"
            : v >= 10000 ? (v / 1000m).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR")) + "B"
            : v.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Theme.SolidBack(this, Color.White));
            float top = 0;
            if (!string.IsNullOrEmpty(_title))
            {
                Theme.DrawText(g, _title, Theme.Semi(12f), Theme.Text, new RectangleF(0, 0, Width, 30), StringAlignment.Near, StringAlignment.Center, true);
                // The title takes a 30 px band and the plot starts at 38, leaving an 8 px gap.
                top = 38;
            }
            var area = new RectangleF(0, top, Width, Height - top);
            // All-zero data counts as empty because there is no bar to scale.
            if (_data.Count == 0 || _data.All(d => d.Value == 0))
            {
                Icons.Draw(g, Icons.Chart, new RectangleF(0, area.Y + area.Height / 2 - 44, Width, 40), Theme.TextLight, 30);
                Theme.DrawText(g, "Veri yok", Theme.F(10.5f), Theme.TextMuted, new RectangleF(0, area.Y + area.Height / 2, Width, 24), StringAlignment.Center);
                return;
            }
            // The floor of 0.01 keeps the bar-size division from using zero or a negative divisor
            // when no value is positive.
            decimal max = Math.Max(_data.Max(d => d.Value), 0.01m);
            if (Horizontal) PaintRows(g, area, max); else PaintColumns(g, area, max);
        }

        private void PaintColumns(Graphics g, RectangleF area, decimal max)
        {
            var lf = Theme.F(8.5f);
            // From top to bottom, the column area holds an 18 px band for value labels, then the
            // plot, the axis line and a 22 px band for category labels. With 4 px of plot or less,
            // nothing is drawn.
            float labelH = 22, valueH = 18;
            float plotH = area.Height - labelH - valueH;
            if (plotH <= 4) return;
            float slot = area.Width / _data.Count;
            // Bars take 62% of their slot, kept between 2 and 38 px. For example, 600 px across 24
            // items gives a 25 px slot and a 15.5 px bar.
            float bw = Math.Max(2, Math.Min(38, slot * 0.62f));
            // Labels are thinned to one every `step` columns so they don't overlap (about 40 px each).
            int step = Math.Max(1, (int)Math.Ceiling(40 / slot));
            using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, area.X, area.Y + valueH + plotH, area.Right, area.Y + valueH + plotH);
            for (int i = 0; i < _data.Count; i++)
            {
                var d = _data[i];
                // Height is proportional to the largest value, so the largest bar fills plotH. y
                // is the bar's top edge, measured up from the axis.
                float h = (float)(d.Value / max) * plotH;
                float x = area.X + i * slot + (slot - bw) / 2;
                float y = area.Y + valueH + plotH - h;
                if (h > 0) Theme.FillRound(g, BarColor, new RectangleF(x, y, bw, h), Math.Min(5, bw / 2));
                // With a 25 px slot, step is ceil(40/25) = 2, so every second column gets its
                // label.
                if (i % step == 0)
                {
                    // Label boxes are three slots wide and centred on their column, so long keys
                    // can spill over neighbours that carry no label. Value labels also need a
                    // positive value and a slot of at least 30 px.
                    Theme.DrawText(g, d.Key, lf, Theme.TextMuted, new RectangleF(area.X + i * slot - slot, area.Y + valueH + plotH + 2, slot * 3, labelH), StringAlignment.Center, StringAlignment.Center);
                    if (d.Value > 0 && slot >= 30) Theme.DrawText(g, Short(d.Value), lf, Theme.Text, new RectangleF(area.X + i * slot - slot, y - valueH, slot * 3, valueH), StringAlignment.Center, StringAlignment.Far);
                }
            }
        }

        private void PaintRows(Graphics g, RectangleF area, decimal max)
        {
            var f = Theme.F(9.5f);
            // Rows are 24 to 40 px tall, and rows that don't fit are not drawn. For example, 10
            // items in 200 px give 20 px, which is raised to 24, so only the first 8 appear.
            float rowH = Math.Max(24, Math.Min(40, area.Height / _data.Count));
            int rows = Math.Min(_data.Count, (int)(area.Height / rowH));
            // The label column is 40% of the width, up to 200 px, and the value column is a fixed
            // 96 px. The bar track gets what remains less 12 px, and never less than zero.
            float labelW = Math.Min(area.Width * 0.4f, 200), valueW = 96;
            float barW = area.Width - labelW - valueW - 12;
            for (int i = 0; i < rows; i++)
            {
                var d = _data[i];
                float y = area.Y + i * rowH;
                Theme.DrawText(g, d.Key, f, Theme.Text, new RectangleF(area.X, y, labelW - 8, rowH), StringAlignment.Near, StringAlignment.Center, true);
                var track = new RectangleF(area.X + labelW, y + rowH / 2 - 7, Math.Max(0, barW), 14);
                Theme.FillRound(g, Theme.SurfaceAlt, track, 7);
                float w = (float)(d.Value / max) * track.Width;
                // A non-zero bar is at least 6 px wide, so small values stay visible on the track.
                if (w > 0) Theme.FillRound(g, BarColor, new RectangleF(track.X, track.Y, Math.Max(w, 6), track.Height), 7);
                Theme.DrawText(g, Theme.Money(d.Value), Theme.Semi(9.5f), Theme.Text, new RectangleF(area.Right - valueW - 4, y, valueW, rowH), StringAlignment.Far, StringAlignment.Center, true);
            }
        }
    }
}

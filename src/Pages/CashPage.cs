/*
 * Shows one day's cash register: a toolbar of actions, eight hand-painted summary cards and a grid
 * of cash movements. The date box drives everything, because its From/To window feeds CashService
 * for both the summary and the movement list, and feeds PrintService for the Z report. Reload is
 * the single refresh path. It runs on a date change, on activation, from the sync button, on order
 * sync events and after each new movement, and the cards repaint from the cached _sum.
 */
using System;
using System.Drawing;
using System.Linq;
using Bunifu.Framework.UI;
using TorraLia.UI;
using TorraLia.UI.Controls;
using TorraLia.Models;
using TorraLia.Services;

namespace TorraLia.Pages
{
    public class CashPage : PageBase
    {
        private readonly PaintPanel _cards;
        private readonly DateBox _date;
        private readonly BunifuCustomDataGrid _grid;
        /// <summary>
        /// Cached summary read by PaintCards; it starts as an empty instance so painting has an
        /// object to read before the first Reload.
        /// </summary>
        private CashSummary _sum = new CashSummary();
        public override string Title { get { return "Kasa"; } }
        public override string Subtitle { get { return _date.Value.ToString("dd MMMM yyyy dddd"); } }
        /// <summary>
        /// The selected day as a half-open window: a value on day D at 15:40 gives From = D 00:00
        /// and To = D+1 00:00, so To is the next midnight rather than the end of the day.
        /// </summary>
        private DateTime From { get { return _date.Value.Date; } }
        private DateTime To { get { return _date.Value.Date.AddDays(1); } }

        public CashPage()
        {
            var bar = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 62,
                BackColor = Theme.Bg,
                WrapContents = false,
            };
            // Any date change reloads, so the Subtitle, cards and grid all follow the picked day.
            _date = Ui.Date(DateTime.Today, 240); _date.Margin = new System.Windows.Forms.Padding(0, 8, 12, 0);
            _date.ValueChanged += (s, e) => Reload();
            bar.Controls.Add(_date);
            bar.Controls.Add(Btn("Kasa Açılış", Icons.Unlock, BtnStyle.Info, 160, () => AddMove("Açılış")));
            bar.Controls.Add(Btn("Kasa Giriş", Icons.Add, BtnStyle.Success, 150, () => AddMove("Giriş")));
            bar.Controls.Add(Btn("Kasa Çıkış / Gider", Icons.Minus, BtnStyle.Danger, 200, () => AddMove("Çıkış")));
            // The Z report uses the same day window as the screen.
            bar.Controls.Add(Btn("Z Raporu", Icons.Print, BtnStyle.Dark, 150, () => PrintService.PrintZReport(From, To, true)));
            bar.Controls.Add(Btn("", Icons.Sync, BtnStyle.Outline, 50, Reload));

            _cards = new PaintPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 210, BackColor = Theme.Bg };
            _cards.Paint += PaintCards;

            var rp = new RoundPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(8, 8, 12, 12) };
            var gh = new System.Windows.Forms.Label
            {
                Text = "Kasa hareketleri",
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 36,
                Font = Theme.Semi(12),
                BackColor = Color.White,
                ForeColor = Theme.Text,
                Padding = new System.Windows.Forms.Padding(4, 6, 0, 0),
            };
            _grid = Ui.Grid();
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.AutoGenerateColumns = false;
            Ui.Col(_grid, "CreatedAt", "Saat", 70, "HH:mm");
            Ui.Col(_grid, "Type", "Tür", 70);
            Ui.Col(_grid, "Amount", "Tutar", 90, "N2", true);
            Ui.Col(_grid, "Description", "Açıklama", 260);
            Ui.Col(_grid, "UserName", "Kullanıcı", 120);
            // Colours only the Type column of data rows, since RowIndex below zero is the header.
            // Çıkış is drawn in the danger colour, Giriş in the success colour, and any other
            // type, such as Açılış, falls to the info colour.
            _grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Type") return;
                var t = e.Value as string;
                e.CellStyle.ForeColor = t == "Çıkış" ? Theme.Danger : (t == "Giriş" ? Theme.Success : Theme.Info);
            };
            // Docked controls are laid out from the last added to the first. The header label
            // added after the grid therefore takes the top and the grid fills the rest; likewise
            // bar and then _cards stack at the top and rp fills below them.
            rp.Controls.Add(_grid);
            rp.Controls.Add(gh);
            Controls.Add(rp);
            Controls.Add(_cards);
            Controls.Add(bar);
        }

        /// <summary>
        /// Shared toolbar button sizing: 48 px high with an 8 px right gap, width chosen per
        /// button.
        /// </summary>
        private PosButton Btn(string text, char icon, BtnStyle style, int w, Action a)
        {
            var b = Ui.Button(text, icon, style, w, 48, a);
            b.Margin = new System.Windows.Forms.Padding(0, 4, 8, 0);
            return b;
        }

        public override void OnActivated() { Reload(); }
        /// <summary>
        /// Order syncs can change the payment totals on the cards, so only the orders topic
        /// triggers a reload.
        /// </summary>
        public override void OnSync(System.Collections.Generic.HashSet<string> topics) { if (topics.Contains("orders")) Reload(); }

        /// <summary>
        /// Summary and movements are read for the same From/To window. Invalidate makes PaintCards
        /// redraw from the new _sum, and the title refresh picks up Subtitle's date; while Main is
        /// null only that last step is skipped.
        /// </summary>
        private void Reload()
        {
            _sum = CashService.Summary(From, To);
            _grid.DataSource = CashService.Movements(From, To);
            _cards.Invalidate();
            Main?.RefreshTitle();
        }

        /// <summary>
        /// type is Açılış, Giriş or Çıkış from the toolbar; it is passed unchanged to
        /// CashService.Add, and the same strings are matched by the grid colouring.
        /// </summary>
        private void AddMove(string type)
        {
            string title = "Kasa " + type;
            decimal? n = Dlg.Number(title, null, true, type == "Açılış" ? "Gün başı kasadaki nakit tutarı" : null, " ₺");
            // Cancel (null), zero or negative amounts stop here, so nothing is written and no
            // reload happens.
            if (n == null || n <= 0) return;
            var suggestions = type == "Çıkış"
                ? new[] { "Market alışverişi", "Tedarikçi ödemesi", "Personel avansı", "Fatura", "Kurye yakıt" }
                : (type == "Giriş" ? new[] { "Bozuk para", "Sermaye", "Diğer gelir" } : new[] { "Gün başı" });
            // Only Açılış gets pre-filled text; the suggestion list depends on the type.
            string desc = Dlg.Text("Açıklama", type == "Açılış" ? "Gün başı" : "", null, suggestions);
            // A null result aborts even after a valid amount; any other string, even empty, is
            // saved.
            if (desc == null) return;
            CashService.Add(type, n.Value, desc);
            Toast.Show("Kasa " + type.ToLower() + ": " + Theme.Money(n.Value), ToastKind.Success);
            Reload();
        }

        private void PaintCards(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // Get sums every payment entry with the given key, so a missing method yields 0.
            // others collects all methods except the three that have their own cards, so each
            // payment entry lands on exactly one card.
            Graphics g = e.Graphics; Theme.HighQuality(g); g.Clear(Theme.Bg);
            decimal Get(string q) => _sum.Payments.Where(kv => kv.Key == q).Sum(kv => kv.Value);
            decimal others = _sum.Payments.Where(kv => kv.Key != "Nakit" && kv.Key != "Kredi Kartı" && kv.Key != "Online").Sum(kv => kv.Value);
            // The array index decides the card's position, and index 7, expected cash, is drawn
            // dark.
            var items = new (string Caption, decimal Value, Color Color, char Icon)[]
            {
                ("Nakit satış", Get("Nakit"), Theme.Success, Icons.Money),
                ("Kredi kartı", Get("Kredi Kartı"), Theme.Info, Icons.Card),
                ("Yemek kartı / diğer", others, Theme.Purple, Icons.Tag),
                ("Online ödeme", Get("Online"), Theme.Primary, Icons.Globe),
                ("Kasa açılış", _sum.Opening, Theme.Teal, Icons.Unlock),
                ("Kasa giriş", _sum.CashIn, Theme.Success, Icons.Add),
                ("Kasa çıkış / gider", _sum.CashOut, Theme.Danger, Icons.Minus),
                ("BEKLENEN NAKİT", _sum.ExpectedCash, Theme.Sidebar, Icons.Money),
            };
            // Four columns with three 14 px gaps: for an 842 px panel, w = (842 - 42) / 4 = 200.
            // Card 5 then sits at column 1, row 1, at x = 214 and y = 104, 198 wide and 88 high.
            // The second row ends at 192 px, inside the panel's 210.
            float w = (_cards.Width - 42) / 4f;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                var r = new RectangleF((i % 4) * (w + 14), (i / 4) * 100 + 4, w - 2, 88);
                bool dark = i == 7;
                Theme.Card(g, r, 14, dark ? Theme.Sidebar : Color.White, dark ? (Color?)null : Theme.Border, 4);
                var ic = new RectangleF(r.X + 16, r.Y + 20, 48, 48);
                // The brush is disposed after each fill; light cards get a pale tint of their own
                // colour, the dark card uses the primary colour.
                using (var b = new SolidBrush(dark ? Theme.Primary : Theme.Lighten(it.Color, 0.85f))) g.FillEllipse(b, ic);
                Icons.Draw(g, it.Icon, ic, dark ? Color.White : it.Color, 20);
                // Caption and amount share a text column starting 78 px in, to the right of the 48
                // px icon circle.
                Theme.DrawText(g, it.Caption, Theme.F(9.5f), dark ? Theme.SidebarText : Theme.TextMuted, new RectangleF(r.X + 78, r.Y + 16, r.Width - 90, 22));
                Theme.DrawText(g, Theme.Money(it.Value), Theme.Font(16, FontStyle.Bold, "Segoe UI"), dark ? Color.White : Theme.Text, new RectangleF(r.X + 78, r.Y + 38, r.Width - 90, 32));
            }
        }
    }
}

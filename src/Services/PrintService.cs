/*
 * Receipt collects rows through chained calls, measures their height, then draws them on a single
 * custom-size page that is either printed directly or shown in a preview. PrintService builds
 * bills, kitchen tickets, test receipts and Z reports from order, report and cash data plus
 * settings. Each of these starts a new Receipt, adds header and body rows, and ends with one Print
 * call. Print also records the receipt in the static Last property, so later code can reach the
 * most recent receipt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>
    /// Basit metin tabanlı fiş üreticisi.
    /// </summary>
    public class Receipt
    {
        /// <summary>
        /// Rows are kept in the order they were added, and Render walks them top to bottom. Nothing
        /// removes a row, so a Receipt only grows until it is printed.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Text and Pair carry text and have a measured height. Line and Space are fixed gaps of 10
        /// and 8 units. ToString emits only Text and Pair rows.
        /// </summary>
        private enum Kind { Text, Pair, Line, Space }
        /// <summary>
        /// Right is used only by Pair and Align only by Text. Line and Space rows ignore Size, Bold
        /// and both texts.
        /// </summary>
        private class Row
        {
            public Kind Kind;
            public string Left;
            public string Right;
            public float Size;
            public bool Bold;
            public StringAlignment Align;
        }

        /// <summary>
        /// Each builder appends one row and returns the same instance, so calls chain. A null text
        /// is drawn and measured as an empty string.
        /// </summary>
        public Receipt Text(string text, float size = 9f, bool bold = false, StringAlignment align = StringAlignment.Near)
        {
            _rows.Add(new Row { Kind = Kind.Text, Left = text, Size = size, Bold = bold, Align = align });
            return this;
        }
        public Receipt Center(string text, float size = 9f, bool bold = false)
        {
            return Text(text, size, bold, StringAlignment.Center);
        }
        /// <summary>
        /// In a Pair the right text stays on one line, flush to the right edge. The left text wraps
        /// in the remaining width.
        /// </summary>
        public Receipt Pair(string left, string right, float size = 9f, bool bold = false)
        {
            _rows.Add(new Row { Kind = Kind.Pair, Left = left, Right = right, Size = size, Bold = bold });
            return this;
        }
        public Receipt Line() { _rows.Add(new Row { Kind = Kind.Line }); return this; }
        public Receipt Space() { _rows.Add(new Row { Kind = Kind.Space }); return this; }

        /// <summary>En son yazdırılan ya da önizlenen fiş.</summary>
        public static Receipt Last { get; private set; }

        /// <summary>Fişin düz metni: her satır bir satır, çiftin iki yanı sekmeyle ayrılır.</summary>
        public override string ToString() => string.Join("\n", _rows.Where(r => r.Kind == Kind.Text || r.Kind == Kind.Pair)
            .Select(r => r.Kind == Kind.Pair ? r.Left + "\t" + r.Right : r.Left));

        /// <summary>
        /// Last is set before any printer work, so it points at this receipt even if a later step
        /// throws. The paper is sized to the content, so the whole receipt fits on one page.
        /// </summary>
        public void Print(string printerName, bool preview, string title, int copies = 1)
        {
            Last = this;
            var doc = new PrintDocument { DocumentName = title };
            if (!string.IsNullOrWhiteSpace(printerName)) doc.PrinterSettings.PrinterName = printerName;
            // Copies are clamped to 1–5, so 0 becomes 1 and 7 becomes 5. This keeps the short cast
            // in range.
            doc.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(5, copies));
            doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
            // 58 mm ≈ 228 birim genişlik, 80 mm ≈ 315; yükseklik ölçülür
            int width = Prefs.PaperWidth == 58 ? 228 : 315;
            // The 16 removed from the width is the two 8-unit side margins. Example at 80 mm: the
            // content is measured at 299 wide; a 500-unit body gives max(400, 560) = 560. Very
            // short receipts still get a 400-unit page.
            int height = Math.Max(400, Measure(width - 16) + 60);
            doc.DefaultPageSettings.PaperSize = new PaperSize("Fis" + Prefs.PaperWidth, width, height);
            // The handler never sets HasMorePages, so it draws every row once on a single page.
            // The page height computed above has to be large enough for that.
            doc.PrintPage += (s, e) =>
            {
                // Mono'nun yazıcı grafiği konumları sayfa birimiyle ölçekler, yazıyı ölçeklemez;
                // yazıcıya nokta (pt) biriminde çizilir: 1/100 inç = 0,72 pt.
                if (!doc.PrintController.IsPreview) { e.Graphics.PageUnit = GraphicsUnit.Point; Render(e.Graphics, e.MarginBounds.Left * .72f, e.MarginBounds.Top * .72f, e.MarginBounds.Width * .72f); }
                else Render(e.Graphics, e.MarginBounds.Left, e.MarginBounds.Top, e.MarginBounds.Width);
            };
            // Windows'un "yazdırılıyor" iletişim kutusu gösterilmez. Tüm
            // fiş/mutfak/Z yazdırmaları bu noktadan geçer.
            doc.PrintController = new StandardPrintController();
            // The main window is captured so focus can be given back to it after the modal preview
            // or after direct printing.
            var owner = UI.Dlg.MainWindow;
            // A preview is shown when it was asked for, when no printer name is set, or when the
            // named printer is not valid. A missing printer therefore never fails silently.
            if (preview || string.IsNullOrWhiteSpace(printerName) || !doc.PrinterSettings.IsValid)
            {
                using (var dlg = new PrintPreviewDialog { Document = doc, Width = 520, Height = 820, Text = title, ShowInTaskbar = false })
                {
                    dlg.PrintPreviewControl.Zoom = 1.2;
                    if (owner != null && owner.Visible)
                    {
                        dlg.StartPosition = FormStartPosition.CenterParent;
                        // The preview is modal to the main window, which is reactivated after it
                        // closes.
                        dlg.ShowDialog(owner);
                        owner.Activate();
                    }
                    else { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.ShowDialog(); }
                }
            }
            else
            {
                // With StandardPrintController set, this prints straight to the chosen printer
                // with no progress dialog.
                doc.Print();
                // Yazdırma sonrası ana form arkada kalırsa odağı ana pencereye geri ver.
                if (owner != null && owner.Visible && Form.ActiveForm == null) owner.Activate();
            }
        }

        private int Measure(int width)
        {
            // A throwaway 1x1 bitmap gives a Graphics to measure text with, in points as the
            // printer draws, turned back into the printer's hundredths of an inch.
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                g.PageUnit = GraphicsUnit.Point;
                // Example: a width of 299 hundredths is 215.28 pt. The measured height in points
                // is divided by 0.72 to get back to hundredths for the paper size.
                return (int)(Render(g, 0, 0, width * .72f, measureOnly: true) / .72f);
            }
        }

        /// <summary>
        /// Returns the total height used, starting from y. With measureOnly it skips drawing but
        /// advances y by exactly the same amounts, so Measure and the printed page agree when they
        /// use the same units.
        /// </summary>
        private float Render(Graphics g, float x, float y, float w, bool measureOnly = false)
        {
            float start = y;
            foreach (var r in _rows)
            {
                switch (r.Kind)
                {
                    case Kind.Space:
                        y += 8;
                        break;

                    case Kind.Line:
                        // The dashed rule sits in the middle of the row's 10-unit band.
                        if (!measureOnly) using (var pen = new Pen(Color.Black) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                                g.DrawLine(pen, x, y + 4, x + w, y + 4);
                        y += 10;
                        break;

                    case Kind.Text:
                        using (var f = new Font("Segoe UI", r.Size, r.Bold ? FontStyle.Bold : FontStyle.Regular))
                        using (var sf = new StringFormat { Alignment = r.Align })
                        {
                            // Measuring with the full width wraps long text onto several lines,
                            // and the row's height grows to match.
                            var sz = g.MeasureString(r.Left ?? "", f, (int)w, sf);
                            // The drawing rectangle is 2 units taller than the measured height, so
                            // descenders on the last wrapped line are not clipped.
                            if (!measureOnly) g.DrawString(r.Left ?? "", f, Brushes.Black, new RectangleF(x, y, w, sz.Height + 2), sf);
                            y += sz.Height;
                        }
                        break;

                    case Kind.Pair:
                        using (var f = new Font("Segoe UI", r.Size, r.Bold ? FontStyle.Bold : FontStyle.Regular))
                        {
                            var right = g.MeasureString(r.Right ?? "", f);
                            // The left text wraps within the width left after the right text and a
                            // 6-unit gap. Example: w = 215 and a right width of 40 leave 169 for
                            // the left.
                            var l = g.MeasureString(r.Left ?? "", f, (int)(w - right.Width - 6));
                            if (!measureOnly)
                            {
                                g.DrawString(r.Left ?? "", f, Brushes.Black, new RectangleF(x, y, w - right.Width - 6, l.Height + 2));
                                g.DrawString(r.Right ?? "", f, Brushes.Black, x + w - right.Width, y);
                            }
                            // The row advances by the taller of the two sides, so a wrapped left
                            // label pushes the next row down.
                            y += Math.Max(l.Height, right.Height);
                        }
                        break;
                }
            }
            return y - start;
        }
    }

    public static class PrintService
    {
        /// <summary>
        /// An empty printer name makes Receipt.Print fall back to a preview.
        /// </summary>
        private static string ReceiptPrinter { get { return AppSettings.Get("ReceiptPrinter", ""); } }
        private static string KitchenPrinter { get { return AppSettings.Get("KitchenPrinter", ""); } }

        /// <summary>
        /// The restaurant name is always printed. Each optional line appears only when its setting
        /// is non-blank. The header ends with a rule and returns the same receipt for chaining.
        /// </summary>
        private static Receipt Header(Receipt r)
        {
            r.Center(AppSettings.RestaurantName, 13, true);
            var title = AppSettings.Get("CompanyTitle", "");
            if (!string.IsNullOrWhiteSpace(title)) r.Center(title, 8);
            var addr = AppSettings.Get("RestaurantAddress", "");
            if (!string.IsNullOrWhiteSpace(addr)) r.Center(addr, 8);
            var phone = AppSettings.Get("RestaurantPhone", "");
            if (!string.IsNullOrWhiteSpace(phone)) r.Center("Tel: " + phone, 8);
            var tax = AppSettings.Get("TaxInfo", "");
            if (!string.IsNullOrWhiteSpace(tax)) r.Center(tax, 8);
            var web = AppSettings.Get("RestaurantWeb", "");
            if (!string.IsNullOrWhiteSpace(web)) r.Center(web, 8);
            var hdr = Prefs.ReceiptHeaderNote;
            if (!string.IsNullOrWhiteSpace(hdr)) r.Center(hdr, 8);
            return r.Line();
        }

        public static void PrintBill(int orderId, bool preview = false)
        {
            var order = OrderService.Get(orderId);
            // Cancelled items are dropped before both the item lines and the subtotal, so they
            // affect neither.
            var items = OrderService.GetItems(orderId).Where(i => i.Status != ItemStatus.Iptal).ToList();
            var payments = OrderService.GetPayments(orderId);

            var r = Header(new Receipt());
            r.Center(order.Status == OrderStatus.Kapali ? "SATIŞ FİŞİ" : "ADİSYON", 11, true);
            r.Pair("Tarih", DateTime.Now.ToString("dd.MM.yyyy HH:mm"), 8);
            r.Pair("Sipariş No", "#" + order.OrderNo + " (" + order.Id + ")", 8);
            if (order.OrderType == OrderType.Masa) r.Pair("Masa", order.TableName ?? "", 9, true);
            else r.Pair("Tür", order.Platform ?? OrderService.TypeText(order.OrderType), 9, true);
            if (!string.IsNullOrEmpty(order.WaiterName) && Prefs.ReceiptShowWaiter) r.Pair("Garson", order.WaiterName, 8);
            if (order.GuestCount > 0) r.Pair("Kişi", order.GuestCount.ToString(), 8);
            if (!string.IsNullOrEmpty(order.CustomerName))
            {
                r.Line().Text(order.CustomerName, 9, true);
                if (!string.IsNullOrEmpty(order.Phone)) r.Text(order.Phone, 8);
                if (!string.IsNullOrEmpty(order.DeliveryAddress)) r.Text(order.DeliveryAddress, 8);
            }
            r.Line();

            // Rows with the same name, unit price and complimentary flag merge into one line.
            // Example: two rows of 1 × 90.00 print as "2 x Çorba 180.00". The same product at
            // another price gets its own line. Complimentary lines always show the literal 0,00.
            foreach (var g in items.GroupBy(i => new { i.ProductName, i.UnitPrice, i.IsComplimentary }))
            {
                decimal q = g.Sum(i => i.Quantity);
                r.Pair(q.ToString("0.##") + " x " + g.Key.ProductName + (g.Key.IsComplimentary ? " (İKRAM)" : ""),
                    g.Key.IsComplimentary ? "0,00" : (q * g.Key.UnitPrice).ToString("N2"), 9);
            }
            r.Line();
            // The subtotal is the sum of LineTotal over the remaining items.
            decimal gross = items.Sum(i => i.LineTotal);
            r.Pair("Ara Toplam", gross.ToString("N2"), 9);
            if (order.Discount > 0) r.Pair("İndirim", "-" + order.Discount.ToString("N2"), 9);
            // Prices are treated as VAT-inclusive: the tax is total minus total/(1+rate). For
            // 110.00 at 10% this gives 110 − 100 = 10.00. Complimentary items are excluded, and a
            // discount lowers each rate's total by the same share as the order total.
            decimal share = gross > 0 ? order.Total / gross : 1;
            // The query is lazy and is evaluated only when VAT lines are enabled.
            var vat = items.Where(i => !i.IsComplimentary).GroupBy(i => i.VatRate)
                .Select(g => new { Rate = g.Key, Amount = (g.Sum(i => i.LineTotal) - g.Sum(i => i.LineTotal) / (1 + g.Key / 100m)) * share });
            if (Prefs.ReceiptShowVat)
                foreach (var v in vat.Where(v => v.Amount > 0)) r.Pair("KDV %" + v.Rate.ToString("0"), v.Amount.ToString("N2"), 8);
            r.Pair("TOPLAM", order.Total.ToString("N2") + " ₺", 13, true);

            if (payments.Count > 0)
            {
                r.Line();
                foreach (var p in payments) r.Pair(p.Method, p.Amount.ToString("N2"), 8);
                // KALAN appears only while part of the total is still unpaid, and only when at
                // least one payment exists.
                if (order.Remaining > 0) r.Pair("KALAN", order.Remaining.ToString("N2") + " ₺", 10, true);
            }
            if (!string.IsNullOrEmpty(order.PaymentHint)) r.Pair("Ödeme", order.PaymentHint, 9, true);

            // The footer row is added even when the setting is empty, which prints a blank centred
            // line.
            r.Line().Center(AppSettings.Get("ReceiptFooter", ""), 8);
            if (Prefs.ReceiptLegalNote) r.Center("Mali değeri yoktur", 7);
            r.Space();
            // A preview always uses one copy. Real prints use the configured receipt copy count.
            r.Print(ReceiptPrinter, preview, "Adisyon " + order.OrderNo, preview ? 1 : Prefs.ReceiptCopies);
        }

        /// <summary>Seçilen yazıcıya deneme fişi basar (yazıcı yoksa önizleme açılır).</summary>
        public static void PrintTest(string printer)
        {
            // The test receipt uses fixed sample lines and totals, not computed values. It asks
            // for no preview, but Print still falls back to a preview when the given printer is
            // blank or invalid.
            var r = Header(new Receipt());
            r.Center("DENEME FİŞİ", 11, true);
            r.Pair("Tarih", DateTime.Now.ToString("dd.MM.yyyy HH:mm"), 8);
            r.Pair("Masa", "S-1", 9, true);
            if (Prefs.ReceiptShowWaiter) r.Pair("Garson", Session.User?.FullName ?? "", 8);
            r.Line();
            r.Pair("2 x Mercimek Çorbası", "180,00", 9);
            r.Pair("1 x Izgara Köfte", "320,00", 9);
            r.Line();
            if (Prefs.ReceiptShowVat) r.Pair("KDV %10", "45,45", 8);
            r.Pair("TOPLAM", "500,00 ₺", 13, true);
            r.Line().Center(AppSettings.Get("ReceiptFooter", ""), 8);
            if (Prefs.ReceiptLegalNote) r.Center("Mali değeri yoktur", 7);
            r.Space();
            r.Print(printer, false, "Deneme Fişi", 1);
        }

        public static void PrintKitchen(int orderId, IEnumerable<OrderItem> items, bool preview = false)
        {
            // Only items flagged for the kitchen and not cancelled are printed. When none remain,
            // the method returns before loading the order.
            var toKitchen = items.Where(i => i.SendToKitchen && i.Status != ItemStatus.Iptal).ToList();
            if (toKitchen.Count == 0) return;
            var order = OrderService.Get(orderId);

            var r = new Receipt();
            r.Center("MUTFAK", 12, true);
            // Table orders show "MASA" and the table name. Other orders show the platform, or else
            // the order-type text, in upper case.
            r.Center(order.OrderType == OrderType.Masa ? "MASA " + order.TableName : (order.Platform ?? OrderService.TypeText(order.OrderType)).ToUpper(), 16, true);
            r.Pair("#" + order.OrderNo, DateTime.Now.ToString("HH:mm"), 9);
            if (!string.IsNullOrEmpty(order.WaiterName)) r.Text("Garson: " + order.WaiterName, 8);
            r.Line();
            bool big = Prefs.KitchenBigFont;
            foreach (var i in toKitchen)
            {
                // Kitchen items are not grouped: each row prints on its own line, with its note
                // indented beneath.
                r.Text(i.Quantity.ToString("0.##") + "  x  " + i.ProductName, big ? 12 : 10, true);
                if (!string.IsNullOrWhiteSpace(i.Note)) r.Text("   * " + i.Note, big ? 10 : 9);
            }
            if (!string.IsNullOrWhiteSpace(order.Note)) r.Line().Text("NOT: " + order.Note, 10, true);
            r.Space();
            r.Print(KitchenPrinter, preview, "Mutfak " + order.OrderNo, preview ? 1 : Prefs.KitchenCopies);
        }

        /// <summary>Otomatik mutfak fişi açık ve mutfak yazıcısı seçili ve kuruluysa mutfak fişi basar.
        /// Yazıcı hatası gönderimi engellemez.</summary>
        public static void AutoKitchen(int orderId, IEnumerable<OrderItem> items)
        {
            // The ticket prints only when auto-printing is on, a kitchen printer name is set, and
            // that printer is valid. Any exception is swallowed, so a printer failure cannot
            // interrupt sending the order.
            try { if (AppSettings.GetBool("AutoPrintKitchen") && !string.IsNullOrWhiteSpace(KitchenPrinter) && new PrinterSettings { PrinterName = KitchenPrinter }.IsValid) PrintKitchen(orderId, items, false); }
            catch { }   // yazıcı hatası göndermeyi bloke etmesin
        }

        // ============================ Z RAPORU (GÜN SONU) ============================

        public static void PrintZReport(DateTime from, DateTime to, bool preview = true)
        {
            // Sales figures come from ReportService and cash figures from CashService for the same
            // range. The report previews by default and always prints one copy.
            SalesSummary s = ReportService.Summary(from, to);
            CashSummary c = CashService.Summary(from, to);
            var r = Header(new Receipt());
            r.Center("GÜN SONU (Z) RAPORU", 11, true);
            r.Pair("Başlangıç", from.ToString("dd.MM.yyyy HH:mm"), 8);
            r.Pair("Bitiş", to.ToString("dd.MM.yyyy HH:mm"), 8);
            r.Pair("Yazdıran", Session.User?.FullName ?? "", 8);
            r.Line();
            r.Pair("Sipariş Sayısı", s.OrderCount.ToString(), 9);
            r.Pair("Kişi Sayısı", s.GuestCount.ToString(), 9);
            r.Pair("Brüt Satış", s.Gross.ToString("N2"), 9);
            r.Pair("İndirim", s.Discount.ToString("N2"), 9);
            r.Pair("İkram", s.Complimentary.ToString("N2"), 9);
            r.Pair("İptal", s.CancelledAmount.ToString("N2"), 9);
            r.Pair("NET SATIŞ", s.Net.ToString("N2") + " ₺", 11, true);
            r.Pair("Ortalama Adisyon", s.AvgTicket.ToString("N2"), 9);
            r.Line().Text("TAHSİLATLAR", 9, true);
            // One line is printed per payment method in the cash summary.
            foreach (var kv in c.Payments) r.Pair(kv.Key, kv.Value.ToString("N2"), 9);
            r.Pair("Toplam Tahsilat", c.TotalSales.ToString("N2"), 9, true);
            r.Line().Text("KASA", 9, true);
            r.Pair("Açılış", c.Opening.ToString("N2"), 9);
            r.Pair("Nakit Satış", c.CashSales.ToString("N2"), 9);
            r.Pair("Kasa Giriş", c.CashIn.ToString("N2"), 9);
            r.Pair("Kasa Çıkış", c.CashOut.ToString("N2"), 9);
            r.Pair("BEKLENEN NAKİT", c.ExpectedCash.ToString("N2") + " ₺", 11, true);
            // The open-bills line is added only when some amount is still open.
            if (s.OpenAmount > 0) r.Line().Pair("Açık Adisyonlar", s.OpenAmount.ToString("N2"), 9, true);
            r.Space();
            r.Print(ReceiptPrinter, preview, "Z Raporu", 1);
        }

        /// <summary>Bu bilgisayarda kurulu yazıcılar.</summary>
        public static List<string> Printers()
        {
            // The installed printer names are copied into a new list.
            var list = new List<string>();
            foreach (string p in PrinterSettings.InstalledPrinters) { list.Add(p); }
            return list;
        }
    }
}

/*
 * Prints bills, kitchen tickets and Z reports through PrintService and checks the text of the last
 * slip. Each slip is read from Receipt.Last and split into lines, with each label separated from
 * its amount by a tab. Printed runs every print while a WinForms timer closes any preview dialog
 * that opens, so the call returns. The data come from Fixture helpers or KnownDay. The
 * auto-kitchen test changes two shared settings and restores them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    /// <summary>What PrintService lays out, read from Receipt.Last. Needs a display (xvfb-run) for the preview
    /// and the CUPS PDF printer (stubs/Printer/setup.sh) for the kitchen printer.</summary>
    public class PrintTests
    {
        /// <summary>
        /// Formats with the current culture, so the expected amounts use the same separators as the
        /// slip.
        /// </summary>
        static string N(decimal v) => v.ToString("N2");

        /// <summary>Runs a print and closes its preview as soon as it opens; returns the slip's text.</summary>
        static string Printed(Action print)
        {
            var before = Receipt.Last;
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The timer ticks inside the preview dialog's message loop and closes every open
                // preview every 100 ms, which lets print() return.
                t.Tick += (s, e) => { foreach (var f in Application.OpenForms.OfType<PrintPreviewDialog>().ToList()) f.Close(); };
                t.Start();
                print();
            }
            // Fails when nothing new was printed, so the caller never reads a slip left behind by
            // an earlier test.
            Assert.NotSame(before, Receipt.Last);
            return Receipt.Last.ToString();
        }

        [Fact]
        public void BillListsLinesVatDiscountPaymentsAndRemainder()
        {
            TestDb.Use();
            var tag = Fixture.Tag(); var day = Fixture.NewDay();
            string x = "Köfte " + tag, y = "Ayran " + tag;
            int cat = Fixture.Category("Kategori " + tag), px = Fixture.Product(cat, x, 50, 10), py = Fixture.Product(cat, y, 30, 20);
            int id = Fixture.Order(1, null, 2, 10, day, false);
            Fixture.Item(id, px, x, 2, 50, 10, day);
            Fixture.Item(id, py, y, 1, 30, 20, day);
            // The comped item is expected as an İKRAM line priced 0,00; this literal expects a
            // culture whose decimal separator is a comma.
            Fixture.Item(id, px, x, 1, 50, 10, day, comp: true);
            // An item with status 9 is expected to be left off the bill.
            Fixture.Item(id, py, y, 1, 30, 20, day, status: 9);
            Fixture.Pay(id, 50, "Nakit", day);

            var lines = Printed(() => PrintService.PrintBill(id, false)).Split('\n');
            Assert.Contains("ADİSYON", lines);
            Assert.Equal(new[] { "2 x " + x + "\t" + N(100), "1 x " + y + "\t" + N(30), "1 x " + x + " (İKRAM)\t0,00" },
                lines.Where(l => l.Contains(tag)));
            // Worked figures: 2×50 + 1×30 = 130, the 10 discount brings it to 120, and 120 − 50
            // paid leaves 70. The VAT lines match the discount being shared by value and VAT being
            // taken out of VAT-inclusive prices: 100 − 7.69 = 92.31 and 92.31×10/110 = 8.39; 30 −
            // 2.31 = 27.69 and 27.69×20/120 = 4.62.
            foreach (var l in new[] { "Ara Toplam\t" + N(130), "İndirim\t-" + N(10), "KDV %10\t" + N(8.39m), "KDV %20\t" + N(4.62m),
                "TOPLAM\t" + N(120) + " ₺", "Nakit\t" + N(50), "KALAN\t" + N(70) + " ₺" })
                Assert.Contains(l, lines);
        }

        [Fact]
        public void KitchenTicketHasOnlyKitchenLinesAndTheOrderNote()
        {
            TestDb.Use();
            var tag = Fixture.Tag(); var now = DateTime.Now;
            int cat = Fixture.Category("Kategori " + tag), p = Fixture.Product(cat, "Köfte " + tag, 50, 10);
            int id = Fixture.Order(2, null, 0, 0, now, false, "Zil çalışmıyor");
            Fixture.Item(id, p, "Köfte " + tag, 2, 50, 10, now, note: "Az pişmiş");
            Fixture.Item(id, p, "Kola " + tag, 1, 20, 10, now, kitchen: false);
            Fixture.Item(id, p, "Çorba " + tag, 1, 40, 10, now, status: 9);

            var lines = Printed(() => PrintService.PrintKitchen(id, OrderService.GetItems(id), true)).Split('\n');
            // Only one tagged line appears, because the Kola item is not a kitchen item and the
            // Çorba item has status 9.
            Assert.Equal(new[] { "2  x  Köfte " + tag }, lines.Where(l => l.Contains(tag)));
            Assert.Contains("   * Az pişmiş", lines);
            Assert.Contains("NOT: Zil çalışmıyor", lines);
        }

        [Fact]
        public void ZReportGivesTheDaysFigures()
        {
            var k = new KnownDay();
            k.Cash("Açılış", 500); k.Cash("Çıkış", 70);

            var lines = Printed(() => PrintService.PrintZReport(k.Day, k.Day.AddDays(1), true)).Split('\n');
            // KnownDay supplies the orders and payments. The expected figures satisfy 160 gross −
            // 10 discount = 150 net and 100 cash + 50 card = 150 collected. Expected cash is 500
            // opening + 100 cash sales − 70 cash out = 530.
            foreach (var l in new[] { "Sipariş Sayısı\t2", "Kişi Sayısı\t2", "Brüt Satış\t" + N(160), "İndirim\t" + N(10), "İkram\t" + N(50),
                "İptal\t" + N(30), "NET SATIŞ\t" + N(150) + " ₺", "Nakit\t" + N(100), "Kredi Kartı\t" + N(50), "Toplam Tahsilat\t" + N(150),
                "Açılış\t" + N(500), "Kasa Çıkış\t" + N(70), "BEKLENEN NAKİT\t" + N(530) + " ₺" })
                Assert.Contains(l, lines);
        }

        [Fact]
        public void AutoKitchenPrintsToTheKitchenPrinterOnlyWhenOn()
        {
            TestDb.Use();
            var tag = Fixture.Tag(); var now = DateTime.Now;
            int p = Fixture.Product(Fixture.Category("Kategori " + tag), "Köfte " + tag, 50, 10);
            int id = Fixture.Order(2, null, 0, 0, now, false);
            Fixture.Item(id, p, "Köfte " + tag, 1, 50, 10, now);
            var items = OrderService.GetItems(id);
            var pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            int Pdfs() => Directory.Exists(pdf) ? Directory.GetFiles(pdf, "*.pdf").Length : 0;
            // Both settings are shared, so their old values are read here and written back in
            // finally.
            string printer = AppSettings.Get("KitchenPrinter"), auto = AppSettings.Get("AutoPrintKitchen");
            try
            {
                AppSettings.Set("KitchenPrinter", "TorraLiaPDF");
                AppSettings.Set("AutoPrintKitchen", "false");
                var before = Receipt.Last;
                PrintService.AutoKitchen(id, items);
                // With auto-print off, no slip is produced at all.
                Assert.Same(before, Receipt.Last);

                AppSettings.Set("AutoPrintKitchen", "true");
                // PDFs are counted before printing, so the wait below passes only when the CUPS
                // printer writes a new file.
                int n = Pdfs();
                Assert.Contains("1  x  Köfte " + tag, Printed(() => PrintService.AutoKitchen(id, items)));
                // Polls the PDF folder for up to 30 seconds after the print call returns.
                Assert.True(SpinWait.SpinUntil(() => Pdfs() > n, 30000), "the kitchen printer made no PDF in " + pdf);
            }
            finally { AppSettings.Set("KitchenPrinter", printer); AppSettings.Set("AutoPrintKitchen", auto); }
        }
    }
}

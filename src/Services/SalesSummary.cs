namespace TorraLia.Services
{
    public class SalesSummary
    {
        public decimal Gross { get; set; }
        public decimal Discount { get; set; }
        public decimal Net { get; set; }
        public decimal Collected { get; set; }
        public int OrderCount { get; set; }
        public int GuestCount { get; set; }       // toplam kişi sayısı
        public decimal CancelledAmount { get; set; } // iptal/silinen ürünler
        public decimal Complimentary { get; set; } // ikram edilenler (sadece rapor değeri)
        public decimal OpenAmount { get; set; }    // hâlâ açık olanlar
        /// <summary>
        /// Zero orders gives an average of 0 rather than dividing by zero.
        /// </summary>
        public decimal AvgTicket { get { return OrderCount == 0 ? 0 : Net / OrderCount; } }
    }
}

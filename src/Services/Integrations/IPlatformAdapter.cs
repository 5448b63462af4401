/*
 * Defines the platform-neutral order shape that adapters return and the calls IntegrationHub makes
 * back to a platform. IntegrationHub imports each PlatformOrder once and reports acceptance,
 * rejection and delivery status by ExternalId.
 */
using System.Collections.Generic;
using TorraLia.Models;

namespace TorraLia.Services.Integrations
{
    public class PlatformOrderItem
    {
        /// <summary>
        /// On import this is matched first against a product barcode, then against a product Id
        /// together with the item name.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// On import a zero or negative quantity becomes 1.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string Note { get; set; }
    }

    public class PlatformOrder
    {
        public string ExternalId { get; set; }
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Note { get; set; }
        public string PaymentType { get; set; }
        public bool IsPrepaid { get; set; }
        public List<PlatformOrderItem> Items { get; set; } = new List<PlatformOrderItem>();
    }

    public interface IPlatformAdapter
    {
        /// <summary>Platformdan yeni/onay bekleyen siparişleri çeker (simülasyon havuzundan veya gerçek API'den).</summary>
        List<PlatformOrder> FetchNewOrders();
        void Accept(string externalId);
        void Reject(string externalId, string reason);
        /// <summary>Durum güncelle: hazır, yolda, teslim vb.</summary>
        void UpdateStatus(string externalId, DeliveryStatus status);
        string TestConnection();
    }
}

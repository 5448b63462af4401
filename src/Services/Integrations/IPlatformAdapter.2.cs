using System.Collections.Generic;
using TorraLia.Models;

namespace TorraLia.Services.Integrations
{
    /// <summary>
    /// The per-platform operations for online ordering. An externalId is the platform's own order
    /// id, which is stored in Orders.PlatformOrderId.
    /// </summary>
    public interface IPlatformAdapter
    {
        /// <summary>Platformdan yeni/onay bekleyen siparişleri çeker (simülasyon havuzundan veya gerçek API'den).</summary>
        List<PlatformOrder> FetchNewOrders();
        void Accept(string externalId);
        void Reject(string externalId, string reason);
        /// <summary>Durum güncelle: hazır, yolda, teslim vb.</summary>
        void UpdateStatus(string externalId, DeliveryStatus status);
        /// <summary>
        /// Returns a readable result string rather than throwing.
        /// </summary>
        string TestConnection();
    }
}

using System.Collections.Generic;

namespace TorraLia.Services.Integrations
{
    public class PlatformOrderItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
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
}

/*
 * Holds one sales order line's product, pricing, discount, note and campaign fields. Every
 * property is a string that starts empty, so an unset value reads as "" rather than null, and
 * nothing is parsed or checked here.
 */
namespace NorveRio.Pos.Model
{
    public sealed class SalesOrderLineInfo
    {
        public string ProductName { get; set; } = "";
        public string ProductSku { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Price { get; set; } = "";
        public string BasicNetUnitSalesPrice { get; set; } = "";
        public string BasicGrossUnitSalesPrice { get; set; } = "";
        public string Discount { get; set; } = "";
        public string DiscountAmount { get; set; } = "";
        public string TotalPrice { get; set; } = "";
        public string DistributedGrossOrderDiscountAmount { get; set; } = "";
        public string LineNote { get; set; } = "";
        public string CampaignCode { get; set; } = "";
    }
}

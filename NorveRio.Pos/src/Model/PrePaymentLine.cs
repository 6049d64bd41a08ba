/*
 * Holds one prepaid order line's product, quantity, pricing, discount, prepayment and outstanding
 * amount fields, plus a note. Every property is a string that starts empty, so an unset value
 * reads as "" rather than null, and nothing is parsed, checked or computed here.
 */
namespace NorveRio.Pos.Model
{
    public sealed class PrePaymentLine
    {
        public string ProductName { get; set; } = "";
        public string SkuNumber { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Price { get; set; } = "";
        public string GrossUnitPrice { get; set; } = "";
        public string BasicGrossUnitSalesPrice { get; set; } = "";
        public string Discount { get; set; } = "";
        public string DiscountAmount { get; set; } = "";
        public string TotalGrossAmount { get; set; } = "";
        public string PrePaymentAmount { get; set; } = "";
        public string OutstandingAmountToPay { get; set; } = "";
        public string DistributedGrossOrderDiscountAmount { get; set; } = "";
        public string LineNote { get; set; } = "";
    }
}

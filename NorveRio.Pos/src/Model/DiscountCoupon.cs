/*
 * Holds a coupon's amount and title as text, both defaulting to empty.
 */
namespace NorveRio.Pos.Model
{
    public sealed class DiscountCoupon
    {
        public string Amount { get; set; } = "";
        public string Title { get; set; } = "";
    }
}

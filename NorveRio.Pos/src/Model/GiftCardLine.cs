/*
 * Holds a gift card number and an amount as text, both defaulting to empty.
 */
namespace NorveRio.Pos.Model
{
    public sealed class GiftCardLine
    {
        public string GiftCardNumber { get; set; } = "";
        public string Amount { get; set; } = "";
    }
}

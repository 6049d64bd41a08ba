/*
 * Holds one VAT rate with its amount and net amount, all as text.
 */
namespace NorveRio.Pos.Model
{
    public sealed class InvoiceVatLine
    {
        public string VatRate { get; set; } = "";
        public string Amount { get; set; } = "";
        public string NetAmount { get; set; } = "";
    }
}

/*
 * Holds a payment's type, amount and bank terminal details as text strings.
 */
namespace NorveRio.Pos.Model;

public sealed class Payment
{
    public string PaymentType { get; set; } = "";
    public string Amount { get; set; } = "";
    public string BankTerminalIssuer { get; set; } = "";
    public string BankTerminalMaskedPan { get; set; } = "";
}

/*
 * A blank receipt element, and the mapper gives it a Count from 1 to 32, defaulting to 1.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptBlank(
    int Count,
    ReceiptStyle Style) : ReceiptElement;

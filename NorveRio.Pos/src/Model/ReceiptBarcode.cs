/*
 * A barcode receipt element, and the mapper requires its prefix, data and suffix as strings.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptBarcode(
    string Prefix,
    string Data,
    string Suffix) : ReceiptElement;

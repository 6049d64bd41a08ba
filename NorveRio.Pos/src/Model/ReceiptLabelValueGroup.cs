/*
 * A receipt element made of label and value rows, and BoldFirst is false when the JSON omits it.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptLabelValueGroup(
    IReadOnlyList<ReceiptLabelValue> Rows,
    bool BoldFirst) : ReceiptElement;

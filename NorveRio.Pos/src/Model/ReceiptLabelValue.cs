/*
 * A single label and value pair, used only as a row of ReceiptLabelValueGroup.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptLabelValue(string Label, string Value);

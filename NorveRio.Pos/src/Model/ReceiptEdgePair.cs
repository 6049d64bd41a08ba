/*
 * A two-sided receipt element, and its LeftWidth stays null unless it is given as 1 to 54.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptEdgePair(
    string Left,
    string Right,
    int? LeftWidth,
    ReceiptStyle Style) : ReceiptElement;

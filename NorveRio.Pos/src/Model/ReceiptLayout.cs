namespace NorveRio.Pos.Model;

/// <summary>
/// Per-line text styling.
/// </summary>
public sealed record ReceiptStyle(
    bool Bold = false,
    ReceiptTextSize Size = ReceiptTextSize.Normal);

/// <summary>
/// The element-tree root of a receipt layout.
/// </summary>
public sealed record ReceiptLayoutV1(IReadOnlyList<ReceiptElement> Elements);

/// <summary>
/// A receipt layout element.
/// </summary>
public abstract record ReceiptElement;

/// <summary>
/// One styled text line, with optional wrapping settings.
/// </summary>
public sealed record ReceiptText(
    string Text,
    ReceiptStyle Style,
    int? WrapWidth,
    bool WrapAtPrinterWidth) : ReceiptElement;

/// <summary>
/// One cell of a ReceiptColumns line; Width is the room the cell takes on the printed line.
/// </summary>
public sealed record ReceiptColumn(
    string Text,
    int Width);

/// <summary>
/// A line made of a leading text <paramref name="First"/> followed by the column
/// <paramref name="Cells"/>, with a right-hand width of <paramref name="RightWidth"/>.
/// </summary>
public sealed record ReceiptColumns(
    string First,
    IReadOnlyList<ReceiptColumn> Cells,
    int RightWidth,
    ReceiptStyle Style) : ReceiptElement;

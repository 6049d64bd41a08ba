namespace NorveRio.Pos.Model;

/// <summary>One thing printed, top to bottom.</summary>
public sealed record PrintDocument(IReadOnlyList<DocumentBlock> Blocks);

/// <summary>
/// The mapper only builds the sealed kinds below; an unknown type string is refused.
/// </summary>
public abstract record DocumentBlock;

public sealed record DocumentSpan(string Text, bool Bold, bool Inverse);

/// <summary>
/// Spans may be empty, giving a text block with no words.
/// </summary>
public sealed record TextBlock(bool Centered, IReadOnlyList<DocumentSpan> Spans) : DocumentBlock;

public sealed record ItfBarcodeBlock(string Data) : DocumentBlock;

public sealed record QrBlock(string Data, bool Centered) : DocumentBlock;

/// <summary>1 bit per dot, rows padded to a byte; 1 means print. Drawn in the printer's own scale.</summary>
public sealed record ImageBlock(int WidthDots, int HeightDots, byte[] Bits, bool Centered) : DocumentBlock;

public sealed record CutBlock : DocumentBlock;

public sealed class InvalidDocumentException(string message) : Exception(message);

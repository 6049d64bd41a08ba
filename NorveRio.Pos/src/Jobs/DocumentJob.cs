/*
 * Turns a PrintDocument into a sequence of printer calls. Print initializes the printer, works out
 * one left indent for the whole document, then walks the blocks in order and dispatches each by
 * its type. Text blocks are split into one cell per Unicode scalar, wrapped greedily at the
 * printer's column width by BreakLine and sent as runs of same-styled text. A shared LineState
 * records the bold and inverse modes last sent, so only changes reach the printer. The paper is
 * cut at the end unless the last block already cut it.
 */
using System.Text;
using NorveRio.Pos.Model;
using NorveRio.Pos.Printing;

namespace NorveRio.Pos.Jobs;

/// <summary>
/// Renders the shared <see cref="PrintDocument"/> block model to any <see cref="ReceiptPrinter"/>.
/// </summary>
public static class DocumentJob
{
    /// <summary>
    /// Mirrors the style the printer was last told to use, so PrintText can skip redundant SetBold
    /// and SetInverse calls; one instance lives for the whole Print call, and Indent is fixed when
    /// it is created.
    /// </summary>
    private sealed class LineState
    {
        public bool Bold;
        public bool Inverse;
        public int Indent;
    }

    public static void Print(ReceiptPrinter p, PrintDocument document)
    {
        p.Initialize();
        var state = new LineState { Indent = Indent(document, p.ColumnWidth) };

        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case TextBlock text:
                    PrintText(p, text, state);
                    break;
                case ItfBarcodeBlock itf:
                    p.PrintItfBarcode(itf.Data);
                    break;
                case QrBlock qr:
                    // Only QR and image blocks honour their Centered flag; ITF barcodes print at
                    // whatever alignment is current, which is left after every helper here.
                    Centered(p, qr.Centered, () => p.PrintQrCode(qr.Data));
                    break;
                case ImageBlock image:
                    Centered(p, image.Centered, () => p.PrintRasterImage(image.WidthDots, image.HeightDots, image.Bits));
                    p.PrintEmptyLine();
                    break;
                case CutBlock:
                    p.CutPaper();
                    break;
            }
        }

        // An empty document still gets one cut, and a trailing CutBlock is not followed by a
        // second cut.
        if (document.Blocks.Count == 0 || document.Blocks[^1] is not CutBlock)
        {
            p.CutPaper();
        }
    }

    /// <summary>
    /// Centers non-centered content in receipts wider than the document needs, based on the
    /// widest plain-text line.
    /// </summary>
    private static int Indent(PrintDocument document, int width)
    {
        // Counts runes rather than chars in each non-centered block's normalized text, summed
        // across all its spans, so a surrogate pair takes one column; with no such block the
        // maximum is 0.
        int longest = document.Blocks
            .OfType<TextBlock>()
            .Where(b => !b.Centered)
            .Select(b => b.Spans.Sum(s => Normalize(s.Text).EnumerateRunes().Count()))
            .DefaultIfEmpty(0)
            .Max();
        // Example: width 48 and longest 40 give (48 - 40) / 2 = 4 spaces; any block at or over the
        // width turns indentation off for every line.
        return longest >= width ? 0 : (width - longest) / 2;
    }

    private static void Centered(ReceiptPrinter p, bool centered, Action print)
    {
        if (centered) p.SetCenterAlignment();
        print();
        if (centered) p.SetLeftAlignment();
    }

    private static void PrintText(ReceiptPrinter p, TextBlock block, LineState state)
    {
        // Flatten all spans to (char, style) cells, then wrap at the printer column width.
        var cells = new List<(string Text, DocumentSpan Span)>();
        foreach (var span in block.Spans)
        {
            string text = Normalize(span.Text);
            foreach (var rune in text.EnumerateRunes())
            {
                cells.Add((rune.ToString(), span));
            }
        }

        // A block with no text still advances the paper by one line.
        if (cells.Count == 0)
        {
            p.PrintEmptyLine();
            return;
        }

        int width = p.ColumnWidth;
        int i = 0;
        while (i < cells.Count)
        {
            if (block.Centered)
            {
                p.SetCenterAlignment();
            }
            else if (state.Indent > 0)
            {
                // Centered lines rely on printer alignment instead, so only left-aligned lines get
                // the padding.
                p.Print(new string(' ', state.Indent));
            }

            (int end, int next) = BreakLine(cells, i, width);
            for (int j = i; j < end;)
            {
                var span = cells[j].Span;
                var run = new StringBuilder();
                // Groups consecutive cells whose span compares equal, so each style run becomes
                // one Print call.
                while (j < end && cells[j].Span == span)
                {
                    run.Append(cells[j].Text);
                    j++;
                }

                // Emit inline style changes.
                if (span.Bold != state.Bold) p.SetBold(state.Bold = span.Bold);
                if (span.Inverse != state.Inverse) p.SetInverse(state.Inverse = span.Inverse);
                p.Print(run.ToString());
            }

            // Every line ends in plain style and left alignment, so a wrapped continuation or the
            // next block starts from a known state.
            if (state.Bold) p.SetBold(state.Bold = false);
            if (state.Inverse) p.SetInverse(state.Inverse = false);
            p.PrintEmptyLine();
            if (block.Centered) p.SetLeftAlignment();
            i = next;
        }
    }

    /// <summary>
    /// Greedy wrap: returns the (end, nextStart) of the slice to print, breaking at the latest
    /// space within <paramref name="width"/> characters.
    /// </summary>
    private static (int End, int Next) BreakLine(List<(string Text, DocumentSpan Span)> cells, int start, int width)
    {
        int limit = start + width;
        if (limit >= cells.Count) return (cells.Count, cells.Count);
        // A space exactly at the limit means a full width of text fits; that space is consumed
        // rather than starting the next line.
        if (cells[limit].Text == " ")
        {
            return (limit, limit + 1);
        }

        // Example: width 5 over "ab cdefg" from 0: cells[5] is 'e', the backward scan finds the
        // space at 2 and returns (2, 3), printing "ab" and resuming at "cdefg". The scan stops
        // above start, so the slice is never empty.
        for (int r = limit - 1; r > start; r--)
        {
            if (cells[r].Text == " ") return (r, r + 1);
        }

        return (limit, limit); // a word longer than the line — hard break
    }

    /// <summary>
    /// Indent uses this too, so the measured width matches what PrintText emits.
    /// </summary>
    private static string Normalize(string text)
    {
        // The block layer owns line structure.
        return text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
    }
}

/*
 * Validates a JSON request and turns its "blocks" array into a PrintDocument, block by block and
 * in order, throwing InvalidDocumentException at the first malformed block. Read walks the array
 * and adds the failing block's index to the message. ReadBlock picks a record by the "type" field
 * and pulls fields through RequiredString, RequiredInt and Flag. Limits come from the constants
 * plus the caller's printer width.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace NorveRio.Pos.Model;

/// <summary>Validates the document a caller sends and turns it into what the printer driver prints; it stores nothing.</summary>
public static class PrintDocumentMapper
{
    const int MaxItfDigits = 254;
    const int MaxQrBytes = 2331;
    const int MaxImageHeightDots = 65_535;

    /// <summary>
    /// No partial document is returned, and an empty "blocks" array gives a document with no
    /// blocks.
    /// </summary>
    public static PrintDocument Read(JsonElement request, int maxImageWidthDots) {
        if (request.ValueKind is not JsonValueKind.Object || !request.TryGetProperty("blocks", out var blocks) || blocks.ValueKind is not JsonValueKind.Array) { throw new InvalidDocumentException("blocks must be an array"); }
        var result = new List<DocumentBlock>();
        var index = 0;
        foreach (var block in blocks.EnumerateArray()) {
            // A failure in the third block comes back as "block 2: not an object", since the index
            // counts from zero.
            try { result.Add(ReadBlock(block, maxImageWidthDots)); }
            catch (InvalidDocumentException exception) { throw new InvalidDocumentException($"block {index}: {exception.Message}"); }
            index++;
        }
        return new PrintDocument(result);
    }

    static DocumentBlock ReadBlock(JsonElement block, int maxImageWidthDots) {
        if (block.ValueKind is not JsonValueKind.Object) { throw new InvalidDocumentException("not an object"); }
        // A missing or non-string type fails here, before any type-specific field is read.
        var type = RequiredString(block, "type");
        switch (type) {
            case "text": {
                var spans = new List<DocumentSpan>();
                // An empty spans array is accepted, giving a text block with nothing in it.
                if (!block.TryGetProperty("spans", out var spanList) || spanList.ValueKind is not JsonValueKind.Array) { throw new InvalidDocumentException("spans must be an array"); }
                foreach (var span in spanList.EnumerateArray()) {
                    if (span.ValueKind is not JsonValueKind.Object) { throw new InvalidDocumentException("span is not an object"); }
                    // Absent bold or inverse fields read as false.
                    spans.Add(new DocumentSpan(RequiredString(span, "text"), Flag(span, "bold"), Flag(span, "inverse")));
                }
                return new TextBlock(Flag(block, "centered"), spans);
            }
            case "barcodeItf": {
                var data = RequiredString(block, "data");
                // ITF encodes digit pairs, so anything else would be a code that reads back shorter than it was given.
                if (data.Length == 0 || data.Length % 2 != 0 || data.Length > MaxItfDigits || !data.All(char.IsAsciiDigit)) {
                    throw new InvalidDocumentException("ITF data must be an even number of digits");
                }
                return new ItfBarcodeBlock(data);
            }
            case "qr": {
                var data = RequiredString(block, "data");
                // The limit is counted in UTF-8 bytes, so multibyte characters reach it with fewer
                // characters than ASCII text does.
                if (data.Length == 0 || Encoding.UTF8.GetByteCount(data) > MaxQrBytes) { throw new InvalidDocumentException("QR data is empty or too long"); }
                return new QrBlock(data, Flag(block, "centered"));
            }
            case "image": {
                int width = RequiredInt(block, "widthDots"), height = RequiredInt(block, "heightDots");
                if (width < 1 || height < 1 || height > MaxImageHeightDots) { throw new InvalidDocumentException("image size is out of range"); }
                if (width > maxImageWidthDots) { throw new InvalidDocumentException($"image is {width} dots wide, the printer takes {maxImageWidthDots}"); }
                // Rows round up to whole bytes: width 10 gives 2 bytes per row, and with height 3
                // the bits must decode to exactly 6 bytes.
                var byteWidth = (width + 7) / 8;
                var expected = byteWidth * height;
                // One spare byte, so a decode that came out too long is seen rather than counted on.
                var buffer = new byte[expected + 1];
                // Malformed base64, or a decode larger than the buffer, makes TryFromBase64String
                // return false.
                if (!Convert.TryFromBase64String(RequiredString(block, "base64Bits"), buffer, out var written) || written != expected) { throw new InvalidDocumentException("image bits do not match its size"); }
                // The range copies only the expected bytes, dropping the spare one.
                return new ImageBlock(width, height, buffer[..expected], Flag(block, "centered"));
            }
            case "cut": return new CutBlock();
            default: throw new InvalidDocumentException($"unknown block type '{type}'");
        }
    }

    static string RequiredString(JsonElement owner, string key) {
        if (!owner.TryGetProperty(key, out var value) || value.ValueKind is not JsonValueKind.String) { throw new InvalidDocumentException($"{key} must be a string"); }
        return value.GetString() ?? "";
    }

    static int RequiredInt(JsonElement owner, string key) {
        // Values like 3.5, or numbers outside the int range, fail TryGetInt32 and are rejected.
        if (!owner.TryGetProperty(key, out var value) || value.ValueKind is not JsonValueKind.Number || !value.TryGetInt32(out var number)) { throw new InvalidDocumentException($"{key} must be an integer"); }
        return number;
    }

    /// <summary>
    /// Only a JSON true counts, so "true" as a string or 1 reads as false without an error.
    /// </summary>
    static bool Flag(JsonElement owner, string key) => owner.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True;
}

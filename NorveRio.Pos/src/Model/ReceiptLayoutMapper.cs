/*
 * Turns a JSON request into a version-1 receipt layout, checking each property and rejecting
 * anything malformed with InvalidDocumentException. Read checks the layout object and its version,
 * then passes each array entry to ReadElement, which switches on the entry's type and builds the
 * matching record. Shared helpers do the checks: Required fixes the JSON kind, RequiredInt and
 * PositiveInt bound the numbers, and Style and Flag supply defaults when optional properties are
 * absent.
 */
#nullable enable
using System.Text.Json;

namespace NorveRio.Pos.Model;

public static class ReceiptLayoutMapper
{
    public static ReceiptLayoutV1 Read(JsonElement request)
    {
        var layout = Required(request, "layout", JsonValueKind.Object);
        // The version must be a JSON number that fits Int32 and equals 1. Any other number, a
        // missing version or a non-numeric version throws.
        if (RequiredInt(layout, "version") != 1)
            throw new InvalidDocumentException("Unsupported receipt layout version");
        var elements = new List<ReceiptElement>();
        // Elements are read in order, and the first failure stops the read. At that point
        // elements.Count equals the failing entry's index, so a bad third entry is reported as
        // "receipt element 2: ...". Only InvalidDocumentException is caught and rewrapped.
        foreach (var element in Required(layout, "elements", JsonValueKind.Array).EnumerateArray())
            try { elements.Add(ReadElement(element)); }
            catch (InvalidDocumentException exception) { throw new InvalidDocumentException($"receipt element {elements.Count}: {exception.Message}"); }
        return new(elements);
    }
    /// <summary>
    /// A wrapWidth given as the string "printer" yields a null width with the last ReceiptText
    /// argument true. Any other wrapWidth must be an integer from 1 to 54, and an absent one gives
    /// null and false. For columns, a missing rightWidth defaults to the sum of the cell widths, so
    /// widths 10 and 12 give 22 and an empty cells array gives 0. When an optional width or count
    /// is present, even as JSON null, it must pass its range check.
    /// </summary>
    private static ReceiptElement ReadElement(JsonElement element) => String(element, "type") switch
    {
        "text" => new ReceiptText(String(element, "text"), Style(element),
            element.TryGetProperty("wrapWidth", out var wrapWidth) && !(wrapWidth.ValueKind == JsonValueKind.String && wrapWidth.GetString() == "printer")
                ? PositiveInt(element, "wrapWidth") : null, element.TryGetProperty("wrapWidth", out wrapWidth) && wrapWidth.ValueKind == JsonValueKind.String && wrapWidth.GetString() == "printer"),
        "columns" => new ReceiptColumns(String(element, "first"),
            Required(element, "cells", JsonValueKind.Array).EnumerateArray()
                .Select(cell => new ReceiptColumn(String(cell, "text"), PositiveInt(cell, "width"))).ToList(),
            element.TryGetProperty("rightWidth", out var rightWidth) ? PositiveInt(element, "rightWidth") :
                Required(element, "cells", JsonValueKind.Array).EnumerateArray().Sum(cell => PositiveInt(cell, "width")),
            Style(element)),
        "labelValueGroup" => new ReceiptLabelValueGroup(
            Required(element, "rows", JsonValueKind.Array).EnumerateArray()
                .Select(row => new ReceiptLabelValue(String(row, "label"), String(row, "value"))).ToList(),
            Flag(element, "boldFirst")),
        "edgePair" => new ReceiptEdgePair(String(element, "left"), String(element, "right"),
            element.TryGetProperty("leftWidth", out _) ? PositiveInt(element, "leftWidth") : null, Style(element)),
        "blank" => new ReceiptBlank(
            element.TryGetProperty("count", out _) ? PositiveInt(element, "count", 32) : 1, Style(element)),
        "rule" => new ReceiptRule(),
        "barcode" => new ReceiptBarcode(String(element, "prefix"), String(element, "data"), String(element, "suffix")),
        _ => throw new InvalidDocumentException("Unknown receipt element type"),
    };
    private static ReceiptStyle Style(JsonElement element)
    {
        var size = element.TryGetProperty("size", out _) ? String(element, "size") switch
        {
            "normal" => ReceiptTextSize.Normal,
            "big" => ReceiptTextSize.Big,
            "huge" => ReceiptTextSize.Huge,
            _ => throw new InvalidDocumentException("Unknown receipt text size"),
        } : ReceiptTextSize.Normal;
        return new(Flag(element, "bold"), size);
    }
    private static bool Flag(JsonElement owner, string key) => owner.TryGetProperty(key, out var value) ? value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new InvalidDocumentException(key + " must be a boolean"),
    } : false;
    /// <summary>
    /// Also rejects an owner that is not an object, so array entries that are not objects fail
    /// here.
    /// </summary>
    private static JsonElement Required(JsonElement owner, string key, JsonValueKind kind)
    {
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(key, out var value) || value.ValueKind != kind)
            throw new InvalidDocumentException($"{key} must be {kind}");
        return value;
    }
    private static string String(JsonElement owner, string key) => Required(owner, key, JsonValueKind.String).GetString()!;
    private static int RequiredInt(JsonElement owner, string key) => Required(owner, key, JsonValueKind.Number).TryGetInt32(out var value)
        ? value : throw new InvalidDocumentException(key + " must be an integer");
    /// <summary>
    /// The upper bound is 54 unless a caller passes another value, as blank counts do with 32.
    /// </summary>
    private static int PositiveInt(JsonElement owner, string key, int maximum = 54) =>
        RequiredInt(owner, key) is var value && value >= 1 && value <= maximum ? value
        : throw new InvalidDocumentException($"{key} must be between 1 and {maximum}");
}

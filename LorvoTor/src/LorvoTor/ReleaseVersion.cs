/*
 * Converts release tags of the form yyyy-MM-dd-N to System.Version and to and from MSI
 * ProductVersion strings. The MSI form packs year−2000, month, and day×1000+N. For example,
 * "2024-03-15-2" parses to 2024.3.15.2 and maps to "24.3.15002"; FromMsiVersion maps it back.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LorvoTor;

internal static class ReleaseVersion
{
    public static Version Parse(string? value)
    {
        // The sequence number is 1–999 with no leading zero.
        var match = Regex.Match(value ?? "", @"\A(\d{4})-(\d{2})-(\d{2})-([1-9]\d{0,2})\z");
        // The date must be a real calendar day. The year range 2000–2255 keeps the MSI major part
        // within 0–255.
        if (!match.Success ||
            !DateOnly.TryParseExact(
                value![..10],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date) ||
            date.Year is < 2000 or > 2255)
        {
            throw new InvalidDataException("Invalid desktop release version.");
        }

        return new Version(
            date.Year,
            date.Month,
            date.Day,
            int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture));
    }

    public static string FromMsiVersion(string value)
    {
        // A fourth component sets Revision, so four-part versions are rejected.
        if (!Version.TryParse(value, out var version) ||
            version.Revision != -1)
        {
            throw new InvalidDataException("Invalid installed MSI version.");
        }

        var result = string.Create(
            CultureInfo.InvariantCulture,
            $"{version.Major + 2000:D4}-{version.Minor:D2}-{version.Build / 1000:D2}-{version.Build % 1000}");
        // Rejects results that are not valid tags, such as a build of 15000, which gives sequence
        // 0.
        _ = Parse(result);
        // The round trip rejects spellings like "24.03.15002", because MsiVersion produces
        // "24.3.15002".
        if (MsiVersion(result) != value)
        {
            throw new InvalidDataException("Noncanonical installed MSI version.");
        }

        return result;
    }

    public static string MsiVersion(string value)
    {
        var version = Parse(value);
        return $"{version.Major - 2000}.{version.Minor}.{version.Build * 1000 + version.Revision}";
    }
}

/*
 * Models the desktop release manifest as read with System.Text.Json, and checks it before use.
 * Validate parses both version strings, then tests the schema version, installer format, version
 * order, commit hash, publish time, size, hash and download URL in one short-circuiting condition,
 * throwing InvalidDataException at the first failure.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LorvoTor;

/// <summary>
/// A null Installer is rejected by Validate rather than here.
/// </summary>
internal sealed record ReleaseManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("latest_version")] string LatestVersion,
    [property: JsonPropertyName("minimum_supported_version")] string MinimumSupportedVersion,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    [property: JsonPropertyName("git_sha")] string GitSha,
    InstallerArtifact Installer)
{
    public const string ManifestUrl = "https://download.vendor.example/pos-desktop/stable.json";
    /// <summary>
    /// 1024 × 1024 × 1024 = 1,073,741,824 bytes; Validate accepts installer sizes from 1 up to and
    /// including this.
    /// </summary>
    public const long MaximumSize = 1024L * 1024L * 1024L;

    /// <summary>
    /// Throws InvalidDataException at the first rule broken, or from ReleaseVersion.Parse if a
    /// version string is malformed.
    /// </summary>
    public void Validate()
    {
        // The result is discarded, so a malformed latest version throws from Parse before the
        // comparison below parses it again.
        _ = ReleaseVersion.Parse(LatestVersion);
        var minimumSupported = ReleaseVersion.Parse(MinimumSupportedVersion);
        // The installer URL must be HTTPS on the same host as ManifestUrl, on the default port,
        // with no user info, and under /pos-desktop/.
        if (SchemaVersion != 2 ||
            Installer is null ||
            Installer.Format != "msi" ||
            minimumSupported > ReleaseVersion.Parse(LatestVersion) ||
            !Regex.IsMatch(GitSha ?? "", @"\A[0-9a-f]{40}\z") ||
            !DateTimeOffset.TryParse(
                PublishedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out _) ||
            Installer.SizeBytes <= 0 ||
            Installer.SizeBytes > MaximumSize ||
            !Regex.IsMatch(Installer.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") ||
            !Uri.TryCreate(Installer.Url, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps ||
            url.Host != "download.vendor.example" ||
            !url.IsDefaultPort ||
            url.UserInfo.Length != 0 ||
            !url.AbsolutePath.StartsWith("/pos-desktop/", StringComparison.Ordinal))
        {
            // Every rule shares this message, so it does not say which one failed.
            throw new InvalidDataException("Invalid desktop release manifest.");
        }
    }
}

/// <summary>
/// Sha256 may use either letter case, while GitSha must be lowercase.
/// </summary>
internal sealed record InstallerArtifact(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256);

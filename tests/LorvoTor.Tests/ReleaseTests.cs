using LorvoTor;
using Xunit;

namespace LorvoTor.Tests;

public class ReleaseTests
{
    /// <summary>
    /// The defaults form a manifest that Validate accepts, and each broken manifest below changes
    /// one field of it.
    /// </summary>
    internal static ReleaseManifest Manifest(string version = "2026-03-15-2", string url = "https://download.vendor.example/pos-desktop/NorveRio.msi",
        long size = 100, string sha256 = "") =>
        new(2, version, "2026-01-01-1", "2026-03-15T10:00:00Z", new string('a', 40),
            new InstallerArtifact("msi", url, size, sha256.Length == 0 ? new string('0', 64) : sha256));

    [Fact]
    public void VersionsParseAndRoundTripThroughMsiVersions()
    {
        Assert.Equal(new Version(2024, 3, 15, 2), ReleaseVersion.Parse("2024-03-15-2"));
        // 2024-03-15-2 becomes 24.3.15002: the year minus 2000, the month, then the day times 1000
        // plus the build (15 * 1000 + 2).
        Assert.Equal("24.3.15002", ReleaseVersion.MsiVersion("2024-03-15-2"));
        Assert.Equal("2024-03-15-2", ReleaseVersion.FromMsiVersion("24.3.15002"));
        // Versions compare as numbers, not text, so build 10 is newer than build 9.
        Assert.True(ReleaseVersion.Parse("2024-03-15-10") > ReleaseVersion.Parse("2024-03-15-9"));
    }

    /// <summary>
    /// Refused in turn: an unpadded month, a zero-padded build, an impossible date, the year 1999,
    /// and a build of 1000, which would spill into the day part.
    /// </summary>
    [Theory]
    [InlineData("2024-3-15-2")]
    [InlineData("2024-03-15-02")]
    [InlineData("2024-02-30-1")]
    [InlineData("1999-01-01-1")]
    [InlineData("2024-03-15-1000")]
    public void MalformedVersionsAreRefused(string version) =>
        Assert.Throws<InvalidDataException>(() => ReleaseVersion.Parse(version));

    /// <summary>
    /// Only the three-part form without leading zeros is accepted; 999 as the third part would mean
    /// day 0.
    /// </summary>
    [Theory]
    [InlineData("24.3.15002.0")]
    [InlineData("24.3.00015002")]
    [InlineData("24.3.999")]
    public void NoncanonicalMsiVersionsAreRefused(string version) =>
        Assert.Throws<InvalidDataException>(() => ReleaseVersion.FromMsiVersion(version));

    [Fact]
    public void ValidManifestPasses() => Manifest().Validate();

    /// <summary>
    /// Each entry breaks exactly one rule: the schema, the format, the minimum version, the SHA,
    /// the date, the size range, the hash, or the URL scheme, host, port, user info or path.
    /// </summary>
    static readonly ReleaseManifest[] BrokenManifests =
    [
        Manifest() with { SchemaVersion = 1 },
        Manifest() with { Installer = Manifest().Installer with { Format = "exe" } },
        Manifest() with { MinimumSupportedVersion = "2026-04-01-1" },
        Manifest() with { GitSha = "ABC" },
        Manifest() with { PublishedAt = "yesterday" },
        Manifest(size: 0),
        Manifest(size: ReleaseManifest.MaximumSize + 1),
        Manifest(sha256: "xyz"),
        Manifest(url: "http://download.vendor.example/pos-desktop/NorveRio.msi"),
        Manifest(url: "https://download.norverio.example/pos-desktop/NorveRio.msi"),
        Manifest(url: "https://download.vendor.example:8443/pos-desktop/NorveRio.msi"),
        Manifest(url: "https://user@download.vendor.example/pos-desktop/NorveRio.msi"),
        Manifest(url: "https://download.vendor.example/other/NorveRio.msi"),
    ];

    [Fact]
    public void EachManifestRuleRefuses() =>
        Assert.All(BrokenManifests, manifest => Assert.Throws<InvalidDataException>(manifest.Validate));

    /// <summary>
    /// Installer URLs must be on the feed's host, so the test defaults have to stay in step with
    /// ManifestUrl.
    /// </summary>
    [Fact]
    public void FeedUrlPassesTheManifestHostRule() =>
        Assert.Equal(new Uri(Manifest().Installer.Url).Host, new Uri(ReleaseManifest.ManifestUrl).Host);

    [Fact]
    public void StartupDecisions()
    {
        Assert.True(StartupDecision.InstallStagedUpdate(true, false));
        Assert.False(StartupDecision.InstallStagedUpdate(true, true));
        Assert.False(StartupDecision.InstallStagedUpdate(false, false));
        Assert.Contains("2026-03-15-2", StartupDecision.InstallProgressMessage("2026-03-15-2"));
        Assert.True(StartupDecision.InstallerServiceIsActive(2, 0));
        Assert.True(StartupDecision.InstallerServiceIsActive(4, 0x4));
        Assert.False(StartupDecision.InstallerServiceIsActive(4, 0x5));
        Assert.False(StartupDecision.InstallerServiceIsActive(1, 0));
    }

    [Fact]
    public void RequiredLibrariesAreTheNorveRioRuntimeAssemblies()
    {
        const string deps = """
            {"targets":{"a":{"NorveRio.Pos/1":{"runtime":{"NorveRio.Pos.dll":{}}},"X/1":{"runtime":{"X.dll":{}}}},
                        "b":{"NorveRio.Pos/1":{"runtime":{"norverio.pos.DLL":{},"NorveRio.DeviceAuth.dll":{}}}}}}
            """;
        // Only NorveRio runtime assets are kept, without duplicates and compared
        // case-insensitively, with the first spelling kept; an asset name that climbs out of its
        // folder throws.
        Assert.Equal(["NorveRio.Pos.dll", "NorveRio.DeviceAuth.dll"], InstalledApplication.RequiredLibraries(deps));
        Assert.Throws<InvalidDataException>(() => InstalledApplication.RequiredLibraries(
            """{"targets":{"a":{"p":{"runtime":{"NorveRio.x/../../evil.dll":{}}}}}}"""));
    }
}

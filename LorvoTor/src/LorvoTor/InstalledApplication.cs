/*
 * Reads which release Windows Installer reports as installed for the upgrade code, and checks the
 * installed files against that release. RegisteredRelease walks the related products through the
 * msi.dll imports, uses Property for each product's state and version, and requires exactly one
 * qualifying product. Verify starts from that version and checks, in turn, fixed executables,
 * fixed runtime files and the assemblies that RequiredLibraries extracts from each deps.json. It
 * throws InvalidDataException on the first file that fails and returns the version when all pass.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;

namespace LorvoTor;

internal static class InstalledApplication
{
    /// <summary>
    /// Enumerates by increasing index until the enumerator reports no more items; any other
    /// non-success code aborts with IOException. A product counts only when its State property is
    /// "5". A second counting product throws at once, and finding none throws at the end.
    /// </summary>
    public static string RegisteredRelease()
    {
        string? version = null;
        for (uint index = 0; ; index++)
        {
            // A fresh buffer is used for each index because the native call writes the product
            // code into it.
            StringBuilder code = new(39);
            uint result = MsiEnumRelatedProducts(MsiPackageVerifier.ExpectedUpgradeCode, 0, index,
                code);
            if (result == MsiPackageVerifier.ErrorNoMoreItems)
                break;
            if (result != MsiPackageVerifier.ErrorSuccess)
                throw new IOException($"Windows Installer enumeration failed ({result}).");
            string state = Property(code.ToString(), "State", out result);
            // A product whose state query returns 1605 is skipped instead of being treated as a
            // failure.
            if (result == 1605) continue;
            if (result != MsiPackageVerifier.ErrorSuccess)
                throw new IOException($"Windows Installer state query failed ({result}).");
            if (state != "5") continue;
            string productVersion = Property(code.ToString(), "VersionString", out result);
            if (result != MsiPackageVerifier.ErrorSuccess)
                throw new IOException($"Windows Installer version query failed ({result}).");
            if (version is not null)
                throw new InvalidDataException(
                    "Multiple POS releases are registered. Repair the installation.");
            // The raw MSI version string is converted with ReleaseVersion.FromMsiVersion, so
            // callers get that form rather than the registry text.
            version = ReleaseVersion.FromMsiVersion(productVersion);
        }
        return version ?? throw new InvalidDataException(
            "NorveRio POS is not registered as installed. Repair it with the MSI installer.");
    }

    /// <summary>
    /// Checks that every executable, runtime config and NorveRio dependency is present, is not a
    /// reparse point and, where versioned, matches the registered release. Returns that version.
    /// </summary>
    public static string Verify()
    {
        string version = RegisteredRelease();
        // Round-tripping through ReleaseVersion.Parse gives the canonical string that each file's
        // FileVersion must equal exactly, by ordinal string comparison.
        string expected = ReleaseVersion.Parse(version).ToString();
        foreach (string relative in new[]
        {
            "NorveRio.Pos.Desktop.exe", "NorveRio.Pos.Desktop.dll",
            Path.Combine("updater", "LorvoTor.exe"),
            Path.Combine("updater", "LorvoTor.dll"),
        })
        {
            var path = Path.Combine(WindowsState.InstallDirectory, relative);
            // Reparse points are rejected so a checked name cannot redirect to a different file;
            // the version and signature checks then apply to the real file.
            if (!File.Exists(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                FileVersionInfo.GetVersionInfo(path).FileVersion != expected)
                throw new InvalidDataException("Installed file " + relative +
                    " is missing or has the wrong version. Restart Windows to finish any pending installation; repair POS if the problem remains.");
            // Each of the four binaries must also pass AuthenticodeVerifier for the expected
            // publisher, checked only after existence and version pass.
            AuthenticodeVerifier.Verify(path, "NorveRio Software AS", true);
        }

        // These runtime files are checked only for presence and for not being a reparse point; no
        // version or signature is required of them.
        foreach (string relative in new[]
        {
            "NorveRio.Pos.Desktop.runtimeconfig.json", "NorveRio.Pos.Desktop.deps.json",
            Path.Combine("updater", "LorvoTor.runtimeconfig.json"),
            Path.Combine("updater", "LorvoTor.deps.json"), "hostfxr.dll",
            "hostpolicy.dll", "coreclr.dll",
        })
        {
            var path = Path.Combine(WindowsState.InstallDirectory, relative);
            if (!File.Exists(path) || (File.GetAttributes(path) &
                FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Installed runtime file " + relative +
                    " is missing or redirected. Repair the POS installation.");
        }
        foreach (string manifest in new[]
        {
            "NorveRio.Pos.Desktop", Path.Combine("updater", "LorvoTor"),
        })
        {
            // Dependencies resolve against the manifest's own folder: the install root for the app
            // and "updater" for LorvoTor.
            string directory = Path.Combine(WindowsState.InstallDirectory,
                Path.GetDirectoryName(manifest)!);
            // Reads the deps.json stored next to each manifest name; a missing file, or one
            // without a targets object, makes Verify throw.
            foreach (string relative in RequiredLibraries(File.ReadAllText(
                         Path.Combine(WindowsState.InstallDirectory, manifest + ".deps.json"))))
            {
                var path = Path.Combine(directory, relative);
                // Only NorveRio.Pos.* assemblies are version-locked to the release, but every
                // listed NorveRio dependency must be signed.
                if (!File.Exists(path) || (File.GetAttributes(path) &
                    FileAttributes.ReparsePoint) != 0 || (relative.StartsWith(
                    "NorveRio.Pos.", StringComparison.Ordinal) &&
                    FileVersionInfo.GetVersionInfo(path).FileVersion != expected))
                    throw new InvalidDataException("Installed dependency " + relative +
                        " is missing or has the wrong version. Restart Windows, then repair POS if needed.");
                AuthenticodeVerifier.Verify(path, "NorveRio Software AS", true);
            }
        }
        return version;
    }

    /// <summary>
    /// Uses a two-call pattern. The first call, with a null buffer and zero length, only asks for
    /// the needed length; the second fills a buffer one character larger to hold the terminator.
    /// The second call's code is left in result for the caller; after an early failure the returned
    /// string is empty and only result is meaningful.
    /// </summary>
    private static string Property(string product, string name, out uint result)
    {
        uint length = 0;
        result = MsiGetProductInfoEx(product, null, 4, name, null, ref length);
        if (result is not (MsiPackageVerifier.ErrorSuccess or MsiPackageVerifier.ErrorMoreData)) return "";
        // checked makes a length that overflows int throw instead of wrapping.
        var value = new StringBuilder(checked((int)length + 1));
        length = (uint)value.Capacity;
        result = MsiGetProductInfoEx(product, null, 4, name, value, ref length);
        return value.ToString();
    }

    /// <summary>
    /// Collects NorveRio.*.dll runtime entries from a deps.json. Matching is case-insensitive, so
    /// an entry listed under several targets is counted once.
    /// </summary>
    internal static IReadOnlyCollection<string> RequiredLibraries(string json)
    {
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var document = JsonDocument.Parse(json);
        foreach (var target in document.RootElement.GetProperty("targets").EnumerateObject())
            foreach (var package in target.Value.EnumerateObject())
                if (package.Value.TryGetProperty("runtime", out var runtime))
                    foreach (var assembly in runtime.EnumerateObject())
                        if (assembly.Name.StartsWith("NorveRio.", StringComparison.Ordinal) &&
                            assembly.Name.EndsWith(".dll", StringComparison.Ordinal))
                        {
                            // Names with path separators, drive colons, wildcards, quotes or
                            // control characters are refused, so Path.Combine in Verify cannot
                            // leave the manifest's folder or form a rooted path.
                            if (assembly.Name.IndexOfAny(['/', '\\', ':', '<', '>', '"', '|', '?', '*']) >= 0 || assembly.Name.Any(char.IsControl))
                                throw new InvalidDataException("Invalid installed dependency path.");
                            libraries.Add(assembly.Name);
                        }
        return libraries;
    }

    /// <summary>
    /// Both imports bind the wide-character entry points, matching CharSet.Unicode marshalling for
    /// the strings and StringBuilder.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved,
        uint index, StringBuilder productCode);

    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoExW", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfoEx(string productCode, string? userSid,
        uint context, string property, StringBuilder? value, ref uint valueLength);
}

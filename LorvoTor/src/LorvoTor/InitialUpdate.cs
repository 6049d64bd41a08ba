/*
 * Keeps, in a JSON file under the data directory, how far a registry-required initial update has
 * progressed. Pending stays true while the registry flag is 1 and no completed record exists;
 * Observe writes a fresh record unless no update is required or one is already complete, so
 * completion is never undone.
 */
namespace LorvoTor;

internal sealed record InitialUpdate(string TargetVersion, DateTimeOffset CheckedAt, bool Complete = false)
{
    internal static readonly string StatePath = Path.Combine(WindowsState.DataDirectory, "initial-update.json");

    internal static bool Required()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\NorveRio\PosDesktop");
        // Only a DWORD value of 1 counts; a missing key or value, or any other type, gives false.
        return key?.GetValue("InitialUpdateRequired") is int i && i == 1;
    }

    internal static InitialUpdate? Read()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            var value = WindowsState.ReadJson<InitialUpdate>(StatePath);
            // A default CheckedAt counts as no record, and an unparsable TargetVersion throws and
            // yields null.
            if (value is null || value.CheckedAt == default) return null;
            ReleaseVersion.Parse(value.TargetVersion);
            return value;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// An unreadable or missing file counts as still pending.
    /// </summary>
    internal static bool Pending() => Required() && Read()?.Complete != true;

    internal static void Observe(string target, bool complete)
    {
        if (!Required() || Read()?.Complete == true) return;
        WindowsState.WriteAtomic(StatePath, new InitialUpdate(target, DateTimeOffset.UtcNow, complete));
    }
}

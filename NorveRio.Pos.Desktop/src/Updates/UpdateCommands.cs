namespace NorveRio.Pos.Desktop.Updates;

/// <summary>
/// Single-byte commands of the updater pipe.
/// </summary>
public static class UpdateCommands
{
    /// <summary>Install the staged update.</summary>
    public const byte Install = 1;

    /// <summary>Check for an update.</summary>
    public const byte Check = 2;

    /// <summary>Report the updater's state.</summary>
    public const byte Status = 3;
}

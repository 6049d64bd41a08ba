/*
 * Defines the one-byte command codes 1, 2 and 3 for install, check and status.
 */
namespace NorveRio.Pos.Desktop.Updates;

public static class UpdateCommands
{
    public const byte Install = 1;
    public const byte Check = 2;
    public const byte Status = 3;
}

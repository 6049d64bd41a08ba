/*
 * Records whether a page load changed nothing, succeeded or failed.
 */
namespace NorveRio.Pos.Desktop
{
    public enum PageLoadOutcome
    {
        Unchanged = 0,
        Loaded = 1,
        Failed = 2,
    }
}

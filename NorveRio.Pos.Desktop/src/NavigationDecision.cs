/*
 * Gives each possible result of a navigation check a fixed numeric value.
 */
namespace NorveRio.Pos.Desktop
{
    public enum NavigationDecision
    {
        LoadInApp = 0,
        OpenExternally = 1,
        Block = 2,
    }
}

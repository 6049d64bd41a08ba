/*
 * Gives each possible result of a new-window request a fixed numeric value.
 */
namespace NorveRio.Pos.Desktop
{
    public enum NewWindowDecision
    {
        NorverioWindow = 0,
        GlobalBlueWindow = 1,
        OpenExternally = 2,
        Block = 3,
    }
}

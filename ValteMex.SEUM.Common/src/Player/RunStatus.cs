/*
 * Outcome of a run. Unknown is 0, so it is the default value.
 */
namespace ValteMex.SEUM.Common.Player
{
    public enum RunStatus {
        Unknown,
        Successful,
        Failed
    }
}

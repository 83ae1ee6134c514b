/*
 * Five button configuration modes, with fixed values from 0 to 4.
 */
namespace ValteMex.SEUM.Recorder.Configuration
{
    public enum ButtonConfiguration
    {
        Playing = 0,
        Paused = 1,
        Stopped = 2,
        Recording = 3,
        Debugging = 4
    }
}

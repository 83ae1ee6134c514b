/*
 * Three sequence states, stopped, recording and playing, valued 0 to 2.
 */
namespace ValteMex.SEUM.Recorder
{
    public enum RecordingSequenceState
    {
        Stopped,
        Recording,
        Playing
    }
}

namespace GyStationNet.Model.Capture
{
    /// <summary>
    /// What the recorder control shows.
    /// </summary>
    public enum RecordingState
    {
        Recording,
        Pausing,
        Paused,
        Cancelling,
    }
}

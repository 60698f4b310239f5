namespace Operator
{
    // Why the camera cannot start a recording; None when it can.
    internal enum RecordingBlock
    {
        None = 0,
        Disabled,
        NoCamera,
        Preparing,
        Unavailable
    }
}

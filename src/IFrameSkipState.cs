/*
 * Declares a read-only flag that tells whether a frame was skipped.
 */
internal interface IFrameSkipState
{
    bool FrameSkipped { get; }
}

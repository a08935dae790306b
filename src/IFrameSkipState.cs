/*
 * Declares a read-only flag that tells whether a frame was skipped.
 */
using System.Runtime.CompilerServices;

internal interface IFrameSkipState
{
    bool FrameSkipped { get; }
}

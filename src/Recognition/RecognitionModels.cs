/*
 * Frame and bitmap records; a frame's Uid defaults to "frame", the same fallback the parser uses.
 */
using DorreRio.App.Vision;

namespace DorreRio.App.Recognition;

public sealed record RecognitionFrame(int Width, int Height, long Sequence, bool IsBlack, IReadOnlyList<IReadOnlyList<RecognitionCandidate>> Candidates, double Timestamp = 0, bool Rotated = false, string Uid = "frame");
public sealed record AndroidNativeBitmap(byte[] Data, int Width, int Height, int Channels);

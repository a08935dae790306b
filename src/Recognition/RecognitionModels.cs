/*
 * Frame, candidate and bitmap records; a frame's Uid defaults to "frame", the same fallback the parser uses.
 */
namespace DorreRio.App.Recognition;

public sealed record RecognitionFrame(int Width, int Height, long Sequence, bool IsBlack, IReadOnlyList<IReadOnlyList<RecognitionCandidate>> Candidates, double Timestamp = 0, bool Rotated = false, string Uid = AndroidNativeContract.DefaultUid);
public sealed record RecognitionCandidate(string Name, string OriginalName, ImageRect Rect, int Efs, int Red, int Reliable, bool White, int Pfrt, int Index);
public sealed record AndroidNativeBitmap(byte[] Data, int Width, int Height, int Channels);

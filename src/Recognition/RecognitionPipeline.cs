/*
 * Runs one card-recognition session on a background loop that starts in the constructor and waits
 * until StartAsync supplies a capture session. Every 320 ms the loop either serves a pending
 * refresh or reads the latest frame. A frame is checked, converted from BGRA to RGBA, passed to
 * the recognizer, parsed and fed to CardRecognitionState, and the resulting snapshot goes to the
 * caller directly or through the AI session. The first accepted frame completes StartAsync; the
 * loop then waits for Activate and the membership start before it recognizes anything. The gate
 * lock guards the state shared between caller threads and the loop: activation, the pending
 * refresh and the ended flag.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorreRio.App.AI;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Recognition;

public sealed class RecognitionPipeline : IRecognitionPipeline, IDisposable
{
    /// <summary>
    /// Crops a rectangle given in rotated (engine) coordinates, pads it by 4 px, clamps it to the
    /// image and shrinks it to fit 480×100 without enlarging it. Each output pixel is a
    /// nearest-neighbour sample mapped back through the rotation, and its bytes keep the source
    /// channel order. For example, Left 100, Right 300, Top 50, Bottom 90 gives 96..304 by 46..94,
    /// which is 208×48; the scale is min(1, 2.31, 2.08) = 1, so the crop is copied at full size.
    /// Returns null when the clamped area is empty.
    /// </summary>
    internal static CardBarPreview? Preview(ReadOnlySpan<byte> pixels, int width, int height, int rotation, CardBarSeat seat, ImageRect rect, int stride = 0)
    {
        if (stride == 0) stride = width * 4;
        int engineWidth = rotation is 90 or 270 ? height : width, engineHeight = rotation is 90 or 270 ? width : height;
        int left = Math.Clamp((int)rect.Left - 4, 0, engineWidth), top = Math.Clamp((int)rect.Top - 4, 0, engineHeight), right = Math.Clamp((int)Math.Ceiling(rect.Right) + 4, left, engineWidth), bottom = Math.Clamp((int)Math.Ceiling(rect.Bottom) + 4, top, engineHeight);
        if (left >= right || top >= bottom) return null;
        double scale = Math.Min(1, Math.Min(480.0 / (right - left), 100.0 / (bottom - top)));
        int outputWidth = Math.Max(1, (int)((right - left) * scale)), outputHeight = Math.Max(1, (int)((bottom - top) * scale));
        var result = new byte[outputWidth * outputHeight * 4];
        for (int py = 0; py < outputHeight; py++) {
            for (int px = 0; px < outputWidth; px++) {
                int x = left + (int)(px / scale), y = top + (int)(py / scale);
                // Maps an engine point back to a source pixel. With rotation 270, engine (x, y)
                // reads source column width-1-y and row x.
                int sx = rotation switch { 270 => width - 1 - y, 90 => y, 180 => width - 1 - x, _ => x };
                int sy = rotation switch { 270 => x, 90 => height - 1 - x, 180 => height - 1 - y, _ => y };
                pixels.Slice(sy * stride + sx * 4, 4).CopyTo(result.AsSpan((py * outputWidth + px) * 4, 4));
            }
        }
        return new CardBarPreview(seat, result, outputWidth, outputHeight);
    }

    public const int SamplingIntervalMilliseconds = 320;
    private readonly RecognitionRules rules;
    private readonly Action<CardBarSnapshot> publish;
    private readonly Action<string> failed;
    private readonly Func<RecognitionRules, ICardImageRecognizer> factory;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Exists only when both AiGame and AiRuntime are set. While it exists, recognized snapshots go
    /// to it rather than to publish.
    /// </summary>
    private readonly AlphaSession? bitplane;
    private readonly object gate = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// All three completions run their continuations asynchronously, so awaiting code never runs
    /// inline on the loop or inside the gate lock.
    /// </summary>
    private readonly TaskCompletionSource activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<IWindowCaptureSession> capture = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? membershipCancellation;
    /// <summary>
    /// Starts as a finished null task, so the loop's cleanup can always await it even when Activate
    /// was never called.
    /// </summary>
    private Task<NativeMembershipSession?> membershipStart = Task.FromResult<NativeMembershipSession?>(null);
    private NativeMembershipSession? authoritativeMembership;
    private int activation;
    /// <summary>
    /// Set once, when the loop ends or Dispose runs. After that, Activate does nothing and
    /// RefreshAsync returns a cancelled task.
    /// </summary>
    private bool failedAsynchronously;
    /// <summary>
    /// One pending refresh that all concurrent RefreshAsync callers share; the loop clears it after
    /// serving it.
    /// </summary>
    private TaskCompletionSource? snapshotRefresh;

    public Task Completion { get; }

    public RecognitionPipeline(
        RecognitionRules rules,
        Action<CardBarSnapshot> publish,
        Action<string> failed,
        Func<RecognitionRules, ICardImageRecognizer>? factory = null) : this(rules, publish, failed, factory, TimeProvider.System)
    {
    }

    internal RecognitionPipeline(
        RecognitionRules rules,
        Action<CardBarSnapshot> publish,
        Action<string> failed,
        Func<RecognitionRules, ICardImageRecognizer>? factory,
        TimeProvider timeProvider)
    {
        this.rules = rules;
        this.publish = publish;
        this.failed = failed;
        this.timeProvider = timeProvider;
        bitplane = rules.AiGame is { } currentAiGame && rules.AiRuntime is { } runtime
            ? new AlphaSession(currentAiGame, runtime, publish)
            : null;
        // The default factory reads authoritativeMembership when a recognizer is built, and that
        // happens only after the first frame has awaited the membership start.
        this.factory = factory ?? new Func<RecognitionRules, ICardImageRecognizer>(BuildRecognizer);
        Completion = Task.Run(Run);
    }

    public void Activate()
    {
        lock (gate) {
            // Only the first call gets past this check, and none does after the pipeline has
            // ended.
            if (failedAsynchronously || Interlocked.Exchange(ref activation, 1) != 0) return;
            if (rules.MembershipContext is { } context) {
                // The membership token is linked to the pipeline token, so Dispose cancels the
                // membership start too.
                membershipCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                membershipStart = NativeMembershipSession.OpenAsync(context, membershipCancellation.Token);
            }
            activated.TrySetResult();
        }
    }

    public void ReconcileMembershipIdentity()
    {
        lock (gate) {
            // Cancels the token given to the membership start when the context is no longer
            // current.
            if (!failedAsynchronously && rules.MembershipContext is { } context && !context.IsCurrent())
                membershipCancellation?.Cancel();
        }
    }

    public void ReconcileAiEntitlement()
    {
        bitplane?.ReconcileEntitlement();
    }

    void PublishRecognized(CardBarSnapshot snapshot)
    {
        if (bitplane is null) publish(snapshot);
        else bitplane.Update(snapshot);
    }

    public Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
        lock (gate) {
            // Once the pipeline has ended, returns an already-cancelled task, because no loop is
            // left to serve the request.
            if (failedAsynchronously) return Task.FromCanceled(new CancellationToken(true));
            snapshotRefresh ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // WaitAsync lets each caller drop its own wait without cancelling the shared refresh.
            return snapshotRefresh.Task.WaitAsync(cancellationToken);
        }
    }

    public Task StartAsync(IWindowCaptureSession capture, CancellationToken cancellationToken)
    {
        // Accepts a capture session only once. The returned task completes when the first valid
        // frame arrives, faults with the loop's error, or is cancelled when the loop ends.
        if (!this.capture.TrySetResult(capture)) throw new InvalidOperationException("Capture has already started.");
        return started.Task.WaitAsync(cancellationToken);
    }

    private async Task Run()
    {
        ICardImageRecognizer? recognition = null;
        CardRecognitionState? commandedState = null;
        (int, int) inputSize = (0, 0);
        try {
            try {
                var captureSession = await capture.Task.WaitAsync(cancellation.Token).ConfigureAwait(false);
                // Pacing uses absolute slot deadlines measured from this fixed start, so time
                // spent in one iteration does not push back the later slots.
                var sampleStart = timeProvider.GetTimestamp();
                var interval = TimeSpan.FromMilliseconds(320);
                long period = 0;
                while (!cancellation.IsCancellationRequested) {
                    // Errors raised before this flag is set end the loop. Errors raised after it
                    // drop only the current frame.
                    bool decodedRecognition = false;
                    try {
                        try {
                            TaskCompletionSource? refreshCompletion;
                            lock (gate) refreshCompletion = snapshotRefresh;
                            // A pending refresh takes priority over reading a frame. The continue
                            // still goes through the pacing in the finally block.
                            if (refreshCompletion is not null) {
                                Exception? refreshFailure = null;
                                try {
                                    cancellation.Token.ThrowIfCancellationRequested();
                                    // Created here if needed, so a refresh requested before the
                                    // first frame still works.
                                    commandedState ??= new CardRecognitionState(rules);
                                    PublishRecognized(commandedState.Refresh());
                                } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                                    refreshCompletion.TrySetCanceled();
                                    throw;
                                } catch (Exception exception) {
                                    refreshFailure = exception;
                                } finally {
                                    // Callers that arrive before this clearing share this result;
                                    // later callers create a new completion, which the next
                                    // iteration serves.
                                    lock (gate) if (ReferenceEquals(snapshotRefresh, refreshCompletion)) snapshotRefresh = null;
                                }
                                if (refreshFailure is null) refreshCompletion.TrySetResult();
                                else refreshCompletion.TrySetException(refreshFailure);
                                continue;
                            }
                            WindowCaptureFrame? frame;
                            try {
                                frame = captureSession.TryReadLatestFrame();
                            } catch (Exception) when (!cancellation.IsCancellationRequested) {
                                continue;
                            }
                            if (frame is null) continue;
                            using (frame) {
                                // Rejects sizes outside 1..16384, a stride smaller than four bytes
                                // per pixel and a buffer shorter than stride×height. The long
                                // casts keep these products from overflowing, and the checks keep
                                // the indexing in BgraFrame and Preview inside the buffer.
                                if (frame.Width <= 0 || frame.Height <= 0 || frame.Width > 16384 || frame.Height > 16384 || frame.Stride < (long)frame.Width * 4 || frame.Pixels.Length < (long)frame.Stride * frame.Height) continue;
                                // Only the first accepted frame does this. A faulted or cancelled
                                // membership start propagates to the outer handler and ends the
                                // loop, unless the pipeline itself is being cancelled.
                                if (started.TrySetResult()) {
                                    await activated.Task.WaitAsync(cancellation.Token).ConfigureAwait(false);
                                    authoritativeMembership = await membershipStart.ConfigureAwait(false);
                                    authoritativeMembership?.EnsureCurrent();
                                }
                                cancellation.Token.ThrowIfCancellationRequested();
                                var direction = rules.Selection.Direction;
                                int imageRotation = direction switch { "竖屏正" => 270, "竖屏反" => 90, _ => 0 };
                                // The engine sees the rotated image, so for 90 and 270 the axes
                                // swap: a 1080×1920 frame becomes 1920×1080.
                                int engineWidth = imageRotation is 90 or 270 ? frame.Height : frame.Width;
                                int engineHeight = imageRotation is 90 or 270 ? frame.Width : frame.Height;
                                // When HasChanged reports true, the old recognizer is unhooked from the
                                // state's events before it is disposed, so the state never calls
                                // into a disposed instance. The state is then resized, and it
                                // publishes its initial snapshot only for the very first engine.
                                if (FrameSizeTolerance.HasChanged(inputSize, frame.Width, frame.Height)) {
                                    bool firstEngine = inputSize.Item1 == 0;
                                    if (recognition is not null && commandedState is not null) {
                                        commandedState.RecognizerUpdate -= recognition.Set;
                                        commandedState.RecognizerConfiguration -= recognition.Config;
                                    }
                                    recognition?.Dispose(); recognition = null;
                                    inputSize = (frame.Width, frame.Height);
                                    commandedState ??= new CardRecognitionState(rules);
                                    commandedState.Resize(engineWidth, engineHeight);
                                    if (firstEngine) PublishRecognized(commandedState.InitialSnapshot());
                                }
                                // Setup order: context, Init with the model path, fixed setters,
                                // then the full configuration. Only after that are the state's
                                // events hooked up, so that later changes are pushed to this
                                // recognizer.
                                if (recognition is null) {
                                    recognition = factory(rules);
                                    var modelPath = recognition is ManagedRecognizer ? ManagedRecognizer.TemplatePath : Constants.Path;
                                    recognition.SetContext(null);
                                    recognition.Init(modelPath);
                                    recognition.SetMaxH(AndroidNativeContract.DefaultMaxH); recognition.SetMinH(AndroidNativeContract.DefaultMinH); recognition.SetShouPaiMaxY(AndroidNativeContract.DefaultShouPaiMaxY); recognition.SetGameEnd(AndroidNativeContract.DefaultGameEnd); recognition.SetGuandanCheck(AndroidNativeContract.DefaultGuandanCheck); recognition.SetMakerCheckBlack(AndroidNativeContract.DefaultMakerCheckBlack);
                                    recognition.Config(rules.ManagedConfiguration(modelPath));
                                    commandedState!.RecognizerUpdate += recognition.Set;
                                    commandedState.RecognizerConfiguration += recognition.Config;
                                }
                                decodedRecognition = true;
                                // The product is checked, and its largest value, 16384×16384×4,
                                // still fits in an int. The rented array may be larger than this,
                                // and it is cleared when returned.
                                int pixelCount = checked(frame.Width * frame.Height * 4);
                                var rgba = ArrayPool<byte>.Shared.Rent(pixelCount);
                                IReadOnlyDictionary<string, string>? result;
                                try {
                                    BgraFrame(frame, rgba);
                                    // The converted image is tightly packed, so its stride is
                                    // width×4 whatever the capture stride was.
                                    result = recognition.ProcessImage(new AndroidNativeImage(rgba, frame.Width, frame.Height, frame.Width * 4, 4, imageRotation, AndroidNativeContract.DefaultUid, 0, 0, 0, 0));
                                } finally { ArrayPool<byte>.Shared.Return(rgba, true); }
                                if (recognition is IFrameSkipState skipState && skipState.FrameSkipped) continue;
                                // A null result becomes an empty frame with the engine size, so
                                // the state still receives an update.
                                var parsed = result is null
                                    ? new RecognitionFrame(engineWidth, engineHeight, 0, false, Array.Empty<IReadOnlyList<RecognitionCandidate>>(), 0, false, AndroidNativeContract.DefaultUid)
                                    : RecognitionFrameParser.Parse(result, engineWidth, engineHeight);
                                if (cancellation.IsCancellationRequested) break;
                                // A size mismatch throws here, and, like any error after decoding
                                // began, it drops only this frame.
                                if (parsed.Width != engineWidth || parsed.Height != engineHeight) throw new RecognitionException("窗口图像尺寸异常，请重新开始记牌。", null);
                                var snapshot = commandedState!.Process(parsed);
                                // Previews are cut from the frame while the using block still
                                // holds it. Every seat except Self gets one.
                                if (snapshot is not null && rules.IncludeOpponentPreviews) {
                                    snapshot = snapshot with { Previews = commandedState.LastInputPlays
                                        .Where(static pair => pair.Key != CardBarSeat.Self)
                                        .Select(pair => Preview(frame.Pixels.Span, frame.Width, frame.Height, imageRotation, pair.Key, pair.Value.Rect, frame.Stride))
                                        .Where(static preview => preview is not null).Select(static preview => preview!).ToArray() };
                                }
                                if (snapshot is not null && !cancellation.IsCancellationRequested) PublishRecognized(snapshot);
                            }
                        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                            throw;
                        } catch (Exception) when (decodedRecognition && !cancellation.IsCancellationRequested) {
                        }
                    } finally {
                        var elapsedInterval = timeProvider.GetElapsedTime(sampleStart);
                        // Moves at least one slot forward and skips any slots already missed. If
                        // period was 1 and 700 ms have passed, 700/320 = 2, so period becomes
                        // max(2, 3) = 3 and the deadline is 960 ms, which leaves a wait of 260 ms.
                        period = Math.Max(period + 1, elapsedInterval.Ticks / interval.Ticks + 1);
                        var relativeDeadline = TimeSpan.FromTicks(checked(period * interval.Ticks));
                        // Loops because a delay can return before the deadline.
                        while ((elapsedInterval = timeProvider.GetElapsedTime(sampleStart)) < relativeDeadline)
                            await Task.Delay(relativeDeadline - elapsedInterval, timeProvider, cancellation.Token).ConfigureAwait(false);
                    }
                }
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) {
                // Faults StartAsync if it is still waiting. The user sees a RecognitionException's
                // own message, or a fixed message for any other error.
                started.TrySetException(exception);
                if (!cancellation.IsCancellationRequested) failed(exception is RecognitionException ? exception.Message : "识别未能继续，请重新开始记牌。");
            }
        }
        finally {
            bitplane?.Dispose();
            recognition?.Dispose();
            // The membership start is awaited even if it finishes after the loop, so its result is
            // still disposed.
            var completedMembership = await membershipStart.ConfigureAwait(false); completedMembership?.Dispose();
            membershipCancellation?.Dispose();
            started.TrySetCanceled();
            // Marks the pipeline as ended under the lock, so later Activate and RefreshAsync calls
            // see it, and cancels any refresh still waiting.
            lock (gate) { failedAsynchronously = true; snapshotRefresh?.TrySetCanceled(); snapshotRefresh = null; }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Swaps bytes 0 and 2 of each pixel and drops row padding: B,G,R,A = 10,20,30,255 becomes
    /// 30,20,10,255.
    /// </summary>
    private static void BgraFrame(WindowCaptureFrame frame, byte[] destination)
    {
        var source = frame.Pixels.Span;
        for (int y = 0; y < frame.Height; y++)
        for (int x = 0; x < frame.Width; x++) {
            int from = y * frame.Stride + x * 4, to = (y * frame.Width + x) * 4;
            destination[to] = source[from + 2]; destination[to + 1] = source[from + 1]; destination[to + 2] = source[from]; destination[to + 3] = source[from + 3];
        }
    }

    /// <summary>
    /// Where the native core can't be loaded, recognition runs on the managed recognizer.
    /// </summary>
    private ICardImageRecognizer BuildRecognizer(RecognitionRules rules)
    {
        try { return new NativeRecognizer(rules, authoritativeMembership); }
        catch (RecognitionException exception) when (exception.InnerException is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            return new ManagedRecognizer(rules);
        }
    }

    /// <summary>
    /// Only signals the loop to stop: it cancels the token, disposes the AI session and cancels any
    /// waiting refresh. The loop's finally block releases everything else. Does nothing if the
    /// pipeline has already ended.
    /// </summary>
    public void Dispose()
    {
        lock (gate) {
            if (failedAsynchronously) return;
            failedAsynchronously = true;
            cancellation.Cancel();
            bitplane?.Dispose();
            snapshotRefresh?.TrySetCanceled();
            snapshotRefresh = null;
        }
    }
}

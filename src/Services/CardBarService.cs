/*
 * Drives one capture session at a time from the shell: StartAsync picks a window, starts a
 * recognition pipeline on it, shows the card bar and, when allowed, an AI advice window. Each
 * start creates an attempt object that the capture and pipeline callbacks carry with them.
 * Handlers marshal to the UI thread and drop any callback whose attempt is no longer
 * activeAttempt, so a replaced or stopped session can never touch the current bar. Dispose unhooks
 * the shell events, cancels lifetime and tears down the session.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using DorreRio.App.Models;
using DorreRio.App.Recognition;
using DorreRio.App.ViewModels;
using DorreRio.App.AI;
using DorreRio.App.Views;

namespace DorreRio.App.Services
{
    /// <summary>
    /// Coordinates the card bar lifecycle: configures the UI, starts window capture,
    /// performs recognition, and cleans up on exit. Recognition results update the
    /// card bar on the UI thread.
    /// </summary>
    public sealed class CardBarService : IDisposable
    {
        private readonly Window main;
        private readonly ShellViewModel shell;
        private readonly IWindowCaptureService capture;
        /// <summary>
        /// Holds the linked token source of the StartAsync call in progress. Closing the bar
        /// cancels it, which abandons a pick that is still open.
        /// </summary>
        private CancellationTokenSource? pending;
        private IWindowCaptureSession? active;
        /// <summary>
        /// Identity of the running session, compared by reference. It is null whenever nothing is
        /// running.
        /// </summary>
        private object? activeAttempt;
        private readonly CancellationTokenSource lifetime = new();
        private IRecognitionPipeline? recognition;
        private Task? refreshTask;
        /// <summary>
        /// The attempt that owns the current refresh. A refresh that finishes after a new session
        /// has started must not clear the new session's IsRefreshing flag.
        /// </summary>
        private object? refreshAttempt;
        private readonly Func<RecognitionRules, Action<CardBarSnapshot>, Action<string>, IRecognitionPipeline> recognitionFactory;
        /// <summary>
        /// The bar's last position is kept across close and reopen, so a restarted bar appears
        /// where the user left it.
        /// </summary>
        private CardBarWindow.PixelPoint? lastPosition;
        private AiAdviceWindow.PixelPoint? lastAiPosition;

        /// <summary>The view model of the active card bar.</summary>
        public CardBarViewModel ViewModel { get; } = new();

        /// <summary>The currently presented card bar window, if any.</summary>
        public CardBarWindow? CurrentWindow { get; private set; }
        public AiAdviceWindow? CurrentAiWindow { get; private set; }

        /// <summary>True while a capture session is running.</summary>
        public bool IsCapturing => active?.IsRunning == true;

        /// <summary>Number of frames received by the active capture session.</summary>
        public long FramesReceived => active?.FramesReceived ?? 0;
        public (int Width, int Height) LastFrameSize => active?.LastFrameSize ?? default;

        /// <summary>
        /// Creates a service bound to the shell view model and the owning window used to parent
        /// the window picker. The shell's <c>RecordingStart</c> delegate is wired up so starting
        /// a recording drives the capture flow.
        /// </summary>
        public CardBarService(Window main, ShellViewModel shell, IWindowCaptureService? capture = null,
            Func<RecognitionRules, Action<CardBarSnapshot>, Action<string>, IRecognitionPipeline>? recognitionFactory = null)
        {
            this.main = main;
            this.shell = shell;
            this.capture = capture ?? new WindowsWindowCaptureService();
            this.recognitionFactory = recognitionFactory ??
                ((rules, update, failed) => new RecognitionPipeline(rules, update, failed));
            // Starting a recording now runs StartAsync. Dispose clears this delegate again.
            shell.RecordingStart = StartAsync;
            shell.DisplaySettingsSaved += ApplyDisplaySettings;
            shell.PropertyChanged += OnAccountChanged;
        }

        /// <summary>
        /// A User change re-reads membership identity. A HasActiveSvip change re-checks AI
        /// entitlement and, when membership has lapsed, turns AI off and closes its window.
        /// </summary>
        private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.User))
            {
                recognition?.ReconcileMembershipIdentity();
                return;
            }
            if (e.PropertyName != nameof(ShellViewModel.HasActiveSvip)) return;
            recognition?.ReconcileAiEntitlement();
            if (!shell.HasActiveSvip && ViewModel.AiEnabled)
            {
                ViewModel.DisableAi();
                CloseAiWindow();
            }
        }

        private void ApplyDisplaySettings(CardBarDisplaySettings settings)
        {
            if (main.Dispatcher.HasShutdownStarted || main.Dispatcher.HasShutdownFinished) return;
            // Calls from other threads are re-posted to the UI thread. The disposed check comes
            // after this hop because Dispose may run while the call is queued.
            if (!main.Dispatcher.CheckAccess()) { main.Dispatcher.BeginInvoke(() => ApplyDisplaySettings(settings)); return; }
            if (disposed) return;
            var window = CurrentWindow;
            // The windows are refit only when a bar is shown and the view model reports that the
            // settings actually changed.
            if (window is null || !ViewModel.ApplyDisplaySettings(settings)) return;
            window.ScheduleFit();
            CurrentAiWindow?.ScheduleFit();
        }

        private bool disposed;

        /// <summary>
        /// Resolves the configuration, lets the user pick a window, starts capture and
        /// recognition for it, and shows the card bar.
        /// </summary>
        public async Task StartAsync()
        {
            // IsStartingCapture keeps a second start request from running while the picker is
            // still open.
            if (disposed || shell.IsStartingCapture) return;

            shell.IsStartingCapture = true;
            // The token is linked to lifetime, so Dispose cancels a pick in progress. Closing the
            // bar cancels it through pending.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            pending = operation;
            IWindowCaptureSession? candidate = null;
            IRecognitionPipeline? candidateRecognition = null;
            try
            {
                var configuration = CardBarViewModel.CaptureConfiguration(shell.State);
                string? aiGame = GameRules.AiKey(configuration.Game);
                // AI stays off unless three conditions hold: the user is a member, the game has an
                // AI key, and the preference for that key is true.
                if (!shell.HasActiveSvip || aiGame is null || !configuration.Game.AiPreferences.GetValueOrDefault(aiGame))
                    aiGame = null;
                var rules = new RecognitionRules(configuration.Game, [.. shell.Platforms])
                {
                    AiGame = aiGame,
                    AiRuntime = aiGame is null ? null :
                        new AlphaRuntime(shell.AlphaKeys, () => shell.HasActiveSvip,
                            refreshMembership: shell.CheckAlphaKeyAsync),
                    MembershipContext = shell.Accounts.NativeMembershipContext()
                };
                _ = shell.CheckAlphaKeyAsync();
                var attempt = new object();
                // If capture stops before PickAndStartAsync returns, the reason saved here becomes
                // the message of the exception below.
                string? captureStopReason = null;
                var pipeline = recognitionFactory(rules,
                    snapshot => Update(attempt, snapshot),
                    reason => OnCaptureStopped(attempt, reason));
                candidateRecognition = pipeline;
                candidate = await capture.PickAndStartAsync(
                    new WindowInteropHelper(main).Handle,
                    reason => { captureStopReason = reason; OnCaptureStopped(attempt, reason); },
                    operation.Token).ConfigureAwait(true);
                // A null candidate means no window was chosen. The finally block then disposes the
                // unused pipeline.
                if (candidate is null) return;
                operation.Token.ThrowIfCancellationRequested();
                if (disposed) return;
                if (!candidate.IsRunning) throw new WindowCaptureException(captureStopReason ?? "所选窗口已关闭，请重新选择。");

                // The start task is not awaited here. ObserveStartAsync watches it after the swap,
                // so start failures are reported against this attempt.
                var ready = pipeline.StartAsync(candidate, lifetime.Token);
                ViewModel.Configure(configuration, shell.DisplaySettings, aiGame is not null && shell.HasActiveSvip);
                var show = CurrentWindow;
                // If a bar is already showing, as on a restart, it is reused and only refit.
                if (show is not null)
                {
                    show.ScheduleFit();
                }
                else
                {
                    var bar = new CardBarWindow(ViewModel);
                    CurrentWindow = bar;
                    bar.RefreshRequested += OnRefreshRequested;
                    // The position is read while the window still exists, before Closed fires.
                    bar.Closing += (_, _) => lastPosition = bar.ReadPosition();
                    bar.Closed += (_, _) =>
                    {
                        bar.RefreshRequested -= OnRefreshRequested;
                        // A Closed event from a bar that has since been replaced is ignored.
                        // Otherwise closing the bar cancels any pending pick and stops the
                        // session.
                        if (CurrentWindow != bar) return;
                        CurrentWindow = null;
                        pending?.Cancel(); StopActive();
                    };
                    // If showing fails, the bar is closed and the error is rethrown to the generic
                    // handler, which sets the start-failure banner.
                    try { bar.ShowBar(new WindowInteropHelper(main).Handle, lastPosition); }
                    catch { bar.Close(); throw; }
                }
                ReconcileAiWindow();
                CurrentAiWindow?.ScheduleFit();
                var oldCapture = active;
                var oldRecognition = recognition;
                // The new attempt becomes active before the old objects are disposed, so late
                // callbacks from the old session fail the attempt check.
                activeAttempt = attempt;
                active = candidate;
                recognition = candidateRecognition;
                refreshAttempt = null; ViewModel.IsRefreshing = false;
                // Clearing these locals hands ownership to the fields, so the finally block no
                // longer disposes them.
                candidateRecognition = null; candidate = null;
                oldRecognition?.Dispose();
                oldCapture?.Dispose();
                pipeline.Activate();
                pipeline.ReconcileAiEntitlement();
                _ = ObserveStartAsync(ready, attempt);
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
            catch (WindowCaptureException exception) { if (!disposed) shell.Banner = exception.Message; }
            catch (RecognitionException exception) { if (!disposed) shell.Banner = exception.Message; }
            catch (Exception) { if (!disposed) shell.Banner = "窗口捕获未能启动，请重新选择窗口。"; }
            finally
            {
                // Disposes whatever was created but not promoted, whether the start was cancelled,
                // failed, or had no window chosen.
                candidateRecognition?.Dispose();
                candidate?.Dispose();
                // Another StartAsync may have replaced pending by now, so it is cleared only if it
                // is still this operation.
                if (ReferenceEquals(pending, operation)) pending = null;
                shell.IsStartingCapture = false;
            }
        }

        private async Task ObserveStartAsync(Task ready, object attempt)
        {
            try { await ready.ConfigureAwait(true); }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Any start failure other than cancellation stops the session. OnCaptureStopped
                // ignores it if the attempt is no longer active.
                OnCaptureStopped(attempt, exception is RecognitionException ? exception.Message : "识别未能启动，请重新开始记牌。");
            }
        }

        private void OnRefreshRequested(object? sender, EventArgs e) => _ = RefreshAsync();

        /// <summary>Performs a bounded best-effort reread of the selected window.</summary>
        public Task RefreshAsync()
        {
            // Must run on the UI thread, because it reads and writes the refresh fields without
            // locking.
            main.Dispatcher.VerifyAccess();
            if (disposed || active?.IsRunning != true || recognition is null || CurrentWindow is null)
                return Task.CompletedTask;
            var humanAttempt = refreshTask;
            // A repeated request shares the running refresh only when that refresh belongs to the
            // current attempt. A leftover refresh from an older session does not block a new one.
            if (humanAttempt is not null && !humanAttempt.IsCompleted && refreshAttempt == activeAttempt)
                return refreshTask!;
            refreshAttempt = activeAttempt;
            var attempt = activeAttempt;
            ViewModel.IsRefreshing = true;
            return refreshTask = RefreshCurrentAsync(recognition, attempt);
        }

        private async Task RefreshCurrentAsync(IRecognitionPipeline pipeline, object? attempt)
        {
            try { await pipeline.RefreshAsync(lifetime.Token).ConfigureAwait(true); }
            catch (OperationCanceledException) { }
            catch (Exception) { if (!disposed && activeAttempt == attempt) shell.Banner = "刷新未完成，请重试。"; }
            finally
            {
                // The flag is cleared only while this refresh is still the owner. A newer refresh
                // or a new session keeps its own state.
                if (refreshAttempt == attempt) { refreshAttempt = null; ViewModel.IsRefreshing = false; }
            }
        }

        private void OnCaptureStopped(object? attempt, string reason)
        {
            if (main.Dispatcher.HasShutdownStarted || main.Dispatcher.HasShutdownFinished) return;
            // Stop callbacks can arrive from capture or recognition threads, so the work is posted
            // to the UI thread.
            main.Dispatcher.BeginInvoke(() =>
            {
                if (disposed || activeAttempt != attempt) return;
                StopActive();
                // Closing the bar runs its Closed handler, which calls StopActive again. That
                // second call finds nothing left to dispose.
                CurrentWindow?.Close();
                shell.Banner = reason;
            });
        }

        private void StopActive()
        {
            CloseAiWindow();
            // The attempt is cleared first, so callbacks already queued on the dispatcher are
            // dropped. The pipeline is then disposed before the capture session that feeds it.
            activeAttempt = null;
            refreshAttempt = null; ViewModel.IsRefreshing = false;
            var previous = active;
            active = null; recognition?.Dispose(); recognition = null;
            previous?.Dispose();
            ViewModel.Clear();
        }

        private void Update(object? attempt, CardBarSnapshot snapshot)
        {
            // Copy runs on the calling thread before posting, so the queued work uses that result
            // rather than the snapshot object the caller holds.
            var copy = snapshot.Copy();
            if (main.Dispatcher.HasShutdownStarted || main.Dispatcher.HasShutdownFinished) return;
            main.Dispatcher.BeginInvoke(() =>
            {
                if (disposed || activeAttempt != attempt || CurrentWindow is null) return;
                var oldHeight = ViewModel.PreferredHeight;
                ViewModel.Update(copy);
                ReconcileAiWindow();
                // The bar is refit only when the snapshot changed the preferred height.
                if (oldHeight != ViewModel.PreferredHeight) CurrentWindow.ScheduleFit();
            });
        }

        /// <summary>Applies a snapshot to the card bar, if one is showing.</summary>
        public void Update(CardBarSnapshot snapshot)
        {
            var copy = snapshot.Copy();
            if (main.Dispatcher.HasShutdownStarted || main.Dispatcher.HasShutdownFinished) return;
            main.Dispatcher.BeginInvoke(() =>
            {
                // Unlike the private overload, this has no attempt check and applies to whichever
                // bar is showing.
                if (disposed || CurrentWindow is null) return;
                ViewModel.Update(copy);
                ReconcileAiWindow();
            });
        }
        private void ReconcileAiWindow()
        {
            // The AI window exists only while AI is enabled and a bar is shown. When either is
            // missing, any open AI window is closed.
            if (!ViewModel.AiEnabled || CurrentWindow is null) { CloseAiWindow(); return; }
            if (CurrentAiWindow is not null) return;
            var window = new AiAdviceWindow(ViewModel);
            CurrentAiWindow = window;
            window.Closing += (_, _) => lastAiPosition = window.ReadPosition();
            // Only the current AI window clears the property, so closing an older window cannot
            // drop a newer one.
            window.Closed += (_, _) => { if (CurrentAiWindow == window) CurrentAiWindow = null; };
            try { window.ShowAbove(CurrentWindow, lastAiPosition); }
            catch { window.Close(); throw; }
        }
        private void CloseAiWindow() => CurrentAiWindow?.Close();

        /// <summary>Stops capture and recognition and closes the card bar.</summary>
        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            shell.RecordingStart = null;
            shell.DisplaySettingsSaved -= ApplyDisplaySettings;
            shell.PropertyChanged -= OnAccountChanged;
            // Cancelling lifetime first ends any pick, pipeline start and refresh before the
            // session is torn down.
            lifetime.Cancel();
            StopActive();
            CurrentWindow?.Close();
        }
    }
}

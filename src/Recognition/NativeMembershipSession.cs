/*
 * Opens a native membership context for one user and device, then runs a single background token
 * fetch and verification against it. OpenAsync builds the session on the thread pool, links the
 * caller's token to Cancel, and starts reverification only while the context is still current.
 * Cancel trips the shared token source and asks the native side to stop. Dispose runs once, frees
 * the handle, and keeps the source alive until reverification ends.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DorreRio.App.Recognition;

internal sealed record NativeMembershipContext(
    int UserId, string IdCode, string DeviceId,
    Func<CancellationToken, Task<string?>> GetToken, Func<bool> IsCurrent);

internal sealed class NativeMembershipSession : IDisposable {
    private readonly SafeNativeContext context;
    private readonly NativeMembershipContext source;
    private readonly CancellationTokenSource cancel = new();
    private CancellationTokenRegistration registration;
    private Task reverification = Task.CompletedTask;
    private int disposed;
    internal SafeNativeContext Handle => context;
    internal NativeMembershipSession(NativeMembershipContext source) {
        this.source = source;
        context = NativeMethods.wc_member_open(source.UserId, source.IdCode, source.DeviceId);
        // The invalid handle is disposed before throwing, so it is released even though no session
        // is returned.
        if (context.IsInvalid) {
            context.Dispose();
            throw new InvalidOperationException("Native membership context unavailable.");
        }
    }
    internal static async Task<NativeMembershipSession?> OpenAsync(
        NativeMembershipContext source, CancellationToken cancellationToken) {
        NativeMembershipSession? session = null;
        try {
            // A token already cancelled before the task starts makes Task.Run throw, and the catch
            // turns that into null.
            session = await Task.Run(() => new NativeMembershipSession(source), cancellationToken).ConfigureAwait(false);
            // This is registered after construction because Cancel needs the handle; an
            // already-cancelled token runs Cancel at once.
            session.registration = cancellationToken.Register(session.Cancel);
            if (cancellationToken.IsCancellationRequested || !source.IsCurrent())
                { session.Dispose(); return null; }
            session.reverification = session.StartReverificationAsync();
            return session;
        } catch { session?.Dispose(); return null; }
    }
    private async Task StartReverificationAsync() {
        // Every failure, cancellation included, is swallowed, so the stored reverification task
        // never faults.
        try {
            var token = await source.GetToken(cancel.Token).ConfigureAwait(false);
            // A stale context or a cancellation during the fetch stops here before verifying, and
            // a null or whitespace token also skips verification.
            if (cancel.IsCancellationRequested || !source.IsCurrent()) { Cancel(); return; }
            if (!string.IsNullOrWhiteSpace(token))
                await Task.Run(() => NativeMethods.wc_member_verify(context, token), cancel.Token).ConfigureAwait(false);
        } catch { }
    }
    internal void EnsureCurrent() { if (!source.IsCurrent()) Cancel(); }
    private void Cancel() {
        cancel.Cancel();
        // Dispose on another thread may close the handle, hence both the IsClosed check and the
        // caught ObjectDisposedException.
        try { if (!context.IsClosed) NativeMethods.wc_member_cancel(context); }
        catch (ObjectDisposedException) { }
    }
    public void Dispose() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Cancel(); registration.Dispose(); context.Dispose();
        // The cancel source is disposed only after reverification finishes, because that task may
        // still read cancel.Token.
        reverification.ContinueWith(_ => cancel.Dispose(), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }
}

internal sealed class SafeNativeContext : SafeHandleZeroOrMinusOneIsInvalid {
    public SafeNativeContext() : base(true) { }
    /// <summary>
    /// Returns true whatever the close call does, so the handle counts as released.
    /// </summary>
    protected override bool ReleaseHandle() { NativeMethods.wc_member_close(handle); return true; }
}
internal static class NativeMethods {
    private const string Dll = "DorreRioNative.dll";
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern SafeNativeContext wc_member_open(int p0,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string p2);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void wc_member_verify(SafeNativeContext p0,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string p1);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void wc_member_cancel(SafeNativeContext p0);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void wc_member_close(nint p0);
}

/*
 * Keeps one primary instance per Windows user. A named mutex decides which process is primary, and
 * a named pipe with the same name lets later launches ask the primary to activate. The primary
 * calls StartListening; any other instance calls ActivatePrimaryAsync, which sends the single byte
 * 1. Dispose stops the listener and releases the mutex.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DorreRio.App.Services;

public sealed class SingleInstanceBroker : IDisposable
{
    private readonly Mutex mutex;
    private readonly string pipeName;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Serializes replacing the server pipe inside the listener with disposing it in Dispose, so a
    /// new pipe is never created after disposal.
    /// </summary>
    private readonly object serverLock = new();
    private NamedPipeServerStream? server;
    private Task? listener;
    private bool disposed;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    public bool IsPrimary { get; }

    // instanceName 仅供确定性测试避免与用户会话中的真实实例冲突
    public SingleInstanceBroker(string? instanceName = null)
    {
        var name = instanceName ?? "dorreRio." + WindowsIdentity.GetCurrent().User!.Value;
        pipeName = name;
        // Only a process that creates the mutex owns it. A Win32 mutex must be released on the
        // thread that acquired it, so Dispose must run on the constructing thread.
        mutex = new Mutex(true, @"Local\" + name, out var created);
        IsPrimary = created;
    }

    public void StartListening(Action activate)
    {
        if (!IsPrimary || listener is not null)
            throw new InvalidOperationException("Only the primary instance can listen once.");
        var token = lifetime.Token;
        // The first pipe is created before the task starts, so clients can connect as soon as this
        // method returns.
        server = CreateServer();
        listener = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Each pipe serves one connection and is disposed at the end of the iteration;
                    // the server allows one instance, so the next pipe is created only after this
                    // one is gone.
                    await using var pipe = server!;
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    var command = new byte[1];
                    using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // A client that connects but never writes is cut off after 3 seconds, so the
                    // loop can accept the next connection.
                    request.CancelAfter(TimeSpan.FromSeconds(3));
                    // Runs on a thread-pool thread, so activate must marshal any UI work itself.
                    // Any other byte, or an empty read, is ignored.
                    if (await pipe.ReadAsync(command, request.Token).ConfigureAwait(false) == 1 &&
                        command[0] == 1)
                        activate();
                }
                catch (Exception exception) when (exception is System.IO.IOException or OperationCanceledException or ObjectDisposedException)
                {
                    if (token.IsCancellationRequested) break;
                }
                if (token.IsCancellationRequested) break;
                try
                {
                    lock (serverLock)
                    {
                        if (disposed) break;
                        server = CreateServer();
                    }
                }
                catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
                {
                    // Creating the pipe can fail briefly while the old name is still held; the
                    // loop waits and tries again.
                    await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                }
            }
        });
    }

    public async Task<bool> ActivatePrimaryAsync()
    {
        if (IsPrimary) throw new InvalidOperationException("The primary instance cannot activate itself through IPC.");
        try
        {
            // One 8-second timeout covers connecting, writing and flushing.
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            // Allows the primary process to bring its window to the foreground, which Windows
            // would otherwise refuse. If the lookup fails, the command is still sent.
            if (GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId))
                AllowSetForegroundWindow(processId);
            await pipe.WriteAsync(new byte[] { 1 }, timeout.Token).ConfigureAwait(false);
            await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is System.IO.IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            // A false result means no primary could be reached or the command could not be
            // delivered.
            return false;
        }
    }

    private NamedPipeServerStream CreateServer() => new(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    public void Dispose()
    {
        // Repeated calls do nothing, so the mutex is released at most once.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lock (serverLock) server?.Dispose();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
        lifetime.Dispose();
    }
}

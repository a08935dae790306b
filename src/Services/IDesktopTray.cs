/*
 * Disposable tray contract that raises events when opening or exiting is requested.
 */
namespace DorreRio.App.Services;

public interface IDesktopTray : IDisposable
{
    event EventHandler? OpenRequested;
    event EventHandler? ExitRequested;
}

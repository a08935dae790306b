/*
 * The program's start. The signed release manifest is checked first, and a failure is shown and
 * ends the program. A second launch asks the running one to come to the front and exits; the
 * running one listens and brings its main window back on the UI thread. Then the main window
 * opens. Windows shutting down lets the window close even if saving fails.
 */
using System.Windows;
using DorreRio.App.Services;

namespace DorreRio.App;

public partial class App : Application
{
    private SingleInstanceBroker? broker;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { ReleaseManifestVerifier.Verify(); }
        catch (Exception exception)
        {
            MessageBox.Show("程序文件校验失败，请重新安装完整程序。\n" + exception.Message, "记牌精灵", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        broker = new SingleInstanceBroker();
        if (!broker.IsPrimary)
        {
            await broker.ActivatePrimaryAsync();
            Shutdown();
            return;
        }
        broker.StartListening(() => Dispatcher.BeginInvoke(BringBack));
        SessionEnding += (_, _) => { if (MainWindow is MainWindow main) main.IsSystemShutdown = true; };
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private void BringBack()
    {
        if (MainWindow is not { } window) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        broker?.Dispose();
        base.OnExit(e);
    }
}

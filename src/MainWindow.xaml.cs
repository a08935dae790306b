/*
 * Runs the borderless shell window around a ShellViewModel. The constructor builds the view model,
 * the card-bar and chat services and the frame helper, then hooks up window, input and system
 * events. Property changes from the view model are the main control path: Dialog, Page, IsLoading
 * and Banner updates become fades, a slide and the spinning loader. Each animation captures an
 * integer token, and its delayed callback acts only if no newer change has bumped that token
 * since. Input handlers keep focus inside an open dialog and route wheel scrolling, resume and
 * clock events queue a resync on the dispatcher, closing saves first, and Closed releases
 * everything.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using DorreRio.App.Controls;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Recognition;
using DorreRio.App.ViewModels;
using DorreRio.App.Services;
using DorreRio.App.Views;

namespace DorreRio.App;

/// <summary>
/// 无边框主窗口：
/// 拥有窗口生命周期、全局快捷键和登录弹窗的展示动画。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Element that had keyboard focus when the dialog host went from hidden to visible; the close
    /// callback restores it and then clears it.
    /// </summary>
    private IInputElement? _dialogFocus;
    /// <summary>
    /// Bumped on every dialog open or close so that only the latest change's delayed focus or
    /// collapse callback acts; unchecked lets it wrap past int.MaxValue.
    /// </summary>
    private int _dialogShowToken;
    private int _pageEnterToken;
    /// <summary>
    /// Bumped for each non-empty banner, so a fade-out started for an older banner does not
    /// collapse a newer one.
    /// </summary>
    private int _bannerToken;
    /// <summary>
    /// Stays false until the first Activated event, which skips the foreground resync.
    /// </summary>
    private bool _activationStarted;
    private readonly FixedWindowFrame _windowFrame;
    /// <summary>
    /// Each Stop/Start pair restarts the full three-second countdown, and the Tick fades the banner
    /// out.
    /// </summary>
    private readonly DispatcherTimer _bannerTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// When set, OnClosing lets the window close even if saving fails.
    /// </summary>
    internal bool IsSystemShutdown { get; set; }
    public ShellViewModel Shell { get; }
    public CardBarService CardBar { get; }
    public CustomerChatService CustomerChat { get; }

    /// <summary>
    /// The cast holds because the XAML gives LoaderIcon a RotateTransform.
    /// </summary>
    private RotateTransform LoaderSpin => (RotateTransform)LoaderIcon.RenderTransform;

    /// <summary>
    /// Class handlers are registered once per process and apply to every FrameworkElement and
    /// FrameworkContentElement, not only this window's.
    /// </summary>
    static MainWindow()
    {
        // 全局屏蔽 ToolTip：所有元素的 ToolTip 打开事件直接标记为已处理。
        EventManager.RegisterClassHandler(typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) => e.Handled = true));
        EventManager.RegisterClassHandler(typeof(FrameworkContentElement), ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) => e.Handled = true));
    }

    /// <summary>
    /// Chains to the main constructor with a LocalStore built from null and every other dependency
    /// left null.
    /// </summary>
    public MainWindow() : this(new LocalStore(null))
    {
    }

    public MainWindow(LocalStore store, AccountSession? accounts = null, TimeProvider? timeProvider = null, IPlatformCatalog? platforms = null, IWindowCaptureService? capture = null, Func<RecognitionRules, Action<CardBarSnapshot>, Action<string>, Recognition.IRecognitionPipeline>? recognition = null)
    {
        // Must run first so that named elements such as DialogHost and LoaderIcon exist before
        // handlers are attached.
        InitializeComponent();
        // Shell is created before the services because CardBarService and CustomerChatService both
        // take it.
        Shell = new ShellViewModel(store, accounts, timeProvider, platforms);
        DataContext = Shell;
        CardBar = new CardBarService(this, Shell, capture, recognition);
        CustomerChat = new CustomerChatService(this, Shell, Shell.Accounts, store);
        _windowFrame = new FixedWindowFrame(this);
        Shell.PropertyChanged += OnPropertyChanged;
        _bannerTimer.Tick += HideBanner;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += OnPreviewMouseDown;
        PreviewMouseWheel += OnPreviewMouseWheel;
        PreviewGotKeyboardFocus += OnPreviewGotKeyboardFocus;
        Loaded += OnLoaded;
        Activated += OnActivated;
        // These static subscriptions hold a reference to this window until OnClosed removes them.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        SystemEvents.TimeChanged += OnTimeChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Closed += OnClosed;
        DialogHost.MouseDown += OnDialogHostMouseDown;
    }

    /// <summary>整窗圆角由外壳 Grid 统一裁切。</summary>
    private void OnClipHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ((FrameworkElement)sender).Clip = new RectangleGeometry(new Rect(e.NewSize), 19, 19);
    }

    /// <summary>首载时启动加载动画并完成外壳初始化。</summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs here because UpdateLoaderAnimation ignores IsLoading until IsLoaded is true.
        UpdateLoaderAnimation();
        await Shell.InitializeAsync();
    }

    /// <summary>首次激活只通知客服会话；之后每次回到前台都让外壳重新同步。</summary>
    private async void OnActivated(object? sender, EventArgs e)
    {
        // The chat service is told on every activation, the first one included.
        CustomerChat.MainActivated();
        // The first activation only sets the flag, since OnLoaded already runs InitializeAsync.
        if (!_activationStarted) { _activationStarted = true; return; }
        await Shell.OnForegroundAsync();
    }

    /// <summary>加载态属于全局状态，不绑定到 HomeView 的 IsVisible。页面切换时 View/ViewModel 被销毁，
    /// 若动画挂在 View 的 IsVisibleChanged 上，保存/导航中仍为 false 的条件改成 true 时不会再次
    /// 触发，页面会处于 IsLoading=true 但没有任何 Story 的永久空白。</summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Dialog)) UpdateDialogAnimation();
        if (e.PropertyName == nameof(ShellViewModel.Page)) AnimatePageEntry();
        if (e.PropertyName == nameof(ShellViewModel.IsLoading)) UpdateLoaderAnimation();
        // A null or empty Banner never hides the current one; only the timer does.
        if (e.PropertyName != nameof(ShellViewModel.Banner) || string.IsNullOrEmpty(Shell.Banner)) return;
        unchecked { _bannerToken++; }
        // Opacity is reset to 0 only when the banner was hidden, so a message replaced mid-display
        // fades from its current opacity instead of flashing.
        if (BannerHost.Visibility != Visibility.Visible)
        {
            BannerHost.BeginAnimation(OpacityProperty, null);
            BannerHost.Opacity = 0;
        }
        BannerHost.Visibility = Visibility.Visible;
        DesktopMotion.Fade(BannerHost, 1, 120, null);
        _bannerTimer.Stop();
        _bannerTimer.Start();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey; Alt+Left gives
        // SystemKey Left.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // With a dialog open every key returns here, so no page shortcut reaches the page behind
        // it.
        if (DialogHost.Visibility == Visibility.Visible)
        {
            // 弹窗中 Esc 关闭弹窗；Alt+← 不再回退背景页面。
            if (key == Key.Escape) { Shell.CloseDialogCommand.Execute(null); e.Handled = true; }
            else if (key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) e.Handled = true;
            return;
        }
        // The home view decides on keys first; if it reports the key handled, nothing below runs.
        var search = PageHost.Descendants<HomeView>().FirstOrDefault();
        if (search is not null && search.HandleSearchKey(e)) return;
        if (key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && search is not null)
        {
            search.FocusSearch();
            e.Handled = true;
        }
        else if (key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) { Shell.Back(); e.Handled = true; }
    }

    private void UpdateDialogAnimation()
    {
        var token = unchecked(++_dialogShowToken);
        if (Shell.Dialog is not null)
        {
            // Focus is captured only on the first show, so swapping one dialog for another keeps
            // the focus from before the first one.
            if (DialogHost.Visibility != Visibility.Visible)
            {
                _dialogFocus = Keyboard.FocusedElement;
                DialogHost.BeginAnimation(OpacityProperty, null);
                DialogHost.Opacity = 0;
            }
            DialogContainer.DataContext = Shell.Dialog;
            DialogHost.Visibility = Visibility.Visible;
            // Disabling the page keeps mouse and keyboard input from reaching it behind the
            // overlay.
            PageHost.IsEnabled = false;
            DialogOffset.BeginAnimation(TranslateTransform.YProperty, null);
            // With motion on, the dialog starts 6 px low and slides up to 0 over 140 ms; with
            // motion off it starts at 0.
            DialogOffset.Y = DesktopMotion.IsEnabled ? 6 : 0;
            DesktopMotion.Fade(DialogHost, 1, 140, null);
            DesktopMotion.To(DialogOffset, TranslateTransform.YProperty, 0, 140, null);
            // Input priority runs after the new content has been laid out; the check skips
            // focusing if a later open or close has bumped the token.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (token == _dialogShowToken && Shell.Dialog is not null) FocusFirst(DialogContainer);
            });
        }
        else DesktopMotion.Fade(DialogHost, 0, 90, () =>
        {
            // Collapsed 在动画完成后生效；若 token 已过期，说明弹窗在此期间再次打开，不能抢回键盘焦点。
            if (token != _dialogShowToken || Shell.Dialog is not null) return;
            DialogHost.Visibility = Visibility.Collapsed;
            DialogContainer.DataContext = null;
            PageHost.IsEnabled = true;
            // 恢复弹窗打开前的焦点。
            if (_dialogFocus is UIElement focus && focus.IsVisible && focus.IsEnabled) focus.Focus();
            else RestoreFocus();
            _dialogFocus = null;
        });
    }

    private void FocusFirst(DependencyObject container)
    {
        // Forces layout so that buttons from the newly set DataContext exist and report IsVisible
        // correctly.
        DialogHost.UpdateLayout();
        var buttons = container.Descendants<Button>().Where(x => x.IsVisible && x.IsEnabled).ToArray();
        // 优先聚焦当前选中的选项按钮，否则取首个可用按钮。
        var candidate = buttons.FirstOrDefault(x => x.DataContext is ChoiceItem { IsSelected: true })
            ?? buttons.FirstOrDefault();
        // If no button is visible and enabled, focus is left where it is.
        candidate?.Focus();
    }

    /// <summary>页面内容在加载完成/切换页后才渐入，延后一帧避免和 Dispatcher.BeginInvoke 导航竞态。</summary>
    private void AnimatePageEntry()
    {
        // If Page changes twice before the dispatcher runs, only the second queued callback passes
        // the token check.
        var token = unchecked(++_pageEnterToken);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (token != _pageEnterToken || !IsLoaded) return;
            PageHost.BeginAnimation(OpacityProperty, null);
            // With motion on the page starts transparent and fades in over 100 ms; with motion off
            // it is set straight to 1.
            PageHost.Opacity = DesktopMotion.IsEnabled ? 0 : 1;
            DesktopMotion.Fade(PageHost, 1, 100, null);
            // While a dialog is shown, focus belongs to the dialog and is not moved.
            if (DialogHost.Visibility != Visibility.Visible) RestoreFocus();
        });
    }

    /// <summary>窗口激活时把焦点还给页面：兑换页优先聚焦兑换码输入框，
    /// 否则优先选中的游戏卡片，再退回首个可聚焦控件。</summary>
    private void RestoreFocus()
    {
        // Does nothing unless the window is both loaded and active.
        if (!IsLoaded || !IsActive) return;
        PageHost.UpdateLayout();
        if (PageHost.Descendants<ExchangeView>().FirstOrDefault()?.FindName("CodeInput") is TextBox codeInput)
        {
            codeInput.Focus();
            return;
        }
        // Only visible, enabled tab stops count, in tree order.
        var controls = PageHost.Descendants<Control>().Where(x => x.IsVisible && x.IsEnabled && x.Focusable && x.IsTabStop).ToArray();
        Control? candidate = controls.OfType<Button>().FirstOrDefault(x => x.DataContext is GameTile { IsSelected: true })
            ?? controls.FirstOrDefault();
        candidate?.Focus();
    }

    private void HideBanner(object? sender, EventArgs e)
    {
        // The token is captured at tick time; a banner arriving during the 100 ms fade bumps it,
        // and the callback then leaves the host visible.
        var token = unchecked(_bannerToken);
        _bannerTimer.Stop();
        DesktopMotion.Fade(BannerHost, 0, 100, () =>
        {
            if (token == _bannerToken) BannerHost.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>系统从休眠恢复后重新同步。</summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Resume counts as a manual trigger, so an active window gets the full foreground resync.
        if (e.Mode == PowerModes.Resume) RetryLaunchIfDue(true);
    }

    private void RetryLaunchIfDue(bool manual)
    {
        // Once dispatcher shutdown has begun, queued work would not run, so nothing is queued.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Queues the work on the window's dispatcher, where Shell and IsActive are read.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // Resume while the window is visible and active runs OnForegroundAsync; a clock
            // change, or a resume while minimized or inactive, runs only
            // OnMembershipClockChangedAsync.
            if (manual && IsVisible && IsActive) await Shell.OnForegroundAsync();
            else await Shell.OnMembershipClockChangedAsync();
        }));
    }

    private void OnTimeChanged(object? sender, EventArgs e) => RetryLaunchIfDue(false);
    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the client-area animation setting affects motion here.
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
        Dispatcher.BeginInvoke(RefreshMotionState);
    }

    private void UpdateLoaderAnimation()
    {
        // Always stops first and resets the angle to 0, so repeated calls never stack animations.
        StopLoaderAnimation();
        if (IsLoaded && Shell.IsLoading && DesktopMotion.IsEnabled)
        {
            // One full turn per second, repeated until StopLoaderAnimation clears it.
            LoaderSpin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    private void StopLoaderAnimation()
    {
        LoaderSpin.BeginAnimation(RotateTransform.AngleProperty, null);
        LoaderSpin.Angle = 0;
    }

    /// <summary>系统关闭动效时，把页面和弹窗直接恢复到最终状态，并刷新控件的视觉反馈。</summary>
    private void RefreshMotionState()
    {
        UpdateLoaderAnimation();
        if (!DesktopMotion.IsEnabled)
        {
            // A duration of 0 puts the page straight into its final state.
            DesktopMotion.Fade(PageHost, 1, 0, null);
            if (Shell.Dialog is not null)
            {
                DesktopMotion.Fade(DialogHost, 1, 0, null);
                DesktopMotion.To(DialogOffset, TranslateTransform.YProperty, 0, 0, null);
            }
            else if (DialogHost.Visibility == Visibility.Visible) UpdateDialogAnimation();
            // Every control in the window is refreshed, the dialog included.
            foreach (var control in this.Descendants<Control>()) DesktopFeedback.Refresh(control);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 保存失败时取消关闭；系统关机时不阻止退出。
        if (Shell.IsReady && !Shell.Save() && !IsSystemShutdown) e.Cancel = true;
        base.OnClosing(e);
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnClosed(object? sender, EventArgs e)
    {
        // The services are disposed before Shell because both were built with it.
        CardBar.Dispose();
        CustomerChat.Dispose();
        _windowFrame.Dispose();
        Shell.Dispose();
        _bannerTimer.Stop();
        Shell.PropertyChanged -= OnPropertyChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        SystemEvents.TimeChanged -= OnTimeChanged;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Clears the forever-repeating rotation.
        LoaderSpin.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    /// <summary>点击搜索区域之外时让首页收起搜索。</summary>
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the innermost element clicked; anything that is not a DependencyObject
        // is passed as null.
        PageHost.Descendants<HomeView>().FirstOrDefault()?.DismissSearchOutside(e.OriginalSource as DependencyObject);
    }

    /// <summary>允许用户轻点背景关闭弹窗。</summary>
    private void OnDialogHostMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the dialog; clicks bubbling up from dialog
        // content have a different OriginalSource.
        if (ReferenceEquals(e.OriginalSource, sender)) Shell.CloseDialogCommand.Execute(null);
    }

    /// <summary>滚轮交给指针下第一个还能朝该方向滚动的 ScrollViewer，
    /// 按系统滚动行数、每行 16 像素滚动。</summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any held modifier leaves the wheel to default handling.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        for (DependencyObject? current = e.OriginalSource as DependencyObject; current is not null; current = current.Parent())
        {
            // Skips anything that is not a scrollable ScrollViewer, or one already at the end in
            // the wheel's direction, such as a viewer at offset 0 when the wheel turns up.
            if (current is not ScrollViewer { ScrollableHeight: > 0 } viewer ||
                e.Delta > 0 && viewer.VerticalOffset <= 0 || e.Delta < 0 && viewer.VerticalOffset >= viewer.ScrollableHeight) continue;
            // A negative WheelScrollLines is the system's one-screen-at-a-time setting, so whole
            // pages are scrolled.
            if (SystemParameters.WheelScrollLines < 0) { if (e.Delta > 0) viewer.PageUp(); else viewer.PageDown(); }
            else viewer.ScrollToVerticalOffset(viewer.VerticalOffset - (e.Delta / 120d) * SystemParameters.WheelScrollLines * 16);
            // Marking it handled and returning keeps outer viewers from scrolling too.
            e.Handled = true;
            return;
        }
    }
    /// <summary>焦点被 Tab/Shift+Tab/方向键移动到弹窗外时立即拉回。</summary>
    private void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // While a dialog is visible, any focus target outside DialogHost is refused.
        if (DialogHost.Visibility == Visibility.Visible && !(e.NewFocus as DependencyObject).IsWithin(DialogHost))
        {
            e.Handled = true;
            // Focus goes back to the dialog's selected choice, or else its first usable button.
            FocusFirst(DialogContainer);
        }
    }

}

/*
 * Draws a round button with a two-line label over a disc. While visible, it shows three expanding,
 * fading waves one second apart. Loading subscribes to the owning window's state and the system
 * animation setting, and any change there or in visibility runs UpdateAnimation to start or stop
 * the waves. OnRender draws either the waves or two static halo rings under the disc.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorreRio.App.Infrastructure;

namespace DorreRio.App.Controls;

public sealed class RippleButton : System.Windows.Controls.Button
{
    private static readonly SolidColorBrush Blue = FrozenBrush(255), OuterHalo = FrozenBrush(25), InnerHalo = FrozenBrush(65);
    public const double CenterRadius = 35;
    private const double WaveRadius = 52;
    private Window? owner;
    private bool animating;
    /// <summary>
    /// Each wave starts at the disc radius. That radius and full opacity are what remain once the
    /// animations are cleared.
    /// </summary>
    private readonly EllipseGeometry[] waves = Enumerable.Range(0, 3).Select(_ => new EllipseGeometry(default, CenterRadius, CenterRadius)).ToArray();
    private readonly SolidColorBrush[] waveBrushes = Enumerable.Range(0, 3).Select(_ => new SolidColorBrush(Color.FromRgb(41, 141, 255))).ToArray();
    public RippleButton()
    {
        Background = Brushes.Transparent;
        // An empty template removes the standard button chrome, so OnRender draws everything.
        Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        Loaded += ButtonLoaded;
        Unloaded += ButtonUnloaded;
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }
    private static SolidColorBrush FrozenBrush(byte alpha) { var brush = new SolidColorBrush(Color.FromArgb(alpha, 41, 141, 255)); brush.Freeze(); return brush; }
    private void ButtonLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can run more than once, so earlier subscriptions are dropped first. The static
        // system event would otherwise fire handlers twice and keep referencing the button.
        Unsubscribe();
        owner = Window.GetWindow(this);
        if (owner is not null) owner.StateChanged += WindowStateChanged;
        SystemParameters.StaticPropertyChanged += SystemSettingsChanged;
        UpdateAnimation();
    }
    private void ButtonUnloaded(object sender, RoutedEventArgs e) { Unsubscribe(); StopAnimation(); }
    private void Unsubscribe()
    {
        SystemParameters.StaticPropertyChanged -= SystemSettingsChanged;
        if (owner is not null) owner.StateChanged -= WindowStateChanged;
        owner = null;
    }
    private void WindowStateChanged(object? sender, EventArgs e) => UpdateAnimation();
    private void SystemSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means every setting changed; other named settings are ignored.
        // Calls from another thread are marshalled to the button's dispatcher.
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != "ClientAreaAnimation") return;
        if (Dispatcher.CheckAccess()) UpdateAnimation();
        else Dispatcher.BeginInvoke(UpdateAnimation);
    }
    private void UpdateAnimation()
    {
        // Waves run only while the button and its window are visible, the window is not minimized
        // and motion is enabled.
        if (!IsLoaded || !IsVisible || owner is not { IsVisible: true, WindowState: not WindowState.Minimized } || !DesktopMotion.IsEnabled) { StopAnimation(); return; }
        StartAnimation();
    }
    private void StartAnimation()
    {
        if (animating) return;
        animating = true;
        var index = 0;
        // Wave reads index when it is called, so the waves begin 0, 1 and 2 seconds late. Each
        // then repeats a 3-second cycle from radius 35 to 52 and from opacity 1 to 0.
        DoubleAnimation Wave(double from, double to) => new(from, to, TimeSpan.FromSeconds(3)) { BeginTime = TimeSpan.FromSeconds(index), RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
        while (index < waves.Length)
        {
            waves[index].BeginAnimation(EllipseGeometry.RadiusXProperty, Wave(CenterRadius, WaveRadius));
            waves[index].BeginAnimation(EllipseGeometry.RadiusYProperty, Wave(CenterRadius, WaveRadius));
            waveBrushes[index].BeginAnimation(Brush.OpacityProperty, Wave(1, 0));
            index++;
        }
        InvalidateVisual();
    }
    private void StopAnimation()
    {
        if (!animating) return;
        animating = false;
        for (var index = 0; index < waves.Length; index++)
        {
            waves[index].BeginAnimation(EllipseGeometry.RadiusXProperty, null);
            waves[index].BeginAnimation(EllipseGeometry.RadiusYProperty, null);
            waveBrushes[index].BeginAnimation(Brush.OpacityProperty, null);
        }
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The transparent rectangle makes the whole bounds respond to the mouse, not just the
        // circles.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // The wave centers are reset on each render so they follow size changes.
        if (animating)
            for (var index = 0; index < waves.Length; index++) { waves[index].Center = center; dc.DrawGeometry(waveBrushes[index], null, waves[index]); }
        else { dc.DrawEllipse(OuterHalo, null, center, 50, 50); dc.DrawEllipse(InnerHalo, null, center, 43, 43); }
        dc.DrawEllipse(Blue, null, center, CenterRadius, CenterRadius);
        // The lines are centered on center.X, and the block is raised by half its height to sit in
        // the middle of the disc.
        var text = new FormattedText("开始\n记牌", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip) { TextAlignment = TextAlignment.Center, LineHeight = 24 };
        dc.DrawText(text, new Point(center.X, center.Y - text.Height / 2));
    }
}

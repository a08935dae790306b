/*
 * Adds hover and press highlights, drop-target outlines and switch motion to any Control through
 * the attached Enabled property. Turning it on subscribes to mouse, keyboard, focus and enablement
 * events. Loaded adds a FeedbackAdorner to the control's adorner layer and keeps it in the private
 * Feedback property. Every event then goes through Update, which turns the pressed, hover and
 * enabled state into a fill opacity on that adorner. For check boxes, the template's Thumb and
 * Track parts are also positioned and colored to match IsChecked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorreRio.App.Infrastructure;

namespace DorreRio.App.Controls;

public static partial class DesktopFeedback
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DesktopFeedback), new PropertyMetadata(false, EnabledChanged));
    public static readonly DependencyProperty DropTargetProperty = DependencyProperty.RegisterAttached("DropTarget", typeof(bool), typeof(DesktopFeedback), new PropertyMetadata(false, StateChanged));
    /// <summary>
    /// Keeps each control's adorner so later events can reach it and Unloaded can remove it; when
    /// it is null, no highlight is drawn.
    /// </summary>
    private static readonly DependencyProperty FeedbackProperty = DependencyProperty.RegisterAttached("Feedback", typeof(FeedbackAdorner), typeof(DesktopFeedback));
    /// <summary>
    /// Set by a left mouse press, or by Enter/Space on a button. Cleared by release, lost capture,
    /// any key release, lost focus or the control being disabled.
    /// </summary>
    private static readonly DependencyProperty PressedProperty = DependencyProperty.RegisterAttached("Pressed", typeof(bool), typeof(DesktopFeedback), new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject value, bool enabled) => value.SetValue(EnabledProperty, enabled);
    public static bool GetDropTarget(DependencyObject value) => (bool)value.GetValue(DropTargetProperty);
    public static void SetDropTarget(DependencyObject value, bool enabled) => value.SetValue(DropTargetProperty, enabled);

    /// <summary>
    /// Only Controls are handled. Turning the property off detaches every handler and runs Unloaded
    /// directly, which removes the adorner and clears the pressed flag.
    /// </summary>
    private static void EnabledChanged(DependencyObject value, DependencyPropertyChangedEventArgs e)
    {
        if (value is not Control control) return;
        if ((bool)e.NewValue)
        {
            control.Loaded += Loaded;
            control.Unloaded += Unloaded;
            control.MouseEnter += Changed;
            control.MouseLeave += Changed;
            control.PreviewMouseLeftButtonDown += Press;
            control.PreviewMouseLeftButtonUp += Release;
            control.LostMouseCapture += Release;
            control.PreviewKeyDown += KeyDown;
            control.PreviewKeyUp += KeyUp;
            control.LostKeyboardFocus += FocusLost;
            control.IsEnabledChanged += EnabledStateChanged;
            if (control is CheckBox toggle)
            {
                toggle.Checked += ToggleChanged;
                toggle.Unchecked += ToggleChanged;
            }
            // A control already in the tree has missed its Loaded event, so the handler is run by
            // hand.
            if (control.IsLoaded) Loaded(control, new RoutedEventArgs());
        }
        else
        {
            control.Loaded -= Loaded;
            control.Unloaded -= Unloaded;
            control.MouseEnter -= Changed;
            control.MouseLeave -= Changed;
            control.PreviewMouseLeftButtonDown -= Press;
            control.PreviewMouseLeftButtonUp -= Release;
            control.LostMouseCapture -= Release;
            control.PreviewKeyDown -= KeyDown;
            control.PreviewKeyUp -= KeyUp;
            control.LostKeyboardFocus -= FocusLost;
            control.IsEnabledChanged -= EnabledStateChanged;
            if (control is CheckBox toggle)
            {
                toggle.Checked -= ToggleChanged;
                toggle.Unchecked -= ToggleChanged;
            }
            Unloaded(control, new RoutedEventArgs());
        }
    }

    private static void Loaded(object sender, RoutedEventArgs e)
    {
        var control = (Control)sender;
        // The null check stops a second adorner from being added when Loaded fires again. With no
        // adorner layer above the control, nothing is added and Update does nothing.
        if (control.GetValue(FeedbackProperty) is null)
        {
            var layer = AdornerLayer.GetAdornerLayer(control);
            if (layer is not null)
            {
                // Not hit-testable, so the overlay never takes mouse input from the control
                // beneath it.
                var adorner = new FeedbackAdorner(control) { IsHitTestVisible = false };
                layer.Add(adorner);
                control.SetValue(FeedbackProperty, adorner);
            }
        }
        if (control is CheckBox toggle) UpdateToggle(toggle, false);
        Update(control);
    }

    private static void Unloaded(object sender, RoutedEventArgs e)
    {
        var control = (Control)sender;
        if (control.GetValue(FeedbackProperty) is FeedbackAdorner adorner)
        {
            adorner.Stop();
            (VisualTreeHelper.GetParent(adorner) as AdornerLayer)?.Remove(adorner);
            control.ClearValue(FeedbackProperty);
        }
        control.SetValue(PressedProperty, false);
    }

    private static void Changed(object sender, MouseEventArgs e) => Update((Control)sender);
    private static void Press(object sender, MouseButtonEventArgs e) { ((Control)sender).SetValue(PressedProperty, true); Update((Control)sender); }
    private static void Release(object sender, MouseEventArgs e) { ((Control)sender).SetValue(PressedProperty, false); Update((Control)sender); }
    private static void KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is ButtonBase && e.Key is Key.Enter or Key.Space)
        {
            ((Control)sender).SetValue(PressedProperty, true);
            Update((Control)sender);
        }
    }
    private static void KeyUp(object sender, KeyEventArgs e) { ((Control)sender).SetValue(PressedProperty, false); Update((Control)sender); }
    private static void FocusLost(object sender, KeyboardFocusChangedEventArgs e) { ((Control)sender).SetValue(PressedProperty, false); Update((Control)sender); }
    private static void EnabledStateChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (Control)sender;
        if (!control.IsEnabled) control.SetValue(PressedProperty, false);
        Update(control);
    }

    private static void StateChanged(DependencyObject value, DependencyPropertyChangedEventArgs e) { if (value is Control control) Update(control); }
    private static void Update(Control control)
    {
        // The opacity is 0 when disabled, and 0.13 while pressed with the pointer over the control
        // or keyboard focus on it. It is 0.065 on hover alone and 0 otherwise, so a press dragged
        // off an unfocused control shows nothing.
        if (control.GetValue(FeedbackProperty) is FeedbackAdorner adorner) adorner.Update(!control.IsEnabled ? 0 : (bool)control.GetValue(PressedProperty) && (control.IsMouseOver || control.IsKeyboardFocused) ? .13 : control.IsMouseOver ? .065 : 0);
    }

    private static void ToggleChanged(object sender, RoutedEventArgs e) => UpdateToggle((CheckBox)sender, true);
    /// <summary>
    /// Reapplies the highlight and snaps the switch to its state without animating.
    /// </summary>
    public static void Refresh(Control control) { Update(control); if (control is CheckBox toggle) UpdateToggle(toggle, false); }

    private static void UpdateToggle(CheckBox toggle, bool animate)
    {
        toggle.ApplyTemplate();
        if (toggle.Template.FindName("Thumb", toggle) is not FrameworkElement thumb || toggle.Template.FindName("Track", toggle) is not Border track) return;
        var transform = thumb.RenderTransform as TranslateTransform ?? (TranslateTransform)(thumb.RenderTransform = new TranslateTransform());
        var trackWidth = track.ActualWidth > 0 ? track.ActualWidth : track.Width;
        var thumbWidth = thumb.ActualWidth > 0 ? thumb.ActualWidth : thumb.Width;
        // When checked, the thumb moves to the far end of the track. With a 40-wide track, an
        // 18-wide thumb and margins of 2 on each side, the offset is 40 − 18 − 2 − 2 = 18; when
        // unchecked, it is 0. ActualWidth is 0 before layout, so the declared Width stands in.
        var target = toggle.IsChecked == true ? Math.Max(0, trackWidth - thumbWidth - thumb.Margin.Left - thumb.Margin.Right) : 0;
        // On the non-animated path, a running X animation is cleared first, because an active
        // animation would keep overriding a value set directly.
        if (animate) DesktopMotion.To(transform, TranslateTransform.XProperty, target);
        else { transform.BeginAnimation(TranslateTransform.XProperty, null); transform.X = target; }
        var color = toggle.IsChecked == true ? Color.FromRgb(41, 141, 255) : Color.FromRgb(204, 204, 204);
        // The start color is read before the brush is replaced, so the transition begins from what
        // is shown. Without a solid brush, it starts at the target color.
        var start = (track.Background as SolidColorBrush)?.Color ?? color;
        var brush = new SolidColorBrush(color);
        track.Background = brush;
        if (animate && DesktopMotion.IsEnabled) brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(start, color, TimeSpan.FromMilliseconds(140)));
    }

    private sealed partial class FeedbackAdorner : Adorner
    {
        private readonly Control control;
        private readonly SolidColorBrush fill;
        /// <summary>
        /// Redraws as well as fading, so a changed drop-target outline appears even when the
        /// opacity stays the same.
        /// </summary>
        public void Update(double opacity) { DesktopMotion.To(fill, Brush.OpacityProperty, opacity, 100); InvalidateVisual(); }
        public void Stop() => fill.BeginAnimation(Brush.OpacityProperty, null);
        protected override void OnRender(DrawingContext context)
        {
            IsHitTestVisible = false;
            // A RippleButton gets a circle the size of its center disc. Other controls get a
            // rounded rectangle inset by one unit, outlined when they are a drop target.
            if (control is RippleButton) context.DrawEllipse(fill, null, new Point(ActualWidth / 2, ActualHeight / 2), RippleButton.CenterRadius, RippleButton.CenterRadius);
            else context.DrawRoundedRectangle(fill, GetDropTarget(control) ? new Pen(Brushes.DodgerBlue, 2) : null, new Rect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2)), 7, 7);
        }
    }
}

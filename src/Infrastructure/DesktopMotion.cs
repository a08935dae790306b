/*
 * Animates a double dependency property or an element's opacity along a short ease-out curve, or
 * jumps straight to the end value when IsEnabled is false. Both helpers write the end value as the
 * base value before any animation starts, so the property keeps it once the animation is removed.
 * The completion callback runs immediately when animation is off, or when the animation completes.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace DorreRio.App.Infrastructure;

public static class DesktopMotion
{
    /// <summary>Respects Windows' animation preference and the DorreRio.DisableAnimations runtime switch.</summary>
    public static bool IsEnabled => SystemParameters.ClientAreaAnimation
                                    && !(AppContext.TryGetSwitch("DorreRio.DisableAnimations", out var disabled) && disabled);

    public static void To(Animatable target, DependencyProperty property, double value, int milliseconds = 140, Action? completed = null)
    {
        if (!IsEnabled)
        {
            // Clearing the running animation first is required, otherwise its animated value would
            // keep hiding the value set next.
            target.BeginAnimation(property, null);
            target.SetValue(property, value);
            completed?.Invoke();
            return;
        }
        // GetValue returns the current effective value, so an interrupted animation continues from
        // where it visibly is.
        var animation = new DoubleAnimation((double)target.GetValue(property), value, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        target.SetValue(property, value);
        if (completed is not null) animation.Completed += (_, _) => completed();
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }

    public static void Fade(UIElement target, double value, int milliseconds, Action? completed = null)
    {
        // Opacity is read before the running animation is cleared, because clearing it would snap
        // back to the base value and lose the visible starting point.
        var from = target.Opacity;
        target.BeginAnimation(UIElement.OpacityProperty, null);
        target.Opacity = value;
        if (!IsEnabled) { completed?.Invoke(); return; }
        var animation = new DoubleAnimation(from, value, TimeSpan.FromMilliseconds(milliseconds))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        if (completed is not null) animation.Completed += (_, _) => completed();
        target.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }
}

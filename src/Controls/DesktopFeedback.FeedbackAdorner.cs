/*
 * The feedback overlay's construction: it sits over its control and starts with a clear black
 * fill, which Update fades in for hover and press.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace DorreRio.App.Controls;

public static partial class DesktopFeedback
{
    private sealed partial class FeedbackAdorner
    {
        public FeedbackAdorner(Control control) : base(control)
        {
            this.control = control;
            fill = new SolidColorBrush(Colors.Black) { Opacity = 0 };
        }
    }
}

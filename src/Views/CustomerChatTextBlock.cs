/*
 * Shows a chat message's text with embedded links turned into clickable hyperlinks. Setting
 * MessageText rebuilds the block's inlines from the ranges CustomerChatLinks.Find reports. Clicks
 * on those links bubble up to one handler on the block. That handler opens only web URIs and
 * reports a failed launch through LinkOpenFailed rather than throwing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using DorreRio.App.Services;

namespace DorreRio.App.Views;

public sealed class CustomerChatTextBlock : TextBlock
{
    public static readonly DependencyProperty MessageTextProperty =
        DependencyProperty.Register(
            nameof(MessageText),
            typeof(string),
            typeof(CustomerChatTextBlock),
            new PropertyMetadata("", TextChanged));
    /// <summary>
    /// Created and frozen once, then shared by every instance and every hyperlink.
    /// </summary>
    private static readonly Brush LinkBrush = CreateLinkBrush();

    public string MessageText
    {
        get => (string)GetValue(MessageTextProperty);
        set => SetValue(MessageTextProperty, value);
    }

    public event EventHandler? LinkOpenFailed;
    /// <summary>
    /// Opens the URI through the shell's default handler. Because it is an internal settable
    /// delegate, the launch can be swapped without starting a process.
    /// </summary>
    internal Action<Uri> OpenLink { get; set; } = uri =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    public CustomerChatTextBlock()
    {
        AddHandler(
            Hyperlink.RequestNavigateEvent,
            new RequestNavigateEventHandler(OpenRequestedLink));
    }

    private static Brush CreateLinkBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(29, 78, 216));
        brush.Freeze();
        return brush;
    }

    private static void TextChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
    {
        // The rebuild is skipped when the value is equal, so the existing inlines are kept.
        if (Equals(e.OldValue, e.NewValue)) return;
        var block = (CustomerChatTextBlock)sender;
        var text = e.NewValue as string ?? "";
        block.Inlines.Clear();
        // Walks the link ranges from left to right, emitting plain text before each one. For
        // example, in 20 characters with a link at Start 4 and Length 10, the result is a Run for
        // 0..4, a Hyperlink for 4..14 and a trailing Run for 14..20.
        var position = 0;
        foreach (var link in CustomerChatLinks.Find(text))
        {
            if (link.Start > position)
            {
                block.Inlines.Add(new Run(text[position..link.Start]));
            }

            var label = text.Substring(link.Start, link.Length);
            var hyperlink = new Hyperlink(new Run(label))
            {
                NavigateUri = link.Uri,
                Foreground = LinkBrush,
                TextDecorations = System.Windows.TextDecorations.Underline,
                Cursor = Cursors.Hand,
                ToolTip = link.Uri.AbsoluteUri
            };
            block.Inlines.Add(hyperlink);
            position = link.Start + link.Length;
        }

        // Whatever follows the last link, or the whole text when no links were found, becomes one
        // final Run.
        if (position < text.Length)
        {
            block.Inlines.Add(new Run(text[position..]));
        }
    }

    private void OpenRequestedLink(
        object sender,
        RequestNavigateEventArgs e)
    {
        // The event is marked handled before anything else, so no other handler navigates, even
        // for a rejected URI or a failed launch.
        e.Handled = true;
        if (!CustomerChatLinks.IsWebUri(e.Uri)) return;
        try
        {
            OpenLink(e.Uri);
        }
        catch
        {
            // Any exception from the launch is swallowed here and turned into an event for the
            // window to report.
            LinkOpenFailed?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Opens a modal window that shows one image file from disk, scaled to fit, with a close button.
 * The file is decoded fully in the constructor, so an unreadable or undecodable file throws before
 * the window is ever shown.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorreRio.App.Views;

public sealed class CustomerImageWindow : Window
{
    public CustomerImageWindow(string path)
    {
        Title = "查看图片";
        Width = 680;
        Height = 580;
        MinWidth = 360;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Brushes.White;

        // The stream is disposed when the constructor ends. OnLoad caching makes EndInit read all
        // pixels first, so the bitmap no longer needs the stream.
        using var stream = File.OpenRead(path);
        var decoder = new BitmapImage();
        decoder.BeginInit();
        decoder.CacheOption = BitmapCacheOption.OnLoad;
        decoder.StreamSource = stream;
        decoder.EndInit();
        // Freezing makes the decoded bitmap read-only, so WPF can share it without change
        // tracking.
        decoder.Freeze();

        var panel = new DockPanel { Margin = new Thickness(14) };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var close = new Button { Content = "关闭", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(4), IsCancel = true };
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        // Stretch.Uniform keeps the aspect ratio while fitting the image into the space left above
        // the button row.
        panel.Children.Add(new System.Windows.Controls.Image { Source = decoder, Stretch = Stretch.Uniform, Margin = new Thickness(4) });
        Content = panel;
    }
}

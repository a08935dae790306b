/*
 * Drives the chat window: value converters for the message template, auto-scrolling, read marking,
 * Enter-to-send with input-method handling, image drag and drop, and per-message actions.
 * View-model and scroll events only set flags and call QueueUpdate. QueueUpdate merges them into a
 * single idle-time pass that scrolls if asked and then marks on-screen messages as read. Three
 * pieces of state guard Enter so that committing input-method text never sends the draft:
 * imeComposing, imeCommitGuard and compositionVersion. Errors from drops, images, the clipboard
 * and links are shown through the view model's ErrorText instead of being thrown.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DorreRio.App.Services;

namespace DorreRio.App.Views;

public sealed class ChatMessageAlignConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A row where IsMine is true aligns right. Anything else, including null, aligns left.
        return value is true ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

public sealed class ChatMessageBackgroundConverter : IValueConverter
{
    private static readonly Brush Mine = new SolidColorBrush(Color.FromRgb(216, 239, 255));
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Rows where IsMine is true get the light blue brush. All others are white.
        return value is true ? Mine : System.Windows.Media.Brushes.White;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

public sealed class StringVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, empty and whitespace-only strings collapse the element, so rows without an image
        // or text take no space.
        return string.IsNullOrWhiteSpace(value as string)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

public partial class CustomerChatWindow : Window
{
    private CustomerChatWindowViewModel? viewModel;
    /// <summary>
    /// Starts true so the first messages follow the bottom. It is recomputed only in
    /// Messages_ScrollChanged and forced true by the new-messages button.
    /// </summary>
    private bool nearBottom = true;
    /// <summary>
    /// True while an update pass is pending, so repeated requests queue at most one dispatcher
    /// callback.
    /// </summary>
    private bool updateQueued;
    private bool scrollRequested;
    private bool imeComposing;
    private bool imeCommitGuard;
    /// <summary>
    /// Bumped on every composition start, update, commit and focus loss. A delayed guard-clear acts
    /// only if no newer bump happened since it was queued.
    /// </summary>
    private int compositionVersion;

    public CustomerChatWindow()
    {
        InitializeComponent();
        // Passing true for handledEventsToo lets the window see composition events even when the
        // TextBox has already marked them handled.
        DraftInput.AddHandler(
            TextCompositionManager.PreviewTextInputStartEvent,
            new TextCompositionEventHandler(CompositionStarted),
            true);
        DraftInput.AddHandler(
            TextCompositionManager.PreviewTextInputUpdateEvent,
            new TextCompositionEventHandler(CompositionStarted),
            true);
        DraftInput.AddHandler(
            TextCompositionManager.PreviewTextInputEvent,
            new TextCompositionEventHandler(CompositionCompleted),
            true);
        // Losing focus ends any composition. The version bump stops pending guard-clears from
        // acting on stale state.
        DraftInput.LostKeyboardFocus += (_, _) =>
        {
            imeComposing = false;
            imeCommitGuard = false;
            compositionVersion += 1;
        };
        DataContextChanged += (_, _) => AttachViewModel(DataContext as CustomerChatWindowViewModel);
        Activated += (_, _) => QueueUpdate();
        Closed += (_, _) =>
        {
            viewModel?.WindowClosed();
            // Detaching after WindowClosed drops the event subscriptions that would otherwise keep
            // calling into a closed window.
            AttachViewModel(null);
        };
        Loaded += (_, _) =>
        {
            // The first pass after layout scrolls to the newest message.
            scrollRequested = true;
            QueueUpdate();
        };
    }

    private void AttachViewModel(CustomerChatWindowViewModel? next)
    {
        // The old view model is unsubscribed before the new one is subscribed, so a DataContext
        // swap never leaves duplicate handlers.
        if (viewModel is not null)
        {
            viewModel.Messages.CollectionChanged -= MessagesChanged;
            viewModel.DisplayChanged -= DisplayChanged;
        }
        viewModel = next;
        if (viewModel is not null)
        {
            viewModel.Messages.CollectionChanged += MessagesChanged;
            viewModel.DisplayChanged += DisplayChanged;
        }
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // An added row with IsMine set forces a scroll, even when the user has scrolled up.
            // Other additions scroll only when already near the bottom; otherwise the new-messages
            // button is shown.
            var sentByPhone = e.NewItems?.OfType<CustomerChatRow>().Any(m => m.IsMine) == true;
            scrollRequested |= nearBottom || sentByPhone;
            if (!nearBottom && !sentByPhone)
            {
                NewMessagesButton.Visibility = System.Windows.Visibility.Visible;
            }
        }
        QueueUpdate();
    }

    private void DisplayChanged()
    {
        scrollRequested |= nearBottom;
        QueueUpdate();
    }

    private void QueueUpdate()
    {
        if (updateQueued) return;
        updateQueued = true;
        // ContextIdle runs after layout and rendering, so item containers exist when read marking
        // measures them.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            updateQueued = false;
            if (viewModel == null || !IsVisible) return;
            if (scrollRequested)
            {
                // The flag is cleared before scrolling, so a request that arrives during this pass
                // queues a fresh one.
                scrollRequested = false;
                if (MessagesList.Items.Count > 0)
                {
                    MessagesList.ScrollIntoView(MessagesList.Items[MessagesList.Items.Count - 1]);
                }
                // UpdateLayout brings the scroll forward, so MarkVisibleRead measures the final
                // positions rather than the ones from before the scroll.
                MessagesList.UpdateLayout();
            }
            MarkVisibleRead();
        });
    }

    private void Messages_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // nearBottom is recomputed only when the content height did not change. Growth from new
        // messages therefore cannot flip it to false before the auto-scroll happens. With a
        // 12-pixel tolerance, offset 488 plus viewport 500 reaches extent 1000 minus 12, so 988
        // counts as near the bottom.
        if (e.ExtentHeightChange == 0)
        {
            nearBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 12;
        }
        if (nearBottom)
        {
            NewMessagesButton.Visibility = System.Windows.Visibility.Collapsed;
        }
        QueueUpdate();
    }

    private void MarkVisibleRead()
    {
        // Messages count as read only while the window is active, enabled and not minimized.
        if (!IsActive || !IsEnabled || WindowState == System.Windows.WindowState.Minimized || viewModel == null) return;
        var visible = new System.Collections.Generic.List<string>();
        foreach (var item in viewModel.Messages.Where(m => !m.IsMine && !m.Read))
        {
            // Rows without a realized, visible container are skipped, for example rows virtualized
            // off screen.
            if (MessagesList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container || !container.IsVisible) continue;
            var bounds = container.TransformToAncestor(MessagesList)
                .TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
            // A row counts as visible when any part of it overlaps the list's height, even
            // partially.
            if (bounds.Bottom > 0 && bounds.Top < MessagesList.ActualHeight)
            {
                visible.Add(item.LocalId);
            }
        }
        viewModel.MarkRead(visible);
    }

    private void Latest_Click(object sender, RoutedEventArgs e)
    {
        scrollRequested = true;
        nearBottom = true;
        NewMessagesButton.Visibility = System.Windows.Visibility.Collapsed;
        QueueUpdate();
    }

    private void Draft_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (HandleEnter(e.Key, System.Windows.Input.Keyboard.Modifiers, e.IsRepeat)) e.Handled = true;
    }

    internal bool HandleEnter(Key key, ModifierKeys modifiers, bool repeat)
    {
        // The function returns false to let the TextBox handle the key. Shift+Enter falls through
        // to insert a newline, because AcceptsReturn is on. Enter is also ignored while composing
        // or just after a commit.
        if (key != Key.Enter || imeComposing || imeCommitGuard || modifiers == ModifierKeys.Shift) return false;
        // Auto-repeat, any modifier other than Shift, and a disabled send all swallow Enter
        // without sending. As a result, holding Enter sends at most once, and a plain Enter never
        // adds a newline.
        if (!repeat && modifiers == ModifierKeys.None && viewModel?.CanSend == true)
        {
            viewModel.SendCommand.Execute(null);
        }
        return true;
    }

    private void Draft_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Releasing Enter ends the commit guard, including when the input method reports the key
        // as ImeProcessed.
        if (e.Key == Key.Enter || (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Enter))
        {
            imeCommitGuard = false;
        }
    }

    private void CompositionStarted(object sender, TextCompositionEventArgs e)
    {
        imeComposing = true;
        compositionVersion += 1;
    }

    private void CompositionCompleted(object sender, TextCompositionEventArgs e)
    {
        // Text typed without a composition never arms the guard.
        if (!imeComposing) return;
        imeComposing = false;
        // The guard stops the Enter that committed the composition from also sending the draft. It
        // clears on key-up or at Background priority, whichever comes first. For example, if the
        // commit makes the version 4 and another composition then makes it 5, the queued check
        // sees 5 ≠ 4 and leaves the guard set.
        imeCommitGuard = true;
        var version = ++compositionVersion;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                if (version == compositionVersion) imeCommitGuard = false;
            });
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        // Any file drag is refused by default. Copy is offered only when sending is possible,
        // every file passes ImageFileError, and the source allows copying.
        e.Effects = DragDropEffects.None;
        if (viewModel?.CanSendImage != true ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }
        var error = CustomerChatWindowViewModel.ImageFileError(files);
        if (error != null)
        {
            viewModel!.ErrorText = error;
            return;
        }
        if ((e.AllowedEffects & DragDropEffects.Copy) != 0)
        {
            e.Effects = DragDropEffects.Copy;
        }
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Every check from DragOver is repeated on drop, because state may have changed since the
        // last drag-over event.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (viewModel?.CanSendImage != true ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }
        if ((e.AllowedEffects & DragDropEffects.Copy) == 0) return;
        var error = CustomerChatWindowViewModel.ImageFileError(files);
        if (error != null)
        {
            viewModel!.ErrorText = error;
            return;
        }
        e.Effects = DragDropEffects.Copy;
        await viewModel!.SendImageFilesAsync(files);
    }

    private async void PickImage_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel?.CanSendImage != true) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // The same checks as a drop: a bad pick is shown and nothing is sent.
        var error = CustomerChatWindowViewModel.ImageFileError(dialog.FileNames);
        if (error != null)
        {
            viewModel.ErrorText = error;
            return;
        }
        await viewModel.SendImageFilesAsync(dialog.FileNames);
    }

    private void Image_Click(object sender, MouseButtonEventArgs e)
    {
        // Only rows with a non-null image path open the viewer. Any failure while loading or
        // showing it becomes an error message.
        if ((sender as FrameworkElement)?.DataContext is not CustomerChatRow { ImageFilePath: { } path }) return;
        try
        {
            var window = new CustomerImageWindow(path) { Owner = this };
            window.ShowDialog();
        }
        catch
        {
            if (viewModel is not null)
            {
                viewModel.ErrorText = "图片无法打开。";
            }
        }
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CustomerChatRow row) return;
        try
        {
            // Any exception from the clipboard call is caught and shown as a retry message.
            System.Windows.Clipboard.SetText(row.DisplayText);
        }
        catch
        {
            if (viewModel is not null)
            {
                viewModel.ErrorText = "剪贴板暂不可用，请重试。";
            }
        }
    }

    private void MessageLink_OpenFailed(object? sender, EventArgs e)
    {
        // Turns the text block's LinkOpenFailed event into a visible error about the default
        // browser.
        if (viewModel is not null)
        {
            viewModel.ErrorText = "链接无法打开，请检查默认浏览器设置。";
        }
    }
}

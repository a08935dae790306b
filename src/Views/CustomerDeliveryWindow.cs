/*
 * Builds, in code alone, a modal dialog for checking whether a message whose delivery is uncertain
 * actually went out. The caller passes in possibly matching stored messages and reads the outcome
 * from two properties once the dialog closes. SelectedCandidate is set when a listed record is
 * confirmed. Resend is set when the user insists on sending again after a second prompt. If
 * neither is set, the user chose to check later.
 */
using DorreRio.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorreRio.App.Views;

public sealed class CustomerDeliveryWindow : Window
{
    /// <summary>
    /// Set only by the confirm button, and only together with a true DialogResult.
    /// </summary>
    public CustomerChatMessage? SelectedCandidate { get; private set; }
    /// <summary>
    /// True only after the user accepts the duplicate-risk prompt. When it is true,
    /// SelectedCandidate stays null.
    /// </summary>
    public bool Resend { get; private set; }

    public CustomerDeliveryWindow(IReadOnlyList<CustomerChatMessage> candidates)
    {
        Title = "核对发送结果";
        Width = 440;
        Height = 360;
        MinWidth = 360;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 14;

        var panel = new DockPanel { Margin = new Thickness(20) };
        // With an empty candidate list, the wording changes, the list stays empty and the confirm
        // button can never become enabled.
        var message = new TextBlock
        {
            Text = candidates.Count == 0
                ? "暂未找到匹配记录。可以稍后再核对。"
                : "找到以下相同内容。请选择本次发送对应的记录，再确认。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        DockPanel.SetDock(message, Dock.Top);
        panel.Children.Add(message);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // IsCancel makes both this button and the Escape key close the modal dialog with a false
        // result, leaving both outcome properties unset.
        var later = new Button { Content = "稍后核对", IsCancel = true, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4) };
        var resend = new Button { Content = "重新发送", Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4) };
        var confirm = new Button { Content = "确认是这条", IsEnabled = false, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4) };
        actions.Children.Add(later);
        actions.Children.Add(resend);
        actions.Children.Add(confirm);
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);

        // The list is added last, so the DockPanel's last-child fill gives it whatever space the
        // top text and bottom buttons leave.
        var list = new ListBox();
        foreach (var candidate in candidates)
        {
            // Each item carries its message in Tag so the confirm handler can recover it. Image
            // messages show a placeholder instead of their text.
            list.Items.Add(new ListBoxItem
            {
                Tag = candidate,
                Content = new TextBlock
                {
                    Text = candidate.TimeText + "  " + (candidate.Type == "image" ? "[图片]" : candidate.DisplayText),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4)
                }
            });
        }
        // Confirm is enabled only while an item is selected, so a click cannot confirm nothing.
        list.SelectionChanged += (_, _) => confirm.IsEnabled = list.SelectedItem is not null;
        confirm.Click += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: CustomerChatMessage selected })
            {
                SelectedCandidate = selected;
                DialogResult = true;
            }
        };
        resend.Click += (_, _) =>
        {
            // Resending runs through an extra Yes/No prompt because the first send may already
            // have arrived. Answering No keeps the dialog open.
            if (MessageBox.Show(
                this,
                "原消息可能已送达，重发可能造成重复。仍要重新发送吗？",
                "确认重发",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Resend = true;
                DialogResult = true;
            }
        };
        panel.Children.Add(list);
        Content = panel;
    }
}

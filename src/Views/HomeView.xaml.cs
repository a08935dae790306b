/*
 * Home screen code-behind: the platform search's keys (arrows move through the suggestions, Enter
 * picks one, Escape closes them), focusing the search box, closing the suggestions on a click
 * elsewhere, the screen direction, and the custom play areas, whose editor's result is saved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        DirectionChoice.ItemsSource = new[] { "横屏", "竖屏正", "竖屏反" };
    }

    private HomeViewModel? ViewModel => DataContext as HomeViewModel;

    /// <summary>Returns true when the key was the search's to handle.</summary>
    public bool HandleSearchKey(KeyEventArgs e)
    {
        if (ViewModel is not { } home || !SearchBox.IsKeyboardFocusWithin && !SuggestionList.IsKeyboardFocusWithin) return false;
        switch (e.Key)
        {
            case Key.Escape when home.HasSuggestions || home.IsSearchPending:
                home.DismissSuggestions();
                break;
            case Key.Down or Key.Up:
                home.FlushSearch();
                if (SuggestionList.Items.Count == 0) return false;
                var next = SuggestionList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                SuggestionList.SelectedIndex = Math.Clamp(next, 0, SuggestionList.Items.Count - 1);
                SuggestionList.ScrollIntoView(SuggestionList.SelectedItem);
                break;
            case Key.Enter:
                home.FlushSearch();
                if ((SuggestionList.SelectedItem ?? (SuggestionList.Items.Count > 0 ? SuggestionList.Items[0] : null)) is not PlatformEntry entry) return false;
                home.Apply(entry);
                break;
            default:
                return false;
        }
        e.Handled = true;
        return true;
    }

    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>A click outside the search box and its suggestions closes them.</summary>
    public void DismissSearchOutside(DependencyObject? source)
    {
        if (ViewModel is { HasSuggestions: true } home && !source.IsWithin(SearchBox) && !source.IsWithin(SuggestionList))
            home.DismissSuggestions();
    }

    private void Direction_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (e.RemovedItems.Count > 0) ViewModel?.Changed();
    }

    private void CustomAreaSwitch_Click(object sender, RoutedEventArgs e) => ViewModel?.Changed();

    /// <summary>Opens the custom play-area editor; what it saves goes into the state, and deleted areas' images go.</summary>
    private void CustomAreas_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } home || Window.GetWindow(this) is not { DataContext: ShellViewModel shell } owner) return;
        var editor = new CustomAreaWindow(home.Selection, shell.Store.Root) { Owner = owner };
        if (editor.ShowDialog() != true) return;
        if (shell.Save()) editor.CleanupDeletedImages();
        CustomAreaSwitch.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        home.Refresh();
    }
}

/*
 * Exposes the tracker bar settings to the settings page and writes every change straight into the
 * shell's shared UserSettings before saving. Each setter updates the setting, saves through the
 * shell, then raises its change. The choose commands open the shell's picker with the current
 * value, and their callbacks assign through these same setters. That way picker results get the
 * same checks and saving as direct edits.
 */
using System.Linq;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly ShellViewModel shell;
    private UserSettings Settings => shell.State.Settings;
    public string[] Appearances { get; } = ["浅色", "深色", "跟随系统"];
    public string[] BarSizes { get; } = ["大", "中", "小"];
    public string BarAppearance
    {
        get => Settings.BarAppearance;
        set
        {
            // Only null is rejected here, while BarSize also requires a value from its list.
            if (value == null) return;
            Settings.BarAppearance = value;
            // Unlike the other setters, which call Save with its default, this one passes
            // readDisplayTheme: true, so 跟随系统 takes the current Windows theme.
            shell.Save(readDisplayTheme: true);
            Raise(nameof(BarAppearance));
        }
    }
    public string BarSize
    {
        get => Settings.BarSize;
        set
        {
            if (!BarSizes.Contains(value)) return;
            Settings.BarSize = value;
            shell.Save();
            Raise(nameof(BarSize));
        }
    }
    public bool ShowRemaining
    {
        get => Settings.ShowRemaining;
        set { Settings.ShowRemaining = value; shell.Save(); Raise(nameof(ShowRemaining)); }
    }
    public bool HideSelf
    {
        get => Settings.HideSelf;
        set
        {
            Settings.HideSelf = value;
            shell.Save();
            Raise(nameof(HideSelf));
            // The home view is refreshed after saving so it picks up the new HideSelf value.
            shell.Home.Refresh();
        }
    }
    public string PokerSummary => PokerRules.Summary(shell.State.PokerOrder);
    public string VersionText => shell.VersionText;
    public RelayCommand NavigateCommand => shell.NavigateCommand;
    public RelayCommand ContactCommand => shell.ContactCommand;
    public RelayCommand ShareCommand => shell.ShareCommand;
    public RelayCommand ChooseAppearanceCommand { get; }
    public RelayCommand ChooseSizeCommand { get; }
    public SettingsViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        ChooseAppearanceCommand = new RelayCommand(_ => shell.Choose("记牌条外观模式", Appearances, BarAppearance, value => BarAppearance = value));
        ChooseSizeCommand = new RelayCommand(_ => shell.Choose("记牌条大小", BarSizes, BarSize, value => BarSize = value));
    }
}

/*
 * Backs the redemption page: it holds the typed code and result message and hands submission to
 * the shell's RedeemAsync, which owns the in-progress flag. It listens for the shell's IsRedeeming
 * changes to update the button text and enabled state.
 */
using System.ComponentModel;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;

namespace DorreRio.App.ViewModels;

public sealed class ExchangeViewModel : ObservableObject
{
    private readonly ShellViewModel shell;
    private string code = "";
    private string message = "";

    public string Code
    {
        get => code;
        set
        {
            // Null becomes an empty string, and the old message is cleared only when the code
            // actually changes.
            if (Set(ref code, value ?? ""))
            {
                Message = "";
                Raise(nameof(HasCode));
            }
        }
    }
    public string Message
    {
        get => message;
        internal set => Set(ref message, value);
    }
    public bool HasCode => !string.IsNullOrWhiteSpace(Code);
    public bool IsRedeeming => shell.IsRedeeming;
    public string ButtonText => IsRedeeming ? "兑换中…" : "兑换";
    public RelayCommand RedeemCommand { get; }

    public ExchangeViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        RedeemCommand = new RelayCommand(async _ => await SubmitAsync(),
            _ => shell.IsReady && !shell.IsRedeeming);
        // The weak event manager lets this view model be collected even while the shell lives on.
        PropertyChangedEventManager.AddHandler(shell, ShellPropertyChanged, nameof(ShellViewModel.IsRedeeming));
    }

    private void ShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        Raise(nameof(IsRedeeming));
        Raise(nameof(ButtonText));
        RedeemCommand.Refresh();
    }

    public Task SubmitAsync() => shell.RedeemAsync(this);
    public static string NormalizeCode(string value) => RedemptionRules.Normalize(value);
    public static string? ExtractCode(string value) => RedemptionRules.Extract(value);
}

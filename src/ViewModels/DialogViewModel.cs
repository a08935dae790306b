/*
 * Holds what one dialog shows and which buttons it gets: a title, a body, an optional action and
 * an optional list of choices. The derived flags pick the layout from these. ChoiceItem pairs a
 * label and its selected state with the command that picks it.
 */
using System.Windows;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.ViewModels;

public sealed class DialogViewModel(string title, string body, string? actionText, System.Action action)
{
    public string Title { get; } = title;
    public string Body { get; } = body;
    public string? ActionText { get; } = actionText;
    public ChoiceItem[] Choices { get; init; } = System.Array.Empty<ChoiceItem>();
    public bool HasAction => ActionText != null;
    public bool HasChoices => Choices.Length > 0;
    public bool IsMessage => !HasChoices;
    public bool IsGrid { get; init; }
    public bool ShowCancel { get; init; } = true;
    /// <summary>
    /// Grid dialogs never show the button row, and choice lists show it only when cancel is
    /// allowed.
    /// </summary>
    public bool ShowButtons => !IsGrid && (!HasChoices || ShowCancel);
    public string DismissText => HasAction || HasChoices ? "取消" : "确定";
    public int ButtonColumns => HasAction ? 2 : 1;
    /// <summary>
    /// Only a plain message with no action makes its single dismiss button the primary one.
    /// </summary>
    public bool PrimaryDismiss => IsMessage && !HasAction;
    public bool HasTitle => Title.Length > 0;
    public bool HasBody => Body.Length > 0;
    public bool CenterBody { get; init; }
    public TextAlignment BodyAlignment => CenterBody ? TextAlignment.Center : TextAlignment.Left;
    public RelayCommand ActionCommand { get; } = new(_ => action());
}

public sealed record ChoiceItem(string Label, bool IsSelected, RelayCommand SelectCommand);

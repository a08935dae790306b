/*
 * Holds one seat's row in the played-cards bar and turns that seat's plays into coloured text runs
 * for the view to draw. The constructor builds the runs once. Update replaces the count, text and
 * plays, and rebuilds the runs only when the played content changed. It raises Runs only if the
 * rebuilt list differs from the old one under the runs' own equality, so the view redraws only on
 * a real change. Scaled layout widths and a shared pair of fonts are also supplied.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;

namespace DorreRio.App.ViewModels;

public sealed class CardBarPlayerViewModel : ObservableObject
{
    private string countText;
    private string playedText;
    private IReadOnlyList<CardBarTextRun> runs;
    public CardBarSeat Seat { get; }
    public string CountText => countText;
    public string PlayedText => playedText;

    public double LabelSize { get; }
    public IReadOnlyList<CardBarPlay>? Plays { get; private set; }
    public bool IsLight { get; }
    public bool HasDivider { get; }
    public double Scale { get; }

    public CardBarPlayerViewModel(
        CardBarSeat Seat,
        string CountText,
        string PlayedText,
        double LabelSize,
        IReadOnlyList<CardBarPlay>? Plays = null,
        bool IsLight = false,
        bool HasDivider = false,
        double Scale = 1)
    {
        this.Seat = Seat;
        countText = CountText;
        playedText = PlayedText;
        this.LabelSize = LabelSize;
        this.Plays = Plays;
        this.IsLight = IsLight;
        this.HasDivider = HasDivider;
        this.Scale = Scale;
        runs = BuildRuns();
    }

    /// <summary>
    /// A change counts when the plays differ card by card, or when there are no plays and the plain
    /// text changed; the count text never triggers a rebuild on its own.
    /// </summary>
    internal void Update(string count, string text, IReadOnlyList<CardBarPlay>? plays)
    {
        var playedChanged = !SamePlays(Plays, plays) || (plays is null && playedText != text);
        Set(ref countText, count, nameof(CountText));
        Set(ref playedText, text, nameof(PlayedText));
        // This must be assigned before BuildRuns, which reads Plays and PlayedText. Plays itself
        // raises no notification.
        Plays = plays;
        if (!playedChanged) return;
        var next = BuildRuns();
        if (!runs.SequenceEqual(next))
        {
            runs = next;
            Raise(nameof(Runs));
        }
    }

    /// <summary>
    /// Only the Cards sequences are compared, play by play and in order; any other CardBarPlay
    /// members are ignored. Two nulls match through ReferenceEquals.
    /// </summary>
    private static bool SamePlays(IReadOnlyList<CardBarPlay>? a, IReadOnlyList<CardBarPlay>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null || a.Count != b.Count) return false;
        for (var index = 0; index < a.Count; index++)
            if (!a[index].Cards.SequenceEqual(b[index].Cards)) return false;
        return true;
    }
    public double LabelPaneWidth => 88 * Scale;
    public double SeatColumnWidth => 40 * Scale;
    public Thickness DividerThickness => new(0, 0, 0, HasDivider ? 1 : 0);
    /// <summary>
    /// In the dark style the divider starts after the label pane plus 4; at Scale 1.5 that is 88 ×
    /// 1.5 + 4 = 136.
    /// </summary>
    public Thickness DividerMargin => new(IsLight ? 0 : LabelPaneWidth + 4, 0, 0, 0);

    public string Label => Seat switch
    {
        CardBarSeat.Opposite => "对",
        CardBarSeat.Upper => "上",
        CardBarSeat.Self => "我",
        _ => "下",
    };

    public IReadOnlyList<CardBarTextRun> Runs => runs;

    /// <summary>
    /// With no plays the whole text becomes a single run in the normal colour. Otherwise a
    /// separator run goes between consecutive plays, and each card becomes its own run.
    /// </summary>
    private IReadOnlyList<CardBarTextRun> BuildRuns()
    {
        var normal = IsLight ? "#415163" : "#FFFFFF";
        if (Plays is null) return [new(PlayedText, normal, false)];
        var current = new List<CardBarTextRun>();
        foreach (var play in Plays)
        {
            if (current.Count > 0) current.Add(new("•", "#298DFF", false));
            // A play with more than three cards whose outer two pairs match, such as 7 7 7 7, is
            // highlighted; 3 4 5 6 is not.
            var adjacentBomb = play.Cards.Count > 3 &&
                play.Cards[0] == play.Cards[^1] && play.Cards[1] == play.Cards[^2];
            foreach (var key in play.Cards)
            {
                // Both jokers display as 王. 花 always gets its own colour, even inside a bomb. 大王
                // gets the bomb colour, while 小王 gets it only inside a bomb. The suit flag marks
                // the jokers and 花.
                var label = key is "大王" or "小王" ? "王" : key;
                var color = key == "花" ? "#FD7D1B" : key == "大王" || adjacentBomb ? "#FF0000" : normal;
                var suit = key is "大王" or "小王" or "花";
                current.Add(new(label, color, suit));
            }
        }
        return current;
    }
}

public static class CardBarFonts
{
    private static readonly Uri ResourceBase = new("pack://application:,,,/DorreRio.App;component/Assets/Fonts/");
    public static FontFamily Regular { get; } = new(ResourceBase, "./#Roboto");
    public static FontFamily Label { get; } = new(ResourceBase, "./#QiHeiVar-vivo 70");
}

/// <summary>One run of played-cards text with its colour (#RRGGBB) and font.</summary>
public sealed record CardBarTextRun(string Text, string Color, bool UseLabelFont);

/*
 * Holds the settings for one recognition run (capture selection, display settings, counter state,
 * opponent-preview flag, membership context and optional AI inputs) and turns them into the
 * all-string key/value configuration the recognizer receives. The game choice gives the deck,
 * players and bottom cards through GameRules, and the play regions come from the chosen custom area
 * or platform, else from the defaults. Matches lets a caller tell whether a new set of rules
 * differs from the one already running.
 */
using System.Collections.Generic;
using System.Globalization;
using DorreRio.App.AI;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

/// <summary>The part of the game choice that recognition reads.</summary>
public sealed record CaptureSelection(string Game, string Rule, string Direction, bool FlipCards)
{
    private static readonly byte[] Black = [0, 0, 0];
    public IReadOnlyList<byte> BlackColor { get; init; } = Black;
}

public sealed record DisplaySettings(bool Duplicate = false, bool SkipDuplicate = false, bool Deinterlace = false, int Speed = 0, int CardBack = 0);

public sealed record CounterState(bool Deal = false, bool ShowComplete = false, bool DealComplete = false);

public sealed class RecognitionRules(GameSelection game, IReadOnlyList<PlatformEntry> platforms)
{
    public CaptureSelection Selection { get; } = new(game.Game, game.Rule, game.Direction, game.FlipCards);
    public DisplaySettings Display { get; init; } = new();
    public CounterState State { get; init; } = new();
    public bool IncludeOpponentPreviews { get; init; }
    internal NativeMembershipContext? MembershipContext { get; init; }
    public string? AiGame { get; init; }
    public AlphaRuntime? AiRuntime { get; init; }
    public string? AiAccessToken { get; init; }
    public int Players { get; } = game.Players;
    /// <summary>Cards of each display label in the game's deck.</summary>
    public IReadOnlyDictionary<string, int> Deck { get; } = GameRules.Deck(game);
    public int Total => Deck.Values.Sum();
    public int BottomCards { get; } = GameRules.BottomCards(game);
    /// <summary>The chosen platform's type, or null when none was chosen.</summary>
    public int? Type { get; } = game.PlatformType;
    /// <summary>Three-player 斗地主 with AI hints, which need the landlord's bottom cards.</summary>
    public bool AlphaDou => AiGame == "ddz";
    public PlatformRecognitionConfig Platform { get; } = PlatformFor(game, platforms);

    /// <summary>Ranks 3 to 10 by number, then J, Q, K, A and 2 for 11 to 15, 小王 for 16 and 大王 for 17.</summary>
    public static string RankLabel(int rank) => rank switch
    {
        17 => "大王", 16 => "小王", 15 => "2", 14 => "A", 13 => "K", 12 => "Q", 11 => "J",
        _ => rank.ToString(CultureInfo.InvariantCulture),
    };

    private static PlatformRecognitionConfig PlatformFor(GameSelection game, IReadOnlyList<PlatformEntry> platforms)
    {
        var defaults = PlatformRecognitionConfig.Default(game.Players, game.Game == "斗地主");
        if (game.CustomAreaEnabled && game.CustomAreas.FirstOrDefault(area => area.Id == game.SelectedAreaId) is { } area)
            return defaults with { Top = area.Top, Left = area.Left, Right = area.Right, Bottom = area.Bottom };
        return platforms.FirstOrDefault(platform => platform.Type == game.PlatformType && platform.Name == game.Platform)?.Recognition
            ?? defaults;
    }

    /// <summary>
    /// Every value is a string: switches are "1"/"0", except debugMode, onlyFp32 and
    /// DETECTION_DEBUG, which use "true"/"false". The black colour is the first three bytes of
    /// Selection.BlackColor, each as two upper-case hex digits, so {0x1A, 0x2B, 0x3C} gives
    /// "1A2B3C". BlackColor must therefore hold at least three entries.
    /// </summary>
    public Dictionary<string, string> ManagedConfiguration(string modelPath)
    {
        bool allowDisplayCard = Display.Duplicate && Display.SkipDuplicate;
        // Interference handling is on only when Deinterlace is set and Speed is nonzero;
        // no_Interference_enable below is stricter and needs Speed to be exactly 2.
        bool allowInterference = Display.Deinterlace && Display.Speed != 0;
        string interference = allowInterference ? "1" : "0";
        bool dipai = Display.CardBack == 1;
        return new()
        {
            ["debugMode"] = "false",
            ["onlyFp32"] = "true",
            ["mnnThreadNum"] = "1",
            ["direction"] = Selection.Direction,
            ["cardBlackColor"] = Selection.BlackColor[0].ToString("X2", CultureInfo.InvariantCulture) + Selection.BlackColor[1].ToString("X2", CultureInfo.InvariantCulture) + Selection.BlackColor[2].ToString("X2", CultureInfo.InvariantCulture),
            ["cardCorp"] = "(0,0,0,0)",
            ["cardSpot"] = "(0,0,0,0)",
            ["frameLoss"] = "0",
            ["modelPath"] = modelPath,
            ["DETECTION_DEBUG"] = "false",
            ["deinterlace_allow_disp_card"] = allowDisplayCard ? "1" : "0",
            ["deinterlace_last_disp_card_CardArray_str"] = "",
            ["deinterlace_revert_disp_buffer"] = "1",
            ["deinterlace_text_ocr_confidence"] = "0.000000",
            ["deinterlace_depai_match_confidence"] = "0.000000",
            ["allowInterference"] = interference,
            ["anti_interference_last_disp_card_CardArray_str"] = "",
            ["gameEnd"] = "0",
            ["speed"] = Display.Speed.ToString(CultureInfo.InvariantCulture),
            ["speed_count"] = "0",
            ["no_Interference_enable"] = Display.Deinterlace && Display.Speed == 2 ? "1" : "0",
            ["testScoreBackgroundColor"] = "",
            ["deinterlace_end_depai_match_failed_num"] = "0",
            ["dipai"] = dipai ? "1" : "0",
            ["skipMatchCard"] = State.Deal ? "0" : "1",
            ["Guandan_end_Show"] = State.ShowComplete ? "1" : "0",
            ["Guandan_end_judge"] = State.DealComplete ? "1" : "0"
        };
    }

    /// <summary>
    /// Selection, Display, State and the strings are compared with their == operators. The
    /// membership context and AI runtime are compared by reference, so an equal but separate
    /// instance counts as a change.
    /// </summary>
    public bool Matches(RecognitionRules other)
    {
        return Selection == other.Selection
            && Display == other.Display
            && State == other.State
            && IncludeOpponentPreviews == other.IncludeOpponentPreviews
            && ReferenceEquals(MembershipContext, other.MembershipContext)
            && AiGame == other.AiGame
            && ReferenceEquals(AiRuntime, other.AiRuntime)
            && AiAccessToken == other.AiAccessToken;
    }
}

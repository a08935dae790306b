/*
 * Holds the settings for one recognition run (capture selection, display settings, counter state,
 * opponent-preview flag, membership context and optional AI inputs) and turns them into the
 * all-string key/value configuration the recognizer receives. Matches lets a caller tell whether a
 * new set of rules differs from the one already running.
 */
using System.Collections.Generic;
using System.Globalization;
using DorreRio.App.AI;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public sealed class RecognitionRules(CaptureSelection selection, DisplaySettings display, CounterState state, bool includeOpponentPreviews, A.D? membershipContext, string? aiGame, AlphaRuntime? aiRuntime = null, string? aiAccessToken = null)
{
    public CaptureSelection Selection { get; } = selection;
    public DisplaySettings Display { get; } = display;
    public CounterState State { get; } = state;
    public bool IncludeOpponentPreviews { get; } = includeOpponentPreviews;
    public A.D? MembershipContext { get; } = membershipContext;
    public string? AiGame { get; } = aiGame;
    public AlphaRuntime? AiRuntime { get; } = aiRuntime;
    public string? AiAccessToken { get; } = aiAccessToken;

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

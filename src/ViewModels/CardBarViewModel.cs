/*
 * Holds the card bar's display state: a detached copy of the configuration, the latest count
 * snapshot and the light/dark flag. Configure copies the configuration, seeds a starting snapshot
 * from the game rules and builds the rank and player rows. ApplyDisplaySettings swaps in new
 * display settings and rebuilds. Update and Clear only replace the snapshot and push new values
 * into the existing rows. Theme colours and sizes are computed properties, so NotifyDisplay must
 * raise them all whenever settings change.
 */
using System.Text.Json;
using DorreRio.App.AI;
using DorreRio.App.Controls;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Recognition;

namespace DorreRio.App.ViewModels;

/// <summary>卡牌条快照与窗口配置的展示状态。</summary>
public sealed class CardBarViewModel : ObservableObject
{
    /// <summary>
    /// Replaced on Configure by a serialized copy, so later edits to the main window's state do not
    /// reach the bar; SetDisplaySettings changes only this copy.
    /// </summary>
    private AppState configuration = new();
    private CardBarSnapshot? snapshot;
    private bool light;
    private bool refreshing;
    private bool aiEnabled;
    public IReadOnlyList<CardBarRankViewModel> Cards { get; private set; } = [];
    public IReadOnlyList<CardBarPlayerViewModel> Players { get; private set; } = [];
    /// <summary>
    /// "大" gives 88 and "小" gives 52; any other value falls back to 70. PreferredWidth uses the
    /// same keys for 980, 540 and 720.
    /// </summary>
    public double BaseHeight => configuration.Settings.BarSize switch { "大" => 88, "小" => 52, _ => 70 };
    /// <summary>
    /// Set returns true only on a real change, so CanRefresh is raised only when the flag flips.
    /// </summary>
    public bool IsRefreshing { get => refreshing; internal set { if (Set(ref refreshing, value)) Raise(nameof(CanRefresh)); } }
    public bool CanRefresh => !IsRefreshing;
    public bool IsLight => light;
    public string Background => light ? "#FFFFFF" : "#18222D";
    public string Outline => light ? "#C3C8CC" : "#18222D";
    public string CardTopBackground => light ? "#00FFFFFF" : "#E2E1DF";
    public string CardBottomBackground => light ? "#00FFFFFF" : "#0DFFFFFF";
    public string CardDivider => light ? "#E3E6E9" : "#00FFFFFF";
    public string PlayerDivider => light ? "#E3E6E9" : "#000103";
    public string PlayerLabelBackground => light ? "#00FFFFFF" : "#E9E9E9";
    public string PlayerLabelOutline => light ? "#00FFFFFF" : "#001023";
    public string LabelColor => light ? "#415163" : "#18222D";
    public string PlayedColor => light ? "#415163" : "#FFFFFF";
    public string CloseIcon => "/DorreRio.App;component/Assets/ic_close" + (light ? "" : "_bar_dark") + ".png";
    public string RefreshIcon => "/DorreRio.App;component/Assets/ic_refresh" + (light ? "" : "_bar_dark") + ".png";
    public double PreferredWidth => configuration.Settings.BarSize switch { "大" => 980, "小" => 540, _ => 720 };
    public double PreferredHeight => BaseHeight;
    /// <summary>
    /// At the default width 720 this is about 0.539, while ActionScale is exactly 1; at 980
    /// ActionScale is about 1.36.
    /// </summary>
    public double LayoutScale => PreferredWidth / 1336;
    public double ActionScale => PreferredWidth / 720;
    public System.Windows.Thickness ActionMargin => new(3 * ActionScale);
    public double CardPaneWidth => PreferredWidth / 2;
    /// <summary>
    /// Floored at 1 so the outline still shows at the small size, where 2 × 540 / 1336 is about
    /// 0.81.
    /// </summary>
    public System.Windows.Thickness OutlineThickness => new(Math.Max(1, 2 * LayoutScale));
    public System.Windows.CornerRadius CardCornerRadius => new(8 * LayoutScale);
    public System.Windows.CornerRadius PlayerCornerRadius => new(6 * LayoutScale);
    public System.Windows.Thickness CardContentMargin => new(0, 2 * LayoutScale, 0, 2 * LayoutScale);
    public System.Windows.Thickness CardTopMargin => new(2 * LayoutScale, 0, 2 * LayoutScale, LayoutScale);
    public System.Windows.Thickness CardBottomMargin => new(2 * LayoutScale, LayoutScale, 2 * LayoutScale, 0);
    /// <summary>AI hints show only while this run started with them and the session keeps them on.</summary>
    public bool AiEnabled => aiEnabled;
    /// <summary>The hint of the latest snapshot, while AI is on.</summary>
    public AlphaHint? AiHint => aiEnabled ? snapshot?.AiHint : null;
    public double AiFontSize => 16 * ActionScale;
    /// <summary>Wide enough for fifteen cards with their index and win rate; four lines high.</summary>
    public double AiWindowWidth => AiAdviceLayout.WindowWidth(AiFontSize, 1);
    public double AiWindowHeight => Math.Ceiling(AiFontSize * 1.5 * 4 + AiAdviceLayout.HorizontalPadding * 2 + 2);

    /// <summary>生成当前配置的脱离引用副本，供卡牌条独占读取。</summary>
    public static AppState CaptureConfiguration(AppState state) =>
        JsonSerializer.Deserialize<AppState>(JsonSerializer.SerializeToUtf8Bytes(state))!;

    /// <summary>使用主窗口的当前规则和展示配置建立初始界面。</summary>
    public void Configure(AppState state, CardBarDisplaySettings? displaySettings = null, bool aiEnabled = false)
    {
        configuration = CaptureConfiguration(state);
        this.aiEnabled = aiEnabled;
        // Starts from the rule set's initial snapshot with an empty list, so the rows show
        // starting counts before any Update arrives.
        snapshot = new CardRecognitionState(new RecognitionRules(configuration.Game, [])).InitialSnapshot();
        SetDisplaySettings(displaySettings ?? CardBarDisplaySettings.Capture(state));
        // Rows take light and LayoutScale when they are built, so a theme or size change needs
        // Rebuild as well as notification.
        NotifyDisplay(); Rebuild();
        Raise(nameof(AiEnabled)); Raise(nameof(AiHint));
    }

    /// <summary>Turns the AI hints off for the rest of this run.</summary>
    public void DisableAi()
    {
        if (!aiEnabled) return;
        aiEnabled = false;
        Raise(nameof(AiEnabled)); Raise(nameof(AiHint));
    }

    /// <summary>应用主窗口提交的展示配置；尺寸变化时返回 true 以重建原生窗口。</summary>
    public bool ApplyDisplaySettings(CardBarDisplaySettings settings)
    {
        var old = configuration.Settings;
        bool sizeChanged = old.BarSize != settings.Size;
        // The light flag is compared with the field rather than configuration, and PokerOrder is
        // compared in order, so reordering alone counts as a change.
        bool unchanged = old.BarAppearance == settings.Appearance && light == settings.IsLight &&
            old.ShowRemaining == settings.ShowRemaining && old.HideSelf == settings.HideSelf &&
            configuration.PokerOrder.SequenceEqual(settings.PokerOrder);
        if (!sizeChanged && unchanged) return false;
        SetDisplaySettings(settings);
        NotifyDisplay();
        Rebuild();
        // A theme or order change rebuilds rows but still returns false; only a size change
        // returns true.
        return sizeChanged;
    }

    private void SetDisplaySettings(CardBarDisplaySettings settings)
    {
        // A fresh UserSettings is made, so any other settings in the captured copy go back to
        // their defaults.
        configuration.Settings = new UserSettings
        {
            BarSize = settings.Size,
            BarAppearance = settings.Appearance,
            ShowRemaining = settings.ShowRemaining,
            HideSelf = settings.HideSelf
        };
        // Copied into a new list so later changes to the caller's order do not affect the bar.
        configuration.PokerOrder = [.. settings.PokerOrder];
        light = settings.IsLight;
    }

    private void NotifyDisplay()
    {
        // BaseHeight and PreferredHeight are raised because both change with BarSize.
        foreach (var name in new[] { nameof(IsLight), nameof(Background), nameof(Outline),
            nameof(CardTopBackground), nameof(CardBottomBackground), nameof(CardDivider),
            nameof(PlayerDivider), nameof(PlayerLabelBackground), nameof(PlayerLabelOutline),
            nameof(LabelColor), nameof(PlayedColor), nameof(CloseIcon), nameof(RefreshIcon),
            nameof(PreferredWidth), nameof(PreferredHeight), nameof(LayoutScale),
            nameof(ActionScale), nameof(ActionMargin), nameof(CardPaneWidth), nameof(OutlineThickness),
            nameof(CardCornerRadius), nameof(PlayerCornerRadius), nameof(CardContentMargin),
            nameof(CardTopMargin), nameof(CardBottomMargin), nameof(BaseHeight), nameof(AiFontSize),
            nameof(AiWindowWidth), nameof(AiWindowHeight)}) Raise(name);
    }

    /// <summary>用计算写入的快照更新剩余牌数和已出牌文本。</summary>
    public void Update(CardBarSnapshot value)
    {
        // Stored as a copy so the caller can keep changing its own snapshot.
        snapshot = value.Copy();
        UpdateValues();
        // The AI session reports itself off once SVIP lapses, and it stays off.
        if (aiEnabled && !value.AiEnabled) DisableAi();
        else Raise(nameof(AiHint));
    }

    /// <summary>清除已识别的计算快照，只保留静态牌堆布局。</summary>
    public void Clear()
    {
        snapshot = null;
        UpdateValues();
    }

    private void UpdateValues()
    {
        // With no rows, for example when every rank was filtered out and no seats are visible, a
        // full rebuild is done instead.
        if (Cards.Count == 0 && Players.Count == 0) { Rebuild(); return; }
        foreach (var rank in Cards) rank.UpdateCount(
            snapshot?.Counts.TryGetValue(rank.Key, out var count) == true ? Math.Max(0, count) : null);
        foreach (var row in Players)
        {
            var player = snapshot?.Players.FirstOrDefault(p => p.Seat == row.Seat);
            // ShowRemaining selects the remaining count, otherwise the played count; a seat
            // missing from the snapshot shows "—" and empty text.
            int? remaining = configuration.Settings.ShowRemaining ? player?.RemainingCount : player?.PlayedCount;
            row.Update(remaining is int count ? Math.Max(0, count).ToString() : "—",
                player?.PlayedText ?? "", player?.Plays);
        }
    }

    private void Rebuild()
    {
        var game = configuration.Game;
        // Rank 16 expands to two entries, 大王 then 小王, so both jokers get their own row.
        IEnumerable<string> ranks = configuration.PokerOrder.SelectMany(rank =>
            rank == 16 ? new[] { "大王", "小王" } : new[] { PokerRules.Display(rank) });
        if (game.Game == "自定义")
        {
            // Custom games keep only ranks with a positive count. For one exact platform string
            // with a positive "花" count, "花" is put first.
            ranks = ranks.Where(name => game.CardCounts.GetValueOrDefault(name) > 0);
            if (game.Platform.Trim() == "决战通城打滚带花牌" && game.CardCounts.GetValueOrDefault("花") > 0)
                ranks = new[] { "花" }.Concat(ranks);
        }
        else
        {
            if (game.Game is "跑得快" or "锄大地" or "挖坑") ranks = ranks.Where(name => name is not ("大王" or "小王"));
            if (game.Game == "斗地主" && game.Rule is "无345" or "无34")
                ranks = ranks.Where(name => name is not ("3" or "4") && (game.Rule != "无345" || name != "5"));
            if (game.Game == "510K" && game.PlatformType == 13) ranks = ranks.Where(name => name is not ("3" or "4"));
        }
        var array = ranks.ToArray();
        Cards = array.Select((name, index) => new CardBarRankViewModel(name,
            snapshot?.Counts.TryGetValue(name, out var count) == true ? Math.Max(0, count) : null,
            light, index < array.Length - 1, LayoutScale)).ToArray();
        // Two players use opposite and self, four use all seats, and any other count uses three
        // seats.
        var seats = game.Players switch
        {
            2 => new[] { CardBarSeat.Opposite, CardBarSeat.Self },
            4 => new[] { CardBarSeat.Opposite, CardBarSeat.Upper, CardBarSeat.Self, CardBarSeat.Lower },
            _ => new[] { CardBarSeat.Upper, CardBarSeat.Self, CardBarSeat.Lower }
        };
        // HideSelf removes the Self seat. Dividers follow the visible seats, while label width (24
        // or 28 × LayoutScale) follows the full seat count.
        var visibleSeats = seats.Where(seat => !configuration.Settings.HideSelf || seat != CardBarSeat.Self).ToArray();
        Players = visibleSeats.Select((seat, index) =>
        {
            var player = snapshot?.Players.FirstOrDefault(p => p.Seat == seat);
            int? remaining = configuration.Settings.ShowRemaining ? player?.RemainingCount : player?.PlayedCount;
            return new CardBarPlayerViewModel(seat,
                remaining is int count ? Math.Max(0, count).ToString() : "—",
                player?.PlayedText ?? "", (seats.Length == 4 ? 24 : 28) * LayoutScale, player?.Plays, light,
                index < visibleSeats.Length - 1, LayoutScale);
        }).ToArray();
        // CardPaneWidth is raised here as well as in NotifyDisplay.
        Raise(nameof(Cards)); Raise(nameof(Players)); Raise(nameof(CardPaneWidth));
    }

}

/// <summary>一行牌堆的展示文本和数量颜色。</summary>
public sealed class CardBarRankViewModel : ObservableObject
{
    private int? count;
    public CardBarRankViewModel(string Key, int? Count, bool IsLight, bool HasDivider = true, double Scale = 1)
    {
        this.Key = Key;
        count = Count;
        this.IsLight = IsLight;
        this.HasDivider = HasDivider;
        this.Scale = Scale;
    }
    public string Key { get; }
    /// <summary>
    /// Both jokers show as 王; the big joker is told apart only by its red LabelColor.
    /// </summary>
    public string Label => Key is "大王" or "小王" ? "王" : Key;
    public int? Count => count;
    public string CountText => Count is int c ? c.ToString() : "—";
    public bool IsLight { get; }
    /// <summary>是否在该行右侧显示竖分隔线。</summary>
    public bool HasDivider { get; }
    public double Scale { get; }
    public string LabelColor => Key == "大王" ? "#FF1507" : Key == "花" ? "#FD7D1B" : IsLight ? "#415163" : "#001023";
    /// <summary>
    /// Four or more is red and 1–3 is gold. Otherwise the light theme uses one grey for both 0 and
    /// null, while the dark theme gives 0 and null different colours.
    /// </summary>
    public string CountColor => Count >= 4 ? "#FF1507" : Count > 0 ? "#DCA444" : IsLight ? "#D8D8D8" : Count == 0 ? "#4D50545B" : "#575B60";
    public double LabelSize => (Key == "花" ? 30 : Key is "大王" or "小王" ? 32 : 38) * Scale;
    /// <summary>
    /// The negative right margin pulls the text in by 12% of LabelSize.
    /// </summary>
    public System.Windows.Thickness TenLeadingDigitMargin => new(0, 0, -LabelSize * 0.12, 0);
    public double CountSize => 36 * Scale;
    public double TextWidth => 60 * Scale;
    public System.Windows.Media.FontFamily LabelFont =>
        Key is "大王" or "小王" or "花" ? CardBarFonts.Label : CardBarFonts.Regular;
    internal void UpdateCount(int? value)
    {
        // Read before the change because CountColor is derived from count.
        string oldColor = CountColor;
        if (!Set(ref count, value, nameof(Count))) return;
        Raise(nameof(CountText));
        // Raised only when the colour bucket changes; going from 2 to 3 stays gold, so it is not
        // raised.
        if (oldColor != CountColor) Raise(nameof(CountColor));
    }
}

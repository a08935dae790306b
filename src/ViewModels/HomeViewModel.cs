/*
 * Backs the home screen through game tiles, custom card-count items and a view model that edits
 * the shell's shared GameSelection in place. Each setter writes into Selection and clears
 * PlatformType when the user changes a game setting by hand. It then raises the dependent
 * properties and calls Changed, which refreshes the summary and saves unless an Apply batch is
 * running. Typing a platform name restarts a 120 ms background timer, so the search runs only
 * after a pause. Picking a suggestion sets that preset's game, player count and rule in one batch.
 * The AI hint reads as on only while the shell reports an active SVIP.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.ViewModels;

/// <summary>
/// tileIndex is 1-based, so index 1 picks the first name in the image list.
/// </summary>
public sealed class GameTile(string name, int index) : ObservableObject
{
    private string tileName = name;
    private int tileIndex = index;
    public string Name => tileName;
    public string Image => "/DorreRio.App;component/Assets/img_" + new[] { "ddz", "pdk", "sk", "gd", "510k", "cdd", "hs", "dg", "wk", "coustom" }[tileIndex - 1] + ".png";
    private bool selected;
    public bool IsSelected { get => selected; set => Set(ref selected, value); }
}

/// <summary>
/// The count is stored nowhere here; it reads and writes the owner's Selection.CardCounts directly.
/// Writes are clamped to 0–16, so 20 becomes 16 and −1 becomes 0, and then the owner's Changed
/// refreshes the summary and saves.
/// </summary>
public sealed class CardCountItem(HomeViewModel owner,string name):ObservableObject
{
    public string Name { get; } = name;
    /// <summary>
    /// Both jokers display as 王, matching the card bar.
    /// </summary>
    public string Label => Name is "大王" or "小王" ? "王" : Name;
    public bool IsRed => Name is "大王" or "花";
    public string LabelColor => Name == "花" ? "#FD7D1B" : IsRed ? "#FE3B30" : "#383C3F";
    public int Count { get => owner.Selection.CardCounts[Name]; set { owner.Selection.CardCounts[Name] = Math.Clamp(value, 0, 16); Raise(nameof(Count));owner.Changed(); } }
}

public sealed class HomeViewModel:ObservableObject
{
    /// <summary>
    /// Each Platform edit stops and restarts this timer, so only a 120 ms pause lets Tick run
    /// Search.
    /// </summary>
    private readonly ShellViewModel shell; private readonly DispatcherTimer searchTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Apply sets this flag so that the Platform setter neither clears PlatformType nor starts a
    /// search, and so that Changed skips saving until the batch ends.
    /// </summary>
    private bool applying;
    public GameSelection Selection => shell.State.Game;
    public GameTile[] Games { get; }
    public IReadOnlyList<PlatformEntry> Platforms => shell.Platforms;
    public void RefreshPlatforms() => Raise(nameof(Platforms));
    public ObservableCollection<PlatformEntry> Suggestions { get; } = [];
    public CardCountItem[] CustomCards { get; }
    public CardCountItem Huapai { get; }
    /// <summary>
    /// 花 is listed first, and only when ShowHuapai holds.
    /// </summary>
    public IEnumerable<CardCountItem> DisplayedCards => ShowHuapai ? [Huapai, .. CustomCards] : CustomCards;
    /// <summary>
    /// The range 0–16 matches the clamp in CardCountItem.Count.
    /// </summary>
    public int[] Counts { get; } = Enumerable.Range(0, 17).ToArray();
    public int[] PlayerOptions => GameRules.PlayerOptions(Game);
    public string[] RuleOptions => GameRules.RuleOptions(Game, Players);
    public int[] BottomOptions { get; } = [1, 3, 4, 8];
    public bool ShowPlayers => PlayerOptions.Length > 1;
    public bool ShowRules => RuleOptions.Length > 0;
    public bool ShowFlip => Game is not ("斗地主" or "跑得快");
    public bool ShowMing => GameRules.ShowMing(Game, Players);
    public bool ShowAi => GameRules.AiKey(Selection) is not null;
    public bool AiEditable => true;
    public bool ShowCustom => Game == "自定义";
    /// <summary>
    /// The platform text must equal the name exactly once surrounding spaces are trimmed.
    /// </summary>
    public bool ShowHuapai => ShowCustom && Platform.Trim() == "决战通城打滚带花牌";
    public bool ShowBottomOptions => ShowCustom && BottomCardsEnabled;
    public string Summary => GameRules.Summary(Selection);
    public bool ShowTip => shell.State.ShowHomeTip;
    public bool HasSuggestions => Suggestions.Count > 0;
    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(Platform);
    public bool IsSearchPending => searchTimer.IsEnabled;
    public MembershipDisplay Membership => shell.Membership;
    public RelayCommand RefreshAccountCommand => shell.RefreshAccountCommand;
    public void RefreshAccount() => Raise(nameof(Membership));
    /// <summary>
    /// Null and unchanged values are ignored. A hand edit clears PlatformType and restarts the
    /// search timer. HasSearchQuery, ShowHuapai and DisplayedCards are raised because they depend
    /// on the platform text.
    /// </summary>
    public string Platform { get => Selection.Platform; set { if (value is not null && value != Selection.Platform) { Selection.Platform = value;if (!applying) Selection.PlatformType = null;if (!applying) { searchTimer.Stop(); searchTimer.Start();Raise(nameof(IsSearchPending)); }Raise(nameof(Platform));Raise(nameof(HasSearchQuery));Raise(nameof(ShowHuapai));Raise(nameof(DisplayedCards));Changed(); } } }
    public string Game
    {
        get => Selection.Game;
        set
        {
            // Unknown or repeated game names are ignored. Players is reset before Rule because the
            // rule list depends on the player count.
            if (!GameRules.Games.Contains(value) || Selection.Game == value) return;
            Selection.Game = value; Selection.PlatformType = null;
            Selection.Players = GameRules.DefaultPlayers(value);
            Selection.Rule = GameRules.RuleOptions(value, Selection.Players).FirstOrDefault("");
            Refresh(); Changed();
        }
    }

    public int Players
    {
        get => Selection.Players;
        // The reset rule comes from the RuleOptions getter, which already sees the new Players
        // value; an empty list yields "".
        set { if (!PlayerOptions.Contains(value) || value == Selection.Players) return; Selection.Players= value; Selection.Rule = RuleOptions.FirstOrDefault(""); Selection.PlatformType = null; Refresh(); Changed(); }
    }

    public string Rule
    {
        get => Selection.Rule;
        set { if (value is not null && RuleOptions.Contains(value) && value != Selection.Rule) { Selection.Rule = value; Selection.PlatformType = null; Refresh(); Changed(); } }
    }

    public bool FlipCards
    {
        get => Selection.FlipCards;
        // Turning the option on also shows its explanation through HelpCommand; turning it off is
        // silent.
        set { if (Selection.FlipCards == value) return; Selection.FlipCards = value; Raise(); Changed(); if (value) HelpCommand.Execute("开局翻牌"); }
    }

    public bool MingCards
    {
        get => Selection.MingCards;
        set { if (Selection.MingCards == value) return; Selection.MingCards = value; Raise(); Changed(); if (value) HelpCommand.Execute("对家明牌"); }
    }

    public bool AiHint
    {
        // Preferences are kept per AI key, so each game keeps its own setting, but all of them
        // read as off without an active SVIP.
        get => shell.HasActiveSvip && GameRules.AiKey(Selection) is { } key && Selection.AiPreferences.GetValueOrDefault(key);
        set
        {
            if (GameRules.AiKey(Selection) is not { } key) return;
            // For a non-member, the banner is set and AiHint is raised again at DataBind priority
            // after the current binding pass. The toggle then reads the getter again, which
            // returns false.
            if (value && !shell.HasActiveSvip)
            {
                shell.Banner = "AI辅助提示仅限SVIP会员使用";
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.DataBind, () => Raise(nameof(AiHint)));
                return;
            }
            if (Selection.AiPreferences.GetValueOrDefault(key) == value) return;
            Selection.AiPreferences[key] = value;
            Raise();
            Changed();
            if (value) shell.CheckAlphaKeyAsync();
        }
    }

    /// <summary>
    /// Without a signed-in user this does nothing. For an active member it only re-raises AiHint
    /// when it is on. Otherwise it turns off every enabled preference under every key and saves;
    /// for example, with A and B both on and A current, both become off and AiHint is raised.
    /// </summary>
    internal void ReconcileAiEntitlement()
    {
        if (shell.User is null) return;
        if (shell.HasActiveSvip) { if (AiHint) Raise(nameof(AiHint)); return; }
        var enabled = Selection.AiPreferences.Where(pair => pair.Value).Select(pair => pair.Key).ToArray();
        if (enabled.Length == 0) return;
        var key = GameRules.AiKey(Selection);
        var wasVisible = key is not null && Selection.AiPreferences.GetValueOrDefault(key);
        foreach (var item in enabled) Selection.AiPreferences[item] = false;
        if (wasVisible) Raise(nameof(AiHint));
        shell.Save();
    }

    /// <summary>
    /// There is no equality check here, so every write raises and saves.
    /// </summary>
    public bool BottomCardsEnabled
    { get => Selection.BottomCardsEnabled; set { Selection.BottomCardsEnabled = value; Raise();Raise(nameof(ShowBottomOptions));Changed(); } }

    /// <summary>
    /// Only the values 1, 3, 4 and 8 are accepted; any other value is ignored.
    /// </summary>
    public int BottomCards
    { get => Selection.BottomCards; set { if (!BottomOptions.Contains(value)) return; Selection.BottomCards = value;Raise();Changed(); } }
    public RelayCommand SelectGameCommand { get; }
    public RelayCommand SelectSuggestionCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand HelpCommand { get; }
    public RelayCommand HideTipCommand { get; }
    public RelayCommand ChoosePlayersCommand { get; }
    public RelayCommand ChooseCountCommand { get; }
    public RelayCommand NavigateCommand => shell.NavigateCommand;
    public RelayCommand ContactCommand => shell.ContactCommand;

    public HomeViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        searchTimer.Tick += (_, _) => Search();
        Games = GameRules.Games.Select((g, i) => new GameTile(g, i + 1)).ToArray();
        // 花 is kept out of the main list and held separately in Huapai, so that it can be
        // prepended only when shown.
        CustomCards = GameSelection.DefaultCounts().Keys.Where(k => k != "花").Select(k => new CardCountItem(this, k)).ToArray();
        Huapai = new(this, "花");
        SelectGameCommand = new(param => { if (param is GameTile item) Game = item.Name; });
        SelectSuggestionCommand = new(param => { if (param is PlatformEntry entry) Apply(entry); });
        ChoosePlayersCommand = new(_ => shell.Choose("选择玩家人数", PlayerOptions, Players, value => Players = value, value => $"{value}人", false, false));
        ChooseCountCommand = new(p => { if (p is CardCountItem card) shell.Choose("设置数量", Counts, card.Count, value => card.Count = value, null, true, true); });
        // Open suggestions are closed before starting. The command is disabled while the shell is
        // starting a capture.
        StartCommand = new(_ => { DismissSuggestions(); shell.StartWithPlatformTip(); }, _ => !shell.IsStartingCapture);
        // The topic picks a title and a message. 平台名 gets an empty title, and an unknown topic has
        // an empty message, so nothing is shown.
        HelpCommand = new(p =>
        {
            var description = p?.ToString();
            var title = description switch
            {
                "平台名" => "",
                "AI辅助提示" => "AI辅助提示说明",
                _ => "提示",
            };
            var message = description switch
            {
                "平台名" => "请输入平台名以搜索特殊游戏配置，例如：微乐斗地主可以输入“微乐”；JJ斗地主可以输入“JJ”。\n如果找到，请尽可能选择配置。\n如果未找到，您可以选择不输入平台名，不会影响记牌。\n如有疑问，请咨询客服。",
                "开局翻牌" => "如果游戏开始前会公开翻出1张或2张来决定游戏规则（比如决定首家出牌权或玩家分队等），且该牌可能被误记为已出牌，请开启开局翻牌功能；否则请关闭。若游戏中不存在此类翻牌却开启该功能，可能导致第一手单牌记录延迟。",
                "对家明牌" => "如果是4人游戏且对家作为朋友每局都会明牌，请启用此项。否则请勿启用，以免记牌出错。",
                "AI辅助提示" => "AI建议需要有效SVIP会员，目前支持三人默认斗地主和三人16张跑得快。开启后，下次点击开始记牌时生效，建议显示在独立AI窗口。SVIP失效后开关自动关闭，续费后需手动重新开启。隐藏自己的出牌不影响AI建议。",
                _ => "",
            };
            if (message.Length > 0) shell.ShowInfo(title, message);
        });
        // Hiding the tip is saved to state, so it stays hidden.
        HideTipCommand = new(_ => { shell.State.ShowHomeTip = false; Raise(nameof(ShowTip)); shell.Save(); });
        Refresh();
    }

    /// <summary>
    /// Saving is deferred while applying, so one Apply causes a single save at its end.
    /// </summary>
    public void Changed() { Raise(nameof(Summary)); if (!applying) shell.Save(); }

    /// <summary>
    /// Syncs the tile selection and raises every property that depends on the game, player count or
    /// rule.
    /// </summary>
    public void Refresh()
    {
        Raise(nameof(DisplayedCards)); foreach (var game in Games) game.IsSelected = game.Name == Game;
        foreach (var property in new[] { nameof(Game), nameof(Players), nameof(Rule), nameof(PlayerOptions), nameof(RuleOptions), nameof(ShowPlayers), nameof(ShowRules), nameof(ShowFlip), nameof(ShowMing), nameof(ShowAi), nameof(AiEditable), nameof(AiHint), nameof(ShowCustom), nameof(ShowHuapai), nameof(ShowBottomOptions), nameof(Summary) }) Raise(property);
    }

    /// <summary>
    /// Stopping the timer first means IsSearchPending reads false once results replace the old
    /// suggestions.
    /// </summary>
    public void Search()
    {
        searchTimer.Stop(); Suggestions.Clear(); foreach (var entry in PlatformSearch.Search(Platforms, Platform)) Suggestions.Add(entry);
        Raise(nameof(HasSuggestions)); Raise(nameof(IsSearchPending));
    }

    /// <summary>
    /// Runs a search that is still waiting on the timer straight away.
    /// </summary>
    public void FlushSearch() { if (IsSearchPending) Search(); }

    public void DismissSuggestions()
    {
        searchTimer.Stop(); Suggestions.Clear(); Raise(nameof(HasSuggestions)); Raise(nameof(IsSearchPending));
    }

    public void Apply(PlatformEntry entry)
    {
        // A type that FromType cannot turn into game, players and rule leaves everything
        // unchanged.
        if (GameRules.FromType(entry.Type) is not (var game, var players, var rule)) return;
        // Game, Players and Rule are written directly, so the preset values are not replaced by
        // the setters' defaults. PlatformType is set last because the Platform setter would
        // otherwise clear it.
        applying = true; Platform = entry.Name; Selection.Game = game; Selection.Players = players; Selection.Rule = rule; Selection.PlatformType = entry.Type; applying = false;
        DismissSuggestions(); Refresh(); Changed();
    }
}

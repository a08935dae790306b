/*
 * Defines the serialized models for the signed-in account, the saved app state, the game choice
 * and the display settings, plus helpers that build membership display text and check card order.
 * After stored state is loaded, call AppState.Normalize. It replaces null members, resets an
 * invalid card order and invalid bar options, then calls GameSelection.Normalize, which checks
 * every choice against the GameRules options. MembershipDisplay.For turns the account's expiry
 * strings into a title, an image path, a color and detail text for a given moment.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace DorreRio.App.Models;

public sealed record UserAccount
{
    public int Id { get; init; }
    public string? Account { get; init; }
    [JsonPropertyName("IDCode")]
    public string? IdCode { get; init; }
    public int AddedDays { get; init; }
    public string? Devices { get; init; }
    public string? From { get; init; }
    public string? LastLoginTime { get; init; }
    public string? MembershipExpiry { get; init; }
    public string? VipExpiry { get; init; }
    public string? Today { get; init; }
    [JsonIgnore]
    public bool IsValid => Id > 0;
    [JsonIgnore]
    public string DisplayId => string.IsNullOrWhiteSpace(IdCode) ? (string.IsNullOrWhiteSpace(Account) ? Id.ToString(CultureInfo.InvariantCulture) : Account) : IdCode;
    [JsonIgnore]
    public string AvatarLetter => IdCode?.FirstOrDefault(char.IsLetter) is char c && c != default ? char.ToUpperInvariant(c).ToString() : "J";
}
public sealed record AccountSnapshot(int Version, DeviceIdentity Identity, UserAccount User);
public sealed record MembershipDisplay(string Title, string Icon, string Color, string Details)
{
    /// <summary>
    /// Accepts only these two exact formats in the invariant culture, so null, empty or differently
    /// formatted text gives null.
    /// </summary>
    public static DateTime? ParseExpiry(string? value) =>
        DateTime.TryParseExact(value, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
    public static MembershipDisplay For(UserAccount? user, DateTime now)
    {
        var membership = ParseExpiry(user?.MembershipExpiry);
        var vip = ParseExpiry(user?.VipExpiry);
        // An expiry equal to now already counts as expired because the comparison is strict.
        var hasVip = membership is { } m && m > now;
        var isSvip = vip is { } v && v > now;
        var lines = new System.Collections.Generic.List<string>();
        if (isSvip) lines.Add($"SVIP {vip:yyyy-MM-dd HH:mm}到期");
        // An expired membership still shows its expiry line unless an SVIP is active, so a lapsed
        // user sees when VIP ended.
        if (hasVip || (!isSvip && membership is not null)) lines.Add($"VIP {membership:yyyy-MM-dd HH:mm}到期");
        var active = hasVip || isSvip;
        // SVIP takes priority over VIP in the title. Details fall back to the user number when no
        // expiry parsed, and to empty text when there is no user.
        return new(isSvip ? "SVIP超级会员" : hasVip ? "VIP尊享会员" : "非会员", $"/DorreRio.App;component/Assets/{(active ? "ic_vip_time.png" : "ic_vip_none.png")}", active ? "#F5A623" : "#383C3F", lines.Count > 0 ? string.Join("\n", lines) : user is not null ? $"用户号：{user.DisplayId}" : "");
    }
}
public sealed class AppState
{
    public int Version { get; set; } = 2;
    public GameSelection Game { get; set; } = new();
    public UserSettings Settings { get; set; } = new();
    /// <summary>
    /// ToList gives each state its own mutable list, so edits never reach the shared DefaultOrder
    /// array.
    /// </summary>
    public System.Collections.Generic.List<int> PokerOrder { get; set; } = PokerRules.DefaultOrder.ToList();
    public bool ShowHomeTip { get; set; } = true;
    public System.Collections.Generic.List<string> ConfirmedPlatforms { get; set; } = new();
    public bool EmptyPlatformTipShown { get; set; }
    public void Normalize()
    {
        // These must run first because the later steps dereference Game and Settings.
        Game ??= new(); Settings ??= new();
        if (!PokerRules.IsValid(PokerOrder)) PokerOrder = PokerRules.DefaultOrder.ToList();
        Game.Normalize();
        if (!new[] { "跟随系统", "浅色", "深色" }.Contains(Settings.BarAppearance)) Settings.BarAppearance = "跟随系统";
        if (!new[] { "大", "中", "小" }.Contains(Settings.BarSize)) Settings.BarSize = "中";
        ConfirmedPlatforms ??= new();
        Version = 2;
    }
}
public sealed class GameSelection
{
    public string Platform { get; set; } = "";
    public int? PlatformType { get; set; }
    public string Game { get; set; } = "斗地主";
    public int Players { get; set; } = 3;
    public string Rule { get; set; } = "默认玩法";
    public string Direction { get; set; } = "横屏";
    /// <summary>
    /// Reads an older stored "Orientation" value into Direction. The getter always returns null, so
    /// with WhenWritingNull the property is never written back.
    /// </summary>
    [JsonPropertyName("Orientation")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyOrientation
    {
        get => null;
        set { if (value is "横屏" or "竖屏正" or "竖屏反") Direction = value; }
    }
    public bool CustomAreaEnabled { get; set; }
    public string? SelectedAreaId { get; set; }
    public System.Collections.Generic.List<CustomAreaConfig> CustomAreas { get; set; } = new();
    public bool FlipCards { get; set; }
    public bool MingCards { get; set; }
    public System.Collections.Generic.Dictionary<string, bool> AiPreferences { get; set; } = new();
    public int BottomCards { get; set; } = 1;
    public bool BottomCardsEnabled { get; set; }
    public System.Collections.Generic.Dictionary<string, int> CardCounts { get; set; } = DefaultCounts();
    public static System.Collections.Generic.Dictionary<string, int> DefaultCounts()
    {
        // Builds 16 keys: both jokers and "花" start at 2, every rank starts at 8.
        return new[] { "大王", "小王", "2", "A", "K", "Q", "J", "10", "9", "8", "7", "6", "5", "4", "3", "花" }.ToDictionary(x => x, x => x is "大王" or "小王" or "花" ? 2 : 8);
    }
    public void Normalize()
    {
        Platform ??= "";
        if (!new[] { "横屏", "竖屏正", "竖屏反" }.Contains(Direction)) Direction = "横屏";
        CustomAreas ??= new(); CustomAreas.RemoveAll(a => a is null || !a.IsValid);
        // Runs after invalid areas are removed, so a selection that pointed to a removed area is
        // cleared too.
        if (!CustomAreas.Any(a => a.Id == SelectedAreaId)) SelectedAreaId = null;
        // The order matters: the player options depend on the game, and the rule options depend on
        // both the game and the player count. An empty rule list leaves Rule as "".
        if (!GameRules.Games.Contains(Game)) Game = "斗地主";
        if (!GameRules.PlayerOptions(Game).Contains(Players)) Players = GameRules.DefaultPlayers(Game);
        var rules = GameRules.RuleOptions(Game, Players);
        if (!rules.Contains(Rule)) Rule = rules.FirstOrDefault() ?? "";
        if (!(new[] { 1, 3, 4, 8 }).Contains(BottomCards)) BottomCards = 1;
        AiPreferences ??= new(); CardCounts ??= new();
        // Adds any missing default key and clamps every default key to 0–16. Keys outside the
        // defaults stay as they are. For example, a stored "A": 20 becomes 16 and a missing "花"
        // becomes 2.
        foreach (var item in DefaultCounts()) CardCounts[item.Key] = Math.Clamp(CardCounts.GetValueOrDefault(item.Key, item.Value), 0, 16);
    }
}
public sealed class UserSettings
{
    public bool ShowRemaining { get; set; }
    [JsonIgnore]
    public string BarStyle => "条形风格";
    public string BarSize { get; set; } = "中";
    public bool HideSelf { get; set; }
    public string BarAppearance { get; set; } = "跟随系统";
}
public static class PokerRules
{
    /// <summary>
    /// Range(3, 14) yields 3..16, and Reverse makes it 16, 15, …, 3, which is highest card first.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<int> DefaultOrder { get; } = Enumerable.Range(3, 14).Reverse().ToArray();
    /// <summary>
    /// Requires exactly 14 entries that form the set 3..16, so an order with a duplicate fails
    /// because its set is smaller than DefaultOrder.
    /// </summary>
    public static bool IsValid(System.Collections.Generic.IReadOnlyCollection<int> order) => order is { Count: 14 } && order.ToHashSet().SetEquals(DefaultOrder);
    public static string Display(int value) => value switch { 16 => "王", 15 => "2", 14 => "A", 13 => "K", 12 => "Q", 11 => "J", _ => value.ToString() };
    public static string Summary(System.Collections.Generic.IEnumerable<int> order) => string.Concat(order.Select(Display));
    /// <summary>
    /// Puts the given values first in argument order, then the rest in their existing order. For
    /// example, MoveFirst(default, 15) gives 15, 16, 14, …, 3.
    /// </summary>
    public static System.Collections.Generic.List<int> MoveFirst(System.Collections.Generic.IEnumerable<int> order, params int[] values) => values.Concat(order.Where(v => !values.Contains(v))).ToList();
}

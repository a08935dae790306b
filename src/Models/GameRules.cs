/*
 * The games the tracker knows and the choices each offers: player counts, rules, the 对家明牌 option,
 * the AI key, and what recognition takes from a game (its deck by card label, its player count and
 * its bottom cards). Platform types from the platform list map to a game, player count and rule.
 * Games are listed in the order of the home page's tile images.
 */
using System.Linq;

namespace DorreRio.App.Models;

public static class GameRules
{
    public static string[] Games { get; } = ["斗地主", "跑得快", "双扣", "掼蛋", "510K", "锄大地", "红十", "打滚", "挖坑", "自定义"];

    /// <summary>
    /// Platform types: each gives the game, the player count and the rule its platforms play.
    /// </summary>
    private static readonly Dictionary<int, (string Game, int Players, string Rule)> types = new()
    {
        [1] = ("斗地主", 3, "默认玩法"),
        [2] = ("双扣", 4, ""),
        [3] = ("掼蛋", 4, ""),
        [4] = ("斗地主", 2, "默认玩法"),
        [5] = ("斗地主", 3, "临汾玩法"),
        [6] = ("斗地主", 4, "默认玩法"),
        [7] = ("跑得快", 3, "16张"),
        [8] = ("跑得快", 3, "15张"),
        [9] = ("跑得快", 2, "16张"),
        [10] = ("锄大地", 4, ""),
        [11] = ("红十", 4, ""),
        [12] = ("挖坑", 3, ""),
        [13] = ("510K", 4, ""),
        [14] = ("打滚", 4, ""),
        [15] = ("510K", 3, ""),
    };

    public static int[] PlayerOptions(string game) => game switch
    {
        "斗地主" or "510K" or "锄大地" or "自定义" => [2, 3, 4],
        "跑得快" => [2, 3],
        "挖坑" => [3],
        _ => [4],
    };

    public static int DefaultPlayers(string game) => game switch
    {
        "斗地主" or "跑得快" or "510K" or "挖坑" or "自定义" => 3,
        _ => 4,
    };

    /// <summary>The first rule is the default one; a game without rule choices gives none.</summary>
    public static string[] RuleOptions(string game, int players) => (game, players) switch
    {
        ("斗地主", 2) => ["默认玩法", "无34", "无345"],
        ("斗地主", 3) => ["默认玩法", "临汾玩法"],
        ("斗地主", _) => ["默认玩法"],
        ("跑得快", _) => ["16张", "15张"],
        _ => [],
    };

    /// <summary>对家明牌 needs a partner across the table: four players in a team game.</summary>
    public static bool ShowMing(string game, int players) => players == 4 && game is not ("斗地主" or "自定义");

    /// <summary>
    /// The AI plays three-player 斗地主 with the default rule ("ddz") and three-player 16-card 跑得快
    /// ("pdk").
    /// </summary>
    public static string? AiKey(GameSelection selection) => (selection.Game, selection.Players, selection.Rule) switch
    {
        ("斗地主", 3, "默认玩法") => "ddz",
        ("跑得快", 3, "16张") => "pdk",
        _ => null,
    };

    public static string Summary(GameSelection selection) =>
        string.Join(" · ", new[] { selection.Game, $"{selection.Players}人", selection.Rule, selection.Direction }
            .Where(part => part.Length > 0));

    public static (string Game, int Players, string Rule)? FromType(int type) =>
        types.TryGetValue(type, out var value) ? value : null;

    /// <summary>The game's name for searching, and the path to the settings it picks, such as 斗地主·3人·默认玩法.</summary>
    public static (string SearchTypeName, string ConfigurationPath)? PlatformMetadata(int type) =>
        FromType(type) is (var game, var players, var rule)
            ? (game, string.Join('·', new[] { game, $"{players}人", rule }.Where(part => part.Length > 0)))
            : null;

    /// <summary>
    /// Cards of each label in the game's deck. 自定义 takes the user's counts; 掼蛋, 双扣 and 打滚 play
    /// two decks; 跑得快, 锄大地 and 挖坑 play without jokers; 跑得快 keeps one 2 and, with 15 cards, one A
    /// and three K; 斗地主 with four players plays two decks, and 无34 and 无345 drop those ranks.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Deck(GameSelection selection)
    {
        var deck = GameSelection.DefaultCounts();
        if (selection.Game == "自定义") return new Dictionary<string, int>(selection.CardCounts);
        var decks = selection.Game is "掼蛋" or "双扣" or "打滚" || selection.Game == "斗地主" && selection.Players == 4 ? 2 : 1;
        foreach (var label in deck.Keys.ToArray())
            deck[label] = label == "花" ? 0 : label is "大王" or "小王" ? decks : 4 * decks;
        if (selection.Game is "跑得快" or "锄大地" or "挖坑") deck["大王"] = deck["小王"] = 0;
        if (selection.Game == "跑得快")
        {
            deck["2"] = 1;
            if (selection.Rule == "15张") { deck["A"] = 1; deck["K"] = 3; }
            else deck["A"] = 3;
        }
        if (selection.Game == "斗地主" && selection.Rule is "无34" or "无345")
        {
            deck["3"] = deck["4"] = 0;
            if (selection.Rule == "无345") deck["5"] = 0;
        }
        return deck;
    }

    /// <summary>
    /// Bottom cards dealt face down at a round's start: 3 in 斗地主 (4 with 临汾玩法, 8 with four
    /// players), 4 in 挖坑, the chosen count in 自定义 when enabled, and none elsewhere.
    /// </summary>
    public static int BottomCards(GameSelection selection) => selection.Game switch
    {
        "斗地主" when selection.Players == 4 => 8,
        "斗地主" when selection.Rule == "临汾玩法" => 4,
        "斗地主" => 3,
        "挖坑" => 4,
        "自定义" when selection.BottomCardsEnabled => selection.BottomCards,
        _ => 0,
    };
}

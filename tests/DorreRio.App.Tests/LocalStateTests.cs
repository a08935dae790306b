/*
 * Checks LocalStore persistence under a per-test temp root. Changed state saves and loads back
 * identical when compared as serialized JSON. An unreadable state file yields defaults with a
 * warning and is moved aside. GameSelection.Normalize keeps valid choices and resets a wrong
 * player count, a wrong rule or an unknown game.
 */
using System.Text.Json;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class LocalStateTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "dorrerio-tests", Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void SavedStateLoadsBackEqual()
    {
        var store = new LocalStore(root);
        var state = store.Load();
        state.Game.Game = "跑得快";
        state.Game.Players = 2;
        state.Game.Rule = "15张";
        state.Game.AiPreferences["pdk"] = true;
        state.Settings.BarSize = "大";
        state.Settings.BarAppearance = "深色";
        // Moves rank 15 to the front of the order, which is why the summary below begins with 2.
        state.PokerOrder = PokerRules.MoveFirst(state.PokerOrder, 15);

        // Save reports failure as false plus an error message, and that message becomes the
        // assertion's text.
        Assert.True(store.Save(state, out var error), error);
        var reloading = new LocalStore(root);
        var loaded = reloading.Load();

        Assert.Null(reloading.LoadWarning);
        // Comparing the serialized JSON checks every saved field without relying on equality in
        // the state types.
        Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(loaded));
        // The bar takes the moved order and the chosen brightness; 跟随系统 keeps the bar's last one.
        var dark = CardBarDisplaySettings.Capture(loaded);
        // The moved order shows in the summary, and 深色 gives IsLight false.
        Assert.Equal(("2王AKQJ109876543", false), (PokerRules.Summary(dark.PokerOrder), dark.IsLight));
        loaded.Settings.BarAppearance = "跟随系统";
        // With 跟随系统, IsLight is taken from the previous display settings passed to Capture.
        Assert.False(CardBarDisplaySettings.Capture(loaded, dark).IsLight);
        loaded.Settings.BarAppearance = "浅色";
        Assert.True(CardBarDisplaySettings.Capture(loaded, dark).IsLight);
    }

    [Fact]
    public void UnreadableStateGivesDefaultsWithWarning()
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "state.json"), "{ not json");

        var store = new LocalStore(root);
        var state = store.Load();

        Assert.NotNull(store.LoadWarning);
        Assert.Equal(JsonSerializer.Serialize(new AppState()), JsonSerializer.Serialize(state));
        // The bad file is renamed to a state.json.invalid- name, and exactly one such copy
        // remains.
        Assert.Single(Directory.GetFiles(root, "state.json.invalid-*"));
    }

    [Fact]
    public void NormalizeKeepsEachGamesChoicesAndResetsInvalidOnes()
    {
        var valid = new GameSelection { Game = "斗地主", Players = 2, Rule = "无345" };
        valid.Normalize();
        Assert.Equal(("斗地主", 2, "无345"), (valid.Game, valid.Players, valid.Rule));

        var wrongPlayers = new GameSelection { Game = "挖坑", Players = 4, Rule = "临汾玩法" };
        wrongPlayers.Normalize();
        // 挖坑 refuses 4 players, so the count falls back to 3 and the rule is cleared.
        Assert.Equal(("挖坑", 3, ""), (wrongPlayers.Game, wrongPlayers.Players, wrongPlayers.Rule));

        var wrongRule = new GameSelection { Game = "跑得快", Players = 3, Rule = "临汾玩法" };
        wrongRule.Normalize();
        // The rule is not one of 跑得快's, so it becomes 16张.
        Assert.Equal("16张", wrongRule.Rule);

        var unknown = new GameSelection { Game = "象棋", Players = 9, Direction = "斜屏" };
        unknown.Normalize();
        // An unknown game resets game, players, rule and direction together.
        Assert.Equal(("斗地主", 3, "默认玩法", "横屏"), (unknown.Game, unknown.Players, unknown.Rule, unknown.Direction));
    }
}

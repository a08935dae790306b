/*
 * Checks which recognition config RecognitionRules picks: the selected custom area when it is
 * enabled, otherwise the shipped platform named by the selection, otherwise the default for the
 * player count. Also checks that RecognitionFrameParser reads a white flag given as JSON true.
 */
using DorreRio.App.Models;
using DorreRio.App.Recognition;

namespace DorreRio.App.Tests;

public class RecognitionTests
{
    [Fact]
    public void RulesTakeTheCustomAreaThenThePlatformThenTheDefaults()
    {
        var shipped = PlatformConfigParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Recognition", "platforms.txt"))).ToArray();
        var platform = shipped.Single(entry => entry.Name == "陕西挖坑");
        var area = new CustomAreaConfig { PlayerCount = 3, Left = new(1, 2, 3, 4), Right = new(5, 6, 7, 8), Bottom = new(9, 10, 11, 12) };
        var game = new GameSelection { Game = "挖坑", Players = 3, Rule = "", Platform = platform.Name, PlatformType = platform.Type, CustomAreas = [area], SelectedAreaId = area.Id };

        // Assert.Same shows the shipped platform's config object is used as is, not copied.
        Assert.Same(platform.Recognition, new RecognitionRules(game, shipped).Platform);
        game.CustomAreaEnabled = true;
        var custom = new RecognitionRules(game, shipped).Platform;
        Assert.Equal((area.Left, area.Right, area.Bottom), (custom.Left, custom.Right, custom.Bottom));
        game.CustomAreaEnabled = false;
        game.PlatformType = null;
        // With no platform type and no custom area, the rules fall back to the 3-player default.
        Assert.Equal(PlatformRecognitionConfig.Default(3, false), new RecognitionRules(game, shipped).Platform);
        // For this 挖坑 selection the rules count 52 cards in total.
        Assert.Equal(52, new RecognitionRules(game, shipped).Total);
    }

    [Fact]
    public void AResultMapReadsAWhiteFlagGivenAsJsonTrue()
    {
        var frame = RecognitionFrameParser.Parse(new Dictionary<string, string>
            { ["cards"] = """[[{"name":"7","x":10,"y":10,"w":20,"h":30,"white":true}]]""" }, 100, 100);

        // One list holding one candidate comes back, with White read from the JSON true.
        Assert.True(frame.Candidates.Single().Single().White);
    }
}

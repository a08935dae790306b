using DorreRio.App.Models;
using DorreRio.App.Recognition;

namespace DorreRio.App.Tests;

public class RecognitionTests
{
    [Fact]
    public void DrawnGlyphsComeBackAsTheirLabels()
    {
        const int width = 400, height = 120;
        var frame = CardImages.Blank(width, height);
        string[] glyphs = ["a", "k", "10", "7", "suit_rt", "wj"];
        for (var index = 0; index < glyphs.Length; index++) CardImages.Draw(frame, width, glyphs[index], 10 + index * 60, 30);

        using var recognizer = new ManagedRecognizer(new RecognitionRules(new GameSelection(), []));
        var result = recognizer.ProcessImage(new AndroidNativeImage(frame, width, height, width * 4, 4, 0, "frame", 0, 0, 0, 0));
        var parsed = RecognitionFrameParser.Parse(result, width, height);

        Assert.Equal(glyphs, parsed.Candidates.Select(row => row[0].Name));
        Assert.All(parsed.Candidates, row => Assert.Equal(0, row[0].Efs));
    }

    [Fact]
    public void RulesTakeTheCustomAreaThenThePlatformThenTheDefaults()
    {
        var shipped = PlatformConfigParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Recognition", "platforms.txt"))).ToArray();
        var platform = shipped.Single(entry => entry.Name == "陕西挖坑");
        var area = new CustomAreaConfig { PlayerCount = 3, Left = new(1, 2, 3, 4), Right = new(5, 6, 7, 8), Bottom = new(9, 10, 11, 12) };
        var game = new GameSelection { Game = "挖坑", Players = 3, Rule = "", Platform = platform.Name, PlatformType = platform.Type, CustomAreas = [area], SelectedAreaId = area.Id };

        Assert.Same(platform.Recognition, new RecognitionRules(game, shipped).Platform);
        game.CustomAreaEnabled = true;
        var custom = new RecognitionRules(game, shipped).Platform;
        Assert.Equal((area.Left, area.Right, area.Bottom), (custom.Left, custom.Right, custom.Bottom));
        game.CustomAreaEnabled = false;
        game.PlatformType = null;
        Assert.Equal(PlatformRecognitionConfig.Default(3, false), new RecognitionRules(game, shipped).Platform);
        Assert.Equal(52, new RecognitionRules(game, shipped).Total);
    }
}

/*
 * One custom play-area layout drawn by the user in the custom-area editor: a name, a player count
 * and the four play regions in percent of the game window. The Id names the saved screenshot
 * (CustomAreaImages/<Id>.png), so it is a GUID from the start.
 */
using System.Text.Json.Serialization;
using DorreRio.App.Recognition;

namespace DorreRio.App.Models;

public sealed class CustomAreaConfig
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public int PlayerCount { get; set; } = 3;
    public ImageRect Top { get; set; }
    public ImageRect Left { get; set; }
    public ImageRect Right { get; set; }
    public ImageRect Bottom { get; set; }
    public long Timestamp { get; set; }

    /// <summary>
    /// The Id must be a GUID, the player count 2 to 4, and each region the player count uses must
    /// be non-empty.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Guid.TryParse(Id, out _) && PlayerCount is >= 2 and <= 4 && !Bottom.IsEmpty &&
        (PlayerCount == 3 || !Top.IsEmpty) && (PlayerCount == 2 || !Left.IsEmpty && !Right.IsEmpty);

    [JsonIgnore]
    public string DisplayTitle => $"{(string.IsNullOrWhiteSpace(Name) ? "未命名区域" : Name)}（{PlayerCount}人）";
}

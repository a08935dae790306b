/*
 * Immutable platform record whose display and search strings are recomputed on every read from
 * GameRules lookups keyed by Type.
 */
using System.Text.Json.Serialization;

namespace DorreRio.App.Models;

public sealed record PlatformEntry(string Name, int Type, string Pinyin, string Initials, string Aliases = "", PlatformRecognitionConfig? Recognition = null)
{
    /// <summary>
    /// Drops the rule text when it is 默认玩法 and yields empty when FromType doesn't match; lacking
    /// JsonIgnore, it is serialized.
    /// </summary>
    public string Description => GameRules.FromType(Type) is (var game, var players, var rule) ? $"{game} · {players}人 {(rule == "默认玩法" ? "" : rule)}" : "";
    [JsonIgnore]
    public string ConfigurationPath => GameRules.PlatformMetadata(Type)?.Item2 ?? "未知";
    [JsonIgnore]
    public string SearchTypeName => GameRules.PlatformMetadata(Type)?.Item1 ?? "";
    [JsonIgnore]
    public string SuggestionTitle => $"{Name}({ConfigurationPath.Replace('·', ' ')})";
    [JsonIgnore]
    public string ConfigurationHint => "配置路径：" + ConfigurationPath + " >";
}

/*
 * Reads JSON and text assets that are embedded in the application assembly through WPF resource
 * streams. The platform list is filtered to types that GameRules.FromType recognizes. Any entry
 * without recognition settings is then given the default parsed from platforms.txt for its (Name,
 * Type) pair.
 */
using System.Text.Json;
using System.IO;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public static class Resources
{
    /// <summary>
    /// Parsed once on first use. ToDictionary throws if two parsed records share a (Name, Type)
    /// key.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<(string Name, int Type), PlatformRecognitionConfig>> recognitionDefaults =
        new(() =>
        {
            using var resource = System.Windows.Application.GetResourceStream(
                new Uri("/DorreRio.App;component/Assets/Recognition/platforms.txt", UriKind.Relative)).Stream;
            using var reader = new StreamReader(resource);
            return PlatformConfigParser.Parse(reader.ReadToEnd()).ToDictionary(
                p => (p.Name, p.Type), p => p.Recognition!);
        });

    /// <summary>
    /// A missing asset raises IOException, and a document that deserializes to null raises
    /// InvalidDataException, so callers never receive null.
    /// </summary>
    public static T ReadJson<T>(string name)
    {
        var resource = System.Windows.Application.GetResourceStream(
            new Uri($"/DorreRio.App;component/Assets/{name}.json", UriKind.Relative))?.Stream
            ?? throw new IOException($"缺少资源：{name}");
        using var _ = resource;
        return JsonSerializer.Deserialize<T>(
            resource, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException(name);
    }

    /// <summary>
    /// Entries that already have Recognition are returned unchanged; the rest become copies whose
    /// Recognition is the matching default, or null when no default matches.
    /// </summary>
    public static IReadOnlyList<PlatformEntry> WithRecognitionDefaults(IReadOnlyList<PlatformEntry> entries) =>
        [.. entries.Select(p => p.Recognition is null ? p with
        {
            Recognition = recognitionDefaults.Value.GetValueOrDefault((p.Name, p.Type))
        } : p)];

    public static List<PlatformEntry> Platforms() => [.. WithRecognitionDefaults(
        [.. ReadJson<List<PlatformEntry>>("platforms").Where(
            p => Models.GameRules.FromType(p.Type) is not null)])];
}

public sealed record HelpTopic(string Title, List<string> Paragraphs);

public sealed record DocumentBlock(string Kind, string Text);

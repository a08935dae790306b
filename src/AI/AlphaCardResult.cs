/*
 * Declares a result record of two flags and an optional integer-to-integer map.
 */
using System.Net.Http;
using System.Text.Json;
using DorreRio.App.Support;

namespace DorreRio.App.AI;

public sealed record AlphaCardResult(bool IsValid, bool CanBeat, IReadOnlyDictionary<int, int>? DirectPlay = null);

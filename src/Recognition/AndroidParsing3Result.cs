/*
 * Result record pairing named card counts with a state key and validity flag.
 */
using System.Collections.Generic;

namespace DorreRio.App.Recognition;

public sealed record AndroidParsing3Result(
    IReadOnlyDictionary<string, int> ResultsCards,
    string StateKey,
    bool IsValid);

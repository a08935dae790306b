/*
 * Pairs the recognized hand with each seat's recognized play and a tribute flag.
 */
using System.Collections.Generic;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public sealed record AndroidParsing1Result(
    RecognizedGroup Hand,
    IReadOnlyDictionary<CardBarSeat, RecognizedGroup> Plays,
    bool TributeMarker);

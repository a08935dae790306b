/*
 * Collects, in one static class, the constants a caller needs to work with the native recognizer:
 * method names with their signature strings, default and initial settings, label tables for
 * recognized glyphs, and the key names used in configuration maps, results and per-card entries.
 * The class holds no mutable state and makes no native calls; other code reads these values. The
 * two formatting helpers use the invariant culture, so numeric strings never pick up a locale
 * decimal comma.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorreRio.App.Recognition;

public static class AndroidNativeContract
{
    /// <summary>
    /// Writes up to eight fractional digits and drops trailing zeros, so 3.0 becomes "3", 2.50
    /// becomes "2.5" and 0.123456789 rounds to "0.12345679".
    /// </summary>
    public static string FormatNumber(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Works like FormatNumber except that one fractional digit is always kept: 3.0 becomes "3.0"
    /// while 2.25 stays "2.25".
    /// </summary>
    public static string FormatFloat(double value) => value.ToString("0.0########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact values in SupportedOrientations pass; 45 or -90 return false, and values such
    /// as 360 are not normalized to 0.
    /// </summary>
    public static bool IsSupportedOrientation(int orientation) => SupportedOrientations.Contains(orientation);

    /// <summary>
    /// Holds the same twelve names as the keys of NativeMethodSignatures, so adding a method to one
    /// list without the other leaves them out of step.
    /// </summary>
    public static readonly string[] NativeMethods =
    [
        "setContext",
        "init",
        "release",
        "config",
        "setMaxH",
        "setMinH",
        "setShouPaiMaxY",
        "setGameEnd",
        "setGuandanCheck",
        "setMakerCheckBlack",
        "processImage",
        "processImageToBitmap"
    ];

    /// <summary>
    /// Signature text is descriptive only: a trailing ? marks an argument or return that may be
    /// null, and every settings setter takes a String, matching the string-typed Default* settings
    /// below. Lookup is ordinal, so names are case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NativeMethodSignatures =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["setContext"] = "(Context?) -> void",
            ["init"] = "(String?) -> void",
            ["release"] = "() -> void",
            ["config"] = "(Map<String,String>?) -> void",
            ["setMaxH"] = "(String) -> void",
            ["setMinH"] = "(String) -> void",
            ["setShouPaiMaxY"] = "(String) -> void",
            ["setGameEnd"] = "(String) -> void",
            ["setGuandanCheck"] = "(String) -> void",
            ["setMakerCheckBlack"] = "(String) -> void",
            ["processImage"] = "(ByteArray,Int,Int,Int,Int,Int,String,Double,Double,Double,Double) -> HashMap<String,String>?",
            ["processImageToBitmap"] = "(ByteArray,Int,Int,Int,Int,Int,String,Int) -> Bitmap?"
        };

    public const int CaptureIntervalMilliseconds = 270;
    /// <summary>
    /// These string defaults line up one for one with the String-taking setters setMaxH, setMinH,
    /// setShouPaiMaxY, setGameEnd, setGuandanCheck and setMakerCheckBlack.
    /// </summary>
    public const string DefaultMaxH = "200+200";
    public const string DefaultMinH = "0";
    public const string DefaultShouPaiMaxY = "0";
    public const string DefaultGameEnd = "1";
    public const string DefaultGuandanCheck = "0";
    public const string DefaultMakerCheckBlack = "0";
    public const string DefaultVersion = "0";
    public const int DefaultOrientation = 0;
    public const string DefaultUid = "frame";

    /// <summary>
    /// Typed initial values, kept separate from the string Default* settings above and the Default*
    /// sizes below; the largest width and height are 180 in both groups, so changing only one group
    /// makes them disagree.
    /// </summary>
    public const int NativeInitialLargestWidth = 180;
    public const int NativeInitialLargestHeight = 180;
    public const int NativeInitialMinimumWidth = 10;
    public const int NativeInitialMinimumHeight = 10;
    public const int NativeInitialSmallestHeight = 0;
    public const int NativeInitialShouPaiMaxY = 10000;
    public const bool NativeInitialGameEnd = false;
    public const bool NativeInitialKing = true;
    public const bool NativeInitialSelfMoreCard = true;
    public const int NativeInitialPlayGameType = 0;
    public const int NativeInitialSpecialGame = 0;
    public const int NativeInitialVersion = 0;
    public const int NativeContourCardCheck = 400;
    public const int NativeTemplateGridSize = 20;
    /// <summary>
    /// Derived from the grid size: 20 × 20 = 400, so changing NativeTemplateGridSize changes this
    /// value too.
    /// </summary>
    public const int NativeTemplateBitCount =
        NativeTemplateGridSize * NativeTemplateGridSize;

    public const int DefaultLargestWidth = 180;
    public const int DefaultLargestHeight = 180;
    public const int DefaultSmallestHeight = 0;
    public static readonly int[] DefaultGrayThresholds = [178, 155, 122];

    /// <summary>
    /// Twenty labels in a fixed order, so each entry's index carries meaning; "10" and "(" come
    /// last, after the four suit labels, rather than in rank order.
    /// </summary>
    public static readonly string[] NativeMapNames =
    [
        "a",
        "2",
        "3",
        "4",
        "5",
        "6",
        "7",
        "8",
        "9",
        "1",
        "0",
        "j",
        "q",
        "k",
        "suit_fp",
        "suit_bt",
        "suit_rt",
        "suit_mh",
        "10",
        "("
    ];

    /// <summary>
    /// Spreads NativeMapNames and appends "wj", giving 21 entries with "wj" at index 20.
    /// </summary>
    public static readonly string[] NativeMapNamesWithKing =
        [.. NativeMapNames, "wj"];

    /// <summary>
    /// Keys 0 to 20 cover the same range as the indices of NativeMapNamesWithKing; read that way,
    /// index 18 ("10") gives 10 and index 20 ("wj") gives 30. Any other key has no entry, and the
    /// indexer throws KeyNotFoundException for it.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, int> NativeNameIntegerMap =
        new Dictionary<int, int>
        {
            [0] = 1,
            [1] = 2,
            [2] = 3,
            [3] = 4,
            [4] = 5,
            [5] = 6,
            [6] = 7,
            [7] = 8,
            [8] = 9,
            [9] = 21,
            [10] = 20,
            [11] = 11,
            [12] = 12,
            [13] = 13,
            [14] = 31,
            [15] = 32,
            [16] = 33,
            [17] = 34,
            [18] = 10,
            [19] = 19,
            [20] = 30
        };

    /// <summary>
    /// Values are strings, not numbers; the table covers sixteen labels and leaves out "1", "0",
    /// "j", "(" and "wj".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NativeSizeCheckDict1 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["a"] = "3",
            ["2"] = "3",
            ["3"] = "3",
            ["4"] = "3",
            ["5"] = "3",
            ["6"] = "3",
            ["7"] = "3",
            ["8"] = "3",
            ["9"] = "3",
            ["10"] = "3",
            ["k"] = "3",
            ["suit_fp"] = "3",
            ["suit_bt"] = "3",
            ["suit_rt"] = "3",
            ["suit_mh"] = "3",
            ["q"] = "3"
        };

    /// <summary>
    /// Gives "1" for "a" and "2" and "3" for the other nine labels; unlike NativeSizeCheckDict1, it
    /// has no entries for "q" or the suit labels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NativeSizeCheckDict2 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["a"] = "1",
            ["2"] = "1",
            ["3"] = "3",
            ["4"] = "3",
            ["5"] = "3",
            ["6"] = "3",
            ["7"] = "3",
            ["8"] = "3",
            ["9"] = "3",
            ["10"] = "3",
            ["k"] = "3"
        };

    /// <summary>
    /// Integer counts for six labels only; indexing a label that is not listed, such as "a", throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> NativeInterCheckDict =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["0"] = 2,
            ["q"] = 2,
            ["("] = 2,
            ["9"] = 2,
            ["8"] = 3,
            ["10"] = 4
        };

    /// <summary>
    /// Mostly an identity map, but the aliases "(" and "s0" both collapse to "0", and "s1"
    /// collapses to "1", so several raw labels can yield the same name. Matching is ordinal and
    /// case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NativeNameMap =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["a"] = "a",
            ["2"] = "2",
            ["3"] = "3",
            ["4"] = "4",
            ["5"] = "5",
            ["6"] = "6",
            ["7"] = "7",
            ["8"] = "8",
            ["9"] = "9",
            ["1"] = "1",
            ["0"] = "0",
            ["10"] = "10",
            ["j"] = "j",
            ["q"] = "q",
            ["k"] = "k",
            ["suit_fp"] = "suit_fp",
            ["suit_bt"] = "suit_bt",
            ["suit_rt"] = "suit_rt",
            ["suit_mh"] = "suit_mh",
            ["("] = "0",
            ["s0"] = "0",
            ["s1"] = "1",
            ["wj"] = "wj",
            ["wk"] = "wk"
        };

    /// <summary>
    /// The four quarter-turn rotations read by IsSupportedOrientation; DefaultOrientation 0 is
    /// among them.
    /// </summary>
    public static readonly IReadOnlySet<int> SupportedOrientations =
        new HashSet<int> { 0, 90, 180, 270 };

    /// <summary>
    /// Key spellings must match exactly, including mixed case such as "isblackRed" and
    /// "isblueGreenBg".
    /// </summary>
    public static readonly string[] ConfigurationKeys =
    [
        "name",
        "type",
        "m",
        "s",
        "isblackRed",
        "isblueGreenBg",
        "p",
        "grays",
        "moreCard",
        "selfMoreCard",
        "king",
        "jsonPath",
        "playGameType",
        "specialGame",
        "makerCheckBlack",
        "ver",
        "guandanCheck"
    ];

    /// <summary>
    /// Top-level result keys; "w" and "h" also appear in CardKeys, so the same key name occurs at
    /// both levels.
    /// </summary>
    public static readonly string[] ResultKeys =
    [
        "cards",
        "w",
        "h",
        "t",
        "isBlack",
        "ro",
        "uid"
    ];

    /// <summary>
    /// Per-card keys, holding "originalName" and "name" as separate entries.
    /// </summary>
    public static readonly string[] CardKeys =
    [
        "originalName",
        "w",
        "h",
        "efs",
        "x",
        "red",
        "index",
        "y",
        "pfrt",
        "reliable",
        "name",
        "white"
    ];
}

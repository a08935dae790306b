/*
 * Mutable recognition state: AndroidStoreCardInfo wraps one recognized card group with rank-count
 * dictionaries and tally counters, and AndroidPersonAreaState gathers such entries per seat with a
 * newest-first string history, counts and remaining-card text. ClearRound keeps the history,
 * NowCards and LeftCardText, whereas ClearAll resets them too.
 */
using System.Collections.Generic;
using System.Linq;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public sealed class AndroidStoreCardInfo
{
    /// <summary>
    /// The group and all dictionaries default to empty, so reads and sums work before an
    /// initializer supplies values.
    /// </summary>
    private readonly RecognizedGroup _group = RecognizedGroup.From([]);
    private readonly IReadOnlyDictionary<int, int> _only = new Dictionary<int, int>();
    private readonly IReadOnlyDictionary<int, int> _all = new Dictionary<int, int>();
    private readonly IReadOnlyDictionary<int, int> _allLeft = new Dictionary<int, int>();
    private int _recognizeNumber = 1;
    private int _sameNumber = 1;
    private int _jishu = 0;
    private int _newShowCount = 0;
    private int _geometryRevision = 0;

    public RecognizedGroup Group
    {
        get => _group;
        init => _group = value;
    }

    public IReadOnlyDictionary<int, int> Only
    {
        get => _only;
        init => _only = value;
    }

    public IReadOnlyDictionary<int, int> All
    {
        get => _all;
        init => _all = value;
    }

    public IReadOnlyDictionary<int, int> AllLeft
    {
        get => _allLeft;
        init => _allLeft = value;
    }

    /// <summary>
    /// Totals of the per-rank counts; both give 0 for empty dictionaries.
    /// </summary>
    public int OnlyCount => Only.Values.Sum();
    public int AllCount => All.Values.Sum();

    public int RecognizeNumber { get => _recognizeNumber; set => _recognizeNumber = value; }
    public int SameNumber { get => _sameNumber; set => _sameNumber = value; }
    public int Jishu { get => _jishu; set => _jishu = value; }
    public int NewShowCount { get => _newShowCount; set => _newShowCount = value; }
    public int GeometryRevision { get => _geometryRevision; set => _geometryRevision = value; }

    public string Key => Group.Key;

    /// <summary>
    /// Built from ranks alone in card order, joined with a full-width bar, so groups with the same
    /// rank sequence share this key.
    /// </summary>
    public string OccurrenceKey => string.Join('｜', Group.Cards.Select(c => c.Rank));
}

public sealed class AndroidPersonAreaState
{
    public AndroidPersonAreaState(CardBarSeat seat, int maxCards)
    {
        Seat = seat;
        MaxCards = maxCards;
        Stores = [];
        SelfStores = [];
        FixedSizeQueue = [];
        ChuPaiDouble = [];
        CardCounts = [];
        LeftCardText = "0";
    }

    public CardBarSeat Seat { get; }
    public int MaxCards { get; set; }
    public int NowCards { get; set; }
    public List<AndroidStoreCardInfo> Stores { get; }
    public List<AndroidStoreCardInfo> SelfStores { get; }
    public List<string> FixedSizeQueue { get; }
    public Dictionary<string, int> ChuPaiDouble { get; }
    public Dictionary<int, int> CardCounts { get; }
    public string LeftCardText { get; set; }

    public bool IsSelf => Seat == CardBarSeat.Self;

    /// <summary>
    /// The newest entry goes to index 0; once 40 entries exist, the list is first cut to its newest
    /// 20, so 40 becomes 21 after the insert.
    /// </summary>
    public void AppendQueue(string value)
    {
        if (FixedSizeQueue.Count >= 40)
        {
            FixedSizeQueue.RemoveRange(20, FixedSizeQueue.Count - 20);
        }

        FixedSizeQueue.Insert(0, value);
    }

    /// <summary>
    /// Scans newest first, counting entries of at most two characters; a longer non-matching entry
    /// resets the count only while it is under 2. Returns true when key follows at least 2 counted
    /// entries, as in ["x","y",key], but not for ["x","abc",key]. Without key, returns true only if
    /// a short entry exists and the queue exceeds 18.
    /// </summary>
    public bool BeforeIsSpace(string key)
    {
        var index = 0;
        var hasSmall = false;
        foreach (var item in FixedSizeQueue)
        {
            if (item.Length > 2)
            {
                if (item == key)
                {
                    return index >= 2;
                }

                if (index < 2)
                {
                    index = 0;
                }
            }
            else
            {
                index++;
                hasSmall = true;
            }
        }

        return hasSmall && FixedSizeQueue.Count > 18;
    }

    /// <summary>
    /// Looks at the second-newest entry; queues of two or fewer entries give false.
    /// </summary>
    public bool Last1TimeHaveCard => FixedSizeQueue.Count > 2 && FixedSizeQueue[1].Length > 1;

    public void ClearAll()
    {
        Stores.Clear();
        SelfStores.Clear();
        FixedSizeQueue.Clear();
        ChuPaiDouble.Clear();
        CardCounts.Clear();
        NowCards = 0;
        LeftCardText = "0";
    }

    public void ClearRound()
    {
        Stores.Clear();
        SelfStores.Clear();
        ChuPaiDouble.Clear();
        CardCounts.Clear();
    }
}

/*
 * Tracks one game from recognized frames and turns it into card-bar snapshots. Each frame is put
 * together into the hand and the seats' plays (CardAssembler). Bottom and flipped cards shown at a
 * round's start are dropped (FlipCardResolver), and cards that don't fit the learned card size are
 * dropped (CardSizeCalibration, whose size settings go to the recognizer). A seat's play that is
 * still on screen, read the same or better, counts once (AndroidParsingStages.Relations and
 * NeedNew), and a one-frame misreading gives way to the reading that repeats it
 * (ShouldRemovePrevious); a play counts again only after its area was empty for two frames. The cards left are
 * the deck less the round's fullest hand and the other seats' plays (Parsing3), and each seat's
 * cards left come from OutValue. A hand that grows by three or more cards over the last hand read,
 * after plays were counted, starts a new round. Process returns null when nothing the bar shows
 * has changed.
 */
using DorreRio.App.AI;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Recognition;

public sealed class CardRecognitionState
{
    private static readonly RecognizedGroup Empty = RecognizedGroup.From([]);
    private readonly RecognitionRules rules;
    private readonly CardAssembler assembler;
    private readonly FlipCardResolver flips;
    private readonly CardSizeCalibration calibration = new();
    private readonly CardBarSeat[] seats;
    private readonly Dictionary<CardBarSeat, AndroidPersonAreaState> persons;
    private int width;
    private int height;
    private int round;
    private int order;
    private CardBarSeat? first;
    private CardBarSeat? latest;
    private RecognizedGroup roundHand = Empty;
    private int lastHandCount;
    private IReadOnlyList<AlphaCard> landlordCards = [];
    private string? lastKey;
    private CardBarSnapshot current;

    public CardRecognitionState(RecognitionRules rules)
    {
        this.rules = rules;
        assembler = new CardAssembler(rules);
        flips = new FlipCardResolver(rules);
        // Two players sit opposite each other, four use every seat, and three use the side seats.
        seats = rules.Players switch
        {
            2 => [CardBarSeat.Opposite, CardBarSeat.Self],
            4 => [CardBarSeat.Opposite, CardBarSeat.Upper, CardBarSeat.Self, CardBarSeat.Lower],
            _ => [CardBarSeat.Upper, CardBarSeat.Self, CardBarSeat.Lower],
        };
        persons = seats.ToDictionary(seat => seat, seat => new AndroidPersonAreaState(seat, rules.Total));
        current = InitialSnapshot();
    }

    /// <summary>Pushes one setting to the recognizer, such as the card size limits.</summary>
    public event Action<string, string>? RecognizerUpdate;
    /// <summary>Sends the platform's reading settings to each recognizer as it subscribes, before it reads a frame.</summary>
    public event Action<IReadOnlyDictionary<string, string>>? RecognizerConfiguration
    {
        add => value?.Invoke(Configuration());
        remove { }
    }

    /// <summary>The seats' plays of the latest frame, in frame coordinates.</summary>
    public IReadOnlyDictionary<CardBarSeat, RecognizedGroup> LastInputPlays { get; private set; } = new Dictionary<CardBarSeat, RecognizedGroup>();

    /// <summary>The whole deck left and nothing played.</summary>
    public CardBarSnapshot InitialSnapshot() => new(new Dictionary<string, int>(rules.Deck),
        [.. seats.Select(seat => new CardBarPlayerSnapshot(seat, AndroidParsingStages.OutValue(rules, 0, seat, null, rules.Players), 0, "", []))]);

    public CardBarSnapshot Refresh() => current;

    /// <summary>
    /// The engine's image size changed: the learned card size no longer holds, and the platform's
    /// settings go to the new recognizer when it subscribes.
    /// </summary>
    public void Resize(int engineWidth, int engineHeight)
    {
        width = engineWidth;
        height = engineHeight;
        calibration.Reset();
    }

    public CardBarSnapshot? Process(RecognitionFrame frame)
    {
        var assembled = AndroidParsingStages.Parsing1(assembler, frame);
        var hand = assembled.Hand;
        if (!calibration.HasMeasurement) calibration.Calibrate(hand.Cards, [.. assembled.Plays.Values.SelectMany(group => group.Cards)]);
        foreach (var (key, value) in calibration.TakeSettings()) RecognizerUpdate?.Invoke(key, value);

        if (hand.Cards.Count > 0)
        {
            if (order > 0 && hand.Cards.Count >= lastHandCount + 3) NewRound();
            lastHandCount = hand.Cards.Count;
        }
        if (hand.Cards.Count > roundHand.Cards.Count) roundHand = hand;

        var plays = assembled.Plays.ToDictionary(pair => pair.Key,
            pair => RecognizedGroup.From(pair.Value.Cards.Where(calibration.IsPlausible)));
        LastInputPlays = plays;
        plays = flips.TryResolveFlip(plays, persons.Values, frame.Width, frame.Height).ToDictionary();
        if (flips.LastLandlordCards.Count > 0) landlordCards = [.. flips.LastLandlordCards.Select(card => new AlphaCard(card.Rank, card.Suit))];

        foreach (var seat in seats)
        {
            var person = persons[seat];
            if (!plays.TryGetValue(seat, out var group) || group.Cards.Count == 0)
            {
                person.AppendQueue("");
                continue;
            }
            var store = AndroidParsingStages.ToStore(group);
            var last = person.Stores.LastOrDefault();
            var relation = AndroidParsingStages.Relations(last, store, 0, rules.Players);
            // The area was empty for the last two frames, so this is a new play even if it reads
            // like the last one.
            var reappeared = person.FixedSizeQueue.TakeWhile(key => key.Length <= 2).Count() >= 2;
            person.AppendQueue(store.Key);
            person.ChuPaiDouble[store.OccurrenceKey] = person.ChuPaiDouble.GetValueOrDefault(store.OccurrenceKey) + 1;
            if (last is not null && relation.IsRelated && !reappeared)
            {
                last.RecognizeNumber++;
                if (relation.IsSame) last.SameNumber++;
                if (!relation.IsSame && AndroidParsingStages.NeedNew(last, store, person, false))
                {
                    store.RecognizeNumber = last.RecognizeNumber;
                    store.Jishu = last.Jishu;
                    person.Stores[^1] = store;
                }
                continue;
            }
            // A reading seen only once that the new one largely repeats was a misreading of it.
            if (last is not null && !reappeared && AndroidParsingStages.ShouldRemovePrevious(last, store))
            {
                store.Jishu = last.Jishu;
                person.Stores[^1] = store;
                continue;
            }
            store.Jishu = ++order;
            person.Stores.Add(store);
            first ??= seat;
            latest = seat;
        }

        var counted = seats.ToDictionary(seat => seat, seat => (IReadOnlyList<RecognizedGroup>)[.. persons[seat].Stores.Select(store => store.Group)]);
        var result = AndroidParsingStages.Parsing3(rules, roundHand, counted);
        if (result.StateKey == lastKey) return null;
        lastKey = result.StateKey;
        current = new CardBarSnapshot(result.ResultsCards, [.. seats.Select(Player)]) { AiState = AiState(result.StateKey) };
        return current;
    }

    private CardBarPlayerSnapshot Player(CardBarSeat seat)
    {
        var person = persons[seat];
        var played = person.Stores.Sum(store => store.OnlyCount);
        person.NowCards = AndroidParsingStages.OutValue(rules, played, seat, first, rules.Players);
        person.LeftCardText = person.NowCards.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CardBarPlay[] plays = [.. person.Stores.Select(store => new CardBarPlay([.. store.Group.Cards.Select(card => card.Label)]))];
        return new CardBarPlayerSnapshot(seat, person.NowCards, played, string.Join(" ", plays.Select(play => string.Concat(play.Cards))), plays);
    }

    /// <summary>
    /// The table as the AI reads it. It is my turn once the upper seat has played, or before
    /// anyone has played while my hand is dealt.
    /// </summary>
    private AlphaGameSnapshot AiState(string key)
    {
        static AlphaStore Store(IEnumerable<RecognizedCard> cards, int order)
        {
            AlphaCard[] alpha = [.. cards.Where(card => card.Countable).Select(card => new AlphaCard(card.Rank, card.Suit))];
            return new AlphaStore(alpha, alpha.GroupBy(card => card.Rank).ToDictionary(group => group.Key, group => group.Count()), order);
        }
        var myTurn = latest == CardBarSeat.Upper || latest is null && roundHand.Cards.Count > 0;
        return new AlphaGameSnapshot(myTurn ? key + AlphaGameSnapshot.TurnMarker : key,
            [.. seats.Select(seat => new AlphaPerson(seat, Store(seat == CardBarSeat.Self ? roundHand.Cards : [], 0),
                [.. persons[seat].Stores.Select(store => Store(store.Group.Cards, store.Jishu))]))],
            landlordCards) { Round = round };
    }

    private void NewRound()
    {
        round++;
        order = 0;
        first = latest = null;
        roundHand = Empty;
        landlordCards = [];
        flips.Reset();
        foreach (var person in persons.Values) person.ClearAll();
    }

    /// <summary>
    /// Jokers and the self seat's extra cards stay recognized, with the platform's gray levels
    /// and colour handling.
    /// </summary>
    private Dictionary<string, string> Configuration()
    {
        var platform = rules.Platform;
        var configuration = new Dictionary<string, string>
        {
            ["king"] = "1",
            ["selfMoreCard"] = "1",
            ["isblackRed"] = platform.IsblackRed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["isblueGreenBg"] = platform.IsblueGreenBg.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (platform.Graysets > 0) configuration["grays"] = platform.Graysets.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return configuration;
    }
}

/*
 * Classifies a played combination by turning its card counts into a digit string and looking that
 * string up in a pattern table, then checks the hand against the rule for that combination type.
 * Dou answers for the landlord with flags only. Pao answers for a peasant and also gathers the
 * plays that would beat the combination, returning the play itself when it is the only one. Both
 * methods share the validation, run, bomb and rocket helpers and the pattern tables, which the
 * static constructor extends with runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorreRio.App.AI
{
    /// <summary>
    /// Rule-based agents that judge whether a hand can answer a played combination.
    /// </summary>
    public static class AlphaCardAgents
    {
        // Card values run from 3 to 17; 16 and 17 are the jokers.
        // A play is identified by the counts of its cards, sorted by count and then card, descending.
        //   100 single, 102 rocket, 200 pair
        //   300-320 trips and planes, with or without kickers
        //   400 bomb, 401-405 four with kickers
        //   105-116 single runs, 202-210 pair runs

        private static int _Count(IReadOnlyDictionary<int, int> d, int k)
            => d.GetValueOrDefault(k);
        private static bool _IsValid(IReadOnlyDictionary<int, int> d, bool allowEmpty, int maxCards, bool isLandlord)
        {
            // An empty map passes only when allowEmpty is set; Dou and Pao allow this for the hand
            // but not for the played cards.
            if (allowEmpty || d.Count > 0)
            {
                // Each card must lie in 3..17 with a count from 1 to 4, and jokers 16 and 17 are
                // capped at one, so {16:2} fails here.
                if (d.All(h => h.Key >= 3 && h.Key <= 17 && h.Value > 0 && h.Value <= (h.Key >= 16 ? 1 : 4)))
                {
                    // The whole map must fit within maxCards, which is 20 for the landlord and 16
                    // for a peasant.
                    return d.Values.Sum() <= maxCards;
                }
            }
            return false;
        }
        private static bool _IsConsecutive(int[] keys, int length)
        {
            // Keys arrive in descending order, so only the first length keys must step down by
            // exactly one. Keys 7,6,5 pass with length 3 and 7,5,4 fail; a length of 1 passes for
            // any non-empty array.
            return length > 0 && keys.Length >= length && Enumerable.Range(0, length - 1).All(h => keys[h] - keys[h + 1] == 1);
        }
        private static bool _HasBomb(IReadOnlyDictionary<int, int> b)
        {
            // _IsValid caps counts at four, so this exact test agrees with the >= 4 test in
            // _Bombs.
            return b.Values.Any(h => h == 4);
        }
        private static bool _HasRocket(IReadOnlyDictionary<int, int> b)
        {
            return b.ContainsKey(16) && b.ContainsKey(17);
        }
        private static List<IReadOnlyDictionary<int, int>> _Bombs(IReadOnlyDictionary<int, int> hand)
        {
            // Each bomb becomes its own one-entry map, lowest card first. For example, {9:4, 5:4,
            // 7:2} yields {5:4} and then {9:4}.
            return hand.Where(h => h.Value >= 4)
                .OrderBy(h => h.Key)
                .Select(h => (IReadOnlyDictionary<int, int>)new Dictionary<int, int> { { h.Key, h.Value } })
                .ToList();
        }
        /// <summary>
        /// The first flag false marks input that fails validation or matches no pattern.
        /// </summary>
        private static readonly AlphaCardResult _Invalid = new AlphaCardResult(false, false, null);
        /// <summary>
        /// Valid play that the hand cannot beat; Pao returns this when it finds no options.
        /// </summary>
        private static readonly AlphaCardResult _More = new AlphaCardResult(true, false, null);
        /// <summary>
        /// Valid and beatable with no play attached, used when a bomb or rocket answers anything or
        /// when Pao finds several options.
        /// </summary>
        private static readonly AlphaCardResult _MoreOptimal = new AlphaCardResult(true, true, null);
        /// <summary>
        /// Dizhu (landlord) agent.
        /// </summary>
        public static AlphaCardResult Dou(
            IReadOnlyDictionary<int, int> output,
            IReadOnlyDictionary<int, int> hand)
        {
            // Both maps must pass _IsValid first; keys[0] below relies on output being non-empty.
            if (!_IsValid(output, false, 20, true) || !_IsValid(hand, true, 20, true))
            {
                return _Invalid;
            }
            // Get sorted counter pairs (by value desc, then key desc)
            var sorted = output.OrderByDescending(h => h.Value).ThenByDescending(h => h.Key).ToArray();
            // Convert to key pattern (counts)
            int cardType;
            // Output {5:3, 9:1} sorts to (5,3),(9,1), which gives "31" and type 301. Any pattern
            // missing from _Dou is rejected.
            if (!_Dou.TryGetValue(string.Concat(sorted.Select(h => h.Value)), out cardType))
            {
                return _Invalid;
            }
            var keys = sorted.Select(h => h.Key).ToArray();
            // Sorting by count and then by card makes offset the highest card of the main group:
            // the top of a run, or the highest trip of a plane.
            var offset = keys[0];
            // Pattern "11" (type 102) matches any two distinct single cards, so that branch
            // accepts it only for 17 with 16 and always reports the second flag false.
            if (cardType == 100)
            {
                // Single card
                bool hasCardToBeat = _HasBomb(hand) || hand.Keys.Any(h => h > offset);
                // A single is beaten by any higher card in the hand, jokers included, or by any
                // bomb.
                return new AlphaCardResult(true, hasCardToBeat, null);
            }
            else if (cardType == 102)
            {
                // Rocket
                return new AlphaCardResult(keys[0] == 17 && keys[1] == 16, false, null);
            }
            else if ((cardType >= 105 && cardType <= 116) || (cardType >= 203 && cardType <= 210))
            {
                // Sequence or pair sequence
                if (!_IsConsecutive(keys, keys.Length))
                {
                    // Runs must be unbroken; keys 9,8,6,5,4 give pattern "11111" but fail here.
                    return _Invalid;
                }
                // A bomb or rocket beats any run, so the window search is skipped.
                if (_HasBomb(hand) || _HasRocket(hand))
                {
                    return _MoreOptimal;
                }
                int width = cardType < 200 ? 1 : 2; // 1 for singles, 2 for pairs
                // Every top card from offset+1 up to 14 is tried with a window of the same length
                // ending there. For a run 3..7, offset is 7 and tops 8..14 are tried; top 8 needs
                // width copies of each card from 4 to 8.
                bool hasHigherSequence =
                    (offset < 14 && Enumerable.Range(offset + 1, 14 - offset)
                        .Any(h => Enumerable.Range(h - keys.Length + 1, keys.Length).All(x => _Count(hand, x) >= width)));
                return new AlphaCardResult(true, hasHigherSequence, null);
            }
            else if (cardType == 200)
            {
                // Pair
                return new AlphaCardResult(true, _HasBomb(hand) || _HasRocket(hand) || hand.Any(h => h.Key > offset && h.Value >= 2), null);
            }
            else if (cardType / 100 == 3)
            {
                // Trip family (300s)
                (int chain, int kickers, int pairs) triplet = cardType switch
                {
                    300 => (1, 0, 0),
                    301 => (1, 1, 0),
                    302 => (1, 0, 1),
                    303 => (2, 0, 0),
                    304 or 305 => (2, 2, 0),
                    306 => (2, 0, 2),
                    307 => (3, 0, 0),
                    308 or 310 => (3, 3, 0),
                    309 => (3, 0, 3),
                    311 => (4, 0, 0),
                    312 or 314 or 315 => (4, 4, 0),
                    313 => (4, 0, 4),
                    316 => (5, 0, 0),
                    317 or 318 or 319 => (5, 5, 0),
                    320 => (5, 0, 5),
                    _ => (0, 0, 0)
                };
                // Only the first chain keys, the trips, must be consecutive; the kicker keys after
                // them are not checked for order, and chain 0 from the fallback arm fails here.
                if (!_IsConsecutive(keys, triplet.chain))
                {
                    return _Invalid;
                }
                if (_HasBomb(hand) || _HasRocket(hand))
                {
                    return _MoreOptimal;
                }
                // A lone trip may be as high as 15, while a chained plane must end at 14.
                int top = triplet.chain == 1 ? 15 : 14;
                if (offset >= top)
                {
                    // No higher trip or plane exists, so the play stands; this test comes after
                    // the bomb and rocket test.
                    return _More;
                }
                // has larger trip, then check that it has enough cards to play after it
                bool hasLargerTrip = Enumerable.Range(offset + 1, top - offset)
                    .Any(h =>
                    {
                        // Each candidate h is the top of the chain. For type 303 with trips 6 and
                        // 5, offset is 6 and h=7 checks cards 6 and 7.
                        int start = h - triplet.chain + 1;
                        if (!Enumerable.Range(start, triplet.chain).All(x => _Count(hand, x) >= 3))
                        {
                            return false;
                        }
                        var rest = hand.Where(c => c.Key < start || c.Key > h).ToArray();
                        // Kickers come only from cards outside the chain. Their total must reach
                        // triplet.kickers, and the number of cards holding at least two must reach
                        // triplet.pairs. For output trips 7 and 6 of type 304, hand {8:3, 9:3,
                        // 4:1, 5:1} succeeds at h=9 because cards 4 and 5 supply two kickers.
                        return rest.Sum(c => c.Value) >= triplet.kickers && rest.Count(c => c.Value >= 2) >= triplet.pairs;
                    });
                return new AlphaCardResult(true, hasLargerTrip, null);
            }
            // A bomb is beaten only by a bomb of a higher card or by a rocket, while four with
            // kickers, including type 405, is beaten by any bomb or rocket.
            return cardType switch
            {
                // Bomb
                400 => new AlphaCardResult(true, hand.Any(h => h.Value >= 4 && h.Key > offset) || _HasRocket(hand), null),
                // Four with kickers
                401 or 402 or 403 or 405 => new AlphaCardResult(true, _HasBomb(hand) || _HasRocket(hand), null),
                _ => _Invalid
            };
        }
        /// <summary>
        /// Peasant agent.
        /// </summary>
        public static AlphaCardResult Pao(
            IReadOnlyDictionary<int, int> output,
            IReadOnlyDictionary<int, int> hand)
        {
            // A peasant's maps are capped at 16 cards instead of 20.
            if (!_IsValid(output, false, 16, false) || !_IsValid(hand, true, 16, false))
            {
                return _Invalid;
            }
            // Get sorted counter pairs (by value desc, then key desc)
            var sorted = output.OrderByDescending(h => h.Value).ThenByDescending(h => h.Key).ToArray();
            // Convert to key pattern (counts)
            int cardType;
            // _Pao has its own keys: for example, 301 is "311" here but "31" in _Dou. It has no
            // rocket entry, so two jokers played together are rejected.
            if (!_Pao.TryGetValue(string.Concat(sorted.Select(h => h.Value)), out cardType))
            {
                return _Invalid;
            }
            var keys = sorted.Select(h => h.Key).ToArray();
            int offset = keys[0];
            var options = new List<IReadOnlyDictionary<int, int>>();
            // Check if it's 100 (single) or 200 (pair)
            bool isSingleOrPair;
            if (cardType == 100 || cardType == 200)
            {
                isSingleOrPair = true;
            }
            else
            {
                isSingleOrPair = false;
            }
            if (isSingleOrPair)
            {
                // Singles and pairs build their options card by card instead of through _Bombs.
                int min_count = cardType == 100 ? 1 : 2; // 1 for single, 2 for pair
                // Find cards with enough count that are greater than offset
                foreach (var kvp in hand.OrderBy(h => h.Key))
                {
                    int card = kvp.Key;
                    int count = kvp.Value;
                    if (card > offset && count >= min_count)
                    {
                        // Each higher card with enough copies offers exactly min_count of it. Hand
                        // {5:1, 9:4} against a single 7 gives {9:1} and then {9:4}, so the result
                        // is _MoreOptimal.
                        options.Add(new Dictionary<int, int> { { card, min_count } });
                    }
                    // A bomb can always be played
                    if (count >= 4)
                    {
                        // Any four of a kind is listed whatever its rank, so one card can appear
                        // twice: once as a plain answer and once as a bomb.
                        options.Add(new Dictionary<int, int> { { card, count } });
                    }
                }
            }
            else if ((cardType >= 105 && cardType <= 116) || (cardType >= 202 && cardType <= 210))
            {
                // Sequence or pair sequence
                if (!_IsConsecutive(keys, keys.Length))
                {
                    return _Invalid;
                }
                // Bombs come first, so a hand with one bomb and no higher run yields that bomb as
                // the only option.
                options = _Bombs(hand);
                int width = cardType < 200 ? 1 : 2; // 1 for singles, 2 for pairs
                for (int high = offset + 1; high <= 14; high++)
                {
                    // This uses the same window as Dou: keys.Length cards ending at high, each
                    // needing width copies. Each match becomes an option that maps every card in
                    // it to width.
                    int[] run = Enumerable.Range(high - keys.Length + 1, keys.Length).ToArray();
                    if (run.All(x => _Count(hand, x) >= width))
                    {
                        // Create sequence counter
                        options.Add(run.ToDictionary(x => x, x => width));
                    }
                }
            }
            else if (cardType / 100 == 3)
            {
                // Trip family (300s)
                int chain = cardType switch
                {
                    300 or 301 or 302 => 1,
                    303 or 304 or 305 or 306 => 2,
                    307 or 308 or 309 or 310 or 311 => 3,
                    _ => 0
                };
                // Pao recognises planes of at most three trips, since 311 maps to chain 3 here.
                if (!_IsConsecutive(keys, chain))
                {
                    return _Invalid;
                }
                options = _Bombs(hand);
                for (int high = offset + 1; high <= 14; high++)
                {
                    // Only the trips are checked; kickers in the hand are not looked for.
                    if (Enumerable.Range(high - chain + 1, chain).All(x => _Count(hand, x) >= 3))
                    {
                        // When the play has at least as many cards as the hand, a copy of the
                        // whole hand becomes the option. Otherwise two empty maps are added, which
                        // alone push the count past one, so the result is _MoreOptimal.
                        if (output.Values.Sum() >= hand.Values.Sum())
                        {
                            options.Add(new Dictionary<int, int>(hand));
                        }
                        else
                        {
                            options.Add(new Dictionary<int, int>());
                            options.Add(new Dictionary<int, int>());
                        }
                    }
                }
            }
            else if (cardType == 400)
            {
                // Bomb
                options = _Bombs(hand).Where(b => b.Keys.Single() > offset).ToList();
            }
            else
            {
                // Four with kickers
                var quadTypes = new[] { 401, 402 };
                // Only types 401 and 402 are answered here; any other type reaching this branch is
                // rejected.
                if (quadTypes.Contains(cardType))
                {
                    foreach (var s in _Bombs(hand))
                    {
                        if (s.Keys.Single() > offset)
                        {
                            // Bombs come in ascending order, so the first bomb above offset ends
                            // the search at once. Lower bombs met before it are collected as
                            // options.
                            return _MoreOptimal;
                        }
                        options.Add(s);
                    }
                }
                else
                {
                    return _Invalid;
                }
            }
            // The option count decides the verdict: none means the play stands, exactly one is
            // returned as the play to make, and more give _MoreOptimal. For example, hand {9:4}
            // against a bomb of 7 returns {9:4}.
            return options.Count switch
            {
                0 => _More,
                1 => new AlphaCardResult(true, true, options[0]),
                _ => _MoreOptimal
            };
        }
        /// <summary>
        /// Keyed by the count string that Dou builds. Runs are added by the static constructor.
        /// </summary>
        private static readonly Dictionary<string, int> _Dou = new Dictionary<string, int>
        {
            // Basic types
            ["1"] = 100, // Single
            ["11"] = 102, // Rocket
            ["2"] = 200, // Pair
            // Trips and plane with wings
            ["3"] = 300,
            ["31"] = 301, ["32"] = 302,
            ["33"] = 303, ["3311"] = 304, ["332"] = 305, ["3322"] = 306,
            ["333"] = 307, ["333111"] = 308, ["333222"] = 309,
            ["33321"] = 310, ["3333"] = 311, ["33331111"] = 312, ["33332222"] = 313,
            ["333322"] = 314, ["3333211"] = 315,
            ["33333"] = 316, ["3333311111"] = 317, ["333332111"] = 318,
            ["33333221"] = 319, ["3333322222"] = 320,
            // Quad family
            ["4"] = 400, ["411"] = 401, ["42"] = 402, ["422"] = 403, ["44"] = 405,
        };
        /// <summary>
        /// Some keys differ from _Dou: "333222" is 311 here but 309 there, and "32" is the only key
        /// with a pair kicker.
        /// </summary>
        private static readonly Dictionary<string, int> _Pao = new Dictionary<string, int>
        {
            // Basic types (no rocket for peasants)
            ["1"] = 100, ["2"] = 200, ["3"] = 300,
            // Trips and plane with wings
            ["311"] = 301, ["32"] = 302,
            ["33"] = 303, ["331111"] = 304, ["33211"] = 305, ["3322"] = 306,
            ["333"] = 307, ["333111111"] = 308, ["3332211"] = 309,
            ["33321111"] = 310, ["333222"] = 311,
            // Quad family
            ["4"] = 400, ["4111"] = 401, ["421"] = 402,
        };
        /// <summary>
        /// Static field initializers run before this body, so both tables exist when runs are
        /// added. A run of n single cards is n ones with type 100+n, so "11111" is 105.
        /// </summary>
        static AlphaCardAgents()
        {
            // Add single sequences of length 5 to 16
            for (int n = 5; n <= 16; n++)
            {
                _Dou[new string('1', n)] = 100 + n;
                _Pao[new string('1', n)] = 100 + n;
            }
            // Add pair sequences of length 3 to 10
            for (int n = 3; n <= 10; n++)
            {
                // Landlord pair runs start at three pairs, so "222" is 203 and two pairs alone
                // match no landlord pattern.
                _Dou[new string('2', n)] = 200 + n;
            }
            // Pao pair sequences of length 2 to 8
            for (int n = 2; n <= 8; n++)
            {
                // Peasant pair runs start at two pairs, so "22" is 202, and they stop at eight.
                _Pao[new string('2', n)] = 200 + n;
            }
        }
    }
}

/*
 * Threshold rules that check recognized card counts against a reference; each strategy takes the
 * same seven integers and returns a CardComparison.Result. primaryA/primaryB and
 * secondaryA/secondaryB are two reference pairs: both pairs feed the exact-match test, and the
 * minimum of secondaryA and secondaryB also selects a threshold tier. playGameType chooses one
 * branch for 0 (for 0 and 1 from Strategy03 on) and another for every other value. A pass returns
 * the exact-match flag plus true, true; a failure returns false, false and a separate test on
 * primaryCount. The methods are pure and stateless, so they may be called in any order.
 */
using System;

namespace DorreRio.App.Recognition;

internal static class DorreRioCheckStrategies
{
    /// <summary>
    /// With playGameType 0 only primaryCount is tested, and with any other value only
    /// secondaryCount is tested; one card of that kind is enough. Example: playGameType 2,
    /// primaryCount 0, secondaryCount 1 passes, while playGameType 0 with the same counts fails and
    /// returns all false.
    /// </summary>
    internal static CardComparison.Result Strategy01(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        // True only when each observed count equals both reference values of its pair, e.g.
        // primaryCount 2 with primaryA 2 and primaryB 2, and secondaryCount 1 with secondaryA 1
        // and secondaryB 1. Every strategy opens with this same test and reports it only on
        // passing paths.
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        // Only 0 takes the primary branch here, so playGameType 1 is tested on secondary cards,
        // unlike the later strategies that group 0 with 1.
        if (playGameType == 0)
        {
            if (primaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // In this strategy a failure never sets the third flag.
        return new CardComparison.Result(false, false, false);
    }

    /// <summary>
    /// Passes in exactly the same cases as Strategy01; only the failure result differs.
    /// </summary>
    internal static CardComparison.Result Strategy02(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        if (playGameType == 0)
        {
            if (primaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // On failure the third flag still reports whether any primary card was seen: playGameType
        // 3 with primaryCount 2 and secondaryCount 0 yields false, false, true.
        return new CardComparison.Result(false, false, primaryCount >= 1);
    }

    /// <summary>
    /// Needs exactly two primary cards, so 1 or 3 fail. When both secondary references are at least
    /// 2, at least one secondary card is also required; both playGameType branches apply the same
    /// test, so the game type does not change the outcome.
    /// </summary>
    internal static CardComparison.Result Strategy03(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        // Example: secondaryA 3 and secondaryB 1 give a minimum of 1, so only primaryCount == 2 is
        // checked and secondaryCount 0 still passes.
        if (Math.Min(secondaryA, secondaryB) >= 2)
        {
            if (playGameType == 0 || playGameType == 1)
            {
                if (primaryCount == 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount == 2 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount == 2)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // primaryCount 3 fails the equality tests but still sets the third flag, and so does 1.
        return new CardComparison.Result(false, false, primaryCount >= 1);
    }

    /// <summary>
    /// Passes in exactly the same cases as Strategy03; only the threshold for the failure flag
    /// differs.
    /// </summary>
    internal static CardComparison.Result Strategy04(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        if (Math.Min(secondaryA, secondaryB) >= 2)
        {
            if (playGameType == 0 || playGameType == 1)
            {
                if (primaryCount == 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount == 2 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount == 2)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // Here the third flag needs two primary cards, so primaryCount 1 gives all false while 3
        // gives false, false, true.
        return new CardComparison.Result(false, false, primaryCount >= 2);
    }

    /// <summary>
    /// For game types 0 and 1, at least two primary cards are needed, plus one secondary card when
    /// the secondary minimum is exactly 2 or 3. For other types, at least three primary cards are
    /// needed, plus two secondary cards at minimum 3 or one at minimum 2.
    /// </summary>
    internal static CardComparison.Result Strategy05(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        // The tiers compare with ==, so a minimum of 4 or more falls to the last else branch
        // together with 0 and 1: for playGameType 2, secondaryA 4 and secondaryB 5, primaryCount 3
        // with secondaryCount 0 passes.
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum == 3)
            {
                if (primaryCount >= 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (secondaryMinimum == 2)
            {
                if (primaryCount >= 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 3)
        {
            if (primaryCount >= 3 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 2)
        {
            if (primaryCount >= 3 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 3)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // For game types other than 0 and 1, a primaryCount of 2 fails but still sets the third
        // flag.
        return new CardComparison.Result(false, false, primaryCount >= 2);
    }

    /// <summary>
    /// Same tiers, thresholds and failure result as Strategy05.
    /// </summary>
    internal static CardComparison.Result Strategy06(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum == 3)
            {
                if (primaryCount >= 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (secondaryMinimum == 2)
            {
                if (primaryCount >= 2 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 3)
        {
            if (primaryCount >= 3 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 2)
        {
            if (primaryCount >= 3 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 3)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 2);
    }

    /// <summary>
    /// These tiers use &gt;= 3, so large minimums stay in the top tier. Game types 0 and 1 need
    /// three primary cards, plus one secondary card when the minimum is 2 or more. Other types need
    /// three primary and two secondary cards at 3 or more, three and one at 2, and four primary
    /// cards with no secondary requirement below 2.
    /// </summary>
    internal static CardComparison.Result Strategy07(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 3)
            {
                if (primaryCount >= 3 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (secondaryMinimum == 2)
            {
                if (primaryCount >= 3 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 3)
        {
            if (primaryCount >= 3 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 2)
        {
            if (primaryCount >= 3 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 4)
        {
            // This lowest tier asks for more primary cards than the tiers above it: playGameType 2
            // with minimum 1 and primaryCount 3 fails, though the third flag is set.
            return new CardComparison.Result(exactMatch, true, true);
        }

        // The third flag needs three primary cards.
        return new CardComparison.Result(false, false, primaryCount >= 3);
    }

    /// <summary>
    /// Same rule and failure result as Strategy07.
    /// </summary>
    internal static CardComparison.Result Strategy08(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 3)
            {
                if (primaryCount >= 3 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (secondaryMinimum == 2)
            {
                if (primaryCount >= 3 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 3)
        {
            if (primaryCount >= 3 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum == 2)
        {
            if (primaryCount >= 3 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 4)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 3);
    }

    /// <summary>
    /// Every passing path needs at least four primary cards. Game types 0 and 1 add one secondary
    /// card only when the minimum is 4 or more. Other types add three secondary cards at 4 or more,
    /// one at 2 or 3, and none below 2.
    /// </summary>
    internal static CardComparison.Result Strategy09(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            // Example: playGameType 1, minimum 4, primaryCount 4, secondaryCount 0 fails, while a
            // minimum of 3 with the same counts passes.
            if (secondaryMinimum >= 4)
            {
                if (primaryCount >= 4 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 4 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 2)
        {
            if (primaryCount >= 4 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 4)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // The third flag is set from three primary cards, one fewer than any pass requires.
        return new CardComparison.Result(false, false, primaryCount >= 3);
    }

    /// <summary>
    /// Same rule and failure result as Strategy09.
    /// </summary>
    internal static CardComparison.Result Strategy10(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 4)
            {
                if (primaryCount >= 4 && secondaryCount >= 1)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 4 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 2)
        {
            if (primaryCount >= 4 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 4)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 3);
    }

    /// <summary>
    /// Every passing path needs five primary cards. Game types 0 and 1 always need a secondary
    /// card: two when the minimum is 5 or more, otherwise one, even when both secondary references
    /// are 0. Other types need three secondary cards at 5 or more, one at 2 to 4, and none below 2.
    /// </summary>
    internal static CardComparison.Result Strategy11(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            // Example: playGameType 0, secondaryA 5, secondaryB 6, primaryCount 5, secondaryCount
            // 1 fails and returns false, false, true.
            if (secondaryMinimum >= 5)
            {
                if (primaryCount >= 5 && secondaryCount >= 2)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 5 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 5)
        {
            if (primaryCount >= 5 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 2)
        {
            if (primaryCount >= 5 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 5)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // The third flag needs four primary cards.
        return new CardComparison.Result(false, false, primaryCount >= 4);
    }

    /// <summary>
    /// Same rule and failure result as Strategy11.
    /// </summary>
    internal static CardComparison.Result Strategy12(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 5)
            {
                if (primaryCount >= 5 && secondaryCount >= 2)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 5 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 5)
        {
            if (primaryCount >= 5 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 2)
        {
            if (primaryCount >= 5 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 5)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 4);
    }

    /// <summary>
    /// Every passing path needs six primary cards and at least one secondary card. Game types 0 and
    /// 1 need three secondary cards when the minimum is 6 or more. Other types need three at 6 or
    /// more, two at 4 or 5, and one otherwise. Example: playGameType 2, minimum 5, primaryCount 6,
    /// secondaryCount 1 fails but sets the third flag.
    /// </summary>
    internal static CardComparison.Result Strategy13(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 6)
            {
                if (primaryCount >= 6 && secondaryCount >= 3)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 6 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 6)
        {
            if (primaryCount >= 6 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 6 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 6 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        // The third flag needs five primary cards.
        return new CardComparison.Result(false, false, primaryCount >= 5);
    }

    /// <summary>
    /// Matches Strategy13 except that game types 0 and 1 need only two secondary cards when the
    /// minimum is 6 or more.
    /// </summary>
    internal static CardComparison.Result Strategy14(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 6)
            {
                if (primaryCount >= 6 && secondaryCount >= 2)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 6 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 6)
        {
            if (primaryCount >= 6 && secondaryCount >= 3)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 6 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 6 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 5);
    }

    /// <summary>
    /// Every passing path needs seven primary cards and at least one secondary card. At a minimum
    /// of 6 or more, game types 0 and 1 need three secondary cards and other types need four; other
    /// types also need two at a minimum of 4 or 5. The third flag is set from six primary cards.
    /// </summary>
    internal static CardComparison.Result Strategy15(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 6)
            {
                if (primaryCount >= 7 && secondaryCount >= 3)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 7 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 6)
        {
            if (primaryCount >= 7 && secondaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 7 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 7 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 6);
    }

    /// <summary>
    /// Same rule and failure result as Strategy15.
    /// </summary>
    internal static CardComparison.Result Strategy16(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 6)
            {
                if (primaryCount >= 7 && secondaryCount >= 3)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 7 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 6)
        {
            if (primaryCount >= 7 && secondaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 7 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 7 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 6);
    }

    /// <summary>
    /// Every passing path needs eight primary cards and at least one secondary card. The top tier
    /// starts at a minimum of 7, where game types 0 and 1 need three secondary cards and other
    /// types need four; other types also need two at a minimum of 4 to 6. Example: playGameType 2,
    /// secondaryA 7, secondaryB 9, primaryCount 8, secondaryCount 3 fails with false, false, true.
    /// </summary>
    internal static CardComparison.Result Strategy17(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 7)
            {
                if (primaryCount >= 8 && secondaryCount >= 3)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 8 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 7)
        {
            if (primaryCount >= 8 && secondaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 8 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 8 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 7);
    }

    /// <summary>
    /// Same tiers as Strategy17, but nine primary cards are needed instead of eight, and the third
    /// flag is set from eight.
    /// </summary>
    internal static CardComparison.Result Strategy18(int primaryA, int primaryB, int secondaryA, int secondaryB, int primaryCount, int secondaryCount, int playGameType)
    {
        bool exactMatch = primaryCount == primaryA && primaryCount == primaryB && secondaryCount == secondaryA && secondaryCount == secondaryB;
        int secondaryMinimum = Math.Min(secondaryA, secondaryB);
        if (playGameType == 0 || playGameType == 1)
        {
            if (secondaryMinimum >= 7)
            {
                if (primaryCount >= 9 && secondaryCount >= 3)
                {
                    return new CardComparison.Result(exactMatch, true, true);
                }
            }
            else if (primaryCount >= 9 && secondaryCount >= 1)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 7)
        {
            if (primaryCount >= 9 && secondaryCount >= 4)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (secondaryMinimum >= 4)
        {
            if (primaryCount >= 9 && secondaryCount >= 2)
            {
                return new CardComparison.Result(exactMatch, true, true);
            }
        }
        else if (primaryCount >= 9 && secondaryCount >= 1)
        {
            return new CardComparison.Result(exactMatch, true, true);
        }

        return new CardComparison.Result(false, false, primaryCount >= 8);
    }
}

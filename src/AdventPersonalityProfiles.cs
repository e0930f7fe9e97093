/*
 * Turns character ids into personality-driven expressions and their blend weights. Character picks
 * the first known id found in a name. Select swaps a Neutral expression for one personality
 * expression, chosen by a fixed priority over AdventPersonalitySignals. Weights serves the nine
 * personality states from a cache built at type load, with "" as the fallback id, and hands every
 * other state to AdventExpressionProfiles.
 */
using System;
using System.Collections.Generic;

namespace AdventSuit
{
    public static class AdventPersonalityProfiles
    {
        /// <summary>
        /// Order matters to Character, which returns the first id found as a substring.
        /// </summary>
        public static readonly string[] Ids =
        {
            "ShioriNovella", "KosekiBijou", "NerissaRavencroft",
            "FuwawaAbyssgard", "MococoAbyssgard", "CeciliaImmergreen",
            "RaoraPanthera", "ElizabethRoseBloodflame", "GigiMurin"
        };

        /// <summary>
        /// Built once at type load, so Weights never allocates; each id maps to nine rows indexed
        /// by expression value minus Curious.
        /// </summary>
        static readonly Dictionary<string, AdventExpressionWeight[][]> cached = BuildCache();

        static Dictionary<string, AdventExpressionWeight[][]> BuildCache()
        {
            var result = new Dictionary<string, AdventExpressionWeight[][]>(StringComparer.Ordinal);
            // The "" entry holds the default rows used by Weights for unknown or null ids.
            Add("", result);
            foreach (string id in Ids) Add(id, result);
            return result;
        }

        static void Add(
            string id, Dictionary<string, AdventExpressionWeight[][]> result)
        {
            // Row i is built for enum value 13 + i, and Weights reads it as state minus Curious.
            // The two agree only when Curious has the value 13 and the nine rows run through
            // ShipCelebrate.
            AdventExpressionWeight[][] rows = new AdventExpressionWeight[9][];
            for (int index = 0; index < rows.Length; index++)
                rows[index] = BuildWeights(id, (AdventExpression)(13 + index));
            result.Add(id, rows);
        }

        /// <summary>
        /// B, E and M differ only in the two boolean flags passed: B passes neither, E the first
        /// and M the second.
        /// </summary>
        static AdventExpressionWeight B(string source, float weight)
        {
            return new AdventExpressionWeight(source, weight, false, false);
        }

        static AdventExpressionWeight E(string source, float weight)
        {
            return new AdventExpressionWeight(source, weight, true, false);
        }

        static AdventExpressionWeight M(string source, float weight)
        {
            return new AdventExpressionWeight(source, weight, false, true);
        }

        /// <summary>
        /// Ordinal, case-sensitive substring search; for example "Suit_KosekiBijou_Alt" yields
        /// "KosekiBijou", and no match yields "".
        /// </summary>
        public static string Character(string name)
        {
            foreach (string id in Ids)
                if (name.IndexOf(id, StringComparison.Ordinal) >= 0) return id;
            return "";
        }

        public static AdventExpression Select(
            string id, AdventExpression original, AdventPersonalitySignals context)
        {
            // Only a Neutral expression is replaced, and never for GigiMurin. Stunned,
            // FriendCritical, ShipPile and Music apply to all characters in that order, ahead of
            // any character-specific cue.
            if (id == "GigiMurin" || original != AdventExpression.Neutral)
                return original;
            if (context.Stunned) return AdventExpression.Startled;
            if (context.FriendCritical) return AdventExpression.Protective;
            if (context.ShipPile) return AdventExpression.ShipCelebrate;
            if (context.Music) return AdventExpression.Musical;
            if ((context.Book && (id == "ShioriNovella" || id == "CeciliaImmergreen"))
                || (context.InterestingScrap && id == "ShioriNovella"))
                return AdventExpression.Curious;
            // Raora holding food while seated gets FoodDelight, because this check comes before
            // Relaxed.
            if (context.Food && id == "RaoraPanthera") return AdventExpression.FoodDelight;
            // Seated gives Relaxed for every character that reaches this check.
            if ((context.Food && id == "CeciliaImmergreen") || context.Seated)
                return AdventExpression.Relaxed;
            if ((context.Toy && (id == "KosekiBijou" || id == "MococoAbyssgard"))
                || (context.FriendVisible && id == "CeciliaImmergreen"))
                return AdventExpression.Playful;
            if (context.Weapon && id == "ElizabethRoseBloodflame")
                return AdventExpression.Determined;
            // Raora's FriendVisible is checked after all other cues, so it loses to food, a seat
            // or the shared signals.
            if (context.FriendVisible && id == "RaoraPanthera")
                return AdventExpression.Playful;
            return original;
        }

        public static AdventExpressionWeight[] Weights(
            string id, AdventExpression state)
        {
            // States outside the personality range use the shared table; inside it, index is state
            // minus Curious, so Curious maps to row 0.
            if (state < AdventExpression.Curious || state > AdventExpression.ShipCelebrate)
                return AdventExpressionProfiles.Weights(state);
            AdventExpressionWeight[][] rows;
            // Unknown or null ids fall back to the "" rows.
            if (!cached.TryGetValue(id ?? "", out rows)) rows = cached[""];
            return rows[state - AdventExpression.Curious];
        }

        /// <summary>
        /// Each state uses shared shapes, with a few weights tuned per id; states outside the set
        /// go to the shared profiles.
        /// </summary>
        static AdventExpressionWeight[] BuildWeights(
            string id, AdventExpression state)
        {
            switch (state)
            {
            case AdventExpression.Curious:
                return new[] { B("brow_up", .45f), E("surprise", .32f), M("o", .18f) };
            case AdventExpression.Relaxed:
                return new[] {
                    B("happy_brows", .23f),
                    E("smile_eyes", id == "MococoAbyssgard" ? .40f : .32f),
                    M("smile", .35f) };
            case AdventExpression.Startled:
                return new[] {
                    B("worry", .6f), B("brow_up", .3f),
                    E("surprise", .95f), M("triangle", .8f) };
            case AdventExpression.Musical:
                return new[] {
                    B("happy_brows", .6f),
                    E("smile_eyes", id == "NerissaRavencroft" ? .65f : .8f),
                    M("laugh", id == "ElizabethRoseBloodflame" ? .9f : .8f) };
            case AdventExpression.Protective:
                return new[] {
                    B("worry", id == "ElizabethRoseBloodflame" ? .6f : .85f),
                    B("serious", .3f), E("focus", .35f), M("triangle", .3f) };
            case AdventExpression.Playful:
                return new[] {
                    B("happy_brows", .4f),
                    E("focus", id == "CeciliaImmergreen" ? .45f : .25f),
                    M("smile", .95f) };
            case AdventExpression.FoodDelight:
                return new[] { B("happy_brows", .7f), E("smile_eyes", .75f), M("laugh", .7f) };
            case AdventExpression.Determined:
                return new[] { B("serious", .8f), E("focus", .75f), M("clench", .35f) };
            case AdventExpression.ShipCelebrate:
                return new[] { B("happy_brows", .6f), E("surprise", .35f), M("laugh", .8f) };
            default:
                return AdventExpressionProfiles.Weights(state);
            }
        }
    }
}

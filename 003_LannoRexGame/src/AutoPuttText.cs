using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>The auto-putt prompt, and the wording referring to the mode. One
    /// place: a miss, a hole and the settings screen must not drift apart.</summary>
    public static class AutoPuttText
    {
        public const string Separator = "   ·   ";

        /// <summary>The mode's name as titles show it.</summary>
        public const string Title = "Auto-putt";
        public const string Label = "AUTO-PUTT";

        /// <summary>The note shown where the mode can be chosen.</summary>
        public const string NotSaved = "Rounds with auto-putts are not saved.";

        private static string Upper(Func<int, string> nameOf, int player)
        {
            string name = nameOf?.Invoke(player);
            // With no name, players are numbered from 1 for display, so index 0 reads "PLAYER 1".
            return string.IsNullOrWhiteSpace(name)
                ? "PLAYER " + (player + 1).ToString(CultureInfo.InvariantCulture)
                : name.Trim().ToUpperInvariant();
        }

        /// <summary>The scoring name of the finish. Everything past a triple
        /// bogey is given as the stroke count.</summary>
        public static string ForScore(int strokes, int par)
        {
            // The case labels run from three under par to three over; anything outside that,
            // including four or more under, is given as the bare stroke count, for example 8
            // strokes on a par 4 reads "FOR 8".
            switch (strokes - par)
            {
                case -3: return "FOR ALBATROSS";
                case -2: return "FOR EAGLE";
                case -1: return "FOR BIRDIE";
                case 0: return "FOR PAR";
                case 1: return "FOR BOGEY";
                case 2: return "FOR DOUBLE BOGEY";
                case 3: return "FOR TRIPLE BOGEY";
                default: return "FOR " + strokes.ToString(CultureInfo.InvariantCulture);
            }
        }

        // --------------------------------------------------------- the screen --

        /// <summary>The card before the putt: whose, and what holing it means.</summary>
        public static string Before(string name, string length, int strokesIfHoled, int par)
        {
            // The length is used as given; a null length leaves only the space before the score.
            var verb = length + " " + ForScore(strokesIfHoled, par);
            return string.IsNullOrWhiteSpace(name)
                ? verb
                : name.Trim().ToUpperInvariant() + Separator + verb;
        }

        /// <summary>Holed it.</summary>
        public static string Holed(string length, int strokes) =>
            "AUTO-PUTT FROM " + length + Separator + "IN FOR " +
            strokes.ToString(CultureInfo.InvariantCulture);

        /// <summary>Holed it. The unstruck stroke is the gimme, counted.</summary>
        public static string HoledAfterGimme(string length, int strokes) =>
            "AUTO-PUTT FROM " + length + ", THEN A GIMME" + Separator + "IN FOR " +
            strokes.ToString(CultureInfo.InvariantCulture);

        /// <summary>Missed, with the captured stroke still on.</summary>
        public static string Missed(string length, string left) =>
            "MISSED FROM " + length + Separator + left + " LEFT";

        /// <summary>The warning on the card when auto-putt was used: the round,
        /// or the rounds of the players who used it, are not saved.</summary>
        public static string CardNote(IReadOnlyList<int> players,
            Func<int, string> nameOf, bool alone)
        {
            if (players == null || players.Count == 0) return string.Empty;
            // On a solo round no names are needed; the list only has to be non-empty.
            if (alone) return "THIS ROUND USED AUTO-PUTT, SO IT IS NOT SAVED.";
            var names = new List<string>(players.Count);
            foreach (int player in players) names.Add(Upper(nameOf, player));
            // One player is named twice for the possessive; two or more are joined by Listed, for
            // example "A, B AND C USED AUTO-PUTT…".
            return names.Count == 1
                ? names[0] + " USED AUTO-PUTT, SO " + names[0] + "'S ROUND IS NOT SAVED."
                : Listed(names, "AND") + " USED AUTO-PUTT, SO THEIR ROUNDS ARE NOT SAVED.";
        }

        /// <summary>What the picker says under a player, having taken one.</summary>
        public static string PlayersNote(AutoPutt choice, string name, double handicap)
        {
            string who = string.IsNullOrWhiteSpace(name) ? "This player" : name.Trim();
            switch (choice)
            {
                case AutoPutt.Off:
                    return who + " putts every ball into the hole. No putts are given.";
                case AutoPutt.BySkill:
                    return "Once " + who + "'s ball is on the green, each putt drops "
                        + "as often as it would for " + Golfer(handicap) + ". Rounds with "
                        + "auto-putts are not saved, and Tour Week and matches have no auto-putt.";
                default:
                    // Any choice other than Holes and Automatic gets the gimme wording.
                    return "Putts inside the gimme distance in SETTINGS are given to " + who
                        + ". The rest are putted.";
            }
        }

        /// <summary>The same decision, said about each player together, with the
        /// warning that their rounds are not saved.</summary>
        public static string TeePickerNote(IReadOnlyList<string> names)
            => TeePickerNote(names, true);

        /// <summary>The note, with the warning that the rounds are not saved only
        /// where <paramref name="roundsKept"/> is true.</summary>
        public static string TeePickerNote(IReadOnlyList<string> names, bool roundsKept)
        {
            if (names == null || names.Count == 0) return string.Empty;
            var quoted = new List<string>(names.Count);
            foreach (string raw in names)
                quoted.Add(string.IsNullOrWhiteSpace(raw) ? "A player" : raw.Trim());
            // Each sentence opens with a space because it is appended to other picker text.
            if (quoted.Count == 1)
                return roundsKept
                    ? " " + quoted[0] + "'s putts are auto-putted by skill, "
                      + "so " + quoted[0] + "'s round will not be saved."
                    : " " + quoted[0] + "'s putts are auto-putted by skill.";
            var possessive = new List<string>(quoted.Count);
            foreach (string n in quoted) possessive.Add(n + "'s");
            return roundsKept
                ? " " + Listed(possessive, "and") + " putts are auto-putted by skill, "
                  + "so their rounds will not be saved."
                : " " + Listed(possessive, "and") + " putts are auto-putted by skill.";
        }

        private static string Listed(List<string> items, string and)
        {
            // No items gives an empty string and one item is returned alone; only two or more get
            // the joining word, with no comma before it.
            if (items.Count <= 1) return items.Count == 1 ? items[0] : string.Empty;
            return string.Join(", ", items.GetRange(0, items.Count - 1))
                + " " + and + " " + items[items.Count - 1];
        }

        /// <summary>"a 12 handicap" (and "an 8 handicap"), or "a scratch golfer".</summary>
        public static string Golfer(double handicap)
        {
            // The handicap is clamped before wording, so the text matches the value the putting
            // uses.
            double clamped = NetScoring.Clamp(handicap);
            if (clamped == 0.0) return "a scratch golfer";
            double magnitude = Math.Abs(clamped);
            // Within 0.05 of a whole number it reads as whole, so 11.96 reads "12" and 8.5 reads
            // "8.5".
            bool whole = Math.Abs(magnitude - Math.Round(magnitude)) < 0.05;
            string text = whole
                ? Math.Round(magnitude).ToString("0", CultureInfo.InvariantCulture)
                : magnitude.ToString("0.0", CultureInfo.InvariantCulture);
            // A negative handicap is a plus handicap and reads "+3"; that text starts with "+", so
            // it always takes "a".
            if (clamped < 0.0) text = "+" + text;
            // 8, 11 and 18 are read with a leading vowel sound ("an 8…").
            bool vowel = text.StartsWith("8", StringComparison.Ordinal)
                || text == "11" || text == "18"
                || text.StartsWith("11.", StringComparison.Ordinal)
                || text.StartsWith("18.", StringComparison.Ordinal);
            return (vowel ? "an " : "a ") + text + " handicap";
        }
    }
}

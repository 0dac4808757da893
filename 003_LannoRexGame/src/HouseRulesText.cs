using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// The house rules, said on the scorecard so a player isn't playing by a
    /// rule they never heard of.
    public static class HouseRulesText
    {
        public const string Separator = "   ·   ";
        public const string PressAgain = "PRESS AGAIN";
        public const string MulligansTitle = "MULLIGANS";
        public const string MaxScoreTitle = "MAX SCORE";
        public const string OutOfBoundsTitle = "OUT OF BOUNDS";

        public static string PickedUpTitle(int strokes) => "PICKED UP · " + strokes.ToString(CultureInfo.InvariantCulture);

        public static string PickedUpDetail(MaxScoreRule rule, bool net)
        {
            switch (rule)
            {
                case MaxScoreRule.DoublePar: return "THE MAX SCORE IS DOUBLE PAR.";
                case MaxScoreRule.TripleBogey:
                    // The same rule is worded as a triple bogey when the round is not net.
                    return net ? "THE MAX SCORE IS A NET DOUBLE BOGEY." : "THE MAX SCORE IS A TRIPLE BOGEY.";
                default: return string.Empty;
            }
        }

        /// The rules in force, for the scorecard - empty when there are none.
        public static string RulesLine(Scorecard card)
        {
            // A null card or a card without house rules gives an empty line rather than a bare
            // "HOUSE RULES".
            if (card == null || !card.HasHouseRules) return string.Empty;
            var parts = new List<string>(3);
            // The rule's display name depends on whether the round is net.
            if (card.MaxScore != MaxScoreRule.Off) parts.Add("MAX SCORE " + HouseRules.Name(card.MaxScore, card.IsNet));
            if (card.Mulligans == MulliganRule.OnePerNine) parts.Add("ONE MULLIGAN PER NINE");
            else if (card.Mulligans == MulliganRule.Off) parts.Add("NO MULLIGANS");
            if (card.OutOfBounds == OutOfBoundsRule.FairwayDrop) parts.Add("OUT OF BOUNDS DROP (E-5)");
            return "HOUSE RULES   " + string.Join(Separator, parts);
        }

        /// "PICKED UP ON HOLES 3, 11 AND 18" - every hole any player picked up
        /// on.
        public static string PickedUpLine(Scorecard card, Func<int, string> nameOf)
        {
            return PickedUpLine(card, nameOf, RoundFormat.StrokePlay);
        }

        /// The same line for any round: a scramble, greensome or foursomes
        /// side picks up as the side, so the line names the sides then.
        public static string PickedUpLine(Scorecard card, Func<int, string> nameOf, RoundFormat format)
        {
            return HolesLine(card, nameOf, format, "PICKED UP", (player, hole) => card.PickedUpOn(player, hole));
        }

        /// "DROPPED NEAR THE FAIRWAY ON HOLES 3, 11 AND 18" - every hole where
        /// the out-of-bounds drop was taken in place of a stroke and distance,
        /// in the same shape as the pickup line.
        public static string FairwayDropLine(Scorecard card, Func<int, string> nameOf, RoundFormat format)
        {
            return HolesLine(card, nameOf, format, "DROPPED NEAR THE FAIRWAY",
                (player, hole) => card.FairwayDropsOn(player, hole) > 0);
        }

        private static string HolesLine(Scorecard card, Func<int, string> nameOf, RoundFormat format, string what,
            Func<int, int, bool> happenedOn)
        {
            if (card == null) return string.Empty;
            // When the format is not one where each player keeps their own score, the line groups
            // by side. Otherwise it walks players, and side is then a player index.
            var sides = RoundFormats.OwnScore(format) ? null : card.Teams;
            int sideCount = sides != null ? sides.SideCount : card.PlayerCount;
            var players = new List<string>(sideCount);
            for (int side = 0; side < sideCount; side++)
            {
                var holes = new List<string>();
                for (int hole = card.Holes.First; hole <= card.Holes.Last; hole++)
                {
                    bool on = sides != null ? SideHadOn(sides, side, hole, happenedOn) : happenedOn(side, hole);
                    // Holes are counted from 0 inside the card and shown counting from 1.
                    if (on) holes.Add((hole + 1).ToString(CultureInfo.InvariantCulture));
                }
                // Sides with no holes are left out entirely, and if every side is empty the result
                // is the empty string.
                if (holes.Count == 0) continue;
                // With only one side or player there is nobody to name. The first side with any
                // holes returns the whole line, as in "PICKED UP ON HOLE 4".
                if (sideCount == 1) return what + " ON " + (holes.Count == 1 ? "HOLE " : "HOLES ") + Listed(holes);
                // A side is named through its players, using the same fallback as a single player.
                // The 40 and " AND " go to NameOf unchanged.
                string who = sides != null ? sides.NameOf(side, p => Name(nameOf, p), 40, " AND ") : Name(nameOf, side);
                players.Add(who + " ON " + Listed(holes));
            }
            if (players.Count <= 0) return string.Empty;
            return what + "   " + string.Join(Separator, players);
        }

        // Either partner of a side doing it is the side doing it.
        private static bool SideHadOn(TeamSides sides, int side, int hole, Func<int, int, bool> happenedOn)
        {
            foreach (int player in sides.PlayersOf(side))
            {
                if (happenedOn(player, hole)) return true;
            }
            return false;
        }

        /// The question asked when a player tries to give a hole up.
        public static string ConcedeHoleQuestion(int holeNumber)
            => "CONCEDE HOLE " + holeNumber.ToString(CultureInfo.InvariantCulture) + "?";

        /// "CONCEDED   HOLE 2 TO PLAYER 1   ·   HOLE 17 TO PLAYER 2" - every hole
        /// any player conceded, named to the player who was given it.
        public static string ConcededLine(Scorecard card, Func<int, string> nameOf)
        {
            // Concessions are only worded for a two-player card, since the opponent is found by 1
            // - taker.
            if (card == null || card.PlayerCount != 2) return string.Empty;
            var parts = new List<string>();
            for (int hole = card.Holes.First; hole <= card.Holes.Last; hole++)
            {
                int taker = card.ConcededBy(hole);
                // ConcededBy gives the player who conceded, or a negative value when nobody did.
                // With exactly two players, 1 - taker names the other player as the one given the
                // hole.
                if (taker >= 0) parts.Add("HOLE " + (hole + 1).ToString(CultureInfo.InvariantCulture) + " TO " + Name(nameOf, 1 - taker));
            }

            return parts.Count > 0 ? "CONCEDED   " + string.Join(Separator, parts) : string.Empty;
        }

        /// The house rules said in full, for the scorecard's house rules panel.
        public static string Note(MulliganRule mulligans, MaxScoreRule maxScore, OutOfBoundsRule outOfBounds, bool net,
            RoundFormat format)
        {
            bool scramble = format == RoundFormat.Scramble;
            string note = Note(mulligans, maxScore, net, scramble);
            // A scramble never gets the drop sentence, even when the drop rule is on.
            if (scramble || outOfBounds != OutOfBoundsRule.FairwayDrop) return note;
            // In greensomes the wording limits the drop to after the tee shots. Every other format
            // gets the unqualified sentence.
            return note + (format == RoundFormat.AlternateShot
                ? " After the tee shots, a ball out of bounds may be dropped near the fairway for two penalty strokes instead of being played again (Local Rule E-5)."
                : " A ball out of bounds may be dropped near the fairway for two penalty strokes instead of being played again (Local Rule E-5).");
        }

        public static string Note(MulliganRule mulligans, MaxScoreRule maxScore, bool net, bool scramble)
        {
            string note = string.Empty;
            // Each sentence starts with a space so sentences can be appended, which leaves a
            // leading space on the finished note.
            if (mulligans == MulliganRule.OnePerNine) note += " Each player may take one mulligan on each nine.";
            else if (mulligans == MulliganRule.Off) note += " Every shot stands: there are no mulligans.";
            // Under a scramble the max-score sentence is left out, whatever the rule.
            if (!scramble) switch (maxScore)
                {
                    case MaxScoreRule.DoublePar:
                        note += " A player who can no longer score better than double par picks up, and the hole counts double par.";
                        break;
                    case MaxScoreRule.TripleBogey:
                        note += net
                            ? " A player who can no longer score better than a net double bogey picks up, and the hole counts that."
                            : " A player who can no longer score better than a triple bogey picks up, and the hole counts that.";
                        break;
                }

            return note;
        }

        private static string Name(Func<int, string> nameOf, int player)
        {
            string name = nameOf == null ? null : nameOf(player);
            // A null delegate, null name or blank name falls back to "PLAYER n" counting from 1.
            // Real names are trimmed and upper-cased to match the card's capitals.
            return string.IsNullOrWhiteSpace(name) ? "PLAYER " + (player + 1).ToString(CultureInfo.InvariantCulture) : name.Trim().ToUpperInvariant();
        }

        private static string Listed(List<string> items)
        {
            if (items.Count <= 1) return items.Count == 1 ? items[0] : string.Empty;
            // Three items read "3, 11 AND 18", two read "3 AND 11", and one is the item alone.
            return string.Join(", ", items.GetRange(0, items.Count - 1)) + " AND " + items[items.Count - 1];
        }
    }
}

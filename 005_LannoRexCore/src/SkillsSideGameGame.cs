using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>Side-game eligibility and leader rules,
    /// windows-agnostic. Closest to the pin is played on every par 3;
    /// long drive is played on one hole per nine of the course.</summary>
    public static class SideGameRules
    {
        /// <summary>Only par-3 play holes count for closest to the pin.</summary>
        public static bool IsClosestToPinHole(int par) => par == 3;

        /// <summary>Which holes of the course carry a long drive side
        /// game — the longest par-5 in play, else the longest par-4 in
        /// play, within each nine (a nine with neither has none). The
        /// lengths are the course's marked ones.</summary>
        public static bool[] LongDriveHoles(CourseSpec course, RoundHoles holes)
        {
            int count = course?.holes?.Count ?? 0;
            var result = new bool[count];
            // Holes are re-sized to the course length when they were built for another count, so
            // Contains answers for this course.
            RoundHoles known = holes.CourseHoles == count ?
                holes : holes.On(count);
            // Nines are cut from the course's first hole: 18 holes give 0–8 and 9–17; 12 holes
            // give 0–8 and 9–11.
            for (int first = 0; first < count; first += 9)
            {
                int last = Math.Min(count, first + 9);
                int chosen = Longest(course, known, first, last, par: 5);
                // A par-5 in play wins over any par-4, whatever their lengths.
                if (chosen < 0)
                    chosen = Longest(course, known, first, last, par: 4);
                if (chosen >= 0) result[chosen] = true;
            }
            return result;
        }

        private static int Longest(CourseSpec course, RoundHoles holes,
            int start, int end, int par)
        {
            int chosen = -1;
            for (int hole = start; hole < end; hole++)
            {
                HoleSpec spec = course.holes[hole];
                if (spec == null || spec.par != par || !holes.Contains(hole))
                    continue;
                // Only a strictly longer hole replaces the choice, so on equal lengths the earlier
                // hole keeps the game.
                if (chosen < 0 ||
                    spec.lengthMeters > course.holes[chosen].lengthMeters)
                    chosen = hole;
            }
            return chosen;
        }

        /// <summary>Whether the side game is dealt on this hole of the
        /// course. An out-of-range hole, or a course with no hole at it,
        /// is never part of a round.</summary>
        public static bool PlayedOn(SideGame game, CourseSpec course,
            RoundHoles holes, int hole)
        {
            if (course?.holes == null || hole < 0 ||
                hole >= course.holes.Count || !holes.Contains(hole) ||
                course.holes[hole] == null)
                return false;
            // The long drive answer rebuilds the whole course's choice on every call.
            return game == SideGame.ClosestToPin
                ? IsClosestToPinHole(course.holes[hole].par)
                : LongDriveHoles(course, holes)[hole];
        }

        /// <summary>Whether a proven shot qualifies for the game: for
        /// closest to the pin, holed or on the green in play; for long
        /// drive, in play on the fairway and not holed.</summary>
        public static bool Counts(SideGame game, bool holed, bool onGreen,
            bool inFairway, bool inPlay) => game == SideGame.ClosestToPin
            ? holed || (inPlay && onGreen)
            : inPlay && inFairway && !holed;

        /// <summary>Whether <paramref name="challenger"/> takes the hole
        /// from the standing leader: closest to the pin is won by a
        /// holed or closer mark and a holed leader stands; long drive
        /// is won by a longer mark. Equal marks never displace the
        /// leader.</summary>
        public static bool Beats(SideGame game, SideGameMark challenger,
            SideGameMark? leader) =>
            leader == null || (game == SideGame.ClosestToPin
                ? !leader.Value.Holed &&
                  (challenger.Holed || challenger.Meters < leader.Value.Meters)
                : challenger.Meters > leader.Value.Meters);
    }

    /// <summary>Side-game display words — the hole line's tag and
    /// the tally. Windows-agnostic so every shell words a result the
    /// same way.</summary>
    public static class SideGameText
    {
        /// <summary>Between one player's wins and the next.</summary>
        public const string Separator = "   ·   ";

        public static string Name(SideGame game) =>
            game == SideGame.ClosestToPin ? "CLOSEST TO THE PIN" : "LONG DRIVE";

        /// <summary>How a mark reads: closest to the pin in feet and
        /// inches, or metres to a tenth; a drive to the nearest unit.</summary>
        public static string Distance(SideGame game, SideGameMark mark,
            DistanceUnit unit)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            if (game == SideGame.ClosestToPin)
            {
                if (mark.Holed) return "IN THE HOLE";
                // Negative distances read as zero.
                double meters = Math.Max(0, mark.Meters);
                if (unit != DistanceUnit.Yards)
                    return meters.ToString("F1", invariant) + " M";
                // Rounded to whole inches first: 1.0 m is 39.37 in, rounded to 39, which reads 3
                // FT 3 IN.
                int inches = (int)Math.Round(
                    meters / 0.0254,
                    MidpointRounding.AwayFromZero);
                int feet = inches / 12;
                int remainder = inches % 12;
                // Under a foot reads only inches; an exact number of feet drops the inch part.
                return feet == 0
                    ? remainder.ToString(invariant) + " IN"
                    : feet.ToString(invariant) + " FT" +
                      (remainder > 0
                          ? " " + remainder.ToString(invariant) + " IN"
                          : string.Empty);
            }
            // The drive is converted to the chosen unit before rounding to a whole number; closest
            // to the pin shows metres for any unit but yards.
            double drive = UnitConversion.MetersTo(
                unit, Math.Max(0, mark.Meters));
            return drive.ToString("F0", invariant) +
                   (unit == DistanceUnit.Yards ? " YD" : " M");
        }

        /// <summary>The hole line's tag — the player and his mark, or
        /// HOLE IN ONE for a holed closest-to-the-pin mark; the mark
        /// alone when the name is blank.</summary>
        public static string Tag(SideGame game, string name,
            SideGameMark mark, DistanceUnit unit)
        {
            string player = (name ?? string.Empty).Trim().ToUpperInvariant();
            string markText = game == SideGame.ClosestToPin && mark.Holed
                ? "HOLE IN ONE" : Distance(game, mark, unit);
            return player.Length > 0 ? player + " · " + markText : markText;
        }

        /// <summary>One game's standing over the played holes: empty when
        /// the game was never played there, a "nobody" line when no hole
        /// has a leader, the one leader's mark and hole when a single
        /// hole was won, else every winner with his count, most wins
        /// first. An unnamed player reads as PLAYER n.</summary>
        public static string Tally(SideGame game, SideGameCard card,
            RoundHoles holes, int players, Func<int, string> nameOf,
            DistanceUnit unit)
        {
            string NameOf(int player)
            {
                string name = nameOf?.Invoke(player);
                return string.IsNullOrWhiteSpace(name)
                    ? "PLAYER " + (player + 1).ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : name.Trim().ToUpperInvariant();
            }

            if (card == null) return string.Empty;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            bool played = false;
            int leaders = 0;
            int holedAt = -1;
            for (int hole = Math.Max(0, holes.First);
                 hole <= holes.Last && hole < card.HoleCount; hole++)
            {
                // Played is asked for every hole of the round, so a game opened on any hole shows
                // a line, even with no leader.
                played |= card.PlayedOn(game, hole);
                if (card.LeaderOn(game, hole) is SideGameMark mark)
                {
                    leaders++;
                    // With exactly one leader this is the only hole that has one; the name only
                    // holds for the single-leader case.
                    holedAt = hole;
                }
            }
            if (!played) return string.Empty;
            string prefix = Name(game) + "   ";
            if (leaders == 0)
                return prefix + (game == SideGame.ClosestToPin
                    ? "NOBODY HIT THE GREEN" : "NOBODY FOUND THE FAIRWAY");
            if (leaders == 1)
            {
                SideGameMark mark = card.LeaderOn(game, holedAt).Value;
                string markText = game == SideGame.ClosestToPin && mark.Holed
                    ? "HOLE IN ONE" : Distance(game, mark, unit);
                return prefix + NameOf(mark.Player) + " · " + markText + " ON HOLE " +
                    (holedAt + 1).ToString(invariant);
            }
            var winners = new System.Collections.Generic.List<int>();
            // Players are tried by index, so a leader whose Player falls outside 0..players-1 is
            // left out of the list.
            for (int player = 0; player < players; player++)
                if (card.WinsOf(game, player, holes) > 0) winners.Add(player);
            // Insertion sort by wins, most first; the strict comparison keeps equal counts in
            // player order.
            for (int i = 1; i < winners.Count; i++)
            {
                int player = winners[i], j = i - 1;
                while (j >= 0 &&
                       card.WinsOf(game, winners[j], holes) <
                       card.WinsOf(game, player, holes))
                    winners[j + 1] = winners[j--];
                winners[j + 1] = player;
            }
            var parts = new System.Collections.Generic.List<string>(
                winners.Count);
            foreach (int player in winners)
                parts.Add(NameOf(player) + " " +
                    card.WinsOf(game, player, holes).ToString(invariant));
            return prefix + string.Join(Separator, parts.ToArray());
        }
    }
}

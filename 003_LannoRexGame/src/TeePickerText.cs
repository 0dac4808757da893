using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What the round screens say about the course, the tees, the scoring and the teams, kept
    /// in one place so the picker and the card read the same words.
    /// </summary>
    public static class TeePickerText
    {
        /// <summary>Between the pieces of a course line.</summary>
        public const string Separator = "   ·   ";

        /// <summary>The carousel's arrows.</summary>
        public const string EarlierHole = "‹";
        public const string LaterHole = "›";

        /// <summary>The swap control's label and its detail.</summary>
        public const string Swap = "SWAP";
        public const string SwapDetail = "PARTNERS";

        /// <summary>
        /// "BEACH OPEN · HOLES 10–12 · PAR 11 · 416 YD" — the course, the span, its par and,
        /// when given, the span's length.
        /// </summary>
        public static string CourseLine(CourseSpec course, RoundHoles holes, string length)
        {
            // Without a course or its hole list there is nothing to name, so the line is empty
            // rather than partial.
            if (course == null || course.holes == null) return string.Empty;

            // A null course name reads as an empty name instead of throwing before the separators.
            string name = (course.name ?? string.Empty).ToUpperInvariant();
            int courseHoles = course.holes.Count;

            // The whole course reads as one phrase ("18 HOLES"); a sub-span reads "HOLES 10–12".
            if (holes.IsWholeCourse || holes.CourseHoles != courseHoles)
            {
                // This branch covers a round whose hole count no longer matches the course as well
                // as the whole course, and it never appends the length, so a passed length is
                // dropped here.
                return name
                    + Separator
                    + courseHoles.ToString(CultureInfo.InvariantCulture)
                    + (courseHoles == 1 ? " HOLE" : " HOLES")
                    + Separator + "PAR " + course.Par.ToString(CultureInfo.InvariantCulture);
            }

            string line = name
                + Separator + holes.Span
                + Separator + "PAR " + holes.ParOn(course).ToString(CultureInfo.InvariantCulture);
            // An empty or null length leaves the line ending at the par, with no trailing
            // separator.
            return string.IsNullOrEmpty(length) ? line : line + Separator + length;
        }

        /// <summary>
        /// The line under the choice: the par and the length; practice names the span first.
        /// </summary>
        public static string ChoiceDetail(CourseSpec course, RoundHoles holes, string length)
        {
            string par = "PAR " + holes.ParOn(course).ToString(CultureInfo.InvariantCulture);
            // Practice shows the span and par only; any length passed is ignored.
            if (holes.IsPractice) return holes.Span + " · " + par;
            return string.IsNullOrEmpty(length) ? par : par + " · " + length;
        }

        // ----------------------------- scoring (net / gross) -----------------------------

        /// <summary>The carousel's label for the scoring.</summary>
        public static string ScoringName(RoundScoring scoring)
        {
            return scoring == RoundScoring.Net ? "NET" : "GROSS";
        }

        /// <summary>
        /// The line under the scoring carousel: for net, how many handicap strokes each player
        /// receives this round.
        /// </summary>
        public static string ScoringDetail(RoundScoring scoring, IReadOnlyList<string> names,
            IReadOnlyList<int> strokes)
        {
            // Gross scoring needs no strokes, so names and strokes are not read at all.
            if (scoring != RoundScoring.Net) return "EVERY STROKE COUNTS";
            // Net with no stroke list gives an empty line, not a zero-strokes phrase.
            if (strokes == null || strokes.Count == 0) return string.Empty;

            // One player is told their own strokes; more than one get one phrase each.
            if (strokes.Count == 1)
            {
                int one = strokes[0];
                if (one == 0) return "NO HANDICAP STROKES";
                // A negative count means strokes given back, so it is shown as a positive number:
                // -2 reads "GIVES BACK 2 STROKES".
                if (one < 0) return "GIVES BACK " + Counted(-one);
                return one.ToString(CultureInfo.InvariantCulture)
                    + (one == 1 ? " HANDICAP STROKE" : " HANDICAP STROKES");
            }
            var phrases = new List<string>(strokes.Count);
            for (int i = 0; i < strokes.Count; i++)
            {
                // Names may be shorter than strokes; a missing name falls back to a one-based
                // label, so index 0 reads "PLAYER 1".
                string name = names != null && i < names.Count ? names[i] : "PLAYER " + (i + 1).ToString(CultureInfo.InvariantCulture);
                phrases.Add(ScorecardPanel.ShortName(name, 9) + " " + NetScoring.FormatStrokes(strokes[i]));
            }
            return string.Join(" · ", phrases);
        }

        /// <summary>
        /// The same line for a two-player net match: the player who receives strokes is named
        /// with how many they receive.
        /// </summary>
        public static string ScoringDetail(RoundScoring scoring, IReadOnlyList<string> names,
            IReadOnlyList<int> strokes, bool match)
        {
            // Anything but a two-player net match falls through to the general line, so it keeps
            // the same empty and gross cases.
            if (scoring != RoundScoring.Net || !match || strokes == null || strokes.Count != 2)
            {
                return ScoringDetail(scoring, names, strokes);
            }
            for (int i = 0; i < 2; i++)
            {
                // Only a positive count names a receiver; the first such player wins, so if both
                // receive, only player 1 is named.
                if (strokes[i] <= 0) continue;
                string name = ScorecardPanel.ShortName(
                    names != null && i < names.Count ? names[i] : "PLAYER " + (i + 1).ToString(CultureInfo.InvariantCulture),
                    9);
                return name + " RECEIVES " + strokes[i].ToString(CultureInfo.InvariantCulture);
            }
            // Reached when both counts are zero or negative.
            return "NEITHER RECEIVES STROKES";
        }

        private static string Counted(int strokes)
            => strokes.ToString(CultureInfo.InvariantCulture)
               + (strokes == 1 ? " STROKE" : " STROKES");

        /// <summary>
        /// A sentence for a caption, always carrying one separating space so it can be appended
        /// directly to any teams note.
        /// </summary>
        public static string ScoringNote(RoundScoring scoring)
        {
            // Empty for gross so callers can append it to a teams note unconditionally.
            if (scoring != RoundScoring.Net) return string.Empty;
            return " Net scoring takes each player's handicap strokes off their score on the "
                + "hardest holes. Set handicaps on the PLAYERS screen.";
        }

        /// <summary>
        /// The net sentence, followed for partnered best ball and shamble by the handicap
        /// allowance those formats use.
        /// </summary>
        public static string ScoringNote(RoundScoring scoring, RoundFormat format, TeamSides sides)
        {
            string generic = ScoringNote(scoring);
            // An empty generic note means gross scoring; no allowance is added to nothing.
            if (generic.Length == 0 || sides == null || !sides.HasPartners) return generic;
            // The best-ball allowance sentence is only given for exactly two sides; other side
            // counts keep the generic sentence alone.
            if (format == RoundFormat.BestBall && sides.SideCount == 2)
            {
                return generic + " Best ball uses 90 percent of each handicap in a match, "
                    + "given from the lowest, and 85 percent in stroke play.";
            }
            if (format == RoundFormat.Shamble)
            {
                // A shamble with a single side is never a match, so it gets the 85 percent
                // sentence only.
                return generic + (sides.SideCount == 2
                    ? " A shamble uses 90 percent of each handicap in a match, given from the "
                      + "lowest, and 85 percent in stroke play."
                    : " A shamble uses 85 percent of each handicap.");
            }
            return generic;
        }

        // --------------------------------- teams ---------------------------------

        /// <summary>A side's name; "TEAM" alone when there is only one side.</summary>
        public static string TeamName(int side, int sides)
            => sides <= 1 ? "TEAM" : "TEAM " + (side + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>Who is on a side, by name.</summary>
        public static string TeamDetail(TeamSides sides, int side, Func<int, string> nameOf)
        {
            if (sides == null) return string.Empty;
            var names = new List<string>(2);
            // PlayersOf decides the order names appear; a null nameOf falls back to a one-based
            // label.
            foreach (int player in sides.PlayersOf(side))
                names.Add(ScorecardPanel.ShortName(nameOf != null ? nameOf.Invoke(player) : "PLAYER " + (player + 1).ToString(CultureInfo.InvariantCulture), 9));
            return string.Join(" · ", names);
        }

        /// <summary>The scoring shape ("MATCH PLAY" / "STROKE PLAY").</summary>
        public static string TeamPlayName(TeamPlay play)
            => play == TeamPlay.Stroke ? "STROKE PLAY" : "MATCH PLAY";

        /// <summary>What the scoring shape counts.</summary>
        public static string TeamPlayDetail(TeamPlay play)
            => play == TeamPlay.Stroke ? "TOTAL STROKES" : "HOLES WON";

        /// <summary>
        /// The rules of the team format the group is playing. Empty for anything that is not a
        /// team format.
        /// </summary>
        public static string TeamsNote(RoundFormat format, TeamSides sides, Func<int, string> nameOf)
        {
            // Non-team formats and a missing side split give no note, keeping the appended caption
            // to the scoring note alone.
            if (sides == null || !RoundFormats.IsTeamFormat(format)) return string.Empty;

            if (format == RoundFormat.BestBall)
            {
                if (!sides.HasPartners)
                {
                    // Without partners each side is one player, so there is no best score to
                    // count.
                    return " Everyone plays their own ball; with two players it is a singles game.";
                }
                return " Everyone plays their own ball, and each side counts the best score of "
                    + "its players on every hole.";
            }

            // Shamble: everyone tees off, the side plays on from its best drive, then each
            // player holes out with their own ball.
            if (format == RoundFormat.Shamble)
            {
                // One side (or none) means a single team, so the text speaks of "the team" and
                // leaves out the SWAP line.
                if (sides.SideCount <= 1)
                {
                    return " Everyone tees off, and the team plays on from its best drive (O "
                        + "picks another). Then each player plays their own ball into the "
                        + "hole, and the team counts its best score on every hole.";
                }
                return " Everyone tees off, and each side plays on from its best drive (O "
                    + "picks another). Then each player plays their own ball into the "
                    + "hole, and each side counts its best score on every hole. SWAP also "
                    + "makes all four one team.";
            }

            // Any other team format is taken as alternate shots, with TeeShotBy giving the player
            // per side for tee slot 0 and 1.
            var first = new List<string>(2);
            var second = new List<string>(2);
            for (int side = 0; side < sides.SideCount; side++)
            {
                first.Add(Named(nameOf, sides.TeeShotBy(side, 0)));
                second.Add(Named(nameOf, sides.TeeShotBy(side, 1)));
            }
            return " Partners take turns hitting their side's ball. "
                + Listed(first) + (first.Count > 1 ? " tee off" : " tees off")
                + " on the odd holes, and " + Listed(second) + " on the even holes.";
        }

        private static string Named(Func<int, string> nameOf, int player)
        {
            string name = nameOf != null ? nameOf.Invoke(player) : null;
            // Blank or whitespace names fall back to a one-based label; real names are trimmed.
            return string.IsNullOrWhiteSpace(name) ? "Player " + (player + 1).ToString(CultureInfo.InvariantCulture) : name.Trim();
        }

        /// <summary>
        /// Joins as "A", "A and B", or "A, B and C"; an empty list gives an empty string.
        /// </summary>
        private static string Listed(List<string> names)
            => names.Count <= 1 ? (names.Count == 1 ? names[0] : string.Empty)
                                : string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];

        /// <summary>"Lengths are for the back nine." — which span the shown lengths cover.</summary>
        public static string LengthsAreFor(RoundHoles holes)
        {
            switch (holes.Kind)
            {
                case RoundHolesKind.Front: return "Lengths are for the front nine.";
                case RoundHolesKind.Back:  return "Lengths are for the back nine.";
                case RoundHolesKind.One:
                    // First is zero-based, so First 9 reads "hole 10".
                    return "Lengths are for hole " + (holes.First + 1).ToString(CultureInfo.InvariantCulture) + ".";
            }
            // Any other kind, practice included, falls back to the whole course.
            return "Lengths are for the whole course.";
        }

        /// <summary>
        /// The caption under the tee picker: before the round it is about the round; during it,
        /// about how a change applies to the holes left.
        /// </summary>
        public static string Note(RoundHoles holes, bool during, bool locked)
        {
            // A locked round ignores during and the hole span; the tournament wording always wins.
            if (locked) return "A tournament round is played from the tournament's tees, start to finish.";
            if (during)
            {
                // On part of the course the note also says which span the lengths are for.
                if (!holes.IsWholeCourse)
                {
                    return LengthsAreFor(holes) + " A player who has not teed off on this hole "
                        + "plays it from the new tees; anyone who has, from the next hole. The "
                        + "card shows the tees every hole was played from.";
                }
                return "A player who has not teed off on this hole plays it from the new tees; "
                    + "anyone who has, from the next hole. The card shows the tees every hole "
                    + "was played from.";
            }
            if (holes.IsPractice)
            {
                // Practice is checked before the plain pre-round note so the not-saved warning is
                // shown.
                return LengthsAreFor(holes) + " One hole is practice, so it is not saved. "
                    + "Tees can be changed from the pause menu or the card.";
            }
            return LengthsAreFor(holes) + " Tees can be changed during the round from the "
                + "pause menu or the card; the card shows the tees every hole was played from.";
        }
    }
}

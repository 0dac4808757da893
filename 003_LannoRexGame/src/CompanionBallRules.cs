/*
 * Decides which other balls to draw beside the ball in play, and how to label them. Collect takes
 * one of three paths (alternate shot sides first, then shamble teams, else every other player with
 * scramble filtering), and every path ends in Add, which drops balls that are not lying or sit
 * within a centimetre of the ball in play. Tag and Distance build the label text, and Letters
 * gives each player a short marker that differs from the others'. TagAlpha fades labels with
 * camera distance, and PlaceTag tries four spots around a ball against the keep-off areas in a
 * TagKeepOff. All members are static and share no state beyond the constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LannoRex.Core;

namespace LannoRex.Game
{
    // Other players' balls shown beside the one in play, as decided by the
    // scramble, alternate shot and shamble rules.
    public static class CompanionBallRules
    {
        /// <summary>
        /// Horizontal distance below which two balls count as the same spot, 1 cm; Add uses it
        /// against the ball in play and AddOnce against balls already collected.
        /// </summary>
        public const double SameSpotMeters = 0.01;

        /// Tag fully shown up to this camera distance.
        public const double TagFullMeters = 220.0;

        /// Tag fully faded from this camera distance.
        public const double TagGoneMeters = 280.0;

        /// Kept clear around the lines and the ball.
        public const float LineMargin = 4f;

        /// Kept clear between tags.
        public const float TagMargin = 2f;

        /// Kept clear from the screen edges.
        public const float ScreenMargin = 4f;

        /// <summary>
        /// A ball lies on the course only once struck at least once, and not after holing out or
        /// when it must be played again from the tee; Add skips every other ball.
        /// </summary>
        public static bool Lies(PlayerHoleState state)
        {
            return state.Strokes > 0 && !state.HoledOut && !state.TeeAgain;
        }

        /// <summary>
        /// Same as the full overload with no shamble teams, so only the alternate shot or scramble
        /// rules apply.
        /// </summary>
        public static void Collect(
            IReadOnlyList<PlayerHoleState> states,
            int active,
            Vec3 inPlay,
            ScrambleTeam scramble,
            AlternateShotTeams sides,
            List<CompanionBall> into)
        {
            Collect(states, active, inPlay, scramble, sides, null, into);
        }

        /// <summary>
        /// Fills into afresh on every call, and fewer than two players leaves it empty. When more
        /// than one rule set is given, alternate shot wins over shamble, and shamble over scramble.
        /// </summary>
        public static void Collect(
            IReadOnlyList<PlayerHoleState> states,
            int active,
            Vec3 inPlay,
            ScrambleTeam scramble,
            AlternateShotTeams sides,
            ShambleTeams shamble,
            List<CompanionBall> into)
        {
            into.Clear();
            if (states == null || states.Count < 2)
            {
                return;
            }

            if (sides != null)
            {
                CollectSides(states.Count, active, inPlay, sides, into);
                return;
            }
            if (shamble != null)
            {
                CollectShamble(states, active, inPlay, shamble, into);
                return;
            }

            for (int p = 0; p < states.Count; p++)
            {
                if (p == active)
                {
                    continue;
                }
                // In a scramble a player who has not yet hit is skipped, and the ball shown is the
                // one the scramble holds for that player, not states[p].
                if (scramble != null && !scramble.HasPlayed(p))
                {
                    continue;
                }
                Add(p, scramble != null ? scramble.StateOf(p) : states[p], inPlay, into);
            }

            // Before anyone in the scramble has played, the team's choice balls are shown, but
            // only when there are at least two to choose between.
            if (scramble == null || !scramble.NobodyHasPlayed || scramble.Choices.Count < 2)
            {
                return;
            }

            for (int i = 0; i < scramble.Choices.Count; i++)
            {
                Add(scramble.Choices[i], scramble.ChoiceBall(i), inPlay, into);
            }
        }

        static void CollectSides(
            int players,
            int active,
            Vec3 inPlay,
            AlternateShotTeams sides,
            List<CompanionBall> into)
        {
            TeamSides teams = sides.Sides;
            // The active player's own side is left out; each other side shows its one shared ball.
            int own = teams.SideOf(active);
            for (int s = 0; s < teams.SideCount; s++)
            {
                if (s == own)
                {
                    continue;
                }
                int waiting = sides.NextToPlay(s);
                IReadOnlyList<int> members = teams.PlayersOf(s);
                // The ball is credited to the side's next player when that index is a valid
                // player, else to its first member; a side with neither is skipped.
                int player = waiting >= 0 && waiting < players
                    ? waiting
                    : members.Count > 0 ? members[0] : -1;
                if (player >= 0 && player < players)
                {
                    Add(player, sides.BallOf(s), inPlay, into);
                }
            }
        }

        static void CollectShamble(
            IReadOnlyList<PlayerHoleState> states,
            int active,
            Vec3 inPlay,
            ShambleTeams shamble,
            List<CompanionBall> into)
        {
            TeamSides sides = shamble.Sides;
            for (int s = 0; s < sides.SideCount; s++)
            {
                // Only sides still able to play another shot offer their choice balls, and these
                // go in before the players' own balls, so AddOnce keeps the choice when both sit
                // on one spot.
                if (!shamble.CanPlayAnother(s))
                {
                    continue;
                }
                for (int i = 0; i < shamble.ChoiceCount(s); i++)
                {
                    AddOnce(
                        shamble.ChoiceOwner(s, i),
                        shamble.ChoiceBall(s, i),
                        inPlay,
                        into);
                }
            }
            for (int p = 0; p < states.Count; p++)
            {
                if (p != active)
                {
                    AddOnce(p, states[p], inPlay, into);
                }
            }
        }

        static void Add(int player, PlayerHoleState state, Vec3 inPlay, List<CompanionBall> into)
        {
            // Drops a ball that is not lying, or that sits within SameSpotMeters horizontally of
            // the ball in play, so a companion never hides under it.
            if (!Lies(state) || (state.Ball - inPlay).HorizontalMagnitude < SameSpotMeters)
            {
                return;
            }
            into.Add(new CompanionBall { Player = player, Ball = state.Ball });
        }

        static void AddOnce(int player, PlayerHoleState state, Vec3 inPlay, List<CompanionBall> into)
        {
            // Linear scan over what is already collected; the first ball within SameSpotMeters
            // wins, whoever owns it.
            foreach (CompanionBall c in into)
            {
                if ((c.Ball - state.Ball).HorizontalMagnitude < SameSpotMeters)
                {
                    return;
                }
            }
            Add(player, state, inPlay, into);
        }

        // TAG TEXT
        //
        // The name, then the distance to the hole.
        public static bool Marked(bool onGreen, bool putting)
        {
            return onGreen && putting;
        }

        public static string Tag(string name, double metersToHole, bool onGreen, DistanceUnit unit)
        {
            string who = (name ?? string.Empty).Trim().ToUpperInvariant();
            string distance = Distance(metersToHole, onGreen, unit);
            // A blank or whitespace name gives the distance alone, such as "12 YD"; otherwise the
            // result reads "CRAZY BOB · 12 YD".
            return who.Length > 0 ? who + " · " + distance : distance;
        }

        /// DISTANCE ALONE
        ///
        /// ON THE GREEN: WHOLE FEET, OR METERS TO ONE DECIMAL.
        /// OFF IT: WHOLE YARDS OR METERS.
        public static string Distance(double meters, bool onGreen, DistanceUnit unit)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            // Negative distances are shown as zero.
            meters = Math.Max(0, meters);
            bool imperial = unit == DistanceUnit.Yards;
            if (onGreen)
            {
                // On the green the figure never drops below 1 FT or 0.1 M, so a ball beside the
                // hole still shows a non-zero distance; for example, 0.04 m in metres shows "0.1
                // M". Feet round halves away from zero.
                return imperial
                    ? Math.Max(1, Math.Round(UnitConversion.MetersToFeet(meters), MidpointRounding.AwayFromZero)).ToString("F0", c) + " FT"
                    : Math.Max(0.1, meters).ToString("F1", c) + " M";
            }
            // Only DistanceUnit.Yards gets the YD suffix; any other unit is labelled M.
            return UnitConversion.MetersTo(unit, meters).ToString("F0", c) + (imperial ? " YD" : " M");
        }

        /// TAG NOUNS
        ///
        /// HARVEY → "H"; CRAZY BOB → "CB"
        /// PLAYER 2 → "2"; A BLANK NAME IS TAGGED BY ITS NUMBER
        /// WHEN INITIALS CLASH AND CANNOT BE TOLD APART, NUMBERS ARE USED
        public static string[] Letters(IReadOnlyList<string> names)
        {
            // A null list gives an empty array. Each player starts on their first candidate, the
            // single initial or the number.
            int count = names != null ? names.Count : 0;
            string[] picked = new string[count];
            List<string>[] candidates = new List<string>[count];
            for (int p = 0; p < count; p++)
            {
                candidates[p] = Candidates(names[p], p);
                picked[p] = candidates[p][0];
            }
            // Everyone whose first choice clashed with another is resolved
            // together, not only the same pair.
            for (int p = 0; p < count; p++)
            {
                // The group holds every player sharing p's current pick, p included; later values
                // of p see picks already changed by earlier groups.
                List<int> group = SameAs(picked, p);
                if (group.Count < 2)
                {
                    continue;
                }
                bool resolved = false;
                // Steps 1 to 3 move the whole group to the next candidate index together, clamped
                // to each player's last candidate, so a one-entry list such as a number stays put.
                // A step is kept only if the group's new picks differ from each other and from
                // every pick outside the group. For example, HARVEY and HANK both start at H,
                // steps 1 and 2 give HA twice, and step 3 gives HY and HK, which are kept.
                for (int step = 1; step <= 3 && !resolved; step++)
                {
                    string[] next = new string[group.Count];
                    for (int i = 0; i < group.Count; i++)
                    {
                        List<string> c = candidates[group[i]];
                        next[i] = c[Math.Min(step, c.Count - 1)];
                    }
                    resolved = Distinct(next) && NoneTaken(next, picked, group);
                    if (resolved)
                    {
                        for (int i = 0; i < group.Count; i++)
                        {
                            picked[group[i]] = next[i];
                        }
                    }
                }
                if (!resolved)
                {
                    foreach (int i in group)
                    {
                        // No step worked, so each member gets its 1-based player number.
                        picked[i] = (i + 1).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            return picked;
        }

        static List<string> Candidates(string name, int player)
        {
            const int self = 0;
            const int oneInitial = 1;
            string number = (player + 1).ToString(CultureInfo.InvariantCulture);
            string text = (name ?? string.Empty).Trim().ToUpperInvariant();
            var words = new List<string>();
            // Splits on spaces, tabs, hyphens, dots and underscores, then strips every other
            // character that is not a letter or digit; words left empty are dropped, and no words
            // at all gives the player number.
            foreach (string v in text.Split(new[] { ' ', '\t', '-', '.', '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = LettersAndDigits(v);
                if (w.Length > 0)
                {
                    words.Add(w);
                }
            }
            if (words.Count == 0)
            {
                return new List<string> { number };
            }
            // A DEFAULT NAME SUCH AS "PLAYER 3" IS TAGGED BY ITS NUMBER.
            if (words.Count == 2 && words[0] == "PLAYER" && IsNumber(words[1]))
            {
                return new List<string> { words[1] };
            }
            string first = words[0];
            string whole = string.Concat(words);
            // Four candidates in order: the first initial; the initials of the first and last
            // words, or the first two letters of a one-word name; the first two letters of the
            // joined words; and the first and last letters of them. CRAZY BOB gives C, CB, CR, CB.
            return new List<string>
            {
                first.Substring(self, oneInitial),
                // FIRST INITIAL OF FIRST AND LAST WORD
                words.Count > 1 ? first.Substring(0, 1) + words[words.Count - 1].Substring(0, 1) : Two(whole, 1),
                Two(whole, 1),
                Two(whole, whole.Length - 1)
            };
        }

        /// First letter and a given later one; a single letter stands alone.
        static string Two(string letters, int second)
        {
            // second must fall within the string; callers pass 1 or the last index, both valid
            // once the length is at least two.
            return letters.Length <= 1 ? letters : letters.Substring(0, 1) + letters.Substring(Math.Max(1, second), 1);
        }

        static string LettersAndDigits(string word)
        {
            var b = new StringBuilder(word.Length);
            foreach (char c in word)
            {
                if (char.IsLetterOrDigit(c))
                {
                    b.Append(c);
                }
            }
            return b.ToString();
        }

        static bool IsNumber(string word)
        {
            foreach (char c in word)
            {
                if (!char.IsDigit(c))
                {
                    return false;
                }
            }
            // An empty word is not a number; char.IsDigit also accepts other Unicode decimal
            // digits.
            return word.Length > 0;
        }

        static List<int> SameAs(string[] letters, int player)
        {
            var same = new List<int>();
            for (int p = 0; p < letters.Length; p++)
            {
                if (letters[p] == letters[player])
                {
                    same.Add(p);
                }
            }
            return same;
        }

        static bool Distinct(string[] picked)
        {
            for (int a = 0; a < picked.Length; a++)
            {
                for (int b = a + 1; b < picked.Length; b++)
                {
                    if (picked[a] == picked[b])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        static bool NoneTaken(string[] picked, string[] letters, List<int> group)
        {
            for (int p = 0; p < letters.Length; p++)
            {
                // Fails when any player outside the group already holds one of the proposed picks.
                if (!group.Contains(p) && Array.IndexOf(picked, letters[p]) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// FADES BY HOW FAR THE BALL IS FROM THE CAMERA.
        public static float TagAlpha(double metersFromCamera)
        {
            if (metersFromCamera <= TagFullMeters)
            {
                return 1f;
            }
            if (metersFromCamera >= TagGoneMeters)
            {
                return 0f;
            }
            // Smoothstep fade between 220 m and 280 m. At 250 m t is 0.5 and alpha is 0.5; at 235
            // m t is 0.25 and alpha is 1 - 0.15625 = 0.84375.
            double t = (metersFromCamera - TagFullMeters) / (TagGoneMeters - TagFullMeters);
            return (float)(1.0 - t * t * (3.0 - 2.0 * t));
        }

        // WHERE A TAG SITS
        //
        // Around its ball, on the first side that is clear. Order: above,
        // below, right, left.
        public static bool PlaceTag(
            float x, float y, float clearance, float width, float height,
            in TagKeepOff keepOff, out ScreenBox placed)
        {
            // Screen y grows downward here, so above means the box sits clearance plus its height
            // over the point; the right and left boxes are centred vertically on it. When all four
            // fail, placed is default and false is returned.
            for (int c = 0; c < 4; c++)
            {
                ScreenBox box;
                switch (c)
                {
                    case 0: box = new ScreenBox(x - width * 0.5f, y - clearance - height, width, height); break;
                    case 1: box = new ScreenBox(x - width * 0.5f, y + clearance, width, height); break;
                    case 2: box = new ScreenBox(x + clearance, y - height * 0.5f, width, height); break;
                    default: box = new ScreenBox(x - clearance - width, y - height * 0.5f, width, height); break;
                }
                if (Clear(box, keepOff))
                {
                    placed = box;
                    return true;
                }
            }
            placed = default;
            return false;
        }

        static bool Clear(ScreenBox box, in TagKeepOff k)
        {
            // A screen width or height of zero or less turns off that edge check.
            if (k.ScreenWidth > 0f && (box.Left < ScreenMargin || box.Right > k.ScreenWidth - ScreenMargin))
            {
                return false;
            }
            if (k.ScreenHeight > 0f && (box.Top < ScreenMargin || box.Bottom > k.ScreenHeight - ScreenMargin))
            {
                return false;
            }
            if (k.HasLine && box.Crosses(k.LineFromX, k.LineFromY, k.LineToX, k.LineToY, LineMargin))
            {
                return false;
            }
            if (k.HasHoleLine && box.Crosses(k.HoleLineFromX, k.HoleLineFromY, k.HoleLineToX, k.HoleLineToY, LineMargin))
            {
                return false;
            }
            // With both lines known, a tag whose centre falls inside the triangle they span is
            // also refused.
            if (k.HasLine && k.HasHoleLine && Between(box.Left + box.Width * 0.5f, box.Top + box.Height * 0.5f, k))
            {
                return false;
            }
            if (k.HasBall && box.Near(k.BallX, k.BallY, k.BallRadius + LineMargin))
            {
                return false;
            }
            // No taken list means there are no other tags to avoid.
            if (k.Taken == null)
            {
                return true;
            }
            foreach (ScreenBox t in k.Taken)
            {
                if (box.Overlaps(t, TagMargin))
                {
                    return false;
                }
            }
            return true;
        }

        static bool Between(float x, float y, in TagKeepOff k)
        {
            // The triangle's corners are the first line's two ends and the hole line's far end.
            float a = Side(x, y, k.LineFromX, k.LineFromY, k.LineToX, k.LineToY);
            float b = Side(x, y, k.LineToX, k.LineToY, k.HoleLineToX, k.HoleLineToY);
            float c = Side(x, y, k.HoleLineToX, k.HoleLineToY, k.LineFromX, k.LineFromY);
            bool neg = a < 0f || b < 0f || c < 0f;
            bool pos = a > 0f || b > 0f || c > 0f;
            // Inside when the three signs agree; a point on one edge, with one zero, still counts,
            // while one with all three zero does not.
            return neg != pos;
        }

        static float Side(float x, float y, float x0, float y0, float x1, float y1)
        {
            // Twice the signed area of the triangle from the segment to the point; its sign tells
            // which side of the directed line the point is on, and zero means on it.
            return (x1 - x0) * (y - y0) - (y1 - y0) * (x - x0);
        }
    }
}

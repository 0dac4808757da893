using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// One displayed row: display text only.
    /// </summary>
    public sealed class RoundRowCells
    {
        internal RoundRowCells(
            string date, string course, string holes, string score, string toPar,
            string playedWith, string counts)
        {
            Date = date;
            Course = course;
            Holes = holes;
            Score = score;
            ToPar = toPar;
            PlayedWith = playedWith;
            Counts = counts;
        }

        public string Date { get; }
        public string Course { get; }
        public string Holes { get; }
        public string Score { get; }
        public string ToPar { get; }
        public string PlayedWith { get; }
        /// "YES" or "NO".
        public string Counts { get; }
    }

    /// <summary>
    /// Pure wording and row layout for the ROUNDS screen. These strings are
    /// display text only.
    /// </summary>
    public static class RoundHistoryText
    {
        /// <summary>
        /// MaxLimit caps how many rounds "show more" can ask for; RoundHistoryLoad also clamps any
        /// limit into 1..MaxLimit.
        /// </summary>
        public const int DefaultLimit = 50;
        public const int MaxLimit = 200;

        /// <summary>
        /// Shown in the PLAYED WITH cell when no partner has a non-blank name.
        /// </summary>
        public const string NoPartners = "—";
        public const string Legend = "PLAYED WITH names partners who were signed in; guests are not named.";
        public const string HandicapLegend =
            "The index is worked out against par on courses nobody has rated " +
            "(slope 113; shorter rounds scaled up to 18 holes), so it is a fair " +
            "measure against yourself and other players here, not a number to take " +
            "to a club.";

        private static readonly CultureInfo s_invariant = CultureInfo.InvariantCulture;
        // Column headers, in row order.
        private static readonly string[] s_headers =
            { "DATE", "COURSE", "HOLES", "SCORE", "TO PAR", "PLAYED WITH" };
        /// <summary>
        /// Must stay the same as s_headers with COUNTS added last, matching the order of
        /// RoundRowCells.
        /// </summary>
        private static readonly string[] s_headersWithCounts =
            { "DATE", "COURSE", "HOLES", "SCORE", "TO PAR", "PLAYED WITH", "COUNTS" };

        public static IReadOnlyList<string> Headers(bool showCounts)
        {
            return showCounts ? s_headersWithCounts : s_headers;
        }

        /// Whether any round in the list counts toward the handicap: only then is
        /// the COUNTS column shown.
        public static bool ShowsCounts(IEnumerable<RoundSummary> rounds)
        {
            // A null list, or one with only null or unranked rounds, hides the COUNTS column.
            if (rounds == null) return false;
            foreach (var round in rounds)
                if (round != null && round.ranked) return true;
            return false;
        }

        /// Someone else can watch this round only when the server itself says so *and*
        /// there is enough to name the round. Both must hold.
        public static bool CanWatch(RoundSummary round)
        {
            return round != null &&
                round.watchable &&
                !string.IsNullOrWhiteSpace(round.id) &&
                !string.IsNullOrWhiteSpace(round.courseId);
        }

        /// <summary>
        /// One line: date, holes, strokes and score to par.
        /// </summary>
        public static string Line(RoundSummary round,
            TimeZoneInfo zone = null)
        {
            if (round == null) return string.Empty;
            // Negative holes or strokes from the server show as 0.
            var holes = Math.Max(0, round.holesPlayed);
            var strokes = Math.Max(0, round.totalStrokes);
            var parts = Date(round.finishedUtc, zone) + "   ·   " +
                holes.ToString(s_invariant) + (holes == 1 ? " HOLE" : " HOLES") + "   ·   " +
                strokes.ToString(s_invariant) + " (" + ToPar(round.toPar) + ")";
            return parts;
        }

        public static RoundRowCells Cells(RoundSummary round,
            TimeZoneInfo zone = null)
        {
            // A null round still gives a full row of placeholders, so the table keeps its column
            // count.
            if (round == null)
                return new RoundRowCells("—", "—", "—", "—", "—", "—", "NO");
            return new RoundRowCells(
                Date(round.finishedUtc, zone),
                CourseName(round).ToUpperInvariant(),
                Math.Max(0, round.holesPlayed).ToString(s_invariant),
                Math.Max(0, round.totalStrokes).ToString(s_invariant),
                ToPar(round.toPar),
                PlayedWith(round.partners),
                round.ranked ? "YES" : "NO");
        }

        public static string Date(DateTime finishedUtc, TimeZoneInfo zone = null)
        {
            // A default (unset) finish time shows as a dash and is never converted to a local
            // date.
            if (finishedUtc == default(DateTime)) return "—";
            return CloudCourseStatus.LocalDate(finishedUtc, zone).ToUpperInvariant();
        }

        public static string ToPar(int toPar)
        {
            if (toPar == 0) return "E";
            // The value is widened to long before it is negated, so int.MinValue does not
            // overflow, e.g. -3 shows as "-3".
            if (toPar < 0) return "-" + (-(long)toPar).ToString(s_invariant);
            return "+" + toPar.ToString(s_invariant);
        }

        public static string PlayedWith(IEnumerable<string> partners)
        {
            var text = Partners(partners);
            return text.Length == 0 ? NoPartners : text.ToUpperInvariant();
        }

        /// <summary>
        /// The detail line shown when a row is picked: the whole summary in one place,
        /// each piece as its own part.
        /// </summary>
        public static string Footnote(RoundSummary round,
            TimeZoneInfo zone = null)
        {
            if (round == null) return string.Empty;
            var parts = new List<string> { CourseName(round) };
            if (round.finishedUtc != default(DateTime))
                parts.Add(CloudCourseStatus.ToLocal(round.finishedUtc, zone)
                    .ToString("MMM d, yyyy, h:mm tt", s_invariant));
            var holes = Math.Max(0, round.holesPlayed);
            parts.Add(holes + (holes == 1 ? " hole" : " holes"));
            parts.Add(Math.Max(0, round.totalStrokes) + " (" + ToPar(round.toPar) + ")");
            if (!string.IsNullOrWhiteSpace(round.monitorName))
                parts.Add(round.monitorName.Trim());
            var partners = Partners(round.partners);
            if (partners.Length > 0) parts.Add("played with " + partners);
            parts.Add(Counting(round));
            return string.Join("   ·   ", parts);
        }

        /// Whether the round counts toward the handicap, or the reason it doesn't.
        public static string Counting(RoundSummary round)
        {
            if (round == null) return string.Empty;
            if (round.ranked) return "This round counts toward the handicap.";
            var reason = (round.notRankedReason ?? string.Empty).Trim();
            if (reason.Length == 0)
                return "This round doesn't count toward a handicap or a leaderboard.";
            // A full stop is added only when the server's reason does not already end in one of .
            // ! ?
            var last = reason[reason.Length - 1];
            return "This round doesn't count: " + reason +
                (last == '.' || last == '!' || last == '?' ? string.Empty : ".");
        }

        public static string DefaultFootnote(string displayName, int limit)
        {
            // A limit of 0 or less falls back to DefaultLimit in the wording.
            return Named(displayName) + "'s latest " +
                (limit > 0 ? limit : DefaultLimit).ToString(s_invariant) +
                " rounds, kept in the cloud, are shown here. Guests' rounds are not kept.";
        }

        public static bool ShowMore(RoundHistoryLoad load)
        {
            // More can be asked for only once a full page has come back (as many rounds as the
            // limit) and the limit is still below MaxLimit.
            return load != null &&
                load.State == RoundHistoryLoadState.Loaded &&
                load.Limit < MaxLimit &&
                load.Rounds.Count >= load.Limit;
        }

        /// The handicap index, or the reason there is not one yet, read from the
        /// history only: this never computes or adjusts a handicap itself. Empty when
        /// the history is not loaded.
        public static string HandicapNote(RoundHistoryLoad load, string displayName)
        {
            if (load == null || load.State != RoundHistoryLoadState.Loaded) return string.Empty;
            return HandicapNote(load.History, displayName);
        }

        public static string HandicapNote(RoundHistory history, string displayName)
        {
            if (history == null) return string.Empty;
            var named = NamedInSentence(displayName);
            // A negative count of ranked rounds is read as 0.
            var payload = Math.Max(0, history.rankedRounds);
            if (history.handicapIndex.HasValue)
            {
                var headline = HandicapIndex.Format(history.handicapIndex);
                // The count named in the sentence never goes above 20, e.g. 35 ranked rounds reads
                // as "last 20".
                var best = Math.Min(payload, 20);
                return best <= 0
                    ? "The handicap index is " + headline +
                        ", from the best of " + named + "'s rounds that count."
                    : "The handicap index is " + headline +
                        ", from the best of " + named + "'s last " +
                        best.ToString(s_invariant) + " rounds that count.";
            }
            if (payload == 0)
                return "There is no handicap index yet. None of " + named + "'s rounds count toward one yet.";
            // The "needs 3" wording is shown only for 1 or 2 ranked rounds; 3 or more without an
            // index gets the plain sentence.
            if (payload < 3)
                return "There is no handicap index yet. It needs 3" +
                    " rounds that count; " + named + " has " + payload + ".";
            return "There is no handicap index yet.";
        }

        /// The handicap line of the legend, when there is an index to explain;
        /// otherwise none of it.
        public static string HandicapLegendFor(RoundHistoryLoad load)
        {
            return load != null && load.State == RoundHistoryLoadState.Loaded &&
                load.History != null && load.History.handicapIndex.HasValue
                    ? HandicapLegend
                    : string.Empty;
        }

        /// The legend the screen prints: where the rows come from, plus the index's
        /// own legend once there is an index to explain.
        public static string LegendFor(RoundHistoryLoad load)
        {
            var extra = HandicapLegendFor(load);
            return extra.Length == 0 ? Legend : Legend + "\n" + extra;
        }

        /// The chip's caption: the player's name, then whether they play as a guest.
        public static string ChipLabel(PlayerProfile player, int slot)
        {
            // Slots are counted from 0, so an unnamed player in slot 0 reads "Player 1".
            var name = player == null || string.IsNullOrWhiteSpace(player.name)
                ? "Player " + (slot + 1)
                : player.name.Trim();
            // A blank account id marks a guest, the same test RoundHistoryStatus.For uses.
            var guest = player == null || string.IsNullOrWhiteSpace(player.accountId);
            return name.ToUpperInvariant() + (guest ? " · GUEST" : string.Empty);
        }

        /// Which chip the ROUNDS screen opens on: the player playing now when signed
        /// in, otherwise the first signed-in player, otherwise the first player.
        public static int DefaultChip(int activePlayer, IReadOnlyList<bool> signedIn)
        {
            if (signedIn == null || signedIn.Count == 0) return 0;
            // An active index that is out of range falls through to the first signed-in player,
            // then to 0.
            if (activePlayer >= 0 && activePlayer < signedIn.Count && signedIn[activePlayer])
                return activePlayer;
            for (int i = 0; i < signedIn.Count; i++)
                if (signedIn[i]) return i;
            return 0;
        }

        /// The saved course name, trimmed, or a placeholder when there is none.
        public static string CourseName(RoundSummary round)
        {
            // Callers must pass a non-null round; this method does not check for null.
            if (!string.IsNullOrWhiteSpace(round.courseName)) return round.courseName.Trim();
            return "Unnamed course";
        }

        private static string Partners(IEnumerable<string> partners)
        {
            var names = new List<string>();
            if (partners != null)
                foreach (var name in partners)
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
            return string.Join(", ", names);
        }

        internal static string Named(string displayName)
        {
            return string.IsNullOrWhiteSpace(displayName) ? "This player" : displayName.Trim();
        }

        /// <summary>
        /// Lower-case fallback for use inside a sentence; Named gives the capitalised form used at
        /// the start of one.
        /// </summary>
        internal static string NamedInSentence(string displayName)
        {
            return string.IsNullOrWhiteSpace(displayName) ? "this player" : displayName.Trim();
        }
    }
}

/*
 * Turns cloud match, player and leaderboard data into the uppercase labels and short sentences
 * shown on the match screens. CaseOf makes the central choice. It reduces the match window, the
 * player's relation to the match (such as "invited", "accepted" or "creator") and whether they
 * posted into one MatchPlayCase. RowTag, YouLine and RailTag then turn that case into words. Times
 * are kept in UTC and converted to the given zone, or the machine's zone, only when formatted.
 * Invariant culture keeps month and day names in English whatever the system locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    // Words for Matches.
    public static class MatchText
    {
        /// <summary>
        /// Every number and date is formatted with invariant culture, so output does not depend on
        /// the player's locale.
        /// </summary>
        static readonly CultureInfo s_invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// The spaced dot that separates the parts of the one-line summaries.
        /// </summary>
        const string Dot = "   ·   ";

        public const string NoMatches     = "No matches yet. Make one and invite your friends.";
        public const string NoMatchesHere = "This cloud doesn't have matches yet.";

        public const string CreateNote =
            "Pick a course and the conditions, then invite your friends. Everyone plays one round before the match closes.";

        public const string ProOnly = "Matches need the full game, for the player who makes one and everyone who plays in it.";

        /// <summary>What the game wants you to do with a match right now.</summary>
        public static MatchPlayCase CaseOf(MatchSummary match, DateTime nowUtc)
        {
            // In an open match, "invited" gives Answer, "accepted" or "creator" gives Play or
            // Posted, and other states give None. Outside the window, only a posted round still
            // counts. For example, a closed match you accepted but never played gives None.
            if (match != null && match.IsOpen(nowUtc))
            {
                if (match.you == "invited") return MatchPlayCase.Answer;
                if (match.you == "accepted" || match.you == "creator")
                    return match.youPosted ? MatchPlayCase.Posted : MatchPlayCase.Play;
                return MatchPlayCase.None;
            }

            if (match != null && match.youPosted) return MatchPlayCase.Posted;
            return MatchPlayCase.None;
        }

        public static string FormatName(TournamentFormat format)
        {
            switch (format)
            {
                case TournamentFormat.NetStrokePlay: return "NET STROKE PLAY";
                case TournamentFormat.Stableford:    return "STABLEFORD";
                default:                             return "STROKE PLAY";
            }
        }

        /// <summary>Conditions and greens, joined.</summary>
        public static string ConditionsName(string conditions, string greens)
        {
            // Empty conditions read CALM. Any greens value other than "fast", including null,
            // reads MEDIUM.
            string wind = string.IsNullOrEmpty(conditions) ? "CALM" : MatchRules.PresetName(conditions);
            string speed = greens == "fast" ? "FAST GREENS" : "MEDIUM GREENS";
            return wind + ", " + speed;
        }

        /// <summary>Course, tees, format and conditions joined by the game's spaced dot.</summary>
        public static string Facts(MatchSummary match)
        {
            if (match == null) return string.Empty;
            // A blank or missing course name is replaced with a generic label.
            string course = string.IsNullOrWhiteSpace(match.courseName)
                ? "A CLOUD COURSE" : match.courseName.Trim().ToUpperInvariant();
            return course + Dot + TeeLabels.Phrase(match.tees) + Dot + FormatName(match.format)
                + Dot + ConditionsName(match.conditions, match.greens);
        }

        /// <summary>The status word and the local time the match opens or closes.</summary>
        public static string Window(MatchSummary match, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            if (match == null) return string.Empty;
            // Canceled wins over any time. Closed is checked before not-yet-open, so a match past
            // its close time reads CLOSED even if its open time is later.
            if (match.canceled) return "CANCELED";
            DateTime closesLocal = Local(match.closesUtc, zone);
            if (nowUtc >= match.closesUtc)
                return "CLOSED " + closesLocal.ToString("MMM d", s_invariant).ToUpperInvariant();
            if (nowUtc < match.opensUtc)
                return "OPENS " + Local(match.opensUtc, zone).ToString("ddd h:mm tt", s_invariant).ToUpperInvariant();
            return "CLOSES " + closesLocal.ToString("ddd h:mm tt", s_invariant).ToUpperInvariant();
        }

        /// <summary><c>COURSE   ·   CLOSES FRI 6:00 PM   ·   1 OF 2 PLAYED</c>.</summary>
        public static string RowDetail(MatchSummary match, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            if (match == null) return string.Empty;
            string course = string.IsNullOrWhiteSpace(match.courseName) ? "A CLOUD COURSE" : match.courseName.Trim().ToUpperInvariant();
            // The divisor is at least 1, so a match nobody has accepted reads "0 OF 1 PLAYED"
            // rather than "0 OF 0".
            return course + Dot + Window(match, nowUtc, zone) + Dot
                + match.posted.ToString(s_invariant) + " OF " + Math.Max(1, match.accepted).ToString(s_invariant) + " PLAYED";
        }

        /// <summary>The row's trailing word.</summary>
        public static string RowTag(MatchSummary match, DateTime nowUtc)
        {
            switch (CaseOf(match, nowUtc))
            {
                case MatchPlayCase.Answer: return "INVITED";
                case MatchPlayCase.Play:   return "PLAY";
                case MatchPlayCase.Posted: return "PLAYED";
            }
            // Reached only when CaseOf returned None. CaseOf accepts null, so null has to be
            // checked here.
            if (match == null) return string.Empty;
            if (match.canceled) return "CANCELED";
            if (match.you == "declined") return "DECLINED";
            if (match.you == "left") return "LEFT";
            // An open match with no other status gets no tag.
            return nowUtc >= match.closesUtc ? "CLOSED" : string.Empty;
        }

        /// <summary>What this match means to you, said plainly at the top of the detail.</summary>
        public static string YouLine(MatchSummary match, DateTime nowUtc)
        {
            if (match == null) return string.Empty;
            string host = string.IsNullOrWhiteSpace(match.createdByName) ? "a friend" : match.createdByName.Trim();
            switch (CaseOf(match, nowUtc))
            {
                case MatchPlayCase.Answer:
                    return "You're invited by " + host + ". Accept to play one round before it closes.";
                case MatchPlayCase.Play:
                    // Play is the case both for the creator and for an accepted player, so the
                    // wording depends on which one it is.
                    return match.you == "creator"
                        ? "You made this match. Play your round before it closes."
                        : "You're in. Play your round before it closes.";
                case MatchPlayCase.Posted:
                    return "Your round is in.";
            }
            if (match.canceled) return "This match was canceled.";
            if (match.you == "declined") return "You declined this match.";
            if (match.you == "left") return "You left this match.";
            return "This match has closed.";
        }

        /// <summary>The line under a player's name in the detail.</summary>
        public static string PlayerDetail(MatchPlayer player, TimeZoneInfo zone = null)
        {
            if (player == null) return string.Empty;
            string answer;
            // Invited, declined and left return early without the played part. An unknown state is
            // shown uppercased as it came, and an empty one reads IN.
            switch (player.state)
            {
                case "creator":  answer = "MADE THE MATCH"; break;
                case "accepted": answer = "ACCEPTED"; break;
                case "invited":  return "INVITED   ·   NO ANSWER YET";
                case "declined": return "DECLINED";
                case "left":     return "LEFT";
                default: answer = string.IsNullOrEmpty(player.state) ? "IN" : player.state.ToUpperInvariant(); break;
            }
            // The posted date is added only when the cloud sent one. Otherwise the line is just
            // POSTED.
            string played = player.posted
                ? "POSTED" + (player.postedUtc == null ? string.Empty : " " + Local(player.postedUtc.Value, zone).ToString("MMM d", s_invariant).ToUpperInvariant())
                : "NOT PLAYED YET";
            return answer + Dot + played;
        }

        /// <summary>The number that decides a line on the board.</summary>
        public static string Score(LeaderboardRow row, TournamentFormat format)
        {
            if (row == null) return string.Empty;
            // Net scores show one decimal, so 71.5 reads "71.5 NET". Without a net value the gross
            // strokes are shown with no suffix.
            if (format == TournamentFormat.NetStrokePlay)
                return row.net == null ? row.strokes.ToString(s_invariant)
                    : row.net.Value.ToString("0.0", s_invariant) + " NET";
            if (format == TournamentFormat.Stableford)
                return row.points.ToString(s_invariant) + (row.points == 1 ? " PT" : " PTS");
            return row.strokes.ToString(s_invariant) + " (" + RoundHistoryText.ToPar(row.toPar) + ")";
        }

        /// <summary>Every line on a board, in the order the cloud put them.</summary>
        public static List<LeaderboardRow> Rows(Leaderboard board)
        {
            // Flattens every table into one list in cloud order and skips null tables and rows. A
            // null board gives an empty list, not null.
            var rows = new List<LeaderboardRow>();
            if (board?.tables == null) return rows;
            foreach (LeaderboardTable table in board.tables)
                if (table?.rows != null)
                    foreach (LeaderboardRow row in table.rows)
                        if (row != null) rows.Add(row);
            return rows;
        }

        public static string HoursName(int hours)
        {
            return MatchRules.HoursName(hours);
        }

        /// <summary>The small word beside Matches in the rail: an invite waiting, or a round to be played.</summary>
        public static string RailTag(MatchList list, DateTime nowUtc)
        {
            int invites = 0;
            int plays = 0;
            if (list?.matches != null)
                foreach (MatchSummary match in list.matches)
                {
                    MatchPlayCase when = CaseOf(match, nowUtc);
                    if (when == MatchPlayCase.Answer) invites++;
                    else if (when == MatchPlayCase.Play) plays++;
                }
            // Invites take priority and are counted. With 2 invites and 3 rounds to play, the tag
            // reads "2 INVITES". PLAY appears only when there are no invites, and without a count.
            if (invites > 0) return invites.ToString(s_invariant) + (invites == 1 ? " INVITE" : " INVITES");
            return plays > 0 ? "PLAY" : string.Empty;
        }

        /// <summary>The cloud's reason for refusing a match, in plain language.</summary>
        public static string Refusal(string code, string message)
        {
            return FriendsText.Refusal(code, message);
        }

        static DateTime Local(DateTime utc, TimeZoneInfo zone)
        {
            // SpecifyKind relabels the value as UTC without shifting it, so the conversion treats
            // it as UTC whatever kind it was read with. A null zone falls back to the machine's
            // zone.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
        }
    }
}

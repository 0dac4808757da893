using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What a round adds up to, worked out of the scorecard for the screens
    /// that close it: the score counts, the best hole, the places, the winner's
    /// sentence and the subtitle.
    ///
    /// Every figure here is folded out of <see cref="Scorecard"/>, by
    /// <see cref="StablefordScoring"/>, by <see cref="SkinsScoring"/> or by
    /// <see cref="MatchPlayScoring"/>. Nothing here is stored.
    ///
    /// A card with declared sides, played in a team format, is scored over its
    /// sides instead of its players.
    /// </summary>
    public static class RoundTally
    {
        /// <summary>The front-page title on the trophy.</summary>
        public const string Title = "ROUND COMPLETE";

        /// <summary>
        /// The separator between the tally's marks.
        /// </summary>
        public const string Separator = "   ·   ";

        /// <summary>
        /// What the front page is headed — <see cref="Title"/> for a round, or
        /// the holes' name followed by "COMPLETE" for a front or back nine.
        /// </summary>
        public static string TitleFor(RoundHoles holes)
        {
            // Only a front or back nine gets its own heading; any other set of holes reads as a
            // full round.
            if (holes.Kind == RoundHolesKind.Front || holes.Kind == RoundHolesKind.Back)
                return holes.Name + " COMPLETE";
            return Title;
        }

        /// <summary>What a round came to on the card — one player or one side.</summary>
        public struct Counts
        {
            public int Eagles;
            public int Birdies;
            public int Pars;
            public int Bogeys;

            /// <summary>Double bogey or worse.</summary>
            public int Worse;
            public int Holes => Eagles + Birdies + Pars + Bogeys + Worse;
        }

        /// <summary>
        /// What one player came to on the card, each played hole counted by how
        /// far its score finished from par.
        /// <para>Zeroed when nothing has been played.</para>
        /// </summary>
        public static Counts CountsOf(Scorecard card, int player)
        {
            return card == null ? default(Counts) : CountsOf(card,
                hole => card.IsPlayed(player, hole) ? card.StrokesOn(player, hole) : 0);
        }

        /// <inheritdoc cref="CountsOf(Scorecard,int)"/>
        /// <remarks>Over the strokes <paramref name="side"/> scored on each hole.</remarks>
        public static Counts SideCountsOf(Scorecard card, int side)
        {
            return card == null ? default(Counts) : CountsOf(card,
                hole => SideStrokesOn(card, side, hole));
        }

        private static int SideStrokesOn(Scorecard card, int side, int hole)
        {
            // A side scores 0 on a hole outside the card's holes or where the team score cannot be
            // worked out, which makes that hole count as unplayed.
            return card.Teams == null || !card.Holes.Contains(hole)
                || !TeamScoring.TryScoreOn(card.Teams, side, hole, card.StrokesOn, null, out int score)
                ? 0
                : score;
        }

        private static Counts CountsOf(Scorecard card, Func<int, int> strokes)
        {
            Counts counts = default(Counts);
            for (int hole = 0; hole < card.HoleCount; hole++)
            {
                int stroke = strokes(hole);
                // Zero or less means the hole was not played (or the side has no score there) and
                // is left out of every count.
                if (stroke <= 0)
                    continue;

                switch (stroke - card.ParOf(hole))
                {
                    // Any score two or more under par counts as an eagle, so an albatross or a
                    // hole in one on a par 4 lands here too.
                    case var under when under <= -2:
                        counts.Eagles++;
                        break;
                    case -1:
                        counts.Birdies++;
                        break;
                    case 0:
                        counts.Pars++;
                        break;
                    case 1:
                        counts.Bogeys++;
                        break;
                    // Reached for anything two or more over par.
                    default:
                        counts.Worse++;
                        break;
                }
            }

            return counts;
        }

        /// <summary>
        /// The counts as one line, best scores first, with <see cref="Separator"/>
        /// between them — empty when nothing was played.
        /// <para>Birdies, pars and bogeys are always said, even at zero; eagles
        /// and double bogeys or worse only when there are any.</para>
        /// </summary>
        public static string CountsLine(Counts counts)
        {
            // An empty counts line stands for "nothing played", so callers can tell that case from
            // a line of zeros.
            if (counts.Holes <= 0)
                return string.Empty;

            List<string> marks = new List<string>(5);
            if (counts.Eagles > 0)
                marks.Add(Counted(counts.Eagles, "EAGLE", "EAGLES"));
            marks.Add(Counted(counts.Birdies, "BIRDIE", "BIRDIES"));
            marks.Add(Counted(counts.Pars, "PAR", "PARS"));
            marks.Add(Counted(counts.Bogeys, "BOGEY", "BOGEYS"));
            if (counts.Worse > 0)
                marks.Add(Counted(counts.Worse, "DOUBLE BOGEY OR WORSE", "DOUBLE BOGEYS OR WORSE"));

            return string.Join(Separator, marks);
        }

        private static string Counted(int count, string one, string several)
            => count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : several);

        /// <summary>
        /// The hole a player played best on — the one furthest under par, the
        /// higher par winning a tie — at its zero-based index, or -1 when
        /// nothing was played.
        /// </summary>
        public static int BestHole(Scorecard card, int player)
        {
            return card == null ? -1 : BestHole(card,
                hole => card.IsPlayed(player, hole) ? card.StrokesOn(player, hole) : 0);
        }

        /// <summary>
        /// The best of the holes where <paramref name="strokes"/> is above zero,
        /// or -1 when there are none.
        /// </summary>
        static int BestHole(Scorecard card, Func<int, int> strokes)
        {
            int best = -1;
            for (int hole = 0; hole < card.HoleCount; hole++)
            {
                if (strokes(hole) <= 0)
                    continue;

                // The first played hole is taken as the best so far, with no comparison needed.
                if (best < 0)
                    best = hole;
                else
                {
                    int margin = strokes(hole) - card.ParOf(hole);
                    int bestMargin = strokes(best) - card.ParOf(best);
                    // A lower margin to par wins; on an equal margin the higher par wins, and on
                    // an equal par too the earlier hole is kept. Birdie on a par 5 beats birdie on
                    // a par 3.
                    if (margin < bestMargin || (margin == bestMargin && card.ParOf(hole) > card.ParOf(best)))
                        best = hole;
                }
            }

            return best;
        }

        /// <summary>
        /// The best hole of a round, read out as "BEST HOLE · BIRDIE ON 12, A PAR 4",
        /// and empty when none of its holes has been played.
        /// </summary>
        public static string BestHoleLine(Scorecard card, int player)
        {
            return card == null ? string.Empty : BestHoleLine(card,
                hole => card.IsPlayed(player, hole) ? card.StrokesOn(player, hole) : 0);
        }

        /// <inheritdoc cref="BestHoleLine(Scorecard,int)"/>
        /// <remarks>Over the strokes <paramref name="side"/> scored on each hole.</remarks>
        public static string SideBestHoleLine(Scorecard card, int side)
        {
            return card == null ? string.Empty : BestHoleLine(card,
                hole => SideStrokesOn(card, side, hole));
        }

        static string BestHoleLine(Scorecard card, Func<int, int> strokes)
        {
            int hole = BestHole(card, strokes);
            return hole < 0
                ? string.Empty
                : "BEST HOLE" + Separator
                    + ScorecardPanel.ScoreName(strokes(hole), card.ParOf(hole))
                    + " ON " + (hole + 1).ToString(CultureInfo.InvariantCulture)
                    + ", A PAR " + card.ParOf(hole).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One player's finishing place — 1 for the winner, 2 next, and on — and
        /// whether anyone shares it, which is what the label says as a "T" in
        /// front of the number.
        /// </summary>
        public struct Standing
        {
            /// <summary>A player, or a side when <see cref="Side"/> is set.</summary>
            public int Player;

            /// <summary>1, 2, 3 … — the same for everyone tied.</summary>
            public int Place;

            /// <summary>Someone else sits on the same place.</summary>
            public bool Tied;

            /// <summary>Strokes over the whole round.</summary>
            public int Strokes;

            /// <summary>Strokes relative to par — positive is over.</summary>
            public int ToPar;

            /// <summary>
            /// The net total when <see cref="Net"/> is set, otherwise the gross total.
            /// </summary>
            public int NetStrokes;

            /// <summary>The net score — <see cref="NetStrokes"/> to par.</summary>
            public int NetToPar;

            /// <summary>Whether the round was reckoned net.</summary>
            public bool Net;

            /// <summary>
            /// Whether <see cref="Player"/> is one of the card's sides rather than
            /// a player.
            /// </summary>
            public bool Side;

            /// <summary>
            /// What the places were reckoned over, higher being better — strokes to
            /// par negated, points, skins or holes up.
            /// </summary>
            public int Measure;
        }

        /// <summary>
        /// Every player's place in the round, the winner first.
        ///
        /// A strokes round is placed by strokes to par (net where the card is net
        /// and the format takes handicaps), Stableford by points, Skins by
        /// <see cref="SkinsResult.Won"/> and a two-player match by holes up.
        ///
        /// Under sides in a team format the standings are the sides'.
        /// </summary>
        public static List<Standing> Standings(Scorecard card, RoundFormat format)
        {
            List<Standing> standings = new List<Standing>();
            if (card == null)
                return standings;

            if (IsTeamCard(card, format))
                return SideStandings(card);

            // Net only where the card is net and the format takes handicaps.
            bool net = card.IsNet && RoundFormats.TakesHandicaps(format);

            // Best ball is placed over a single entry, player 0, so there is nothing to tie or
            // compare.
            int players = format == RoundFormat.BestBall ? 1 : card.PlayerCount;
            // Skins needs at least two players to be calculated; with fewer, the measure stays
            // strokes to par negated.
            SkinsResult skins = format == RoundFormat.Skins && players >= 2
                ? Skins(card, players) : null;
            MatchStatus match = format == RoundFormat.MatchPlay && players == 2 ? Match(card) : null;

            for (int player = 0; player < players; player++)
            {
                int place = net ? card.NetToParOf(player) : card.ToParOf(player);
                // Strokes to par is negated so that "higher is better" holds for every format; +2
                // becomes -2 and ranks below -1.
                int measure = -place;
                if (skins != null)
                    measure = skins.Won[player];
                else if (match != null)
                    measure = player == 0 ? match.Lead : -match.Lead;
                else if (format == RoundFormat.Stableford)
                    measure = PointsOf(card, player);
                standings.Add(new Standing
                {
                    Player = player,
                    Strokes = card.TotalStrokesOf(player),
                    ToPar = card.ToParOf(player),
                    NetStrokes = net ? card.NetTotalOf(player) : card.TotalStrokesOf(player),
                    NetToPar = net ? card.NetToParOf(player) : card.ToParOf(player),
                    Net = net,
                    Measure = measure
                });
            }

            return Placed(standings);
        }

        /// <summary>
        /// Whether the card scores as sides — declared sides, more than one
        /// player, and a team format.
        /// </summary>
        static bool IsTeamCard(Scorecard card, RoundFormat format)
            => card != null
            && card.Teams != null
            && card.PlayerCount > 1
            && RoundFormats.IsTeamFormat(format)
            && card.Teams.SideCount > 0;

        /// <summary>
        /// The sides' standings for <see cref="Standings"/> — one entry a side,
        /// placed by the side's score to par, or by holes up when the sides play
        /// a foursome match.
        /// </summary>
        static List<Standing> SideStandings(Scorecard card)
        {
            List<Standing> standings = new List<Standing>();
            MatchStatus foursome = card.HasSides && card.TeamPlay == TeamPlay.Match
                ? card.SideMatch() : null;
            for (int side = 0; side < card.Teams.SideCount; side++)
            {
                int strokes = card.SideTotalOf(side);
                int toPar = card.SideToParOf(side);
                standings.Add(new Standing
                {
                    Player = side,
                    Side = true,
                    Strokes = strokes,
                    ToPar = toPar,
                    NetStrokes = strokes,
                    NetToPar = toPar,
                    Net = card.IsNet,
                    Measure = foursome != null ? (side == 0 ? foursome.Lead : -foursome.Lead) : -toPar
                });
            }

            return Placed(standings);
        }

        /// <summary>Ordered top place first, with each one's place and tie called out.</summary>
        static List<Standing> Placed(List<Standing> standings)
        {
            // A stable insertion sort: entries with the same measure keep the
            // order they came in.
            for (int i = 1; i < standings.Count; i++)
            {
                Standing s = standings[i];
                int j = i - 1;
                // Shifts right only entries with a strictly smaller measure, so an equal measure
                // stops the scan and ties keep their input order (player or side index order). A
                // higher measure always moves ahead.
                for (; j >= 0 && standings[j].Measure < s.Measure; j--)
                    standings[j + 1] = standings[j];
                standings[j + 1] = s;
            }

            for (int i = 0; i < standings.Count; i++)
            {
                Standing s = standings[i];
                // Ties are found only by comparing neighbours, which works because the sort above
                // has already put equal measures next to each other.
                bool above = i > 0 && standings[i - 1].Measure == s.Measure;
                bool below = i + 1 < standings.Count && standings[i + 1].Measure == s.Measure;
                // A tie takes the place of the entry above it, and the next distinct measure takes
                // its index plus one, so measures 5, 5, 3 come out as places 1, 1, 3.
                s.Place = above ? standings[i - 1].Place : i + 1;
                // Both neighbours are checked so the first entry of a tied run is marked tied too,
                // not just the ones after it.
                s.Tied = above || below;
                standings[i] = s;
            }

            return standings;
        }

        /// <summary>"1ST", "2ND", "3RD", "4TH" … with the usual exceptions for teens and "T2" when shared.</summary>
        public static string PlaceName(int place, bool tied)
        {
            string number = place.ToString(CultureInfo.InvariantCulture);
            // A shared place takes no suffix, so a tie for second reads "T2", not "T2ND".
            if (tied)
                return "T" + number;

            int lastTwo = place % 100;
            int last = place % 10;
            // Checked before the last digit so 11, 12, 13, 111 and 112 read "TH" and not "ST",
            // "ND" or "RD".
            string suffix = lastTwo >= 11 && lastTwo <= 13 ? "TH"
                : last == 1 ? "ST"
                : last == 2 ? "ND"
                : last == 3 ? "RD"
                : "TH";
            return number + suffix;
        }

        /// <summary>
        /// What the place was reckoned over — "7 PTS", "1 SKIN", the gross
        /// strokes ("72 GROSS") for a net strokes round, and nothing otherwise
        /// or for a side.
        /// </summary>
        public static string MeasureText(Standing standing, RoundFormat format)
        {
            if (standing.Side)
                return string.Empty;

            string number = standing.Measure.ToString(CultureInfo.InvariantCulture);
            switch (format)
            {
                case RoundFormat.Stableford: return number + (standing.Measure == 1 ? " PT" : " PTS");
                case RoundFormat.Skins: return number + (standing.Measure == 1 ? " SKIN" : " SKINS");
                case RoundFormat.StrokePlay:
                    // A net strokes round shows the gross total beside the net score; a gross
                    // strokes round shows no measure.
                    return standing.Net
                        ? standing.Strokes.ToString(CultureInfo.InvariantCulture) + " GROSS"
                        : string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// A player's running score — "+3 THRU 14", or "NET +3 THRU 14" on a net
        /// card. Empty when the player has played nothing.
        /// </summary>
        public static string ThroughLine(Scorecard card, int player)
        {
            // A null card counts as nothing played, so the conditional below never dereferences
            // it.
            int through = card != null ? card.HolesPlayedBy(player) : 0;
            return through <= 0
                ? string.Empty
                : (card.IsNet ? "NET " + Scorecard.FormatToPar(card.NetToParOf(player)) : Scorecard.FormatToPar(card.ToParOf(player)))
                    + " THRU " + through.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The handicap strokes received on a hole — "1 HANDICAP STROKE",
        /// "2 HANDICAP STROKES" — and nothing when none are received.
        /// </summary>
        public static string StrokesHereText(int received)
        {
            if (received <= 0)
                return string.Empty;
            return received == 1
                ? "1 HANDICAP STROKE"
                : received.ToString(CultureInfo.InvariantCulture) + " HANDICAP STROKES";
        }

        /// <summary>
        /// A net round's score as its label reads it — net strokes and the net
        /// score to par, e.g. "NET 72   +1".
        /// </summary>
        public static string NetScoreText(Standing standing)
            => "NET " + standing.NetStrokes.ToString(CultureInfo.InvariantCulture)
                + "   " + Scorecard.FormatToPar(standing.NetToPar);

        /// <summary>
        /// Whether <paramref name="standing"/> out of a round of
        /// <paramref name="format"/> is shown net — only a net strokes round is.
        /// </summary>
        public static bool ShowsNetStrokes(Standing standing, RoundFormat format)
            => standing.Net && format == RoundFormat.StrokePlay;

        /// <summary>
        /// One sentence saying who won the round and by how much, e.g.
        /// "… WINS BY 2 STROKES" or "…, … AND … TIE ON 31 POINTS".
        ///
        /// Two or more winners "TIE", one player "WINS", and a side of several
        /// players "WIN". Net rounds count net strokes.
        ///
        /// A two-player match is described by <see cref="MatchPlayScoring"/>.
        /// Empty for fewer than two players and for <see cref="RoundFormat.BestBall"/>.
        /// </summary>
        public static string Headline(Scorecard card, RoundFormat format, Func<int, string> nameOf)
        {
            // Fewer than two players leaves nobody to beat, and standings[1] is read below, so
            // this guard keeps that index in range.
            if (card == null || nameOf == null || card.PlayerCount < 2
                || format == RoundFormat.BestBall)
            {
                return string.Empty;
            }

            if (IsTeamCard(card, format))
                return SideHeadline(card, nameOf);

            // Checked before the standings so a two-player match is told as a match result and not
            // as a margin of holes.
            if (format == RoundFormat.MatchPlay && card.PlayerCount == 2)
                return MatchPlayScoring.Describe(Match(card), nameOf(0), nameOf(1));

            List<Standing> standings = Standings(card, format);

            List<string> winners = new List<string>();
            foreach (Standing standing in standings)
            {
                if (standing.Place == 1)
                    winners.Add((nameOf(standing.Player) ?? string.Empty).Trim().ToUpperInvariant());
            }

            Standing leader = standings[0];
            // Three winners read "A, B AND C"; two read "A AND B".
            string subject = winners.Count == 1
                ? winners[0]
                : string.Join(", ", winners.GetRange(0, winners.Count - 1)) + " AND " + winners[winners.Count - 1];

            if (winners.Count > 1)
            {
                switch (format)
                {
                    case RoundFormat.Skins:
                        return subject + " TIE ON " + Counted(leader.Measure, "SKIN", "SKINS");
                    case RoundFormat.Stableford:
                        return subject + " TIE ON " + Counted(leader.Measure, "POINT", "POINTS");
                    default:
                        return subject + " TIE AT " + (leader.Net
                            ? "NET " + Scorecard.FormatToPar(leader.NetToPar)
                            : Scorecard.FormatToPar(leader.ToPar));
                }
            }

            switch (format)
            {
                case RoundFormat.Skins:
                    return subject + " WINS " + Counted(leader.Measure, "SKIN", "SKINS");
                case RoundFormat.Stableford:
                    return subject + " WINS WITH " + Counted(leader.Measure, "POINT", "POINTS");
                default:
                    return subject + " WINS BY " + (leader.Net
                        ? Counted(leader.Measure - standings[1].Measure, "NET STROKE", "NET STROKES")
                        : Counted(leader.Measure - standings[1].Measure, "STROKE", "STROKES"));
            }
        }

        /// <summary>
        /// <see cref="Headline"/> under sides: a foursome's match line, or else
        /// the sides' standings by strokes.
        /// </summary>
        static string SideHeadline(Scorecard card, Func<int, string> nameOf)
        {
            if (!card.HasSides)
                return string.Empty;

            TeamSides teams = card.Teams;
            if (card.TeamPlay == TeamPlay.Match)
                return SideMatchLine(card, nameOf);

            List<Standing> standings = SideStandings(card);
            Standing leader = standings[0];
            // Only the top two are compared, so a tie among lower sides does not change the
            // sentence.
            if (standings[1].Measure == leader.Measure)
            {
                string at = leader.Net
                    ? "NET " + Scorecard.FormatToPar(leader.NetToPar)
                    : Scorecard.FormatToPar(leader.ToPar);
                // With partners the tied sides are not named one by one; otherwise only sides 0
                // and 1 are named.
                string subject = teams.HasPartners ? "THE TEAMS" : SideName(teams, 0, nameOf) + " AND " + SideName(teams, 1, nameOf);
                return subject + " TIE AT " + at;
            }

            // A side of more than one player takes the plural verb "WIN".
            bool several = teams.PlayersOf(leader.Player).Count > 1;
            int measure = leader.Measure - standings[1].Measure;
            return SideName(teams, leader.Player, nameOf) + (several ? " WIN BY " : " WINS BY ")
                + (leader.Net
                    ? Counted(measure, "NET STROKE", "NET STROKES")
                    : Counted(measure, "STROKE", "STROKES"));
        }

        /// <summary>
        /// The match between the card's two sides, as <see cref="MatchPlayScoring"/>
        /// describes it. Empty when the card does not play sides.
        /// </summary>
        public static string SideMatchLine(Scorecard card, Func<int, string> nameOf)
        {
            if (card == null || !card.HasSides)
                return string.Empty;
            TeamSides teams = card.Teams;
            return MatchPlayScoring.Describe(card.SideMatch(),
                SideName(teams, 0, nameOf), SideName(teams, 1, nameOf),
                teams.PlayersOf(0).Count > 1, teams.PlayersOf(1).Count > 1);
        }

        static string SideName(TeamSides sides, int side, Func<int, string> nameOf)
            => sides.NameOf(side, nameOf, 32, " AND ");

        /// <summary>
        /// The side games the round was played for, one line each. Empty for a
        /// round played for none; a game whose tally is empty adds no line.
        /// </summary>
        public static string SideGamesText(Scorecard card, Func<int, string> nameOf, DistanceUnit unit)
        {
            if (card == null || !card.SideGames.Any)
                return string.Empty;
            string swing = SideGameText.Tally(SideGame.ClosestToPin, card.SideGames, card.Holes,
                card.PlayerCount, nameOf, unit);
            string swoop = SideGameText.Tally(SideGame.LongDrive, card.SideGames, card.Holes,
                card.PlayerCount, nameOf, unit);
            // The newline is added only when both lines have text, so an empty tally leaves no
            // blank line.
            return swing.Length <= 0 || swoop.Length <= 0 ? swing + swoop : swing + "\n" + swoop;
        }

        /// <summary>A player's Stableford points, net where the card is net.</summary>
        public static int PointsOf(Scorecard card, int player)
            => card == null
                ? 0
                : StablefordScoring.Total(card.HoleCount,
                    hole => card.IsPlayed(player, hole) ? card.StrokesOn(player, hole) : 0,
                    card.ParOf,
                    // Received strokes only on a net card; a gross card passes none.
                    card.IsNet ? (Func<int, int>)(hole => card.ReceivedOn(player, hole)) : null);

        /// <summary>The skins the first <paramref name="players"/> players won over the card's holes.</summary>
        public static SkinsResult Skins(Scorecard card, int players)
        {
            if (card == null || card.Holes.Count <= 0)
                return null;

            // Received strokes only on a net card.
            Func<int, int, int> received = card.IsNet ? (Func<int, int, int>)card.ReceivedOn : null;
            return SkinsScoring.Calculate(players, card.Holes.First, card.Holes.Count, card.StrokesOn, received);
        }

        /// <summary>
        /// The match's state on a card, scored by <see cref="MatchPlayScoring"/>
        /// with conceded holes taken into account. Null when the card has no holes.
        /// </summary>
        public static MatchStatus Match(Scorecard card)
        {
            if (card == null || card.Holes.Count <= 0)
                return null;

            // Match-play received strokes only on a net card.
            Func<int, int, int> received = card.IsNet ? (Func<int, int, int>)card.MatchReceivedOn : null;
            return MatchPlayScoring.Calculate(card.Holes.First, card.Holes.Count,
                card.StrokesOn, received, card.ConcededBy);
        }

        /// <summary>
        /// The one line the tally is headed with — course, holes, par, format
        /// and day, e.g. "LAKESIDE LINKS · 18 HOLES · PAR 72 · STABLEFORD · SEP 14, 2025".
        /// An empty course is left out, and a plain strokes round names no format.
        /// </summary>
        public static string Subtitle(string course, int holes, int par, RoundFormat format, System.DateTime day)
            => Subtitle(course, RoundHoles.All(holes), par, format, day);

        /// <summary>
        /// <see cref="Subtitle(string,int,int,RoundFormat,DateTime)"/> over the
        /// holes a round is kept over.
        /// </summary>
        public static string Subtitle(string course, RoundHoles holes, int par, RoundFormat format, System.DateTime day)
            => Subtitle(course, holes, par, format, day, RoundScoring.Gross);

        /// <summary>
        /// <see cref="Subtitle(string,RoundHoles,int,RoundFormat,DateTime)"/> with
        /// the format named with its scoring.
        /// </summary>
        public static string Subtitle(string course, RoundHoles holes, int par, RoundFormat format,
            System.DateTime day, RoundScoring scoring)
            => Subtitle(course, holes, par, format, day, scoring, TeamPlay.Match, 0);

        /// <summary>
        /// <see cref="Subtitle(string,RoundHoles,int,RoundFormat,DateTime,RoundScoring)"/>,
        /// with the format named with its team play and number of sides.
        /// </summary>
        public static string Subtitle(string course, RoundHoles holes, int par, RoundFormat format,
            System.DateTime day, RoundScoring scoring, TeamPlay play, int sides)
        {
            List<string> parts = new List<string>(5);
            if (!string.IsNullOrWhiteSpace(course))
                parts.Add(course.Trim().ToUpperInvariant());
            parts.Add(holes.Name);
            parts.Add("PAR " + par.ToString(CultureInfo.InvariantCulture));

            string name = RoundFormats.Name(format, scoring, play, sides);
            // A plain gross strokes round names no format; one whose scoring, team play or sides
            // change its name still shows it.
            if (format != RoundFormat.StrokePlay || name != RoundFormats.Name(format))
                parts.Add(name);

            // Invariant culture keeps month names in English whatever the device locale,
            // upper-cased to match the other parts.
            parts.Add(day.ToString("MMM d, yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());

            return string.Join(Separator, parts);
        }
    }
}

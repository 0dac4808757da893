using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// One place for the drill screens' words.  The playing panel and the
    /// results screen both build their labels from here.  Distances follow the
    /// unit they are handed.
    /// </summary>
    public static class DrillHudText
    {
        /// <summary>The words a waiting station puts in the hint line, kept in
        /// step with the control scheme.</summary>
        static string s_nextStationHint;
        static int s_hintVersion = -1;

        public static string NextStationHint
        {
            get
            {
                // The cache is rebuilt whenever the control scheme's prompt version moves on, so a
                // rebind shows the new key cap. The starting version of -1 and the null check both
                // force a build on first read.
                if (s_nextStationHint == null || s_hintVersion != GameControls.PromptVersion)
                {
                    s_hintVersion = GameControls.PromptVersion;
                    s_nextStationHint = KeyCaps.Now(GameAction.Confirm) + "   ·   NEXT STATION";
                }
                return s_nextStationHint;
            }
        }

        /// <summary>Shown when the current round has to be finished first.</summary>
        public const string FinishRoundFirst = "FINISH THIS ROUND FIRST";

        /// <summary>Shown when the current drill has to be finished first.</summary>
        public const string FinishDrillFirst = "FINISH THIS DRILL FIRST";

        // The ball counts a drill can be started with: one only, or one to
        // three where the drill offers a choice.
        static readonly int[] s_oneBall      = { 1 };
        /// <summary>
        /// Both arrays are shared by every caller of 'BallChoices', so writing into a returned
        /// array changes it for all drills.
        /// </summary>
        static readonly int[] s_upToThreeBalls = { 1, 2, 3 };

        /// <summary>The counts the home screen's arrows step between for this
        /// drill.</summary>
        public static int[] BallChoices(DrillKind kind) =>
            DrillText.OffersBalls(kind) ? s_upToThreeBalls : s_oneBall;

        public static string NameOf(IReadOnlyList<string> names, int player)
        {
            // A null list, a negative index or one past the end falls through to the numbered
            // fallback, just as a blank name does. The number is one-based, so player 2 reads
            // "PLAYER 3".
            string name = names is not null && player >= 0 && player < names.Count ? names[player] : null;
            return !string.IsNullOrWhiteSpace(name)
                ? name.Trim().ToUpperInvariant()
                : "PLAYER " + (player + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"1" / "T2" – the same shape the rankings screen puts up.</summary>
        public static string PlaceText(int place, bool tied) =>
            (tied ? "T" : string.Empty) + place.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A station's row in the table: its number, then what it is (the
        /// yardage or the exercise) in the chosen unit.
        /// </summary>
        public static string StationLabel(DrillStation station, DistanceUnit unit)
        {
            // A null station gives an empty label, not an exception.
            if (station is null) return string.Empty;
            string what = station.IsCell ? DrillText.CellName(station) : DrillText.StationDistance(station, unit);
            // The station number is shown one-based, so index 0 reads "1".
            return (station.Index + 1).ToString(CultureInfo.InvariantCulture) + "   " + what;
        }

        /// <summary>
        /// An attempt's line, with a warning added when the swing carried like
        /// a full one.
        /// </summary>
        public static string AttemptLine(DrillGame game, DrillAttempt attempt, DistanceUnit unit,
            IReadOnlyDictionary<string, double> carries)
        {
            // A missing game or attempt gives an empty line, so the full-swing check is never
            // reached with nulls.
            if (game is null || attempt is null) return string.Empty;
            string line = DrillText.AttemptLine(game.Kind, attempt, unit);
            return WedgeChart.LooksLikeAFullSwing(game, attempt, carries)
                ? line + "   ·   THAT LOOKED LIKE A FULL SWING"
                : line;
        }

        /// <summary>
        /// The round chart's distances note: whose clubs it holds, then whether
        /// it went to disk or lasts for this session only, and any swing left
        /// out.
        /// </summary>
        public static string DistancesNote(IReadOnlyList<string> names, bool written,
            IReadOnlyList<string> leftOut = null)
        {
            var who = new List<string>();
            if (names is not null)
                foreach (string name in names)
                    who.Add((string.IsNullOrWhiteSpace(name) ? "the player" : name.Trim().ToUpperInvariant()) + "'s");
            // No names gives "your". One name stands alone. Three give "A's, B's and C's", with no
            // comma before the "and".
            string whose = who.Count == 0 ? "your" : who.Count == 1
                ? who[0] : string.Join(", ", who.GetRange(0, who.Count - 1)) + " and " + who[who.Count - 1];
            return "The chart was saved as " + whose + " distances: the caddie picks by them, half and three-quarter swings included."
                + (written ? string.Empty : " They last for this session only: they could not be saved to disk.")
                + LeftOutSentence(leftOut);
        }

        /// <summary>Which swings were left out of the chart, said after
        /// 'DistancesNote' in the note's own pitch.</summary>
        public static string LeftOutSentence(IReadOnlyList<string> leftOut)
        {
            if (leftOut is null || leftOut.Count == 0) return string.Empty;
            var named = new List<string>();
            // Blank swing names are dropped. If every name is blank, nothing is added to the note.
            foreach (string swing in leftOut)
                if (!string.IsNullOrWhiteSpace(swing)) named.Add("the " + swing.Trim());
            if (named.Count == 0) return string.Empty;
            string list = named.Count == 1 ? named[0]
                : string.Join(", ", named.GetRange(0, named.Count - 1)) + " and " + named[named.Count - 1];
            // The list is non-empty here because of the check above. Its first letter is raised
            // because this sentence follows the full stop that ends 'DistancesNote'.
            string said = char.ToUpperInvariant(list[0]) + list.Substring(1);
            return " " + said + (named.Count == 1
                ? " was left out: it carried like a full swing."
                : " were left out: they carried like full swings.");
        }

        /// <summary>
        /// A player's best attempt, read back: the drill's points, or a
        /// distance game's distance in the chosen unit.
        /// </summary>
        public static string BestText(DrillAttempt best, DrillKind kind, DistanceUnit unit)
        {
            if (best is null) return "-";
            // Distance games keep their points in meters, so the value goes through the unit
            // conversion. Other drills print the raw count.
            return DrillScoring.PointsAreMeters(kind)
                ? DrillText.WholeDistance(best.Points, unit)
                : best.Points.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The line that sets the sheet apart: course, then stations, then the
        /// balls-per-station layout only where there are more than one.
        /// </summary>
        public static string Subtitle(string courseName, int stations, int ballsPerStation, int players)
        {
            string text = (courseName ?? string.Empty).Trim().ToUpperInvariant();
            // The separator is added only when a course name is left after trimming, so a blank
            // course does not start the line with a dot.
            text += (text.Length > 0 ? "   ·   " : string.Empty)
                + stations.ToString(CultureInfo.InvariantCulture)
                + (stations == 1 ? " STATION" : " STATIONS");
            // The ball count appears only when it is above one, and the player count likewise, so
            // a solo single-ball sheet shows just the course and stations.
            if (ballsPerStation > 1)
                text += "   ·   " + ballsPerStation.ToString(CultureInfo.InvariantCulture) + " BALLS EACH";
            if (players > 1)
                text += "   ·   " + players.ToString(CultureInfo.InvariantCulture) + " PLAYERS";
            return text;
        }

        /// <summary>
        /// The summary line of a results sheet: who won and on how many
        /// points, keeping the names exactly as they were given.
        /// </summary>
        public static string Summary(IReadOnlyList<DrillScoreRow> ranking)
        {
            if (ranking is null || ranking.Count == 0) return string.Empty;
            // With a single player there is no one to beat, so only the points are shown, without
            // "WINS".
            if (ranking.Count == 1) return ranking[0].Points;
            var leaders = new List<string>();
            foreach (var row in ranking)
                if (row.Place == ranking[0].Place) leaders.Add(row.Name);
            return leaders.Count == 1
                ? leaders[0] + " WINS   ·   " + ranking[0].Points
                : string.Join(", ", leaders.GetRange(0, leaders.Count - 1)) + " AND " + leaders[leaders.Count - 1]
                  + " TIE   ·   " + ranking[0].Points;
        }

        /// <summary>
        /// The sentence that goes under the button once a sheet has been
        /// written: the path it went to, or that it could not be.
        /// </summary>
        public static string ExportNote(string path) =>
            string.IsNullOrEmpty(path) ? "The CSV could not be written."
                                       : "The CSV was saved to " + path + ".";

        /// <summary>The bottom hint while the game is waiting for the next station.</summary>
        public static string Hint(bool waitingForNext, bool isOver) =>
            waitingForNext && !isOver ? NextStationHint : string.Empty;

        /// <summary>
        /// Everything the hole scene's drill panel puts up, read back from the
        /// one canonical game – the player(s) with their points, whose turn it
        /// is, the station line, the last attempt's feedback, and the hint.
        /// Turning it into widgets is the scene's business.
        /// </summary>
        public static DrillHudView HudView(DrillGame game, string courseName,
            IReadOnlyList<string> names, DistanceUnit unit,
            string lastFeedback, bool waitingForNext)
        {
            // A blank course name leaves the title as the game's own, with no trailing separator.
            var view = new DrillHudView
            {
                Title    = game.Title
                         + (string.IsNullOrWhiteSpace(courseName) ? string.Empty
                                                                  : "   ·   " + courseName.Trim().ToUpperInvariant()),
                Station  = DrillText.StationLine(game, unit),
                Last     = lastFeedback ?? string.Empty,
                Hint     = Hint(waitingForNext, game.IsOver),
            };
            // One score row is built per player in game order. Place and feedback stay empty while
            // play goes on.
            for (int p = 0; p < game.PlayerCount; p++)
                view.Scores.Add(new DrillScoreRow
                {
                    Name     = NameOf(names, p),
                    Points   = game.StationsPlayed(p) == 0 ? "–"
                                                           : DrillText.Points(game.Kind, game.TotalPoints(p), unit),
                    Current  = !game.IsOver && p == game.CurrentPlayer,
                    Place    = string.Empty,
                    Feedback = string.Empty,
                });
            return view;
        }

        /// <summary>
        /// Everything the results screen puts up: who won, by how much, and who
        /// was wherever – from the one canonical game and the names it played
        /// under, in the chosen unit.
        /// </summary>
        public static DrillResultsView ResultsView(DrillGame game, string courseName,
            IReadOnlyList<string> names, DistanceUnit unit)
        {
            var view = new DrillResultsView
            {
                Title    = game.Title,
                Subtitle = Subtitle(courseName, game.Stations.Count, game.BallsPerStation, game.PlayerCount),
                // The players as the game itself numbers them: the carry chart
                // reads the same back ('ChartRows').
                PlayerNames = new string[game.PlayerCount],
            };
            // 'PlayerNames' follows the game's own player numbers, not the ranking order. The
            // chart rows and the 'Best' cells index by that same number.
            for (int p = 0; p < game.PlayerCount; p++) view.PlayerNames[p] = NameOf(names, p);
            foreach (int player in game.Ranking())
            {
                int place = game.Place(player);
                view.Ranking.Add(new DrillScoreRow
                {
                    Name     = NameOf(names, player),
                    Points   = DrillText.Points(game.Kind, game.TotalPoints(player), unit),
                    Current  = place == 1,
                    Place    = PlaceText(place, game.IsTied(player)),
                    Feedback = game.Feedback(player, unit) ?? string.Empty,
                });
            }
            // Only a carry chart swaps the per-station table for club rows and offers to save
            // distances. Other drills list each station's best per player.
            if (game.Kind == DrillKind.WedgeMatrix)
            {
                view.ChartColumns = DrillText.ChartColumns();
                view.Stations.AddRange(ChartRows(game, view.PlayerNames, unit));
                view.OffersDistances      = true;
                view.DistancesHint        = WedgeChart.Why(game) ?? string.Empty;
                // Saving is offered only when 'WedgeChart.Why' gives nothing back. Any reason it
                // returns is shown as the hint and blocks the save.
                view.CanSaveDistances     = view.DistancesHint.Length == 0;
            }
            else
                for (int s = 0; s < game.Stations.Count; s++)
                {
                    // 'Best' holds one cell per player in game order, so column p matches
                    // 'PlayerNames[p]'.
                    var row = new DrillStationRow { Label = StationLabel(game.Stations[s], unit), Best = new string[game.PlayerCount] };
                    for (int p = 0; p < game.PlayerCount; p++)
                        row.Best[p] = BestText(game.Best(p, s), game.Kind, unit);
                    view.Stations.Add(row);
                }
            // This must run after 'Ranking' is filled, because 'Summary' reads the leaders from
            // it.
            view.Summary = Summary(view.Ranking);
            return view;
        }

        /// <summary>
        /// The rows of a carry chart's table: one per club per player, a cell
        /// per swing length with its mean carry in the chosen unit.  With more
        /// than one player each row starts with the player's name.
        /// </summary>
        public static List<DrillStationRow> ChartRows(DrillGame game, IReadOnlyList<string> names, DistanceUnit unit)
        {
            var rows = new List<DrillStationRow>();
            if (game is null) return rows;
            for (int player = 0; player < game.PlayerCount; player++)
                foreach (string club in WedgeChart.Clubs(game))
                {
                    var row = new DrillStationRow
                    {
                        Label = (game.PlayerCount > 1 ? NameOf(names, player) + "   " : string.Empty)
                              + club.ToUpperInvariant(),
                        Best = new string[WedgeChart.Swings.Count],
                    };
                    // The cells follow the order of 'WedgeChart.Swings', one per swing length, so
                    // cell s holds the mean carry for swing s.
                    for (int s = 0; s < WedgeChart.Swings.Count; s++)
                        row.Best[s] = DrillText.ChartCell(
                            WedgeChart.MeanCarry(game, player, club, WedgeChart.Swings[s]), unit);
                    rows.Add(row);
                }
            return rows;
        }
    }
}

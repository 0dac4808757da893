using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core
{
    // The words a drill shows and says. Everything here is a pure function of the game's state,
    // because the text is what someone standing near the room hears when there is no screen to
    // read, so the version they hear has to be the version the screen shows.

    /// <summary>The words a drill shows and speaks.</summary>
    public static class DrillText
    {
        /// <summary>What is said between the pieces of a line the screen prints on its own.</summary>
        public const string Separator = "   ·   ";

        /// <summary>The drill's name, as the menu and the title say it.</summary>
        public static string Title(DrillKind kind)
        {
            // An unknown kind falls through to a generic title rather than throwing, so a kind
            // added later still shows something on the menu.
            switch (kind)
            {
                case DrillKind.ApproachChallenge: return "APPROACH CHALLENGE";
                case DrillKind.UpAndDown: return "UP AND DOWN";
                case DrillKind.BunkerChallenge: return "BUNKER CHALLENGE";
                case DrillKind.PuttingLadder: return "PUTTING LADDER";
                case DrillKind.LongDrive: return "LONG DRIVE";
                case DrillKind.FairwayFinder: return "FAIRWAY FINDER";
                case DrillKind.WedgeMatrix: return "WEDGE MATRIX";
            }
            return "DRILL";
        }

        /// <summary>What the drill is, read out before the first one.</summary>
        public static string Description(DrillKind kind)
        {
            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    // The spoken description and the shown rule are two strings, so a change to
                    // the drill's numbers has to be made in both this text and Rule.
                    return "You play nine approaches from the fairway, 60 to 200 yards. Every ball is worth up to a hundred by how near it finishes.";
                case DrillKind.UpAndDown:
                    return "You play nine chips from beside the green, 12 to 30 yards from the cup. Get it up and down.";
                case DrillKind.BunkerChallenge:
                    return "You play six shots out of the sand around the green. Get it up and down.";
                case DrillKind.PuttingLadder:
                    return "You face six putts: 3, 6, 10, 15, 25 and 40 feet. Hole them.";
                case DrillKind.LongDrive:
                    return "You hit six drives from the tee. A ball that finishes on the fairway scores its distance; one in the rough scores nothing.";
                case DrillKind.FairwayFinder:
                    return "You hit ten tee shots. A ball that finishes on the fairway scores by how near the middle of it it lies and how far it went; one in the rough scores nothing.";
                case DrillKind.WedgeMatrix:
                    return "You play three wedges at three swing lengths from the same spot, nine cells of a carry chart. A cell scores by how alike its balls carry, and the chart can be saved as your distances.";
            }
            // An unknown kind describes as empty, so the caller reads nothing out rather than a
            // placeholder.
            return string.Empty;
        }

        /// <summary>The rule, said in one breath.</summary>
        public static string Rule(DrillKind kind)
        {
            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    // Each piece is separated by " · ", matching how the screen splits a line, so
                    // the spoken and shown rule stay word for word alike.
                    return "Up to 100 a ball by how near it finishes · holed 100 · water or out 0";
                case DrillKind.UpAndDown:
                // Both short-game drills share one scoring table, so they share one rule line.
                case DrillKind.BunkerChallenge:
                    return "In one 100 · up and down 60 · in three 20 · three strokes a ball";
                case DrillKind.PuttingLadder:
                    return "One putt 100 · two putts 50 · three putts 10";
                case DrillKind.LongDrive:
                    return "The distance from the tee when the ball finishes on the fairway or the green · anywhere else 0";
                case DrillKind.FairwayFinder:
                    return "On the fairway within 5 yards of the middle 100 · down to 40 at 15 yards · wider 0 · anywhere else 0 · scaled down for a drive under 200 m";
                case DrillKind.WedgeMatrix:
                    return "100 a ball, less 4 for every yard the cell's balls spread from their mean carry · one ball a cell 100";
            }
            return string.Empty;
        }

        /// <summary>Whether the drill offers more than one ball a station.</summary>
        public static bool OffersBalls(DrillKind kind)
        {
            // Only these three drills can play more than one ball at a station; the others take
            // one ball a station.
            return kind == DrillKind.ApproachChallenge ||
                   kind == DrillKind.PuttingLadder ||
                   kind == DrillKind.WedgeMatrix;
        }

        /// <summary>
        /// Which station and which player, read out before a play.
        /// </summary>
        public static string StationLine(DrillGame game, DistanceUnit unit)
        {
            // A game with no stations has no current station, so this returns early before Current
            // is read.
            if (game == null || game.Stations.Count == 0) return string.Empty;
            DrillStation station = game.Current;
            var parts = new List<string>
            {
                StationName(station) + " " + (game.CurrentStation + 1) + " OF " + game.Stations.Count
            };
            // A chart cell is named by club and swing, which is what tells nine shots from the
            // same spot apart.
            if (station.IsCell) parts.Add(CellName(station));
            // A drive is already called DRIVE and is always from the tee, so no distance is added
            // for it.
            if (station.Drop != DrillDropKind.Tee) parts.Add(StationDistance(station, unit));
            // The player is named only when there is more than one, so a solo game is not told its
            // own seat.
            if (game.PlayerCount > 1) parts.Add("PLAYER " + (game.CurrentPlayer + 1));
            // The ball goes after the player.
            if (game.BallsPerStation > 1)
            {
                // With the default one ball a station the ball count is left out, since "BALL 1 OF
                // 1" says nothing.
                parts.Add("BALL " + (game.CurrentBall + 1) + " OF " + game.BallsPerStation);
            }
            return string.Join(Separator, parts);
        }

        /// <summary>What a station is called: a drive from the tee, any other a station.</summary>
        public static string StationName(DrillStation station)
        {
            // A null station reads as STATION, so the name is never empty.
            return station == null || station.Drop != DrillDropKind.Tee ? "STATION" : "DRIVE";
        }

        /// <summary>A chart cell's club and swing; nothing for a station that is not a cell.</summary>
        public static string CellName(DrillStation station)
        {
            if (station == null || !station.IsCell) return string.Empty;
            // The club code is shown as it stands, upper-cased with the invariant culture so the
            // result does not depend on the machine's language.
            return station.ClubCode.ToUpperInvariant() + Separator + SwingName(station.Swing);
        }

        /// <summary>A swing length, as it is said.</summary>
        public static string SwingName(SwingLength swing)
        {
            switch (swing)
            {
                case SwingLength.Half: return "HALF SWING";
                case SwingLength.ThreeQuarter: return "THREE-QUARTER SWING";
            }
            // Any swing that is neither half nor three-quarter, including an unknown value, is
            // said as a full swing.
            return "FULL SWING";
        }

        /// <summary>A swing length, as a chart column heads it.</summary>
        public static string SwingColumn(SwingLength swing)
        {
            switch (swing)
            {
                case SwingLength.Half: return "HALF";
                case SwingLength.ThreeQuarter: return "3/4";
            }
            return "FULL";
        }

        /// <summary>The chart's column heads, one per swing length.</summary>
        public static string[] ChartColumns()
        {
            // Columns follow WedgeChart.Swings in order, so the header lines up with the cells
            // ChartLines writes in the same order.
            var columns = new string[WedgeChart.Swings.Count];
            for (int column = 0; column < columns.Length; column++)
            {
                columns[column] = SwingColumn(WedgeChart.Swings[column]);
            }
            return columns;
        }

        /// <summary>One chart cell: the mean carry, or a dash when nothing was carried.</summary>
        public static string ChartCell(double? meanCarryMeters, DistanceUnit unit)
        {
            // A cell where no ball carried shows a dash, so an empty cell is not read as a carry
            // of zero.
            return meanCarryMeters.HasValue ? WholeDistance(meanCarryMeters.Value, unit) : "-";
        }

        /// <summary>Where a station is; a station the plan has not been made for says so.</summary>
        public static string StationDistance(DrillStation station, DistanceUnit unit)
        {
            if (station == null) return string.Empty;
            // A green station is said as a proximity, in feet up close, so it reads the way the
            // putt is judged.
            if (station.Drop == DrillDropKind.Green) return Proximity(station.DistanceMeters, unit);
            if (station.Drop == DrillDropKind.Bunker) return "SAND " + WholeDistance(station.DistanceMeters, unit);
            // A tee station has no distance to the pin worth saying; the drive's length is what is
            // scored.
            if (station.Drop == DrillDropKind.Tee) return "FROM THE TEE";
            return WholeDistance(station.DistanceMeters, unit);
        }

        /// <summary>
        /// How far on a drill is: the points, or the distance for a drill scored in distance, and
        /// the stations played.
        /// </summary>
        public static string ScoreLine(DrillGame game, int player, DistanceUnit unit)
        {
            if (game == null) return string.Empty;
            // Stations played is per player, so in a multi-player game each line counts only that
            // player's stations.
            return Points(game.Kind, game.TotalPoints(player), unit) + Separator +
                   game.StationsPlayed(player) + " OF " + game.Stations.Count;
        }

        /// <summary>One number, named for what it is.</summary>
        public static string Points(DrillKind kind, int points, DistanceUnit unit)
        {
            // For a drill scored in distance the points are meters, so 150 points reads "164 YD"
            // in yards.
            return DrillScoring.PointsAreMeters(kind)
                ? WholeDistance(points, unit)
                : points + " PTS";
        }

        /// <summary>One ball's result, said the way it is said aloud between shots.</summary>
        public static string AttemptLine(DrillKind kind, DrillAttempt attempt, DistanceUnit unit)
        {
            if (attempt == null) return string.Empty;
            switch (kind)
            {
                case DrillKind.ApproachChallenge:
                    // Holed is checked before the lie, so a holed ball reads HOLED whatever lie it
                    // was given.
                    return (attempt.Holed ? "HOLED"
                        : attempt.RestLie == DrillLie.Water ? "IN THE WATER"
                        : attempt.RestLie == DrillLie.Out ? "OUT OF BOUNDS"
                        : Proximity(attempt.RestMeters, unit) + " FROM THE PIN") +
                        Separator + attempt.Points + " PTS";
                case DrillKind.UpAndDown:
                case DrillKind.BunkerChallenge:
                    // Strokes of 1 or fewer read as holed in one; 2 is up and down, and 3 reads
                    // "IN FOR 3".
                    return (attempt.Holed
                        ? (attempt.Strokes <= 1 ? "HOLED IN ONE"
                            : attempt.Strokes == 2 ? "UP AND DOWN" : "IN FOR " + attempt.Strokes)
                        : "NOT IN" + Separator + Proximity(attempt.RestMeters, unit) + " LEFT") +
                        Separator + attempt.Points + " PTS";
                case DrillKind.PuttingLadder:
                    return (attempt.Holed ? (attempt.Strokes <= 1 ? "ONE PUTT" : attempt.Strokes + " PUTTS")
                        : "NOT IN" + Separator + Proximity(attempt.RestMeters, unit) + " LEFT") +
                        Separator + attempt.Points + " PTS";
                case DrillKind.LongDrive:
                    // A drive that scores nothing still says its length and lie, with NO SCORE
                    // after, so the golfer hears why.
                    return WholeDistance(attempt.TotalMeters, unit) + Separator + LieName(attempt.RestLie) +
                           (attempt.Points > 0 ? string.Empty : Separator + "NO SCORE");
                case DrillKind.FairwayFinder:
                    return LieName(attempt.RestLie) + Separator +
                           WholeDistance(attempt.OffLineMeters, unit) + " OFF THE LINE" +
                           Separator + WholeDistance(attempt.TotalMeters, unit) + Separator +
                           (attempt.Points > 0 ? attempt.Points + " PTS" : "NO SCORE");
                case DrillKind.WedgeMatrix:
                    return "CARRY " + WholeDistance(attempt.CarryMeters, unit) + Separator +
                           attempt.Points + " PTS";
            }
            // Any other kind says only its points.
            return attempt.Points + " PTS";
        }

        /// <summary>Where a ball finished, in a word.</summary>
        public static string LieName(DrillLie lie)
        {
            switch (lie)
            {
                case DrillLie.Fairway: return "FAIRWAY";
                case DrillLie.Green: return "GREEN";
                case DrillLie.Rough: return "ROUGH";
                case DrillLie.Sand: return "SAND";
                case DrillLie.Water: return "WATER";
                case DrillLie.Out: return "OUT OF BOUNDS";
            }
            // An unknown lie says nothing rather than a made-up word.
            return string.Empty;
        }

        /// <summary>
        /// The results screen, one line per line: the players best first, then a line per
        /// station with each player's best ball. A player who finishes last is still on the list.
        /// </summary>
        public static IReadOnlyList<string> ResultLines(
            DrillGame game, DistanceUnit unit, IReadOnlyList<string> playerNames)
        {
            var lines = new List<string>();
            if (game == null) return lines;
            foreach (int player in game.Ranking())
            {
                // A tied place is marked with a T, so two players on the same points read "T1".
                string place = (game.IsTied(player) ? "T" : string.Empty) + game.Place(player);
                lines.Add(place + "  " + PlayerName(playerNames, player) + "   " +
                          Points(game.Kind, game.TotalPoints(player), unit));
            }
            // The wedge matrix replaces the per-station lines with its chart and returns before
            // them.
            if (game.Kind == DrillKind.WedgeMatrix)
            {
                // Nine numeric stations would read as nine numbers and say nothing. A chart reads as a chart.
                lines.AddRange(ChartLines(game, unit, playerNames));
                return lines;
            }
            for (int station = 0; station < game.Stations.Count; station++)
            {
                var cells = new List<string>
                {
                    DrillText.StationName(game.Stations[station]) + " " + (station + 1),
                    StationDistance(game.Stations[station], unit)
                };
                for (int player = 0; player < game.PlayerCount; player++)
                {
                    DrillAttempt attempt = game.Best(player, station);
                    // Only each player's best ball at a station is shown; a station a player has
                    // not played reads "-".
                    cells.Add(attempt != null
                        ? (DrillScoring.PointsAreMeters(game.Kind)
                            ? WholeDistance(attempt.Points, unit)
                            : attempt.Points.ToString(CultureInfo.InvariantCulture))
                        : "-");
                }
                lines.Add(string.Join(Separator, cells));
            }
            return lines;
        }

        /// <summary>
        /// A wedge matrix result as a grid: one row per player and club, then one column per
        /// swing.
        /// </summary>
        public static IReadOnlyList<string> ChartLines(
            DrillGame game, DistanceUnit unit, IReadOnlyList<string> playerNames)
        {
            var lines = new List<string>();
            if (game == null) return lines;
            var header = new List<string> { "CLUB" };
            header.AddRange(ChartColumns());
            lines.Add(string.Join(Separator, header));
            for (int player = 0; player < game.PlayerCount; player++)
            {
                // One row a club for each player, so with two players and three clubs there are
                // six rows under the header.
                foreach (string club in WedgeChart.Clubs(game))
                {
                    var cells = new List<string>
                    {
                        (game.PlayerCount > 1 ? PlayerName(playerNames, player) + "  " : string.Empty) +
                        club.ToUpperInvariant()
                    };
                    foreach (SwingLength swing in WedgeChart.Swings)
                    {
                        cells.Add(ChartCell(WedgeChart.MeanCarry(game, player, club, swing), unit));
                    }
                    lines.Add(string.Join(Separator, cells));
                }
            }
            return lines;
        }

        private static string PlayerName(IReadOnlyList<string> names, int player)
        {
            // A missing name, a short list or a blank name falls back to "PLAYER n", counted from
            // one.
            string name = names != null && player < names.Count ? names[player] : null;
            return !string.IsNullOrWhiteSpace(name) ? name.Trim().ToUpperInvariant() : "PLAYER " + (player + 1);
        }

        /// <summary>A whole distance in the active unit, "156 YD" or "143 M".</summary>
        public static string WholeDistance(double meters, DistanceUnit unit)
        {
            // The distance is rounded before formatting so "F0" does not round it a second way.
            double value = Math.Round(UnitConversion.MetersTo(unit, meters));
            return value.ToString("F0", CultureInfo.InvariantCulture) +
                   (unit == DistanceUnit.Yards ? " YD" : " M");
        }

        /// <summary>
        /// How near a finish is, said the way it is read: "2 FT" or "12 FT" up close and "29 YD"
        /// further away, here so the screen and the speech cannot say different things about
        /// the same ball.
        /// </summary>
        public static string Proximity(double meters, DistanceUnit unit)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (unit == DistanceUnit.Yards)
            {
                // Under 10 ft the distance keeps a tenth ("2.4 FT"), up to 100 ft it is whole, and
                // beyond that it switches to yards: 30 m is about 98 ft and reads "98 FT", while
                // 31 m reads "34 YD".
                double feet = UnitConversion.MetersToFeet(meters);
                if (feet < 10) return feet.ToString("F1", culture) + " FT";
                if (feet < 100) return feet.ToString("F0", culture) + " FT";
                return UnitConversion.MetersTo(DistanceUnit.Yards, meters).ToString("F0", culture) + " YD";
            }
            // In meters only the 10 m boundary applies: 4.56 m reads "4.6 M" and 12.3 m reads "12
            // M".
            return meters < 10 ? meters.ToString("F1", culture) + " M" : meters.ToString("F0", culture) + " M";
        }
    }
}

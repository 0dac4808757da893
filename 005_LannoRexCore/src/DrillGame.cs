using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoRex.Core {
    /// <summary>
    /// The practice-ground drill as it is played: the stations the player is standing at, how many
    /// balls are in each, the balls struck so far, and who is winning.
    /// </summary>
    /// <remarks>
    /// The scoring logic is <see cref="DrillScoring"/>. This class decides *which* station and
    /// which player the next ball belongs to, and keeps the transcript - so the drill can be
    /// replayed and exported to CSV without the game having to infer anything afterwards.
    /// </remarks>
    public sealed class DrillGame {
        private readonly List<DrillStation> _stations = new List<DrillStation>();
        private readonly List<DrillAttempt> _attempts = new List<DrillAttempt>();

        /// <summary>When the drill began, for the exported record.</summary>
        public DateTime StartedUtc { get; } = DateTime.UtcNow;

        public DrillGame(DrillKind kind, IReadOnlyList<DrillStation> stations, int players, int ballsPerStation) {
            Kind = kind;
            PlayerCount = Math.Max(1, players);
            BallsPerStation = Math.Max(1, ballsPerStation);
            if (stations != null) {
                foreach (DrillStation station in stations) if (station != null) _stations.Add(station);
            }
            Reindex();
        }

        public DrillKind Kind { get; }
        public string Title { get { return DrillText.Title(Kind); } }
        public IReadOnlyList<DrillStation> Stations { get { return _stations; } }
        public int PlayerCount { get; }
        public int BallsPerStation { get; }
        public IReadOnlyList<DrillAttempt> Attempts { get { return _attempts; } }

        /// <summary>Every player plays every station, so this is how many balls are played at each station in all.</summary>
        public int BallsPerStationAll { get { return PlayerCount * BallsPerStation; } }

        /// <summary>True once every station has been played by every player.</summary>
        public bool IsOver { get { return _stations.Count == 0 || _attempts.Count >= BallsPerStationAll * _stations.Count; } }

        /// <summary>The station the next ball is played at.</summary>
        public int CurrentStation { get { return _stations.Count == 0 ? 0 : Math.Min(_stations.Count - 1, _attempts.Count / BallsPerStationAll); } }
        /// <summary>Whose ball it is - the player furthest behind on this station, so in a cup every player gets one ball before anyone has a second.</summary>
        public int CurrentPlayer { get { return IsOver ? 0 : (_attempts.Count % BallsPerStationAll) % PlayerCount; } }
        /// <summary>Which of that player's balls this is at the station.</summary>
        public int CurrentBall { get { return IsOver ? 0 : (_attempts.Count % BallsPerStationAll) / PlayerCount; } }
        public DrillStation Current { get { return _stations.Count == 0 ? null : _stations[CurrentStation]; } }

        /// <summary>Records a ball for the current player at the current station, scores it, and returns what happened.</summary>
        public DrillAttempt Record(DrillAttempt attempt) {
            if (attempt == null) throw new ArgumentNullException("attempt");
            if (IsOver) throw new InvalidOperationException("The drill is over.");
            // A NaN distance would slip through every Math.Max clamp below, since Math.Max returns
            // NaN when either argument is NaN, so it is rejected before anything is written to the
            // attempt.
            if (double.IsNaN(attempt.RestMeters) || double.IsInfinity(attempt.RestMeters) ||
                double.IsNaN(attempt.TotalMeters) || double.IsInfinity(attempt.TotalMeters) ||
                double.IsNaN(attempt.CarryMeters) || double.IsInfinity(attempt.CarryMeters) ||
                double.IsNaN(attempt.OffLineMeters) || double.IsInfinity(attempt.OffLineMeters)) throw new ArgumentException("Distances must be finite.", "attempt");

            // Station, player and ball are read before the attempt is added, because each is
            // derived from the attempt count and would move on to the next slot once this ball is
            // counted.
            DrillStation station = Current;
            attempt.Player = CurrentPlayer;
            attempt.Station = CurrentStation;
            attempt.Ball = CurrentBall;
            attempt.Strokes = Math.Max(0, attempt.Strokes);
            // A holed ball is recorded with no distance left, whatever rest the caller reported,
            // so the Best tie-break on rest never favours one holed ball over another.
            attempt.RestMeters = attempt.Holed ? 0d : Math.Max(0d, attempt.RestMeters);
            attempt.TotalMeters = Math.Max(0d, attempt.TotalMeters);
            attempt.CarryMeters = Math.Max(0d, attempt.CarryMeters);
            attempt.OffLineMeters = Math.Max(0d, attempt.OffLineMeters);

            // For the wedge matrix this returns a placeholder 100 that ScoreCell replaces straight
            // after the ball is added.
            attempt.Points = DrillScoring.Points(Kind, station, attempt.Strokes, attempt.Holed, attempt.RestMeters, attempt.RestLie,
                                                 attempt.TotalMeters, attempt.OffLineMeters);
            _attempts.Add(attempt);

            // Wedge matrix balls are aimed at a cell, and the cell's group score is refreshed with
            // every ball struck there.
            if (Kind == DrillKind.WedgeMatrix) ScoreCell(attempt.Player, attempt.Station);
            return attempt;
        }

        // Every ball in the cell carries the cell's group score, so whichever of them is read
        // gives the same points.
        private void ScoreCell(int player, int station) {
            // The group score is recomputed from every ball in the cell, including this one, and
            // written back to all of them. With carries of 100 m and 102 m the spread is 1 m,
            // about 1.09 yd, giving 100 - 4.37, which rounds to 96 for both balls.
            int points = DrillScoring.ConsistencyPoints(CellCarries(player, station));
            foreach (DrillAttempt attempt in _attempts) if (attempt.Player == player && attempt.Station == station) attempt.Points = points;
        }

        /// <summary>The carry each of this player's balls reached at a station, in the order they were played.</summary>
        public IReadOnlyList<double> CellCarries(int player, int station) {
            List<double> carries = new List<double>();
            foreach (DrillAttempt attempt in _attempts) if (attempt.Player == player && attempt.Station == station) carries.Add(attempt.CarryMeters);
            return carries;
        }

        /// <summary>This player's mean carry at a station, or null before they have played one.</summary>
        public double? MeanCarry(int player, int station) {
            IReadOnlyList<double> carries = CellCarries(player, station);
            if (carries.Count == 0) return null;
            double total = 0d; foreach (double carry in carries) total += carry;
            return total / carries.Count;
        }

        /// <summary>
        /// Drops the station the player is standing at, as long as no ball has been played there yet.
        /// </summary>
        public bool RemoveCurrentStation() {
            // A station can only be removed at a boundary, when the attempt count is a whole
            // multiple of BallsPerStationAll. Removing one mid-station would move the balls
            // already struck onto a different station.
            if (_stations.Count == 0 || IsOver || _attempts.Count % BallsPerStationAll != 0) return false;
            // Balls recorded on later stations keep their old Station numbers, so removal is only
            // meaningful once no ball has been played beyond the current station.
            _stations.RemoveAt(CurrentStation);
            Reindex();
            return true;
        }

        private void Reindex() {
            // Index is kept equal to list position, because WedgeFeedback passes station.Index
            // where other code passes the list position as the station number.
            for (int i = 0; i < _stations.Count; i++) _stations[i].Index = i;
        }

        /// <summary>The player's best attempt so far at a station - most points, then least distance left.</summary>
        public DrillAttempt Best(int player, int station) {
            DrillAttempt best = null;
            foreach (DrillAttempt attempt in _attempts) {
                if (attempt.Player != player || attempt.Station != station) continue;
                // On equal points, least rest wins, and the earlier attempt is kept on a full tie.
                // Wedge cells all share one score, so among those balls the one with least rest is
                // chosen.
                if (best == null || attempt.Points > best.Points || (attempt.Points == best.Points && attempt.RestMeters < best.RestMeters)) best = attempt;
            }
            return best;
        }

        /// <summary>The points of a player's best attempt at a station, or null before they have played it.</summary>
        public int? BestPoints(int player, int station) { DrillAttempt best = Best(player, station); return best == null ? null : (int?)best.Points; }

        /// <summary>A player's match score - the best result at each station they have played.</summary>
        public int TotalPoints(int player) {
            int total = 0;
            for (int i = 0; i < _stations.Count; i++) {
                DrillAttempt best = Best(player, i);
                if (best != null) total += best.Points;
            }
            return total;
        }

        public int StationsPlayed(int player) {
            int count = 0;
            for (int i = 0; i < _stations.Count; i++) if (Best(player, i) != null) count++;
            return count;
        }

        public int BallsPlayed(int player) {
            int count = 0; foreach (DrillAttempt attempt in _attempts) if (attempt.Player == player) count++;
            return count;
        }

        /// <summary>Players in order of the match, winner first; ties keep their seats.</summary>
        public int[] Ranking() {
            List<int> order = new List<int>();
            for (int player = 0; player < PlayerCount; player++) order.Add(player);
            order.Sort(delegate(int a, int b) {
                // Arguments are reversed so the highest total sorts first. Falling back to seat
                // order makes the sort deterministic, since List.Sort is not stable.
                int by = TotalPoints(b).CompareTo(TotalPoints(a));
                return by == 0 ? a.CompareTo(b) : by;
            });
            return order.ToArray();
        }

        /// <summary>The place this player is carded in - 1 plus the players ahead of them, with ties sharing a place.</summary>
        public int Place(int player) {
            int points = TotalPoints(player); int ahead = 0;
            // Only players strictly ahead are counted, so two leaders on equal points both get
            // place 1 and the next player gets place 3.
            for (int other = 0; other < PlayerCount; other++) if (other != player && TotalPoints(other) > points) ahead++;
            return ahead + 1;
        }

        /// <summary>True when a player is level with another, so that place needs its badge.</summary>
        public bool IsTied(int player) {
            int points = TotalPoints(player);
            for (int other = 0; other < PlayerCount; other++) if (other != player && TotalPoints(other) == points) return true;
            return false;
        }

        /// <summary>One short line of celebration or coaching for a player, in the style of the driving-range feedback.</summary>
        public string Feedback(int player, DistanceUnit unit) {
            int played = BallsPlayed(player);
            if (played == 0) return "No balls were played.";

            CultureInfo culture = CultureInfo.InvariantCulture;
            int holed = 0;
            int strokes = 0;
            int twoShotDown = 0;
            int onePutt = 0;
            int threeStrokeWarning = 0;
            int dryFairways = 0;
            double totalRest = 0d;
            double shortest = double.MaxValue;
            double longestFairway = 0d;
            double totalStrokeDistance = 0d;
            double offLine = 0d;
            foreach (DrillAttempt attempt in _attempts) {
                if (attempt.Player != player) continue;
                strokes += attempt.Strokes;
                if (attempt.Holed) holed++;
                if (attempt.Holed && attempt.Strokes <= 2) twoShotDown++;
                if (attempt.Holed && attempt.Strokes <= 1) onePutt++;
                // This counts every ball not holed as well as every ball holed in three or more,
                // so a missed ladder rung shows up as a three-putt or worse.
                if (!attempt.Holed || attempt.Strokes >= 3) threeStrokeWarning++;
                // On the driving drills a ball scores only when it finishes in an accepted lie, so
                // a positive score stands in for a fairway hit.
                if (attempt.Points > 0 && (Kind == DrillKind.LongDrive || Kind == DrillKind.FairwayFinder)) dryFairways++;
                totalRest += attempt.RestMeters;
                shortest = Math.Min(shortest, attempt.RestMeters);
                // The longest fairway only counts drives that scored, so a long ball into a hazard
                // does not become the headline.
                longestFairway = Math.Max(longestFairway, attempt.Points > 0 ? attempt.TotalMeters : 0d);
                totalStrokeDistance += attempt.TotalMeters;
                offLine += attempt.OffLineMeters;
            }

            string dot = "   ·   ";
            switch (Kind) {
                case DrillKind.ApproachChallenge:
                    return "Average " + DrillText.Proximity(totalRest / played, unit) + " from the pin" +
                           (shortest > 0d ? dot + "nearest " + DrillText.Proximity(shortest, unit) : string.Empty) +
                           (holed > 0 ? dot + holed + " holed" : string.Empty);
                case DrillKind.UpAndDown:
                case DrillKind.BunkerChallenge:
                    // "Up and down" is two strokes or fewer - out of a bunker as well as around the green,
                    // which is why both drills carry this line.
                    return twoShotDown + "/" + played + " up and down" +
                           (onePutt > 0 ? dot + onePutt + " holed in one" : string.Empty) +
                           dot + ((double)strokes / played).ToString("F1", culture) + " strokes a ball";
                case DrillKind.PuttingLadder:
                    return onePutt + "/" + played + " one-putts" +
                           dot + threeStrokeWarning + (threeStrokeWarning == 1 ? " three-putt or worse" : " three-putts or worse") +
                           dot + ((double)strokes / played).ToString("F1", culture) + " putts a ball";
                case DrillKind.LongDrive:
                    return dryFairways + "/" + played + " fairways" +
                           dot + "longest " + DrillText.WholeDistance(longestFairway, unit) +
                           dot + "average " + DrillText.WholeDistance(totalStrokeDistance / played, unit);
                case DrillKind.FairwayFinder:
                    return dryFairways + "/" + played + " fairways" +
                           dot + "average " + DrillText.WholeDistance(offLine / played, unit) + " off the line" +
                           dot + "average " + DrillText.WholeDistance(totalStrokeDistance / played, unit);
                case DrillKind.WedgeMatrix: return WedgeFeedback(player, unit, dot);
            }
            return string.Empty;
        }

        /// <summary>How tightly the matrix was groomed, and what the player does with each club.</summary>
        /// <remarks>
        /// The spread is the headline because a driving range is forgiving about *which* distance you
        /// carry, and the whole point of this drill is scattering only once you have decided the shot.
        /// </remarks>
        private string WedgeFeedback(int player, DistanceUnit unit, string dot) {
            double spread = 0d;
            int cells = 0;
            foreach (DrillStation station in _stations) {
                // station.Index is relied on here to match the attempts' Station numbers, which
                // Reindex keeps true.
                IReadOnlyList<double> carries = CellCarries(player, station.Index);
                if (carries.Count == 0) continue;
                cells++;
                spread += DrillScoring.Spread(carries);
            }

            List<string> clubs = new List<string>();
            foreach (string club in WedgeChart.Clubs(this)) {
                double? mean = WedgeChart.MeanCarry(this, player, club, SwingLength.Full);
                if (mean.HasValue) clubs.Add(club + " " + DrillText.WholeDistance(mean.Value, unit));
            }

            string grooming = BallsPerStation == 1
                ? "One ball a cell: no spread to score"
                : "Average spread " + DrillText.WholeDistance(cells > 0 ? spread / cells : 0d, unit) + " a cell";
            return grooming + (clubs.Count > 0 ? dot + "full swing " + string.Join(", ", clubs.ToArray()) : string.Empty);
        }

        /// <summary>A CSV transcript, one row per ball, for reading the drill back in a spreadsheet.</summary>
        public string ToCsv() {
            // RFC 4180: the club code is always quoted, with the quotes inside it doubled. Putting club
            // codes in bare would let one holding a comma or a quote char corrupt the column and shift
            // every field after it.
            Func<string, string> quote = delegate(string value) {
                return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
            };
            StringBuilder csv = new StringBuilder("drill,complete,player,station,hole,drop,distance_m,ball,strokes,holed,rest_m,total_m,lie,points,club,carry_m,offline_m,swing\n");
            CultureInfo culture = CultureInfo.InvariantCulture;
            // R is .NET's round-trip format, so the distances read back exactly as they were recorded.
            Func<double, string> number = delegate(double value) { return value.ToString("R", culture); };
            foreach (DrillAttempt attempt in _attempts) {
                // An attempt whose station number falls outside the current list is written with
                // blank station columns rather than failing.
                DrillStation station = attempt.Station >= 0 && attempt.Station < _stations.Count ? _stations[attempt.Station] : null;
                // Station/hole/distance/drop ride along so the practice ground this was played on can
                // be read out of the transcript.
                csv.Append(string.Join(",", new string[] {
                    Title, IsOver ? "true" : "false", (attempt.Player + 1).ToString(culture),
                    (attempt.Station + 1).ToString(culture),
                    station != null ? (station.Hole + 1).ToString(culture) : string.Empty,
                    station != null ? station.Drop.ToString() : string.Empty,
                    station != null ? number(station.DistanceMeters) : string.Empty,
                    (attempt.Ball + 1).ToString(culture), attempt.Strokes.ToString(culture), attempt.Holed ? "true" : "false",
                    number(attempt.RestMeters), number(attempt.TotalMeters), attempt.RestLie.ToString(),
                    attempt.Points.ToString(culture), quote(attempt.ClubCode), number(attempt.CarryMeters), number(attempt.OffLineMeters),
                    station != null && station.IsCell ? station.Swing.ToString() : string.Empty
                })).Append('\n');
            }
            return csv.ToString();
        }
    }
}

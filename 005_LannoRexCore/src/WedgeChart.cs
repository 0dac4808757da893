using System.Collections.Generic;

namespace LannoRex.Core
{
    public static class WedgeChart
    {
        public const int BallsForADistance = 2;

        // The share of a full swing's carry a shorter swing may reach
        // before it reads as a full swing.
        public const double HalfSwingShare = 0.85;

        public const double ThreeQuarterShare = 0.95;

        public const string FullSwingCall = "THAT LOOKED LIKE A FULL SWING";

        // The carry a full swing was measured at for this club: the
        // matrix's own full-swing cell first, then the first stored carry
        // under the club's name, or null when there is neither.
        public static double? FullCarry(DrillGame game, int player, string clubCode, IReadOnlyDictionary<string, double> carries)
        {
            double? full = MeanCarry(game, player, clubCode, SwingLength.Full);
            if (full.HasValue && full.Value > 0) return full;
            if (carries != null && clubCode != null)
            {
                foreach (KeyValuePair<string, double> carry in carries)
                {
                    if (string.Equals(carry.Key, clubCode, System.StringComparison.OrdinalIgnoreCase) && carry.Value > 0)
                    {
                        return carry.Value;
                    }
                }
            }
            return null;
        }

        // The test stays pure and takes the full-swing measure as a
        // number: a cell flags only when it measured further than its
        // share of that full swing, and nothing flags when the club itself
        // has no full measure to compare against.
        public static bool LooksLikeAFullSwing(SwingLength swing, double carryMeters, double? fullCarryMeters)
        {
            // A missing or non-positive full measure, or a non-positive carry, never flags, so a
            // ratio is never taken against nothing.
            if (!fullCarryMeters.HasValue || fullCarryMeters.Value <= 0 || carryMeters <= 0)
            {
                return false;
            }
            switch (swing)
            {
                // With a 100 m full carry, a half swing flags above 85 m and a three-quarter swing
                // above 95 m; full swings never flag.
                case SwingLength.Half: return carryMeters > HalfSwingShare * fullCarryMeters.Value;
                case SwingLength.ThreeQuarter: return carryMeters > ThreeQuarterShare * fullCarryMeters.Value;
                default: return false;
            }
        }

        // The same test for an attempt read back out of a session record:
        // only a wedge matrix cell can flag, and only against the club's
        // full measure this booth holds.
        public static bool LooksLikeAFullSwing(DrillGame game, DrillAttempt attempt, IReadOnlyDictionary<string, double> carries)
        {
            if (game == null || attempt == null || game.Kind != DrillKind.WedgeMatrix) return false;
            if (attempt.Station < 0 || attempt.Station >= game.Stations.Count) return false;
            DrillStation cell = game.Stations[attempt.Station];
            if (!cell.IsCell) return false;
            return LooksLikeAFullSwing(cell.Swing, attempt.CarryMeters, FullCarry(game, attempt.Player, cell.ClubCode, carries));
        }

        public static bool IsFlagged(DrillGame game, int player, DrillStation cell, IReadOnlyDictionary<string, double> carries)
        {
            if (game == null || cell == null || !cell.IsCell) return false;
            // The cell's mean carry across the player's balls is what is tested, not any single
            // ball.
            double? merit = game.MeanCarry(player, cell.Index);
            return merit.HasValue && LooksLikeAFullSwing(cell.Swing, merit.Value, FullCarry(game, player, cell.ClubCode, carries));
        }

        // The label of a cell, without the measured number: the club code
        // and the swing that was played.
        public static string CellWords(DrillStation cell)
        {
            if (cell == null || !cell.IsCell) return string.Empty;
            string words = cell.Swing == SwingLength.Half ? "half" : cell.Swing == SwingLength.ThreeQuarter ? "three-quarter" : "full";
            return cell.ClubCode.ToUpperInvariant() + " " + words + " swing";
        }

        // The wedge matrix's clubs in the order the game stations name
        // them, each once.
        public static IReadOnlyList<string> Clubs(DrillGame game)
        {
            List<string> clubs = new List<string>();
            if (game == null) return clubs;
            foreach (DrillStation station in game.Stations)
            {
                // Club codes are compared here with exact case, while Cell matches them ignoring
                // case.
                if (station.IsCell && !clubs.Contains(station.ClubCode)) clubs.Add(station.ClubCode);
            }
            return clubs;
        }

        public static IReadOnlyList<SwingLength> Swings { get { return DrillPlan.WedgeMatrixSwings; } }

        // The first cell for one club and one swing, or null when the game
        // holds none.
        public static DrillStation Cell(DrillGame game, string clubCode, SwingLength swing)
        {
            if (game == null) return null;
            foreach (DrillStation station in game.Stations)
            {
                if (station.IsCell && station.Swing == swing && string.Equals(station.ClubCode, clubCode, System.StringComparison.OrdinalIgnoreCase)) return station;
            }
            return null;
        }

        public static double? MeanCarry(DrillGame game, int player, string clubCode, SwingLength swing)
        {
            DrillStation cell = Cell(game, clubCode, swing);
            return cell == null ? null : game.MeanCarry(player, cell.Index);
        }

        // Why a wedge matrix read cannot be saved yet, in the words the
        // booth prints; null when a chart can be read off it. One wedge
        // ball is a shot, not a carry.
        public static string Why(DrillGame game)
        {
            if (game == null || game.Kind != DrillKind.WedgeMatrix)
            {
                return "Only the wedge matrix makes a carry chart.";
            }
            // Checked before any cell is counted, so a one-ball game gets this message even when
            // cells hold carries.
            if (game.BallsPerStation < WedgeChart.BallsForADistance)
            {
                return "Play two or three balls a cell to save the chart as your distances: one ball is a shot, not a carry.";
            }
            for (int player = 0; player < game.PlayerCount; player++)
            {
                // One player with a single cell of at least two balls is enough to let the chart
                // be read.
                if (Cells(game, player) > 0) return null;
            }
            return "No cell has " + WedgeChart.BallsForADistance.ToString() + " balls in it yet.";
        }

        public static bool CanSave(DrillGame game)
        {
            return Why(game) == null;
        }

        public static int Cells(DrillGame game, int player)
        {
            int cells = 0;
            if (game == null) return cells;
            foreach (DrillStation station in game.Stations)
            {
                if (!station.IsCell) continue;
                if (game.CellCarries(player, station.Index).Count >= WedgeChart.BallsForADistance) cells++;
            }
            return cells;
        }

        // Replaces a player's wedge carries with what the chart read off
        // the matrix: every cell with enough balls in it puts its mean
        // carry under that club's name and swing. Cells with fewer balls
        // leave their club's earlier distance standing. The caller saves
        // the store; a missing game or store, or a game that is not a
        // wedge matrix, returns 0 with nothing changed.
        public static int Save(DrillGame game, int player, IDictionary<string, double> carries)
        {
            IReadOnlyList<string> left;
            return Save(game, player, carries, out left);
        }

        // The same save, except a cell that looks like a full swing is
        // left out for the caller to ask about instead of written, with
        // its words under left: a half or three-quarter swing cannot
        // outcarry its club's full measure by that share, so a cell that
        // does is a full swing hit into the wrong cell, and writing it
        // under the short swing would put those yards in every plan built
        // from the carry store.
        public static int Save(DrillGame game, int player, IDictionary<string, double> carries, out IReadOnlyList<string> leftOut)
        {
            List<string> left = new List<string>();
            leftOut = left;
            if (game == null || carries == null || game.Kind != DrillKind.WedgeMatrix) return 0;
            // The flag test runs against a copy taken before any write, so a full-swing value
            // written earlier in this loop cannot shift the full measure later cells are judged
            // by.
            Dictionary<string, double> existing = new Dictionary<string, double>(carries.Count);
            foreach (KeyValuePair<string, double> carry in carries) existing[carry.Key] = carry.Value;
            int written = 0;
            foreach (DrillStation station in game.Stations)
            {
                if (!station.IsCell) continue;
                // A cell below two balls is skipped and its club's earlier stored distance stays.
                if (game.CellCarries(player, station.Index).Count < WedgeChart.BallsForADistance) continue;
                double? merit = game.MeanCarry(player, station.Index);
                if (!merit.HasValue || merit.Value <= 0) continue;
                if (IsFlagged(game, player, station, existing))
                {
                    left.Add(WedgeChart.CellWords(station));
                    continue;
                }
                // Only this key is overwritten; keys for clubs or swings the matrix did not read
                // are left as they were.
                carries[ClubSet.CarryKey(station.ClubCode, station.Swing)] = merit.Value;
                written++;
            }
            return written;
        }
    }
}

using System;

namespace LannoRex.Core
{
    public static class BlastAutoAim
    {
        // the highest a predicted flight is held to, so a low aim point stays low
        public const double LowLine = 0.8;

        // how far the predicted path runs past the aim point
        private const double Reach = 30;

        /// <summary>
        /// The section that knocks the most down: most characters, then most points, then the one nearest
        /// a standing character.  The current section is kept unless another beats it, and when the
        /// castle is cleared the aim stays where it is.
        /// </summary>
        public static int Pick(BlockBlastRules board, int player, int current)
        {
            var sections = board.Layout.AimPieces.Count;
            if (sections == 0) return current;
            // An out-of-range current starts at section 2, or the last one when there are fewer
            // than three.
            if (current < 0 || current >= sections) current = Math.Min(2, sections - 1);

            if (board.Cleared(player)) return current; // nothing is left to land on

            var pick = current;
            var best = Judge(board, player, current);
            for (var section = 0; section < sections; section++)
            {
                if (section == current) continue;
                var judgment = Judge(board, player, section);
                if (judgment.Beats(best)) { pick = section; best = judgment; }
            }
            return pick;
        }

        /// <summary>
        /// The opening section: the one nearest the centre line, with near ties going to the middle of
        /// the list.
        /// </summary>
        public static int Opening(BlockBlastRules board)
        {
            var sections = board.Layout.AimPieces.Count;
            if (sections == 0) return 0;
            var middle = (sections - 1) / 2.0;
            var bestDistance = double.MaxValue;
            var best = 0;
            for (var i = 0; i < sections; i++)
            {
                var distance = Math.Abs(board.PieceCenter(board.Layout.AimPieces[i]).X);
                // Distances within 0.1 of the best count as a tie, and the tie goes to the index
                // nearer the middle of the list.
                if (distance < bestDistance - 0.1 || (Math.Abs(distance - bestDistance) <= 0.1 && Math.Abs(i - middle) < Math.Abs(best - middle)))
                { best = i; bestDistance = Math.Min(distance, bestDistance); }
            }
            return best;
        }

        /// <summary>
        /// Where the ball lands on the castle when aimed at a section, or -1.  A standing aim piece is
        /// the hit; otherwise the path from the player toward it is cut at the first piece it meets.
        /// </summary>
        public static int PredictedHit(BlockBlastRules board, int player, int section)
        {
            if (section < 0 || section >= board.Layout.AimPieces.Count) return -1;
            var aim = board.Layout.AimPieces[section];
            if (board.Standing(player, aim)) return aim;

            var mark = board.PieceCenter(aim);
            // Capping the height at LowLine keeps a low aim low; a high mark is still flown at a
            // height of 0.8 at most.
            var height = Math.Min(mark.Y, LowLine);
            var origin = new Vec3(0, height, -board.Distance(player));
            var toward = new Vec3(mark.X, height, mark.Z) - origin;
            // A zero-length path has no direction to follow.
            if (toward.Magnitude < 1e-6) return -1;
            // The ray runs Reach units past the mark so it can still hit pieces behind it.
            return board.FirstHit(player, origin, origin + toward.Normalized * (toward.Magnitude + Reach), out _, out _);
        }

        /// <summary>How many characters a shot at the section would knock down.</summary>
        public static int CreaturesDown(BlockBlastRules board, int player, int section)
            => Judge(board, player, section).Creatures;

        private static Judgment Judge(BlockBlastRules board, int player, int section)
        {
            // Nearest is filled in even when nothing is hit, so the tiebreak still works for empty
            // shots.
            var judgment = new Judgment { Nearest = NearestCreature(board, player, board.PieceCenter(board.Layout.AimPieces[section])) };
            var hit = PredictedHit(board, player, section);
            if (hit < 0) return judgment;

            var impact = board.Preview(player, hit);
            judgment.Points = impact.Points;
            foreach (var destroyed in impact.Destroyed)
                if (board.Layout.Pieces[destroyed].Material == BlastMaterial.Target) judgment.Creatures++;
            return judgment;
        }

        // the horizontal distance from a point to the nearest standing character
        private static double NearestCreature(BlockBlastRules board, int player, Vec3 at)
        {
            var nearest = double.MaxValue;
            for (var i = 0; i < board.PieceCount; i++)
                if (board.Standing(player, i) && board.Layout.Pieces[i].Material == BlastMaterial.Target)
                    nearest = Math.Min(nearest, (board.PieceCenter(i) - at).HorizontalMagnitude);
            return nearest;
        }

        private struct Judgment
        {
            public int Creatures;
            public int Points;
            public double Nearest;

            // more characters, then more points, then nearer a character to the half unit
            public bool Beats(Judgment other)
            {
                if (Creatures != other.Creatures) return Creatures > other.Creatures;
                if (Points != other.Points) return Points > other.Points;
                // Distances are rounded to half units, so differences under about a quarter unit
                // tie and keep the earlier pick.
                return Math.Round(Nearest * 2) < Math.Round(other.Nearest * 2);
            }
        }
    }
}

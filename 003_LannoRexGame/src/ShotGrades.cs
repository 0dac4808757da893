using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// A shot's letter: how far it finished from where it was meant, against the usual miss at
    /// that distance. "My game" takes the usual from the player's own graded shots of about that
    /// length, or from their handicap while there are too few; "scratch" from a scratch golfer.
    /// </summary>
    public static class ShotGrades
    {
        /// <summary>Fewer own shots near the distance than this and the handicap stands in.</summary>
        public const int FewestOwnShots = 5;

        /// <summary>Own shots count toward the usual miss within this share of the distance.</summary>
        public const double NearShare = 0.15;

        /// <summary>The upper bound of each letter's miss, as a share of the usual miss, S first.</summary>
        static readonly double[] Bounds = { 0.25, 0.5, 1.0, 1.5, 2.0 };

        public static string Letter(ShotGrade grade) => grade == ShotGrade.None ? string.Empty : grade.ToString();

        /// <summary>Whether the miss was no worse than the usual one: S, A or B.</summary>
        public static bool IsGood(ShotGrade grade) => grade >= ShotGrade.S && grade <= ShotGrade.B;

        /// <summary>The letter for a miss against a usual miss; None without a usual miss.</summary>
        public static ShotGrade Of(double missMeters, double usualMissMeters)
        {
            if (!(usualMissMeters > 0) || double.IsNaN(missMeters)) return ShotGrade.None;
            double share = missMeters / usualMissMeters;
            for (int i = 0; i < Bounds.Length; i++)
                if (share <= Bounds[i]) return ShotGrade.S + i;
            return ShotGrade.E;
        }

        /// <summary>
        /// The usual miss of a golfer of this handicap at this distance: the spread of carry and
        /// of start line (OpponentSkill's) added in quadrature.
        /// </summary>
        public static double HandicapMissMeters(double meantMeters, double handicap)
        {
            var skill = OpponentSkill.ForHandicap(handicap);
            double carry = skill.CarrySigmaFraction * meantMeters;
            double side = meantMeters * Math.Tan(UnitConversion.DegToRad(skill.StartLineSigmaDeg));
            return Math.Sqrt(carry * carry + side * side);
        }

        /// <summary>How far a recorded shot's carry finished from the meant distance, the line included.</summary>
        public static double MissMeters(ShotRecord shot)
        {
            double longShort = shot.CarryMeters - (shot.GradeMeantMeters ?? 0);
            return Math.Sqrt(longShort * longShort + shot.CarryOfflineMeters * shot.CarryOfflineMeters);
        }

        /// <summary>
        /// The usual miss at a distance under a grading: for scratch, a scratch golfer's; for "my
        /// game", the root mean square of the player's own clean graded misses near the distance,
        /// or their handicap's with too few of those. Null when grading is off.
        /// </summary>
        public static double? UsualMissMeters(double meantMeters, IReadOnlyList<ShotRecord> ownShots,
            double handicap, ShotGrading grading)
        {
            if (grading == ShotGrading.Off || !(meantMeters > 0)) return null;
            if (grading == ShotGrading.Scratch) return HandicapMissMeters(meantMeters, 0);
            double sum = 0;
            int count = 0;
            if (ownShots != null)
                foreach (var shot in ownShots)
                {
                    if (shot == null || shot.Excluded || !shot.CleanLie || !(shot.GradeMeantMeters > 0)
                        || Math.Abs(shot.GradeMeantMeters.Value - meantMeters) > NearShare * meantMeters) continue;
                    double miss = MissMeters(shot);
                    sum += miss * miss;
                    count++;
                }
            return count >= FewestOwnShots ? Math.Sqrt(sum / count) : HandicapMissMeters(meantMeters, handicap);
        }

        /// <summary>Grades shots again against another yardstick (a new owner's record and handicap).</summary>
        public static void Regrade(IReadOnlyList<ShotRecord> shots, IReadOnlyList<ShotRecord> ownShots,
            double handicap, ShotGrading grading)
        {
            if (shots == null) return;
            foreach (var shot in shots)
            {
                if (shot == null || !(shot.GradeMeantMeters > 0)) continue;
                double? usual = UsualMissMeters(shot.GradeMeantMeters.Value, ownShots, handicap, grading);
                shot.Grade = usual.HasValue ? Of(MissMeters(shot), usual.Value) : ShotGrade.None;
            }
        }

        /// <summary>"2 S · 5 A · 1 C": how many shots took each letter, best first; empty with none graded.</summary>
        public static string Count(IEnumerable<ShotRecord> shots)
        {
            var graded = shots == null ? new List<ShotGrade>()
                : shots.Where(s => s != null && s.Grade != ShotGrade.None).Select(s => s.Grade).ToList();
            return string.Join("   ·   ", graded.GroupBy(g => g).OrderBy(g => g.Key)
                .Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + Letter(g.Key)));
        }
    }
}

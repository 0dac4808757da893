using System;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The range's free-practice grade of a shot: at a target green, where it landed from the flag;
    /// in free play, its carry against the club's usual carry and its line. Graded by
    /// <see cref="ShotGrades"/> under the player's grading setting.
    /// </summary>
    public static class RangeGrades
    {
        /// <summary>One graded shot.</summary>
        public readonly struct Graded
        {
            public Graded(ShotGrade grade, double missMeters, double usualMissMeters, double meantMeters)
            {
                Grade = grade;
                MissMeters = missMeters;
                UsualMissMeters = usualMissMeters;
                MeantMeters = meantMeters;
            }

            public ShotGrade Grade { get; }
            public double MissMeters { get; }
            public double UsualMissMeters { get; }
            /// <summary>How far the shot was meant to carry.</summary>
            public double MeantMeters { get; }
        }

        /// <summary>Whether the range is in free practice: no skills game set.</summary>
        public static bool InFreePractice(DrivingRange range, SkillsChallenge skills) =>
            range != null && (skills == null || skills.Game == null);

        /// <summary>
        /// The grade of a finished flight, or null for a putt, a putter, no club, or grading off.
        /// </summary>
        public static Graded? Of(Shot shot, ShotResult result, Club club, PlayerProfile player,
            DrivingRange range, LannoRexSettings settings)
        {
            if (shot == null || result == null || club == null || club.IsPutter || shot.Kind == ShotKind.Putt) return null;
            var grading = settings != null ? settings.shotGrades : ShotGrading.MyGame;
            double meant, miss;
            if (range != null && range.ActiveTarget >= 0 && range.ActiveTarget < range.TargetGreens.Count)
            {
                Vector3 flag = range.TargetGreens[range.ActiveTarget].center;
                Vector3 start = VectorConversions.ToUnity(result.StartPosition);
                Vector3 landed = VectorConversions.ToUnity(result.CarryPosition);
                meant = new Vector2(flag.x - start.x, flag.z - start.z).magnitude;
                miss = new Vector2(landed.x - flag.x, landed.z - flag.z).magnitude;
            }
            else
            {
                meant = ClubSet.CarryOf(club, player != null ? player.carries : null);
                double longShort = result.CarryDistance - meant;
                miss = Math.Sqrt(longShort * longShort + result.CarryOffline * result.CarryOffline);
            }
            var ownShots = player != null ? LocalPlayersStore.Book.Find(player.localId)?.shots : null;
            double? usual = ShotGrades.UsualMissMeters(meant, ownShots, player != null ? player.handicap : 0, grading);
            if (!usual.HasValue) return null;
            return new Graded(ShotGrades.Of(miss, usual.Value), miss, usual.Value, meant);
        }
    }
}

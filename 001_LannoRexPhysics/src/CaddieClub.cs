using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// The caddie's club choice: the longest club whose carry, scaled by its share, reaches the
    /// carry wanted, plus helpers that turn a play-like distance and a lie into that carry.
    /// </summary>
    public static class CaddieClub
    {
        /// <summary>How many metres short of the wanted carry a club may be and still be
        /// picked.</summary>
        public const double ReachToleranceMeters = 0.9144;   // one yard

        /// <summary>Fraction of the play-like within which a carry is read as the aim
        /// itself.</summary>
        public const double NearThePin = 0.10;   // 10 %

        /// <summary>Share of the carry a lie keeps: the lie's expected speed factor to the power
        /// 1.35. <c>1</c> with <paramref name="liePenalties"/> off and for any lie the model does
        /// not slow.</summary>
        public static double LieCarryShare(SurfaceType lie, double ballSpeedMps, bool liePenalties)
        {
            if (!liePenalties) return 1.0;
            LieEffect effect = LieModel.Expected(lie, ShotKind.Full, ballSpeedMps, 1.0);
            // The exponent 1.35 makes carry drop faster than ball speed. A speed factor of 0.9
            // keeps about 0.867 of the carry.
            return effect.IsNone ? 1.0 : Math.Pow(effect.SpeedFactor, 1.35);
        }

        /// <summary>Carry the caddie must cover for a play-like of <paramref name="playsLikeMeters"/>
        /// from a lie keeping <paramref name="lieCarryShare"/> of the carry.</summary>
        public static double CarryWanted(double playsLikeMeters, double lieCarryShare)
        {
            // A share of zero or less would divide by zero or flip the sign, so the play-like is
            // used unchanged.
            return lieCarryShare > 0 ? playsLikeMeters / lieCarryShare : playsLikeMeters;
        }

        /// <summary>Carry actually reached from a lie that keeps <paramref name="lieCarryShare"/> of
        /// the club's <paramref name="carryMeters"/>: near the aim (within <see cref="NearThePin"/>
        /// of <paramref name="playsLikeMeters"/>) scaled straight to <paramref name="distanceMeters"/>;
        /// further out corrected through <paramref name="playsLikeOver"/>. 0 when nothing is carried;
        /// the scaled carry itself when the play-like is not positive.</summary>
        public static double CarryHere(double carryMeters, double lieCarryShare, double distanceMeters,
            double playsLikeMeters, Func<double, double> playsLikeOver)
        {
            double share = lieCarryShare > 0 ? lieCarryShare : 1.0;
            double rough = carryMeters * share;
            // The negated test also sends NaN to 0.
            if (!(rough > 0)) return 0;
            if (playsLikeMeters > 0 && distanceMeters > 0
                && Math.Abs(rough - playsLikeMeters) <= NearThePin * playsLikeMeters)
                return rough * distanceMeters / playsLikeMeters;           // the aim itself
            double playsLike = playsLikeOver != null ? playsLikeOver(rough) : rough;
            if (!(playsLike > 0)) return rough;
            // Further out, the carry is corrected by how much it plays long or short. A 120 m
            // carry that plays like 130 m reaches about 110.8 m.
            return rough * rough / playsLike;
        }

        /// <summary>The caddie's club for <paramref name="carryWantedMeters"/>: the last club of the
        /// standard set (putter out, woods only with <paramref name="driver"/>) whose carry, within
        /// <see cref="ReachToleranceMeters"/>, reaches the wanted carry over its share; the first
        /// eligible club when none does.</summary>
        public static Club Pick(double carryWantedMeters, IReadOnlyDictionary<string, double> carries,
            bool driver, Func<Club, double> clubShare = null)
        {
            Club fallback = null;
            Club picked = null;
            foreach (Club c in ClubSet.Standard)
            {
                if (c.IsPutter) continue;
                if (!driver && c.Category == ClubCategory.Wood) continue;
                if (fallback == null) fallback = c;
                double share = clubShare != null ? clubShare(c) : 1.0;
                double reachOfClub = share > 0 ? carryWantedMeters / share : carryWantedMeters;
                // The set is walked in order and the last club that reaches overwrites earlier
                // picks. This relies on ClubSet.Standard's order to prefer the right club among
                // those that reach.
                if (ClubSet.CarryOf(c, carries) + ReachToleranceMeters >= reachOfClub) picked = c;
            }
            // Driver is the last resort only when every club is filtered out.
            return picked ?? fallback ?? ClubSet.Driver;
        }

        /// <summary>The caddie's club and swing length: <see cref="Pick"/>'s club at a full swing,
        /// unless a shorter swing of any eligible club in <paramref name="carries"/> comes nearer the
        /// wanted carry. Without carries this is <see cref="Pick"/> with a full swing.</summary>
        public static ClubSuggestion PickSwing(double carryWantedMeters, IReadOnlyDictionary<string, double> carries,
            bool driver, Func<Club, double> clubShare = null)
        {
            Club club = Pick(carryWantedMeters, carries, driver, clubShare);
            ClubSuggestion result = new ClubSuggestion(club, SwingLength.Full);
            if (carries == null || carries.Count == 0) return result;
            // The full-swing reach is the baseline, so a shorter swing replaces it only when
            // strictly nearer.
            double reach = ClubSet.CarryOf(club, carries) * ShareOf(club, clubShare);
            double best = Math.Abs(reach - carryWantedMeters);
            // Every eligible club's shorter swings: the nearest to the wanted carry wins, and
            // ties keep the earlier one.
            foreach (Club c in ClubSet.Standard)
            {
                if (c.IsPutter) continue;
                if (!driver && c.Category == ClubCategory.Wood) continue;
                foreach (SwingLength length in new[] { SwingLength.ThreeQuarter, SwingLength.Half })
                {
                    double rough;
                    // Missing or non-positive carries for a swing length are skipped, so an empty
                    // or partial table leaves the full swing in place.
                    if (!carries.TryGetValue(ClubSet.CarryKey(c.Code, length), out rough) || rough <= 0) continue;
                    double end = Math.Abs(rough * ShareOf(c, clubShare) - carryWantedMeters);
                    if (end < best)
                    {
                        best = end;
                        result = new ClubSuggestion(c, length);
                    }
                }
            }
            return result;
        }

        /// <summary>A club's share from <paramref name="clubShare"/>; 1 when there is none or it is
        /// not positive.</summary>
        private static double ShareOf(Club club, Func<Club, double> clubShare)
        {
            double share = clubShare != null ? clubShare(club) : 1.0;
            return share > 0 ? share : 1.0;
        }
    }
}

using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game {
    /// <summary>
    /// What a shot "plays like": the flat distance that matches this distance with this climb, in
    /// this air and along this aim, and the club suggestions built on it.
    /// </summary>
    public static class ShotPlaysLike {
        /// Remembers the answers already worked out.
        private static readonly PlaysLikeMemo s_memo = new PlaysLikeMemo();

        /// The aim is rounded to this step before the chart is asked along it.
        private const double AimStepDeg = 5d;

        public static double Meters(double distanceMeters, double climbMeters, FlightEnvironment air,
                                    double aimHeadingRad)
            => s_memo.Distance(distanceMeters, climbMeters, air, aimHeadingRad);

        /// <summary>What the shot the player is about to make plays like, in flat meters.</summary>
        public static double Meters(HoleController hole, LannoRexApp app) {
            double fallback = hole.DistanceToPin;
            // On the green, or without an app, the plain distance to the pin is returned.
            if (app == null || hole.Lie == SurfaceType.Green) { return fallback; }
            return Meters(fallback, hole.CupPosition.Y - hole.BallPosition.Y, app.Environment,
                          hole.GetShotSetup().AimHeadingRad);
        }

        /// <summary>
        /// How much of a full swing's carry the ball's lie leaves (with lie penalties on, or when no
        /// settings are known).
        /// </summary>
        public static double LieShare(HoleController hole, LannoRexApp app) {
            // Lie penalties count when no settings are known.
            bool penalties = app == null || app.Settings is null || app.Settings.liePenalties;
            return CaddieClub.LieCarryShare(hole.Lie, LieHudText.SpeedFor(hole.DistanceToPin), penalties);
        }

        /// <summary>
        /// The slope of the ball's stance for the active player, or null when there is no app.
        /// </summary>
        public static StanceSlope? Stance(HoleController hole, LannoRexApp app) {
            if (app == null) { return null; }
            return UnevenLies.For(hole, app.Settings, app.ActivePlayer.handedness, ShotKind.Full);
        }

        /// <summary>The club's share of a full swing's carry off a stance: 1 without one.</summary>
        public static double StanceShare(StanceSlope? stance, Club club) {
            if (!stance.HasValue) { return 1d; }
            return StanceModel.ExpectedCarryShare(stance.Value, StanceModel.LoftOf(club?.Code));
        }

        /// <summary>The club suggested for the shot the player is about to make.</summary>
        public static Club Suggest(HoleController hole, LannoRexApp app)
            => SuggestSwing(hole, app).Club;

        /// <summary>
        /// The club and the swing length suggested for the shot: on the green, the putter. Otherwise
        /// the carry wanted for the plays-like distance off this lie, picked from the active player's
        /// carries when known, with the stance's share when there is a stance.
        /// </summary>
        public static ClubSuggestion SuggestSwing(HoleController hole, LannoRexApp app) {
            if (hole.Lie == SurfaceType.Green) { return new ClubSuggestion(ClubSet.Putter, SwingLength.Half); }
            // Without settings no carries are passed and the pick uses none.
            var carries = app != null && app.Settings != null ? app.ActivePlayer.carries : null;
            // A shot from the tee is marked as withheld for the pick.
            bool withheld = hole.OnTee || hole.Lie == SurfaceType.Tee;
            var stance = Stance(hole, app);
            System.Func<Club, double> share = null;
            if (stance.HasValue) { share = c => StanceShare(stance, c); }
            return CaddieClub.PickSwing(CaddieClub.CarryWanted(Meters(hole, app), LieShare(hole, app)),
                carries, withheld, share);
        }

        /// <summary>
        /// The carry given for flat ground translated to this hole: how far a shot with that carry goes
        /// along the aim here, with the lie's and the stance's shares, asking the plays-like chart at
        /// each distance along the way.
        /// </summary>
        public static double CarryHere(HoleController hole, LannoRexApp app, double carryMeters, Club club = null) {
            if (app == null || hole.Lie == SurfaceType.Green) { return carryMeters; }
            ShotSetup setup = hole.GetShotSetup();
            FlightEnvironment air = app.Environment;
            Vec3 ball = setup.StartPosition;
            // The aim is rounded to the nearest 5 degrees, so 37 degrees is asked as 35 and nearby
            // aims share one heading.
            double aim = UnitConversion.DegToRad(
                System.Math.Round(UnitConversion.RadToDeg(setup.AimHeadingRad) / AimStepDeg)
                * AimStepDeg);
            Vec3 along = LaunchVectors.HeadingToDirection(aim);
            var ground = hole.Ground;
            // The lie's and the stance's shares multiply; with no stance the stance share is 1.
            double lie = LieShare(hole, app) * StanceShare(Stance(hole, app), club);
            return CaddieClub.CarryHere(carryMeters, lie, hole.DistanceToPin, Meters(hole, app),
                                        length => {
                                            Vec3 over = ball + along * length;
                                            // Climb is measured from the ball's height to the
                                            // ground under each distance along the aim.
                                            return Meters(length,
                                                          ground.Sample(over.X, over.Z).Height - ball.Y,
                                                          air, aim);
                                        });
        }
    }
}

/*
 * Decides whether uneven lies apply to a shot and, if they do, finds the stance slope under the
 * ball. StanceUsed holds that slope with the club and hand, adjusts a measured shot's ball launch,
 * and records the stance on a cloud shot. ImpactUnitMemory keeps one face impact unit guess per
 * shot source. Observed shots feed these guesses, callers ask them for millimetres per unit, and
 * all of them are dropped at subsystem registration.
 */
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    // Whether uneven lies apply to a shot, and the stance slope under the ball when they do.
    public static class UnevenLies
    {
        /// <summary>
        /// Every condition comes in as an argument, so callers without a HoleController can use the
        /// same rule.
        /// </summary>
        public static bool Applies(bool settingOn, bool onHole, bool drill, bool watching,
            SurfaceType lie, bool teeShot, ShotKind kind)
        {
            return settingOn && onHole && !drill && !watching
                && StanceModel.AppliesTo(lie, teeShot, kind);
        }

        public static bool On(LannoRexSettings settings)
        {
            return settings != null && settings.unevenLies;
        }

        public static bool PlayedOn(HoleController hole, LannoRexSettings settings)
        {
            // Drills are excluded both by the hole's own flag and by the global CourseDrill
            // selection.
            return hole != null && On(settings) && !hole.InDrill && !CourseDrill.IsSelected && !RoundWatch.IsSelected;
        }

        public static StanceSlope? For(IPlayArea area, LannoRexSettings settings, Handedness handedness, ShotKind kind)
        {
            // Only a HoleController gives the ground and shot setup needed, so any other area
            // yields null.
            if (!(area is HoleController hole) || !PlayedOn(hole, settings)) return null;
            ShotSetup setup = hole.GetShotSetup();
            // The lie is sampled at the ball's start X and Z, so the surface under the ball
            // decides.
            if (!StanceModel.AppliesTo(hole.Ground.Sample(setup.StartPosition.X, setup.StartPosition.Z).Surface, hole.OnTee, kind)) return null;
            return StanceSlope.Under(hole.Ground, setup.StartPosition, setup.AimHeadingRad, handedness);
        }
    }

    // One played shot's stance: the slope used, which club, which hand.
    public readonly struct StanceUsed
    {
        public StanceUsed(StanceSlope slope, string clubCode, Handedness handedness)
        {
            Slope = slope;
            // A null club code becomes empty, so LoftOf and the cloud record never get null.
            ClubCode = clubCode ?? string.Empty;
            Handedness = handedness;
        }

        public StanceSlope Slope { get; }
        public string ClubCode { get; }
        public Handedness Handedness { get; }

        public Shot Launch(Shot measured)
        {
            // Only the ball part is recomputed from the club's loft, the slope and the hand, then
            // put back through WithBall.
            return measured.WithBall(StanceModel.Apply(measured.Ball, StanceModel.LoftOf(ClubCode), Slope, Handedness));
        }

        public void WriteTo(CloudShot shot)
        {
            if (shot == null) return;
            shot.club = ClubCode;
            shot.stanceUphillDeg = Slope.UphillDeg;
            shot.stanceAboveFeetDeg = Slope.AboveFeetDeg;
            shot.stanceLeftHanded = Handedness == Handedness.Left;
            shot.stanceVersion = 1;
        }
    }

    // The face impact unit guessed per shot source, keyed by the shots' Source.
    public static class ImpactUnitMemory
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget() => s_units.Clear();

        public static void Observe(Shot shot)
        {
            ClubDelivery club = shot?.Club;
            // A shot missing either impact coordinate is skipped, so guesses learn only from
            // complete pairs.
            if (club == null || !club.HorizontalFaceImpact.HasValue || !club.VerticalFaceImpact.HasValue) return;
            Of(shot.Source).Observe(club.HorizontalFaceImpact.Value, club.VerticalFaceImpact.Value);
        }

        public static void KnowMillimeters(string source)
        {
            Of(source).KnownMillimeters();
        }

        public static double MillimetersPerUnit(string source, ImpactUnit setting)
        {
            return Of(source).MillimetersPerUnit(setting);
        }

        static ImpactUnitGuess Of(string source)
        {
            // A null source shares the empty-string key with shots whose source is empty.
            string key = source ?? string.Empty;
            // A guess is created on first lookup, so even a query for a never-observed source
            // returns one.
            if (!s_units.TryGetValue(key, out ImpactUnitGuess guess)) s_units[key] = guess = new ImpactUnitGuess();
            return guess;
        }

        static readonly System.Collections.Generic.Dictionary<string, ImpactUnitGuess> s_units = new();
    }
}

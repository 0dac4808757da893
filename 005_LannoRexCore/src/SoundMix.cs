using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// The arithmetic behind the sound engine, with no audio device attached.
    /// </summary>
    /// <remarks>
    /// The engine decides how loud each layer plays and how levels move from frame to frame.
    /// Keeping those decisions here, free of any audio library, lets a test check them on a
    /// machine without an audio driver.
    /// </remarks>
    public static class SoundMix
    {
        /// <summary>The level the settings file ships with.</summary>
        public const double DefaultVolume = 0.7;

        /// <summary>The neutral share, playing a category at the master level.</summary>
        public const double Normal = 1.0;

        /// <summary>The highest share a category can take. Above 1.0 is allowed so a category can be lifted over the master level.</summary>
        public const double MostShare = 1.5;

        /// <summary>
        /// Must stay in ascending order for NearestStep to read as "nearest level"; DefaultVolume
        /// sits inside so the shipped level is a step.
        /// </summary>
        static readonly double[] s_volumeSteps = { 0.25, 0.5, DefaultVolume, 1.0 };
        static readonly double[] s_shareSteps = { 0.5, Normal, 1.4 };

        /// <summary>The levels the settings screen steps the master volume through.</summary>
        public static IReadOnlyList<double> VolumeSteps { get { return s_volumeSteps; } }

        /// <summary>
        /// The shares the settings screen steps a mix row through.
        /// </summary>
        public static IReadOnlyList<double> ShareSteps { get { return s_shareSteps; } }

        /// <summary>The master volume the settings ask for, as a level in [0, 1].</summary>
        public static double Master(LannoRexSettings settings)
        {
            if (settings == null) return DefaultVolume;
            // The on/off switch wins over the level, so turning sound off silences every category
            // through the shared Master.
            if (!settings.soundEnabled) return 0.0;
            // A NaN or infinite volume from the file plays at DefaultVolume rather than at a clamp
            // edge.
            return Clamp(settings.soundVolume, 0.0, 1.0, DefaultVolume);
        }

        /// <summary>The volume an effect sample is played at.</summary>
        public static double Effects(LannoRexSettings settings)
        {
            // With no settings the share is 1.0, so the result is DefaultVolume times 1.0 = 0.7.
            return Master(settings) * Share(settings != null ? settings.effectsVolume : 1.0);
        }

        /// <summary>The volume the resting bed is played at.</summary>
        public static double Ambience(LannoRexSettings settings)
        {
            return Master(settings) * Share(settings != null ? settings.ambienceVolume : 1.0);
        }

        /// <summary>
        /// The volume the crowd layer is played at, zero when the player has switched
        /// crowd sounds off.
        /// </summary>
        public static double Crowd(LannoRexSettings settings)
        {
            // Checked before Master so a switched-off crowd is zero even when settings are
            // null-safe elsewhere; null settings leave the crowd on.
            if (settings != null && !settings.crowdSounds) return 0.0;
            return Master(settings) * Share(settings != null ? settings.crowdVolume : 1.0);
        }

        /// <summary>
        /// The volume the music is played at, zero when the arcade tunes are
        /// switched off.
        /// </summary>
        /// <remarks>
        /// Kept apart from <see cref="Crowd"/> so the two switches stay independent in
        /// both directions.
        /// </remarks>
        public static double Music(LannoRexSettings settings)
        {
            if (settings != null && !settings.arcadeMusic) return 0.0;
            return Master(settings) * Share(settings != null ? settings.musicVolume : 1.0);
        }

        /// <summary>A per-category share, falling back to 1.0 for a value that cannot be read as a level.</summary>
        public static double Share(double share)
        {
            // A NaN share falls back to 1.0, not 0, so a bad entry plays at the master level
            // instead of going silent.
            return Clamp(share, 0.0, MostShare, 1.0);
        }

        /// <summary>
        /// The index of the step nearest <paramref name="value"/>, ties going to the earlier step.
        /// </summary>
        /// <remarks>
        /// Empty steps return -1 and a value that is not a number returns 0.
        /// </remarks>
        public static int NearestStep(double value, IReadOnlyList<double> steps)
        {
            if (steps == null || steps.Count == 0) return -1;
            // NaN compares false against every distance, so without this the loop would still
            // return 0; the early return makes that explicit.
            if (double.IsNaN(value)) return 0;

            int nearest = 0;
            double best = double.MaxValue;
            for (int i = 0; i < steps.Count; i++)
            {
                double distance = Math.Abs(steps[i] - value);
                // The 1e-9 margin means a later step must be strictly closer to win, so ties keep
                // the earlier index; 0.6 between 0.5 and 0.7 returns the 0.5 step.
                if (distance < best - 1e-9) { best = distance; nearest = i; }
            }
            return nearest;
        }

        /// <summary>
        /// One frame of a level moving toward a target at a steady rate, rising over
        /// <paramref name="riseSeconds"/> and falling over <paramref name="fallSeconds"/> for a full step.
        /// </summary>
        /// <remarks>
        /// Loudness moves toward a target at this rate rather than jumping, because a level that
        /// turns louder or softer in one frame clicks in the output. A rate of zero or less jumps
        /// straight to the target.
        /// </remarks>
        public static double Toward(double level, double target, double seconds, double riseSeconds, double fallSeconds)
        {
            if (double.IsNaN(level)) return target;
            // A zero or negative frame time leaves the level unchanged rather than jumping or
            // moving backward.
            if (seconds <= 0.0) return level;

            if (target > level)
            {
                // One second over a riseSeconds of 2 adds 0.5; Math.Min stops it landing past the
                // target.
                return riseSeconds <= 0.0 ? target : Math.Min(target, level + seconds / riseSeconds);
            }

            // Reached for a falling or equal target; at equal, Math.Max returns the target
            // unchanged.
            return fallSeconds <= 0.0 ? target : Math.Max(target, level - seconds / fallSeconds);
        }

        /// <summary>
        /// One frame of a level chasing a target exponentially, closing <c>1 - 1/e</c> of
        /// the gap every <paramref name="timeConstant"/> seconds.
        /// </summary>
        public static double Ease(double level, double target, double seconds, double timeConstant)
        {
            // A NaN level snaps to the target so one bad frame cannot spread NaN into every later
            // frame.
            if (double.IsNaN(level) || timeConstant <= 0.0) return target;
            if (seconds <= 0.0) return level;
            // With seconds equal to timeConstant the gap shrinks to about 0.368 of itself, e.g.
            // 1.0 toward 0 gives about 0.368.
            return target + (level - target) * Math.Exp(-seconds / timeConstant);
        }

        /// <summary>
        /// How heavily a wind bed's low swell is carried, from the current wind level and
        /// the current gust.
        /// </summary>
        /// <remarks>
        /// The gust weighs in more as the wind rises; with no wind the gust has no effect, and
        /// a gust of 1.0 leaves the strength <paramref name="wind"/> asks for. The gust is
        /// taken in [0, 2].
        /// </remarks>
        public static double WindSwell(double wind, double gust)
        {
            wind = Clamp(wind, 0.0, 1.0, 0.0);
            gust = Clamp(gust, 0.0, 2.0, 1.0);
            // At wind 0 this is 0.45 * 1.0 whatever the gust; at wind 1 with gust 1 it is 2.6 *
            // 1.0 = 2.6, and a gust of 2 gives 2.6 * 4 = 10.4.
            return Lerp(0.45, 2.6, wind) * Lerp(1.0, gust * gust, wind);
        }

        /// <summary>
        /// How strongly the strong-wind bed is carried, from the current wind level and
        /// the current gust.
        /// </summary>
        /// <remarks>
        /// The wind weighted by the gust is eased in from 0.4 up to 0.85, so a medium wind
        /// carries none of the strong-wind bed.
        /// </remarks>
        public static double StrongWindShare(double wind, double gust)
        {
            double weighted = Clamp(wind, 0.0, 1.0, 0.0) * Clamp(gust, 0.0, 2.0, 1.0);
            // Weighted 0.4 maps to t = 0 and 0.85 to t = 1; wind 0.5 with gust 1 gives t of about
            // 0.22.
            double t = Clamp((weighted - 0.4) / 0.45, 0.0, 1.0, 0.0);
            // Smoothstep: zero slope at both ends so the bed fades in and out without a kink; t =
            // 0.5 gives 0.5.
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// How strongly the heavy-rain bed is carried, eased in as the rain level goes from 0.3 to 0.7.
        /// </summary>
        public static double HeavyRainShare(double rain)
        {
            // Rain 0.5 gives t = 0.5 and so a share of 0.5 after the smoothstep below.
            double t = Clamp((Clamp(rain, 0.0, 1.0, 0.0) - 0.3) / 0.4, 0.0, 1.0, 0.0);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>Clamps a value, treating a value that cannot be read as a level as <paramref name="fallback"/>.</summary>
        public static double Clamp(double value, double min, double max, double fallback)
        {
            // Infinity is treated like NaN, so a stray infinite value takes the fallback rather
            // than the max.
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        static double Lerp(double from, double to, double t)
        {
            return from + (to - from) * t;
        }
    }
}

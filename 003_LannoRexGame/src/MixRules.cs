using System;

namespace LannoRex.Game
{
    /// <summary>
    /// The mix's rules as plain numbers and functions, so tests can check them without an
    /// audio thread. The muffled mix is a low-pass, not a fade: everything is still heard,
    /// only less clearly.
    /// </summary>
    public static class MixRules
    {
        /// <summary>The cutoff with no muffle at all.</summary>
        public const float OpenCutoffHz = 20000f;

        /// <summary>The cutoff when fully muffled.</summary>
        public const float MuffledCutoffHz = 1100f;

        /// <summary>The output level when fully muffled.</summary>
        public const float MuffledLevel = 0.75f;

        /// <summary>Seconds for the muffle to close fully.</summary>
        public const float MuffleInSeconds = 0.35f;

        /// <summary>Seconds for the muffle to clear fully.</summary>
        public const float MuffleOutSeconds = 0.5f;

        /// <summary>The crowd's level while a replay is playing.</summary>
        public const float ReplayCrowdLevel = 0.6f;
        public const float ReplayCrowdEaseSeconds = 0.35f;

        /// <summary>The largest fraction the ambience is ducked under the crowd.</summary>
        public const float MostAmbienceDuck = 0.45f;

        /// <summary>How fast the ducking follows its driver: faster in than out.</summary>
        public const float DuckAttackSeconds = 0.12f;
        public const float DuckReleaseSeconds = 0.9f;

        /// <summary>Reflection level with the camera under a tree crown.</summary>
        public const float ReflectionUnderCrown = 0.1f;

        /// <summary>Reflection level with trunks near the camera.</summary>
        public const float ReflectionNearTrunks = 0.065f;
        public const float TrunkReachMeters = 4f;

        /// <summary>The range of reflection delays, in seconds.</summary>
        public const float ReflectionSoonest = 0.065f;
        public const float ReflectionLatest = 0.11f;

        /// <summary>The low-pass cutoff for reflections.</summary>
        public const float ReflectionCutoffHz = 3000f;

        /// <summary>Whether the mix is muffled: a menu is open away from home.</summary>
        public static bool Muffles(bool menuOpen, bool atHome)
        {
            return menuOpen && !atHome;
        }

        /// <summary>Moves the muffle linearly toward its target over the given seconds, at the
        /// in or out rate. A NaN muffle lands on the target.</summary>
        public static float EaseMuffle(float muffle, float target, float seconds)
        {
            target = Clamp01(target);
            if (float.IsNaN(muffle)) return target;
            if (!(seconds > 0f)) return Clamp01(muffle);
            // Closing and clearing use separate rates: from zero, closing takes 0.35 s and
            // clearing 0.5 s.
            return target > muffle
                ? Math.Min(target, muffle + seconds / MuffleInSeconds)
                : Math.Max(target, muffle - seconds / MuffleOutSeconds);
        }

        /// <summary>The smoothstep curve the muffle is shaped by before it sets cutoff and level.</summary>
        public static float Shape(float muffle)
        {
            float m = Clamp01(muffle);
            // Eases the ends so the cutoff and level change slowly near fully open and fully
            // muffled.
            return m * m * (3f - 2f * m);
        }

        /// <summary>The cutoff for a muffle, geometric between the open and muffled cutoffs.</summary>
        public static float MuffleCutoffHz(float muffle)
        {
            // Geometric so the sweep sounds even in pitch: halfway through the shape gives about
            // 4.7 kHz, the geometric mean of 20 kHz and 1.1 kHz.
            return OpenCutoffHz
                * (float)Math.Pow(MuffledCutoffHz / OpenCutoffHz, Shape(muffle));
        }

        /// <summary>How much of the filtered sound is mixed in: none when open, all from a
        /// fifth of the muffle on.</summary>
        public static float MuffleWet(float muffle)
        {
            // The wet mix reaches one at muffle 0.2, before the cutoff has fallen far, hiding the
            // switch from dry to filtered.
            return Clamp01(5f * muffle);
        }

        /// <summary>The output level for a muffle, from one down to <see cref="MuffledLevel"/>.</summary>
        public static float MuffleLevel(float muffle)
        {
            return 1f - (1f - MuffledLevel) * Shape(muffle);
        }

        /// <summary>The ambience level under a crowd heard at the given level.</summary>
        public static float AmbienceUnder(float crowdHeard)
        {
            // With the crowd fully heard the ambience sits at 0.55; crowd levels outside zero to
            // one are clamped.
            return 1f - MostAmbienceDuck * Clamp01(crowdHeard);
        }

        /// <summary>The crowd's level: lowered while a replay plays and no round is being
        /// watched, full otherwise.</summary>
        public static float CrowdInReplay(bool replaying, bool watchingARound)
        {
            return replaying && !watchingARound ? ReplayCrowdLevel : 1f;
        }

        /// <summary>
        /// The reflection level for where the camera is: under a crown, near trunks, or neither.
        /// </summary>
        public static float ReflectionLevel(bool underCrown, bool trunksNear)
        {
            // Under a crown wins when both hold.
            if (underCrown) return ReflectionUnderCrown;
            if (trunksNear) return ReflectionNearTrunks;
            return 0f;
        }

        /// <summary>A reflection delay between the soonest and latest, picked by a value in [0, 1].</summary>
        public static float ReflectionDelay(float random01)
        {
            return ReflectionSoonest + (ReflectionLatest - ReflectionSoonest) * Clamp01(random01);
        }

        /// <summary>
        /// How far a layer's crest lags a strike's crest, with each crest time divided by the
        /// pitch at that crest. Zero when there is nothing to compare.
        /// </summary>
        /// <param name="strikePeak">Where the strike crests, in seconds. Negative or non-finite
        /// values give zero.</param>
        /// <param name="strikePitch">The strike's pitch at its crest, in hertz. Must be positive.</param>
        /// <param name="layerPeak">Where the layer crests, in seconds.</param>
        /// <param name="layerPitch">The layer's pitch at its crest, in hertz. Must be positive.</param>
        public static float LayerLag(
            float strikePeak, float strikePitch, float layerPeak, float layerPitch)
        {
            // Negated comparisons also reject NaN, which ordinary comparisons would let through.
            if (!(strikePitch > 0f) || !(layerPitch > 0f)
                || !(strikePeak >= 0f) || !(layerPeak >= 0f)) return 0f;
            // For example, a strike cresting at 0.02 s at 200 Hz and a layer at 0.03 s at 400 Hz
            // give 0.0001 - 0.000075 = 0.000025.
            float lag = strikePeak / strikePitch - layerPeak / layerPitch;
            // Division by very small pitches can overflow to infinity, which is reported as zero.
            return float.IsInfinity(lag) || float.IsNaN(lag) ? 0f : lag;
        }

        static float Clamp01(float value)
        {
            return value > 0f ? value < 1f ? value : 1f : 0f;
        }
    }
}

namespace LannoRex.Game
{
    using System;
    using LannoRex.Physics;

    /// <summary>
    /// The rules for how loud a rolling or flying ball is, and how it sits.
    /// <para>
    /// A ball that is touching the ground and one that is in the air are both "the ball", yet they
    /// sound nothing alike. So they are two sounds, summed: roll on the ground while it rolls, air
    /// while it flies. And each is worked out here as a level and a pitch, from the ball's own speed,
    /// its distance from the camera, and the surface it is on — as pure functions, so the floor and
    /// the ceiling can be pinned in tests without running Unity.
    /// </para>
    /// </summary>
    public static class BallSoundRules
    {
        /// <summary>Below this speed, in metres a second, the ball is not rolling at all.</summary>
        public const float RollQuietSpeed = 0.05f;

        /// <summary>The speed, in metres a second, at which rolling has reached its fullest.</summary>
        public const float RollFullSpeed = 3.5f;

        /// <summary>The most level a rolling ball's sound is turned up to.</summary>
        public const float RollLevel = 0.18f;

        /// <summary>
        /// How far away, in metres, a ball in the air can still be heard at all.
        /// </summary>
        public const float AirReach = 40f;

        /// <summary>The most level a ball in the air is turned up to.</summary>
        public const float AirLevel = 0.25f;

        /// <summary>
        /// How much a ball's pitch has risen by, as a fraction, by the time it is at
        /// <see cref="AirFullSpeed"/>.
        /// </summary>
        public const float AirAfterLaunch = 0.2f;

        /// <summary>The speed, in metres a second, past which the air sound has no faster to go.</summary>
        private const float AirFullSpeed = 60f;

        /// <summary>
        /// The distance, in metres, at which the air sound has fallen to half where it was at the
        /// camera.
        /// </summary>
        private const float AirHalfDistance = 6f;

        /// <summary>
        /// Hard pan is uncomfortable wearing headphones, so the loudest a sound may sit to one side
        /// is four fifths of the way across — the opposite ear is never silent.
        /// </summary>
        public const float MostPan = 0.8f;

        /// <summary>
        /// The distance, in metres, within which a ball is heard as itself — not yet muffled at all.
        /// </summary>
        public const float ClearWithin = 15f;

        /// <summary>The cutoff, in hertz, of a ball near by — simply the whole of its sound.</summary>
        public const float ClearCutoffHz = 22000f;

        /// <summary>
        /// The lowest cutoff, in hertz, a far-off ball is muffled down to.
        /// </summary>
        public const float FarthestCutoffHz = 2500f;

        /// <summary>
        /// How much of a rolling ball's sound each surface shows.
        /// </summary>
        public static float SurfaceShare(SurfaceType surface)
        {
            // A surface with no case of its own, the default, gives 0, so a rolling ball there
            // makes no sound at all.
            switch (surface)
            {
                case SurfaceType.CartPath:
                    return 1f;
                case SurfaceType.Fairway:
                case SurfaceType.Green:
                    return 0.4f;
                case SurfaceType.Bunker:
                    return 0.5f;
                case SurfaceType.Rough:
                    return 0.15f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The level, 0..<see cref="RollLevel"/>, of a ball rolling at <paramref name="speed"/> on
        /// the given surface. Nothing below <see cref="RollQuietSpeed"/>, and scaled by the
        /// surface's share.
        /// </summary>
        public static float Roll(float speed, SurfaceType surface)
        {
            // Moves the speed so that RollQuietSpeed maps to 0 and RollFullSpeed maps to 1. A
            // negative or NaN speed clamps to silence. At 1.775 m/s the value is halfway, f = 0.5.
            float f = Clamp01((speed - RollQuietSpeed) / (RollFullSpeed - RollQuietSpeed));
            // The 1.3 power keeps a slow roll quieter than a straight line would. At f = 0.5 on
            // the fairway the level is 0.18 × 0.406 × 0.4, about 0.029.
            return RollLevel * (float)Math.Pow(f, 1.3) * SurfaceShare(surface);
        }

        /// <summary>
        /// The pitch ratio to play rolling at, 0.85..1.15: a ball slow enough to be dying hums low,
        /// and one at full speed hisses somewhere above where it idles.
        /// </summary>
        public static float RollPitch(float speed)
        {
            // This is not clamped below the quiet speed. A ball too slow to be heard still gets a
            // pitch just above 0.85, and a full-speed ball gets 1.15.
            return 0.85f + 0.3f * Clamp01(speed / RollFullSpeed);
        }

        /// <summary>
        /// The level, 0..<see cref="AirLevel"/>, of a ball in the air at <paramref name="speed"/>,
        /// <paramref name="distance"/> metres from the camera.
        /// <para>
        /// It fades two ways and ends on both. With distance it falls sharply to nothing by
        /// <see cref="AirReach"/>. By speed it rises up to <see cref="AirFullSpeed"/> and no further:
        /// a slow ball has less sound to make, a quick one plenty, and a faster one none extra.
        /// </para>
        /// </summary>
        public static float Air(float speed, float distance)
        {
            // The negated comparisons also send a NaN distance or a NaN speed to silence. A
            // stationary ball gives 0 as well.
            if (!(distance < AirReach) || !(speed > 0f)) return 0f;
            float byCarry = Clamp01(speed / AirFullSpeed);
            // A negative distance is taken as 0. At 6 m this term is 1, so the level is halved
            // there. At 12 m it is 2, which leaves a fifth.
            float gone = Math.Max(0f, distance) / AirHalfDistance;
            // This sets a linear fade over the last 10 m before AirReach. It is 1 up to 30 m and 0
            // at 40 m, so the sound ends at the reach and does not cut off sharply.
            float byDistance = Clamp01((AirReach - distance) / 10f);
            // Speed is squared. At 30 m/s, half of AirFullSpeed, the speed gives a quarter of
            // AirLevel before any distance is applied.
            return AirLevel * byCarry * byCarry / (1f + gone * gone) * byDistance;
        }

        /// <summary>
        /// The pitch ratio to play the in-flight sound at: a ball just launched plays a little low;
        /// one clipping along is a fraction above that, the same reveal as the rolling sound.
        /// </summary>
        public static float AirPitch(float speed)
        {
            // The pitch runs from 0.9 when still to 1.1 at AirFullSpeed and above.
            return 0.9f + AirAfterLaunch * Clamp01(speed / AirFullSpeed);
        }

        /// <summary>
        /// The pan to sit a ball's sound at: -MostPan hard left, zero in the middle, MostPan hard
        /// right — Unity's own convention (positive is right; the axes are not mirrored here).
        /// <para>
        /// Only the ball's <i>across-ness</i>, the component of its offset that is across the
        /// player's facing, says which side it is on — go further ahead or come back closer and the
        /// pan does not change, only the <see cref="DistanceCutoffHz">muffle</see> does. Zero when the
        /// across-ness is not there to have a side at: the ball is at the camera, or the facing's own
        /// number did not survive.
        /// </para>
        /// </summary>
        public static float Pan(float across, float distance)
        {
            // A camera-close ball gives 0 here. Without that check the division below would blow
            // up. A NaN across also gives 0 and is not passed on.
            if (!(distance > 0.01f) || float.IsNaN(across)) return 0f;
            float a = across / distance;
            // The ratio is clamped to ±1 because across can be larger than distance if the two
            // were measured differently. The pan then stays within ±MostPan.
            return MostPan * (a < -1f ? -1f : a > 1f ? 1f : a);
        }

        /// <summary>
        /// The low-pass cutoff, in hertz, for a ball <paramref name="distance"/> metres from the
        /// camera: <see cref="ClearCutoffHz"/> while it is within <see cref="ClearWithin"/> of it, then
        /// falling with the distance, down to <see cref="FarthestCutoffHz"/>'s floor.
        /// </summary>
        public static float DistanceCutoffHz(float distance)
        {
            // The negated test also returns the clear cutoff for a NaN distance.
            if (!(distance > ClearWithin)) return ClearCutoffHz;
            // The 0.7 power makes the muffle fall more slowly than distance grows. At 30 m this
            // gives 22000 × 0.5^0.7, about 13500 Hz.
            float cut = ClearCutoffHz * (float)Math.Pow(ClearWithin / distance, 0.7);
            // Any result at or below the floor gives FarthestCutoffHz, and so does a NaN result.
            return !(cut > FarthestCutoffHz) ? FarthestCutoffHz : cut;
        }

        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}

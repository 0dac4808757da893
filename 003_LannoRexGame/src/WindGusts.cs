using System;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Where the wind swells and falls, shared by the sounds of the wind so that they are heard over one wind.</summary>
    public static class WindGusts
    {
        /// <summary>The point in the noise the gusts are taken from, the same for every sound, taken when it is first asked for.</summary>
        public static float Seed
        {
            get
            {
                // Taken from the tick count once and kept, so every sound reads one wind; the mask
                // keeps it in 0 to 65535, and below zero means not taken yet.
                if(s_seed<0f)s_seed=Environment.TickCount&65535;
                // Scaled to 0 to 100, a place in the noise.
                return s_seed/655.36f;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget(){s_seed=-1f;}

        /// <summary>How far above or below the wind's own strength it is at a moment, as a factor about 1, up to about a third louder or quieter either way, so that the wind is never silent.</summary>
        /// <param name="time">Seconds since the course began.</param>
        /// <param name="seed">A point in the noise to be at, the same for as long as the sound sounds.</param>
        public static float Strength(float time,float seed)
        {
            // PerlinNoise can stray a little outside 0 to 1, so it is clamped; the result lies
            // from 0.65 to 1.35.
            return 1f+.35f*(Math.Clamp(UnityEngine.Mathf.PerlinNoise(time*.31f,seed),0f,1f)-.5f)*2f;
        }

        /// <summary>How far off its own direction the wind is at a moment, as an angle about the wind's own direction, swinging by no more than fourteen degrees either way and not evenly, so that it is the wind veering.</summary>
        /// <param name="time">Seconds since the course began.</param>
        /// <param name="seed">A point in the noise to be at, the same for as long as the sound sounds.</param>
        public static float Swing(float time,float seed)
        {
            // The noise axes are swapped from Strength's, and run at a different rate, so veering
            // does not follow the gusts.
            return 14f*(Math.Clamp(UnityEngine.Mathf.PerlinNoise(seed,time*.23f),0f,1f)-.5f)*2f;
        }

        /// <summary>
        /// Below zero means the seed is not taken yet.
        /// </summary>
        static float s_seed=-1f;
    }
}

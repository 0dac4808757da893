/*
 * Maps each game cue to a mono sample buffer and a playback level. Chimes come from
 * ProceduralSounds.UiChime, while Pop and LowFall are built here sample by sample at 44.1 kHz.
 * Samples and Level are separate lookups, and a cue can have a level without a buffer.
 */
using System;

namespace LannoRex.Game
{
	/// <summary>
	/// Procedural sounds for the game cues, synthesized the same way as the
	/// UI feedback set.
	/// </summary>
    public static class GameSounds
    {
        /// <summary>
        /// A fresh buffer is built on every call. Hit, Sunk and any other unlisted cue return null,
        /// so callers must handle null here.
        /// </summary>
        public static float[] Samples(GameCue cue)
        {
            switch (cue)
            {
                case GameCue.Through:  return ProceduralSounds.UiChime(new[] { 1318.51, 1760.0 }, 0.07, 0.28);
                case GameCue.Up:       return ProceduralSounds.UiChime(new[] { 783.99, 1174.66 }, 0.10, 0.32);
                case GameCue.Back:     return LowFall();
                case GameCue.Fanfare:  return ProceduralSounds.UiChime(new[] { 659.25, 830.61, 987.77, 1318.51 }, 0.09, 0.55);
                case GameCue.Pop:      return Pop();
                default:               return null;
            }
        }

        /// <summary>
        /// Unlisted cues get 0. Hit and Sunk have levels here even though Samples gives them no
        /// buffer.
        /// </summary>
        public static float Level(GameCue cue)
        {
            switch (cue)
            {
                case GameCue.Through:  return 0.45f;
                case GameCue.Up:       return 0.45f;
                case GameCue.Back:     return 0.40f;
                case GameCue.Fanfare:  return 0.55f;
                case GameCue.Hit:      return 0.60f;
                case GameCue.Sunk:     return 0.70f;
                case GameCue.Pop:      return 0.50f;
                default:               return 0f;
            }
        }

		/// <summary>A short, dull wooden pop: a rising tone with a noisy snap.</summary>
		static float[] Pop()
        {
            const int n = 7056; // 160 ms at 44.1 kHz
            var s = new float[n];
            // The fixed seed makes the snap noise identical on every call, so each Pop sounds the
            // same.
            var rng = new System.Random(7);
            double phase = 0.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                // The pitch glides from 420 Hz toward 1720 Hz with a 25 ms time constant. At 25 ms
                // it is about 420 + 1300 × 0.632 ≈ 1242 Hz.
                double f = 420.0 + 1300.0 * (1.0 - Math.Exp(-t / 0.025));
                // Phase is accumulated because f changes every sample. Computing sin(2πft)
                // directly would make the waveform jump.
                phase += 2.0 * Math.PI * f / 44100.0;
                // The 2 ms rise avoids a click at the onset, and the 45 ms decay shapes the body.
                double body = Math.Sin(phase) * Math.Exp(-t / 0.045) * (1.0 - Math.Exp(-t / 0.002));
                double snap = (rng.NextDouble() * 2 - 1) * 0.35 * Math.Exp(-t / 0.012);
                s[i] = (float)((body + snap) * 0.8);
            }
            return s;
        }

        /// <summary>A falling two-step tone.</summary>
        static float[] LowFall()
        {
            double[] notes = { 293.66, 220.0 };
            // 0.75 s gives 33075 samples.
            int n = (int)(44100 * 0.75);
            float[] s = new float[n];
            for (int k = 0; k < notes.Length; k++)
            {
                // The second note starts 0.11 s in, at sample 4851.
                int start = (int)(k * 0.11 * 44100);
                for (int i = start; i < n; i++)
                {
                    // Time is local to each note, so every note starts at zero phase with its own
                    // envelope.
                    double t = i / 44100.0 - k * 0.11;
                    double v = (Math.Sin(2 * Math.PI * notes[k] * t)
                              + 0.18 * Math.Sin(4 * Math.PI * notes[k] * t));
                    // Notes are summed into the buffer, so the first note's tail overlaps the
                    // second. Each note has a 6 ms attack and a 160 ms decay.
                    s[i] += (float)(v * (1 - Math.Exp(-t / 0.006)) * Math.Exp(-t / 0.16));
                }
            }
            float peak = 0;
            foreach (float v in s) peak = Math.Max(peak, Math.Abs(v));
            // Scales the buffer so its loudest sample is 0.4. A silent buffer is left unscaled
            // rather than divided by zero.
            if (peak > 1e-6f) { float g = 0.4f / peak; for (int i = 0; i < s.Length; i++) s[i] *= g; }
            return s;
        }
	}
}

/*
 * Builds every game sound as a float sample array at 44.1 kHz from fixed-seed noise, sines and
 * exponential envelopes, so repeated calls with the same arguments return identical samples.
 * One-shot effects fill a buffer sample by sample, mixing noise shaped by the OnePole and LowPass4
 * filter structs with decaying tones. Each one then hands the buffer to Finish, which subtracts
 * the mean, scales to a target peak and can fade the last 10 ms. Loops render a bed longer than
 * the loop and fold its tail into its head with Seamless. Any detail they add after that is
 * periodic over the loop or wraps around its end, so the seam stays continuous. Finish and
 * ScaleToRms change the array they are given in place.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Game
{
    /// <summary>Procedurally synthesised sound design — everything is generated from
    /// mathematics so the game ships no audio assets at all.
    ///
    /// Everything is deterministic (fixed seeds) and computed on the calling
    /// thread. Looping beds are rendered with an extra tail that is crossfaded
    /// into the head over a square-root window, so the loop seam does not click.
    /// Every clip has its DC offset removed and is normalised to a fixed peak.</summary>
    public static class ProceduralSounds
    {
        /// <summary>
        /// Every duration below is converted to samples with this rate, and every filter
        /// coefficient and phase step divides by it, so changing it rescales lengths and cutoffs
        /// together.
        /// </summary>
        public const int SampleRate = 44100;

        /// <summary>Number of distinct bird phrase kinds accepted by <see cref="BirdPhrase"/>.</summary>
        public const int BirdPhraseKinds = 3;

        // ------------------------------------------------------------- 1) impacts

        /// <summary>Striking a ball with a club: a filtered noise burst, a short
        /// falling thump and two metallic partials. brightness 0 = mis-hit thunk,
        /// 1 = clean, bright strike.</summary>
        public static float[] ClubImpact(float brightness)
        {
            // Clamping keeps the two noise cutoffs within 2600–4800 Hz and 3400–6000 Hz and the
            // ring gains within their intended range.
            brightness = Clamp01(brightness);
            // 22 hundredths of a second: 44100 × 22 / 100 = 9702 samples; multiplying before
            // dividing keeps the integer result exact.
            int n = SampleRate * 22 / 100;
            var b = new float[n];
            // Fixed seed: the noise burst is the same on each call, so only brightness changes the
            // result.
            var rng = new Random(7);
            // thunk and air are chained low-passes that set the top of the noise band; clunk's
            // output is subtracted below, removing content under roughly 600 Hz, so the band sits
            // between them.
            var thunk = new OnePole(2600f + 2200f * brightness);
            var air   = new OnePole(3400f + 2600f * brightness);
            var clunk = new OnePole(600f);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                float band = air.Process(thunk.Process(noise));
                band -= clunk.Process(band);
                // Two envelopes over the same band: body decays with a 14 ms time constant, click
                // with 2.5 ms, so the click dominates only the first few milliseconds.
                double body = band * Math.Exp(-t / 0.014);
                double click = band * Math.Exp(-t / 0.0025);
                // Chirp phase (190 − 300t)·t gives an instantaneous frequency of 190 − 600t Hz,
                // falling from 190 Hz to about 58 Hz by the end of the 0.22 s clip.
                double thump = Math.Sin(2.0 * Math.PI * (190.0 - 300.0 * t) * t) * Math.Exp(-t / 0.032);
                // Two inharmonic partials whose pitch and level rise with brightness: at 1 they
                // sit at 3950 and 6130 Hz with gains 0.4 and 0.19; at 0 they drop to 2850 and 4630
                // Hz with 0.1 and 0.05.
                double ring = Math.Sin(2.0 * Math.PI * (2850.0 + 1100.0 * brightness) * t) * Math.Exp(-t / 0.034) * (0.1 + 0.3 * brightness)
                            + Math.Sin(2.0 * Math.PI * (4630.0 + 1500.0 * brightness) * t) * Math.Exp(-t / 0.02) * (0.05 + 0.14 * brightness);
                // Mix weights are relative only: Finish rescales the whole clip to a 0.9 peak, so
                // scaling all weights by the same factor changes nothing.
                b[i] = (float)(1.5 * body + 1.2 * click + 0.16 * thump + 0.9 * ring);
            }
            // fadeOut true ramps the last 441 samples to zero so the one-shot ends silent.
            return Finish(b, 0.9f, true);
        }

        /// <summary>A crisp little putter click: two short partials over a brief
        /// noise tick.</summary>
        public static float[] PuttImpact()
        {
            int n = SampleRate / 10;
            var b = new float[n];
            var rng = new Random(11);
            var tick = new OnePole(2400f);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // Noise is low-passed at 2400 Hz before its 4 ms envelope, softening the tick
                // under the two partials.
                float noise = tick.Process((float)(rng.NextDouble() * 2 - 1));
                // The upper partial decays faster (5 ms against 9 ms), so the click darkens toward
                // 820 Hz as it rings.
                double tone = Math.Sin(2.0 * Math.PI * 820.0 * t) * Math.Exp(-t / 0.009)
                            + 0.5 * Math.Sin(2.0 * Math.PI * 1710.0 * t) * Math.Exp(-t / 0.005);
                b[i] = (float)(tone + 0.6 * noise * Math.Exp(-t / 0.004));
            }
            return Finish(b, 0.7f, true);
        }

        /// <summary>How the ball lands on the ground. softness 0 = hard, firm
        /// surface with a pitched thump; 1 = soft turf with more low body and
        /// scattered grit.</summary>
        public static float[] GroundImpact(float softness)
        {
            softness = Clamp01(softness);
            // 0.38 s = 16758 samples.
            int n = SampleRate * 38 / 100;
            var b = new float[n];
            var rng = new Random(23);
            // Body cutoff rises from 230 Hz on hard ground to 420 Hz on soft turf; LowPass4
            // multiplies each by 2.3 for its stages.
            var bodyLp = new LowPass4(230f + 190f * softness);
            var grit = new LowPass4(1500f + 700f * softness);
            // gritHp is a low-pass whose output is subtracted from the grit signal, turning the
            // pair into a band from roughly 420 Hz up to the grit cutoff.
            var gritHp = new LowPass4(420f);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // Shared 4 ms rise applied to thump and body so neither starts with a step from
                // zero.
                double attack = 1.0 - Math.Exp(-t / 0.004);
                // Instantaneous frequency is 112 − 190t Hz, about 40 Hz at the 0.38 s end;
                // softness 1 cuts the thump to a quarter of its level.
                double thump = Math.Sin(2.0 * Math.PI * (112.0 - 95.0 * t) * t) * Math.Exp(-t / 0.06) * (1.0 - 0.75 * softness);
                // Softness lengthens the body's decay from 50 to 80 ms and raises its gain from 5
                // to 8.
                double body = bodyLp.Process(noise) * Math.Exp(-t / (0.05 + 0.03 * softness)) * (5.0 + 3.0 * softness);
                float gritS = grit.Process(noise);
                gritS -= gritHp.Process(gritS);
                double gritRise = 1.0 - Math.Exp(-t / (0.01 + 0.006 * softness));
                // Grit fades in over 10–16 ms, then decays over 40–110 ms, and its gain climbs
                // from 0.35 to 2.75 as softness goes from 0 to 1.
                double scatter = gritS * gritRise * Math.Exp(-t / (0.04 + 0.07 * softness)) * (0.35 + 2.4 * softness);
                b[i] = (float)(attack * (thump + body) + scatter);
            }
            return Finish(b, 0.85f, true);
        }

        /// <summary>A ball dropping into water: a rising plop, a bright spray and
        /// a slower wash.</summary>
        public static float[] WaterSplash()
        {
            int n = SampleRate * 9 / 10;
            var b = new float[n];
            var rng = new Random(59);
            // Two band-passed noise layers, each a low-pass minus a lower low-pass: spray about
            // 900–5200 Hz, wash about 350–2400 Hz.
            var spray = new LowPass4(5200f);
            var sprayHp = new LowPass4(900f);
            var wash = new LowPass4(2400f);
            var washHp = new LowPass4(350f);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // Phase (210 + 900t)·t gives a frequency of 210 + 1800t Hz for the rising plop;
                // the 2 ms attack term starts it from silence.
                double plop = Math.Sin(2.0 * Math.PI * (210.0 + 900.0 * t) * t) * Math.Exp(-t / 0.045) * (1.0 - Math.Exp(-t / 0.002));
                float sprayS = spray.Process(noise);
                sprayS -= sprayHp.Process(sprayS);
                // Spray peaks early (12 ms rise, 110 ms decay) while the wash builds over 80 ms
                // and decays over 280 ms, so the wash carries the tail.
                double sprayEnv = (1.0 - Math.Exp(-t / 0.012)) * Math.Exp(-t / 0.11);
                float washS = wash.Process(noise);
                washS -= washHp.Process(washS);
                double washEnv = (1.0 - Math.Exp(-t / 0.08)) * Math.Exp(-t / 0.28);
                b[i] = (float)(0.9 * plop + 1.6 * sprayS * sprayEnv + 1.1 * washS * washEnv);
            }
            return Finish(b, 0.8f, true);
        }

        /// <summary>A ball crashing through foliage: fluttering leaf noise with a
        /// few twig snaps.</summary>
        public static float[] TreeRustle()
        {
            int n = SampleRate * 7 / 10;
            var b = new float[n];
            var rng = new Random(71);
            var hi = new LowPass4(6500f);
            var lo = new LowPass4(1400f);
            // Snap onset times in seconds; snap k has gain 1 − 0.3k (1, 0.7, 0.4) and frequency
            // 520 + 90k Hz (520, 610, 700).
            double[] twigTimes = { 0.015, 0.11, 0.24 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                float leaves = hi.Process(noise);
                leaves -= lo.Process(leaves);
                // Flutter stays within 0.1..1: the product of the two sines lies in −1..1 and is
                // scaled by 0.45 about 0.55.
                double flutter = 0.55 + 0.45 * Math.Sin(2.0 * Math.PI * 23.0 * t + 1.1) * Math.Sin(2.0 * Math.PI * 7.0 * t);
                double rustle = leaves * flutter * (1.0 - Math.Exp(-t / 0.008)) * Math.Exp(-t / 0.2);
                double snaps = 0.0;
                for (int k = 0; k < twigTimes.Length; k++)
                {
                    // A snap contributes only once its onset has passed; before that dt is
                    // negative and it is skipped, and later snaps sum with earlier ones still
                    // ringing.
                    double dt = t - twigTimes[k];
                    if (dt >= 0.0)
                    {
                        snaps += (1.0 - 0.3 * k) * Math.Sin(2.0 * Math.PI * (520.0 + 90.0 * k) * dt) * Math.Exp(-dt / 0.012) * (1.0 - Math.Exp(-dt / 0.0008));
                    }
                }
                b[i] = (float)(1.8 * rustle + 0.5 * snaps);
            }
            return Finish(b, 0.75f, true);
        }

        /// <summary>A ball striking something hard (cart path, rock, wall).</summary>
        public static float[] HardImpact()
        {
            int n = SampleRate * 16 / 100;
            var b = new float[n];
            var rng = new Random(83);
            var hi = new LowPass4(4200f);
            var lo = new LowPass4(700f);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                float crack = hi.Process(noise);
                crack -= lo.Process(crack);
                // A 700–4200 Hz noise crack decaying in 6 ms sits over tones at 1480 and 310 Hz,
                // which decay over 10 and 20 ms and so outlast it.
                double s = crack * Math.Exp(-t / 0.006) * 2.2
                         + Math.Sin(2.0 * Math.PI * 1480.0 * t) * Math.Exp(-t / 0.01)
                         + 0.6 * Math.Sin(2.0 * Math.PI * 310.0 * t) * Math.Exp(-t / 0.02);
                b[i] = (float)s;
            }
            return Finish(b, 0.85f, true);
        }

        // --------------------------------------------------------- 2) explosions

        /// <summary>An explosion: a sharp crack, a low rising boom, a long rumble
        /// and a scatter of falling debris hits.</summary>
        public static float[] Explosion()
        {
            // 2.2 s = 97020 samples, the longest one-shot here.
            int n = SampleRate * 22 / 10;
            var b = new float[n];
            var rng = new Random(97);
            var crackHi = new LowPass4(3600f);
            var crackLo = new LowPass4(380f);
            var rumble = new LowPass4(170f);
            var debrisHi = new LowPass4(5000f);
            var debrisLo = new LowPass4(1200f);
            // Debris onset times in seconds; each hit adds only from its onset, stacking on
            // earlier hits that are still decaying.
            double[] debrisTimes = { 0.34, 0.47, 0.55, 0.71, 0.86, 0.98, 1.17, 1.36 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                float crack = crackHi.Process(noise);
                crack -= crackLo.Process(crack);
                // The crack rises over 1.5 ms and decays over 35 ms.
                double blast = crack * Math.Exp(-t / 0.035) * (1.0 - Math.Exp(-t / 0.0015));
                // Phase 35t + 6.6(1 − e^(−t/0.12)) cycles gives a frequency of 35 + 55e^(−t/0.12)
                // Hz: about 90 Hz at the start, settling toward 35 Hz.
                double boom = Math.Sin(2.0 * Math.PI * (35.0 * t + 6.6 * (1.0 - Math.Exp(-t / 0.12)))) * Math.Exp(-t / 0.28);
                // Noise low-passed at 170 Hz, scaled by 4.5, rising over 30 ms and decaying with a
                // 0.65 s constant, so it carries the tail.
                double roar = rumble.Process(noise) * 4.5 * (1.0 - Math.Exp(-t / 0.03)) * Math.Exp(-t / 0.65);
                float debris = debrisHi.Process(noise);
                debris -= debrisLo.Process(debris);
                double hits = 0.0;
                foreach (double time in debrisTimes)
                {
                    if (t >= time)
                    {
                        // Every hit reads the same filtered debris sample, so the hits are
                        // envelopes over one shared noise stream rather than independent bursts.
                        hits += debris * Math.Exp(-(t - time) / 0.012) * 0.5;
                    }
                }
                b[i] = (float)(1.4 * blast + 1.2 * boom + roar + hits);
            }
            return Finish(b, 0.9f, true);
        }

        // --------------------------------------------------------- 3) misc effects

        /// <summary>A ball dropping into the cup: a few decaying rattles plus a
        /// low resonance of the cup.</summary>
        public static float[] CupDrop()
        {
            int n = (int)(SampleRate * 0.65f);
            var b = new float[n];
            var rng = new Random(31);
            // Three parallel arrays give each bounce its onset, base frequency and gain by index;
            // they must keep equal lengths because the loop runs over bounceTimes.Length.
            double[] bounceTimes = { 0.0, 0.085, 0.19, 0.27 };
            double[] bounceHz = { 640.0, 560.0, 500.0, 470.0 };
            double[] bounceGains = { 1.0, 0.7, 0.45, 0.25 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                double s = 0.0;
                for (int k = 0; k < bounceTimes.Length; k++)
                {
                    double dt = t - bounceTimes[k];
                    if (dt >= 0.0)
                    {
                        // Each bounce is a base tone (35 ms), an inharmonic partial at 2.76× its
                        // frequency (12 ms) and a 3 ms noise tick; for the first bounce the
                        // partial sits at 640 × 2.76 = 1766.4 Hz.
                        s += bounceGains[k] * (Math.Sin(2.0 * Math.PI * bounceHz[k] * dt) * Math.Exp(-dt / 0.035)
                                             + 0.6 * Math.Sin(2.0 * Math.PI * bounceHz[k] * 2.76 * dt) * Math.Exp(-dt / 0.012)
                                             + 0.5 * (rng.NextDouble() * 2 - 1) * Math.Exp(-dt / 0.003));
                    }
                }
                // Cup resonance at 205 Hz runs from t = 0 with a 0.16 s decay, under all bounces.
                s += 0.55 * Math.Sin(2.0 * Math.PI * 205.0 * t) * Math.Exp(-t / 0.16);
                b[i] = (float)s;
            }
            return Finish(b, 0.8f, true);
        }

        /// <summary>A short, soft UI click.</summary>
        public static float[] UiClick()
        {
            // 35 ms: 44100 × 35 / 1000 = 1543 samples after integer truncation.
            int n = SampleRate * 35 / 1000;
            var b = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // Starts at zero phase, so the click needs no attack ramp; it decays with a 7 ms
                // constant.
                b[i] = (float)(Math.Sin(2.0 * Math.PI * 1320.0 * t) * Math.Exp(-t / 0.007));
            }
            return Finish(b, 0.5f, true);
        }

        /// <summary>A ball bouncing off an inflatable: a falling squeak over a
        /// low hum and a soft slap.</summary>
        public static float[] InflatableHit()
        {
            int n = SampleRate * 23 / 100;
            var b = new float[n];
            var rng = new Random(381);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // Frequency 230 − 640t Hz, falling to about 83 Hz by the end of the clip.
                double squeak = Math.Sin(2.0 * Math.PI * (230.0 - 320.0 * t) * t) * Math.Exp(-t / 0.085);
                double hum = Math.Sin(2.0 * Math.PI * 120.0 * t) * Math.Exp(-t / 0.12);
                double slap = (rng.NextDouble() * 2 - 1) * Math.Exp(-t / 0.022);
                b[i] = (float)(0.7 * squeak + 0.35 * hum + 0.12 * slap);
            }
            return Finish(b, 0.7f, true);
        }

        // --------------------------------------------------------- 4) ambient loops

        /// <summary>A seamless rain loop: a filtered hiss with random drop
        /// accents.</summary>
        public static float[] Rain(float seconds = 8f)
        {
            // Loop length is at least 2 s; a 0.5 s overlap (22050 samples) is rendered beyond it
            // for Seamless.
            int n = (int)(SampleRate * Math.Max(2f, seconds));
            int fade = SampleRate / 2;
            // The bed is longer than the loop by the overlap because Seamless reads bed[n + i] for
            // each i in the overlap.
            var bed = new float[n + fade];
            var rng = new Random(83);
            var hissLp = new OnePole(5200f);
            var low = new OnePole(700f);
            float drop = 0f;
            for (int i = 0; i < bed.Length; i++)
            {
                float white = (float)(rng.NextDouble() * 2 - 1);
                float hiss = hissLp.Process(white);
                // Subtracting 85% of a 700 Hz low-pass leaves some low content rather than a full
                // high-pass.
                hiss -= 0.85f * low.Process(hiss);
                // At 0.0016 per sample this triggers about 70 drops per second (44100 × 0.0016 =
                // 70.56), each restarting the level between 0.5 and 1.
                if (rng.NextDouble() < 0.0016)
                {
                    drop = 0.5f + 0.5f * (float)rng.NextDouble();
                }
                // A per-sample decay of 0.992 gives a time constant of about 125 samples, near 2.8
                // ms.
                drop *= 0.992f;
                // The drop level scales the same white sample, so each drop is a short noise burst
                // on top of the hiss.
                bed[i] = 0.72f * hiss + 0.5f * drop * white;
            }
            var loop = Seamless(bed, n, fade);
            // No fade-out: ramping the end to zero would put a dip at every repeat, while the
            // constant DC shift in Finish leaves the seam intact.
            return Finish(loop, 0.5f, false);
        }

        /// <summary>A seamless wind loop: band-passed drifting noise shaped by a
        /// slow gust envelope that is periodic over the loop length.</summary>
        public static float[] AmbientWind(float seconds = 12f)
        {
            int n = (int)(SampleRate * Math.Max(2f, seconds));
            // One-second overlap for the slower-moving wind noise.
            int fade = SampleRate;
            var bed = new float[n + fade];
            var rng = new Random(47);
            var hi = new OnePole(1100f);
            var lo = new OnePole(220f);
            float drift = 0f;
            for (int i = 0; i < bed.Length; i++)
            {
                float white = (float)(rng.NextDouble() * 2 - 1);
                // Leaky integration of white noise shifts most of its energy to low frequencies
                // before the band shaping.
                drift = 0.93f * drift + 0.12f * white;
                float band = hi.Process(drift);
                // Subtracting 92% of a 220 Hz low-pass leaves a band roughly between 220 and 1100
                // Hz.
                bed[i] = band - 0.92f * lo.Process(band);
            }
            var loop = Seamless(bed, n, fade);
            // The gust envelope is applied after Seamless, so it is not crossfaded; its sines make
            // 1, 3 and 7 whole cycles over the loop, so its value at i = n equals that at i = 0.
            for (int i = 0; i < n; i++)
            {
                double pos = (double)i / n;
                // The envelope stays within 0.22..1.02, so the wind never reaches zero.
                double gust = 0.62 + 0.22 * Math.Sin(2.0 * Math.PI * pos)
                                   + 0.12 * Math.Sin(6.0 * Math.PI * pos + 1.3)
                                   + 0.06 * Math.Sin(14.0 * Math.PI * pos + 0.4);
                loop[i] = (float)(loop[i] * gust);
            }
            return Finish(loop, 0.6f, false);
        }

        /// <summary>A seamless surf loop: a low rumble that swells with each wave
        /// and a fizzing wash after each break. Waves wrap around the loop seam.</summary>
        public static float[] Surf(float seconds = 26f)
        {
            int n = (int)(SampleRate * Math.Max(10f, seconds));
            int fade = SampleRate;
            var rng = new Random(131);
            var body = new float[n + fade];
            var fizz = new float[n + fade];
            var rumbleLp = new LowPass4(380f);
            var dcBlock = new OnePole(60f);
            var fizzHi = new OnePole(6500f);
            var fizzLo = new OnePole(1800f);
            float drift = 0f;
            // Both noise layers draw from the same rng in a fixed order per sample, and the crest
            // times are drawn afterwards, so changing the bed length or the draws here also moves
            // the waves.
            for (int i = 0; i < body.Length; i++)
            {
                drift = 0.96f * drift + 0.1f * (float)(rng.NextDouble() * 2 - 1);
                float rumble = rumbleLp.Process(drift);
                // Subtracting a 60 Hz low-pass removes the slow offset the drift integrator builds
                // up, leaving the rumble band above it.
                body[i] = rumble - dcBlock.Process(rumble);
                float hiss = fizzHi.Process((float)(rng.NextDouble() * 2 - 1));
                fizz[i] = hiss - fizzLo.Process(hiss);
            }

            double length = n / (double)SampleRate;
            // Roughly one wave per 6.5 s and at least two: 26 s gives 4 waves; 10 s gives
            // round(1.54) = 2.
            int waves = Math.Max(2, (int)Math.Round(length / 6.5));
            var crestTimes = new double[waves];
            var heights = new double[waves];
            for (int w = 0; w < waves; w++)
            {
                // Each crest falls between 20% and 80% of its own slot of length / waves: for 26 s
                // and 4 waves, wave 1 lands between 7.8 and 11.7 s.
                crestTimes[w] = (w + 0.2 + 0.6 * rng.NextDouble()) * length / waves;
                heights[w] = 0.55 + 0.45 * rng.NextDouble();
            }

            // Both layers are made seamless separately before the wave envelopes are applied;
            // those envelopes depend only on time modulo the loop.
            var bodyLoop = Seamless(body, n, fade);
            var fizzLoop = Seamless(fizz, n, fade);
            var result = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // Floors keep a faint rumble (0.1) and fizz (0.05) between waves.
                double swell = 0.1;
                double wash = 0.05;
                for (int w = 0; w < waves; w++)
                {
                    // dt is wrapped into ±length/2, so a crest near the end also swells the start
                    // of the loop: with length 26 s, a crest at 25 s seen from t = 1 s gives dt =
                    // −24 + 26 = 2 s after the crest.
                    double dt = t - crestTimes[w];
                    if (dt > length * 0.5)
                    {
                        dt -= length;
                    }
                    else if (dt < -length * 0.5)
                    {
                        dt += length;
                    }
                    // Before the crest the swell rises with a 1.1 s constant and the wash with 0.5
                    // s; after it the swell decays over 1.7 s while the wash adds a slow 3.2 s
                    // fizz that takes about 0.4 s to build.
                    if (dt < 0.0)
                    {
                        swell += heights[w] * Math.Exp(dt / 1.1);
                        wash += heights[w] * 0.25 * Math.Exp(dt / 0.5);
                    }
                    else
                    {
                        swell += heights[w] * Math.Exp(-dt / 1.7);
                        wash += heights[w] * (0.25 * Math.Exp(-dt / 0.3) + 1.35 * Math.Exp(-dt / 3.2) * (1.0 - Math.Exp(-dt / 0.4)));
                    }
                }
                result[i] = (float)(bodyLoop[i] * swell + 0.55 * fizzLoop[i] * wash);
            }
            return Finish(result, 0.6f, false);
        }

        /// <summary>A short bird phrase. kind selects the song type (any integer,
        /// wrapped to <see cref="BirdPhraseKinds"/>): 0 = a few falling whistles,
        /// 1 = a rapid rising trill, 2 = sharp high chips. seed varies the phrase.</summary>
        public static float[] BirdPhrase(int kind, int seed)
        {
            // Mixes both arguments into the starting seed, so a given (kind, seed) pair always
            // yields the same phrase.
            var random = new Random(9127 + 31 * seed + 7 * kind);
            // Draws uniformly in [min, max) from the shared random; each call advances the stream,
            // so the order of Range calls below determines the output.
            double Range(double min, double max)
            {
                return min + (max - min) * random.NextDouble();
            }

            // Each note glides from fromHz to toHz over length seconds, then waits gap seconds;
            // gain scales its level.
            var notes = new List<(double fromHz, double toHz, double length, double gap, double gain)>();
            // The double modulo maps any int, including negatives, into 0..2: kind = −1 gives (−1
            // % 3 + 3) % 3 = 2.
            int song = (kind % BirdPhraseKinds + BirdPhraseKinds) % BirdPhraseKinds;
            switch (song)
            {
                case 0:
                {
                    // 2 to 4 falling whistles; note i starts i random steps of 120–260 Hz below
                    // the top, drops 900–1500 Hz and is 12% quieter per index.
                    int count = 2 + random.Next(3);
                    double top = Range(3900.0, 4600.0);
                    for (int i = 0; i < count; i++)
                    {
                        double start = top - i * Range(120.0, 260.0);
                        notes.Add((start, start - Range(900.0, 1500.0), Range(0.16, 0.26), Range(0.07, 0.14), 1.0 - 0.12 * i));
                    }
                    break;
                }
                case 1:
                {
                    // 8 to 14 identical rising chirps whose gain follows a half-sine over the run,
                    // lowest at the ends and near 1.0 in the middle.
                    int count = 8 + random.Next(7);
                    double baseHz = Range(3600.0, 4800.0);
                    double rise = Range(500.0, 900.0);
                    for (int i = 0; i < count; i++)
                    {
                        notes.Add((baseHz, baseHz + rise, Range(0.032, 0.042), Range(0.016, 0.024), 0.55 + 0.45 * Math.Sin(Math.PI * (i + 0.5) / count)));
                    }
                    break;
                }
                default:
                {
                    // 1 to 3 short high chips, each with its own random start pitch, drop and
                    // level.
                    int count = 1 + random.Next(3);
                    for (int i = 0; i < count; i++)
                    {
                        double start = Range(5600.0, 6500.0);
                        notes.Add((start, start - Range(1400.0, 2200.0), Range(0.022, 0.03), Range(0.09, 0.2), Range(0.7, 1.0)));
                    }
                    break;
                }
            }

            // The buffer covers a 20 ms lead-in, every note and gap, and 30 ms to spare.
            double total = 0.05;
            foreach (var note in notes)
            {
                total += note.length + note.gap;
            }
            var b = new float[(int)(SampleRate * total)];
            double time = 0.02;
            foreach (var note in notes)
            {
                int offset = (int)(time * SampleRate);
                int len = (int)(note.length * SampleRate);
                double phase = 0.0;
                double vibratoHz = Range(28.0, 44.0);
                double vibratoDepth = Range(0.004, 0.012);
                // The bound check keeps writes inside the buffer whatever the truncated offset and
                // length.
                for (int s = 0; s < len && offset + s < b.Length; s++)
                {
                    double p = (double)s / len;
                    // Smoothstep p²(3 − 2p) eases the glide in and out; the vibrato multiplies the
                    // pitch by at most ±1.2%.
                    double hz = (note.fromHz + (note.toHz - note.fromHz) * (p * p * (3.0 - 2.0 * p)))
                              * (1.0 + vibratoDepth * Math.Sin(2.0 * Math.PI * vibratoHz * s / SampleRate));
                    // Phase is accumulated per sample, so the gliding, vibrating pitch never
                    // causes a jump in the waveform.
                    phase += 2.0 * Math.PI * hz / SampleRate;
                    // Quarter-sine attack over the first 25% of the note and quarter-sine release
                    // over the last 45%; at p = 0.5 both factors are 1.
                    double env = Math.Sin(Math.PI * Math.Min(1.0, p / 0.25) * 0.5) * Math.Sin(Math.PI * Math.Min(1.0, (1.0 - p) / 0.45) * 0.5);
                    // Adds a second harmonic at 12% of the fundamental.
                    b[offset + s] += (float)(note.gain * env * (Math.Sin(phase) + 0.12 * Math.Sin(2.0 * phase)));
                }
                time += note.length + note.gap;
            }
            return Finish(b, 0.5f, true);
        }

        /// <summary>A seamless brook loop: band-passed water noise with random
        /// rising bubble blips scattered around the loop.</summary>
        public static float[] Brook(float seconds = 10f)
        {
            int n = (int)(SampleRate * Math.Max(2f, seconds));
            int fade = SampleRate / 2;
            var rng = new Random(151);
            var bed = new float[n + fade];
            var hi = new LowPass4(2200f);
            var lo = new LowPass4(350f);
            for (int i = 0; i < bed.Length; i++)
            {
                float s = hi.Process((float)(rng.NextDouble() * 2 - 1));
                bed[i] = s - lo.Process(s);
            }
            // Setting the bed to 0.12 RMS fixes the water noise level against the bubble gains
            // (0.06–0.36) added after Seamless.
            ScaleToRms(bed, 0.12f);
            var loop = Seamless(bed, n, fade);
            for (int i = 0; i < n; i++)
            {
                // Three whole cycles per loop, so the 0.7..1.0 level wobble matches at the seam.
                loop[i] *= (float)(0.85 + 0.15 * Math.Sin(6.0 * Math.PI * i / n));
            }

            double length = n / (double)SampleRate;
            // 30 bubbles per second of loop: 300 for the default 10 s.
            int bubbles = (int)(30.0 * length);
            for (int k = 0; k < bubbles; k++)
            {
                // Bubbles start anywhere in the loop; indices wrap modulo n, so a bubble starting
                // near the end finishes at the start.
                int at = rng.Next(n);
                double hz = 400.0 + 1200.0 * rng.NextDouble();
                double dur = 0.03 + 0.06 * rng.NextDouble();
                double r = rng.NextDouble();
                // Squaring r pulls most gains toward the quiet 0.06 end, with occasional loud ones
                // up to 0.36.
                double gain = 0.06 + 0.3 * r * r;
                int len = (int)(dur * SampleRate);
                double phase = 0.0;
                for (int j = 0; j < len; j++)
                {
                    double t = j / (double)SampleRate;
                    // Pitch rises linearly to 1.7× its start by the end of the bubble: a 1000 Hz
                    // blip ends near 1700 Hz.
                    phase += 2.0 * Math.PI * hz * (1.0 + 0.7 * t / dur) / SampleRate;
                    // 2 ms rise and a decay constant of a third of the duration, so by the last
                    // sample the envelope is near e^−3 ≈ 0.05.
                    double env = (1.0 - Math.Exp(-t / 0.002)) * Math.Exp(-t / (dur / 3.0));
                    loop[(at + j) % n] += (float)(gain * env * Math.Sin(phase));
                }
            }
            return Finish(loop, 0.5f, false);
        }

        /// <summary>A seamless rolling-ball loop: a low grinding rumble with tiny
        /// random grit ticks.</summary>
        public static float[] BallRoll(float seconds = 2f)
        {
            int n = (int)(SampleRate * Math.Max(0.5f, seconds));
            int fade = SampleRate / 4;
            var rng = new Random(173);
            var bed = new float[n + fade];
            var lp = new LowPass4(450f);
            var hp = new LowPass4(90f);
            float drift = 0f;
            for (int i = 0; i < bed.Length; i++)
            {
                // Leaky integration pushes the noise low before the 450 Hz low-pass and the 90 Hz
                // subtraction form the rumble band.
                drift = 0.9f * drift + 0.3f * (float)(rng.NextDouble() * 2 - 1);
                float s = lp.Process(drift);
                bed[i] = s - hp.Process(s);
            }
            // Bed fixed at 0.25 RMS so the 0.02–0.06 tick gains sit at a known level below it.
            ScaleToRms(bed, 0.25f);
            var loop = Seamless(bed, n, fade);
            // 35 ticks per second of loop: 70 for the default 2 s.
            int ticks = (int)(35.0 * n / SampleRate);
            // 44100 / 150 = 294 samples, about 6.7 ms per tick.
            int tickLength = SampleRate / 150;
            for (int k = 0; k < ticks; k++)
            {
                int at = rng.Next(n);
                double hz = 1500.0 + 1500.0 * rng.NextDouble();
                double gain = 0.02 + 0.04 * rng.NextDouble();
                for (int j = 0; j < tickLength; j++)
                {
                    double t = j / (double)SampleRate;
                    // 0.4 ms rise and 1.5 ms decay, so each tick has all but died out long before
                    // its 294 samples end.
                    double env = (1.0 - Math.Exp(-t / 0.0004)) * Math.Exp(-t / 0.0015);
                    // Indices wrap modulo n, keeping ticks that straddle the end continuous.
                    loop[(at + j) % n] += (float)(gain * env * Math.Sin(2.0 * Math.PI * hz * t));
                }
            }
            return Finish(loop, 0.5f, false);
        }

        /// <summary>A seamless ball-in-flight loop: an airy whoosh with a faint
        /// whistle whose pitch is snapped to a whole number of cycles per loop.</summary>
        public static float[] BallAir(float seconds = 1.5f)
        {
            int n = (int)(SampleRate * Math.Max(0.5f, seconds));
            int fade = SampleRate / 4;
            var rng = new Random(179);
            var bed = new float[n + fade];
            var hi = new LowPass4(5000f);
            var lo = new LowPass4(1200f);
            for (int i = 0; i < bed.Length; i++)
            {
                float s = hi.Process((float)(rng.NextDouble() * 2 - 1));
                bed[i] = s - lo.Process(s);
            }
            // Whoosh fixed at 0.2 RMS against a whistle amplitude of 0.025 to 0.075.
            ScaleToRms(bed, 0.2f);
            var loop = Seamless(bed, n, fade);
            double length = n / (double)SampleRate;
            // Rounds 2300 × length to whole cycles and divides back, so the whistle phase at
            // sample n equals its phase at sample 0; a 1.5 s loop holds exactly 3450 cycles at
            // 2300 Hz.
            double whistleHz = Math.Round(2300.0 * length) / length;
            for (int i = 0; i < n; i++)
            {
                double pos = (double)i / n;
                // The whistle's level wobbles between 0.5× and 1.5× with three cycles per loop,
                // which also matches at the seam.
                loop[i] += (float)(0.05 * (1.0 + 0.5 * Math.Sin(6.0 * Math.PI * pos)) * Math.Sin(2.0 * Math.PI * whistleHz * i / SampleRate));
            }
            return Finish(loop, 0.5f, false);
        }

        // --------------------------------------------------------- 5) UI

        /// <summary>A short 980 Hz tick with a soft attack.</summary>
        public static float[] UiTick()
        {
            // 30 ms = 1323 samples.
            int n = SampleRate * 3 / 100;
            var b = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // A 0.6 ms rise and 4.5 ms decay give a softer start than UiClick.
                b[i] = (float)(Math.Sin(2.0 * Math.PI * 980.0 * t) * (1.0 - Math.Exp(-t / 0.0006)) * Math.Exp(-t / 0.0045));
            }
            return Finish(b, 0.35f, true);
        }

        /// <summary>Going back: two quick descending notes.</summary>
        public static float[] UiBack()
        {
            // Two notes 45 ms apart in a 0.12 s buffer with a 12 ms decay and no third harmonic.
            return Notes(new (double, double)[] { (0.0, 1046.5), (0.045, 784.0) }, 0.12, 0.012, 0.0, 0.35f);
        }

        /// <summary>A refused action: two low, slower descending notes with a
        /// harsher overtone.</summary>
        public static float[] UiRefused()
        {
            // Slower 50 ms decay over 0.3 s; third = 0.18 adds a third harmonic that roughens the
            // tone.
            return Notes(new (double, double)[] { (0.0, 392.0), (0.09, 311.1) }, 0.3, 0.05, 0.18, 0.4f);
        }

        /// <summary>A neutral notice: a single chime note.</summary>
        public static float[] UiNotice()
        {
            return UiChime(new double[] { 784.0 }, 0.0, 0.16);
        }

        /// <summary>A good result: a rising two-note chime.</summary>
        public static float[] UiGood()
        {
            // Buffer length 0.11 + 4 × 0.35 = 1.51 s.
            return UiChime(new double[] { 659.25, 987.77 }, 0.11, 0.35);
        }

        /// <summary>A great result: a rising three-note chime.</summary>
        public static float[] UiGreat()
        {
            // Buffer length 2 × 0.1 + 4 × 0.45 = 2.0 s = 88200 samples.
            return UiChime(new double[] { 659.25, 830.61, 987.77 }, 0.1, 0.45);
        }

        /// <summary>A chime of the given notes, each starting <paramref name="spacing"/>
        /// seconds after the previous one and decaying with <paramref name="decay"/>.</summary>
        public static float[] UiChime(double[] notesHz, double spacing, double decay)
        {
            // A 20 ms decay floor keeps the envelope divisor away from zero and the buffer at
            // least 80 ms long.
            decay = Math.Max(0.02, decay);
            // A null array counts as no notes, giving a silent buffer rather than an exception.
            int count = notesHz != null ? notesHz.Length : 0;
            // Length runs to the last note's onset plus four decay constants, by which point the
            // envelope is near e^−4 ≈ 0.018.
            int n = (int)(SampleRate * (Math.Max(0, count - 1) * spacing + 4.0 * decay));
            // At least one sample, so Finish never receives an empty array.
            var b = new float[Math.Max(1, n)];
            for (int k = 0; k < count; k++)
            {
                double hz = notesHz[k];
                // Each later note is 10% quieter.
                double gain = 1.0 - 0.1 * k;
                // Each note starts at its onset sample and rings to the end of the buffer.
                for (int i = (int)(k * spacing * SampleRate); i < b.Length; i++)
                {
                    double t = i / (double)SampleRate - k * spacing;
                    // Fundamental plus second and third harmonics at 0.22 and 0.05.
                    double tone = Math.Sin(2.0 * Math.PI * hz * t)
                                + 0.22 * Math.Sin(4.0 * Math.PI * hz * t)
                                + 0.05 * Math.Sin(6.0 * Math.PI * hz * t);
                    b[i] += (float)(gain * tone * (1.0 - Math.Exp(-t / 0.004)) * Math.Exp(-t / decay));
                }
            }
            return Finish(b, 0.4f, true);
        }

        /// <summary>A swept band-pass noise swell (rising or falling) centred on
        /// <paramref name="centerHz"/>, 0.05–2 seconds long.</summary>
        public static float[] UiSwell(bool rising, float seconds, float centerHz)
        {
            // Length clamped to 0.05..2 s.
            int n = (int)(SampleRate * Math.Max(0.05f, Math.Min(2f, seconds)));
            var b = new float[n];
            var rng = new Random(rising ? 191 : 193);
            float slow1 = 0f;
            float slow2 = 0f;
            float fast1 = 0f;
            float fast2 = 0f;
            // The loudness peak sits 75% of the way through when rising and 25% when falling.
            double peakAt = rising ? 0.75 : 0.25;
            for (int i = 0; i < n; i++)
            {
                double pos = (double)i / Math.Max(1, n - 1);
                double sweep = rising ? pos : 1.0 - pos;
                // Cutoff sweeps between 0.6× and 1.5× centerHz: with 1000 Hz and rising, from 600
                // to 1500 Hz.
                double cutoff = centerHz * (0.6 + 0.9 * sweep);
                // Coefficients are recomputed each sample from the swept cutoff with the same
                // formula as OnePole; the fast pair runs at 1.6× and the slow pair at 0.45× the
                // cutoff.
                float fastA = 1f - (float)Math.Exp(-2.0 * Math.PI * cutoff * 1.6 / SampleRate);
                float slowA = 1f - (float)Math.Exp(-2.0 * Math.PI * cutoff * 0.45 / SampleRate);
                float white = (float)(rng.NextDouble() * 2 - 1);
                fast1 += fastA * (white - fast1);
                fast2 += fastA * (fast1 - fast2);
                slow1 += slowA * (fast2 - slow1);
                slow2 += slowA * (slow1 - slow2);
                // Quarter-sine up to 1 at peakAt, then quarter-cosine down to 0 at the last
                // sample, where pos reaches 1.
                double env = pos < peakAt
                    ? Math.Sin(0.5 * Math.PI * pos / peakAt)
                    : Math.Cos(0.5 * Math.PI * (pos - peakAt) / (1.0 - peakAt));
                // The fast pair's output minus the slow pair's is a band-pass around the cutoff;
                // squaring the envelope sharpens the swell.
                b[i] = (float)((fast2 - slow2) * env * env);
            }
            return Finish(b, 0.35f, true);
        }

        // --------------------------------------------------------- helpers

        private static float[] Notes((double, double)[] notes, double seconds, double decay, double third, float peak)
        {
            // Buffer length is fixed by seconds; a note starting past it adds nothing.
            var b = new float[(int)(SampleRate * seconds)];
            foreach (var (start, hz) in notes)
            {
                // Each note starts at its truncated onset sample and rings to the end of the
                // buffer.
                for (int i = (int)(start * SampleRate); i < b.Length; i++)
                {
                    double t = i / (double)SampleRate - start;
                    // third scales the third harmonic (6π·hz·t = 2π·3hz·t); 0 gives a pure tone.
                    double tone = Math.Sin(2.0 * Math.PI * hz * t) + third * Math.Sin(6.0 * Math.PI * hz * t);
                    b[i] += (float)(tone * (1.0 - Math.Exp(-t / 0.003)) * Math.Exp(-t / decay));
                }
            }
            return Finish(b, peak, true);
        }

        /// <summary>Cuts <paramref name="count"/> samples out of a longer bed and
        /// crossfades the bed's tail into the head over <paramref name="overlap"/>
        /// samples (square-root window), so the result loops without a seam.</summary>
        private static float[] Seamless(float[] bed, int count, int overlap)
        {
            // Only count samples are returned; the bed beyond count exists to be folded into the
            // head.
            var result = new float[count];
            for (int i = 0; i < count; i++)
            {
                float s = bed[i];
                // At i = 0 the result is bed[count], which directly follows bed[count − 1], the
                // loop's last sample, so playback wraps without a jump; if the bed is shorter than
                // count + overlap, the remaining head samples are copied unblended.
                if (i < overlap && count + i < bed.Length)
                {
                    float x = (float)i / overlap;
                    // Square-root gains satisfy sqrt(x)² + sqrt(1 − x)² = 1, holding summed power
                    // steady for uncorrelated noise; at x = 0.25 the gains are 0.5 and about 0.87.
                    s = bed[i] * (float)Math.Sqrt(x) + bed[count + i] * (float)Math.Sqrt(1f - x);
                }
                result[i] = s;
            }
            return result;
        }

        /// <summary>
        /// Scales in place to the target RMS: an array at 0.5 RMS scaled to 0.25 has every sample
        /// multiplied by 0.5.
        /// </summary>
        private static void ScaleToRms(float[] samples, float rms)
        {
            double sum = 0.0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += samples[i] * samples[i];
            }
            // Max(1, …) avoids dividing by zero on an empty array.
            double current = Math.Sqrt(sum / Math.Max(1, samples.Length));
            // Near-silent input is left unscaled rather than given a huge gain.
            if (current < 1e-09)
            {
                return;
            }
            float gain = (float)(rms / current);
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] *= gain;
            }
        }

        /// <summary>Removes the DC offset, normalises to <paramref name="peak"/> and
        /// optionally fades out the last 10 ms.</summary>
        private static float[] Finish(float[] samples, float peak, bool fadeOut = true)
        {
            // Works in place and returns the same array.
            double mean = 0.0;
            for (int i = 0; i < samples.Length; i++)
            {
                mean += samples[i];
            }
            mean /= Math.Max(1, samples.Length);
            // The 1e-6 floor avoids a divide by zero on silent clips, whose samples stay zero
            // after scaling.
            float max = 1e-06f;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] -= (float)mean;
                max = Math.Max(max, Math.Abs(samples[i]));
            }
            // SampleRate / 100 = 441 samples (10 ms), capped at the clip length.
            int fade = fadeOut ? Math.Min(samples.Length, SampleRate / 100) : 0;
            // Gain comes from the pre-fade peak, so a peak inside the last 10 ms ends up below the
            // target.
            float gain = peak / max;
            for (int i = 0; i < samples.Length; i++)
            {
                float f = 1f;
                // The last sample has remaining 0 and becomes exactly zero; the ramp rises
                // linearly to 440/441 at 440 samples from the end.
                int remaining = samples.Length - 1 - i;
                if (remaining < fade)
                {
                    f = (float)remaining / fade;
                }
                samples[i] *= gain * f;
            }
            return samples;
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            if (value > 1f)
            {
                return 1f;
            }
            return value;
        }

        /// <summary>A one-pole low-pass filter.</summary>
        private struct OnePole
        {
            /// <summary>
            /// Smoothing coefficient 1 − e^(−2π·fc/fs): for 600 Hz it is about 0.082, so each
            /// sample moves 8.2% of the way toward the input.
            /// </summary>
            private readonly float _coefficient;
            private float _state;

            public OnePole(float cutoffHz)
            {
                _coefficient = 1f - (float)Math.Exp(-2.0 * Math.PI * cutoffHz / SampleRate);
                _state = 0f;
            }

            /// <summary>
            /// Mutates _state, so the filter must be held in a mutable local or field; a call on a
            /// copy loses the update.
            /// </summary>
            public float Process(float input)
            {
                _state += _coefficient * (input - _state);
                return _state;
            }
        }

        /// <summary>Four cascaded one-pole low-pass stages; each stage's cutoff is
        /// raised so the cascade's overall cutoff lands near the requested one.</summary>
        private struct LowPass4
        {
            /// <summary>
            /// These fields must not be readonly: Process mutates each stage, and calls on a
            /// readonly struct field run on a copy.
            /// </summary>
            private OnePole _stage1;
            private OnePole _stage2;
            private OnePole _stage3;
            private OnePole _stage4;

            public LowPass4(float cutoffHz)
            {
                // Each stage runs at 2.3× the requested cutoff, because four stacked poles pull
                // the combined cutoff lower: asking for 230 Hz gives four 529 Hz stages.
                float stageHz = cutoffHz * 2.3f;
                _stage1 = new OnePole(stageHz);
                _stage2 = new OnePole(stageHz);
                _stage3 = new OnePole(stageHz);
                _stage4 = new OnePole(stageHz);
            }

            public float Process(float input)
            {
                return _stage4.Process(_stage3.Process(_stage2.Process(_stage1.Process(input))));
            }
        }
    }
}

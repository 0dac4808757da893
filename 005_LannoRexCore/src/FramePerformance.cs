/*
 * Turns measured frame intervals in milliseconds into summary statistics: one pass validates,
 * totals and counts frames over budget and over 50 ms, then a sorted copy gives nearest-rank
 * percentiles and the worst frame. meetsTarget checks these numbers against the target's budget.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    [Serializable]
    public sealed class FramePerformance
    {
        public int samples;

        public double averageFps;

        public double medianMs;

        public double p95Ms;

        public double p99Ms;

        public double worstMs;

        public double overBudgetPercent;

        public int hitchesOver50Ms;

        public bool meetsTarget;

        public static FramePerformance Measure(IReadOnlyList<double> milliseconds, double targetFps)
        {
            if (milliseconds == null || milliseconds.Count == 0) throw new ArgumentException("No measured frames.");
            if (double.IsNaN(targetFps) || double.IsInfinity(targetFps) || targetFps <= 0) throw new ArgumentException("Invalid FPS target.");
            double[] sorted = new double[milliseconds.Count];
            double total = 0.0;
            // The frame budget in milliseconds: a 60 FPS target gives 1000 / 60 ≈ 16.67 ms.
            double budget = 1000.0 / targetFps;
            int overBudget = 0;
            int hitches = 0;
            for (int index = 0; index < sorted.Length; index++)
            {
                double value = milliseconds[index];
                // Any NaN, infinite, zero or negative interval rejects the whole set.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) throw new ArgumentException("Invalid frame interval.");
                sorted[index] = value;
                total += value;
                if (value > budget) overBudget++;
                if (value > 50.0) hitches++;
            }
            Array.Sort(sorted);
            // Average FPS comes from the total time: four frames totalling 80 ms give 1000 × 4 /
            // 80 = 50 FPS.
            FramePerformance result = new FramePerformance
            {
                samples = sorted.Length,
                averageFps = 1000.0 * sorted.Length / total,
                medianMs = Percentile(sorted, 0.50),
                p95Ms = Percentile(sorted, 0.95),
                p99Ms = Percentile(sorted, 0.99),
                worstMs = sorted[sorted.Length - 1],
                overBudgetPercent = 100.0 * overBudget / sorted.Length,
                hitchesOver50Ms = hitches
            };
            // Fewer than 300 frames never meets the target, however fast they were.
            result.meetsTarget = result.samples >= 300 && result.p95Ms <= budget && result.p99Ms <= budget * 2.0;
            return result;

            double Percentile(double[] values, double fraction)
            {
                // This is the nearest rank. With 10 sorted values the median is at index ceil(5) -
                // 1 = 4, the fifth smallest, and Max keeps a single sample at index 0.
                int index = Math.Max(0, (int)Math.Ceiling(values.Length * fraction) - 1);
                return values[index];
            }
        }
    }
}

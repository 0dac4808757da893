using System;
using System.Collections.Generic;

namespace LannoRex.Game
{
    /// <summary>
    /// Which hole a point of the ground belongs to: this hole's when its line of play is the
    /// nearest of every hole's line on the ground. Lines are flat x,z pairs in the ground's metres.
    /// </summary>
    public sealed class LinesOfPlay
    {
        private readonly double[] _own;
        private readonly IReadOnlyList<double[]> _all;

        public LinesOfPlay(double[] own, IReadOnlyList<double[]> all)
        {
            _own = own ?? new double[0];
            _all = all ?? new double[0][];
        }

        /// <summary>Whether no other hole's line runs nearer the point than this hole's; true with no line at all.</summary>
        public bool IsOwn(double x, double z)
        {
            if (_own.Length < 2) return true;
            double own = Distance(_own, x, z);
            foreach (var line in _all)
                if (line != null && line.Length >= 2 && Distance(line, x, z) < own - 1e-6) return false;
            return true;
        }

        private static double Distance(double[] line, double x, double z)
        {
            if (line.Length < 4) return Math.Sqrt((line[0] - x) * (line[0] - x) + (line[1] - z) * (line[1] - z));
            double best = double.MaxValue;
            for (int i = 0; i + 3 < line.Length; i += 2)
            {
                double ax = line[i], az = line[i + 1], dx = line[i + 2] - ax, dz = line[i + 3] - az;
                double length = dx * dx + dz * dz;
                double t = length > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (z - az) * dz) / length)) : 0;
                double px = ax + dx * t - x, pz = az + dz * t - z;
                best = Math.Min(best, px * px + pz * pz);
            }
            return Math.Sqrt(best);
        }
    }
}

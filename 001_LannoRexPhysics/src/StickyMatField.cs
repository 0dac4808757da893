/*
 * Stops a ball dead on circular mats: a ball moving at 0.3 or faster, descending faster than 0.2,
 * inside a mat's circle and low enough has its velocity and spin zeroed, and a holding soft-floor
 * contact with id 2000 is reported for any mat.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
namespace LannoRex.Physics {
    public sealed class StickyMatField : IObstacleField {
        const double From = 0.3;
        const double Descent = 0.2;
        const int MatId = 2000;
        readonly Func<double, double, double>  _groundHeight;
        struct Mat {
            public double X, Z, Radius;
        }
        readonly List<Mat>  _mats = new List<Mat>();
        public StickyMatField(Func<double, double, double>  groundHeight) => _groundHeight =  groundHeight ?? throw new ArgumentNullException(nameof(groundHeight));
        public int Count => _mats.Count;
        public void Clear() => _mats.Clear();
        public void Add(double x, double z, double radius) => _mats.Add(new Mat { X = x, Z = z, Radius = Math.Max(0.05, radius) });
        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            double speedBefore = state.Velocity.Magnitude;
            if (speedBefore < From || state.Velocity.Y > -Descent) return false;
            foreach (Mat mat in _mats) {
                double dx = state.Position.X - mat.X, dz = state.Position.Z - mat.Z;
                if (dx * dx + dz * dz > mat.Radius * mat.Radius) continue;
                double reach = state.Position.Y - _groundHeight(state.Position.X, state.Position.Z);
                double drop = previousPosition.Y - state.Position.Y;
                if (reach <= 0) return false;
                // Project the path one more step ahead: a ball still in the air
                // there is not caught yet.
                double aheadX = 2 * state.Position.X - previousPosition.X;
                double aheadZ = 2 * state.Position.Z - previousPosition.Z;
                // Predicted height above ground one step ahead, assuming the same drop and the
                // same plan movement as this step.
                double fall = state.Position.Y - drop - _groundHeight(aheadX, aheadZ);
                // The ball is caught if it is within 1.5 times the drop plus 1e-4 of the ground,
                // or if the projected next position would be at or below ground; on flat ground a
                // ball 0.5 up dropping 0.1 is neither and is not caught.
                if (reach > Math.Max(drop, 0) * 1.5 + 1e-4 && fall > 0) return false;
                state.Velocity = Vec3.Zero;
                state.SpinRate = 0;
                contact = new ObstacleContact(ObstacleKind.SoftFloor, MatId, state.Position, speedBefore, false, true);
                return true;
            }
            return false;
        }
    }
}

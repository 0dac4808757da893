/*
 * Advances a FlightState by one RK4 step at a time, taking gravity, air density and wind from a
 * FlightEnvironment, and drag, lift and spin decay from an IAeroModel. Wind is looked up only when
 * HeightAboveGround is set (10 before that), so every step uses that wind until the height
 * changes.
 */
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Integrates the ball in the air with RK4: gravity, drag along the wind-relative velocity,
    /// lift across it from the spin axis, and spin decay. The spin axis is held fixed over a step.
    /// </summary>
    public sealed class FlightIntegrator
    {
        readonly IAeroModel _aero;
        readonly FlightEnvironment _environment;
        /// <summary>
        /// Holds 0.5·density·area/mass, which times a coefficient and speed squared gives an
        /// acceleration.
        /// </summary>
        readonly double _forceFactor;
        readonly Vec3 _gravity;
        double _height = 10.0;
        Vec3 _wind;

        public FlightIntegrator(IAeroModel aero, FlightEnvironment environment)
        {
            _aero = aero;
            _environment = environment;
            _forceFactor = 0.5 * environment.Atmosphere.Density * GolfBall.CrossSectionArea
                / GolfBall.Mass;
            _gravity = new Vec3(0, -environment.Gravity, 0);
            _wind = environment.WindAt(_height);
        }

        public double HeightAboveGround
        {
            get => _height;
            set
            {
                _height = value;
                _wind = _environment.WindAt(value);
            }
        }

        public void Step(ref FlightState state, double dt)
        {
            Vec3 axis = state.SpinAxis;
            Vec3 v0 = state.Velocity;
            double rate0 = state.SpinRate;

            Derivatives(v0, rate0, axis, out Vec3 k1v, out double k1r);
            // Velocity stages double as position derivatives, so position uses the RK4 weights on
            // v0, v1, v2 and v3.
            Vec3 v1 = v0 + k1v * (0.5 * dt);
            Derivatives(v1, rate0 + k1r * (0.5 * dt), axis, out Vec3 k2v, out double k2r);
            Vec3 v2 = v0 + k2v * (0.5 * dt);
            Derivatives(v2, rate0 + k2r * (0.5 * dt), axis, out Vec3 k3v, out double k3r);
            Vec3 v3 = v0 + k3v * dt;
            Derivatives(v3, rate0 + k3r * dt, axis, out Vec3 k4v, out double k4r);

            state.Position += (v0 + (v1 + v2) * 2.0 + v3) * (dt / 6.0);
            state.Velocity = v0 + (k1v + (k2v + k3v) * 2.0 + k4v) * (dt / 6.0);
            double rate = rate0 + (k1r + (k2r + k3r) * 2.0 + k4r) * (dt / 6.0);
            // Spin rate is kept at zero or above; Derivatives also clamps negative stage rates.
            state.SpinRate = rate > 0 ? rate : 0;
        }

        void Derivatives(Vec3 velocity, double spinRate, Vec3 spinAxis,
            out Vec3 acceleration, out double spinRateDerivative)
        {
            Vec3 relative = velocity - _wind;
            double speed = relative.Magnitude;
            // No airspeed: only gravity acts and spin rate does not change.
            if (speed < 1e-6)
            {
                acceleration = _gravity;
                spinRateDerivative = 0;
                return;
            }
            if (spinRate < 0)
                spinRate = 0;
            double spinRatio = (GolfBall.Radius * spinRate) / speed;
            double reynolds = _environment.Atmosphere.ReynoldsNumber(speed);
            _aero.GetCoefficients(spinRatio, reynolds, out double cd, out double cl);
            Vec3 drag = relative * (-_forceFactor * cd * speed);
            // Lift is perpendicular to the spin axis and the relative velocity; with a unit axis
            // across the motion its size is 0.5·density·area·cl·speed²/mass.
            Vec3 lift = Vec3.Cross(spinAxis, relative) * (_forceFactor * cl * speed);
            acceleration = _gravity + drag + lift;
            spinRateDerivative = _aero.SpinDecayRate(spinRate, speed, _environment.Atmosphere.Density);
        }
    }
}

using System;
using LannoRex.Connectors;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The pretend launch monitor of mock mode: fires a club's stock shot, a putt at a given
    /// pace, or a mishit, through the same ShotReceived path as a real device. The source is
    /// "Mock", so the shot reads as synthetic everywhere (ShotProvenance).
    /// </summary>
    public sealed class MockShotSource : IShotSource
    {
        private readonly Random _random = new Random();
        private int _shotNumber;

        public string Name => "Mock";

        public event Action<Shot> ShotReceived;

        /// <summary>
        /// Whether each shot is scattered a little around the stock numbers; off fires them
        /// exactly. Set before every fire by its callers, and kept until the next one changes it.
        /// </summary>
        public bool Randomize { get; set; } = true;

        /// <summary>
        /// The club's stock launch at a power: ball speed scales with power, spin partly. A putter
        /// has no stock launch worth flying, so callers putt through <see cref="FirePutt"/>.
        /// </summary>
        public static BallLaunch NominalLaunch(Club club, double power)
        {
            if (club == null) throw new ArgumentNullException(nameof(club));
            return BallLaunch.FromLaunchMonitorUnits(club.BallSpeedMph * power, club.LaunchAngleDeg, 0,
                club.SpinRpm * (0.4 + 0.6 * power), 0);
        }

        /// <summary>One of the practice presets at full power.</summary>
        public Shot Fire(MockClub club)
        {
            // The same codes MockShotInput takes in hand for the preset.
            return Fire(ClubSet.Find(club switch { MockClub.SevenIron => "I7", MockClub.Driver => "DR", _ => "PW" }), 1.0);
        }

        /// <summary>The club's stock shot at a power, scattered when <see cref="Randomize"/> is on.</summary>
        public Shot Fire(Club club, double power)
        {
            BallLaunch launch = NominalLaunch(club, power);
            return Send(Randomize ? Scattered(launch) : launch, ShotKind.Full);
        }

        /// <summary>A putt struck at this pace, in metres per second, straight at the line.</summary>
        public Shot FirePutt(double speedMps)
        {
            double speed = Randomize ? speedMps * (1.0 + Jitter(0.03)) : speedMps;
            double line = Randomize ? Jitter(1.0) : 0.0;
            return Send(new BallLaunch(speed, 0, UnitConversion.DegToRad(line), 0, 0), ShotKind.Putt);
        }

        /// <summary>
        /// The club's full shot struck fat (low on the face: the ball labours out, slower and a
        /// little higher with less spin) or topped (over the ball: slow, low, rolling over). Any
        /// other kind fires the plain shot.
        /// </summary>
        public Shot FireMishit(Club club, StrikeKind kind)
        {
            BallLaunch stock = NominalLaunch(club, 1.0);
            // How bad the miss is, from 0 to 1: the middle of the range when not randomized.
            double draw = Randomize ? _random.NextDouble() : 0.5;
            double speed = stock.SpeedMph, launch = stock.LaunchAngleDeg, spin = stock.TotalSpinRpm, axis = 0;
            switch (kind)
            {
                case StrikeKind.Fat:
                    speed *= 0.74 + 0.12 * draw;
                    launch += 2;
                    spin *= 0.72;
                    break;
                case StrikeKind.Topped:
                    speed *= 0.42 + 0.16 * draw;
                    launch = -3 + 4 * draw;
                    spin = 1800 + 1200 * draw;
                    // An axis of 180 turns the spin over into topspin.
                    axis = 180;
                    break;
            }
            double line = Randomize ? Jitter(2.5) : 0, curve = Randomize ? Jitter(6.0) : 0;
            return Send(BallLaunch.FromLaunchMonitorUnits(speed, launch, line, spin, axis + curve), ShotKind.Full);
        }

        private Shot Send(BallLaunch launch, ShotKind kind)
        {
            var shot = new Shot(launch, Name, ++_shotNumber, kind);
            ShotReceived?.Invoke(shot);
            return shot;
        }

        /// <summary>A few percent of speed and spin, a degree of launch, and a little line and curve.</summary>
        private BallLaunch Scattered(BallLaunch stock)
        {
            return BallLaunch.FromLaunchMonitorUnits(
                stock.SpeedMph * (1.0 + Jitter(0.03)),
                Math.Max(1.0, stock.LaunchAngleDeg + Jitter(1.2)),
                stock.AzimuthDeg + Jitter(2.5),
                stock.TotalSpinRpm * (1.0 + Jitter(0.08)),
                stock.SpinAxisDeg + Jitter(6.0));
        }

        private double Jitter(double spread)
        {
            // Two uniform draws make a triangular spread in -spread..spread, peaking at 0.
            return spread * (_random.NextDouble() + _random.NextDouble() - 1.0);
        }
    }
}

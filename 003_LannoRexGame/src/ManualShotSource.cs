using System;
using LannoRex.Connectors;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Shots typed into the HUD's Manual drawer: a putt, chip, pitch or flop at a speed, a
    /// direction and a launch. The source is "Manual", so the shot reads as entered by hand
    /// (ShotProvenance); a spin left out is estimated later for the club in hand.
    /// </summary>
    public sealed class ManualShotSource : IShotSource
    {
        private int _shotNumber;

        public string Name => "Manual";

        public event Action<Shot> ShotReceived;

        /// <summary>Whether hand entry is allowed right now (the shot entry policy); off drops every request.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>The launch the drawer offers for a type: a low chip, a mid pitch, a high flop; a putt rolls.</summary>
        public static double DefaultLaunchAngleDeg(ManualShotType type)
        {
            switch (type)
            {
                case ManualShotType.Chip: return 12.0;
                case ManualShotType.Pitch: return 28.0;
                case ManualShotType.Flop: return 45.0;
                default: return 0.0;
            }
        }

        /// <summary>
        /// The shot a request describes. A putt has no launch and no spin; another type takes the
        /// launch given, or its default, and the spin given, or none.
        /// </summary>
        public static Shot BuildShot(ManualShotRequest request, int shotNumber = 0)
        {
            bool putt = request.Type == ManualShotType.Putt;
            double launchDeg = putt ? 0.0 : request.LaunchAngleDeg ?? DefaultLaunchAngleDeg(request.Type);
            double spinRpm = putt ? 0.0 : request.SpinRpm ?? 0.0;
            var ball = new BallLaunch(
                Math.Max(0.0, request.SpeedMps),
                UnitConversion.DegToRad(launchDeg),
                UnitConversion.DegToRad(request.DirectionDeg),
                UnitConversion.RpmToRadPerSec(spinRpm),
                0.0);
            return new Shot(ball, "Manual", shotNumber, putt ? ShotKind.Putt : ShotKind.Full);
        }

        /// <summary>Sends the request's shot to the subscribers; null while hand entry is off.</summary>
        public Shot Fire(ManualShotRequest request)
        {
            if (!Enabled) return null;
            var shot = BuildShot(request, ++_shotNumber);
            ShotReceived?.Invoke(shot);
            return shot;
        }
    }
}

/*
 * Turns a shot from the helper into a Shot. Read checks the ball speed, converts degrees and rpm
 * to radians, and passes the club data to ClubOf. ClubOf copies over only the values that were
 * measured. When a shot is refused, Read returns null and puts the cause in reason.
 */
using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Connectors.Direct
{
    public static class LinkShotReader
    {
        public const double MinBallSpeedMps = 0.5;

        public static Shot Read(LinkShot shot, string source, int shotNumber, out string reason)
        {
            reason = null;
            if (shot == null) { reason = "The helper sent an empty shot."; return null; }
            // Speeds under 0.5 m/s or infinite are refused, with the value written to one decimal
            // in the reason.
            if (shot.BallSpeedMps < MinBallSpeedMps || double.IsInfinity(shot.BallSpeedMps))
            {
                reason = "The launch monitor sent a ball speed of " + shot.BallSpeedMps.ToString("F1", CultureInfo.InvariantCulture) + " m/s.";
                return null;
            }
            // Negative spin is clamped to zero, so -300 rpm becomes 0 rad/s.
            var launch = new BallLaunch(shot.BallSpeedMps,
                UnitConversion.DegToRad(shot.LaunchDeg),
                UnitConversion.DegToRad(shot.AzimuthDeg),
                UnitConversion.RpmToRadPerSec(Math.Max(0.0, shot.TotalSpinRpm)),
                UnitConversion.DegToRad(shot.SpinAxisDeg));
            // A carry of zero or less is passed as null, meaning not measured.
            return new Shot(launch, source, shotNumber, ShotKind.Full, ClubOf(shot.Club), shot.CarryMeters > 0.0 ? shot.CarryMeters : (double?)null);
        }

        public static ClubDelivery ClubOf(LinkClub measured)
        {
            if (measured == null) return null;
            var d = new ClubDelivery();
            // A zero or negative speed is left unset, as for a missing value.
            if (measured.SpeedMps > 0.0) d.SpeedMps = measured.SpeedMps;
            if (measured.PathDeg != null) d.PathRad = UnitConversion.DegToRad(measured.PathDeg.Value);
            if (measured.FaceDeg != null) d.FaceToTargetRad = UnitConversion.DegToRad(measured.FaceDeg.Value);
            if (measured.AttackDeg != null) d.AngleOfAttackRad = UnitConversion.DegToRad(measured.AttackDeg.Value);
            // A null loft compares false, so it is skipped like a zero loft.
            if (measured.LoftDeg > 0.0) d.LoftRad = UnitConversion.DegToRad(measured.LoftDeg.Value);
            // Impact is copied only when both offsets are present, so one axis is never set
            // without the other.
            if (measured.ImpactToeMm != null && measured.ImpactHighMm != null)
            {
                d.HorizontalFaceImpact = measured.ImpactToeMm.Value;
                d.VerticalFaceImpact = measured.ImpactHighMm.Value;
            }
            // A delivery that reports IsEmpty becomes null, so the Shot gets no club data.
            return d.IsEmpty ? null : d;
        }
    }
}

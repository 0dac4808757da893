using System.Globalization;
using System.Text;

using LannoRex.Core;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// One completed flight turned into a <see cref="Shot"/>. A report with no usable ball speed
    /// is not a shot.
    ///
    /// When no measured flight was sent, the report's own <see cref="MevoShotData.Estimate"/> is
    /// played instead.
    /// </summary>
    public static class MevoShotReader
    {
        /// <summary>
        /// The slowest ball speed taken as a shot, in metres per second.
        /// </summary>
        public const double MinBallSpeedMps = 0.5;

        /// <summary>
        /// The Shot for one flight, or null when the report is not a shot to play.
        /// </summary>
        public static Shot Read(MevoShotData data, string source, int shotNumber, out string reason)
        {
            reason = null;

            // A measured flight takes priority. The estimate is used only when no flight came.
            MevoFlight flight = data?.Flight ?? data?.Estimate;
            if (flight == null)
            {
                reason = "The Mevo saw the ball but sent no flight for it.";
                return null;
            }

            // Written as !(x >= min) so that NaN is refused along with slow speeds. Infinity is
            // refused separately.
            if (!(flight.LaunchSpeedMps >= MinBallSpeedMps) || double.IsInfinity(flight.LaunchSpeedMps))
            {
                reason = "The Mevo sent a ball speed of " + flight.LaunchSpeedMps.ToString("F1", CultureInfo.InvariantCulture) + " m/s.";
                return null;
            }

            // The wire's azimuth is clockwise positive; the model's is counter-clockwise positive.
            // The elevation is the same sense both ways, and so is backspin.
            double backspin = flight.BackspinRpm;
            // Sidespin is negated to match the model's sense: +300 rpm on the wire becomes -300
            // here.
            double sidespinPositiveIsLeft = -flight.SidespinRpm;

            BallLaunch.SpinFromComponents(
                UnitConversion.RpmToRadPerSec(backspin),
                UnitConversion.RpmToRadPerSec(sidespinPositiveIsLeft),
                out double spinRate, out double spinAxis);

            var launch = new BallLaunch(
                flight.LaunchSpeedMps,
                UnitConversion.DegToRad(flight.LaunchElevationDeg),
                UnitConversion.DegToRad(-flight.LaunchAzimuthDeg),
                spinRate,
                spinAxis);

            // A carry of 0 or less was not measured and is not passed on.
            double? carry = flight.CarryMeters > 0.0 ? flight.CarryMeters : (double?)null;

            return new Shot(launch, source, shotNumber, ShotKind.Full, ClubOf(data, flight), carry);
        }

        /// <summary>
        /// The club delivery under a shot, from the club data with the flight's club speed as the
        /// fallback speed. Null when nothing was sent.
        /// </summary>
        public static ClubDelivery ClubOf(MevoShotData data, MevoFlight flight)
        {
            var delivery = new ClubDelivery();

            var club = data?.Club;
            // The club-data speed wins when positive. Otherwise the flight's club speed is used,
            // and 0 or less means no speed.
            double speed = club != null && club.PreClubSpeedMps > 0.0
                ? club.PreClubSpeedMps
                : (flight?.ClubSpeedMps ?? 0.0);
            if (speed > 0.0)
                delivery.SpeedMps = speed;

            // All four angles at zero is taken as no club data, so no zero path or face is passed
            // on.
            if (club != null && (club.StrikeDirectionDeg != 0.0 || club.FaceAngleDeg != 0.0 || club.AttackAngleDeg != 0.0 || club.DynamicLoftDeg != 0.0))
            {
                delivery.PathRad = UnitConversion.DegToRad(-club.StrikeDirectionDeg);
                delivery.FaceToTargetRad = UnitConversion.DegToRad(-club.FaceAngleDeg);
                delivery.AngleOfAttackRad = UnitConversion.DegToRad(club.AttackAngleDeg);
                // A loft of zero is left unset rather than passed on as 0.
                if (club.DynamicLoftDeg != 0.0)
                    delivery.LoftRad = UnitConversion.DegToRad(club.DynamicLoftDeg);
            }

            // Null rather than an empty delivery when no speed and no angles were sent.
            return delivery.IsEmpty ? null : delivery;
        }

        public static string Describe(MevoShotData data)
        {
            if (data == null)
                return "nothing";

            var parts = new StringBuilder();

            var flight = data.Flight ?? data.Estimate;
            if (flight != null)
            {
                parts.AppendFormat(CultureInfo.InvariantCulture,
                    "{0} ball {1:F2} m/s, VLA {2:F2}, azimuth {3:F2}, back {4} rpm, side {5} rpm, carry {6:F1} m, club {7:F2} m/s",
                    flight.Estimated ? "estimate:" : "D4:",
                    flight.LaunchSpeedMps, flight.LaunchElevationDeg, flight.LaunchAzimuthDeg,
                    flight.BackspinRpm, flight.SidespinRpm, flight.CarryMeters, flight.ClubSpeedMps);
            }
            else
            {
                parts.Append("no flight");
            }

            if (data.Club != null)
            {
                var club = data.Club;
                parts.AppendFormat(CultureInfo.InvariantCulture,
                    "; ED: club {0:F2} m/s, path {1:F2}, face {2:F2}, attack {3:F2}, loft {4:F2}, smash {5:F3}",
                    club.PreClubSpeedMps, club.StrikeDirectionDeg, club.FaceAngleDeg, club.AttackAngleDeg, club.DynamicLoftDeg, club.SmashFactor);
            }

            if (data.Spin != null)
            {
                parts.AppendFormat(CultureInfo.InvariantCulture,
                    "; EF: spin {0} rpm, axis {1:F1}, confidence {2}",
                    data.Spin.TotalSpinRpm, data.Spin.SpinAxisDeg, data.Spin.Confidence);
            }

            return parts.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors
{
    /// <summary>Result of parsing one OpenConnect message.</summary>
    public sealed class OpenConnectMessage
    {
        internal OpenConnectMessage(OpenConnectMessageKind kind)
        {
            Kind = kind;
            // A shared empty array lets callers read Warnings without a null check.
            Warnings = s_noWarnings;
        }

        /// <summary>What the message is.</summary>
        public OpenConnectMessageKind Kind { get; }

        /// <summary>The sender's <c>DeviceID</c>, if given.</summary>
        public string DeviceId { get; internal set; }

        /// <summary>The protocol version the device claims to speak, if given.</summary>
        public string ApiVersion { get; internal set; }

        /// <summary>The device's <c>ShotNumber</c>, if given.</summary>
        public int ShotNumber { get; internal set; }

        /// <summary>The device's <c>Units</c> field, verbatim (usually <c>Yards</c> or <c>Meters</c>), if given.</summary>
        public string Units { get; internal set; }

        /// <summary>The device's <c>ShotDataOptions.LaunchMonitorIsReady</c>, if the message carried it.</summary>
        public bool? LaunchMonitorIsReady { get; internal set; }

        /// <summary>The device's <c>ShotDataOptions.LaunchMonitorBallDetected</c>, if the message carried it.</summary>
        public bool? LaunchMonitorBallDetected { get; internal set; }

        /// <summary>The shot, when <see cref="Kind"/> is <see cref="OpenConnectMessageKind.Shot"/>.</summary>
        public Shot Shot { get; internal set; }

        /// <summary>Why the message could not be used, when <see cref="Kind"/> is <see cref="OpenConnectMessageKind.Invalid"/>.</summary>
        public string Error { get; internal set; }

        /// <summary>
        /// Non-fatal oddities spotted while parsing: a missing spin component that was
        /// rebuilt, a spin value that had to be limited, an unknown units string, and so
        /// on. The message is still used despite these.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; internal set; }

        private static readonly string[] s_noWarnings = new string[0];
    }

    /// <summary>
    /// Turns one OpenConnect v1 JSON message into a <see cref="Shot"/>, a heartbeat, or a
    /// play report.
    ///
    /// <para>Pure: no network, no UI, no logging. A launch monitor is allowed to send
    /// fields this build has never heard of, and is allowed to omit ones it should have
    /// sent; unknown fields are ignored and missing ones fall back to what the message
    /// does carry, with a warning.</para>
    /// </summary>
    public static class OpenConnectParser
    {
        /// <summary>Source tag stamped onto every <see cref="Shot"/> this build produces.</summary>
        public const string SourcePrefix = "OpenConnect";

        /// <summary>Anything faster than this is a broken device, not a golf shot.</summary>
        private const double MaxBallSpeedMph = 300.0;

        /// <summary>Upper limit on total spin.</summary>
        private const double MaxSpinRpm = 30000.0;

        /// <summary>Miles per hour to metres per second.</summary>
        private const double MphToMps = 0.44704;

        /// <summary>Degrees to radians.</summary>
        private const double DegToRad = Math.PI / 180.0;

        /// <summary>
        /// Parses one complete JSON message (the framer must deliver whole objects).
        /// </summary>
        public static OpenConnectMessage Parse(string json, DistanceUnit defaultUnits = DistanceUnit.Yards)
        {
            if (string.IsNullOrWhiteSpace(json))
                return Invalid("Empty message.");

            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException ex) { return Invalid("Malformed JSON: " + ex.Message); }

            var warnings = new List<string>();
            JObject shotData = ReadObject(root, "ShotDataOptions");
            JObject ball = ReadObject(root, "BallData");

            // A heartbeat flag wins over everything else, so a heartbeat that also carries
            // BallData is still a heartbeat.
            bool isHeartbeat = ReadBool(shotData, "IsHeartBeat", warnings) ?? false;
            bool? containsBallFlag = ReadBool(shotData, "ContainsBallData", warnings);
            bool containsClub = ReadBool(shotData, "ContainsClubData", warnings) ?? false;
            // An explicit ContainsBallData flag decides, even false with a valid speed; only when
            // the flag is absent does a positive BallData.Speed make it a shot.
            bool containsBall = containsBallFlag
                ?? (ball != null && (ReadNumber(ball, "Speed", warnings) ?? 0.0) > 0.0);

            if (shotData == null && containsBall)
            {
                // A device that omits the wrapper but still sends a shot is accepted,
                // but it is worth saying so.
                warnings.Add("ShotDataOptions missing; treated as a shot because BallData.Speed is set.");
            }

            OpenConnectMessageKind kind = isHeartbeat
                ? OpenConnectMessageKind.Heartbeat
                : (containsBall ? OpenConnectMessageKind.Shot : OpenConnectMessageKind.Status);

            var message = new OpenConnectMessage(kind)
            {
                DeviceId = ReadString(root, "DeviceID"),
                ApiVersion = ReadString(root, "APIversion"),
                Units = ReadString(root, "Units"),
                ShotNumber = (int)Math.Round(ReadNumber(root, "ShotNumber", warnings) ?? 0.0),
                LaunchMonitorIsReady = ReadBool(shotData, "LaunchMonitorIsReady", warnings),
                LaunchMonitorBallDetected = ReadBool(shotData, "LaunchMonitorBallDetected", warnings),
            };

            if (kind == OpenConnectMessageKind.Shot)
            {
                // ClubData is read only when ContainsClubData is true; otherwise any ClubData sent
                // is ignored.
                string problem = BuildShot(message, ball, containsClub ? ReadObject(root, "ClubData") : null, defaultUnits, warnings);
                if (problem != null)
                {
                    // The invalid result keeps the device id, shot number and warnings so the
                    // rejected shot can still be traced to its sender.
                    var invalid = Invalid(problem);
                    invalid.DeviceId = message.DeviceId;
                    invalid.ShotNumber = message.ShotNumber;
                    invalid.Warnings = warnings;
                    return invalid;
                }
            }

            message.Warnings = warnings;
            return message;
        }

        private static string BuildShot(
            OpenConnectMessage message,
            JObject ballData,
            JObject clubData,
            DistanceUnit defaultUnits,
            List<string> warnings)
        {
            if (ballData == null)
                return "ContainsBallData is true but there is no BallData object.";

            double? speedMph = ReadNumber(ballData, "Speed", warnings);
            if (speedMph == null)
                return "BallData.Speed is missing.";
            // Zero or negative speed is rejected here, even when the flag claimed ball data.
            if (speedMph.Value <= 0.0)
                return "BallData.Speed is zero.";
            if (speedMph.Value > MaxBallSpeedMph)
                return "BallData.Speed of " + speedMph.Value.ToString("F1", CultureInfo.InvariantCulture) + " mph is not plausible.";

            double vla = ReadOrDefault(ballData, "VLA", 0.0, warnings);
            double hla = ReadOrDefault(ballData, "HLA", 0.0, warnings);

            // Spin. TotalSpin wins when it is set; when it is missing or zero, the
            // magnitude is rebuilt from BackSpin and SideSpin. A topped ball is negative
            // BackSpin; the axis derived from the components must carry that sign.
            double totalSpinRpm;
            double axisDeg;
            double? totalSpin = ReadNumber(ballData, "TotalSpin", warnings);
            double? ballAxis = ReadNumber(ballData, "SpinAxis", warnings);
            double? backSpin = ReadNumber(ballData, "BackSpin", warnings);
            double? sideSpin = ReadNumber(ballData, "SideSpin", warnings);
            // A TotalSpin of zero or below counts as absent, so the components below are used to
            // rebuild it.
            if (totalSpin != null && totalSpin.Value > 0.0)
            {
                totalSpinRpm = totalSpin.Value;
                // An explicit SpinAxis always wins in this branch; otherwise the axis comes from
                // atan2(side, back), so 3000 back and 500 side gives about 9.5 degrees.
                axisDeg = ballAxis ?? (backSpin == null && sideSpin == null
                    ? 0.0
                    : UnitConversion.RadToDeg(Math.Atan2(sideSpin ?? 0.0, backSpin ?? 0.0)));
            }
            else if (backSpin != null || sideSpin != null)
            {
                double b = backSpin ?? 0.0;
                double s = sideSpin ?? 0.0;
                // With 3000 back and 4000 side, the rebuilt total is 5000 rpm.
                totalSpinRpm = Math.Sqrt(b * b + s * s);
                axisDeg = ballAxis ?? (totalSpinRpm > 0.0
                    ? UnitConversion.RadToDeg(Math.Atan2(s, b))
                    : 0.0);
                warnings.Add("TotalSpin missing or zero; rebuilt from BackSpin/SideSpin.");
            }
            else
            {
                totalSpinRpm = 0.0;
                axisDeg = 0.0;
                warnings.Add("No spin data; assuming zero spin.");
            }

            // This runs after both branches above and overrides any SpinAxis the device sent, so
            // the axis keeps the topspin sign: -1000 back and 0 side gives 180 degrees.
            if (backSpin != null && backSpin.Value < 0.0)
            {
                axisDeg = UnitConversion.RadToDeg(Math.Atan2(sideSpin ?? 0.0, backSpin.Value));
                // A reported positive TotalSpin is kept; only a missing or zero total is rebuilt
                // from the components.
                if (totalSpin == null || totalSpin.Value <= 0.0)
                {
                    totalSpinRpm = Math.Sqrt(backSpin.Value * backSpin.Value + (sideSpin ?? 0.0) * (sideSpin ?? 0.0));
                }
                warnings.Add("BackSpin is negative: topspin (a topped ball).");
            }

            // The cap applies after rebuilding, so a rebuilt 40000 rpm is also limited to 30000.
            if (totalSpinRpm > MaxSpinRpm)
            {
                warnings.Add("TotalSpin of " + totalSpinRpm.ToString("F0", CultureInfo.InvariantCulture)
                    + " rpm limited to " + MaxSpinRpm.ToString("F0", CultureInfo.InvariantCulture) + ".");
                totalSpinRpm = MaxSpinRpm;
            }

            // Launch angles are limited to plausible ranges; HLA may be negative (pull left).
            vla = Math.Max(-45.0, Math.Min(89.0, vla));
            // VLA is limited to -45 to 89 degrees and HLA to ±90 degrees; out-of-range values are
            // clamped silently, with no warning.
            hla = Math.Max(-90.0, Math.Min(90.0, hla));

            double? carryMeters = null;
            double? carry = ReadNumber(ballData, "CarryDistance", warnings);
            // Units are read only when a positive carry is present, so an unknown Units string
            // warns only on such shots.
            if (carry != null && carry.Value > 0.0)
            {
                carryMeters = UnitConversion.ToMeters(ParseUnits(message.Units, defaultUnits, warnings), carry.Value);
            }

            var ball = BallLaunch.FromLaunchMonitorUnits(speedMph.Value, vla, hla, totalSpinRpm, axisDeg);

            string source = string.IsNullOrEmpty(message.DeviceId)
                ? SourcePrefix
                : SourcePrefix + ":" + message.DeviceId;

            message.Shot = new Shot(
                ball,
                source: source,
                shotNumber: message.ShotNumber,
                kind: ShotKind.Full,
                club: BuildClub(clubData, warnings),
                reportedCarryMeters: carryMeters);
            return null;
        }

        private static ClubDelivery BuildClub(JObject clubData, List<string> warnings)
        {
            if (clubData == null) return null;

            var club = new ClubDelivery
            {
                SpeedMps = Convert(ReadNumber(clubData, "Speed", warnings), MphToMps),
                SpeedAtImpactMps = Convert(ReadNumber(clubData, "SpeedAtImpact", warnings), MphToMps),
                AngleOfAttackRad = Convert(ReadNumber(clubData, "AngleOfAttack", warnings), DegToRad),
                FaceToTargetRad = Convert(ReadNumber(clubData, "FaceToTarget", warnings), DegToRad),
                PathRad = Convert(ReadNumber(clubData, "Path", warnings), DegToRad),
                LieRad = Convert(ReadNumber(clubData, "Lie", warnings), DegToRad),
                LoftRad = Convert(ReadNumber(clubData, "Loft", warnings), DegToRad),
                ClosureRateRadPerSec = Convert(ReadNumber(clubData, "ClosureRate", warnings), DegToRad),
                VerticalFaceImpact = ReadNumber(clubData, "VerticalFaceImpact", warnings),
                HorizontalFaceImpact = ReadNumber(clubData, "HorizontalFaceImpact", warnings),
            };

            // A ClubData object with no usable numbers gives no club at all rather than an empty
            // one.
            return club.IsEmpty ? null : club;
        }

        private static DistanceUnit ParseUnits(string units, DistanceUnit defaultUnits, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(units)) return defaultUnits;

            string trimmed = units.Trim();
            // Only the first letter decides, so "yd", "Yards" and "YARDS" all mean yards, and "m"
            // or "Metres" mean meters.
            if (trimmed.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) return DistanceUnit.Yards;
            if (trimmed.StartsWith("M", StringComparison.OrdinalIgnoreCase)) return DistanceUnit.Meters;

            warnings.Add("Unknown Units value '" + units + "'; using " + defaultUnits.ToString() + ".");
            return defaultUnits;
        }

        private static OpenConnectMessage Invalid(string error)
        {
            return new OpenConnectMessage(OpenConnectMessageKind.Invalid) { Error = error };
        }

        // ------------------------------------------------------------
        // Lenient JSON readers: names/casing vary, numbers arrive as
        // strings, and extra fields are expected and ignored.
        // ------------------------------------------------------------

        private static double? Convert(double? value, double factor)
        {
            return value == null ? (double?)null : value.Value * factor;
        }

        private static double ReadOrDefault(JObject obj, string name, double fallback, List<string> warnings)
        {
            double? value = ReadNumber(obj, name, warnings);
            if (value != null) return value.Value;

            warnings.Add(name + " missing; assuming " + fallback.ToString(CultureInfo.InvariantCulture) + ".");
            return fallback;
        }

        private static JToken Find(JObject obj, string name)
        {
            if (obj == null) return null;

            // Names match case-insensitively, so "deviceid" and "DeviceID" both resolve.
            JToken token = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
            // An explicit JSON null is treated the same as a missing field.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            return token;
        }

        private static JObject ReadObject(JObject obj, string name)
        {
            return Find(obj, name) as JObject;
        }

        private static string ReadString(JObject obj, string name)
        {
            JToken token = Find(obj, name);
            // Objects and arrays are not strings; a number or boolean is returned as its JSON
            // text, such as "2" or "true".
            if (token == null || token is JContainer) return null;

            return token.Type == JTokenType.String
                ? (string)token
                : token.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static double? ReadNumber(JObject obj, string name, List<string> warnings)
        {
            JToken token = Find(obj, name);
            if (token == null) return null;

            double value;
            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    value = (double)token;
                    break;
                case JTokenType.String:
                    // Numbers sent as strings are accepted with a dot decimal, for example
                    // "152.3"; "152,3" fails and warns.
                    if (!double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        warnings.Add(name + " is not a number: '" + (string)token + "'.");
                        return null;
                    }
                    break;
                default:
                    warnings.Add(name + " has unexpected type " + token.Type.ToString() + ".");
                    return null;
            }

            // NaN and infinity are rejected so they never reach the spin or speed maths.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                warnings.Add(name + " is not finite.");
                return null;
            }

            return value;
        }

        private static bool? ReadBool(JObject obj, string name, List<string> warnings)
        {
            JToken token = Find(obj, name);
            if (token == null) return null;

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    // Any non-zero integer means true, so 2 is true.
                    return (long)token != 0;
                case JTokenType.String:
                    string text = ((string)token).Trim();
                    if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1") return true;
                    if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0") return false;
                    // A string other than true, false, 1 or 0 falls through to the warning; floats
                    // and other types do as well.
                    break;
            }

            warnings.Add(name + " is not a boolean.");
            return null;
        }
    }
}

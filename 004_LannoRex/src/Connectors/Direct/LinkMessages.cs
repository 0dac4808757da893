/*
 * Converts the link's message classes to and from one-line JSON objects tagged by a "t" field. The
 * three Write overloads and Log build a JObject, leave out optional fields that are absent or
 * empty, round numbers to four decimals through Round, and serialise with Formatting.None so each
 * message stays on one line. TryRead goes the other way for a single line: it switches on "t",
 * fills defaults for missing fields, and returns false with a short error text instead of throwing
 * for blank, non-JSON or unknown input. Number lets the reader accept a value written either as a
 * JSON number or as invariant-culture text.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// The messages the game and its launch-monitor helper exchange.
namespace LannoRex.Connectors.Direct
{
    /// <summary>
    /// One status report. Write always sends State and Detail, Device only when non-empty,
    /// BallDetected only when true and BatteryPercent only when it has a value.
    /// </summary>
    public sealed class LinkStatus
    {
        public DirectLinkState State;
        public string Device;
        public bool BallDetected;
        public int? BatteryPercent;
        public string Detail = String.Empty;
    }

    // What the club was doing at impact, where the launch monitor saw it.
    // Every number is nullable: the monitor's club data is optional.
    public sealed class LinkClub
    {
        public double? SpeedMps;
        public double? PathDeg;
        public double? FaceDeg;
        public double? AttackDeg;
        public double? LoftDeg;
        public double? ImpactToeMm;
        public double? ImpactHighMm;
    }

    /// <summary>
    /// One shot's ball flight. When read back, missing ball numbers become 0 rather than failing;
    /// only CarryMeters stays null when absent.
    /// </summary>
    public sealed class LinkShot
    {
        public int Number;           // the shot in the session; 0 when the device has none
        public double BallSpeedMps;
        public double LaunchDeg;     // vertical, above the horizon
        public double AzimuthDeg;    // horizontal, negative left of target
        public double TotalSpinRpm;
        public double SpinAxisDeg;
        public double? CarryMeters;
        public LinkClub Club;        // it travels with the shot, one line
        public string Raw = String.Empty; // the monitor's own data; diagnostics only
    }

    // What Home Nine knows about the player standing there: which hand, which
    // club, and the distance to the target. It goes across the link to the
    // helper.
    public sealed class LinkPlayer
    {
        public string Handed = "RH"; // RH or LH
        public string Club = "DR";   // Home Nine's own code for it
        public double? DistanceToTargetMeters;
    }

    /// <summary>
    /// One parsed line. Kind says which payload is filled: Status, Shot or Player for those kinds,
    /// or LogLevel and LogText for a log; the other payloads stay null.
    /// </summary>
    public sealed class LinkMessage
    {
        public LinkMessageKind Kind;
        public LinkStatus Status;
        public LinkShot Shot;
        public LinkPlayer Player;
        public string LogLevel = "info";
        public string LogText = String.Empty;
    }

    // JSON lines between Home Nine and the helper: "status", "shot" and "log" on
    // standard output, "player" on standard input.
    public static class LinkMessages
    {
        /// <summary>
        /// State goes out by its enum name, which TryRead parses back with Enum.TryParse. A status
        /// with nothing optional comes out as {"t":"status","state":"Searching","detail":""}.
        /// </summary>
        public static string Write(LinkStatus status)
        {
            var o = new JObject
            {
                ["t"] = "status",
                ["state"] = status.State.ToString(),
                ["detail"] = status.Detail ?? String.Empty,
            };
            if (!String.IsNullOrEmpty(status.Device)) o["device"] = status.Device;
            if (status.BallDetected) o["ball"] = true;
            if (status.BatteryPercent.HasValue) o["battery"] = status.BatteryPercent.Value;
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// The five ball numbers are always written. The "club" object appears only if at least one
        /// club value is present and finite, so a LinkClub with every field null adds no "club"
        /// key.
        /// </summary>
        public static string Write(LinkShot shot)
        {
            var o = new JObject
            {
                ["t"] = "shot",
                ["n"] = shot.Number,
                ["speed"] = Round(shot.BallSpeedMps),
                ["vla"] = Round(shot.LaunchDeg),
                ["hla"] = Round(shot.AzimuthDeg),
                ["spin"] = Round(shot.TotalSpinRpm),
                ["axis"] = Round(shot.SpinAxisDeg),
            };
            if (shot.CarryMeters.HasValue) o["carry"] = Round(shot.CarryMeters.Value);
            if (shot.Club != null)
            {
                var c = new JObject();
                Put(c, "speed", shot.Club.SpeedMps);
                Put(c, "path", shot.Club.PathDeg);
                Put(c, "face", shot.Club.FaceDeg);
                Put(c, "attack", shot.Club.AttackDeg);
                Put(c, "loft", shot.Club.LoftDeg);
                Put(c, "toe", shot.Club.ImpactToeMm);
                Put(c, "high", shot.Club.ImpactHighMm);
                if (c.Count > 0) o["club"] = c;
            }
            if (!String.IsNullOrEmpty(shot.Raw)) o["raw"] = shot.Raw;
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// A null level is written as "info" and null text as an empty string, the same defaults
        /// TryRead applies.
        /// </summary>
        public static string Log(string level, string text)
        {
            return new JObject
            {
                ["t"] = "log",
                ["level"] = level ?? "info",
                ["text"] = text ?? String.Empty,
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Null Handed or Club fall back to "RH" and "DR", the defaults TryRead also uses when it
        /// reads a player line.
        /// </summary>
        public static string Write(LinkPlayer player)
        {
            var o = new JObject
            {
                ["t"] = "player",
                ["handed"] = player.Handed ?? "RH",
                ["club"] = player.Club ?? "DR",
            };
            if (player.DistanceToTargetMeters.HasValue) o["distance"] = Round(player.DistanceToTargetMeters.Value);
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// On false, message is null and error holds the reason; on true, error is null.
        /// </summary>
        public static bool TryRead(string line, out LinkMessage message, out string error)
        {
            message = null;
            error = null;
            if (String.IsNullOrWhiteSpace(line)) { error = "empty line"; return false; }

            JObject o;
            try { o = JObject.Parse(line); }
            catch (JsonException e) { error = "not JSON: " + e.Message; return false; }

            // A line with no "t" gives null here, drops into the default case and is reported as
            // unknown message type ''.
            string t = (string)o["t"];
            switch (t)
            {
                case "status":
                    DirectLinkState state;
                    // A missing "state" or a name that is not a DirectLinkState member fails here;
                    // Enum.TryParse also accepts a numeric string.
                    if (!Enum.TryParse<DirectLinkState>((string)o["state"], out state))
                    {
                        error = "unknown state";
                        return false;
                    }
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Status,
                        Status = new LinkStatus
                        {
                            State = state,
                            Detail = (string)o["detail"] ?? String.Empty,
                            Device = (string)o["device"],
                            BallDetected = (bool?)o["ball"] ?? false,
                            BatteryPercent = (int?)o["battery"],
                        },
                    };
                    return true;
                case "shot":
                    // Missing fields are not an error: a line holding only {"t":"shot"} parses to
                    // shot number 0 with every ball value 0.0.
                    var shot = new LinkShot
                    {
                        Number = (int?)o["n"] ?? 0,
                        BallSpeedMps = Number(o, "speed") ?? 0.0,
                        LaunchDeg = Number(o, "vla") ?? 0.0,
                        AzimuthDeg = Number(o, "hla") ?? 0.0,
                        TotalSpinRpm = Number(o, "spin") ?? 0.0,
                        SpinAxisDeg = Number(o, "axis") ?? 0.0,
                        CarryMeters = Number(o, "carry"),
                        Raw = (string)o["raw"] ?? String.Empty,
                    };
                    // Only a JSON object is taken as club data; any other value leaves Club null.
                    JObject club = o["club"] as JObject;
                    if (club != null)
                    {
                        shot.Club = new LinkClub
                        {
                            SpeedMps = Number(club, "speed"),
                            PathDeg = Number(club, "path"),
                            FaceDeg = Number(club, "face"),
                            AttackDeg = Number(club, "attack"),
                            LoftDeg = Number(club, "loft"),
                            ImpactToeMm = Number(club, "toe"),
                            ImpactHighMm = Number(club, "high"),
                        };
                    }
                    message = new LinkMessage { Kind = LinkMessageKind.Shot, Shot = shot };
                    return true;
                case "log":
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Log,
                        LogLevel = (string)o["level"] ?? "info",
                        LogText = (string)o["text"] ?? String.Empty,
                    };
                    return true;
                case "player":
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Player,
                        Player = new LinkPlayer
                        {
                            Handed = (string)o["handed"] ?? "RH",
                            Club = (string)o["club"] ?? "DR",
                            DistanceToTargetMeters = Number(o, "distance"),
                        },
                    };
                    return true;
                default:
                    error = "unknown message type '" + t + "'";
                    return false;
            }
        }

        /// <summary>
        /// Rounds to four decimals, so 12.345678 becomes 12.3457. A result equal to zero is
        /// returned as 0.0, which turns -0.0 (for example Round(-0.00001)) into positive zero so it
        /// is never written as -0.0.
        /// </summary>
        private static double Round(double value)
        {
            double r = Math.Round(value, 4);
            return r == 0 ? 0.0 : r;
        }

        private static void Put(JObject o, string key, double? value)
        {
            // Null, NaN and infinite values are skipped, since standard JSON cannot hold NaN or
            // infinity.
            if (!value.HasValue || Double.IsNaN(value.Value) || Double.IsInfinity(value.Value)) return;
            o[key] = Round(value.Value);
        }

        // Accepts a JSON number, or a number written as invariant text.
        private static double? Number(JObject o, string key)
        {
            // A missing key or a JSON null both give null.
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) return (double)t;
            double v;
            // Any other token is parsed as invariant text, so "3.5" gives 3.5 and "abc" gives null
            // instead of an error.
            return Double.TryParse((string)t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }
    }
}

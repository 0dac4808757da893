/*
 * Defines the records exchanged with the helper and turns them to and from JSON text. Each Write
 * produces a compact single-line object, so line-at-a-time reading sees one message per line.
 * Optional fields are written only when set and are filled with defaults when read. TryRead parses
 * one line and chooses the record by its "t" tag. It returns false with a reason for an empty
 * line, text that is not JSON, an unknown state or an unknown kind.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.Direct
{
    // One JSON object per line, in each direction, between the game and the helper.
    // Each line carries "t" to say what it is; a line of an unknown kind is passed over.
    public sealed class LinkStatus
    {
        public DirectLinkState State;
        public string Detail = string.Empty;
        public string Device;
        public bool BallDetected;
        /// <summary>
        /// Null when the helper sends no battery reading.
        /// </summary>
        public int? BatteryPercent;
    }

    public sealed class LinkClub
    {
        /// <summary>
        /// Each club value is optional; a missing key stays null.
        /// </summary>
        public double? SpeedMps;
        public double? PathDeg;
        public double? FaceDeg;
        public double? AttackDeg;
        public double? LoftDeg;
        public double? ImpactToeMm;
        public double? ImpactHighMm;
    }

    public sealed class LinkShot
    {
        /// <summary>
        /// When read, missing main values become 0, while carry and club stay null.
        /// </summary>
        public int Number;
        public double BallSpeedMps;
        public double LaunchDeg;
        public double AzimuthDeg;
        public double TotalSpinRpm;
        public double SpinAxisDeg;
        public double? CarryMeters;
        public LinkClub Club;
        /// <summary>
        /// The monitor's own text for the shot, kept for the log.
        /// </summary>
        public string Raw = string.Empty;
    }

    public sealed class LinkPlayer
    {
        public double? DistanceToTargetMeters;
        public string Handed = "RH";
        /// <summary>
        /// These defaults match the ones TryRead fills in for missing keys.
        /// </summary>
        public string Club = "DR";
    }

    /// <summary>
    /// Only the members for Kind are set: Status, Shot or Player, or LogLevel and LogText for a
    /// log.
    /// </summary>
    public sealed class LinkMessage
    {
        public LinkMessageKind Kind;
        public LinkStatus Status;
        public LinkShot Shot;
        public LinkPlayer Player;
        public string LogLevel = "info";
        public string LogText = string.Empty;
    }

    public static class LinkMessages
    {
        public static string Write(LinkStatus status)
        {
            JObject o = new JObject
            {
                ["t"] = "status",
                ["state"] = status.State.ToString(),
                ["detail"] = status.Detail ?? string.Empty
            };

            // Device, ball and battery are written only when set. TryRead reads a missing ball as
            // false and a missing battery as null, so the status reads back the same.
            if (!string.IsNullOrEmpty(status.Device)) o["device"] = status.Device;
            if (status.BallDetected) o["ball"] = true;
            if (status.BatteryPercent != null) o["battery"] = status.BatteryPercent.Value;

            return o.ToString(Formatting.None);
        }

        public static string Write(LinkShot shot)
        {
            // The numbers pass through Round; for example, 67.123456 is written as 67.1235.
            JObject o = new JObject
            {
                ["t"] = "shot",
                ["n"] = shot.Number,
                ["speed"] = Round(shot.BallSpeedMps),
                ["vla"] = Round(shot.LaunchDeg),
                ["hla"] = Round(shot.AzimuthDeg),
                ["spin"] = Round(shot.TotalSpinRpm),
                ["axis"] = Round(shot.SpinAxisDeg)
            };

            if (shot.CarryMeters != null) o["carry"] = Round(shot.CarryMeters.Value);

            if (shot.Club != null)
            {
                JObject c = new JObject();
                // Put leaves out null, NaN and infinite values, so no club field in the JSON holds
                // one.
                Put(c, "speed", shot.Club.SpeedMps);
                Put(c, "path", shot.Club.PathDeg);
                Put(c, "face", shot.Club.FaceDeg);
                Put(c, "attack", shot.Club.AttackDeg);
                Put(c, "loft", shot.Club.LoftDeg);
                Put(c, "toe", shot.Club.ImpactToeMm);
                Put(c, "high", shot.Club.ImpactHighMm);
                // A club with no values is left out rather than sent as {}.
                if (c.Count > 0) o["club"] = c;
            }

            // The monitor's own words, so a log can show what was sent to the game.
            if (!string.IsNullOrEmpty(shot.Raw)) o["raw"] = shot.Raw;

            return o.ToString(Formatting.None);
        }

        public static string Log(string level, string text)
        {
            // A null level is written as info, and null text as empty.
            return new JObject
            {
                ["t"] = "log",
                ["level"] = level ?? "info",
                ["text"] = text ?? string.Empty
            }.ToString(Formatting.None);
        }

        public static string Write(LinkPlayer player)
        {
            JObject o = new JObject
            {
                ["t"] = "player",
                ["handed"] = player.Handed ?? "RH",
                ["club"] = player.Club ?? "DR"
            };

            if (player.DistanceToTargetMeters != null) o["distance"] = Round(player.DistanceToTargetMeters.Value);

            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// message is set only when the result is true. On false, error says why the line was
        /// passed over.
        /// </summary>
        public static bool TryRead(string line, out LinkMessage message, out string error)
        {
            message = null;
            error = null;

            if (string.IsNullOrWhiteSpace(line))
            {
                error = "empty line";
                return false;
            }

            JObject o;
            try
            {
                o = JObject.Parse(line);
            }
            catch (JsonException ex)
            {
                error = "not JSON: " + ex.Message;
                return false;
            }

            // A missing "t" reads as null and falls to the default case.
            string type = (string)o["t"];

            switch (type)
            {
                case "status":
                    DirectLinkState state;
                    // The state must match a DirectLinkState name as Write produces it with
                    // ToString.
                    if (!Enum.TryParse((string)o["state"], out state))
                    {
                        error = "unknown state";
                        return false;
                    }

                    // Only a true "ball" counts; a missing or null flag reads as false.
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Status,
                        Status = new LinkStatus
                        {
                            State = state,
                            Detail = (string)o["detail"] ?? string.Empty,
                            Device = (string)o["device"],
                            BallDetected = (bool?)o["ball"] == true,
                            BatteryPercent = (int?)(o["battery"])
                        }
                    };
                    return true;

                case "shot":
                    // The main values and the shot number default to 0 when absent; carry stays
                    // null.
                    LinkShot shot = new LinkShot
                    {
                        Number = (int?)(o["n"]) ?? 0,
                        BallSpeedMps = Number(o, "speed") ?? 0,
                        LaunchDeg = Number(o, "vla") ?? 0,
                        AzimuthDeg = Number(o, "hla") ?? 0,
                        TotalSpinRpm = Number(o, "spin") ?? 0,
                        SpinAxisDeg = Number(o, "axis") ?? 0,
                        CarryMeters = Number(o, "carry"),
                        Raw = (string)o["raw"] ?? string.Empty
                    };

                    // A "club" value that is not an object is ignored.
                    JObject c = o["club"] as JObject;
                    if (c != null)
                    {
                        shot.Club = new LinkClub
                        {
                            SpeedMps = Number(c, "speed"),
                            PathDeg = Number(c, "path"),
                            FaceDeg = Number(c, "face"),
                            AttackDeg = Number(c, "attack"),
                            LoftDeg = Number(c, "loft"),
                            ImpactToeMm = Number(c, "toe"),
                            ImpactHighMm = Number(c, "high")
                        };
                    }

                    message = new LinkMessage { Kind = LinkMessageKind.Shot, Shot = shot };
                    return true;

                case "log":
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Log,
                        LogLevel = (string)o["level"] ?? "info",
                        LogText = (string)o["text"] ?? string.Empty
                    };
                    return true;

                case "player":
                    // A missing handed or club falls back to "RH" or "DR", as in LinkPlayer.
                    message = new LinkMessage
                    {
                        Kind = LinkMessageKind.Player,
                        Player = new LinkPlayer
                        {
                            Handed = (string)o["handed"] ?? "RH",
                            Club = (string)o["club"] ?? "DR",
                            DistanceToTargetMeters = Number(o, "distance")
                        }
                    };
                    return true;

                default:
                    error = "unknown message type '" + type + "'";
                    return false;
            }
        }

        /// <summary>
        /// Rounds to four decimals and turns negative zero into 0, so a tiny negative value such as
        /// -0.00001 is written as 0, not -0.
        /// </summary>
        private static double Round(double value)
        {
            double rounded = System.Math.Round(value, 4);
            return rounded == 0 ? 0 : rounded;
        }

        private static void Put(JObject o, string key, double? value)
        {
            // Skips null, NaN and infinite values.
            if (value != null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)) o[key] = Round(value.Value);
        }

        /// <summary>
        /// Accepts JSON numbers, or strings parsed with the invariant culture, such as "2.5". A
        /// missing key, a null or an unparseable string gives null.
        /// </summary>
        private static double? Number(JObject o, string key)
        {
            JToken token = o[key];
            if (token == null || token.Type == JTokenType.Null) return null;

            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (double)token;

            double value;
            if (!double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return null;
            return value;
        }
    }
}

/*
 * Encodes and decodes the protobuf messages carried in gsp payloads, for both sides of the
 * exchange: the requests a client sends (subscribe, wake-up, status, shot config), the responses
 * and alerts a device sends, and a decoder that turns these replies back into an R10Event. Every
 * message is nested under one of two top-level fields, 30 for event sharing and 38 for
 * launch-monitor services, built with chained ProtoWriter calls and read back with ProtoReader
 * lookups. Each encoder writes the field path its matching decoder branch reads, so a StateAlert
 * or ShotAlert fed to Decode yields the matching event kind, and RequestKind classifies incoming
 * requests by their field numbers.
 */
using System.Collections.Generic;

namespace LannoRex.Link.R10
{
    // Builds the launch monitor messages that travel inside gsp payloads
    // (smart.SmartEventSharing = 30; smart.SmartLaunchMonitor = 38).
    // R10State, the device's state, is in R10Protocol.cs.

    // A decoded SmartEventSharingMessage: a subscribe exchange, an alert
    // (state change, shot, or error), a service response, or something else.
    // R10EventKind is in R10Protocol.cs.

    public sealed class R10Shot
    {
        /// <summary>
        /// Decode copies ShotId and ShotType from fields 1 and 2 of the metrics message, using 0
        /// when either is absent.
        /// </summary>
        public uint ShotId;
        public int ShotType;

        /// <summary>
        /// DecodeMetrics sets this when the metrics carry a ball message (field 3), and ShotAlert
        /// writes the ball fields only when it is true; a decoded shot leaves any missing ball
        /// float at 0.
        /// </summary>
        public bool HasBall;
        public float LaunchAngle, LaunchDirection, BallSpeed, SpinAxis, TotalSpin;
        public int SpinCalculation;

        /// <summary>
        /// Same rule as HasBall, for the club message at field 4 of the metrics.
        /// </summary>
        public bool HasClub;
        public float ClubHeadSpeed, ClubFace, ClubPath, AttackAngle;
    }

    /// <summary>
    /// Decode fills only the fields that belong to Kind and the rest keep their defaults, so, for
    /// example, State is 0 on a Shot event and means nothing there.
    /// </summary>
    public sealed class R10Event
    {
        public R10EventKind Kind;
        /// <summary>
        /// True for SubscribeResponse when the returned code is 0, but for ShotConfigResponse when
        /// the code is nonzero.
        /// </summary>
        public bool Success;       // subscribe / shot config
        public int Status;         // wake-up
        public R10State State;     // state / status
        public R10Shot Shot;       // shot
        /// <summary>
        /// Filled for Error alerts from fields 1 and 2 of the error message, 0 when absent.
        /// </summary>
        public int ErrorCode, ErrorSeverity;
    }

    public static class R10Proto
    {
        private const int SmartEventSharing = 30;
        private const int SmartLaunchMonitor = 38;
        /// <summary>
        /// Alert type requested in the subscribe list and written into every alert built by Alert.
        /// </summary>
        private const int AlertTypeLaunchMonitor = 8;

        // ---------------------------------------------------------------------
        // requests

        public static byte[] SubscribeRequest()
        {
            // alert id list {AlertTypeLaunchMonitor}
            var ids = new ProtoWriter().Varint(1, AlertTypeLaunchMonitor);
            // Result is {30: {1: {1: {1: 8}}}}: the alert id list sits inside a subscription
            // inside the request at field 1, which is the field RequestKind checks to report
            // subscribe.
            var sub = new ProtoWriter().Message(1, ids);
            var msg = new ProtoWriter().Message(1, sub);
            return new ProtoWriter().Message(SmartEventSharing, msg).ToArray();
        }

        /// <summary>
        /// Wake-up is service field 3 with an empty body; the reply comes back under field 4 (see
        /// WakeUpResponse).
        /// </summary>
        public static byte[] WakeUpRequest()
        {
            // empty request
            return Service(3, new ProtoWriter());
        }

        /// <summary>
        /// Status uses service field 1; its reply comes back under field 2.
        /// </summary>
        public static byte[] StatusRequest()
        {
            return Service(1, new ProtoWriter());
        }

        // SimRequest fields are all optional.
        public static byte[] ShotConfigRequest(float? temperatureC, float? humidity,
            float? altitudeM, float? airDensity, float? teeRangeYards)
        {
            // Omitted arguments write nothing, so an all-null call sends an empty SimRequest under
            // field 11; of these values RequestKind reads back only the tee range (field 5).
            var sim = new ProtoWriter();
            if (temperatureC.HasValue) sim.Float(1, temperatureC.Value);
            if (humidity.HasValue)     sim.Float(2, humidity.Value);
            if (altitudeM.HasValue)    sim.Float(3, altitudeM.Value);
            if (airDensity.HasValue)   sim.Float(4, airDensity.Value);
            if (teeRangeYards.HasValue) sim.Float(5, teeRangeYards.Value);
            return Service(11, sim);
        }

        /// <summary>
        /// Wraps a request or response body as {38: {field: body}}, the shape Decode and
        /// RequestKind look for under SmartLaunchMonitor.
        /// </summary>
        private static byte[] Service(int field, ProtoWriter request)
        {
            var svc = new ProtoWriter().Message(field, request);
            return new ProtoWriter().Message(SmartLaunchMonitor, svc).ToArray();
        }

        // ---------------------------------------------------------------------
        // decode

        public static R10Event Decode(byte[] protobuf)
        {
            // Branches are tried in a fixed order: event sharing before launch monitor, and within
            // each, the first sub-message found wins. A payload with neither top-level field is
            // Unknown, while one with a top-level field but no recognised sub-message is Other.
            var top = ProtoReader.Fields(protobuf);

            var sharing = ProtoReader.Message(top, SmartEventSharing);
            if (sharing != null)
            {
                var resp = ProtoReader.Message(sharing, 2);
                if (resp != null)
                {
                    var item = ProtoReader.Message(resp, 1);
                    // A missing item leaves code null, which is not equal to 0, so an empty
                    // subscribe response decodes as failure.
                    ulong? code = item != null ? ProtoReader.Varint(item, 1) : null;
                    return new R10Event { Kind = R10EventKind.SubscribeResponse,
                                          Success = code == 0 };
                }
                var notification = ProtoReader.Message(sharing, 3);
                if (notification != null) return DecodeAlert(notification);
                return new R10Event { Kind = R10EventKind.Other };
            }

            var launch = ProtoReader.Message(top, SmartLaunchMonitor);
            if (launch != null)
            {
                var wakeData = ProtoReader.Message(launch, 4);
                // A missing status varint decodes as 0.
                if (wakeData != null)
                    return new R10Event { Kind = R10EventKind.WakeUpResponse,
                                          Status = (int)(ProtoReader.Varint(wakeData, 1) ?? 0) };
                var shotConfig = ProtoReader.Message(launch, 12);
                if (shotConfig != null)
                    return new R10Event { Kind = R10EventKind.ShotConfigResponse,
                                          Success = (ProtoReader.Varint(shotConfig, 1) ?? 0) != 0 };
                var statusResp = ProtoReader.Message(launch, 2);
                if (statusResp != null)
                {
                    var state = ProtoReader.Message(statusResp, 1);
                    ulong? s = state != null ? ProtoReader.Varint(state, 1) : null;
                    // Only values 0 to 5 are cast to R10State; a larger or missing value falls
                    // through to Other instead of producing an out-of-range enum.
                    if (s.HasValue && s.Value <= 5)
                        return new R10Event { Kind = R10EventKind.StatusResponse,
                                              State = (R10State)s.Value };
                }
                return new R10Event { Kind = R10EventKind.Other };
            }

            return new R10Event { Kind = R10EventKind.Unknown };
        }

        /// <summary>
        /// Reads the launch-monitor details at field 1001 of an alert and checks shot (2), then
        /// state (1), then error (3), so details carrying several of these report only the first in
        /// that order.
        /// </summary>
        private static R10Event DecodeAlert(List<ProtoField> notification)
        {
            var alert = ProtoReader.Message(notification, 1001);   // launch_monitor_details
            if (alert == null) return new R10Event { Kind = R10EventKind.Other };

            var shot = ProtoReader.Message(alert, 2);
            if (shot != null) return new R10Event { Kind = R10EventKind.Shot, Shot = DecodeMetrics(shot) };

            var state = ProtoReader.Message(alert, 1);
            if (state != null)
            {
                // Unlike the status path in Decode, a missing varint here becomes 0 and still
                // yields a StateChange; a value above 5 skips on to the error check.
                ulong s = ProtoReader.Varint(state, 1) ?? 0;
                if (s <= 5) return new R10Event { Kind = R10EventKind.StateChange, State = (R10State)s };
            }

            var err = ProtoReader.Message(alert, 3);
            if (err != null) return new R10Event { Kind = R10EventKind.Error,
                                                   ErrorCode = (int)(ProtoReader.Varint(err, 1) ?? 0),
                                                   ErrorSeverity = (int)(ProtoReader.Varint(err, 2) ?? 0) };

            return new R10Event { Kind = R10EventKind.Other };
        }

        /// <summary>
        /// Missing numbers default to 0, and HasBall and HasClub tell a present sub-message whose
        /// values are zero apart from an absent one.
        /// </summary>
        private static R10Shot DecodeMetrics(List<ProtoField> m)
        {
            var shot = new R10Shot
            {
                ShotId = (uint)(ProtoReader.Varint(m, 1) ?? 0),
                ShotType = (int)(ProtoReader.Varint(m, 2) ?? 0),
            };
            var ball = ProtoReader.Message(m, 3);
            if (ball != null)
            {
                shot.HasBall = true;
                shot.LaunchAngle = ProtoReader.Float(ball, 1) ?? 0;
                shot.LaunchDirection = ProtoReader.Float(ball, 2) ?? 0;
                shot.BallSpeed = ProtoReader.Float(ball, 3) ?? 0;
                shot.SpinAxis = ProtoReader.Float(ball, 4) ?? 0;
                shot.TotalSpin = ProtoReader.Float(ball, 5) ?? 0;
                // Spin calculation is a varint at field 6 of the ball message, unlike the floats
                // in fields 1 to 5.
                shot.SpinCalculation = (int)(ProtoReader.Varint(ball, 6) ?? 0);
            }
            var club = ProtoReader.Message(m, 4);
            if (club != null)
            {
                shot.HasClub = true;
                shot.ClubHeadSpeed = ProtoReader.Float(club, 1) ?? 0;
                shot.ClubFace = ProtoReader.Float(club, 2) ?? 0;
                shot.ClubPath = ProtoReader.Float(club, 3) ?? 0;
                shot.AttackAngle = ProtoReader.Float(club, 4) ?? 0;
            }
            return shot;
        }

        // ---------------------------------------------------------------------
        // encode the alerts the device sends

        public static byte[] StateAlert(R10State state)
        {
            // Produces {30: {3: {1: 8, 1001: {1: {1: state}}}}}, which DecodeAlert reads back as a
            // StateChange when state is 0 to 5.
            var s = new ProtoWriter().Varint(1, (ulong)state);                  // state = 1
            return Alert(new ProtoWriter().Message(1, s));
        }

        public static byte[] ShotAlert(R10Shot shot)
        {
            // Field numbers match those DecodeMetrics reads, and a group whose flag is false is
            // left out entirely, so it decodes with HasBall or HasClub false.
            var metrics = new ProtoWriter()
                .Varint(1, shot.ShotId)
                .Varint(2, (ulong)shot.ShotType);
            if (shot.HasBall)
            {
                var ball = new ProtoWriter()
                    .Float(1, shot.LaunchAngle).Float(2, shot.LaunchDirection)
                    .Float(3, shot.BallSpeed).Float(4, shot.SpinAxis).Float(5, shot.TotalSpin)
                    .Varint(6, (ulong)shot.SpinCalculation);
                metrics.Message(3, ball);
            }
            if (shot.HasClub)
            {
                var club = new ProtoWriter()
                    .Float(1, shot.ClubHeadSpeed).Float(2, shot.ClubFace)
                    .Float(3, shot.ClubPath).Float(4, shot.AttackAngle);
                metrics.Message(4, club);
            }
            return Alert(new ProtoWriter().Message(2, metrics));
        }

        public static byte[] SubscribeResponse(bool success)
        {
            // status 0 on success, 1 otherwise
            var status = new ProtoWriter().Varint(1, success ? (ulong)0 : 1);
            // Nested as {30: {2: {1: {1: status}}}}, which is the path Decode reads: sharing field
            // 2, item field 1, varint 1.
            var item = new ProtoWriter().Message(1, status);
            var resp = new ProtoWriter().Message(2, item);
            return new ProtoWriter().Message(SmartEventSharing, resp).ToArray();
        }

        // ---------------------------------------------------------------------
        // encode the remaining service responses

        public static byte[] WakeUpResponse(int status)
        {
            // Reply to WakeUpRequest, under service field 4 with the status at field 1.
            return Service(4, new ProtoWriter().Varint(1, (ulong)status));
        }

        public static byte[] ShotConfigResponse(bool success)
        {
            // Writes 1 for true and 0 for false, the sense Decode uses for ShotConfigResponse.
            return Service(12, new ProtoWriter().Varint(1, success ? (ulong)1 : 0));
        }

        public static byte[] StatusResponse(R10State state)
        {
            var result = new ProtoWriter().Varint(1, (ulong)state);
            // The state sits one level deeper than the wake-up status: {38: {2: {1: {1: state}}}}.
            return Service(2, new ProtoWriter().Message(1, result));
        }

        // ---------------------------------------------------------------------
        // peek services out of a request without deciding to answer it

        public static string RequestKind(byte[] protobuf, out float? teeRangeYards)
        {
            // Request field numbers (1 for subscribe and status, 3 for wake, 11 for shot config)
            // differ from the ones the responses here use, so none of those replies is classified
            // as a request. The out value is set only for shot config, and is still null there
            // when field 5 is absent.
            teeRangeYards = null;
            var top = ProtoReader.Fields(protobuf);
            var sharing = ProtoReader.Message(top, SmartEventSharing);
            if (sharing != null && ProtoReader.Message(sharing, 1) != null) return "subscribe";
            var launch = ProtoReader.Message(top, SmartLaunchMonitor);
            if (launch == null) return null;
            if (ProtoReader.Message(launch, 3) != null) return "wake";
            if (ProtoReader.Message(launch, 1) != null) return "status";
            var sim = ProtoReader.Message(launch, 11);
            if (sim != null) { teeRangeYards = ProtoReader.Float(sim, 5); return "shotconfig"; }
            return null;
        }

        /// <summary>
        /// Shared wrapper for device alerts: alert type 8 and the details at 1001, inside alert
        /// information field 3 under event sharing, which is the path Decode follows into
        /// DecodeAlert.
        /// </summary>
        private static byte[] Alert(ProtoWriter details)
        {
            var info = new ProtoWriter().Varint(1, AlertTypeLaunchMonitor)      // alert_type = 1
                                      .Message(1001, details);                  // launch_monitor_details = 1001
            var evt = new ProtoWriter().Message(3, info);                       // alert_information = 3
            return new ProtoWriter().Message(SmartEventSharing, evt).ToArray();
        }
    }
}

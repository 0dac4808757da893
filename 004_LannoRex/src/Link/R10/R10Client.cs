/*
 * Runs a connection to the Approach R10 as a phase machine: Start sends the registration, Receive
 * takes the registration reply and afterwards strips the handle byte from each chunk, joins the
 * bytes into GFDI frames and dispatches them by message type, and Tick handles timeouts, retries
 * and waking the device again. Protobuf frames are decoded into R10 events that advance the phase
 * and update the device state. Shots are dropped as duplicates if their id was already seen in the
 * last minute, then converted and raised through Shot. Times come from the caller's own clock, and
 * Start must come before Receive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LannoRex.Connectors.Direct;

namespace LannoRex.Link.R10;

/// <summary>
/// Drives the Approach R10 from registration on the link through the GFDI hello, the alert subscription
/// and waking it, then reads the shots it reports.
/// </summary>
/// <remarks>
/// This does not open a connection of its own. It is handed a place to write bytes and is fed whatever
/// arrives, so it runs the same against anything that supplies those.
/// </remarks>
public sealed class R10Client : ILinkDevice
{
    /// <summary>How long the registration may take before it is given up on.</summary>
    private const double RegisterTimeout = 5.0;

    /// <summary>How long the hello is held open for; past it the link carries on to where it was going.</summary>
    private const double HandshakeGrace = 4.0;

    /// <summary>How long a message stands without an answer before it is asked again.</summary>
    private const double RequestTimeout = 5.0;
    /// <summary>
    /// Counts every send, including the first, so three sends go unanswered before the link fails.
    /// </summary>
    private const int RequestTries = 3;

    /// <summary>How often the device is put back in ready mode; it sleeps on its own.</summary>
    private const double WakeInterval = 5.0;

    /// <summary>How long a shot's number is remembered, so a repeated report is sent only once.</summary>
    private const double ShotMemory = 60.0;

    /// <summary>
    /// Used only to turn the ball distance into yards, for example 2.0 m / 0.9144 = 2.187 yards.
    /// </summary>
    private const double MetersPerYard = 0.9144;

    /// <summary>
    /// GFDI message types, compared with frame.Type in Dispatch and with the acknowledged type in
    /// ReadAck; the configuration type is both answered and sent.
    /// </summary>
    private const ushort MsgResponse = 5000;
    private const ushort MsgDeviceSettings = 5011;
    private const ushort MsgPairingResponse = 5012;
    private const ushort MsgDeviceInformation = 5024;
    private const ushort MsgProtobuf = 5043;
    private const ushort MsgProtobufResponse = 5044;
    private const ushort MsgConfiguration = 5050;

    /// <summary>
    /// Phases run in this order, except that the hello can skip from Handshake straight to
    /// Subscribing; Idle holds only before Start.
    /// </summary>
    private enum Phase
    {
        Idle,
        Registering,
        Handshake,
        WaitConfigAck,
        Subscribing,
        WakingUp,
        Active,
    }

    private readonly Action<byte[]> _write;
    /// <summary>
    /// Used only for the registration request; every other write goes through _write with the
    /// handle in front.
    /// </summary>
    private readonly Action<byte[]> _writeRegister;
    private readonly double? _distanceMeters;
    private readonly float? _temperatureC;
    private readonly float? _altitudeM;
    /// <summary>
    /// Decides whether acknowledgements carry host payloads, and whether the host sends its own
    /// configuration and waits for that to be acknowledged before subscribing.
    /// </summary>
    private readonly bool _fullHello;

    /// <summary>
    /// Holds bytes across Receive calls until a whole frame has arrived.
    /// </summary>
    private readonly R10StreamBuffer _stream = new();
    /// <summary>
    /// Each entry is a shot id and the time it was first seen, pruned by ShotMemory.
    /// </summary>
    private readonly List<KeyValuePair<uint, double>> _recentShots = new();

    private Phase _phase;
    /// <summary>
    /// Zero until registration succeeds; it is the first byte of every chunk, both in and out.
    /// </summary>
    private byte _handle;
    /// <summary>
    /// Set by Start and Enter, and read only by the registration and hello timeouts.
    /// </summary>
    private double _phaseSince;
    private double _requestSentAt;
    private int _requestTries;
    /// <summary>
    /// Starts at negative infinity so the first standby check in Tick or SetState passes at once.
    /// </summary>
    private double _lastWake = double.NegativeInfinity;
    /// <summary>
    /// Null until the first state report; a wake response uses that to show the "Waking" status.
    /// </summary>
    private R10State? _state;
    /// <summary>
    /// Each protobuf send takes the next id, resends included, and the value wraps at the ushort
    /// limit.
    /// </summary>
    private ushort _nextRequestId = 1;
    private bool _configSent;
    /// <summary>
    /// Counts only shots with a ball, so the first reported shot is number 1.
    /// </summary>
    private int _shots;
    private string _deviceName = "Approach R10";

    /// <param name="write">Puts bytes on the channel the R10 is on, up to twenty at a time.</param>
    /// <param name="writeRegister">Sends the registration for that channel.</param>
    /// <param name="distanceMeters">The distance to the ball, sent to the R10 once it is awake; absent keeps the R10's own.</param>
    public R10Client(Action<byte[]> write, Action<byte[]> writeRegister,
        double? distanceMeters = null, float? temperatureC = null, float? altitudeM = null,
        bool fullHello = false)
    {
        _write = write ?? throw new ArgumentNullException(nameof(write));
        _writeRegister = writeRegister ?? throw new ArgumentNullException(nameof(writeRegister));
        _distanceMeters = distanceMeters;
        _fullHello = fullHello;
        _temperatureC = temperatureC;
        _altitudeM = altitudeM;
        // The status starts in setup with the default device name, before anything has been heard
        // from the device.
        Status = new LinkStatus
        {
            State = DirectLinkState.SettingUp,
            Detail = "Connected to the R10. Setting it up.",
            Device = "Garmin " + _deviceName,
        };
    }

    public LinkStatus Status { get; private set; }

    /// <summary>The reason the connection was given up on; null while it has not.</summary>
    public string? Failure { get; private set; }

    public event Action<LinkShot>? Shot;

    /// <summary>Level and text of each log line.</summary>
    public event Action<string, string>? Log;
    public event Action? StatusChanged;

    /// <summary>Opens the conversation, which the R10 will not answer until it has been told to.</summary>
    public void Start(double now)
    {
        // Start does not clear other fields, so it belongs to a freshly built client.
        _phase = Phase.Registering;
        _phaseSince = now;
        _writeRegister(R10Wire.Register(1));
        Say("debug", "Sent the MultiLink register request.");
    }

    /// <summary>Hands over whatever arrived from the channel; half a message waits for the next piece.</summary>
    public void Receive(byte[] data, double now)
    {
        // Once Failure is set, all later input is ignored.
        if (data is null || data.Length == 0 || Failure is not null) { return; }

        if (_phase == Phase.Registering)
        {
            // A negative handle means the data was not a registration reply; it then falls through
            // to the handle check below unless the status signals a refusal.
            int handle = R10Wire.RegisteredHandle(data, out int status);
            if (handle >= 0)
            {
                _handle = (byte)handle;
                // This first write on the new handle goes through _write and is not chunked or
                // framed.
                _write(new byte[] { _handle, 0 });
                Enter(Phase.Handshake, now);
                Say("debug", "Registered with handle " + _handle + ".");
                return;
            }
            if (status > 0)
            {
                Fail("The R10 refused the link (status " + status + "). Turn it off and on, then try again.");
                return;
            }
        }
        // Before registration _handle is zero, so only chunks starting with zero get past this
        // check.
        if (data[0] != _handle) { return; } // some other guest talking on the same link

        // The handle byte is left out, so the stream sees only frame bytes.
        _stream.Add(data, 1, data.Length - 1);
        // A Fail raised by a frame stops the loop; bytes still queued stay in the buffer and are
        // never read. A null packet means a frame was found but did not decode.
        while (Failure is null && _stream.TryNext(out byte[]? packet))
        {
            if (packet is null)
            {
                Say("debug", "Passed over a frame that did not decode.");
                continue;
            }
            if (!R10Wire.TryParse(packet, out GfdiFrame frame, out string why))
            {
                Say("debug", "Passed over a frame: " + why + ".");
                continue;
            }
            Dispatch(frame, now);
        }
    }

    /// <summary>Asks again for what has not been answered, and gives up on what cannot be answered at all.</summary>
    public void Tick(double now)
    {
        if (Failure is not null) { return; }

        switch (_phase)
        {
            case Phase.Registering:
                // The check is strict: with Start at 10.0, a Tick at 15.0 still waits and one at
                // 15.1 fails.
                if (now - _phaseSince > RegisterTimeout)
                {
                    Fail("The R10 did not answer. Turn it off and on, then try again.");
                }
                break;

            case Phase.Handshake:
            case Phase.WaitConfigAck:
                // A hello that does not finish in time is not waited on any longer.
                if (now - _phaseSince > HandshakeGrace)
                {
                    Say("info", "The R10's hello did not finish; subscribing anyway.");
                    // Subscribe moves the phase to Subscribing, so this fires at most once per
                    // hello.
                    Subscribe(now);
                }
                break;

            case Phase.Subscribing:
            case Phase.WakingUp:
                if (now - _requestSentAt > RequestTimeout)
                {
                    // Retries resend with a fresh _requestSentAt; the third unanswered send ends
                    // the link.
                    if (_requestTries >= RequestTries)
                    {
                        Fail("The R10 stopped answering while it was being set up.");
                        return;
                    }
                    Say("info", "No answer from the R10; asking again.");
                    if (_phase == Phase.Subscribing) { SendSubscribe(now); } else { SendWake(now); }
                }
                break;

            case Phase.Active:
                // It sleeps on its own, so it is woken again while in standby.
                if (_state is R10State.Standby && now - _lastWake > WakeInterval)
                {
                    SendWake(now);
                }
                break;
        }
    }

    /// <summary>
    /// The R10 takes no player settings, so this does nothing.
    /// </summary>
    public void SetPlayer(LinkPlayer player, double now) { }

    private void Dispatch(GfdiFrame frame, double now)
    {
        switch (frame.Type)
        {
            case MsgDeviceInformation:
                ReadDeviceInformation(frame.Payload);
                // With the full hello, the answer carries the host's own information.
                Acknowledge(frame, _fullHello ? HostInformation() : null);
                break;

            case MsgDeviceSettings:
            case MsgPairingResponse:
                Acknowledge(frame, _fullHello ? new byte[] { 0 } : null);
                break;

            // Every configuration message is acknowledged, but only during Handshake does it move
            // the hello on: the full hello sends the host configuration and waits for its ack,
            // otherwise the client subscribes at once.
            case MsgConfiguration:
                Acknowledge(frame);
                if (_phase == Phase.Handshake)
                {
                    if (_fullHello)
                    {
                        SendFrame(R10Wire.Frame(MsgConfiguration, HostCapabilities()));
                        Enter(Phase.WaitConfigAck, now);
                    }
                    else { Subscribe(now); }
                }
                break;

            case MsgResponse:
                ReadAck(frame.Payload, now);
                break;

            case MsgProtobuf:
            case MsgProtobufResponse:
                // The acknowledgement echoes the request id even when no protobuf could be taken
                // from the payload.
                byte[]? protobuf = R10Wire.ProtobufFrom(frame.Payload, out ushort requestId);
                // Every protobuf frame is acknowledged, whatever it carries.
                Acknowledge(frame, R10Wire.ProtobufAckPayload(requestId));
                if (protobuf is not null)
                {
                    Handle(R10Proto.Decode(protobuf), now);
                }
                break;

            default:
                Say("debug", "Passed over GFDI message " + frame.Type + ".");
                break;
        }
    }

    private void Acknowledge(GfdiFrame frame, byte[]? payload = null)
    {
        // A frame that carries a transaction gets the compressed acknowledgement with that
        // transaction byte; both forms report status 0.
        if (frame.Transaction.HasValue)
        {
            SendFrame(R10Wire.CompressedAckFrame(frame.Type, (byte)frame.Transaction.Value, 0, payload));
        }
        else
        {
            SendFrame(R10Wire.AckFrame(frame.Type, 0, payload));
        }
    }

    private void ReadAck(byte[]? payload, double now)
    {
        if (payload is null || payload.Length < 3) { return; }
        // Little-endian message type, then a status byte. For example, BA 13 00 gives 0x13BA =
        // 5050, the configuration type, with status 0. A refusal is only logged and does not stop
        // the hello from moving on.
        int acknowledged = payload[0] | (payload[1] << 8);
        byte status = payload[2];
        if (status != 0)
        {
            Say("warn", "The R10 refused message " + acknowledged + " (status " + status + ").");
        }
        if (acknowledged == MsgConfiguration && _phase == Phase.WaitConfigAck)
        {
            Subscribe(now);
        }
    }

    private void ReadDeviceInformation(byte[]? payload)
    {
        // The software version sits at bytes 8 and 9, the name is length-prefixed from byte 12.
        if (payload is null || payload.Length < 12) { return; }

        // For example, bytes 8 and 9 of 2C 01 give 300, logged as software 3.00. A name that is
        // missing, runs past the end or is blank keeps the old name.
        int pos = 12;
        string? name = LengthPrefixed(payload, ref pos);
        int version = payload[8] | (payload[9] << 8);
        if (!string.IsNullOrWhiteSpace(name)) { _deviceName = name!.Trim(); }
        Say("info", "Connected to " + _deviceName + ", software " + (version / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + ".");
        // State and detail stay the same, so this raises StatusChanged only if the device name
        // changed.
        SetStatus(Status.State, Status.Detail);
    }

    private void Handle(R10Event e, double now)
    {
        switch (e.Kind)
        {
            case R10EventKind.SubscribeResponse:
                // A refused subscription is not fatal; waking goes ahead all the same, with the
                // retry count reset.
                if (!e.Success)
                {
                    Say("warn", "The R10 did not confirm the alert subscription; carrying on.");
                }
                if (_phase == Phase.Subscribing)
                {
                    _phase = Phase.WakingUp;
                    _requestTries = 0;
                    SendWake(now);
                }
                break;

            case R10EventKind.WakeUpResponse:
                // Wake responses also arrive from later rewakes while Active; only the first one,
                // in WakingUp, sends the shot configuration and a status request.
                if (_phase == Phase.WakingUp)
                {
                    _phase = Phase.Active;
                    Say("info", "The R10 is awake (status " + e.Status + ").");
                    SendShotConfig();
                    Send(R10Proto.StatusRequest());
                }
                if (e.Status == 1) { SetState(R10State.Waiting, now); }
                else if (_state is null) { SetStatus(DirectLinkState.SettingUp, "Waking the R10."); }
                break;

            case R10EventKind.StatusResponse:
            case R10EventKind.StateChange:
                SetState(e.State, now);
                break;

            case R10EventKind.Shot:
                TakeShot(e.Shot, now);
                break;

            case R10EventKind.Error:
                Say("warn", "The R10 reported " + ErrorText(e.ErrorCode) + " (severity " + e.ErrorSeverity + ").");
                // Severity zero is only logged; anything higher replaces the status detail.
                if (e.ErrorSeverity > 0)
                {
                    SetStatus(DirectLinkState.SettingUp, ErrorDetail(e.ErrorCode));
                }
                break;

            case R10EventKind.ShotConfigResponse:
                Say("info", e.Success ? "The R10 took the distance to the ball." : "The R10 did not take the distance to the ball.");
                break;
        }
    }

    private void SetState(R10State state, double now)
    {
        bool changed = _state != state;
        _state = state;
        // Repeating the current state changes nothing, not even the Standby rewake.
        if (!changed) { return; }
        Say("debug", "The R10 is now " + state + ".");
        switch (state)
        {
            case R10State.Waiting:
                SetStatus(DirectLinkState.Ready, "The R10 is ready.");
                break;
            case R10State.Recording:
            case R10State.Processing:
                SetStatus(DirectLinkState.Busy, "The R10 is reading the shot.");
                break;
            case R10State.InterferenceTest:
                SetStatus(DirectLinkState.SettingUp, "The R10 is checking for interference.");
                break;
            case R10State.Error:
                SetStatus(DirectLinkState.SettingUp, "The R10 reported a problem. Check that it sits level and faces the target.");
                break;
            case R10State.Standby:
                SetStatus(DirectLinkState.SettingUp, "The R10 went to sleep. Waking it.");
                // Waits until more than one time unit has passed since the last wake, so a Standby
                // report soon after a wake sends no second one.
                if (_phase == Phase.Active && now - _lastWake > 1.0)
                {
                    SendWake(now);
                }
                break;
        }
    }

    private void TakeShot(R10Shot shot, double now)
    {
        // Pruning comes first and the time is kept from the first sighting. For example, id 7 seen
        // at 100 is dropped again at 130, but at 161 it has been pruned and counts as new.
        _recentShots.RemoveAll(s => now - s.Value > ShotMemory);
        foreach (KeyValuePair<uint, double> recent in _recentShots)
        {
            if (recent.Key == shot.ShotId)
            {
                Say("debug", "Passed over shot " + shot.ShotId + ", sent again.");
                return;
            }
        }
        _recentShots.Add(new KeyValuePair<uint, double>(shot.ShotId, now));

        string raw = Raw(shot);
        // Swings with no ball or under 1 m/s are still remembered as seen, but they get no number
        // and raise no event.
        if (!shot.HasBall || shot.BallSpeed < 1f)
        {
            Say("info", "The R10 measured a swing with no ball (" + raw + ").");
            return;
        }

        LinkShot found = ToLinkShot(shot, ++_shots);
        Say("info", "Shot " + found.Number + ": " + raw + ".");
        Shot?.Invoke(found);
    }

    /// <remarks>
    /// The spin axis has its sign flipped here and nothing else does; the launch direction is taken as it comes.
    /// </remarks>
    public static LinkShot ToLinkShot(R10Shot shot, int number)
    {
        // Only the spin axis is negated, so 5.5 becomes -5.5; the other values pass through
        // unchanged.
        var converted = new LinkShot
        {
            Number = number,
            BallSpeedMps = shot.BallSpeed,
            LaunchDeg = shot.LaunchAngle,
            AzimuthDeg = shot.LaunchDirection,
            TotalSpinRpm = shot.TotalSpin,
            SpinAxisDeg = -shot.SpinAxis,
            Raw = Raw(shot),
        };
        if (shot.HasClub)
        {
            converted.Club = new LinkClub
            {
                SpeedMps = Positive(shot.ClubHeadSpeed),
                PathDeg = shot.ClubPath,
                FaceDeg = shot.ClubFace,
                AttackDeg = shot.AttackAngle,
            };
        }
        return converted;
    }

    private static string Raw(R10Shot s)
    {
        var sb = new StringBuilder();
        sb.Append("R10 id=").Append(s.ShotId).Append(" type=").Append(s.ShotType);
        if (s.HasBall)
        {
            sb.Append(" ball=").Append(F(s.BallSpeed)).Append("m/s vla=").Append(F(s.LaunchAngle))
                .Append(" hla=").Append(F(s.LaunchDirection))
                .Append(" axis=").Append(F(s.SpinAxis)).Append(" spin=").Append(F(s.TotalSpin))
                .Append(" calc=").Append(s.SpinCalculation);
        }
        if (s.HasClub)
        {
            sb.Append(" club=").Append(F(s.ClubHeadSpeed)).Append("m/s face=").Append(F(s.ClubFace))
                .Append(" path=").Append(F(s.ClubPath)).Append(" attack=").Append(F(s.AttackAngle));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Resets the count for a new request; retries go straight to SendSubscribe so the count keeps
    /// rising.
    /// </summary>
    private void Subscribe(double now)
    {
        _phase = Phase.Subscribing;
        _requestTries = 0;
        SendSubscribe(now);
    }

    private void SendSubscribe(double now)
    {
        _requestSentAt = now;
        _requestTries++;
        Send(R10Proto.SubscribeRequest());
        SetStatus(DirectLinkState.SettingUp, "Connected to the R10. Setting it up.");
    }

    private void SendWake(double now)
    {
        _requestSentAt = now;
        // Wakes sent while Active also raise the count, but it is checked only while subscribing
        // or waking, and entering WakingUp resets it.
        _requestTries++;
        _lastWake = now;
        Send(R10Proto.WakeUpRequest());
    }

    private void SendShotConfig()
    {
        // Sent once per client, and only when at least one of the three settings was given. For
        // example, 10.0 m becomes 10.936 yards, logged as "10.9".
        if (_configSent || (_distanceMeters is null && _temperatureC is null && _altitudeM is null)) { return; }
        _configSent = true;
        float? yards = _distanceMeters is null ? null : (float)(_distanceMeters.Value / MetersPerYard);
        if (yards.HasValue)
        {
            Say("info", "Telling the R10 the ball is " + yards.Value.ToString("0.0", CultureInfo.InvariantCulture) + " yards away (its tee range).");
        }
        Send(R10Proto.ShotConfigRequest(_temperatureC, null, _altitudeM, null, yards));
    }

    private void Send(byte[] protobuf)
    {
        ushort requestId = _nextRequestId++;
        SendFrame(R10Wire.Frame(MsgProtobuf, R10Wire.ProtobufPayload(requestId, protobuf)));
    }

    private void SendFrame(byte[] frame)
    {
        // The frame is wrapped once and then split, each chunk carrying the handle so the device
        // can tell the sender apart.
        foreach (byte[] chunk in R10Wire.Chunks(R10Wire.Wrap(frame), _handle, R10Wire.ChunkSize))
        {
            _write(chunk);
        }
    }

    private static byte[] HostInformation()
    {
        // Software 1.00 where the device information carries its version, then the host's names, each length-prefixed.
        var bytes = new List<byte> { 0x96, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x64, 0, 0xFF, 0xFF };
        foreach (string text in new[] { "Home Nine", "Windows", "Desktop" })
        {
            byte[] ascii = Encoding.ASCII.GetBytes(text);
            bytes.Add((byte)ascii.Length);
            bytes.AddRange(ascii);
        }
        bytes.Add(1);
        return bytes.ToArray();
    }

    private static byte[] HostCapabilities()
    {
        var bytes = new byte[14];
        // The first byte counts the thirteen bytes that follow it.
        bytes[0] = 0x0D;          // length
        bytes[4] = 0x40;
        return bytes;
    }

    private void Enter(Phase phase, double now)
    {
        _phase = phase;
        _phaseSince = now;
    }

    private void SetStatus(DirectLinkState state, string detail)
    {
        var next = new LinkStatus { State = state, Detail = detail, Device = "Garmin " + _deviceName };
        // StatusChanged fires only when state, detail or device actually differ.
        if (Status.State == next.State && Status.Detail == next.Detail && Status.Device == next.Device)
        {
            return;
        }
        Status = next;
        StatusChanged?.Invoke();
    }

    private void Fail(string reason)
    {
        // Failure is set and logged but the status is left as it was; Receive and Tick then do
        // nothing.
        Failure = reason;
        Say("warn", reason);
    }

    private void Say(string level, string text) => Log?.Invoke(level, text);

    private static string? LengthPrefixed(byte[] b, ref int pos)
    {
        if (pos >= b.Length) { return null; }
        // A one-byte length and UTF-8 text. A length that runs past the end returns null and
        // leaves pos just after the length byte.
        int length = b[pos++];
        if (pos + length > b.Length) { return null; }
        string text = Encoding.UTF8.GetString(b, pos, length);
        pos += length;
        return text;
    }

    /// <summary>
    /// Codes 1 to 3 have names; any other code is shown as its number.
    /// </summary>
    private static string ErrorText(int code) => code switch
    {
        1 => "overheating",
        2 => "radar saturation",
        3 => "a tilted platform",
        _ => "error " + code,
    };

    private static string ErrorDetail(int code) => code switch
    {
        1 => "The R10 is too hot. Let it cool down.",
        2 => "The R10's radar is swamped. Move it away from metal and other radar.",
        3 => "The R10 is not level. Set it flat and facing the target.",
        _ => "The R10 reported a problem. Check that it sits level and faces the target.",
    };

    private static double? Positive(float v) => v > 0f ? v : null;

    /// <summary>
    /// Up to two decimals in invariant culture, so 3.14159 gives "3.14" and 2.0 gives "2".
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

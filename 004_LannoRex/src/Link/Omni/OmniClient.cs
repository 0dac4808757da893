using System.Globalization;
using LannoRex.Connectors.Direct;

namespace LannoRex.Link.Omni;

/// <summary>
/// Drives the Omni: asks what it is, tells it the player in hand, keeps it talking with a heartbeat,
/// and reads the shots it reports.
/// </summary>
/// <remarks>
/// Like R10Client, this opens no connection of its own: it is handed a place to write and fed each
/// notification.
/// </remarks>
public sealed class OmniClient : ILinkDevice
{
    /// <summary>How often the Omni is asked whether it is still there.</summary>
    private const double HeartbeatInterval = 2.0;

    /// <summary>How long the Omni may say nothing at all before the link is given up on.</summary>
    private const double SilenceTimeout = 10.0;

    /// <summary>How long a ball waits for its club data before it is sent on without it.</summary>
    private const double ClubWait = 0.5;

    private readonly Action<byte[]> _write;

    private LinkPlayer? _player;
    private double _lastHeard;
    private double _lastHeartbeat;
    private LinkShot? _pending;
    private int _pendingId;
    private double _pendingSince;
    private int _shots;

    /// <param name="write">Puts one command on the Omni's command channel.</param>
    /// <param name="player">The player in hand when it connected, if known.</param>
    public OmniClient(Action<byte[]> write, LinkPlayer? player)
    {
        _write = write ?? throw new ArgumentNullException(nameof(write));
        _player = player;
        Status = new LinkStatus
        {
            State = DirectLinkState.SettingUp,
            Detail = "Connected to the Omni. Setting it up.",
            Device = "Square Golf Omni",
        };
    }

    public LinkStatus Status { get; private set; }

    public string? Failure { get; private set; }

    public event Action<LinkShot>? Shot;
    public event Action<string, string>? Log;
    public event Action? StatusChanged;

    public void Start(double now)
    {
        _lastHeard = now;
        _lastHeartbeat = now;
        _write(OmniProtocol.Query());
        if (_player is not null) { _write(OmniProtocol.Player(_player)); }
    }

    public void Receive(byte[] data, double now)
    {
        if (data is null || data.Length == 0 || Failure is not null) { return; }
        _lastHeard = now;

        switch (OmniProtocol.KindOf(data))
        {
            case OmniKind.Sensor:
                OmniProtocol.ReadSensor(data, out bool ready, out bool ball);
                if (!ready) { SetStatus(DirectLinkState.SettingUp, "The Omni is getting ready.", false); }
                else if (ball) { SetStatus(DirectLinkState.Ready, "The Omni sees the ball.", true); }
                else { SetStatus(DirectLinkState.Ready, "The Omni is ready. Put a ball down.", false); }
                break;

            case OmniKind.Ball:
                // A ball still waiting for its club goes on without it.
                SendPending();
                _pending = OmniProtocol.ReadBall(data, out _pendingId);
                _pendingSince = now;
                if (_pending is null) { Say("debug", "Passed over a short ball message."); }
                break;

            case OmniKind.Club:
                LinkClub? club = OmniProtocol.ReadClub(data, out int shotId);
                // Club data for any other shot than the one waiting is passed over.
                if (_pending is not null && club is not null && shotId == _pendingId)
                {
                    _pending.Club = club;
                    SendPending();
                }
                break;

            case OmniKind.Battery:
                int? percent = OmniProtocol.ReadBattery(data);
                if (percent.HasValue && percent != Status.BatteryPercent)
                {
                    Status = new LinkStatus { State = Status.State, Detail = Status.Detail, Device = Status.Device, BallDetected = Status.BallDetected, BatteryPercent = percent };
                    StatusChanged?.Invoke();
                }
                break;

            case OmniKind.QueryResponse:
                Say("info", "Connected to " + OmniProtocol.ReadText(data) + ".");
                break;

            case OmniKind.Clock:
                Say("debug", "The Omni has been on for " + OmniProtocol.ReadClock(data) + " s.");
                break;

            case OmniKind.HeartbeatAck:
                break;

            case OmniKind.Disconnect:
                Fail("The Omni turned off.");
                break;

            default:
                Say("debug", "Passed over Omni message " + data[0] + ".");
                break;
        }
    }

    public void Tick(double now)
    {
        if (Failure is not null) { return; }
        if (_pending is not null && now - _pendingSince > ClubWait) { SendPending(); }
        if (now - _lastHeard > SilenceTimeout)
        {
            Fail("The Omni stopped answering.");
            return;
        }
        if (now - _lastHeartbeat >= HeartbeatInterval)
        {
            _lastHeartbeat = now;
            _write(OmniProtocol.Heartbeat());
        }
    }

    /// <summary>The Omni is told a new player only when the hand or the club changed.</summary>
    public void SetPlayer(LinkPlayer player, double now)
    {
        if (player is null || (_player is not null && _player.Handed == player.Handed && _player.Club == player.Club)) { return; }
        _player = player;
        _write(OmniProtocol.Player(player));
        Say("debug", "Told the Omni: " + player.Handed + ", " + player.Club + ".");
    }

    private void SendPending()
    {
        if (_pending is null) { return; }
        LinkShot shot = _pending;
        _pending = null;
        shot.Number = ++_shots;
        shot.Raw = "Omni id=" + _pendingId + " ball=" + F(shot.BallSpeedMps) + "m/s vla=" + F(shot.LaunchDeg)
            + " hla=" + F(shot.AzimuthDeg) + " spin=" + F(shot.TotalSpinRpm) + " axis=" + F(shot.SpinAxisDeg)
            + (shot.Club is null ? string.Empty : " club=" + F(shot.Club.SpeedMps ?? 0) + "m/s");
        Say("info", "Shot " + shot.Number + ": " + shot.Raw + ".");
        Shot?.Invoke(shot);
    }

    private void SetStatus(DirectLinkState state, string detail, bool ball)
    {
        if (Status.State == state && Status.Detail == detail && Status.BallDetected == ball) { return; }
        Status = new LinkStatus { State = state, Detail = detail, Device = Status.Device, BallDetected = ball, BatteryPercent = Status.BatteryPercent };
        StatusChanged?.Invoke();
    }

    private void Fail(string reason)
    {
        Failure = reason;
        Say("warn", reason);
    }

    private void Say(string level, string text) => Log?.Invoke(level, text);

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

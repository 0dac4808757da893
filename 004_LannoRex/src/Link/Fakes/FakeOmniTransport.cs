/*
 * Acts as an Omni device on top of FakeTransport. Write answers each incoming command by its first
 * byte. Hit reports a random shot, but only once a query has set _ready. Each shot goes out as a
 * ball message and a club message with the same id, between two sensor messages.
 */
using LannoRex.Connectors.Direct;
using LannoRex.Link.Omni;

namespace LannoRex.Link.Fakes;

/// <summary>
/// A pretend Omni: it answers the query with its model, clock, battery and sensor, each heartbeat with
/// an acknowledgment, takes the player it is told, and reports each hit as a ball and its club.
/// </summary>
public sealed class FakeOmniTransport : FakeTransport
{
    /// <summary>
    /// The clock sent on each query counts whole seconds from this creation time.
    /// </summary>
    private readonly DateTime _on = DateTime.UtcNow;
    /// <summary>
    /// This stays false until the first query, and Hit sends nothing before then.
    /// </summary>
    private bool _ready;
    private int _shotId;

    protected override string ShortName => "Omni";

    public override void Write(byte[] data)
    {
        lock (Gate)
        {
            if (data is null || data.Length == 0) { return; }
            // Any command not matched below is ignored.
            switch (data[0])
            {
                case OmniProtocol.QueryCommand:
                    Send(OmniProtocol.QueryResponse("Omni (pretend)"));
                    Send(OmniProtocol.Clock((uint)(DateTime.UtcNow - _on).TotalSeconds));
                    Send(OmniProtocol.Battery(80));
                    _ready = true;
                    Send(OmniProtocol.Sensor(true, false));
                    break;
                case OmniProtocol.HeartbeatCommand:
                    Send(OmniProtocol.HeartbeatAck());
                    break;
                case OmniProtocol.PlayerCommand:
                    LinkPlayer player = OmniProtocol.ReadPlayer(data);
                    Say("info", "The pretend Omni was told the player: " + player.Handed + ", " + player.Club + ".");
                    break;
            }
        }
    }

    protected override void Hit()
    {
        if (!_ready) { return; }
        float ball = Between(55, 72);
        // The id is increased before use, so the first shot is 1, and its ball and club messages
        // share it.
        int id = ++_shotId;
        // The second flag is true only while this shot is being sent, and it is set back to false
        // at the end.
        Send(OmniProtocol.Sensor(true, true));
        Send(OmniProtocol.Ball(id, new LinkShot
        {
            BallSpeedMps = ball,
            LaunchDeg = Between(9, 16),
            AzimuthDeg = Between(-4, 4),
            TotalSpinRpm = Between(2200, 3600),
            SpinAxisDeg = Between(-8, 8),
        }));
        // Club speed is the ball speed divided by a factor from 1.4 to 1.5. For example, a 60 m/s
        // ball gives about 40 to 43 m/s.
        Send(OmniProtocol.Club(id, new LinkClub
        {
            SpeedMps = ball / Between(1.4, 1.5),
            PathDeg = Between(-4, 4),
            FaceDeg = Between(-3, 3),
            AttackDeg = Between(-3, 3),
            LoftDeg = Between(9, 13),
        }));
        Send(OmniProtocol.Sensor(true, false));
    }
}

using LannoRex.Link.R10;

namespace LannoRex.Link.Fakes;

/// <summary>
/// A pretend R10 on its MultiLink channel: it hands out a handle, says hello, answers the subscribe,
/// wake, status and shot-config requests, and reports each hit as the state and shot alerts the R10
/// sends, all in GFDI frames cut into handle-prefixed chunks.
/// </summary>
public sealed class FakeR10Transport : FakeTransport
{
    private const byte Handle = 1;

    private readonly R10StreamBuffer _stream = new();
    private bool _registered;
    private R10State _state = R10State.Standby;
    private ushort _nextRequestId = 1;
    private uint _shotId;

    protected override string ShortName => "R10";

    public override void Write(byte[] data)
    {
        lock (Gate)
        {
            if (data is null || data.Length == 0) { return; }
            // Handle 0 carries the link's own messages, of which the pretend R10 answers the register request.
            if (data[0] == 0)
            {
                if (data.Length >= 13 && data[10] == 1) { Register(data); }
                return;
            }
            if (!_registered || data[0] != Handle) { return; }
            _stream.Add(data, 1, data.Length - 1);
            while (_stream.TryNext(out byte[]? packet))
            {
                if (packet is not null && R10Wire.TryParse(packet, out GfdiFrame frame, out _)) { Answer(frame); }
            }
        }
    }

    protected override void Hit()
    {
        // A sleeping or unready R10 measures nothing.
        if (_state != R10State.Waiting) { return; }
        float ball = Between(55, 72);
        var shot = new R10Shot
        {
            ShotId = ++_shotId,
            HasBall = true,
            BallSpeed = ball,
            LaunchAngle = Between(9, 16),
            LaunchDirection = Between(-4, 4),
            SpinAxis = Between(-8, 8),
            TotalSpin = Between(2200, 3600),
            SpinCalculation = 1,
            HasClub = true,
            ClubHeadSpeed = ball / Between(1.4, 1.5),
            ClubFace = Between(-3, 3),
            ClubPath = Between(-4, 4),
            AttackAngle = Between(-3, 3),
        };
        Alert(R10Proto.StateAlert(R10State.Recording));
        Alert(R10Proto.StateAlert(R10State.Processing));
        Alert(R10Proto.ShotAlert(shot));
        Alert(R10Proto.StateAlert(R10State.Waiting));
    }

    private void Register(byte[] request)
    {
        // The response echoes the request's transaction, then status 0 and the handle.
        var response = new byte[15];
        response[1] = 0x01;
        Buffer.BlockCopy(request, 2, response, 2, 8);
        response[13] = Handle;
        _registered = true;
        Send(response);

        // Then the hello: the device's information (software 4.20, its name) and its configuration.
        var name = System.Text.Encoding.UTF8.GetBytes("Approach R10");
        var information = new byte[13 + name.Length];
        information[8] = 420 & 0xFF;
        information[9] = 420 >> 8;
        information[12] = (byte)name.Length;
        Buffer.BlockCopy(name, 0, information, 13, name.Length);
        SendFrame(R10Wire.Frame(R10Wire.DeviceInformation, information));
        SendFrame(R10Wire.Frame(R10Wire.Configuration, new byte[14]));
    }

    private void Answer(GfdiFrame frame)
    {
        if (frame.Type != R10Wire.ProtobufRequest) { return; }
        byte[] protobuf = R10Wire.ProtobufFrom(frame.Payload, out ushort requestId);
        SendFrame(R10Wire.AckFrame(frame.Type, 0, R10Wire.ProtobufAckPayload(requestId)));
        switch (R10Proto.RequestKind(protobuf, out float? teeRangeYards))
        {
            case "subscribe":
                Reply(requestId, R10Proto.SubscribeResponse(true));
                break;
            case "wake":
                _state = R10State.Waiting;
                Reply(requestId, R10Proto.WakeUpResponse(1));
                break;
            case "status":
                Reply(requestId, R10Proto.StatusResponse(_state));
                break;
            case "shotconfig":
                Say("debug", "The pretend R10 was told a tee range of " + teeRangeYards + " yards.");
                Reply(requestId, R10Proto.ShotConfigResponse(true));
                break;
        }
    }

    private void Reply(ushort requestId, byte[] protobuf) =>
        SendFrame(R10Wire.Frame(R10Wire.ProtobufResponse, R10Wire.ProtobufPayload(requestId, protobuf)));

    private void Alert(byte[] protobuf) =>
        SendFrame(R10Wire.Frame(R10Wire.ProtobufRequest, R10Wire.ProtobufPayload(_nextRequestId++, protobuf)));

    private void SendFrame(byte[] frame)
    {
        foreach (byte[] chunk in R10Wire.Chunks(R10Wire.Wrap(frame), Handle)) { Send(chunk); }
    }
}

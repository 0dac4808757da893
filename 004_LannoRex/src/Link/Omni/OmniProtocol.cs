using System.Text;
using LannoRex.Connectors.Direct;

namespace LannoRex.Link.Omni;

/// <summary>
/// The Omni's GATT layout and its messages. Each message is one write or one notification: a leading
/// byte says what it is, the rest carries its values, little-endian, speeds in hundredths of a metre per
/// second and angles in hundredths of a degree.
/// </summary>
public static class OmniProtocol
{
    // The service, with its command channel (written) and events channel (notified).
    public static readonly Guid Service = new("5347f000-4f4d-4e49-8000-00805f9b34fb");
    public static readonly Guid Command = new("5347f001-4f4d-4e49-8000-00805f9b34fb");
    public static readonly Guid Events = new("5347f002-4f4d-4e49-8000-00805f9b34fb");

    // The device's details, read once on connecting.
    public static readonly Guid FirmwareVersion = new("00002a26-0000-1000-8000-00805f9b34fb");
    public static readonly Guid HardwareVersion = new("00002a27-0000-1000-8000-00805f9b34fb");
    public static readonly Guid DeviceId = new("00002a25-0000-1000-8000-00805f9b34fb");

    /// <summary>The company id its advertisements carry, with the model in the data's first byte.</summary>
    public const ushort CompanyId = 0xFFFF;
    public const byte OmniModel = 0x4F;

    // Commands; the events are the OmniKind values.
    public const byte HeartbeatCommand = 0x81;
    public const byte QueryCommand = 0x82;
    public const byte PlayerCommand = 0x83;

    public static bool IsSquareGolfName(string name) =>
        name.StartsWith("Omni", StringComparison.OrdinalIgnoreCase)
        || name.Replace(" ", string.Empty).StartsWith("SquareGolf", StringComparison.OrdinalIgnoreCase);

    public static bool IsOmniModel(ushort companyId, byte[] data) =>
        companyId == CompanyId && data.Length > 0 && data[0] == OmniModel;

    // -------------------------------------------------------------------------
    // commands

    public static byte[] Heartbeat() => [HeartbeatCommand];

    public static byte[] Query() => [QueryCommand];

    /// <summary>The hand, 0 for right and 1 for left, then the club's code in ASCII.</summary>
    public static byte[] Player(LinkPlayer player)
    {
        var bytes = new List<byte> { PlayerCommand, (byte)(player.Handed == "LH" ? 1 : 0) };
        bytes.AddRange(Encoding.ASCII.GetBytes(player.Club ?? "DR"));
        return bytes.ToArray();
    }

    // -------------------------------------------------------------------------
    // decode

    public static OmniKind KindOf(byte[] data) =>
        data.Length > 0 && data[0] <= (byte)OmniKind.Disconnect ? (OmniKind)data[0] : OmniKind.Unknown;

    /// <summary>Sensor: whether it is ready, then whether it sees a ball.</summary>
    public static void ReadSensor(byte[] data, out bool ready, out bool ball)
    {
        ready = data.Length > 1 && data[1] != 0;
        ball = data.Length > 2 && data[2] != 0;
    }

    /// <summary>Ball: the shot's id, then speed, vertical and horizontal launch, spin in rpm and spin axis; null when short.</summary>
    public static LinkShot? ReadBall(byte[] data, out int shotId)
    {
        shotId = data.Length >= 3 ? U16(data, 1) : 0;
        if (data.Length < 13) { return null; }
        return new LinkShot
        {
            BallSpeedMps = U16(data, 3) / 100.0,
            LaunchDeg = S16(data, 5) / 100.0,
            AzimuthDeg = S16(data, 7) / 100.0,
            TotalSpinRpm = U16(data, 9),
            SpinAxisDeg = S16(data, 11) / 100.0,
        };
    }

    /// <summary>Club: the shot's id, then club speed, path, face, attack angle and loft; null when short.</summary>
    public static LinkClub? ReadClub(byte[] data, out int shotId)
    {
        shotId = data.Length >= 3 ? U16(data, 1) : 0;
        if (data.Length < 13) { return null; }
        return new LinkClub
        {
            SpeedMps = U16(data, 3) / 100.0,
            PathDeg = S16(data, 5) / 100.0,
            FaceDeg = S16(data, 7) / 100.0,
            AttackDeg = S16(data, 9) / 100.0,
            LoftDeg = S16(data, 11) / 100.0,
        };
    }

    /// <summary>Battery: one byte of percent.</summary>
    public static int? ReadBattery(byte[] data) => data.Length > 1 ? data[1] : null;

    /// <summary>QueryResponse: the model's name in UTF-8.</summary>
    public static string ReadText(byte[] data) => Encoding.UTF8.GetString(data, 1, Math.Max(0, data.Length - 1)).Trim('\0', ' ');

    /// <summary>Clock: seconds since the device was turned on.</summary>
    public static uint? ReadClock(byte[] data) => data.Length >= 5 ? BitConverter.ToUInt32(data, 1) : null;

    /// <summary>The Player command, as the device reads it.</summary>
    public static LinkPlayer ReadPlayer(byte[] data) => new()
    {
        Handed = data.Length > 1 && data[1] == 1 ? "LH" : "RH",
        Club = data.Length > 2 ? Encoding.ASCII.GetString(data, 2, data.Length - 2) : "DR",
    };

    // -------------------------------------------------------------------------
    // encode the events the device sends

    public static byte[] Sensor(bool ready, bool ball) => [(byte)OmniKind.Sensor, (byte)(ready ? 1 : 0), (byte)(ball ? 1 : 0)];

    public static byte[] Ball(int shotId, LinkShot shot) => Values(OmniKind.Ball, shotId,
        Hundredths(shot.BallSpeedMps), Hundredths(shot.LaunchDeg), Hundredths(shot.AzimuthDeg),
        (int)Math.Round(shot.TotalSpinRpm), Hundredths(shot.SpinAxisDeg));

    public static byte[] Club(int shotId, LinkClub club) => Values(OmniKind.Club, shotId,
        Hundredths(club.SpeedMps ?? 0), Hundredths(club.PathDeg ?? 0), Hundredths(club.FaceDeg ?? 0),
        Hundredths(club.AttackDeg ?? 0), Hundredths(club.LoftDeg ?? 0));

    public static byte[] Battery(int percent) => [(byte)OmniKind.Battery, (byte)percent];

    public static byte[] QueryResponse(string model) => [(byte)OmniKind.QueryResponse, .. Encoding.UTF8.GetBytes(model)];

    public static byte[] Clock(uint seconds) => [(byte)OmniKind.Clock, .. BitConverter.GetBytes(seconds)];

    public static byte[] HeartbeatAck() => [(byte)OmniKind.HeartbeatAck];

    private static byte[] Values(OmniKind kind, params int[] values)
    {
        var bytes = new byte[1 + 2 * values.Length];
        bytes[0] = (byte)kind;
        for (int i = 0; i < values.Length; i++)
        {
            bytes[1 + 2 * i] = (byte)values[i];
            bytes[2 + 2 * i] = (byte)(values[i] >> 8);
        }
        return bytes;
    }

    private static int Hundredths(double value) => (int)Math.Round(value * 100);
    private static int U16(byte[] b, int at) => b[at] | (b[at + 1] << 8);
    private static int S16(byte[] b, int at) => (short)U16(b, at);
}

/*
 * Builds the command frames the app sends to the device's buses and decodes the payloads that come
 * back into typed readings. MevoCommands addresses each frame from the App bus, mostly through
 * Make, which uses the listed bytes as the payload. MevoRead and the Read methods of MevoFlight,
 * MevoClub, MevoSpin and MevoCameraConfig read fixed offsets after a length check. On a null or
 * short payload they return null, -1 or an empty string instead of throwing. MevoCameraConfig is
 * the one layout handled in both directions: Read and Encode share offsets, so a decoded or edited
 * config can be sent back through MevoCommands.CamConfig.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>Observed Mevo detection modes.</summary>
    public static class MevoDetectionMode
    {
        public const byte Putting = 3;
        public const byte Chipping = 5;
        public const byte Outdoor = 9;

        /// <summary>
        /// Known codes map to labels, and any other code falls back to its number, so 7 gives "mode
        /// 7".
        /// </summary>
        public static string Name(byte mode)
        {
            switch (mode) { case Putting: return "putting"; case Chipping: return "chipping"; case Outdoor: return "full swing"; default: return "mode " + mode.ToString(); }
        }
    }

    /// <summary>Command frames sent from the app to the device.</summary>
    public static class MevoCommands
    {
        /// <summary>
        /// The single payload byte is 3 when polling the Pi bus and 1 for every other bus.
        /// </summary>
        public static MevoFrame StatusPoll(MevoBus to) { return Make(to, MevoType.Status, 1, to == MevoBus.Pi ? (byte)3 : (byte)1); }
        public static MevoFrame DspQuery() { return Make(MevoBus.Dsp, MevoType.DspQuery); }
        public static MevoFrame DevInfoRequest(MevoBus to) { return Make(to, MevoType.DevInfoRequest); }
        /// <summary>
        /// In the Make payloads here the leading byte equals the number of bytes after it:
        /// StatusPoll sends 1 then one byte, and ParamRead sends 3 then 0, 0, id.
        /// </summary>
        public static MevoFrame ProdInfoRequest(byte subQuery) { return Make(MevoBus.Dsp, MevoType.ProdInfo, 1, subQuery); }
        public static MevoFrame ConfigQuery(MevoBus to) { return Make(to, MevoType.ConfigQuery); }
        public static MevoFrame AvrConfigQuery() { return Make(MevoBus.Avr, MevoType.AvrConfigQuery); }
        public static MevoFrame ParamRead(MevoBus to, byte id) { return Make(to, MevoType.ParamReadRequest, 3, 0, 0, id); }
        public static MevoFrame FactoryCalRequest() { return Make(MevoBus.Avr, MevoType.CalDataRequest, 9, 0, 0, 3, 0, 0, 0, 0, 0, 0xA5); }
        public static MevoFrame CalParamRequest() { return Make(MevoBus.Avr, MevoType.CalParamRequest, 2, 0, 8); }
        /// <summary>
        /// The payload is built by hand because it carries a 32-bit value: 8, 0, the seconds
        /// written by WriteUInt32, then 0, 0, 1, sent to the Avr bus.
        /// </summary>
        public static MevoFrame TimeSync(long epochSeconds) { var p = new List<byte> { 8, 0 }; MevoCodec.WriteUInt32(p, epochSeconds); p.Add(0); p.Add(0); p.Add(1); return new MevoFrame(MevoBus.Avr, MevoBus.App, MevoType.TimeSync, p.ToArray()); }

        public static MevoFrame CamConfigRequest() { return Make(MevoBus.Pi, MevoType.CamConfigRequest, 2, 1, 5); }
        public static MevoFrame NetConfigRequest(bool withPassword) { return Make(MevoBus.Pi, MevoType.NetConfig, 1, (byte)(withPassword ? 8 : 0)); }
        public static MevoFrame AvrConfig(bool arm) { return Make(MevoBus.Avr, MevoType.AvrConfigCommand, 1, (byte)(arm ? 1 : 0)); }
        public static MevoFrame ParamInt(MevoBus to, byte id, int value) { var p = new List<byte> { 6, 0, 0, id }; MevoCodec.WriteInt24(p, value); return new MevoFrame(to, MevoBus.App, MevoType.ParamValue, p.ToArray()); }
        public static MevoFrame ParamFloat(MevoBus to, byte id, double value) { var p = new List<byte> { 8, 0, 0, id }; MevoCodec.WriteFloat40(p, value); return new MevoFrame(to, MevoBus.App, MevoType.ParamValue, p.ToArray()); }
        public static MevoFrame ModeSet(byte mode) { return Make(MevoBus.Avr, MevoType.ModeSet, 2, 0, mode); }
        /// <summary>
        /// Both inputs are clamped before encoding, so out-of-range values are sent as the nearest
        /// limit and never wrap.
        /// </summary>
        public static MevoFrame RadarCal(int rangeMillimeters, int surfaceHeightMillimeters)
        {
            var range = Math.Max(0, Math.Min(65535, rangeMillimeters));
            var height = Math.Max(0, Math.Min(255, surfaceHeightMillimeters));
            // The range goes out as two bytes, high byte first, so 3000 mm becomes 0x0B, 0xB8 (11
            // × 256 + 184); 70000 clamps to 65535 and becomes 0xFF, 0xFF, and a negative height is
            // sent as 0.
            return Make(MevoBus.Avr, MevoType.RadarCal, 6, (byte)(range >> 8), (byte)(range & 0xff), 0, (byte)height, 0, 0);
        }
        public static MevoFrame CamState(byte state) { return Make(MevoBus.Pi, MevoType.CamState, 1, state); }
        /// <summary>
        /// The whole output of Encode becomes the payload, including its leading byte 51.
        /// </summary>
        public static MevoFrame CamConfig(MevoCameraConfig config) { return new MevoFrame(MevoBus.Pi, MevoBus.App, MevoType.CamConfig, config.Encode()); }
        public static MevoFrame ShotDataAck() { return Make(MevoBus.Avr, MevoType.ShotDataAck); }
        public static MevoFrame ShotResultRequest() { return Make(MevoBus.Avr, MevoType.ShotResultRequest); }

        /// <summary>
        /// Because of params, a caller that lists no bytes gets an empty payload, as DspQuery and
        /// ShotDataAck do.
        /// </summary>
        private static MevoFrame Make(MevoBus to, byte type, params byte[] payload) { return new MevoFrame(to, MevoBus.App, type, payload); }
    }

    /// <summary>
    /// Each accessor checks the payload length first and returns a sentinel instead of throwing, so
    /// callers must check for -1, null or an empty string.
    /// </summary>
    public static class MevoRead
    {
        public static int DspState(byte[] payload) { return payload == null || payload.Length < 2 ? -1 : payload[1]; }
        /// <summary>Percent and external power.</summary>
        public static MevoBattery DspBattery(byte[] payload) { if (payload == null || payload.Length < 64 || payload[0] != 0x80) return null; return new MevoBattery(MevoCodec.Int16(payload, 61) >> 8 & 0xff, payload[63] != 0); }
        /// <summary>AVR_STATUS reports tilt and roll as 40 bit floats at payload[15] and [20], with the roll sign reversed.</summary>
        public static MevoAvrStatus AvrStatus(byte[] payload) { return payload == null || payload.Length < 25 ? null : new MevoAvrStatus(payload[1], MevoCodec.Float40(payload, 15), -MevoCodec.Float40(payload, 20)); }
        /// <summary>
        /// Needs at least three bytes even though it returns only payload[1].
        /// </summary>
        public static int DspType(byte[] payload) { return payload == null || payload.Length < 3 ? -1 : payload[1]; }
        /// <summary>
        /// Joins up to three 16-byte C strings. For 76 or more bytes they start at 28, 44 and 60;
        /// for a 60-byte payload they start at 27 and 43, and the third (59 + 16 &gt; 60) stops the
        /// loop. Empty fields are skipped, and null returns an empty string.
        /// </summary>
        public static string DevInfo(byte[] payload)
        {
            if (payload == null) return string.Empty;
            var start = payload.Length >= 76 ? 28 : 27;
            var parts = new List<string>(3);
            for (var field = 0; field < 3; field++)
            {
                var offset = start + field * 16;
                if (offset + 16 > payload.Length) break;
                var value = MevoCodec.CString(payload, offset, 16);
                if (value.Length > 0) parts.Add(value);
            }
            return string.Join(" ", parts);
        }
        /// <summary>Network name starts at byte 21.</summary>
        public static string NetworkName(byte[] payload) { return payload == null || payload.Length < 37 ? string.Empty : MevoCodec.CString(payload, 21, 16); }
        /// <summary>
        /// Returns payload[2], or -1 when there are fewer than three bytes.
        /// </summary>
        public static int AckedCommand(byte[] payload) { return payload == null || payload.Length < 3 ? -1 : payload[2]; }
    }

    public sealed class MevoBattery
    {
        public MevoBattery(int percent, bool externalPower) { Percent = percent; ExternalPower = externalPower; }
        /// <summary>
        /// DspBattery fills this with bits 8 to 15 of the 16-bit value at offset 61, so it lies in
        /// 0 to 255.
        /// </summary>
        public int Percent { get; }
        public bool ExternalPower { get; }
    }
    public sealed class MevoAvrStatus
    {
        /// <summary>
        /// Built by MevoRead.AvrStatus, where State is payload[1].
        /// </summary>
        public MevoAvrStatus(int state, double tiltDegrees, double rollDegrees) { State = state; TiltDegrees = tiltDegrees; RollDegrees = rollDegrees; }
        public int State { get; }
        public double TiltDegrees { get; }
        public double RollDegrees { get; }
    }

    /// <summary>SHOT_DATA from the AVR radar, measured fields only.</summary>
    public sealed class MevoFlight
    {
        public int ShotCounter { get; private set; }
        public double LaunchSpeedMps { get; private set; }
        public double LaunchAzimuthDeg { get; private set; }
        public double LaunchElevationDeg { get; private set; }
        public double CarryMeters { get; private set; }
        public double FlightTimeSeconds { get; private set; }
        public double MaxHeightMeters { get; private set; }
        public int BackspinRpm { get; private set; }
        public int SidespinRpm { get; private set; }
        public double ClubSpeedMps { get; private set; }
        public double ClubStrikeDirectionDeg { get; private set; }
        public double ClubAttackAngleDeg { get; private set; }
        public double ClubEffectiveLoftDeg { get; private set; }
        public double ClubFaceAngleDeg { get; private set; }
        /// <summary>True when this shot came from an estimate rather than the radar fit.</summary>
        public bool Estimated { get; private set; }

        /// <summary>
        /// Needs 157 bytes. Counter and spin fields are raw Int24 values, and the rest go through
        /// Scaled24 with scale 1000. Estimated is not set, so it stays false.
        /// </summary>
        public static MevoFlight Read(byte[] p)
        {
            if (p == null || p.Length < 157) return null;
            return new MevoFlight
            {
                ShotCounter = MevoCodec.Int24(p, 1),
                LaunchSpeedMps = MevoCodec.Scaled24(p, 16, 1000),
                LaunchAzimuthDeg = MevoCodec.Scaled24(p, 19, 1000),
                LaunchElevationDeg = MevoCodec.Scaled24(p, 22, 1000),
                CarryMeters = MevoCodec.Scaled24(p, 25, 1000),
                FlightTimeSeconds = MevoCodec.Scaled24(p, 28, 1000),
                MaxHeightMeters = MevoCodec.Scaled24(p, 31, 1000),
                BackspinRpm = MevoCodec.Int24(p, 43),
                SidespinRpm = MevoCodec.Int24(p, 46),
                ClubSpeedMps = MevoCodec.Scaled24(p, 85, 1000),
                ClubStrikeDirectionDeg = MevoCodec.Scaled24(p, 88, 1000),
                ClubAttackAngleDeg = MevoCodec.Scaled24(p, 91, 1000),
                ClubEffectiveLoftDeg = MevoCodec.Scaled24(p, 103, 1000),
                ClubFaceAngleDeg = MevoCodec.Scaled24(p, 106, 1000),
            };
        }

        /// <summary>The shot estimate layout; sidespin is not reported.</summary>
        public static MevoFlight ReadEstimate(byte[] p)
        {
            // Needs only 94 bytes and uses offsets unrelated to Read. Club attack angle, effective
            // loft and face angle are never set and stay 0, and sidespin is set to 0 explicitly.
            if (p == null || p.Length < 94) return null;
            return new MevoFlight
            {
                Estimated = true,
                ShotCounter = MevoCodec.Int24(p, 1),
                ClubSpeedMps = MevoCodec.Scaled24(p, 4, 1000),
                LaunchSpeedMps = MevoCodec.Scaled24(p, 7, 1000),
                FlightTimeSeconds = MevoCodec.Scaled24(p, 10, 1000),
                CarryMeters = MevoCodec.Scaled24(p, 13, 1000),
                MaxHeightMeters = MevoCodec.Scaled24(p, 16, 1000),
                LaunchElevationDeg = MevoCodec.Scaled24(p, 22, 1000),
                LaunchAzimuthDeg = MevoCodec.Scaled24(p, 25, 1000),
                BackspinRpm = MevoCodec.Int24(p, 34),
                SidespinRpm = 0,
                ClubStrikeDirectionDeg = MevoCodec.Scaled24(p, 43, 1000),
            };
        }
    }

    /// <summary>PI_CLUB from the camera, for strike path and face angle.</summary>
    public sealed class MevoClub
    {
        public double PreClubSpeedMps { get; private set; }
        public double PostClubSpeedMps { get; private set; }
        public double StrikeDirectionDeg { get; private set; }
        public double AttackAngleDeg { get; private set; }
        public double FaceAngleDeg { get; private set; }
        public double DynamicLoftDeg { get; private set; }
        public double SmashFactor { get; private set; }
        public double SwingPlaneHorizontalDeg { get; private set; }
        public double SwingPlaneVerticalDeg { get; private set; }

        /// <summary>
        /// Needs 50 bytes. Speeds and angles use scale 100, while SmashFactor uses 1000. Offset 26
        /// is skipped.
        /// </summary>
        public static MevoClub Read(byte[] p)
        {
            if (p == null || p.Length < 50) return null;
            return new MevoClub
            {
                PreClubSpeedMps = MevoCodec.Scaled24(p, 5, 100),
                PostClubSpeedMps = MevoCodec.Scaled24(p, 8, 100),
                StrikeDirectionDeg = MevoCodec.Scaled24(p, 11, 100),
                AttackAngleDeg = MevoCodec.Scaled24(p, 14, 100),
                FaceAngleDeg = MevoCodec.Scaled24(p, 17, 100),
                DynamicLoftDeg = MevoCodec.Scaled24(p, 20, 100),
                SmashFactor = MevoCodec.Scaled24(p, 23, 1000),
                SwingPlaneHorizontalDeg = MevoCodec.Scaled24(p, 29, 100),
                SwingPlaneVerticalDeg = MevoCodec.Scaled24(p, 32, 100),
            };
        }
    }

    /// <summary>PI_SPIN from the camera.</summary>
    public sealed class MevoSpin
    {
        public int TotalSpinRpm { get; private set; }
        public int Confidence { get; private set; }
        public double SpinAxisDeg { get; private set; }

        /// <summary>
        /// Needs 138 bytes. The spin axis is stored in tenths, so a raw 25 becomes 2.5 degrees.
        /// </summary>
        public static MevoSpin Read(byte[] p)
        {
            if (p == null || p.Length < 138) return null;
            return new MevoSpin { TotalSpinRpm = MevoCodec.Int16(p, 108), Confidence = MevoCodec.Int16(p, 110), SpinAxisDeg = MevoCodec.Int16(p, 132) / 10.0 };
        }
    }

    /// <summary>PI_CONFIG, the camera configuration.</summary>
    public sealed class MevoCameraConfig
    {
        /// <summary>
        /// Presets leave this at true, so Encode sends 1 unless it is changed.
        /// </summary>
        public bool DynamicConfig = true;
        public int Width;
        public int Height;
        public int Rotation;
        public int Ev;
        public byte Quality;
        public byte FrameRate;
        public byte StreamingFrameRate;
        public int RingPreMs;
        public int RingPostMs;
        public byte RawCameraMode;
        public bool FusionCameraMode;
        public double RawShutterSpeedMax;
        /// <summary>
        /// None of the presets set these fields, so they keep -1 and Encode sends -1.
        /// </summary>
        public int RawEvRoiX = -1;
        public int RawEvRoiY = -1;
        public int RawEvRoiWidth = -1;
        public int RawEvRoiHeight = -1;
        public int RawXOffset = -1;
        public bool RawBin44;
        public int RawLivePreviewMs = -1;
        public int RawYOffset = -1;
        public int SubSamplePreDiv = -1;
        public int SubSamplePostDiv = -1;
        public double SubSampleSwitchOffset = -1;
        public int SubSampleTotal = -1;
        public int SubSamplePre = -1;

        /// <summary>
        /// Fusion() matches by its 1640x1232 size, and RawFusion() matches only through raw mode 7,
        /// since it is 640x480.
        /// </summary>
        public bool IsFusion { get { return (Width == 1640 && Height == 1232) || RawCameraMode == 7; } }

        /// <summary>
        /// Standard and Fusion differ only in size and frame rate (20 against 10 fps), and both
        /// leave every raw and subsample field at its default.
        /// </summary>
        public static MevoCameraConfig Standard() { return new MevoCameraConfig { Width = 1024, Height = 768, Quality = 80, FrameRate = 20, StreamingFrameRate = 1, RingPreMs = 1000, RingPostMs = 4000 }; }
        public static MevoCameraConfig Fusion() { return new MevoCameraConfig { Width = 1640, Height = 1232, Quality = 80, FrameRate = 10, StreamingFrameRate = 1, RingPreMs = 1000, RingPostMs = 4000 }; }

        /// <summary>Raw camera mode 7.</summary>
        public static MevoCameraConfig RawFusion()
        {
            return new MevoCameraConfig
            {
                Width = 640, Height = 480, Ev = -5, Quality = 0,
                FrameRate = 180, StreamingFrameRate = 0,
                RingPreMs = 100, RingPostMs = 200,
                RawCameraMode = 7, FusionCameraMode = true, RawShutterSpeedMax = 1.0, RawXOffset = 128, RawLivePreviewMs = 500,
            };
        }

        /// <summary>Returns null when the payload is too short.</summary>
        public static MevoCameraConfig Read(byte[] p)
        {
            // Needs 52 bytes. Byte 0, which Encode writes as 51, is not read.
            if (p == null || p.Length < 52) return null;
            return new MevoCameraConfig
            {
                DynamicConfig = p[1] != 0,
                Width = MevoCodec.Int16(p, 2),
                Height = MevoCodec.Int16(p, 4),
                Rotation = MevoCodec.Int16(p, 6),
                Ev = MevoCodec.Int16(p, 8),
                Quality = p[10],
                FrameRate = p[11],
                StreamingFrameRate = p[12],
                RingPreMs = MevoCodec.Int16(p, 13),
                RingPostMs = MevoCodec.Int16(p, 15),
                RawCameraMode = p[17],
                FusionCameraMode = p[18] != 0,
                RawShutterSpeedMax = MevoCodec.Float40(p, 19),
                RawEvRoiX = MevoCodec.Int16(p, 24),
                RawEvRoiY = MevoCodec.Int16(p, 26),
                RawEvRoiWidth = MevoCodec.Int16(p, 28),
                RawEvRoiHeight = MevoCodec.Int16(p, 30),
                RawXOffset = MevoCodec.Int16(p, 32),
                RawBin44 = p[34] != 0,
                RawLivePreviewMs = MevoCodec.Int16(p, 35),
                RawYOffset = MevoCodec.Int16(p, 37),
                SubSamplePreDiv = MevoCodec.Int16(p, 39),
                SubSamplePostDiv = MevoCodec.Int16(p, 41),
                SubSampleSwitchOffset = MevoCodec.Float40(p, 43),
                SubSampleTotal = MevoCodec.Int16(p, 48),
                SubSamplePre = MevoCodec.Int16(p, 50),
            };
        }

        /// <summary>
        /// Write order must mirror the offsets in Read: Float40 takes five bytes, so after the one
        /// at 19 the next field starts at 24. The leading 51 counts the bytes after it, making 52
        /// in all.
        /// </summary>
        public byte[] Encode()
        {
            var p = new List<byte>(52);
            p.Add(51);
            p.Add(DynamicConfig ? (byte)1 : (byte)0);
            MevoCodec.WriteInt16(p, Width); MevoCodec.WriteInt16(p, Height); MevoCodec.WriteInt16(p, Rotation); MevoCodec.WriteInt16(p, Ev);
            p.Add(Quality); p.Add(FrameRate); p.Add(StreamingFrameRate);
            MevoCodec.WriteInt16(p, RingPreMs); MevoCodec.WriteInt16(p, RingPostMs);
            p.Add(RawCameraMode); p.Add(FusionCameraMode ? (byte)1 : (byte)0);
            MevoCodec.WriteFloat40(p, RawShutterSpeedMax);
            MevoCodec.WriteInt16(p, RawEvRoiX); MevoCodec.WriteInt16(p, RawEvRoiY); MevoCodec.WriteInt16(p, RawEvRoiWidth); MevoCodec.WriteInt16(p, RawEvRoiHeight);
            MevoCodec.WriteInt16(p, RawXOffset);
            p.Add(RawBin44 ? (byte)1 : (byte)0);
            MevoCodec.WriteInt16(p, RawLivePreviewMs); MevoCodec.WriteInt16(p, RawYOffset);
            MevoCodec.WriteInt16(p, SubSamplePreDiv); MevoCodec.WriteInt16(p, SubSamplePostDiv);
            MevoCodec.WriteFloat40(p, SubSampleSwitchOffset);
            MevoCodec.WriteInt16(p, SubSampleTotal); MevoCodec.WriteInt16(p, SubSamplePre);
            return p.ToArray();
        }

        /// <summary>
        /// Standard() gives "1024x768 at 20 fps", and RawFusion() gives "640x480 at 180 fps, raw
        /// mode 7 (Fusion)".
        /// </summary>
        public override string ToString()
        {
            return Width + "x" + Height + " at " + FrameRate + " fps" + (RawCameraMode != 0 ? ", raw mode " + RawCameraMode : string.Empty) + (IsFusion ? " (Fusion)" : string.Empty);
        }
    }
}

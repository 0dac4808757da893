/*
 * Names the byte values of Mevo packets: the bus a message is addressed to, and message type
 * numbers grouped as requests the Pi handles and responses it sends.
 */
namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// Backed by a byte, so each value casts straight to and from one byte.
    /// </summary>
    public enum MevoBus : byte { App = 0x10, Pi = 0x12, Avr = 0x30, Dsp = 0x40 }

    /// <summary>Message type numbers.</summary>
    public static class MevoType
    {
        // Pi handles directly.
        public const byte ConfigQuery = 0x21, AvrConfigQuery = 0x23, DspQuery = 0x48, DevInfoRequest = 0x67;
        /// <summary>
        /// Every type number is a const byte, so it can label a switch case and is copied into code
        /// that uses it at build time.
        /// </summary>
        public const byte ShotDataAck = 0x69, ShotResultRequest = 0x6D;
        public const byte CamState = 0x81, CamConfig = 0x82, CamConfigRequest = 0x83, TimeSync = 0x9B;
        public const byte RadarCal = 0xA4, ModeSet = 0xA5, Status = 0xAA;
        public const byte AvrConfigCommand = 0xB0;
        public const byte ParamReadRequest = 0xBE, ParamValue = 0xBF, CalParamRequest = 0xD0;
        public const byte CalDataRequest = 0xD2, NetConfig = 0xDE, ProdInfo = 0xFD;
        // Pi responses.
        public const byte CamImageAvailable = 0x84, SensorActivationResponse = 0x89;
        public const byte ConfigNack = 0x94, ConfigAck = 0x95, ConfigResponse = 0xA0, AvrConfigResponse = 0xA2;
        public const byte ModeAck = 0xB1, DspQueryResponse = 0xC8, CalParamResponse = 0xD1, CalDataResponse = 0xD3;
        /// <summary>The primary shot block.</summary>
        public const byte FlightResult = 0xD4;
        public const byte SpeedProfile = 0xD9, Text = 0xE3, ShotText = 0xE5, DevInfoResponse = 0xE7;
        /// <summary>
        /// FlightResultV1 is a separate number from FlightResult, so matching one never matches the
        /// other.
        /// </summary>
        public const byte FlightResultV1 = 0xE8, TrackingStatus = 0xE9;
        public const byte PrcData = 0xEC;
        public const byte ClubResult = 0xED, ClubPrc = 0xEE, SpinResult = 0xEF;
        public const byte DspDebug = 0xF0;
    }
}

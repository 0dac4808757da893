namespace LannoRex.Connectors.Mevo
{
    /// <summary>What the Mevo says about itself during the handshake.</summary>
    public sealed class MevoHandshake
    {
        public bool WasArmed;
        public MevoBattery Battery;
        public int DspType = -1;
        public string DspInfo = string.Empty;
        public MevoAvrStatus Avr;
        public string AvrInfo = string.Empty;
        public string PiInfo = string.Empty;
        public MevoCameraConfig BootCamera;
        public string NetworkName = string.Empty;

        /// <summary>The radar's own description when it gave one, otherwise just "Mevo".</summary>
        public string Model
        {
            get { return string.IsNullOrEmpty(DspInfo) ? "Mevo" : DspInfo; }
        }
    }
}

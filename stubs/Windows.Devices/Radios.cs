// Stand-in for WinRT's Windows.Devices.Radios: the radio of this computer's Bluetooth adapter, in the
// state its caller gives it.
namespace Windows.Devices.Radios;

public enum RadioState
{
    On,
    Off,
}

public sealed class Radio
{
    public RadioState State { get; set; } = RadioState.On;
}

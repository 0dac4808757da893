using System;
using LannoRex.Connectors.Direct;
using LannoRex.Link.Bluetooth;

namespace LannoRex.Link
{
    // The Bluetooth of this computer.
    public static class Platforms
    {
        // This build holds only the Windows backend.
        private const bool WindowsBuild = true;

        // Null when this computer has no backend in this build; why then says so.
        public static IBluetoothPlatform? Create(out string? why)
        {
            why = null;
            if (BluetoothBackends.Pick(LinkHelperFiles.Current, WindowsBuild) == BluetoothBackend.Windows)
                return new WindowsBluetooth();
            why = BluetoothBackends.NoneFor(WindowsBuild);
            return null;
        }
    }
}

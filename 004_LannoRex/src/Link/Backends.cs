/*
 * Chooses the Bluetooth LE backend a helper build can use, and supplies a transport whose
 * connection attempts always fail with a reason. Pick depends on both the computer's system and
 * whether this is the Windows build, NoneFor words the message for a build that has no backend,
 * and UnavailableTransport turns that message into the result of every ConnectAsync call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.Direct;

namespace LannoRex.Link
{
    // How one computer reaches Bluetooth LE: BluetoothBackend, in BluetoothReport.cs.

    public static class BluetoothBackends
    {
        /// <summary>
        /// The Windows build supports only Windows; the other build supports macOS through
        /// CoreBluetooth and Linux through BlueZ. For example, Pick(HelperOs.Windows, false) gives
        /// None.
        /// </summary>
        public static BluetoothBackend Pick(HelperOs os, bool windowsBuild)
        {
            if (windowsBuild) return os == HelperOs.Windows ? BluetoothBackend.Windows : BluetoothBackend.None;
            return os == HelperOs.MacOS ? BluetoothBackend.CoreBluetooth
                 : os == HelperOs.Linux ? BluetoothBackend.BlueZ : BluetoothBackend.None;
        }

        /// <summary>
        /// The text names the system this build is for, so the user knows which install to use.
        /// </summary>
        public static string NoneFor(bool windowsBuild)
        {
            return windowsBuild
                ? "This copy of the Bluetooth helper is for Windows. Reinstall Home Nine for this computer."
                : "This copy of the Bluetooth helper is for Linux and macOS. Reinstall Home Nine for Windows to get the Windows one.";
        }
    }

    public sealed class UnavailableTransport : IDeviceTransport
    {
        private readonly string _why;
        /// <summary>
        /// A null or empty reason is replaced, so ConnectAsync always reports some detail.
        /// </summary>
        public UnavailableTransport(string why) { _why = String.IsNullOrEmpty(why) ? "Bluetooth can't be used on this computer." : why; }

        /// <summary>
        /// Handlers are accepted and dropped, and none of these events ever fires, so callers can
        /// subscribe as they would to a real transport.
        /// </summary>
        public event Action<byte[]> Notified { add { } remove { } }
        public event Action<string> Lost { add { } remove { } }
        public event Action<string, string> Log { add { } remove { } }
        public event Action<int> Battery { add { } remove { } }

        public Task<ConnectResult> ConnectAsync(CancellationToken token) { return Task.FromResult(ConnectResult.Not(_why)); }
        public void Write(byte[] data) { }
        public void WriteRegister(byte[] data) { }
        public void Dispose() { }
    }
}

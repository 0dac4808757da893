using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    // The single owner of the phone remote's server — one listener for the whole process,
    // either switched on and answering or shut down. It follows the settings switch, not
    // the scenes.
    public static class PhoneRemoteLink
    {
        private static PhoneRemoteServer s_server;
        private static int s_port;

        // The address the page can be reached at.
        private static string s_pageAddress;

        private static bool s_hooked;

        // Null while the switch is off.
        public static PhoneRemoteServer Server => s_server;

        // The page's address — null while the switch is off, exactly like Server.
        public static string PageAddress => s_server == null ? null : s_pageAddress;

        // Brings the server in line with the settings and returns it — null when the switch
        // is off. A server running on the configured port is left alone; a changed port or a
        // switch flipped off stops it first.
        public static PhoneRemoteServer Follow(LannoRexSettings settings)
        {
            var enabled = settings != null && settings.phoneRemote;
            int port = settings?.phoneRemotePort ?? 0;
            // Same switch and port keeps the running server; anything else stops it, and only an
            // enabled switch builds a new one.
            if (s_server != null && enabled && s_port == port) return s_server;

            Stop();
            if (!enabled) return null;

            Hook();
            s_port = port;
            // Started straight away; if the port is taken, PhoneRemoteHost.Update keeps retrying
            // Start.
            s_server = new PhoneRemoteServer(port, null, null, null, true);
            // Looked up before Start so PageAddress is set as soon as the server exists.
            FindAddress();
            s_server.Start();
            return s_server;
        }

        // Asks again for this machine's LAN address for the page.
        public static void FindAddress()
        {
            // Null while there is no server, so PageAddress and Server go null together.
            s_pageAddress = s_server == null
                ? null
                : LanAddress.PageAddress(LanAddress.OfThisPc(), s_port);
        }

        public static void Shutdown()
        {
            Stop();
        }

        private static void Stop()
        {
            var server = s_server;
            s_server = null;
            s_pageAddress = null;
            // Presses the remote made are released so none stays held once the server is gone.
            GameControls.Remote.Clear();
            server?.Dispose();
        }

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            Application.quitting += Shutdown;
        }

        // Each editor Play starts fresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlay()
        {
            Shutdown();
        }
    }
}

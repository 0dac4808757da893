using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LannoRex.Connectors
{
    /// <summary>
    /// This computer's address on the home network, and whether another address is on it.
    /// </summary>
    public static class LanAddress
    {
        /// <summary>One network this computer stands on: an address and its prefix length.</summary>
        public sealed class Subnet
        {
            public Subnet(IPAddress network, int prefixLength)
            {
                Network = network;
                PrefixLength = prefixLength;
            }

            public IPAddress Network { get; }
            public int PrefixLength { get; }

            /// <summary>Whether the address shares this network's first PrefixLength bits.</summary>
            public bool Contains(IPAddress address)
            {
                if (address == null || Network == null) return false;
                if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                byte[] a = address.GetAddressBytes();
                byte[] n = Network.GetAddressBytes();
                if (a.Length != n.Length) return false;
                for (int bit = 0; bit < PrefixLength && bit < a.Length * 8; bit++)
                {
                    int mask = 0x80 >> (bit % 8);
                    if ((a[bit / 8] & mask) != (n[bit / 8] & mask)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A home-network address: 10/8, 172.16/12, 192.168/16, link-local, an IPv6 unique-local
        /// or link-local address, or this computer itself.
        /// </summary>
        public static bool IsPrivate(IPAddress address)
        {
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                byte first = address.GetAddressBytes()[0];
                return address.IsIPv6LinkLocal || (first & 0xFE) == 0xFC;
            }
            byte[] b = address.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>Whether the address is on one of the given networks.</summary>
        public static bool OnLink(IPAddress address, IReadOnlyList<Subnet> subnets)
        {
            if (subnets == null) return false;
            foreach (Subnet subnet in subnets)
            {
                if (subnet != null && subnet.Contains(address)) return true;
            }
            return false;
        }

        /// <summary>This computer's private IPv4 address on a network that is up, or null.</summary>
        public static string OfThisPc()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress address = unicast.Address;
                        if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address) && IsPrivate(address))
                            return address.ToString();
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            return null;
        }

        /// <summary>The remote page's address for a phone, or null without an address.</summary>
        public static string PageAddress(string address, int port)
        {
            return string.IsNullOrEmpty(address) ? null : "http://" + address + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";
        }
    }
}

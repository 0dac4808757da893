using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace LannoRex.Connectors.Nova
{
    /// <summary>
    /// Finds a Nova worth talking to, without being told where to look.
    ///
    /// A Nova answers for two things on the usual service-discovery address: its
    /// control service, which is where shot messages travel, and its status
    /// service, which is where connection information travels. Both are asked
    /// about together.
    ///
    /// Each question goes out from every interface worth speaking for, and every
    /// answer is read back on the interface that asked. The loopback interface
    /// isn't asked at all, because nothing on the network answers for it.
    /// </summary>
    public static class NovaDiscovery
    {
        public const string ServiceType = "_openapi-nova._tcp.local";
        public const string StatusServiceType = "_openlaunch-ws._tcp.local";

        private static readonly IPEndPoint MulticastGroup = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        // The record types read out of an answer.
        private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33;

        /// <summary>The first Nova to answer, or <c>null</c> if none did.</summary>
        public static NovaFound Find(int timeoutMs = 3000)
        {
            var found = FindAll(timeoutMs);
            return found.Count > 0 ? found[0] : null;
        }

        public static IReadOnlyList<NovaFound> FindAll(int timeoutMs = 3000)
        {
            var answers = new List<NovaFound>();
            var sockets = new List<Socket>();
            try
            {
                var query = Query(new[] { ServiceType, StatusServiceType });
                foreach (var local in LocalAddresses())
                {
                    var socket = Open(local);
                    if (socket == null) continue;
                    sockets.Add(socket);
                    try { socket.SendTo(query, MulticastGroup); }
                    catch (SocketException) { }
                }

                var buffer = new byte[9000];
                var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (sockets.Count > 0 && DateTime.UtcNow < end)
                {
                    var readable = new List<Socket>(sockets);
                    // Select takes microseconds, so the milliseconds left are multiplied by 1000;
                    // at least one millisecond is waited so a deadline just reached never becomes
                    // a zero wait. With 250 ms left this waits 250000 microseconds.
                    Socket.Select(readable, null, null, (int)Math.Max(1d, (end - DateTime.UtcNow).TotalMilliseconds) * 1000);
                    // Nothing readable before the deadline ends the whole wait, even if time
                    // remains.
                    if (readable.Count == 0) break;

                    foreach (var socket in readable)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int count;
                        try { count = socket.ReceiveFrom(buffer, ref from); }
                        catch (SocketException) { continue; }

                        // The shared buffer is reused for every receive, so each answer is copied
                        // out at its exact length before parsing.
                        var answer = new byte[count];
                        Array.Copy(buffer, answer, count);
                        var found = Parse(answer, (from as IPEndPoint)?.Address?.ToString());
                        if (found != null) answers.Add(found);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException ||
                                      e is InvalidOperationException || e is NetworkInformationException) { }
            finally
            {
                // Sockets are closed however the search ended, including after a failure part way
                // through opening them.
                foreach (var socket in sockets) socket.Close();
            }
            // Every answer from every interface is kept until now; the same Nova heard on two
            // interfaces is folded into one entry here.
            return Merge(answers);
        }

        /// <summary>
        /// One entry per Nova however many times it answered. The address of the
        /// first answer is kept; a port the first answer didn't carry is taken
        /// from a later one.
        /// </summary>
        public static IReadOnlyList<NovaFound> Merge(IEnumerable<NovaFound> answers)
        {
            var merged = new List<NovaFound>();
            foreach (var answer in answers)
            {
                if (answer == null) continue;
                // Novas are told apart by name alone, ignoring case; two answers with the same
                // name and different addresses count as one Nova.
                int at = merged.FindIndex(n => string.Equals(n.Name, answer.Name, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                {
                    merged.Add(answer);
                    continue;
                }
                var known = merged[at];
                // A port still at its default counts as not carried, so a later answer's port
                // replaces it; a port that was carried is never overwritten.
                merged[at] = new NovaFound(known.Name, known.Address,
                    known.Port == NovaSession.DefaultPort ? answer.Port : known.Port,
                    known.Serial,
                    known.StatusPort == NovaSession.DefaultStatusPort ? answer.StatusPort : known.StatusPort);
            }
            return merged;
        }

        public static byte[] Query(string service) => Query(new[] { service });

        /// <summary>A "is anyone there" note, one question per service wanted.</summary>
        public static byte[] Query(IReadOnlyList<string> services)
        {
            var bytes = new List<byte>();
            PutUInt16(bytes, 0);                 // id, always zero over multicast
            PutUInt16(bytes, 0);                 // flags
            PutUInt16(bytes, services.Count);    // questions, one for each service wanted
            PutUInt16(bytes, 0);                 // answers
            PutUInt16(bytes, 0);                 // authority
            PutUInt16(bytes, 0);                 // additional
            foreach (var service in services)
            {
                WriteName(bytes, service);
                PutUInt16(bytes, TypePtr);
                PutUInt16(bytes, 1);             // internet
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Pulls the address, port and serial out of a note, whichever of the two
        /// services the note is about. Null for a note that isn't one of ours.
        ///
        /// The address the note came from stands in when the note carries no
        /// address for the host it names.
        /// </summary>
        public static NovaFound Parse(byte[] message, string fromAddress)
        {
            if (message == null || message.Length < 12) return null;
            try
            {
                // The header's counts are big-endian at fixed places: questions at 4, then
                // answers, authority and additional records at 6, 8 and 10, all read as one run of
                // records.
                int questions = Read16(message, 4);
                int records = Read16(message, 6) + Read16(message, 8) + Read16(message, 10);
                int offset = 12;

                // Each question is a name followed by four bytes of type and class, which are
                // skipped.
                for (int q = 0; q < questions; q++) { ReadName(message, ref offset); offset += 4; }

                string instance = null, host = null, serial = null;
                int port = 0, statusPort = 0;
                var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                for (int r = 0; r < records; r++)
                {
                    string name = ReadName(message, ref offset);
                    int type = Read16(message, offset);
                    // A record is name, type, class, a four-byte time to live, then the data
                    // length; that puts the length eight bytes past the type.
                    int length = Read16(message, offset + 8);
                    int data = offset + 10;
                    // A record that claims more data than the message holds makes the whole note
                    // unusable.
                    if (data + length > message.Length) return null;

                    // These loose matches let an SRV or TXT record whose name is an instance of
                    // either service count, while a PTR must name the service exactly.
                    bool controlService = name.IndexOf("_openapi-nova", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool statusService = name.IndexOf("_openlaunch-ws", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (type == TypePtr && (IsService(name, ServiceType) || IsService(name, StatusServiceType)))
                    {
                        int at = data;
                        // The first instance named wins; later PTR records in the same note don't
                        // replace it.
                        instance = instance ?? ReadName(message, ref at);
                    }
                    else if (type == TypeSrv && (controlService || statusService) && length >= 6)
                    {
                        // SRV data is priority, weight, port, then the target host name, so the
                        // port sits four bytes in and the host six.
                        int at = data + 6;
                        int found = Read16(message, data + 4);
                        // The port goes to whichever service the record names; a record naming
                        // both is taken as the control service.
                        if (controlService) port = found; else statusPort = found;
                        host = host ?? ReadName(message, ref at);
                        instance = instance ?? name;
                    }
                    else if (type == TypeTxt && (controlService || statusService))
                    {
                        serial = serial ?? TxtValue(message, data, length, "serial");
                    }
                    else if (type == TypeA && length == 4)
                    {
                        // A records are kept for every host named, so the SRV target can be
                        // matched to its address whatever order the records come in.
                        addresses[name.TrimEnd('.')] = message[data] + "." + message[data + 1] + "." + message[data + 2] + "." + message[data + 3];
                    }

                    // The next record starts after this one's data, whatever name compression was
                    // used inside it.
                    offset = data + length;
                }

                if (instance == null) return null;

                // With no A record for the SRV target, the sender's address is used instead; with
                // neither, the note is dropped.
                string address = host != null && addresses.TryGetValue(host.TrimEnd('.'), out var known) ? known : fromAddress;
                if (string.IsNullOrEmpty(address)) return null;

                string instanceName = instance.TrimEnd('.');
                // An instance such as "Nova._openapi-nova._tcp.local" is cut back to "Nova".
                int end = instanceName.IndexOf("._", StringComparison.Ordinal);
                return new NovaFound(end > 0 ? instanceName.Substring(0, end) : instanceName, address,
                    port > 0 ? port : NovaSession.DefaultPort, serial,
                    statusPort);
            }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        private static bool IsService(string name, string service)
            => name.TrimEnd('.').Equals(service, StringComparison.OrdinalIgnoreCase);

        // A TXT record's strings each read "key=value".
        private static string TxtValue(byte[] message, int data, int length, string key)
        {
            int at = data, end = data + length;
            while (at < end)
            {
                int n = message[at];
                // A string that runs past the record's data ends the search with nothing found.
                if (at + 1 + n > end) return null;
                string text = Encoding.UTF8.GetString(message, at + 1, n);
                int equals = text.IndexOf('=');
                // A string with no key before its "=" is passed over.
                if (equals > 0 && string.Equals(text.Substring(0, equals), key, StringComparison.OrdinalIgnoreCase))
                    return text.Substring(equals + 1);
                at += 1 + n;
            }
            return null;
        }

        private static List<IPAddress> LocalAddresses()
        {
            var addresses = new List<IPAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(unicast.Address)) continue;
                        addresses.Add(unicast.Address);
                    }
                }
            }
            catch (Exception e) when (e is NetworkInformationException || e is NotSupportedException || e is NotImplementedException) { }
            // With no usable interface found, one socket on any address still sends the question,
            // out whichever interface the system picks.
            if (addresses.Count == 0) addresses.Add(IPAddress.Any);
            return addresses;
        }

        private static Socket Open(IPAddress local)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(local, 0));
                // Pins outgoing multicast to this interface, so each interface asks for itself.
                if (!local.Equals(IPAddress.Any)) socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                // The query goes out with a time to live of 255.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                return socket;
            }
            catch (SocketException) { socket.Close(); return null; }
        }

        // A DNS name is lengths and words: each bit headed by how many letters it
        // has, and a zero length where the name ends.

        private static void WriteName(List<byte> bytes, string name)
        {
            foreach (var bit in name.TrimEnd('.').Split('.'))
            {
                var word = Encoding.UTF8.GetBytes(bit);
                // Each word must be under 64 bytes; a longer one would write a length byte that
                // reads as a pointer.
                bytes.Add((byte)word.Length);
                bytes.AddRange(word);
            }
            bytes.Add(0);
        }

        // A name can be written out word by word, ending in a zero length, or
        // point to one held elsewhere in the message. A byte that leads with both
        // bits is such a pointer, with where the rest is held in it and the next
        // byte; a byte that leads with neither heads a word.

        private static string ReadName(byte[] message, ref int at)
        {
            var bits = new List<string>();
            int jumps = 0, place = at;
            bool jumped = false;
            while (true)
            {
                // A length byte of zero ends the name.
                int length = message[place];
                if (length == 0)
                {
                    place++;
                    break;
                }
                if ((length & 0xC0) == 0xC0)
                {
                    // The pointer is the low six bits of this byte and all of the next, an offset
                    // from the start of the message.
                    int to = ((length & 0x3F) << 8) | message[place + 1];
                    // After the first jump the caller's position stays just past the pointer,
                    // since the rest of the name isn't inline.
                    if (!jumped) at = place + 2;
                    jumped = true;
                    place = to;
                    // More than 16 jumps is taken as a loop and thrown as out of range, which the
                    // parser treats as a bad note.
                    if (++jumps > 16) throw new IndexOutOfRangeException("A name that points round in a loop.");
                    continue;
                }
                bits.Add(Encoding.UTF8.GetString(message, place + 1, length));
                place += 1 + length;
            }
            if (!jumped) at = place;
            return string.Join(".", bits);
        }

        private static int Read16(byte[] message, int at) => (message[at] << 8) | message[at + 1];

        private static void PutUInt16(List<byte> bytes, int value)
        {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)value);
        }
    }
}

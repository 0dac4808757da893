using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LannoRex.Connectors;

namespace LannoRex.Game
{
    // The phone remote's listener: takes the phones' HTTP connections, cuts each request out
    // with RemoteRequestReader, lets PhoneRemoteService answer it, and writes the answer back.
    // All the rules (who may ask, how fast, pairing) live in the service; this only carries bytes.
    public sealed class PhoneRemoteServer : IDisposable
    {
        // Connections open at once; past this a new one is closed straight away.
        public const int MaxConnections = 16;

        // A connection that says nothing for this long is closed.
        private const int IdleMs = 15000;

        private readonly int _port;
        private readonly bool _anyAddress;
        private readonly Func<double> _clock;
        private readonly object _lock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private volatile bool _running;

        // pairing, clock and subnets may be null: a new pairing, this process's clock in seconds,
        // and any private address. anyAddress listens on every network of this computer (the
        // phones' way in); off, on this computer only.
        public PhoneRemoteServer(int port, RemotePairing pairing, Func<double> clock,
                                 IReadOnlyList<LanAddress.Subnet> subnets, bool anyAddress)
        {
            _port = port;
            _anyAddress = anyAddress;
            var watch = Stopwatch.StartNew();
            _clock = clock ?? (() => watch.Elapsed.TotalSeconds);
            Service = new PhoneRemoteService(port, pairing ?? new RemotePairing(), _clock) { Subnets = subnets };
        }

        public PhoneRemoteService Service { get; }

        public bool IsRunning => _running;

        // Why the last Start could not open the port, or "" when it could.
        public string LastError { get; private set; } = string.Empty;

        // The service's clock, in seconds.
        public double Now => _clock();

        // The port listened on: the one asked for, or the one given when 0 was asked for.
        public int Port => Service.Port;

        // Opens the port; false while it is taken, so the caller can try again later.
        public bool Start()
        {
            if (_running) return true;
            var listener = new TcpListener(_anyAddress ? IPAddress.Any : IPAddress.Loopback, _port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                LastError = "Port " + _port + " could not be opened: " + ex.Message;
                LannoRex.Core.GolfLog.Warn(PhoneRemoteService.LogCategory, LastError);
                return false;
            }
            LastError = string.Empty;
            _listener = listener;
            Service.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _running = true;
            new Thread(Accept) { IsBackground = true, Name = "Phone remote" }.Start();
            return true;
        }

        public void Dispose()
        {
            _running = false;
            try { _listener?.Stop(); } catch (SocketException) { }
            lock (_lock)
            {
                foreach (var client in _clients) client.Close();
                _clients.Clear();
            }
        }

        private void Accept()
        {
            while (_running)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    break;
                }
                lock (_lock)
                {
                    if (_clients.Count >= MaxConnections) { client.Close(); continue; }
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "Phone remote connection" }.Start();
            }
            _running = false;
        }

        private void Serve(TcpClient client)
        {
            var buffer = new byte[RemoteRequestReader.MaxRequestBytes];
            int count = 0;
            try
            {
                var from = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                if (from.IsIPv4MappedToIPv6) from = from.MapToIPv4();
                var stream = client.GetStream();
                stream.ReadTimeout = IdleMs;
                while (_running)
                {
                    var status = RemoteRequestReader.TryRead(buffer, count, out var request, out var consumed, out var refusal);
                    if (status == RemoteReadStatus.Refused)
                    {
                        Write(stream, RemoteResponse.Refused(refusal).ToBytes(false));
                        return;
                    }
                    if (status == RemoteReadStatus.NeedMore)
                    {
                        // A full buffer that still makes no request is refused by the reader itself.
                        int read = stream.Read(buffer, count, buffer.Length - count);
                        if (read <= 0) return;
                        count += read;
                        continue;
                    }
                    var response = Service.Handle(request, from);
                    Write(stream, response.ToBytes(request.KeepAlive));
                    if (!request.KeepAlive || response.Close) return;
                    // What came after this request stays as the start of the next one.
                    Buffer.BlockCopy(buffer, consumed, buffer, 0, count - consumed);
                    count -= consumed;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // A phone that went away, or said nothing for too long: nothing to answer.
            }
            finally
            {
                lock (_lock) _clients.Remove(client);
                client.Close();
            }
        }

        private static void Write(NetworkStream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
    }
}

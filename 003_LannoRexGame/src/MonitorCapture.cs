using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LannoRex.Connectors;

namespace LannoRex.Game
{
    /// <summary>
    /// Records what a launch monitor the game can't read yet sends on its own network, for a
    /// problem report: connects to its address, only listens (never sends), and keeps the bytes
    /// heard for a while, with the time each piece arrived.
    /// </summary>
    public sealed class MonitorCapture
    {
        /// <summary>The most bytes kept, so the report's text stays within its own cap.</summary>
        public const int MostBytes = 96 * 1024;

        private const int ConnectTimeoutMs = 5000;

        private readonly string _host;
        private readonly int _port;
        private readonly double _seconds;
        private readonly StringBuilder _text = new StringBuilder();
        private readonly object _lock = new object();
        private volatile CaptureState _state = CaptureState.Idle;
        private volatile bool _stopping;
        private string _error = string.Empty;
        private long _bytes;
        private DateTime _startedUtc;
        private TcpClient _client;

        public MonitorCapture(string host, int port, double seconds)
        {
            _host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
            _port = port;
            _seconds = seconds;
        }

        /// <summary>The capture started last, from anywhere; null before any or after <see cref="ClearLast"/>.</summary>
        public static MonitorCapture Last { get; private set; }

        /// <summary>Forgets the last capture, stopping it if it still runs.</summary>
        public static void ClearLast()
        {
            Last?.Stop();
            Last = null;
        }

        public CaptureState State => _state;

        public bool IsRunning => _state == CaptureState.Connecting || _state == CaptureState.Listening;

        /// <summary>One line on where the capture stands.</summary>
        public string Detail
        {
            get
            {
                string where = _host + ":" + _port.ToString(CultureInfo.InvariantCulture);
                long bytes = Interlocked.Read(ref _bytes);
                switch (_state)
                {
                    case CaptureState.Connecting: return "Connecting to " + where + "…";
                    case CaptureState.Listening:
                        return string.Format(CultureInfo.InvariantCulture, "Listening to {0}: {1} bytes in {2:F0} s.",
                            where, bytes, (DateTime.UtcNow - _startedUtc).TotalSeconds);
                    case CaptureState.Done: return string.Format(CultureInfo.InvariantCulture, "Captured {0} bytes from {1}.", bytes, where);
                    case CaptureState.Failed: return "Could not listen to " + where + ": " + _error;
                    default: return "Not started.";
                }
            }
        }

        /// <summary>Starts listening on a thread of its own; it ends by itself after its time.</summary>
        public void Start()
        {
            if (IsRunning) return;
            _stopping = false;
            _state = CaptureState.Connecting;
            Last = this;
            new Thread(Run) { IsBackground = true, Name = "Monitor capture" }.Start();
        }

        public void Stop()
        {
            _stopping = true;
            // Closing the socket wakes a read that is waiting.
            try { _client?.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>What was heard, one line a piece: seconds since the start, the bytes in hex, and their printable text.</summary>
        public string Text()
        {
            lock (_lock)
            {
                return "Capture of " + _host + ":" + _port.ToString(CultureInfo.InvariantCulture) + " (" + _state + ")\n" + _text;
            }
        }

        private void Run()
        {
            var buffer = new byte[4096];
            try
            {
                _client = new TcpClient();
                if (!_client.ConnectAsync(_host, _port).Wait(ConnectTimeoutMs))
                    throw new TimeoutException("no answer in " + (ConnectTimeoutMs / 1000) + " s");
                _startedUtc = DateTime.UtcNow;
                _state = CaptureState.Listening;
                var stream = _client.GetStream();
                stream.ReadTimeout = 500;
                while (!_stopping && (DateTime.UtcNow - _startedUtc).TotalSeconds < _seconds && Interlocked.Read(ref _bytes) < MostBytes)
                {
                    int read;
                    try { read = stream.Read(buffer, 0, buffer.Length); }
                    catch (System.IO.IOException) when (!_stopping && _client.Connected) { continue; }
                    if (read <= 0) break;
                    Keep(buffer, Math.Min(read, (int)(MostBytes - Interlocked.Read(ref _bytes))));
                }
                _state = CaptureState.Done;
            }
            catch (Exception ex)
            {
                // A stop asked for ends as done, whatever the socket said on the way out.
                if (_stopping && _state == CaptureState.Listening) { _state = CaptureState.Done; }
                else
                {
                    _error = (ex is AggregateException ? ex.InnerException ?? ex : ex).Message;
                    _state = CaptureState.Failed;
                }
            }
            finally
            {
                try { _client?.Close(); } catch (ObjectDisposedException) { }
            }
        }

        private void Keep(byte[] data, int count)
        {
            var hex = new StringBuilder(count * 3);
            var printable = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                hex.Append(data[i].ToString("x2", CultureInfo.InvariantCulture)).Append(' ');
                printable.Append(data[i] >= 0x20 && data[i] < 0x7f ? (char)data[i] : '.');
            }
            lock (_lock)
            {
                _text.AppendFormat(CultureInfo.InvariantCulture, "+{0:F3}s {1} bytes: {2}| {3}\n",
                    (DateTime.UtcNow - _startedUtc).TotalSeconds, count, hex, printable);
            }
            Interlocked.Add(ref _bytes, count);
        }
    }
}

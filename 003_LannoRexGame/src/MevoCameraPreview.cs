using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LannoRex.Game
{
    /// <summary>
    /// The Mevo's live camera for aligning it: reads the JPEG frames the monitor streams over HTTP
    /// on its own Wi-Fi and keeps the newest one for the setup panel. Nothing is recorded or sent
    /// back; a dropped stream is asked for again until the preview is disposed.
    /// </summary>
    public sealed class MevoCameraPreview : IDisposable
    {
        /// <summary>A frame older than this no longer counts as live.</summary>
        private const double FreshSeconds = 2.0;
        private const int RetryMs = 2000;
        /// <summary>A frame larger than this is thrown away as a broken stream.</summary>
        private const int MostFrameBytes = 4 * 1024 * 1024;

        private readonly Uri _address;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _lock = new object();
        private byte[] _frame;
        private bool _frameTaken = true;
        private DateTime _frameUtc = DateTime.MinValue;
        private volatile string _status = "Connecting to the Mevo's camera…";

        /// <summary>Starts reading at once. A host that makes no address throws ArgumentException or UriFormatException.</summary>
        public MevoCameraPreview(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("No camera host.", nameof(host));
            _address = new UriBuilder("http", host.Trim(), port, "/").Uri;
            Task.Run(() => Read(_stop.Token));
        }

        /// <summary>Whether a frame came in within the last couple of seconds.</summary>
        public bool HasFreshFrame
        {
            get { lock (_lock) return (DateTime.UtcNow - _frameUtc).TotalSeconds < FreshSeconds; }
        }

        public string Status => _status;

        /// <summary>The newest frame's JPEG bytes once, or null when none came since the last take.</summary>
        public byte[] TakeFrame()
        {
            lock (_lock)
            {
                if (_frameTaken) return null;
                _frameTaken = true;
                return _frame;
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
        }

        private async Task Read(CancellationToken stop)
        {
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        using (var response = await http.GetAsync(_address, HttpCompletionOption.ResponseHeadersRead, stop))
                        {
                            response.EnsureSuccessStatusCode();
                            _status = "Live camera. Shots are paused while it is open.";
                            using (var stream = await response.Content.ReadAsStreamAsync())
                                await Frames(stream, stop);
                        }
                        _status = "The camera stream ended. Trying again…";
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                    catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is OperationCanceledException)
                    {
                        _status = "No camera image: " + ex.Message + " Trying again…";
                    }
                    try { await Task.Delay(RetryMs, stop); } catch (OperationCanceledException) { return; }
                }
            }
        }

        /// <summary>
        /// Cuts the stream into JPEG images by their start (FF D8) and end (FF D9) marks, whatever
        /// multipart headers stand between them.
        /// </summary>
        private async Task Frames(Stream stream, CancellationToken stop)
        {
            var buffer = new byte[64 * 1024];
            var frame = new MemoryStream();
            bool inFrame = false;
            int previous = -1;
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, stop)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    int b = buffer[i];
                    if (!inFrame)
                    {
                        if (previous == 0xFF && b == 0xD8)
                        {
                            inFrame = true;
                            frame.SetLength(0);
                            frame.WriteByte(0xFF);
                            frame.WriteByte(0xD8);
                        }
                    }
                    else
                    {
                        frame.WriteByte((byte)b);
                        if (previous == 0xFF && b == 0xD9)
                        {
                            inFrame = false;
                            lock (_lock)
                            {
                                _frame = frame.ToArray();
                                _frameTaken = false;
                                _frameUtc = DateTime.UtcNow;
                            }
                            b = -1;
                        }
                        else if (frame.Length > MostFrameBytes)
                        {
                            inFrame = false;
                        }
                    }
                    previous = b;
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoRex.Connectors.Nova
{
    /// <summary>
    /// The Nova's status service: a WebSocket on its status port that says what the Nova is.
    /// Each text message is read as one JSON object; "firmware", "uptime" (seconds) and "shots"
    /// are taken when present.
    /// </summary>
    public static class NovaStatusFeed
    {
        /// <summary>
        /// Connects to ws://host:port/ and hands every message to <paramref name="heard"/> (one that
        /// is not a JSON object as null) until <paramref name="keepGoing"/> says stop, the Nova
        /// closes, or half a second passes with nothing; the caller asks again a few seconds later.
        /// True when the service answered.
        /// </summary>
        public static bool Run(string host, int port, int timeoutMs, Func<bool> keepGoing, Action<NovaStatus> heard)
        {
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    using (var connect = new CancellationTokenSource(timeoutMs))
                        socket.ConnectAsync(new Uri("ws://" + host + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/"), connect.Token).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is UriFormatException)
                {
                    return false;
                }

                var buffer = new byte[4096];
                var message = new MemoryStream();
                try
                {
                    while (keepGoing() && socket.State == WebSocketState.Open)
                    {
                        WebSocketReceiveResult result;
                        using (var wait = new CancellationTokenSource(500))
                        {
                            try { result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), wait.Token).GetAwaiter().GetResult(); }
                            catch (OperationCanceledException) { break; }
                        }
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        heard(Read(Encoding.UTF8.GetString(message.ToArray())));
                        message.SetLength(0);
                    }
                }
                catch (Exception e) when (e is WebSocketException || e is IOException)
                {
                }
                return true;
            }
        }

        /// <summary>The status in one message, or null when it is not a JSON object.</summary>
        public static NovaStatus Read(string json)
        {
            JObject o;
            try { o = JObject.Parse(json); }
            catch (JsonException) { return null; }
            return new NovaStatus
            {
                Firmware = (string)o["firmware"],
                UptimeSeconds = (double?)o["uptime"],
                ShotCount = (int?)o["shots"],
            };
        }
    }
}

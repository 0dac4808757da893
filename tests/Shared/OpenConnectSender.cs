/*
 * OpenConnectSender connects to a port on loopback, sends raw UTF-8 JSON with Send, and returns
 * the game's replies one parsed object at a time through Reply. One read can hold several objects,
 * or a part of one. JsonObjectFramer collects the complete objects into a queue. Reply drains that
 * queue before it reads from the socket again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using LannoRex.Connectors;
using Newtonsoft.Json.Linq;

namespace LannoRex.Tests
{
    // A launch monitor's end of an OpenConnect link: writes JSON, reads the replies one object at a time.
    public sealed class OpenConnectSender : IDisposable
    {
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly JsonObjectFramer _framer = new JsonObjectFramer();
        readonly List<string> _replies = new List<string>();

        public OpenConnectSender(int port)
        {
            _client = new TcpClient("127.0.0.1", port);
            _stream = _client.GetStream();
            // Because of the 5-second timeout, Reply throws instead of hanging when the game never
            // answers.
            _stream.ReadTimeout = 5000;
        }

        public void Send(string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            _stream.Write(bytes, 0, bytes.Length);
        }

        public JObject Reply()
        {
            var buffer = new byte[4096];
            // Reads until at least one complete object is queued; any extra objects from the same
            // read wait for later calls.
            while (_replies.Count == 0)
            {
                int n = _stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the game closed its end, and no further reply can
                // arrive.
                if (n <= 0) throw new IOException("The game closed the connection.");
                _framer.Append(Encoding.UTF8.GetString(buffer, 0, n), _replies);
            }
            string first = _replies[0];
            _replies.RemoveAt(0);
            return JObject.Parse(first);
        }

        public void Dispose() => _client.Dispose();
    }
}

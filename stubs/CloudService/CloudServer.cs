// Stand-in for the game's online service (the server behind LannoRex.Cloud's HttpCloudTransport).
// Plain and in memory, on loopback only; written from the calls CloudApiClient, CloudSession and
// LobbyLink make. It sends no e-mail, takes no payment and issues no licence.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;

namespace CloudService
{
    /// <summary>
    /// The HTTP side: one listener on 127.0.0.1, a table of routes, and the error envelope the client
    /// reads (<see cref="ApiError"/>). Everything it holds lives in this object and dies with it.
    /// </summary>
    public sealed partial class CloudServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly List<Route> _routes = new List<Route>();
        readonly TextWriter _console;

        /// <summary>Guards every table below; held only for short, synchronous work.</summary>
        readonly object _gate = new object();

        public CloudServer(int port, TextWriter console = null)
        {
            Port = port > 0 ? port : FreePort();
            _console = console ?? Console.Out;
            BaseUrl = "http://127.0.0.1:" + Port;
            Site = new SiteInfo { websiteEnabled = true, paymentsLive = false, publicUrl = BaseUrl };
            _listener.Prefixes.Add(BaseUrl + "/");
            AccountRoutes();
            SocialRoutes();
            PlayRoutes();
            MapRoutes();
        }

        public int Port { get; }

        /// <summary>What the game's <c>cloudApiUrl</c> setting points at.</summary>
        public string BaseUrl { get; }

        /// <summary>What GET /v1/site answers: payments are never live here.</summary>
        public SiteInfo Site { get; }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            try { _listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Say(string line)
        {
            lock (_console)
                _console.WriteLine(line);
        }

        async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                _ = Task.Run(() => ServeAsync(context));
            }
        }

        async Task ServeAsync(HttpListenerContext context)
        {
            try
            {
                string[] parts = Parts(context.Request.Url.AbsolutePath);
                if (context.Request.IsWebSocketRequest)
                {
                    await LiveAsync(context, parts).ConfigureAwait(false);
                    return;
                }
                Call call = new Call
                {
                    Method = context.Request.HttpMethod,
                    Query = context.Request.QueryString,
                    Token = Bearer(context.Request.Headers["Authorization"]),
                };
                using (MemoryStream body = new MemoryStream())
                {
                    await context.Request.InputStream.CopyToAsync(body).ConfigureAwait(false);
                    call.Bytes = body.ToArray();
                }
                call.Body = Encoding.UTF8.GetString(call.Bytes);
                Reply reply = Dispatch(call, parts);
                await WriteAsync(context.Response, reply).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
            {
                // The caller went away; nothing is left to answer.
            }
        }

        Reply Dispatch(Call call, string[] parts)
        {
            foreach (Route route in _routes)
            {
                string[] args;
                if (route.Method != call.Method || !route.Matches(parts, out args)) continue;
                call.Args = args;
                try
                {
                    lock (_gate)
                    {
                        if (route.SignedIn)
                        {
                            Reply refused = SignedIn(call);
                            if (refused != null) return refused;
                        }
                        return route.Handler(call);
                    }
                }
                catch (Exception ex)
                {
                    string reference = Guid.NewGuid().ToString("N").Substring(0, 8);
                    Say("Error " + reference + " on " + call.Method + " /" + string.Join("/", parts) + ": " + ex);
                    return new Reply(500, new ApiError(ApiError.ServerError, "The cloud had a problem.") { reference = reference });
                }
            }
            // An address nobody serves answers a bare 404, which the client reads as a route this
            // service does not have.
            return new Reply(404, null);
        }

        static async Task WriteAsync(HttpListenerResponse response, Reply reply)
        {
            response.StatusCode = reply.Status;
            foreach (KeyValuePair<string, string> header in reply.Headers)
                response.Headers[header.Key] = header.Value;
            byte[] bytes = reply.Bytes;
            if (bytes == null && reply.Json != null)
            {
                bytes = Encoding.UTF8.GetBytes(CloudJson.Write(reply.Json));
                response.ContentType = "application/json; charset=utf-8";
            }
            else if (bytes != null)
            {
                response.ContentType = "application/gzip";
            }
            bytes = bytes ?? Array.Empty<byte>();
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            response.Close();
        }

        static string[] Parts(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.UnescapeDataString(parts[i]);
            return parts;
        }

        static string Bearer(string header)
        {
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            return header.Substring("Bearer ".Length).Trim();
        }

        void On(string method, string pattern, Func<Call, Reply> handler, bool signedIn = true)
        {
            _routes.Add(new Route(method, pattern.Trim('/').Split('/'), handler, signedIn));
        }

        static Reply Ok(object body) => new Reply(200, body);

        static Reply Fail(int status, string code, string message) => new Reply(status, new ApiError(code, message));

        static Reply Unreadable() => Fail(400, ApiError.InvalidRequest, "The request could not be read.");

        static Reply NotFound(string message) => Fail(404, ApiError.NotFound, message);

        static string NewId() => Guid.NewGuid().ToString("N");

        static string Secret()
        {
            byte[] bytes = new byte[32];
            RandomNumberGenerator.Fill(bytes);
            return LicenseToken.ToBase64Url(bytes);
        }

        static string NewCode()
        {
            byte[] bytes = new byte[FriendCodes.Length];
            RandomNumberGenerator.Fill(bytes);
            return FriendCodes.Make(bytes);
        }

        static int Number(NameValueCollection query, string name, int fallback)
        {
            int value;
            return int.TryParse(query[name], out value) ? value : fallback;
        }

        /// <summary>One request as the routes see it.</summary>
        sealed class Call
        {
            public string Method;
            public string[] Args;
            public NameValueCollection Query;
            public string Token;
            public byte[] Bytes;
            public string Body;
            public Account Account;
            public Session Session;

            public T Read<T>() where T : class => CloudJson.Read<T>(Body);
        }

        sealed class Reply
        {
            public Reply(int status, object json)
            {
                Status = status;
                Json = json;
            }

            public int Status;
            public object Json;
            public byte[] Bytes;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        sealed class Route
        {
            readonly string[] _pattern;

            public Route(string method, string[] pattern, Func<Call, Reply> handler, bool signedIn)
            {
                Method = method;
                _pattern = pattern;
                Handler = handler;
                SignedIn = signedIn;
            }

            public string Method { get; }
            public Func<Call, Reply> Handler { get; }
            public bool SignedIn { get; }

            /// <summary>"{}" in the pattern takes any one segment, handed on in order.</summary>
            public bool Matches(string[] parts, out string[] args)
            {
                args = null;
                if (parts.Length != _pattern.Length) return false;
                List<string> taken = new List<string>();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (_pattern[i] == "{}") taken.Add(parts[i]);
                    else if (!string.Equals(_pattern[i], parts[i], StringComparison.Ordinal)) return false;
                }
                args = taken.ToArray();
                return true;
            }
        }
    }
}

namespace LannoRex.Cloud;

/// <summary>
/// The long-lived connection a member keeps open to one lobby. Messages go out from a bounded queue
/// and arrive into a queue the caller drains with <see cref="Poll"/>.
///
/// Built on WebSocket because a lobby needs to hear the others the moment it happens. The socket uses
/// wss:// when the server address is https and ws:// otherwise. Every connection attempt asks for a
/// fresh access token: whoever is signed in now.
/// </summary>
public sealed class LobbyLink : System.IDisposable
{
    /// <summary>What may wait to go out before the link starts refusing it (doc/08 §8.1: a stalled
    /// connection must not be able to eat the host's memory). Only chatter is ever dropped at this depth.</summary>
    public const int MaxPending = 64;

    static readonly Newtonsoft.Json.JsonSerializerSettings s_json = new()
    {
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
        MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
        DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
        // A frame deep enough to be hostile ends the connection rather than the thread (REQUIREMENTS N22).
        MaxDepth = 32,
        Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
    };

    // 1, 2, 4, 8, 15 seconds and then every 15 until the outage limit.
    static readonly System.TimeSpan[] s_backoff =
    {
        System.TimeSpan.FromSeconds(1), System.TimeSpan.FromSeconds(2), System.TimeSpan.FromSeconds(4),
        System.TimeSpan.FromSeconds(8), System.TimeSpan.FromSeconds(15),
    };

    readonly System.Uri _address;
    readonly System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> _token;
    readonly System.Threading.Tasks.Task _running;
    readonly System.Collections.Concurrent.ConcurrentQueue<LobbyMessage> _arrived = new();
    readonly System.Collections.Concurrent.ConcurrentQueue<LobbyMessage> _pending = new();
    readonly System.Threading.SemaphoreSlim _wake = new(0);
    readonly System.Threading.CancellationTokenSource _stop = new();
    long _lastHeardTicks = System.DateTime.UtcNow.Ticks;
    volatile LobbyLinkState _state;
    volatile string? _closedReason;

    /// <summary>Connects to <paramref name="code"/>'s lobby and starts the conversation loop.
    /// <paramref name="accessToken"/> supplies the bearer for each connection attempt - whatever the
    /// client holds at that moment - and returns null when there is nobody to connect for.</summary>
    public LobbyLink(string serverUrl, string code, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> accessToken)
    {
        _address = Address(serverUrl, code);
        _token = accessToken ?? throw new System.ArgumentNullException(nameof(accessToken));
        // Code is normalized the same way Address builds the path, so it matches the address
        // actually used.
        Code = LobbyRules.NormalizeCode(code);
        _running = System.Threading.Tasks.Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>The lobby's join code as the client joined it.</summary>
    public string Code { get; }
    /// <summary>Where the conversation stands.</summary>
    public LobbyLinkState State => _state;
    /// <summary>Why the conversation ended: the host closing the lobby, a removal, the bounds of the
    /// recovery, or leaving; empty while it has not. Once set it stays.</summary>
    public string ClosedReason => _closedReason ?? string.Empty;
    /// <summary>The farewell code the conversation ended with; empty while it has not or when there was none.</summary>
    public string ClosedCode { get; private set; } = string.Empty;
    /// <summary>How many transport connections have been made - the first plus one per recovery.</summary>
    public int Connections { get; private set; }

    /// <summary>The live socket address for a lobby code:
    /// `{base}/v1/lobbies/{code}/live`, scheme keeping its TLS-ness (doc/08 §8.5).</summary>
    public static System.Uri Address(string serverUrl, string code)
    {
        // Trailing slashes are removed before parsing so the appended path never contains a double
        // slash.
        if (!System.Uri.TryCreate((serverUrl ?? string.Empty).Trim().TrimEnd('/'), System.UriKind.Absolute, out var http))
            throw new System.ArgumentException("The cloud address is not an address.", nameof(serverUrl));
        // The same normalization the link joins under: no spellings the server would refuse.
        var codeValue = LobbyRules.NormalizeCode(code);
        if (codeValue.Length == 0) throw new System.ArgumentException("That is not a lobby code.", nameof(code));
        var builder = new System.UriBuilder(http)
        {
            Scheme = http.Scheme == System.Uri.UriSchemeHttps ? "wss" : "ws",
            Path = http.AbsolutePath.TrimEnd('/') + "/v1/lobbies/" + codeValue + "/live",
        };
        // Default ports carry over as -1 (UriBuilder sets 80 for ws); leaving 80 in the address makes
        // the handshake's Host header carry ":80", exactly the mismatch REQUIREMENTS N19 forbids.
        if (builder.Uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }

    /// <summary>Queues a message to go out when the socket allows. Beyond <see cref="MaxPending"/> the
    /// least important kind - chatter - is dropped, never a shot, a result or a leave.</summary>
    public void Send(LobbyMessage message)
    {
        // Once closed nothing is queued, which also keeps a second Leave from going out after the
        // first has closed the link.
        if (message is null || _state == LobbyLinkState.Closed) return;
        var critical = message.t == "shot" || message.t == "holed" || message.t == "leave";
        // Critical kinds bypass the cap, so the queue can grow past MaxPending only by shots,
        // results and leaves.
        if (_pending.Count >= MaxPending && !critical) return;
        _pending.Enqueue(message);
        _wake.Release();
    }

    /// <summary>Takes everything that has arrived since the last call, in order.</summary>
    public System.Collections.Generic.List<LobbyMessage> Poll()
    {
        var result = new System.Collections.Generic.List<LobbyMessage>();
        while (_arrived.TryDequeue(out var message)) result.Add(message);
        return result;
    }

    /// <summary>Says the member is going: the leave is queued behind everything already waiting, and
    /// the link closes once it has gone out.</summary>
    public void Leave() => Send(LobbyMessage.Of("leave"));

    /// <summary>Connect, converse, and - when the close says to - stand up again: never forever.</summary>
    async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken stop)
    {
        System.DateTime? downSince = null;
        var attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            string? token;
            // A token source that throws is treated like one that has nobody to give, so the link
            // closes instead of retrying; cancellation still propagates.
            try { token = await _token(stop).ConfigureAwait(false); }
            catch (System.Exception e) when (e is not System.OperationCanceledException) { token = null; }
            if (string.IsNullOrEmpty(token))
            {
                // Nobody to connect for - the holder was removed or signed out; this link has nothing
                // left to say.
                Finish("You're signed out, so the lobby connection closed.", "removed");
                return;
            }
            string? farewell = null;
            using (var socket = new System.Net.WebSockets.ClientWebSocket())
            {
                // The member's access token rides as a bearer header on the opening request. Never a
                // query string, never serialized anywhere.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                socket.Options.KeepAliveInterval = System.TimeSpan.FromSeconds(30);
                try
                {
                    using (var connect = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stop))
                    {
                        // The 15-second limit applies to the handshake alone; it is linked to stop
                        // so a dispose still cancels a connect in progress.
                        connect.CancelAfter(System.TimeSpan.FromSeconds(15));
                        await socket.ConnectAsync(_address, connect.Token).ConfigureAwait(false);
                    }
                    Connections++;
                    // A fresh timer at every connect: a recovery must not open already timed out.
                    System.Threading.Interlocked.Exchange(ref _lastHeardTicks, System.DateTime.UtcNow.Ticks);
                    attempt = 0;
                    downSince = null;
                    _state = LobbyLinkState.Connected;
                    farewell = await ConverseAsync(socket, stop).ConfigureAwait(false);
                }
                catch (System.Exception e) when (e is System.Net.WebSockets.WebSocketException
                    or System.OperationCanceledException or System.IO.IOException or System.ObjectDisposedException
                    or System.InvalidOperationException)
                {
                    // Failures caused by shutdown leave the loop for the final Finish; every other
                    // listed failure is a silent drop that is retried.
                    if (stop.IsCancellationRequested) break;
                    // unreachable or abandoned with no farewell: recover below
                }
            }
            // A farewell that does not reconnect, or a close already recorded by Finish, ends the
            // loop here with no backoff; only silent drops and reconnecting farewells fall through
            // to recovery.
            if (_state == LobbyLinkState.Closed || (farewell is not null && !LobbyRules.Reconnects(farewell))) return;
            _state = LobbyLinkState.Reconnecting;
            downSince ??= System.DateTime.UtcNow;
            // The five-minute window runs from the first failure of an outage, not from the last
            // attempt, and a successful connect clears it, so each outage gets its own 300
            // seconds.
            if (System.DateTime.UtcNow - downSince.Value > System.TimeSpan.FromSeconds(300))
            {
                Finish("The lobby couldn't be reached for five minutes, so you've left it.", "removed");
                return;
            }
            // A renewal is the server's own instruction to come straight back with a fresh token; the
            // backoff below it only ever exists for the transport that gave no reason at all.
            if (farewell != "renew")
            {
                // attempt is clamped to the last entry, so the fifth and every later wait is 15
                // seconds; a successful connect resets it to 0 so the next outage starts again at
                // 1 second.
                try { await System.Threading.Tasks.Task.Delay(s_backoff[System.Math.Min(attempt++, s_backoff.Length - 1)], stop).ConfigureAwait(false); }
                catch (System.OperationCanceledException) { break; }
            }
        }
        // Reached only when stop was cancelled; Finish keeps any reason already recorded and
        // otherwise falls back to the generic one.
        Finish(null, null);  // stopped on our own leave (or dispose): already closed above
    }

    /// <summary>One connected conversation: write what is queued, read what arrives, until the socket
    /// ends, the server takes the floor, or shutdown is asked. Returns the server's farewell code, when
    /// there was one worth deciding on.</summary>
    async System.Threading.Tasks.Task<string?> ConverseAsync(System.Net.WebSockets.ClientWebSocket socket, System.Threading.CancellationToken stop)
    {
        using var ended = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stop);
        var writing = WriteLoopAsync(socket, ended.Token);
        string? farewell = null;
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var text = await ReadAsync(socket, buffer, stop).ConfigureAwait(false);
                if (text is null) break;  // close handshake or oversize wire
                System.Threading.Interlocked.Exchange(ref _lastHeardTicks, System.DateTime.UtcNow.Ticks);
                LobbyMessage? message;
                try { message = Newtonsoft.Json.JsonConvert.DeserializeObject<LobbyMessage>(text, s_json); }
                catch (Newtonsoft.Json.JsonException) { continue; }  // unreadable frame: ignored
                if (message is null) continue;
                if (message.t == "bye")
                {
                    // A bye without a code becomes the empty string rather than null, so it still
                    // counts as a farewell and is judged by LobbyRules.Reconnects.
                    farewell = message.code ?? string.Empty;
                    // Final unless the server says it is not.
                    if (!LobbyRules.Reconnects(farewell)) Finish(message.reason, farewell);
                }
                // The bye is handed to the caller like any other message, after Finish has already
                // recorded the close.
                _arrived.Enqueue(message);
            }
        }
        finally
        {
            // The writer is stopped and awaited before any close frame is sent, so
            // CloseOutputAsync never overlaps a SendAsync still in flight.
            ended.Cancel();
            try { await writing.ConfigureAwait(false); }
            catch (System.Exception e) when (e is System.OperationCanceledException or System.Net.WebSockets.WebSocketException or System.ObjectDisposedException) { }
        }
        // Only an open or half-closed socket can take a close frame; the two-second bound keeps an
        // unresponsive peer from holding up recovery.
        if (socket.State is System.Net.WebSockets.WebSocketState.Open or System.Net.WebSockets.WebSocketState.CloseReceived)
        {
            using var timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(2));
            try { await socket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false); }
            catch (System.Exception e) when (e is System.OperationCanceledException or System.Net.WebSockets.WebSocketException or System.ObjectDisposedException) { }
        }
        return farewell;
    }

    /// <summary>Drains the outbound queue and connection upkeep: a ping whenever the line has been quiet
    /// since the last ping, and a hard end if nothing has arrived from the server for too long.</summary>
    async System.Threading.Tasks.Task WriteLoopAsync(System.Net.WebSockets.ClientWebSocket socket, System.Threading.CancellationToken ended)
    {
        var lastPing = System.DateTime.UtcNow;
        while (!ended.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open)
        {
            var now = System.DateTime.UtcNow;
            // Past the idle deadline this side ends the conversation itself and lets it recover.
            if (now - new System.DateTime(System.Threading.Interlocked.Read(ref _lastHeardTicks), System.DateTimeKind.Utc) > System.TimeSpan.FromSeconds(45))
            {
                // Abort rather than a close handshake: a peer silent for 45 seconds cannot be
                // expected to answer one, and aborting makes the pending ReceiveAsync fail so
                // ConverseAsync returns without a farewell.
                socket.Abort();
                return;
            }
            // A ping is added only when nothing else is queued, since any outgoing message already
            // shows the line is alive; the 15-second spacing sits well inside the 45-second idle
            // limit.
            if (now - lastPing > System.TimeSpan.FromSeconds(15) && _pending.IsEmpty)
            {
                lastPing = now;
                _pending.Enqueue(LobbyMessage.Of("ping"));
            }
            while (_pending.TryPeek(out var next))
            {
                var text = Newtonsoft.Json.JsonConvert.SerializeObject(next, s_json);
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                await socket.SendAsync(new System.ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, ended).ConfigureAwait(false);
                // The message is only peeked until SendAsync completes, so a send that throws
                // leaves it at the head of the queue for the next connection rather than losing
                // it.
                _pending.TryDequeue(out _);
                // Leave goes out before this side closes - on the same socket as everything queued
                // before it, so the server applies them in order (MASTER-REQUIREMENTS §13.1; N12a).
                if (next.t == "leave")
                {
                    Finish("You left the lobby.", "removed");
                    return;
                }
            }
            // Send releases the semaphore once per message, so this wakes promptly for new work;
            // the one-second timeout keeps the idle and ping checks running when nothing is
            // queued.
            await _wake.WaitAsync(System.TimeSpan.FromSeconds(1), ended).ConfigureAwait(false);
        }
    }

    /// <summary>Reads one whole text message, assembling continuation frames. Null when the socket is
    /// closing or delivered more than this conversation has any business holding.</summary>
    static async System.Threading.Tasks.Task<string?> ReadAsync(System.Net.WebSockets.ClientWebSocket socket, byte[] buffer, System.Threading.CancellationToken stop)
    {
        var text = new System.Text.StringBuilder();
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new System.ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
            // Decoding each fragment separately can split a multibyte UTF-8 sequence that
            // straddles two fragments.
            text.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count));
            // The limit counts UTF-16 characters accumulated so far, checked after each fragment;
            // returning null ends the conversation as if the socket had closed.
            if (text.Length > 262144) return null;  // more than any well-formed frame is
        }
        while (!result.EndOfMessage);
        return text.ToString();
    }

    void Finish(string? reason, string? code)
    {
        // The first reason wins: later calls from the loop or Dispose cannot overwrite why the
        // link closed.
        if (_state == LobbyLinkState.Closed) return;
        _closedReason = reason ?? "The lobby connection closed.";
        ClosedCode = code ?? string.Empty;
        _state = LobbyLinkState.Closed;
    }

    /// <summary>Ends whatever is alive and checks the work has stopped, bounded - never Wait() without a
    /// deadline on the caller's thread.</summary>
    public void Dispose()
    {
        if (_state != LobbyLinkState.Closed) Finish("The lobby connection closed.", null);
        _stop.Cancel();
        // The wait is capped at three seconds so a hung socket cannot block the disposing thread;
        // the loop may still be running afterwards.
        try { _running.Wait(System.TimeSpan.FromSeconds(3)); }
        catch (System.AggregateException) { }  // cancellation carries no verdict a disposed link acts on
    }
}

// Stand-in for the game's online service: friends and friend codes, matches, lobbies and the
// lobby's live socket, all in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;

namespace CloudService
{
    public sealed partial class CloudServer
    {
        /// <summary>account id to (friend's account id to since when).</summary>
        readonly Dictionary<string, Dictionary<string, DateTime>> _friends = new Dictionary<string, Dictionary<string, DateTime>>();
        readonly List<FriendAsk> _asks = new List<FriendAsk>();
        readonly Dictionary<string, Contest> _matches = new Dictionary<string, Contest>();
        readonly Dictionary<string, Lobby> _lobbies = new Dictionary<string, Lobby>();

        sealed class FriendAsk
        {
            public string Id;
            public string From;
            public string To;
            public DateTime SentUtc;
        }

        sealed class Contest
        {
            public MatchSummary Match;
            public List<MatchPlayer> Players = new List<MatchPlayer>();
            public MatchPlayer Player(string accountId) => Players.Find(p => p.accountId == accountId);
        }

        sealed class Lobby
        {
            public LobbyView View;
            public Dictionary<string, DateTime> Invited = new Dictionary<string, DateTime>();
            public Dictionary<string, Member> Live = new Dictionary<string, Member>();
        }

        sealed class Member
        {
            public WebSocket Socket;
            public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
        }

        void SocialRoutes()
        {
            On("GET", "v1/me/friends", call => Ok(FriendsOf(call.Account)));
            On("POST", "v1/me/friends/code", call => { call.Account.FriendCode = UnusedFriendCode(); return Ok(FriendsOf(call.Account)); });
            On("POST", "v1/me/friends/requests", AddFriend);
            On("POST", "v1/me/friends/requests/{}/accept", call => Answer(call, true));
            On("POST", "v1/me/friends/requests/{}/decline", call => Answer(call, false));
            On("DELETE", "v1/me/friends/requests/{}", call => _asks.RemoveAll(a => a.Id == call.Args[0] && a.From == call.Account.Id) > 0
                ? Ok(new object()) : NotFound("There is no such request."));
            On("DELETE", "v1/me/friends/{}", RemoveFriend);
            On("GET", "v1/me/matches", MyMatches);
            On("POST", "v1/matches", CreateMatch);
            On("GET", "v1/matches/{}", call => WithMatch(call, false, m => Ok(ViewOf(m, call.Account.Id))));
            On("POST", "v1/matches/{}/accept", call => WithMatch(call, false, m => Answer(m, call.Account.Id, MatchRules.Accepted)));
            On("POST", "v1/matches/{}/decline", call => WithMatch(call, false, m => Answer(m, call.Account.Id, MatchRules.Declined)));
            On("POST", "v1/matches/{}/leave", call => WithMatch(call, false, m => Answer(m, call.Account.Id, MatchRules.Left)));
            On("DELETE", "v1/matches/{}", call => WithMatch(call, true, m => { m.Match.canceled = true; return Ok(new object()); }));
            On("POST", "v1/matches/{}/invite", call => WithMatch(call, true, m => InviteToMatch(call, m)));
            On("POST", "v1/lobbies", CreateLobby);
            On("POST", "v1/lobbies/{}/join", JoinLobby);
            On("POST", "v1/lobbies/{}/invite", InviteToLobby);
            On("GET", "v1/me/lobby-invites", LobbyInvites);
        }

        // ----- Friends -----

        FriendList FriendsOf(Account account)
        {
            if (account.FriendCode.Length == 0) account.FriendCode = UnusedFriendCode();
            FriendList list = new FriendList { code = account.FriendCode, maxFriends = FriendCodes.MaxFriends };
            foreach (KeyValuePair<string, DateTime> friend in FriendSet(account.Id))
                list.friends.Add(FriendOf(friend.Key, friend.Value));
            foreach (FriendAsk ask in _asks)
            {
                if (ask.To == account.Id) list.incoming.Add(AskView(ask, ask.From));
                else if (ask.From == account.Id) list.outgoing.Add(AskView(ask, ask.To));
            }
            return list;
        }

        Reply AddFriend(Call call)
        {
            AddFriendRequest request = call.Read<AddFriendRequest>();
            string code = FriendCodes.Normalize(request != null ? request.code : null);
            if (code.Length == 0) return Fail(400, ApiError.InvalidRequest, "A friend code is eight letters and digits, like ABCD-EFGH.");
            Account me = call.Account;
            Account other = null;
            foreach (Account account in _accounts.Values)
                if (account.FriendCode == code) other = account;
            if (other == null) return NotFound("No one has that friend code.");
            if (other == me) return Fail(400, ApiError.InvalidRequest, "That's your own friend code.");
            if (FriendSet(me.Id).ContainsKey(other.Id)) return Fail(409, ApiError.Conflict, "You're already friends.");
            FriendAsk theirs = _asks.Find(a => a.From == other.Id && a.To == me.Id);
            if (theirs != null)
            {
                // They had already asked for this account's code: both sides agree.
                _asks.Remove(theirs);
                DateTime since = MakeFriends(me.Id, other.Id);
                return Ok(new AddFriendReceipt { outcome = AddFriendReceipt.FriendsOutcome, friend = FriendOf(other.Id, since) });
            }
            FriendAsk ask = _asks.Find(a => a.From == me.Id && a.To == other.Id);
            if (ask == null)
            {
                if (_asks.FindAll(a => a.From == me.Id).Count >= FriendCodes.MaxOutgoing)
                    return Fail(409, ApiError.Conflict, "You have as many requests waiting as you may.");
                ask = new FriendAsk { Id = NewId(), From = me.Id, To = other.Id, SentUtc = DateTime.UtcNow };
                _asks.Add(ask);
            }
            return Ok(new AddFriendReceipt { outcome = AddFriendReceipt.SentOutcome, request = AskView(ask, other.Id) });
        }

        Reply Answer(Call call, bool accept)
        {
            FriendAsk ask = _asks.Find(a => a.Id == call.Args[0] && a.To == call.Account.Id);
            if (ask == null) return NotFound("There is no such request.");
            _asks.Remove(ask);
            if (accept) MakeFriends(ask.From, ask.To);
            return Ok(new object());
        }

        Reply RemoveFriend(Call call)
        {
            string other = call.Args[0];
            if (!FriendSet(call.Account.Id).Remove(other)) return NotFound("That account isn't a friend.");
            FriendSet(other).Remove(call.Account.Id);
            return Ok(new object());
        }

        Dictionary<string, DateTime> FriendSet(string accountId)
        {
            Dictionary<string, DateTime> set;
            if (!_friends.TryGetValue(accountId, out set)) _friends[accountId] = set = new Dictionary<string, DateTime>();
            return set;
        }

        DateTime MakeFriends(string one, string other)
        {
            DateTime now = DateTime.UtcNow;
            FriendSet(one)[other] = now;
            FriendSet(other)[one] = now;
            return now;
        }

        bool AreFriends(string one, string other) => FriendSet(one).ContainsKey(other);

        FriendView FriendOf(string accountId, DateTime since)
        {
            Account account = _accounts[accountId];
            StoredRound last = _rounds.FindLast(r => r.AccountId == accountId);
            return new FriendView
            {
                accountId = accountId,
                displayName = account.Name,
                title = account.Locker.titleText,
                sinceUtc = since,
                lastRoundUtc = last != null ? last.Summary.finishedUtc : (DateTime?)null,
            };
        }

        FriendRequestView AskView(FriendAsk ask, string otherId)
        {
            Account other = _accounts[otherId];
            return new FriendRequestView { id = ask.Id, accountId = otherId, displayName = other.Name, title = other.Locker.titleText, sentUtc = ask.SentUtc };
        }

        string UnusedFriendCode()
        {
            while (true)
            {
                string code = NewCode();
                bool used = false;
                foreach (Account account in _accounts.Values)
                    used |= account.FriendCode == code;
                if (!used) return code;
            }
        }

        // ----- Matches -----

        Reply MyMatches(Call call)
        {
            MatchList list = new MatchList();
            foreach (Contest contest in _matches.Values)
                if (contest.Player(call.Account.Id) != null) list.matches.Add(SummaryFor(contest, call.Account.Id));
            return Ok(list);
        }

        Reply CreateMatch(Call call)
        {
            CreateMatchRequest request = call.Read<CreateMatchRequest>();
            if (request == null || string.IsNullOrWhiteSpace(request.courseId)) return Fail(400, ApiError.InvalidRequest, "Choose a course for the match.");
            if (!MatchRules.IsPreset(request.conditions) || !MatchRules.IsGreens(request.greens) || !MatchRules.IsHours(request.hours))
                return Fail(400, ApiError.InvalidRequest, "The conditions, greens or length of the match aren't ones a match may have.");
            StoredCourse course;
            if (!_courses.TryGetValue(request.courseId.Trim(), out course) || !MayRead(course, call.Account.Id))
                return NotFound("There is no such course.");
            if (request.invite != null && request.invite.Count + 1 > MatchRules.MaxPlayers)
                return Fail(400, ApiError.InvalidRequest, "A match is at most " + MatchRules.MaxPlayers + " players.");
            string name = MatchRules.CleanName(request.name);
            DateTime now = DateTime.UtcNow;
            Contest contest = new Contest
            {
                Match = new MatchSummary
                {
                    id = NewId(),
                    name = name.Length > 0 ? name : MatchRules.DefaultName(call.Account.Name),
                    format = request.format,
                    courseId = course.Summary.id,
                    courseName = course.Summary.name,
                    tees = request.tees,
                    conditions = request.conditions,
                    greens = request.greens,
                    opensUtc = now,
                    closesUtc = now.AddHours(request.hours),
                    createdBy = call.Account.Id,
                    createdByName = call.Account.Name,
                },
            };
            MatchSummary m = contest.Match;
            // The rules the match is played under, as the game's match screens read them: its own course, tees and
            // window, one round, the chosen conditions with a wind seed drawn here.
            m.tournament = new TournamentSummary
            {
                id = m.id, name = m.name, courseId = m.courseId, courseName = m.courseName, tees = m.tees, format = m.format,
                kind = TournamentKind.Tournament, division = Division.Open, conditions = m.conditions,
                opensUtc = m.opensUtc, closesUtc = m.closesUtc,
                rules = MatchRules.RulesFor(m.conditions, m.greens, RandomNumberGenerator.GetInt32(int.MaxValue)),
            };
            contest.Players.Add(new MatchPlayer { accountId = call.Account.Id, displayName = call.Account.Name, state = MatchRules.Creator });
            Invite(contest, request.invite);
            _matches[contest.Match.id] = contest;
            return Ok(ViewOf(contest, call.Account.Id));
        }

        Reply WithMatch(Call call, bool creatorOnly, Func<Contest, Reply> then)
        {
            Contest contest;
            if (!_matches.TryGetValue(call.Args[0], out contest) || contest.Player(call.Account.Id) == null)
                return NotFound("There is no such match.");
            if (creatorOnly && contest.Match.createdBy != call.Account.Id)
                return Fail(403, ApiError.InvalidRequest, "Only the player who made the match may do that.");
            return then(contest);
        }

        static Reply Answer(Contest contest, string accountId, string state)
        {
            MatchPlayer player = contest.Player(accountId);
            if (player.state == MatchRules.Creator) return Fail(409, ApiError.Conflict, "You made this match; cancel it instead.");
            if (contest.Match.canceled || DateTime.UtcNow >= contest.Match.closesUtc) return Fail(409, ApiError.Conflict, "This match has closed.");
            if (state != MatchRules.Left && player.state != MatchRules.Invited) return Fail(409, ApiError.Conflict, "You have already answered.");
            if (state == MatchRules.Left && player.state != MatchRules.Accepted) return Fail(409, ApiError.Conflict, "You haven't joined this match.");
            player.state = state;
            return Ok(new object());
        }

        Reply InviteToMatch(Call call, Contest contest)
        {
            MatchInviteRequest request = call.Read<MatchInviteRequest>();
            if (request == null) return Unreadable();
            if (contest.Players.Count + request.accountIds.Count > MatchRules.MaxPlayers)
                return Fail(400, ApiError.InvalidRequest, "A match is at most " + MatchRules.MaxPlayers + " players.");
            Invite(contest, request.accountIds);
            return Ok(new object());
        }

        void Invite(Contest contest, List<string> accountIds)
        {
            if (accountIds == null) return;
            foreach (string id in accountIds)
            {
                Account account;
                if (id == null || !_accounts.TryGetValue(id, out account) || contest.Player(id) != null) continue;
                contest.Players.Add(new MatchPlayer { accountId = id, displayName = account.Name, state = MatchRules.Invited });
            }
        }

        MatchView ViewOf(Contest contest, string accountId)
        {
            MatchView view = new MatchView { match = SummaryFor(contest, accountId), board = Board(contest.Match.id, null, accountId) };
            foreach (MatchPlayer player in contest.Players)
            {
                StoredRound posted = _rounds.Find(r => r.AccountId == player.accountId && r.Round.tournamentId == contest.Match.id);
                player.posted = posted != null;
                player.postedUtc = posted != null ? posted.PostedUtc : (DateTime?)null;
                view.players.Add(player);
            }
            return view;
        }

        MatchSummary SummaryFor(Contest contest, string accountId)
        {
            MatchSummary s = CloudJson.Read<MatchSummary>(CloudJson.Write(contest.Match));
            s.you = contest.Player(accountId).state;
            s.youPosted = _rounds.Exists(r => r.AccountId == accountId && r.Round.tournamentId == s.id);
            s.invited = contest.Players.FindAll(p => p.state == MatchRules.Invited).Count;
            s.accepted = contest.Players.FindAll(p => p.state == MatchRules.Accepted || p.state == MatchRules.Creator).Count;
            s.posted = _rounds.FindAll(r => r.Round.tournamentId == s.id).Count;
            return s;
        }

        // ----- Lobbies -----

        Reply CreateLobby(Call call)
        {
            CreateLobbyRequest request = call.Read<CreateLobbyRequest>();
            if (request == null) return Unreadable();
            string code;
            do code = NewCode(); while (_lobbies.ContainsKey(code));
            Lobby lobby = new Lobby
            {
                View = new LobbyView { id = NewId(), code = code, hostId = call.Account.Id, createdUtc = DateTime.UtcNow },
            };
            Reply refused = SetUp(lobby.View, request);
            if (refused != null) return refused;
            lobby.View.players.Add(new LobbyPlayer { accountId = call.Account.Id, displayName = call.Account.Name, handedness = request.handedness });
            _lobbies[code] = lobby;
            return Ok(lobby.View);
        }

        Reply JoinLobby(Call call)
        {
            JoinLobbyRequest request = call.Read<JoinLobbyRequest>();
            Lobby lobby;
            if (request == null) return Unreadable();
            if (!_lobbies.TryGetValue(LobbyRules.NormalizeCode(call.Args[0]), out lobby)) return NotFound("There's no lobby with that code.");
            LobbyPlayer player = lobby.View.Player(call.Account.Id);
            if (player == null)
            {
                if (lobby.View.state != LobbyRules.Waiting) return Fail(409, ApiError.Conflict, "The round has already started.");
                if (lobby.View.players.FindAll(p => !p.gone).Count >= LobbyRules.MaxPlayers) return Fail(409, ApiError.Conflict, "That lobby is full.");
                player = new LobbyPlayer { accountId = call.Account.Id, displayName = call.Account.Name };
                lobby.View.players.Add(player);
            }
            player.handedness = request.handedness;
            player.gone = false;
            lobby.Invited.Remove(call.Account.Id);
            return Ok(lobby.View);
        }

        Reply InviteToLobby(Call call)
        {
            LobbyInviteRequest request = call.Read<LobbyInviteRequest>();
            Lobby lobby;
            if (request == null) return Unreadable();
            if (!_lobbies.TryGetValue(LobbyRules.NormalizeCode(call.Args[0]), out lobby)) return NotFound("There's no lobby with that code.");
            if (!lobby.View.IsHost(call.Account.Id)) return Fail(403, ApiError.InvalidRequest, "Only the host invites players.");
            foreach (string id in request.accountIds)
                if (id != null && _accounts.ContainsKey(id) && lobby.View.Player(id) == null) lobby.Invited[id] = DateTime.UtcNow;
            return Ok(new object());
        }

        Reply LobbyInvites(Call call)
        {
            LobbyInviteList list = new LobbyInviteList();
            foreach (Lobby lobby in _lobbies.Values)
            {
                DateTime when;
                if (lobby.View.state != LobbyRules.Waiting || !lobby.Invited.TryGetValue(call.Account.Id, out when)) continue;
                list.invites.Add(new LobbyInvite
                {
                    code = lobby.View.code,
                    hostName = _accounts[lobby.View.hostId].Name,
                    courseName = lobby.View.courseName,
                    players = lobby.View.players.FindAll(p => !p.gone).Count,
                    invitedUtc = when,
                });
            }
            return Ok(list);
        }

        /// <summary>Applies a host's setup, or says why it can't be.</summary>
        Reply SetUp(LobbyView view, CreateLobbyRequest setup)
        {
            StoredCourse course = null;
            if (!string.IsNullOrWhiteSpace(setup.courseId) && !_courses.TryGetValue(setup.courseId.Trim(), out course))
                return NotFound("There is no such course.");
            if (course != null && !LobbyRules.IsHoles(setup.holes, course.Summary.holes))
                return Fail(400, ApiError.InvalidRequest, "That course can't be played that way.");
            view.courseId = course != null ? course.Summary.id : string.Empty;
            view.courseName = course != null ? course.Summary.name : string.Empty;
            view.courseSha256 = course != null ? course.Summary.sha256 : string.Empty;
            view.courseHoles = course != null ? course.Summary.holes : 0;
            view.tees = setup.tees;
            view.conditions = setup.conditions;
            view.greens = setup.greens;
            view.holes = setup.holes;
            return null;
        }

        /// <summary>The lobby's live socket: GET /v1/lobbies/{code}/live with the member's bearer token.</summary>
        async Task LiveAsync(HttpListenerContext context, string[] parts)
        {
            Lobby lobby = null;
            string accountId = null;
            lock (_gate)
            {
                Session session = _sessions.Find(s => s.AccessToken == Bearer(context.Request.Headers["Authorization"]));
                if (parts.Length == 4 && parts[0] == "v1" && parts[1] == "lobbies" && parts[3] == "live"
                    && session != null && session.AccessExpiresUtc > DateTime.UtcNow
                    && _lobbies.TryGetValue(LobbyRules.NormalizeCode(parts[2]), out lobby) && lobby.View.Player(session.AccountId) != null)
                    accountId = session.AccountId;
            }
            if (accountId == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
            Member member = new Member { Socket = socket };
            Member replaced;
            lock (_gate)
            {
                lobby.Live.TryGetValue(accountId, out replaced);
                lobby.Live[accountId] = member;
                lobby.View.Player(accountId).connected = true;
            }
            if (replaced != null) await SendAsync(replaced, Bye(LobbyRules.Replaced, "You joined this lobby from somewhere else.")).ConfigureAwait(false);
            await StateAsync(lobby).ConfigureAwait(false);
            byte[] buffer = new byte[LobbyRules.MaxMessageBytes];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    string text = await ReadAsync(socket, buffer).ConfigureAwait(false);
                    if (text == null) break;
                    LobbyMessage message = CloudJson.Read<LobbyMessage>(text);
                    if (message != null && !await HearAsync(lobby, accountId, member, message).ConfigureAwait(false)) break;
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException) { }
            bool current;
            lock (_gate)
            {
                current = lobby.Live.TryGetValue(accountId, out Member now) && now == member;
                if (current)
                {
                    lobby.Live.Remove(accountId);
                    lobby.View.Player(accountId).connected = false;
                }
            }
            if (current) await StateAsync(lobby).ConfigureAwait(false);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            socket.Dispose();
        }

        /// <summary>Acts on one message from a member; false when the member has left.</summary>
        async Task<bool> HearAsync(Lobby lobby, string accountId, Member member, LobbyMessage message)
        {
            LobbyMessage relay = null;
            LobbyMessage answer = null;
            bool state = false;
            lock (_gate)
            {
                LobbyView view = lobby.View;
                LobbyPlayer player = view.Player(accountId);
                switch (message.t)
                {
                    case LobbyRules.Ping:
                        answer = LobbyMessage.Of(LobbyRules.Pong);
                        break;
                    case LobbyRules.Ready:
                        player.ready = message.ready == true;
                        state = true;
                        break;
                    case LobbyRules.Setup:
                        Reply refused = !view.IsHost(accountId) ? Fail(403, ApiError.InvalidRequest, "Only the host sets the round up.")
                            : view.state != LobbyRules.Waiting ? Fail(409, ApiError.Conflict, "The round has already started.")
                            : message.setup == null ? Unreadable() : SetUp(view, message.setup);
                        if (refused != null) answer = Refused(((ApiError)refused.Json).message);
                        else state = true;
                        break;
                    case LobbyRules.Start:
                        string why = view.IsHost(accountId) ? LobbyRules.StartRefusal(view) : "Only the host starts the round.";
                        if (why != null)
                        {
                            answer = Refused(why);
                            break;
                        }
                        view.state = LobbyRules.Playing;
                        view.startedUtc = DateTime.UtcNow;
                        view.rules = MatchRules.RulesFor(view.conditions, view.greens, RandomNumberGenerator.GetInt32(int.MaxValue));
                        view.holeCount = LobbyRules.HolesOf(view.holes, view.courseHoles).Count;
                        foreach (LobbyPlayer p in view.players)
                            p.strokes = new List<int>(new int[view.holeCount]);
                        view.openHole = LobbyRules.OpenHole(view.players, view.holeCount);
                        state = true;
                        break;
                    case LobbyRules.ShotMessage:
                        if (message.hole == null || !LobbyRules.MayPlay(view, player, message.hole.Value)) answer = Refused("That hole isn't yours to play yet.");
                        else relay = new LobbyMessage { t = LobbyRules.ShotMessage, from = accountId, hole = message.hole, shot = message.shot };
                        break;
                    case LobbyRules.Ball:
                        player.ball = message.ball;
                        relay = new LobbyMessage { t = LobbyRules.Ball, from = accountId, ball = message.ball };
                        break;
                    case LobbyRules.Holed:
                        if (message.hole == null || message.strokes == null || message.strokes < 1 || !LobbyRules.MayPlay(view, player, message.hole.Value))
                        {
                            answer = Refused("That hole can't be scored now.");
                            break;
                        }
                        player.strokes[message.hole.Value] = message.strokes.Value;
                        player.hole = message.hole.Value + 1;
                        view.openHole = LobbyRules.OpenHole(view.players, view.holeCount);
                        if (LobbyRules.AllFinished(view)) view.state = LobbyRules.Finished;
                        state = true;
                        break;
                    case LobbyRules.Leave:
                        player.gone = true;
                        player.connected = false;
                        lobby.Live.Remove(accountId);
                        break;
                }
            }
            if (answer != null) await SendAsync(member, answer).ConfigureAwait(false);
            if (relay != null) await BroadcastAsync(lobby, relay).ConfigureAwait(false);
            if (message.t == LobbyRules.Leave)
            {
                await StateAsync(lobby).ConfigureAwait(false);
                return false;
            }
            if (state) await StateAsync(lobby).ConfigureAwait(false);
            return true;
        }

        static LobbyMessage Refused(string reason) => new LobbyMessage { t = LobbyRules.Refused, reason = reason };

        static LobbyMessage Bye(string code, string reason) => new LobbyMessage { t = LobbyRules.Bye, code = code, reason = reason };

        Task StateAsync(Lobby lobby)
        {
            LobbyMessage state;
            lock (_gate)
                state = new LobbyMessage { t = LobbyRules.State, lobby = CloudJson.Read<LobbyView>(CloudJson.Write(lobby.View)) };
            return BroadcastAsync(lobby, state);
        }

        async Task BroadcastAsync(Lobby lobby, LobbyMessage message)
        {
            List<Member> members;
            lock (_gate)
                members = new List<Member>(lobby.Live.Values);
            foreach (Member member in members)
                await SendAsync(member, message).ConfigureAwait(false);
        }

        static async Task SendAsync(Member member, LobbyMessage message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(CloudJson.Write(message));
            await member.Sending.WaitAsync().ConfigureAwait(false);
            try
            {
                if (member.Socket.State == WebSocketState.Open)
                    await member.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is System.IO.IOException) { }
            finally
            {
                member.Sending.Release();
            }
        }

        static async Task<string> ReadAsync(WebSocket socket, byte[] buffer)
        {
            StringBuilder text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (text.Length > LobbyRules.MaxMessageBytes) return null;
            }
            while (!result.EndOfMessage);
            return text.ToString();
        }
    }
}

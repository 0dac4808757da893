using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LannoRex.Core;

namespace LannoRex.Cloud
{
    /// <summary>
    /// A multiplayer lobby as both the client and the server see it.
    /// </summary>
    public sealed class LobbyView
    {
        public string id = string.Empty;
        /// <summary>The code a host reads out to the others.</summary>
        public string code = string.Empty;
        public string hostId = string.Empty;
        /// <summary>waiting | playing | finished.</summary>
        public string state = LobbyRules.Waiting;
        public string courseId = string.Empty;
        public string courseName = string.Empty;
        public string courseSha256 = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet tees = TeeSet.Middle;
        public string conditions = "calm";
        public string greens = "medium";
        /// <summary>How many holes the chosen course has; zero until a course is chosen.</summary>
        public int courseHoles;
        /// <summary>
        /// Default is the enum's first member. IsHoles decides whether it fits the course.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))] public RoundHolesKind holes;
        public EventRules rules;
        public int holeCount;   // how many holes, so a reader does not have to re-derive it
        /// <summary>
        /// LobbyRules.OpenHole computes this. MayPlay refuses any hole above it.
        /// </summary>
        public int openHole;    // the lowest hole anyone may still play
        public List<LobbyPlayer> players = new List<LobbyPlayer>();
        public DateTime createdUtc;
        public DateTime? startedUtc;

        /// <summary>The player an account id names, or null.</summary>
        public LobbyPlayer Player(string accountId)
        {
            foreach (LobbyPlayer p in players)
            {
                // Compared with ordinal ==, so the account id must match exactly, including case.
                if (p.accountId == accountId)
                    return p;
            }
            return null;
        }

        public bool IsHost(string accountId) => !string.IsNullOrEmpty(accountId) && accountId == hostId;
    }

    public sealed class LobbyPlayer
    {
        public string accountId = string.Empty;
        public string displayName = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public Handedness handedness;
        public bool ready;      // only meaningful before the round starts
        public bool connected;
        public bool gone;       // withdrew, deliberately or by timeout
        public bool idle;       // excused from the round's close
        /// <summary>The hole the player is on.</summary>
        public int hole;
        /// <summary>Strokes taken on it.</summary>
        public int stroke;
        /// <summary>Where the player's ball lies, or null.</summary>
        public double[] ball;
        /// <summary>Strokes per hole; a hole not yet finished holds zero.</summary>
        public List<int> strokes = new List<int>();
        /// <summary>How many holes the player has finished.</summary>
        public int Finished
        {
            get
            {
                int finished = 0;
                // Counts every hole with strokes, in any order, unlike LobbyRules.FinishedInOrder,
                // which stops at the first gap.
                foreach (int stroke in strokes)
                    if (stroke > 0)
                        finished += 1;
                return finished;
            }
        }
    }

    /// <summary>host to server: set the course and how the round is run.</summary>
    public sealed class CreateLobbyRequest
    {
        public string courseId = string.Empty;
        [JsonConverter(typeof(StringEnumConverter))] public TeeSet tees = TeeSet.Middle;
        public string conditions = "calm";
        public string greens = "medium";
        [JsonConverter(typeof(StringEnumConverter))] public RoundHolesKind holes;
        [JsonConverter(typeof(StringEnumConverter))] public Handedness handedness;
    }

    public sealed class JoinLobbyRequest
    {
        [JsonConverter(typeof(StringEnumConverter))] public Handedness handedness;
    }

    /// <summary>One lobby an account has been invited to, as its inbox lists it.</summary>
    public sealed class LobbyInvite
    {
        public string code = string.Empty;
        public string hostName = string.Empty;
        public string courseName = string.Empty;
        public int players;
        public DateTime invitedUtc;
    }

    /// <summary>who the host wants in the lobby: account ids.</summary>
    public sealed class LobbyInviteRequest
    {
        public List<string> accountIds = new List<string>();
    }

    public sealed class LobbyInviteList
    {
        public List<LobbyInvite> invites = new List<LobbyInvite>();
    }

    /// <summary>
    /// One WebSocket message, used for every message type the lobby has. A flat object rather than a
    /// hierarchy: a type name, and whichever of the rest that type means.
    /// </summary>
    public sealed class LobbyMessage
    {
        public string t = string.Empty;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public LobbyView lobby;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public CreateLobbyRequest setup;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? ready;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string from;   // an account id
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public int? hole;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public int? strokes;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public CloudShot shot;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double[] ball;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string reason;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string code;

        /// <summary>
        /// Sets only the type; every other field is null and is left out of the JSON.
        /// </summary>
        public static LobbyMessage Of(string type) => new LobbyMessage { t = type };
    }

    /// <summary>
    /// The rules every computer in a lobby has to agree on.
    /// </summary>
    public static class LobbyRules
    {
        public const int MaxPlayers = 4;
        public const int MinPlayersToStart = 2;

        /// <summary>How long a seat is held open for its player to reconnect, in seconds.</summary>
        public const int RejoinSeconds = 300;
        /// <summary>How long an empty, still-waiting lobby is kept before it is discarded.</summary>
        public const int EmptyWaitingSeconds = 1800;
        /// <summary>How long a connected player may go without playing before the round goes on without them.</summary>
        public const int IdleSeconds = 600;
        /// <summary>Shots a player may send per minute.</summary>
        public const int ShotsPerMinute = 12;
        /// <summary>Every message a connection sends, over a rolling ten seconds.</summary>
        public const int MessagesPerTenSeconds = 40;
        /// <summary>The largest message a client may send.</summary>
        public const int MaxMessageBytes = 256 * 1024;
        /// <summary>How often the server asks after a connection; a non-answer for
        /// <see cref="ServerSilentSeconds"/> ends it, so nobody sits at a dead lobby.</summary>
        public const int PingSeconds = 30;
        /// <summary>How often the client says something.</summary>
        public const int GamePingSeconds = 15;
        /// <summary>How long the client waits without hearing anything before it gives the connection up:
        /// three missed pings.</summary>
        public const int GameSilentSeconds = 45;
        public const int ServerSilentSeconds = 60;
        public const int MadePerDay = 30;

        public const string Waiting = "waiting";
        public const string Playing = "playing";
        public const string Finished = "finished";

        /// <summary>The verbs.</summary>
        public const string State = "state";
        public const string Ready = "ready";
        public const string Setup = "setup";
        public const string Start = "start";
        public const string ShotMessage = "shot";
        public const string Ball = "ball";
        public const string Holed = "holed";
        public const string Leave = "leave";
        public const string Ping = "ping";
        public const string Pong = "pong";
        public const string Refused = "refused";
        public const string Bye = "bye";

        public const string Renew = "renew";
        /// <summary>the same account connected again elsewhere: the older connection is replaced.</summary>
        public const string Replaced = "replaced";

        public const string Ended = "ended";
        /// <summary>A lobby came down while somebody was in it.</summary>
        public const string Removed = "removed";

        /// <summary>
        /// A missing code is treated as a renew, so a connection that gives no code is handled as a
        /// reconnect.
        /// </summary>
        public static bool Reconnects(string code) => code == LobbyRules.Renew || string.IsNullOrEmpty(code);

        /// <summary>
        /// Normalize a code someone typed: strip spaces and any hyphens they added, upper-case it, and
        /// check every character is one friend codes use. Empty when it is not a code at all.
        /// </summary>
        public static string NormalizeCode(string typed) => FriendCodes.Normalize(typed);

        public static string FormatCode(string code) => FriendCodes.Format(code);

        /// <summary>
        /// Which holes a round of this kind runs over, on a course of this many holes.
        /// </summary>
        public static List<int> HolesOf(RoundHolesKind kind, int courseHoles)
        {
            // Any kind other than Back or Front falls through to every hole.
            RoundHoles set = kind == RoundHolesKind.Back ? RoundHoles.Back(courseHoles) : kind == RoundHolesKind.Front ? RoundHoles.Front(courseHoles) : RoundHoles.All(courseHoles);
            List<int> order = new List<int>(Math.Max(0, set.Count));
            // Holes are numbered from set.First to set.Last inclusive. The Count check yields an
            // empty list when the set has no holes.
            for (int p = set.First; p <= set.Last && set.Count > 0; p++)
                order.Add(p);
            return order;
        }

        /// <summary>
        /// Whether a course can host a round of this kind at all: every hole always, a front or back nine
        /// only where the course offers it.
        /// </summary>
        public static bool IsHoles(RoundHolesKind kind, int courseHoles)
            => courseHoles > 0 && (kind == RoundHolesKind.All
                || ((kind == RoundHolesKind.Front || kind == RoundHolesKind.Back) && RoundHoles.Offers(kind, courseHoles)));

        /// <summary>
        /// The lowest hole anyone may still play: the fewest holes finished in order by any player still in
        /// the round, capped at the last hole.
        /// </summary>
        public static int OpenHole(IReadOnlyList<LobbyPlayer> players, int holeCount)
        {
            int open = holeCount;
            bool unfinished = false;
            foreach (LobbyPlayer player in players)
            {
                if (player.gone || player.idle)
                    continue;
                unfinished = true;
                // Minimum over active players: for example, with finished counts of 3 and 5 the
                // open hole is 3, the zero-based index of the slower player's next hole.
                open = Math.Min(open, FinishedInOrder(player, holeCount));
            }
            if (!unfinished)
                return Math.Max(0, holeCount - 1);
            // Capped at the last index, so a player who has finished everything never pushes this
            // to holeCount.
            return Math.Min(open, Math.Max(0, holeCount - 1));
        }

        /// <summary>How many holes a player has finished, counted up from the first.</summary>
        public static int FinishedInOrder(LobbyPlayer player, int holeCount)
        {
            int holes = 0;
            // Stops at the first hole with zero strokes. For example, strokes [4,0,5] give 1 even
            // though two holes are scored.
            while (holes < holeCount && holes < player.strokes.Count && player.strokes[holes] > 0)
                holes += 1;
            return holes;
        }

        /// <summary>
        /// Whether a player may send a shot for a hole right now: the round is being played, the hole is
        /// open, and it is the player's next unfinished hole.
        /// </summary>
        public static bool MayPlay(LobbyView lobby, LobbyPlayer player, int hole)
        {
            if (lobby == null || player == null || lobby.state != Playing)
                return false;
            if (hole < 0 || hole >= lobby.holeCount || hole > lobby.openHole)
                return false;
            // Only the player's next hole in order may be played; a replay or a skip ahead is
            // refused.
            return FinishedInOrder(player, lobby.holeCount) == hole;
        }

        /// <summary>Whether every player still in the round has finished it. An empty round never closes.</summary>
        public static bool AllFinished(LobbyView lobby)
        {
            bool any = false;
            foreach (LobbyPlayer player in lobby.players)
            {
                // Idle players are skipped here, as OpenHole and WaitingOn skip them, so the
                // round does not wait for them to finish.
                if (player.gone || player.idle)
                    continue;
                any = true;
                if (FinishedInOrder(player, lobby.holeCount) < lobby.holeCount)
                    return false;
            }
            return any;
        }

        /// <summary>The players the round is waiting on: still in it, and not past the open hole.</summary>
        public static List<string> WaitingOn(LobbyView lobby)
        {
            List<string> names = new List<string>();
            if (lobby == null || lobby.state != Playing)
                return names;
            foreach (LobbyPlayer player in lobby.players)
            {
                if (player.gone || player.idle)
                    continue;
                // The second condition keeps anyone from being listed once the open hole has
                // reached holeCount.
                if (FinishedInOrder(player, lobby.holeCount) <= lobby.openHole && lobby.openHole < lobby.holeCount)
                    names.Add(player.displayName);
            }
            return names;
        }

        /// <summary>
        /// Why a lobby cannot start yet, or null when it can - the same call the server and the client make, so
        /// a Start button lit and a Start that is refused are never two different answers.
        /// </summary>
        public static string StartRefusal(LobbyView lobby)
        {
            if (lobby == null)
                return "There's no such lobby.";
            if (lobby.state != Waiting)
                return "The round has already started.";
            if (string.IsNullOrEmpty(lobby.courseId))
                return "Choose a course first.";
            int ready = 0;
            foreach (LobbyPlayer player in lobby.players)
            {
                if (player.gone)
                    continue;
                if (!player.connected)
                    return player.displayName + " isn't connected.";
                // The host is counted as ready without setting the flag, but must still be
                // connected.
                if (!player.ready && !lobby.IsHost(player.accountId))
                    return player.displayName + " isn't ready yet.";
                ready += 1;
            }
            // Withdrawn players are not counted, so two seats with one of them gone cannot start.
            return ready >= MinPlayersToStart ? null : "A lobby needs at least " + MinPlayersToStart + " players to start.";
        }

        /// <summary>Total strokes across the holes already scored.</summary>
        public static int Total(LobbyPlayer player)
        {
            int total = 0;
            foreach (int stroke in player.strokes)
                total += Math.Max(0, stroke);
            return total;
        }
    }
}

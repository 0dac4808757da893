using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The lobby this desktop is in, if any — a static, because it must be reachable from the
    /// lobby overlay, the course screen and the world without threading an object through
    /// every one of them.
    ///
    /// The connection, the roster, readiness, remote shots and the tee-off handoff: a code in,
    /// everybody's name and ready state out, and a round started through the same
    /// <see cref="TourWeekEntry"/> any tour round uses.
    /// </summary>
    public static class LobbySession
    {
        private const string LogCategory = "Lobby";

        private static LobbyLink s_link;
        private static LobbyView s_view;
        private static CloudSeat s_seat;

        private static string s_note = string.Empty;
        private static bool s_noteGood;

        /// <summary>
        /// Shots the host answered for other players that this game has not applied yet.  A
        /// short queue, because answers can arrive faster than the world draws them.
        /// </summary>
        private static readonly Queue<LobbyMessage> s_remoteShots = new Queue<LobbyMessage>();

        private static bool s_teedOff;
        private static TourWeekEntry s_entry;
        private static CloudCourseLibrary s_library;
        private static Task<CloudCourseOutcome> s_download;
        private static LobbyPump s_pump;

        /// <summary>Fires whenever the lobby's state or link changes — for presentation only.</summary>
        public static event Action Changed;

        public static bool Active
        {
            get { return s_link != null && s_link.State != LobbyLinkState.Closed; }
        }

        public static LobbyView View
        {
            get { return s_view; }
        }

        public static LobbyLinkState LinkState
        {
            get { return s_link?.State ?? LobbyLinkState.Closed; }
        }

        public static string AccountId
        {
            get { return s_seat?.AccountId ?? string.Empty; }
        }

        public static bool IsHost
        {
            get { return s_view != null && s_view.IsHost(AccountId); }
        }

        public static LobbyPlayer Me
        {
            get { return s_view?.Player(AccountId); }
        }

        public static string Note
        {
            get { return s_note; }
        }

        public static bool NoteGood
        {
            get { return s_noteGood; }
        }

        /// <summary>True once the round has actually started on this machine (handed off).</summary>
        public static bool RoundStarted
        {
            get { return s_teedOff; }
        }

        /// <summary>True while the host's chosen course is being fetched, before the tee-off.</summary>
        public static bool Fetching
        {
            get { return s_download != null; }
        }

        /// <summary>
        /// Connect to a lobby whose first state is already in hand (the reply to create/join),
        /// leaving any lobby this desktop was in before.
        /// </summary>
        public static void Open(CloudService cloud, CloudSeat seat, LobbyView joined)
        {
            if (cloud == null || seat == null || joined == null || string.IsNullOrEmpty(joined.code))
            {
                return;
            }

            // Leaving first sends the old lobby its bye and clears its roster, shots and tee-off
            // before the new lobby's state is set.
            Leave();
            s_seat = seat;
            s_view = joined;
            s_teedOff = false;
            s_note = string.Empty;

            // The session reads a fresh token for every reconnect, so a long wait never
            // reconnects with an expired one.
            var session = seat.Session;
            // The session is captured, not the seat, so the token source outlives the seat being
            // cleared on Leave.
            s_link = new LobbyLink(cloud.ServerUrl, joined.code, cancellation => session.AccessTokenAsync(cancellation));
            EnsurePump();
            GolfLog.Info(LogCategory, "Joined lobby " + LobbyRules.FormatCode(joined.code) + ".");
            Changed?.Invoke();
        }

        /// <summary>Send one message out (the lobby overlay's buttons); drops silently once closed.</summary>
        public static void Send(LobbyMessage message)
        {
            s_link?.Send(message);
        }

        public static void SetReady(bool ready)
        {
            Send(new LobbyMessage { t = "ready", ready = ready });
        }

        public static void Setup(CreateLobbyRequest setup)
        {
            Send(new LobbyMessage { t = "setup", setup = setup });
        }

        public static void Start()
        {
            Send(LobbyMessage.Of("start"));
        }

        /// <summary>Leave for good — the wire says so, and the link closes for good behind it.</summary>
        public static void Leave()
        {
            if (s_link != null)
            {
                var link = s_link;
                // Cleared before Leave is sent, so no Tick polls a link that is being shut down.
                s_link = null;
                if (link.State != LobbyLinkState.Closed)
                {
                    link.Leave();
                }

                // A while later, so the final bye still has a socket to ride on.
                _ = System.Threading.Tasks.Task.Delay(8000).ContinueWith(_ => link.Dispose());
                GolfLog.Info(LogCategory, "Left the lobby.");
            }

            s_view = null;
            s_seat = null;
            s_teedOff = false;
            s_download = null;
            s_remoteShots.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// The next remote shot the host answered, or null.  Drained by the world on the main
        /// thread.
        /// </summary>
        public static LobbyMessage NextRemoteShot()
            => s_remoteShots.Count > 0 ? s_remoteShots.Dequeue() : null;

        /// <summary>
        /// One frame's worth of lobby work (driven by <see cref="LobbyPump"/>): drain the
        /// link's inbound frames into <see cref="View"/>, and — while playing — hand the
        /// round off exactly once.
        /// </summary>
        internal static void Tick()
        {
            if (s_link == null)
            {
                return;
            }

            var changed = false;
            foreach (var message in s_link.Poll())
            {
                switch (message.t)
                {
                    case "state":
                        if (message.lobby == null)
                        {
                            break;
                        }
                        s_view = message.lobby;
                        changed = true;
                        break;

                    case "shot":
                        // The host answers another player's shot to everybody; each machine
                        // mirrors the same flight from that answer.
                        if (message.shot != null
                            && !string.Equals(message.from, AccountId, StringComparison.OrdinalIgnoreCase))
                        {
                            // At most 16 waiting shots; when full the oldest is dropped, so a
                            // stalled world shows the latest flights.
                            if (s_remoteShots.Count >= 16)
                            {
                                s_remoteShots.Dequeue();
                            }
                            s_remoteShots.Enqueue(message);
                        }
                        break;

                    case "refused":
                        SetNote(message.reason, good: false);
                        changed = true;
                        break;

                    case "bye":
                        // A bye after which the link reconnects needs no note; only a final one is
                        // shown.
                        if (!LobbyRules.Reconnects(message.code))
                        {
                            SetNote(message.reason, good: false);
                            changed = true;
                        }

                        break;

                    default:
                        break;
                }
            }

            // Not while a fetch is pending; once it lands the download is cleared and the next
            // tick tees off again.
            if (s_view != null && s_view.state == "playing" && !s_teedOff && s_download == null)
            {
                TeeOff();
                changed = true;
            }

            PollDownload(ref changed);

            // Leave inside TeeOff or PollDownload may already have cleared the link.
            if (s_link != null && s_link.State == LobbyLinkState.Closed)
            {
                var why = s_link.ClosedReason;

                // They asked to leave and the wire agreed — a note about a departure they
                // chose would only repeat it.
                var chosen = s_link.ClosedCode == "removed" && why.StartsWith("You left", StringComparison.Ordinal);
                s_link.Dispose();
                s_link = null;
                if (!chosen)
                {
                    // After tee-off the round carries on locally, so the note says so instead of
                    // ending play.
                    SetNote(s_teedOff ? why + " Your round goes on here." : why, good: false);
                }

                changed = true;
            }

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        private static void SetNote(string note, bool good)
        {
            s_note = string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim();
            s_noteGood = good;
        }

        /// <summary>
        /// Start the agreed round here — the handoff itself, in the same place any tour
        /// begins a round (<see cref="TourWeekEntry.StartLobby"/>), so everything downstream
        /// is untouched.  A course that is missing is fetched first; any other failure leaves
        /// the lobby.
        /// </summary>
        private static void TeeOff()
        {
            var app = UnityEngine.Object.FindFirstObjectByType<LannoRexApp>();
            if (app == null)
            {
                // No place to tee off (e.g. a screen reload) — let a later state re-try.
                return;
            }

            EnsureEntry(app);
            var tournamentEvent = TourWeekEntry.AsEvent(s_view, DateTime.UtcNow);
            var start = new TourWeekEntry.LobbyStart
            {
                GroupId = s_view.id,
                GroupSize = System.Math.Max(2, s_view.players.FindAll(player => !player.gone).Count),
                AccountId = AccountId,
                Holes = s_view.holes,
            };

            // Fails with needsDownload when the course is missing here; the fetch runs and tee-off
            // is tried again later.
            if (s_entry.StartLobby(tournamentEvent, start, out var needsDownload, out var reason))
            {
                s_teedOff = true;
                SetNote(string.Empty, good: true);
                GolfLog.Info(LogCategory, "The lobby's round teed off on " + s_view.courseName + ".");
                return;
            }

            if (needsDownload)
            {
                s_download = s_entry.DownloadCourse(tournamentEvent);
                SetNote("Fetching " + (string.IsNullOrWhiteSpace(s_view.courseName) ? "the course" : s_view.courseName.Trim()) + "…", good: true);
                return;
            }

            GolfLog.Warn(LogCategory, "The lobby's round could not tee off here: " + reason);
            var note = "The round couldn't start here. " + (string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim());
            // Leave clears the note state, so the note is set afterwards.
            Leave();
            SetNote(note.Trim(), good: false);
        }

        /// <summary>
        /// The course fetch, once it has answered: on success the links are reloaded and the
        /// next tick tees off; on a failure or a cancel the lobby is left with a note saying why.
        /// </summary>
        private static void PollDownload(ref bool changed)
        {
            if (s_download == null || !s_download.IsCompleted)
                return;

            var download = s_download;
            s_download = null;
            changed = true;
            // A faulted or cancelled task gives no outcome and leaves the lobby like a failed
            // fetch.
            var outcome = download.Status == TaskStatus.RanToCompletion ? download.Result : null;
            if (outcome != null && outcome.Ok)
            {
                // Links are reloaded so the next StartLobby finds the new course file.
                s_library?.ReloadLinks();
                return;
            }

            var note = "The course couldn't be fetched. " + (outcome != null ? outcome.Note : string.Empty);
            Leave();
            SetNote(note.Trim(), false);
        }

        private static void EnsureEntry(LannoRexApp app)
        {
            // Built once and reused, so later tee-offs share one library and its links.
            if (s_entry != null && s_library != null)
            {
                return;
            }

            var builtIn = new List<string>();
            foreach (var spec in CourseMenu.BuiltInCourses())
            {
                if (spec != null && !string.IsNullOrWhiteSpace(spec.name))
                {
                    builtIn.Add(spec.name);
                }
            }

            s_library = new CloudCourseLibrary(
                () => UnityEngine.Object.FindFirstObjectByType<LannoRexApp>()?.Cloud,
                CoursePlayer.CoursesFolder,
                builtIn);
            s_entry = new TourWeekEntry(app, s_library);
        }

        private static void EnsurePump()
        {
            if (s_pump != null)
            {
                return;
            }
            var host = new GameObject("Lobby connection");
            // Kept across scene loads so the lobby keeps ticking during screen changes.
            UnityEngine.Object.DontDestroyOnLoad(host);
            s_pump = host.AddComponent<LobbyPump>();
        }

        internal static void PumpGone(LobbyPump pump)
        {
            // Only the current pump clears the field; an older pump going away leaves a newer one
            // in place.
            if (ReferenceEquals(s_pump, pump))
            {
                s_pump = null;
            }
        }
    }
}

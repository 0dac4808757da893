/*
 * Runs the online lobby overlay of the pause menu: it is bound once to a UI tree, opened through
 * the menu's session gate, and redrawn when LobbySession raises Changed and on each Update call.
 * Update first collects finished cloud tasks (create or join, invitations, courses, friends, sent
 * invites), stores their results in fields and clears the drawn key, then starts new requests that
 * the current page needs. Render rebuilds the body either as the outside page (make, join by code,
 * invitations) or from the session's lobby view (waiting room with the host's choices or a READY
 * button, the round, the final card). It skips the rebuild when a string key built from every
 * input matches the last one drawn. The host's picks collect in a local setup request and go out
 * through LobbySession.Setup, while the chips always mark what the session's view reports.
 */
namespace LannoRex.Game
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Threading.Tasks;
    using LannoRex.Cloud;
    using LannoRex.Connectors;
    using LannoRex.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// ONLINE PLAY: the lobby screen. It has two faces.
    /// Use <see cref="Update"/> to keep the lobby connected and fetch what the screen asks for.
    /// Use OUTSIDE for making a lobby, joining one, and invitations.
    /// Use INSIDE for the host's choices, who is in, and the final card.
    /// The screen keeps no round state; the lobby itself lives in <see cref="LobbySession"/>.
    /// </summary>
    internal sealed class LobbyScreen : OverlayScreen
    {
        /// <summary>The exact sentence shown when LOBBY PLAY is not in this seat's plan.</summary>
        public const string LobbyNeedsFullGame =
            "Online play needs the full game, for everyone in the lobby.";

        /// <summary>
        /// Account ids of the friends picked for the next invitation; case is ignored so one id
        /// can't be picked twice. It is emptied when a lobby is made or joined and after a send
        /// succeeds.
        /// </summary>
        private readonly HashSet<string> _invite = new(StringComparer.OrdinalIgnoreCase);
        private ScrollView _body;
        private Label _headNote;
        private Label _footnote;
        private Button _close;
        private Button _leave;
        /// <summary>
        /// The single create-or-join call in flight; while it is set, Make and Join return at once
        /// and both buttons are disabled.
        /// </summary>
        private Task<CloudValue<LobbyView>> _making;
        /// <summary>
        /// Each task field below is null when nothing is pending; its Poll method takes it once
        /// completed, sets it back to null and keeps the result, and a new request is only started
        /// while the field is null.
        /// </summary>
        private Task<CloudValue<LobbyInviteList>> _invites;
        private Task<CloudValue<CloudCourseList>> _mine;
        private Task<CloudValue<CloudCourseList>> _published;
        private Task<CloudValue<FriendList>> _friendsRequest;
        private Task<CloudResult> _inviting;
        // The service whose tasks are in flight.
        private CloudService _service;
        /// <summary>
        /// The last invitation list that arrived without error; a failed fetch leaves the earlier
        /// list in place.
        /// </summary>
        private LobbyInviteList _invitations;
        /// <summary>
        /// The host's course list, merged from two calls; null means not fetched yet and is what
        /// lets Update start the fetch.
        /// </summary>
        private List<CloudCourseSummary> _courses;
        /// <summary>
        /// Null means not fetched yet; a failed fetch stores an empty list, so Update does not ask
        /// again until a new lobby clears it.
        /// </summary>
        private FriendList _friends;
        private string _note;          // A message that wins over the session's note until replaced.
        /// <summary>
        /// Style of the local note: false draws it as bad, true or null as good.
        /// </summary>
        private bool? _noteGood;
        /// <summary>
        /// The host's pending choices; replaced from the lobby view after a make or join, then
        /// edited by the choice buttons.
        /// </summary>
        private CreateLobbyRequest _setup = new();
        /// <summary>
        /// The code field is recreated on every redraw, so its text is kept here and given back as
        /// the new field's value.
        /// </summary>
        private string _code = string.Empty;
        /// <summary>
        /// Compared with Key in Render; setting it to null forces the next Render to rebuild the
        /// body.
        /// </summary>
        private string _shown;         // The terms the last frame was drawn from.
        // When the invitations were last asked for; they are asked for at most every 20 seconds.
        private float _invitesAskedAt = -1000f;
        private bool _closeWhenStarted; // The screen leaves once the round starts.

        /// <summary>
        /// The menu context is handed to the shared overlay base.
        /// </summary>
        public LobbyScreen(PauseMenuContext menu) : base(menu)
        {
        }

        /// <summary>Wires the ONLINE button and the screen.</summary>
        public void Bind(VisualElement root)
        {
            _shown = null; // A rebound screen draws afresh.
            // The ONLINE item only shows when the overlay was bound; otherwise the wiring stops
            // here and _body stays null, so Render draws nothing.
            var item = root.Q<Button>("menu-online");
            var found = BindOverlay(root, "lobby-overlay", "lobby-players");
            MenuPart.SetVisible(item, found);
            if (!found)
            {
                return;
            }

            _body = root.Q<ScrollView>("lobby-body");
            _headNote = root.Q<Label>("lobby-note");
            _footnote = root.Q<Label>("lobby-footnote");
            _close = root.Q<Button>("lobby-close");
            _leave = root.Q<Button>("lobby-leave");
            // Both notes can carry text built from cloud replies, so rich text is turned off and
            // any markup shows as typed.
            foreach (var note in new[] { _headNote, _footnote })
            {
                if (note != null)
                {
                    note.enableRichText = false;
                }
            }

            // The three buttons are wired only after the lookups above, so a missing button is
            // passed on as it stands.
            MenuPart.Bind(item, Show);
            MenuPart.Bind(_close, Close);
            MenuPart.Bind(_leave, Leave);
        }

        public void Show()
        {
            // Nothing opens before Bind has found the overlay and the menu is bound.
            if (!Menu.Bound || Overlay == null)
            {
                return;
            }

            // The overlay is opened from inside the gate's callback, labelled "online play"; what
            // happens without a session is the gate's concern.
            Menu.Gate.RequireSession(
                () => OpenOverlay(Menu.Gate.MenuSlot(), null),
                "online play");
        }

        protected override void OnOpened()
        {
            // Opening clears any note left from an earlier visit and forces a full draw.
            _note = null;
            _shown = null;
            _invitesAskedAt = -1000f; // Ask for the invitations straight away.
            // A round already under way when the screen opens does not close it.
            _closeWhenStarted = !LobbySession.RoundStarted;
            if (PlayerChips != null)
            {
                // The base's player chips are hidden; players are drawn as rows in the body
                // instead.
                PlayerChips.style.display = DisplayStyle.None;
            }

            // Paired with the removal in OnClosed; each open adds exactly one handler, so an open
            // without a close would leave two.
            LobbySession.Changed += Redraw;
            Render();
        }

        protected override void OnClosed()
        {
            LobbySession.Changed -= Redraw;
            // Keeps game input from staying in text-entry mode when the code field had focus as
            // the overlay closed.
            GameInput.TextEntryActive = false;
        }

        /// <summary>
        /// Called by the session on every change; the key is cleared so even an unchanged-looking
        /// state is redrawn.
        /// </summary>
        private void Redraw()
        {
            _shown = null;
            if (IsOpen)
            {
                Render();
            }
        }

        /// <summary>
        /// The signed-in seat of a configured cloud service, or null; every request path checks it
        /// before asking the cloud.
        /// </summary>
        private CloudSeat Seat
        {
            get
            {
                var service = Cloud;
                var seat = service is { Configured: true } ? service.MenuSeat : null;
                return seat is { IsSignedIn: true } ? seat : null;
            }
        }

        // ---- per frame ----------------------------------------------------------------

        /// <summary>Keeps the lobby connected and fetches what the screen asks for.</summary>
        public void Update()
        {
            // Replies are collected even while the screen is closed, so a slot frees up and a
            // lobby made just before closing still opens.
            PollMaking();
            PollInvites();
            PollCourses();
            PollFriends();
            PollInviting();
            if (!IsOpen)
            {
                return;
            }

            // The screen's job is over once the round is on: never play a round over this menu.
            // Closing the overlay alone would leave the pause menu covering the round.
            if (_closeWhenStarted && LobbySession.RoundStarted)
            {
                // Close the lobby overlay and then the pause menu behind it, in that order.
                Close();
                if (Menu.IsOpen)
                {
                    Menu.SetOpen(false);
                }

                return;
            }

            var seat = Seat;
            var service = Cloud;
            if (seat != null && service != null)
            {
                // Invitations are only asked for outside a lobby, one request at a time and at
                // most every 20 seconds: asked at 100 s, the next ask comes after 120 s.
                if (!LobbySession.Active && _invites == null
                    && Time.unscaledTime - _invitesAskedAt > 20f)
                {
                    _invitesAskedAt = Time.unscaledTime;
                    _invites = service.LobbyInvitesAsync(seat);
                    _service = service;
                }

                // The host's courses are fetched once per lobby: only while the list is null and
                // neither of the two calls is running.
                if (LobbySession.Active && LobbySession.IsHost && _courses == null
                    && _mine == null && _published == null)
                {
                    _mine = service.MyCoursesAsync(seat);
                    // An empty query with a limit of 50 asks for the cloud's published courses in
                    // general.
                    _published = service.BrowseCoursesAsync(seat, string.Empty, 50);
                    _service = service;
                }

                if (LobbySession.Active && _friends == null && _friendsRequest == null)
                {
                    // Everyone in the lobby asks, so the invite list is ready when it is drawn.
                    _friendsRequest = service.FriendsAsync(seat);
                    _service = service;
                }
            }

            // Render is called every frame, but the key check turns most calls into a string
            // compare.
            Render();
        }

        // ---- outside ------------------------------------------------------------------

        private void Make()
        {
            // Make and Join share the one in-flight slot, so a second press is ignored until the
            // reply is polled.
            var seat = Seat;
            var service = Cloud;
            if (seat == null || service == null || _making != null)
            {
                return;
            }

            // Only the handedness is sent; course and rules are chosen on the host's page once the
            // lobby exists.
            _making = service.CreateLobbyAsync(
                seat, new CreateLobbyRequest { handedness = HandednessOf(seat) });
            _service = service;
            Say("Making a lobby…");
        }

        private void Join(string code)
        {
            var seat = Seat;
            var service = Cloud;
            if (seat == null || service == null || _making != null)
            {
                return;
            }

            // The code is checked locally first so a malformed code never reaches the cloud.
            if (!FriendCodes.IsWellFormed(code))
            {
                Say("That isn't a lobby code. It's eight letters and numbers, like ABCD-EFGH.",
                    false);
                return;
            }

            // Joining also sends this seat's handedness, the same as making.
            _making = service.JoinLobbyAsync(seat, code, HandednessOf(seat));
            _service = service;
            Say("Joining the lobby…");
        }

        private void PollMaking()
        {
            if (_making == null || !_making.IsCompleted)
            {
                return;
            }

            // The slot is freed before anything else, so even a stale or failed reply lets a new
            // attempt start.
            var task = _making;
            _making = null;
            if (_service != Cloud)
            {
                return; // A stale reply must not open the wrong account's lobby.
            }

            // Success needs a completed task, an Ok result and a lobby; anything else falls
            // through to the refusal note.
            if (task.Status == TaskStatus.RanToCompletion && task.Result.Ok && task.Result.Value != null)
            {
                var lobby = task.Result.Value;
                // Per-lobby caches are reset so the new lobby fetches its own course and friend
                // lists and starts with no picks.
                _setup = SetupOf(lobby);
                _courses = null;
                _friends = null;
                _invite.Clear();
                _code = string.Empty;
                LobbySession.Open(Cloud, Seat, lobby);
                // An empty local note lets the session's note show instead.
                Say(string.Empty);
                return;
            }

            // A faulted or cancelled task becomes an "unreachable" failure; the "plan_required"
            // code shows the fixed full-game sentence, other codes go through MatchText.Refusal.
            var result = task.Status == TaskStatus.RanToCompletion
                ? task.Result.Result
                : CloudResult.Failed(
                    "The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
            Say(result.Code == "plan_required"
                ? LobbyNeedsFullGame : MatchText.Refusal(result.Code, result.Message), false);
        }

        private void Leave()
        {
            // Outside a lobby LEAVE just closes the overlay; inside one it leaves the lobby and
            // stays open, so the outside page is drawn next.
            if (!LobbySession.Active)
            {
                Close();
                return;
            }

            LobbySession.Leave();
            Say("You've left the lobby.", true);
        }

        private Handedness HandednessOf(CloudSeat seat)
        {
            // The local player profile whose account matches the seat supplies the handedness;
            // with no settings, players or match it is Right.
            var profile = App != null && App.Settings != null && App.Settings.players != null
                ? App.Settings.players.Find(p => p != null && seat != null && seat.Is(p.accountId))
                : null;
            return profile == null ? Handedness.Right : profile.handedness;
        }

        // ---- the setup, on the host's page --------------------------------------------

        private static CreateLobbyRequest SetupOf(LobbyView lobby)
        {
            // Copies the lobby's current setup so the host's next change starts from what the
            // lobby holds; empty conditions become "calm" and empty greens "medium".
            return new CreateLobbyRequest
            {
                courseId = lobby.courseId,
                tees = lobby.tees,
                holes = lobby.holes,
                conditions = string.IsNullOrEmpty(lobby.conditions) ? "calm" : lobby.conditions,
                greens = string.IsNullOrEmpty(lobby.greens) ? "medium" : lobby.greens,
            };
        }

        private void SendSetup()
        {
            // Only the host sends, and only once a course is set, so a tee or greens pick before a
            // course stays local.
            if (LobbySession.IsHost && !string.IsNullOrEmpty(_setup.courseId))
            {
                LobbySession.Setup(_setup);
            }

            // The chips show the picture the session was sent, even when the send is refused.
            _shown = null;
            Render();
        }

        // ---- inviting friends ---------------------------------------------------------

        private void InviteFriends()
        {
            var seat = Seat;
            var service = Cloud;
            var view = LobbySession.View;
            // Nothing is sent without a seat, a lobby view, at least one pick, or while an earlier
            // send is pending.
            if (seat == null || service == null || view == null || _invite.Count == 0 || _inviting != null)
            {
                return;
            }

            // The lobby's code and the set of picked ids go out in one call.
            _inviting = service.InviteToLobbyAsync(seat, view.code, _invite);
            _service = service;
            Say("Inviting…");
        }

        private void PollInviting()
        {
            if (_inviting == null || !_inviting.IsCompleted)
            {
                return;
            }

            var task = _inviting;
            _inviting = null;
            // The count is read before the picks are cleared, so the message names how many were
            // sent: three picks give "3 friends are invited".
            var ok = task.Status == TaskStatus.RanToCompletion && task.Result.Ok;
            var count = _invite.Count;
            if (ok)
            {
                _invite.Clear(); // The ones already sent must not be sent again.
            }

            Say(ok
                ? count == 1
                    ? "Your friend is invited. It shows on their PLAY ONLINE screen."
                    : count + " friends are invited. It shows on their PLAY ONLINE screen."
                : MatchText.Refusal(task.Status == TaskStatus.RanToCompletion ? task.Result.Code : "unreachable",
                    task.Status == TaskStatus.RanToCompletion ? task.Result.Message : "The game can't reach the cloud. Try REFRESH in a moment."),
                ok);
        }

        private void PollInvites()
        {
            if (_invites == null || !_invites.IsCompleted)
            {
                return;
            }

            var task = _invites;
            _invites = null;
            // Only a completed, Ok reply replaces the list; otherwise the earlier invitations stay
            // on screen.
            _invitations = task.Status == TaskStatus.RanToCompletion && task.Result.Ok ? task.Result.Value : _invitations;
            // The outside page is redrawn even on failure, so "Looking for invitations…" stays
            // until a list arrives.
            _shown = null; // The invitations are drawn outside a lobby.
        }

        // ---- the host's courses -------------------------------------------------------

        /// <summary>The host's own copies first; the cloud's published courses join them.</summary>
        private void PollCourses()
        {
            // Waits until every started call has completed; either call may be null, but not both.
            if ((_mine == null && _published == null)
                || (_mine != null && !_mine.IsCompleted)
                || (_published != null && !_published.IsCompleted))
            {
                return;
            }

            var courses = new List<CloudCourseSummary>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The host's own courses are read first, so when an id appears in both lists the
            // host's copy is the one kept.
            foreach (var call in new[] { _mine, _published })
            {
                if (call == null || call.Status != TaskStatus.RanToCompletion || !call.Result.Ok)
                {
                    continue;
                }

                foreach (var course in call.Result.Value?.courses
                    ?? new List<CloudCourseSummary>())
                {
                    // Entries without an id are dropped, and an id already seen, in any case, is
                    // skipped.
                    if (course != null && !string.IsNullOrEmpty(course.id) && seen.Add(course.id))
                    {
                        courses.Add(course);
                    }
                }
            }

            // Both slots are cleared together, so Update does not start a second fetch while
            // _courses is now set.
            _mine = _published = null;
            _courses = courses;
            _shown = null;
        }

        private void PollFriends()
        {
            if (_friendsRequest == null || !_friendsRequest.IsCompleted)
            {
                return;
            }

            var task = _friendsRequest;
            _friendsRequest = null;
            // A failure stores an empty list rather than null, so the screen shows "No friends
            // yet" and does not ask again in this lobby.
            _friends = task.Status == TaskStatus.RanToCompletion && task.Result.Ok
                ? task.Result.Value : new FriendList();
            _shown = null; // The invite list is drawn inside the lobby.
        }

        /// <summary>Says something on the screen that the session's note does not.</summary>
        private void Say(string note, bool? good = null)
        {
            // The note replaces the session's note until another Say; an empty note hands the line
            // back to the session.
            _note = note;
            _noteGood = good;
            _shown = null;
            if (IsOpen)
            {
                Render();
            }
        }

        // ---- drawing ------------------------------------------------------------------

        protected override void Render()
        {
            if (_body == null || !IsOpen)
            {
                return;
            }

            // Any view the session still holds is ignored once the lobby is no longer active.
            var view = LobbySession.Active ? LobbySession.View : null;
            // A local note wins; with none, the session's note is shown.
            var note = !string.IsNullOrEmpty(_note) ? _note : LobbySession.Note;
            var key = Key(view, note);
            if (key == _shown)
            {
                return; // Nothing changed since the last frame.
            }

            // The focused element's name is taken before the body is cleared, so Refocus can find
            // its replacement.
            var focused = (Overlay.panel?.focusController?.focusedElement as VisualElement)?.name;
            _shown = key;
            _body.Clear();
            MenuPart.SetNote(_headNote, view != null
                ? "LOBBY " + LobbyRules.FormatCode(view.code)
                : "Play a round with friends at their own simulators.", null);
            if (_leave != null)
            {
                _leave.style.display = view != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // "waiting" gets the setup page; every other state goes to RenderRound, which treats
            // "finished" apart.
            if (view == null)
            {
                RenderOutside();
            }
            else if (view.state == "waiting")
            {
                RenderWaiting(view);
            }
            else
            {
                RenderRound(view);
            }

            if (!string.IsNullOrEmpty(note))
            {
                // Bad style when the local note is marked bad, or when there is no local note and
                // the session marks its note as not good; a local note with no mark is drawn as
                // good.
                _body.Add(OverlayScreen.Line(note, "online-note",
                    _noteGood == false || (string.IsNullOrEmpty(_note) && !LobbySession.NoteGood)
                        ? "online-note--bad" : "online-note--good"));
            }

            MenuPart.SetNote(_footnote, "Everyone plays their own ball. The next tee opens when everyone has holed out.", null);
            // Runs last, after the new body exists, so the element to focus can be found by name.
            Refocus(focused);
        }

        // A cheap digest of everything the body is made of, so the poll does not redraw a steady table.
        private string Key(LobbyView view, string note)
        {
            // The view goes in as JSON, so any change in its fields redraws; the lists enter only
            // by count or presence, and the polls that fill them clear the key themselves.
            var key = new StringBuilder();
            key.Append(view == null ? "-" : JsonOf(view)).Append('|')
                .Append(note).Append('|')
                .Append(_making != null).Append('|')
                .Append(_invitations?.invites?.Count ?? -1).Append('|')
                .Append(_courses?.Count ?? -1).Append('|')
                .Append(_friends != null).Append('|')
                .Append(string.Join(",", _invite)).Append('|')
                .Append(_setup.courseId).Append(_setup.tees).Append(_setup.holes)
                .Append(_setup.conditions).Append(_setup.greens).Append('|')
                .Append(LobbySession.LinkState).Append('|').Append(LobbySession.Fetching);
            return key.ToString();
        }

        private static string JsonOf(LobbyView view)
        {
            // Serializes every field the view exposes, which is what lets the key notice any
            // change in it.
            return Newtonsoft.Json.JsonConvert.SerializeObject(view);
        }

        private void RenderOutside()
        {
            var seat = Seat;
            // Making and joining need the seat's Competition plan feature; without it both buttons
            // are disabled and the full-game sentence is shown.
            var entitled = seat != null && seat.Allows(PlanFeature.Competition);

            _body.Add(OverlayScreen.Heading("MAKE A LOBBY"));
            _body.Add(OverlayScreen.Line("You choose the course and the rules, then friends join with the lobby's code.", "online-note"));
            var make = Named(OverlayScreen.ButtonFor(_making != null ? "WORKING…" : "MAKE A LOBBY",
                Make, "online-row-action", "menu-button--primary"), "lobby-make");
            // Disabled while a make or join is pending, matching the early return in Make.
            make.SetEnabled(entitled && _making == null);
            _body.Add(Row(make));
            if (!entitled)
            {
                _body.Add(OverlayScreen.Line(LobbyNeedsFullGame, "online-note"));
            }

            _body.Add(OverlayScreen.Heading("JOIN WITH A CODE"));
            // Nine characters fit a code of eight plus its dash, as in ABCD-EFGH.
            var field = new TextField { name = "lobby-code", maxLength = 9, value = _code };
            field.AddToClassList("setting-field");
            field.RegisterValueChangedCallback(evt => _code = evt.newValue ?? string.Empty);
            // Game input is told text is being typed only while the field has focus, so typed
            // letters don't reach the game.
            field.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
            field.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
            // Return or keypad Enter joins with the typed code, the same as the JOIN button.
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    Join(_code);
                }
            });
            _body.Add(field);
            var join = Named(OverlayScreen.ButtonFor("JOIN", () => Join(_code), "online-row-action"), "lobby-join");
            join.SetEnabled(entitled && _making == null);
            _body.Add(Row(join));

            _body.Add(OverlayScreen.Heading("INVITATIONS"));
            var invites = _invitations?.invites;
            // Null means no list has arrived yet, either because none was asked for or because
            // every fetch so far failed.
            if (invites == null)
            {
                _body.Add(OverlayScreen.Line("Looking for invitations…", "online-note"));
            }
            else if (invites.Count == 0)
            {
                _body.Add(OverlayScreen.Line("No invitations right now. When a friend invites you, it shows here.", "online-note"));
            }
            else
            {
                foreach (var invite in invites)
                {
                    // The code is copied per row so each JOIN button joins its own invitation.
                    var code = invite.code;
                    var row = new VisualElement();
                    row.AddToClassList("match-row");
                    var words = new VisualElement { pickingMode = PickingMode.Ignore };
                    words.AddToClassList("online-row-words");
                    words.Add(OverlayScreen.Line(Plain(invite.hostName).ToUpperInvariant() + "'S LOBBY", "match-row-name"));
                    var detail = (string.IsNullOrWhiteSpace(invite.courseName)
                        ? "NO COURSE CHOSEN YET" : Plain(invite.courseName).ToUpperInvariant())
                        + "   ·   " + invite.players.ToString(CultureInfo.InvariantCulture)
                        + " OF 4 PLAYERS";
                    words.Add(OverlayScreen.Line(detail, "online-row-detail"));
                    row.Add(words);
                    row.Add(Named(OverlayScreen.ButtonFor("JOIN", () => Join(code), "online-row-action",
                        "menu-button--primary"), "lobby-invite-" + code));
                    _body.Add(row);
                }
            }
        }

        private void RenderWaiting(LobbyView view)
        {
            var host = LobbySession.IsHost;
            _body.Add(OverlayScreen.Heading("LOBBY " + LobbyRules.FormatCode(view.code)));
            _body.Add(OverlayScreen.Line("Give friends this code, or invite them below.", "online-note"));
            // Connecting and Closed both read as not yet linked, so the same line is shown for
            // either.
            if (LobbySession.LinkState == LobbyLinkState.Connecting
                || LobbySession.LinkState == LobbyLinkState.Closed)
            {
                _body.Add(OverlayScreen.Line("Connecting to the lobby…", "online-note"));
            }

            RenderPlayers(view, false);

            _body.Add(OverlayScreen.Heading("THE ROUND"));
            if (host)
            {
                RenderChoices(view);
            }
            else
            {
                RenderChosen(view);
            }

            RenderInvites(view);

            var actions = new VisualElement();
            actions.AddToClassList("match-actions");
            if (host)
            {
                // A null refusal means the round may start; otherwise START ROUND is disabled and
                // the refusal is shown under it.
                var refusal = LobbyRules.StartRefusal(view);
                var start = Named(OverlayScreen.ButtonFor("START ROUND", LobbySession.Start,
                    "online-row-action", "menu-button--primary"), "lobby-start");
                start.SetEnabled(refusal == null);
                actions.Add(start);
                _body.Add(actions);
                if (refusal != null)
                {
                    _body.Add(OverlayScreen.Line(refusal, "online-note"));
                }
            }
            else
            {
                // The button sends the opposite of the current state, so READY and NOT READY
                // toggle; a missing own-player entry counts as not ready.
                var ready = LobbySession.Me != null && LobbySession.Me.ready;
                var button = Named(OverlayScreen.ButtonFor(ready ? "NOT READY" : "READY",
                    () => LobbySession.SetReady(!ready),
                    "online-row-action", ready ? "menu-button--quiet" : "menu-button--primary"), "lobby-ready");
                // A guest can't mark ready before the host has chosen a course.
                button.SetEnabled(!string.IsNullOrEmpty(view.courseId));
                actions.Add(button);
                _body.Add(actions);
                _body.Add(OverlayScreen.Line(string.IsNullOrEmpty(view.courseId)
                    ? "Waiting for the host to choose a course."
                    : ready ? "Waiting for the host to start the round." : "Press READY when you're set up.",
                    "online-note"));
            }
        }

        private void RenderRound(LobbyView view)
        {
            // A finished lobby shows only the final card, with players sorted by total.
            if (view.state == "finished")
            {
                _body.Add(OverlayScreen.Heading("FINAL CARD"));
                RenderPlayers(view, true);
                return;
            }

            _body.Add(OverlayScreen.Heading("THE ROUND IS UNDER WAY"));
            _body.Add(OverlayScreen.Line(LobbySession.Fetching
                ? "Fetching the course…" : "Everyone is out on " + Plain(view.courseName) + ".",
                "online-note"));
            RenderPlayers(view, true);
        }

        private void RenderPlayers(LobbyView view, bool scores)
        {
            // The heading counts players who have not left, while the rows below still include
            // them, marked LEFT.
            _body.Add(OverlayScreen.Heading("PLAYERS   ·   " + view.players.FindAll(p => !p.gone).Count
                .ToString(CultureInfo.InvariantCulture) + " OF 4"));
            var ordered = new List<LobbyPlayer>(view.players);
            if (scores)
            {
                // With scores shown, the lowest total comes first.
                ordered.Sort((a, b) => LobbyRules.Total(a).CompareTo(LobbyRules.Total(b)));
            }

            foreach (var player in ordered)
            {
                var row = new VisualElement();
                row.AddToClassList("match-row");
                var words = new VisualElement { pickingMode = PickingMode.Ignore };
                words.AddToClassList("online-row-words");
                var name = Plain(player.displayName).ToUpperInvariant()
                    + (view.IsHost(player.accountId) ? "   ·   HOST" : string.Empty);
                words.Add(OverlayScreen.Line(name, "match-row-name"));
                // The first match wins: LEFT, then RECONNECTING, then the score line, then READY,
                // and the host always reads as ready.
                var detail = player.gone ? "LEFT"
                    : !player.connected ? "RECONNECTING"
                    : scores ? ScoreLine(view, player)
                    : view.IsHost(player.accountId) || player.ready ? "READY" : "NOT READY";
                words.Add(OverlayScreen.Line(detail, "online-row-detail"));
                row.Add(words);
                _body.Add(row);
            }
        }

        private static string ScoreLine(LobbyView view, LobbyPlayer player)
        {
            // With 18 holes, 7 finished in order reads "THROUGH 7", 0 reads "ON THE FIRST HOLE"
            // and 18 or more reads "FINISHED", after a total such as "41 STROKES".
            var finished = LobbyRules.FinishedInOrder(player, view.holeCount);
            var position = finished >= view.holeCount ? "FINISHED"
                : finished == 0 ? "ON THE FIRST HOLE"
                : "THROUGH " + finished.ToString(CultureInfo.InvariantCulture);
            return LobbyRules.Total(player).ToString(CultureInfo.InvariantCulture)
                + " STROKES   ·   " + position + (player.idle ? "   ·   AWAY" : string.Empty);
        }

        // ---- the host's choices -------------------------------------------------------

        private void RenderChoices(LobbyView view)
        {
            // A null list is still being fetched; an empty list means both calls returned no
            // usable courses or failed.
            if (_courses == null)
            {
                _body.Add(OverlayScreen.Line("Fetching the cloud's courses…", "online-note"));
            }
            else if (_courses.Count == 0)
            {
                _body.Add(OverlayScreen.Line("There are no cloud courses to play yet. Save one to the cloud on PLAY A COURSE, or publish one.",
                    "online-note"));
            }
            else
            {
                var seat = Seat;
                foreach (var course in _courses)
                {
                    // Copied per iteration so each button picks its own course.
                    var picked = course;
                    var button = new Button(delegate
                    {
                        _setup.courseId = picked.id;
                        // If the current holes choice doesn't fit the picked course, it falls back
                        // to all holes before the setup is sent.
                        if (!LobbyRules.IsHoles(_setup.holes, picked.holes))
                        {
                            _setup.holes = RoundHolesKind.All; // Those holes are not in the course: offer all.
                        }

                        SendSetup();
                    }) { name = "lobby-course-" + course.id, enableRichText = false };
                    button.AddToClassList("match-row");
                    // The mark follows the session's view, not the local pick, so it moves only
                    // once the session reports the new course.
                    button.EnableInClassList("match-row--selected", course.id == view.courseId);
                    var words = new VisualElement { pickingMode = PickingMode.Ignore };
                    words.AddToClassList("online-row-words");
                    words.Add(OverlayScreen.Line(Plain(course.name).ToUpperInvariant(), "match-row-name"));
                    // Account ids are compared without case; a course owned by this seat reads
                    // YOURS.
                    var origin = seat != null && string.Equals(course.ownerId, seat.AccountId, StringComparison.OrdinalIgnoreCase)
                        ? "YOURS" : "PUBLISHED BY " + Plain(course.ownerDisplayName).ToUpperInvariant();
                    words.Add(OverlayScreen.Line(course.holes.ToString(CultureInfo.InvariantCulture)
                        + " HOLES   ·   PAR " + course.par.ToString(CultureInfo.InvariantCulture)
                        + "   ·   " + origin, "online-row-detail"));
                    button.Add(words);
                    _body.Add(button);
                }
            }

            var holes = view.courseHoles;
            _body.Add(OverlayScreen.Heading("TEES"));
            // Each chip group marks the view's value and, when pressed, writes the local setup and
            // sends it through SendSetup.
            _body.Add(Chips(s_tees, t => TeeLabels.Name(t), t => t == view.tees,
                t => { _setup.tees = t; }, "lobby-tees-"));
            // Front and back nines are only offered when the lobby's course has 18 holes.
            if (holes == 18)
            {
                _body.Add(OverlayScreen.Heading("HOLES"));
                _body.Add(Chips(new[] { RoundHolesKind.All, RoundHolesKind.Front, RoundHolesKind.Back },
                    HolesName, h => h == view.holes, h => { _setup.holes = h; }, "lobby-holes-"));
            }

            _body.Add(OverlayScreen.Heading("CONDITIONS"));
            // The presets are copied into an array because Chips takes one.
            _body.Add(Chips(new List<string>(MatchRules.Presets).ToArray(), MatchRules.PresetName,
                c => c == view.conditions, c => { _setup.conditions = c; }, "lobby-wind-"));
            _body.Add(OverlayScreen.Heading("GREENS"));
            _body.Add(Chips(new[] { "medium", "fast" }, g => g.ToUpperInvariant(), g => g == view.greens,
                g => { _setup.greens = g; }, "lobby-greens-"));
            _body.Add(OverlayScreen.Line("Everyone plays in the same wind, sky, greens and firmness, with 3 ft gimmes and no mulligans.",
                "online-note"));
        }

        private void RenderChosen(LobbyView view)
        {
            if (string.IsNullOrEmpty(view.courseId))
            {
                _body.Add(OverlayScreen.Line("The host hasn't chosen a course yet.", "online-note"));
                return;
            }

            _body.Add(OverlayScreen.Line(Plain(view.courseName).ToUpperInvariant(), "match-name"));
            // A course of any other length is always described as ALL HOLES.
            var holes = view.courseHoles == 18 ? HolesName(view.holes) : "ALL HOLES";
            _body.Add(OverlayScreen.Line(TeeLabels.Name(view.tees) + "   ·   " + holes + "   ·   "
                + MatchRules.PresetName(view.conditions) + "   ·   " + (view.greens ?? string.Empty).ToUpperInvariant()
                + " GREENS", "online-row-detail"));
        }

        private void RenderInvites(LobbyView view)
        {
            // The heading shows how many friends are picked, or no number when none are.
            _body.Add(OverlayScreen.Heading("INVITE FRIENDS" + (_invite.Count > 0 ? "   ·   " + _invite.Count : string.Empty)));
            if (_friends == null)
            {
                _body.Add(OverlayScreen.Line("Fetching your friends…", "online-note"));
                return;
            }

            if (_friends.friends == null || _friends.friends.Count == 0)
            {
                _body.Add(OverlayScreen.Line("No friends yet. Add some on the FRIENDS screen, or give out the code.",
                    "online-note"));
                return;
            }

            var chips = new VisualElement();
            chips.AddToClassList("match-chips");
            foreach (var friend in _friends.friends)
            {
                // Friends already in the lobby get no chip.
                if (friend == null || view.Player(friend.accountId) != null)
                {
                    continue; // Already in the lobby.
                }

                var id = friend.accountId;
                var name = FriendsText.Named(friend.displayName, null);
                var button = OverlayScreen.ButtonFor(name.ToUpperInvariant(), () =>
                {
                    // Remove returns false when the id was not picked, and then it is added, so
                    // one press toggles the pick.
                    if (!_invite.Remove(id))
                    {
                        _invite.Add(id);
                    }

                    _shown = null;
                    Render();
                });
                button.RemoveFromClassList("menu-button");
                button.AddToClassList("type-button");
                button.name = "lobby-invite-friend-" + id;
                MenuPart.Select(button, _invite.Contains(id));
                chips.Add(button);
            }

            _body.Add(chips);
            // The label shows INVITING… while a send is pending, and the button stays disabled
            // until that reply is polled.
            var send = Named(OverlayScreen.ButtonFor(_inviting != null ? "INVITING…" : "INVITE",
                InviteFriends, "online-row-action"), "lobby-invite-send");
            send.SetEnabled(_invite.Count > 0 && _inviting == null);
            _body.Add(Row(send));
        }

        /// <summary>
        /// Back and Front have their own names; All and any other value read "ALL 18".
        /// </summary>
        private static string HolesName(RoundHolesKind kind)
        {
            switch (kind)
            {
                case RoundHolesKind.Back:
                    return "BACK 9";
                case RoundHolesKind.Front:
                    return "FRONT 9";
            }

            return "ALL 18";
        }

        /// <summary>
        /// The shape of every choice on this page: one button per value, the picked one marked.
        /// </summary>
        private VisualElement Chips<T>(T[] values, Func<T, string> label, Func<T, bool> picked,
            Action<T> pick, string namePrefix)
        {
            var row = new VisualElement();
            row.AddToClassList("match-chips");
            foreach (var value in values)
            {
                var chosen = value;
                var button = OverlayScreen.ButtonFor(label(value), delegate
                {
                    pick(chosen);
                    SendSetup();
                });
                button.RemoveFromClassList("menu-button");
                button.AddToClassList("type-button");
                // The name comes from the label: the holes chip "ALL 18" becomes
                // "lobby-holes-all-18". Refocus finds elements by these names after a redraw.
                button.name = namePrefix + label(value).Replace(' ', '-').ToLowerInvariant();
                MenuPart.Select(button, picked(value));
                row.Add(button);
            }

            return row;
        }

        private static VisualElement Row(Button button)
        {
            var row = new VisualElement();
            row.AddToClassList("match-actions");
            row.Add(button);
            return row;
        }

        private static Button Named(Button button, string name)
        {
            button.name = name;
            return button;
        }

        private static string Plain(string text)
        {
            // A course name or a host's name comes off the wire; draw visible text only.
            return CourseDownload.Plain(text ?? string.Empty);
        }

        // Redrawing destroys the focused element; focus its replacement shortly afterwards.
        private void Refocus(string focusedName)
        {
            if (string.IsNullOrEmpty(focusedName))
            {
                return;
            }

            // The replacement is found by name in the new body and focused a frame later, and only
            // if the screen is still open then.
            var again = Overlay.Q(focusedName);
            if (again != null && again.enabledInHierarchy)
            {
                Overlay.schedule.Execute(() =>
                {
                    if (IsOpen)
                    {
                        FocusStop(again);
                    }
                }).ExecuteLater(1);
            }
        }

        // The tee sets the host can choose from.
        private static readonly TeeSet[] s_tees = { TeeSet.Middle, TeeSet.Championship, TeeSet.Forward, TeeSet.Back };
    }
}

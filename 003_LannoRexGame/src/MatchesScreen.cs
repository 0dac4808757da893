/*
 * Runs the pause menu's head-to-head matches overlay: the list of the player's matches, one
 * match's details with its players and board, invitations to friends, and a form for making a new
 * match. Every cloud call is started from Update or a click and stored as a task, with the service
 * and seat it was sent for. A matching Poll method, called each frame, takes the finished task,
 * drops the answer if the service, seat or open state changed, and otherwise files it in a
 * per-account or per-match cache and re-renders. Rendering compares a key string with the last one
 * drawn and rebuilds the list or body only when it differs. A non-null review scene replaces all
 * cloud data, so nothing is fetched or sent while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>Your head-to-head matches, from the open pause menu: the match list, a match's players
    /// and board, invitations, and the new-match form. The server refuses what isn't allowed and the
    /// screen shows why in plain words.</summary>
    internal sealed class MatchesScreen : OverlayScreen
    {
        /// <summary>The new-match form, held between renders.</summary>
        private MatchForm _form = new MatchForm();

        /// <summary>
        /// True while the new-match form fills the detail pane; while set, SendForChip also fetches
        /// friends and courses, and RenderDetail is not drawn.
        /// </summary>
        private bool _creating;
        /// <summary>
        /// The pending create request, with the service and seat it was sent for, so PollCreate can
        /// ignore an answer meant for another cloud or a screen that has closed.
        /// </summary>
        private Task<CloudValue<MatchView>> _create;
        private CloudService _createService;
        private CloudSeat _createSeat;
        /// <summary>
        /// The seat's own courses and the published ones, fetched together; PollCourses waits until
        /// neither is still running before it joins them.
        /// </summary>
        private Task<CloudValue<CloudCourseList>> _mine;
        private Task<CloudValue<CloudCourseList>> _published;
        private CloudService _coursesService;
        private CloudSeat _coursesSeat;
        /// <summary>
        /// The joined course list for the form's picker; null means not fetched yet or to be
        /// fetched again, as after Reload.
        /// </summary>
        private List<CloudCourseSummary> _courses;
        /// <summary>
        /// A refusal from either course request, kept only when no course at all came back.
        /// </summary>
        private string _coursesProblem;
        /// <summary>
        /// How long a destructive button stays armed after its first click before Update disarms
        /// it.
        /// </summary>
        private const float ConfirmSeconds = 4f;
        private VisualElement _empty;
        private VisualElement _columns;
        private ScrollView _list;
        private ScrollView _body;
        private Label _headNote;
        private Label _emptyTitle;
        private Label _emptyText;
        private Label _footnote;
        private Button _close;
        private Button _new;
        private Button _refresh;
        /// <summary>
        /// At most one list request is out at a time; its service and seat are stored so PollList
        /// can tell whether the answer still applies.
        /// </summary>
        private Task<CloudValue<MatchList>> _listRequest;
        private CloudService _listService;
        private CloudSeat _listSeat;
        private Task<CloudValue<MatchView>> _viewRequest;
        private CloudService _viewService;
        private CloudSeat _viewSeat;
        /// <summary>
        /// The match id the view request was sent for, which can differ from _selectedId once the
        /// player picks another match.
        /// </summary>
        private string _viewFor;
        private Task<CloudValue<FriendList>> _friendsRequest;
        private CloudService _friendsService;
        private CloudSeat _friendsSeat;
        /// <summary>
        /// The one player action in flight (accept, decline, leave, cancel, invite); while set,
        /// Busy is true and the other actions refuse to start.
        /// </summary>
        private Task<CloudResult> _action;
        private CloudService _actionService;
        private CloudSeat _actionSeat;
        /// <summary>
        /// The sentence shown as a good note when the action succeeds.
        /// </summary>
        private string _actionDone;
        private string _actionMatch;
        /// <summary>
        /// Made on first Play by EnsureEntry, together with the course library it uses.
        /// </summary>
        private TourWeekEntry _entry;
        private CloudCourseLibrary _library;
        /// <summary>
        /// A course download started by Play, with the match id it is for, so PollDownload can go
        /// on to start the round.
        /// </summary>
        private Task<CloudCourseOutcome> _download;
        private string _downloadFor;
        /// <summary>
        /// The match whose detail is shown; null means none, and PollList then picks one once a
        /// list arrives.
        /// </summary>
        private string _selectedId;
        /// <summary>
        /// True while the invite chips are open under a match the seat created.
        /// </summary>
        private bool _inviting;
        /// <summary>
        /// The armed destructive action, as "leave:" or "cancel:" followed by the match id; null
        /// when nothing is armed.
        /// </summary>
        private string _confirm;
        private float _confirmUntil;
        /// <summary>
        /// A one-line message for the footnote; _noteGood is true for success, false for a problem
        /// and null for a neutral note such as progress.
        /// </summary>
        private string _note;
        private bool? _noteGood;
        /// <summary>
        /// Keys of what the list and body last drew; setting either to null forces that part to
        /// rebuild on the next Render.
        /// </summary>
        private string _listShown;
        private string _bodyShown;
        /// <summary>
        /// Non-null while a prepared review scene is shown; it supplies the list, views, friends,
        /// courses, clock and zone, and blocks all cloud traffic and actions.
        /// </summary>
        private MatchesReviewScene _review;
        /// <summary>
        /// The rail tag's list is asked for again once it is older than this many seconds.
        /// </summary>
        private const float TagRefreshSeconds = 120f;
        private Task<CloudValue<MatchList>> _tagRequest;
        private CloudService _tagService;
        private CloudSeat _tagSeat;
        /// <summary>
        /// The last list fetched for the rail tag; RefreshRailTag shows it only for the same
        /// service and seat it came from.
        /// </summary>
        private MatchList _tagValue;
        /// <summary>
        /// Account ids picked on the invite chips; compared without case, so the same id in another
        /// case is one pick.
        /// </summary>
        private readonly HashSet<string> _inviteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The watch note as last drawn; Update re-renders when the current note differs.
        /// </summary>
        private string _watchNoteShown = string.Empty;
        /// <summary>
        /// Starts far in the past so the first RefreshRailTag asks at once: the time since it is
        /// over 1000 seconds, past the 120-second limit.
        /// </summary>
        private float _tagFetchedAt = -1000f;

        /// <summary>
        /// The screen keeps no cloud data of its own at start; everything is fetched after the
        /// overlay opens.
        /// </summary>
        public MatchesScreen(PauseMenuContext menu) : base(menu) { }

        // ---- the cache: match lists and views polled while a seat is on them -------------------

        private readonly Dictionary<string, TourLoad<MatchList>> _lists =
            new Dictionary<string, TourLoad<MatchList>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Match views keyed by match id; cleared on open and whenever the selected player chip
        /// changes, since a view was fetched for one seat.
        /// </summary>
        private readonly Dictionary<string, TourLoad<MatchView>> _views =
            new Dictionary<string, TourLoad<MatchView>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Friend lists keyed by account id, asked for only while the form or the invite chips are
        /// open.
        /// </summary>
        private readonly Dictionary<string, TourLoad<FriendList>> _friends =
            new Dictionary<string, TourLoad<FriendList>>(StringComparer.OrdinalIgnoreCase);

        // ---- bind -------------------------------------------------------------------------------

        public void Bind(VisualElement root)
        {
            // The elements are found again below, so anything drawn before belongs to old elements
            // and both parts must rebuild.
            _listShown = _bodyShown = null;
            Button main = root.Q<Button>("menu-matches");
            // When the overlay can't be bound the rail button is hidden and none of the screen's
            // elements are looked up.
            bool any = BindOverlay(root, "matches-overlay", "matches-players");
            MenuPart.SetVisible(main, any);
            if (!any) return;

            _empty = root.Q<VisualElement>("matches-empty");
            _columns = root.Q<VisualElement>("matches-columns");
            _list = root.Q<ScrollView>("matches-list");
            _body = root.Q<ScrollView>("matches-body");
            _headNote = root.Q<Label>("matches-note");
            _emptyTitle = root.Q<Label>("matches-empty-title");
            _emptyText = root.Q<Label>("matches-empty-text");
            _footnote = root.Q<Label>("matches-footnote");
            _close = root.Q<Button>("matches-close");
            _new = root.Q<Button>("matches-new");
            _refresh = root.Q<Button>("matches-refresh");
            // Plain text everywhere: names and messages come off the wire and must never render as rich
            // markup.
            foreach (Label label in new[] { _headNote, _emptyTitle, _emptyText, _footnote })
            {
                // Labels that are not in the layout are skipped rather than failing the bind.
                if (label != null) label.enableRichText = false;
            }
            // The rail button opens through Show, so sign-in is asked for first; NEW and REFRESH
            // open the form and drop cached data.
            MenuPart.Bind(main, () => Show());
            MenuPart.Bind(_close, () => Close());
            MenuPart.Bind(_new, () => StartForm());
            MenuPart.Bind(_refresh, () => Reload());
        }

        /// <summary>Asks for a sign-in first when someone needs one.</summary>
        public void Show()
        {
            // Nothing opens before Bind has found the overlay.
            if (!Menu.Bound || Overlay == null) return;
            _review = null;
            // The overlay opens only once a session exists, in the menu's slot; the last argument
            // is the phrase used when asking for sign-in.
            Menu.Gate.RequireSession(() => OpenOverlay(Menu.Gate.MenuSlot(), null), "your matches");
        }

        // ---- the cloud's Matches scene -------------------------------------------------------

        /// <summary>Shows a prepared review scene: its match list with the first match selected, or
        /// the new-match form.</summary>
        public bool ShowReview(MatchesReviewScene scene)
        {
            // Returns false when there is nothing to show or no overlay to show it in.
            if (scene == null || !Menu.Bound || Overlay == null)
            {
                return false;
            }
            // An open screen is closed first so the scene is opened anew rather than drawn over
            // live data.
            if (IsOpen) Close();
            _review = scene;
            OpenOverlay(0, null);
            // A creating scene opens the form; otherwise the first row is selected and both parts
            // are forced to redraw with it.
            if (scene.Creating) StartForm();
            else if (scene.List?.matches != null && scene.List.matches.Count > 0)
            {
                _selectedId = scene.List.matches[0].id;
                _listShown = _bodyShown = null;
                Render();
            }
            // Reports whether the overlay actually ended up open.
            return IsOpen;
        }

        // ---- update -----------------------------------------------------------------------------

        public void Update()
        {
            // All polls run even while the screen is closed, so finished tasks are taken off; each
            // Poll method drops answers that arrive after closing.
            PollTag();
            PollList();
            PollView();
            PollFriends();
            PollAction();
            PollCreate();
            PollCourses();
            PollDownload();

            // Nothing below applies to a review scene, which has no watch note, no armed buttons
            // and no fetching.
            if (!IsOpen || _review != null) return;

            // The watch note is compared by text, with an empty string standing for no watcher.
            if (!string.Equals(Menu.Watch != null ? Menu.Watch.Note : string.Empty, _watchNoteShown, StringComparison.Ordinal))
            {
                _bodyShown = null; // the watch note belongs to this screen too, so re-draw when it moves
                Render();
            }
            // An armed button that was not clicked again in time goes back to its plain label.
            if (_confirm != null && Time.unscaledTime > _confirmUntil)
            {
                _confirm = null;
                _bodyShown = null;
                Render();
            }
            // Asks for whatever the current seat and selection still lack; each request goes out
            // only when its cache has no entry.
            SendForChip();
        }

        // ---- open / close / selection ------------------------------------------------------------

        protected override void OnOpened()
        {
            // Each opening starts with empty caches, so lists, views and friends are all fetched
            // anew.
            _lists.Clear();
            _views.Clear();
            _friends.Clear();
            ForgetChip();
            Menu.Watch?.ClearNote();
        }

        /// <summary>
        /// Dropping the request tasks means their answers are never polled; the screen also gives
        /// keyboard input back to the game.
        /// </summary>
        protected override void OnClosed()
        {
            _review = null;
            _listRequest = null;
            _viewRequest = null;
            GameInput.TextEntryActive = false;
            // Resetting the fetch time makes the RefreshRailTag call below ask for a fresh list at
            // once.
            _tagFetchedAt = -1000f; // the next open tags again, in case a round ended in between
            RefreshRailTag();
        }

        /// <summary>
        /// Another player's chip was picked: views fetched for the old seat no longer apply, and
        /// the selection and form state are reset.
        /// </summary>
        protected override void OnChipChanged()
        {
            _views.Clear();
            ForgetChip();
        }

        /// <summary>Back to the top of the list: what was on screen was about somebody else.</summary>
        private void ForgetChip()
        {
            // Clears the selection, form and invite modes, the armed button and the note, and
            // forces both parts to redraw.
            _selectedId = null;
            _creating = false;
            _inviting = false;
            _inviteSet.Clear();
            _confirm = null;
            _note = null;
            _listShown = _bodyShown = null;
        }

        /// <summary>The reviewed scene's wall clock, or real UTC when the screen is live.</summary>
        private DateTime NowUtc => _review == null ? DateTime.UtcNow : _review.NowUtc;

        /// <summary>The reviewed scene's zone; null when the screen is live.</summary>
        private TimeZoneInfo Zone => _review?.Zone;

        // ---- the rail's tag ------------------------------------------------------------------

        /// <summary>The rail button's tag, from the menu seat's match list. The list is asked for again
        /// when the service or seat changes, or when it is older than <see cref="TagRefreshSeconds"/>.</summary>
        public void RefreshRailTag()
        {
            // The tag sits on the main menu's matches button; without it there is nothing to
            // update.
            Button button = Menu.Main?.Q<Button>("menu-matches");
            if (button == null) return;

            // The tag always follows the menu seat, not the chip seat, and only on a configured
            // cloud with a signed-in seat.
            CloudService cloud = Cloud;
            CloudSeat seat = cloud != null && cloud.Configured ? cloud.MenuSeat : null;
            bool signedIn = seat != null && seat.IsSignedIn;
            // A new request goes out only when none is pending and the service or seat changed or
            // the last fetch is over two minutes old.
            if (signedIn && _tagRequest == null
                && (cloud != _tagService || seat != _tagSeat
                    || Time.unscaledTime - _tagFetchedAt > TagRefreshSeconds))
            {
                Task<CloudValue<MatchList>> request = cloud.MyMatchesAsync(seat);
                // A null task means nothing was sent, and the fetch time stays as it was, so the
                // next call tries again.
                if (request != null)
                {
                    _tagRequest = request;
                    _tagService = cloud;
                    _tagSeat = seat;
                    _tagFetchedAt = Time.unscaledTime;
                }
            }
            // A list fetched for another service or seat is not shown; the tag then gets null.
            MatchList list = signedIn && cloud == _tagService && seat == _tagSeat ? _tagValue : null;
            // The tag uses the real clock even during a review scene.
            MenuLayout.SetTag(button, MatchText.RailTag(list, DateTime.UtcNow));
        }

        private void PollTag()
        {
            // Any failed or faulted fetch leaves _tagValue null, which clears the tag on the
            // refresh below.
            if (_tagRequest == null || !_tagRequest.IsCompleted) return;
            Task<CloudValue<MatchList>> done = _tagRequest;
            _tagRequest = null;
            _tagValue = done.Status == TaskStatus.RanToCompletion && done.Result.Ok
                ? done.Result.Value : null;
            if (Menu.Bound) RefreshRailTag();
        }

        // ---- what the screen is showing -------------------------------------------------------

        private TourLoad<MatchList> ListLoad(CloudSeat seat)
        {
            // A review scene's list always counts as loaded, even if it is null.
            if (_review != null) return TourLoad<MatchList>.Loaded(_review.List);
            // Without a seat or account id, or with no cache entry, the list is NotLoaded, which
            // SendForChip reads as a cue to fetch.
            return seat != null && !string.IsNullOrEmpty(seat.AccountId)
                && _lists.TryGetValue(seat.AccountId, out TourLoad<MatchList> load)
                    ? load
                    : TourLoad<MatchList>.NotLoaded;
        }

        private TourLoad<MatchView> ViewLoad(string matchId)
        {
            // No selection means no view; a review scene answers from its own views and never
            // reports loading or failure.
            if (string.IsNullOrEmpty(matchId)) return TourLoad<MatchView>.NotLoaded;
            if (_review != null)
            {
                MatchView view = _review.ViewOf(matchId);
                return view == null ? TourLoad<MatchView>.NotLoaded : TourLoad<MatchView>.Loaded(view);
            }
            return _views.TryGetValue(matchId, out TourLoad<MatchView> load) ? load : TourLoad<MatchView>.NotLoaded;
        }

        private FriendList FriendsOf(CloudSeat seat)
        {
            // Friends count only once loaded; loading or failed entries give null, which the form
            // shows as still fetching.
            if (_review != null) return _review.Friends;
            return seat != null && !string.IsNullOrEmpty(seat.AccountId)
                && _friends.TryGetValue(seat.AccountId, out TourLoad<FriendList> load) && load.IsLoaded
                    ? load.Value : null;
        }

        /// <summary>The match the detail pane is about — the selected one, taken from the freshest
        /// source the seat has: its own loaded view, then the list row.</summary>
        private MatchSummary Selected(MatchList list)
        {
            // The loaded view's summary wins over the list row, since it may be newer, as after a
            // create; a selection missing from the list gives null.
            if (list?.matches == null || string.IsNullOrEmpty(_selectedId)) return null;
            TourLoad<MatchView> viewLoad = ViewLoad(_selectedId);
            if (viewLoad.IsLoaded && viewLoad.Value?.match != null) return viewLoad.Value.match;
            foreach (MatchSummary match in list.matches)
            {
                if (match != null && match.id == _selectedId) return match;
            }
            return null;
        }

        // ---- request / poll -------------------------------------------------------------------

        private void SendForChip()
        {
            // The chip seat is the player the screen is showing, which may differ from the menu
            // seat used for the rail tag.
            CloudSeat seat = ChipSeat;
            CloudService cloud = Cloud;
            if (seat == null || cloud == null || string.IsNullOrEmpty(seat.AccountId)) return;
            // A Loading entry goes into the cache before the answer, so later frames don't ask
            // again; the entry is removed to fetch anew.
            if (_listRequest == null && !_lists.ContainsKey(seat.AccountId))
            {
                Task<CloudValue<MatchList>> request = cloud.MyMatchesAsync(seat);
                if (request != null)
                {
                    _lists[seat.AccountId] = TourLoad<MatchList>.Loading();
                    _listRequest = request;
                    _listService = cloud;
                    _listSeat = seat;
                    // Renders at once so the empty pane can show that fetching has started.
                    Render();
                }
            }
            // The view is fetched for the selection only when no entry exists; _viewFor remembers
            // which match the answer belongs to.
            if (_viewRequest == null && !string.IsNullOrEmpty(_selectedId)
                && !_views.ContainsKey(_selectedId))
            {
                Task<CloudValue<MatchView>> request = cloud.MatchAsync(seat, _selectedId);
                if (request != null)
                {
                    _views[_selectedId] = TourLoad<MatchView>.Loading();
                    _viewRequest = request;
                    _viewService = cloud;
                    _viewSeat = seat;
                    _viewFor = _selectedId;
                }
            }
            // Friends matter only for picking invitees, on the form or on a created match.
            if (_creating || _inviting)
            {
                // The friends a match can be about, asked for once per seat.
                if (_friendsRequest == null && !_friends.ContainsKey(seat.AccountId))
                {
                    Task<CloudValue<FriendList>> request = cloud.FriendsAsync(seat);
                    if (request != null)
                    {
                        _friends[seat.AccountId] = TourLoad<FriendList>.Loading();
                        _friendsRequest = request;
                        _friendsService = cloud;
                        _friendsSeat = seat;
                    }
                }
            }
            // The form's course picker needs the course lists as well.
            if (_creating) SendForCourses(seat, cloud);
        }

        private void PollList()
        {
            // The fields are cleared before any check, so the next list request can go out even
            // when this answer is dropped.
            if (_listRequest == null || !_listRequest.IsCompleted) return;
            Task<CloudValue<MatchList>> done = _listRequest;
            CloudSeat seat = _listSeat;
            _listRequest = null;
            _listSeat = null;
            string key = seat?.AccountId;
            // An answer from another service, after closing, during a review, or without an
            // account is dropped; removing the entry lets SendForChip fetch again.
            if (_listService != Cloud || !IsOpen || _review != null || string.IsNullOrEmpty(key))
            {
                if (!string.IsNullOrEmpty(key)) _lists.Remove(key);
                return;
            }

            // A faulted or canceled task is passed as a default result with a false flag, which
            // TourLoad.From turns into a load state of its own.
            TourLoad<MatchList> load = TourLoad<MatchList>.From(
                done.Status == TaskStatus.RanToCompletion ? done.Result : default,
                done.Status == TaskStatus.RanToCompletion);
            // When the answer says the sign-in ended, the seat's session is forgotten, and the
            // check below then drops the entry.
            if (load.SignInEnded) seat.Session.Forget();
            if (!seat.IsSignedIn)
            {
                _lists.Remove(key);
            }
            else
            {
                _lists[key] = load;
                // The first list to arrive for an empty selection chooses what to open, unless the
                // form is showing.
                if (load.IsLoaded && string.IsNullOrEmpty(_selectedId) && !_creating)
                    _selectedId = FirstToShow(load.Value);
            }
            _listShown = _bodyShown = null;
            Render();
        }

        /// <summary>The first match worth opening: one to play, one awaiting a reply, else the first row.</summary>
        private string FirstToShow(MatchList list)
        {
            // An empty list gives no selection. For rows whose cases are Wait, Play and Answer,
            // the second row's id is returned; with no Play or Answer row, the first row's id is.
            if (list?.matches == null || list.matches.Count == 0) return null;
            foreach (MatchSummary match in list.matches)
            {
                MatchPlayCase play = MatchText.CaseOf(match, NowUtc);
                if (play == MatchPlayCase.Play || play == MatchPlayCase.Answer) return match.id;
            }
            return list.matches[0]?.id;
        }

        /// <summary>
        /// Besides the usual checks, the answer is dropped when the chip seat moved to another
        /// player while the request was out.
        /// </summary>
        private void PollView()
        {
            if (_viewRequest == null || !_viewRequest.IsCompleted) return;
            Task<CloudValue<MatchView>> done = _viewRequest;
            CloudSeat seat = _viewSeat;
            string key = _viewFor;
            _viewRequest = null;
            _viewSeat = null;
            _viewFor = null;
            if (_viewService != Cloud || !IsOpen || _review != null || seat == null || seat != ChipSeat)
            {
                if (!string.IsNullOrEmpty(key)) _views.Remove(key);
                return;
            }
            // The answer is filed under the match it was asked for, not under the current
            // selection.
            TourLoad<MatchView> load = TourLoad<MatchView>.From(
                done.Status == TaskStatus.RanToCompletion ? done.Result : default,
                done.Status == TaskStatus.RanToCompletion);
            if (load.SignInEnded) seat.Session.Forget();
            _views[key] = load;
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// The friends answer is filed as is, including failures; FriendsOf treats anything not
        /// loaded as still fetching.
        /// </summary>
        private void PollFriends()
        {
            if (_friendsRequest == null || !_friendsRequest.IsCompleted) return;
            Task<CloudValue<FriendList>> done = _friendsRequest;
            CloudSeat seat = _friendsSeat;
            _friendsRequest = null;
            _friendsSeat = null;
            string key = seat?.AccountId;
            if (_friendsService != Cloud || !IsOpen || _review != null || string.IsNullOrEmpty(key))
            {
                if (!string.IsNullOrEmpty(key)) _friends.Remove(key);
                return;
            }
            _friends[key] = TourLoad<FriendList>.From(
                done.Status == TaskStatus.RanToCompletion ? done.Result : default,
                done.Status == TaskStatus.RanToCompletion);
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Drops the chip seat's cached list and friends and the selected view, then fetches again;
        /// REFRESH does nothing during a review.
        /// </summary>
        private void Reload()
        {
            if (!IsOpen || _review != null) return;
            CloudSeat seat = ChipSeat;
            if (seat != null && !string.IsNullOrEmpty(seat.AccountId))
            {
                // An entry whose request is still out is kept, so the pending answer fills it and
                // no second request is sent.
                if (seat != _listSeat) _lists.Remove(seat.AccountId);
                if (seat != _friendsSeat) _friends.Remove(seat.AccountId);
            }
            if (!string.IsNullOrEmpty(_selectedId) && _viewFor != _selectedId) _views.Remove(_selectedId);
            // Clearing the courses makes an open form ask for both course lists again.
            _courses = null;
            _note = null;
            _listShown = _bodyShown = null;
            SendForChip();
            Render();
        }

        /// <summary>
        /// Picking the shown match does nothing, except while the form is open, when it closes the
        /// form and shows that match.
        /// </summary>
        private void Pick(string matchId)
        {
            if (!IsOpen || (matchId == _selectedId && !_creating)) return;
            _selectedId = matchId;
            _creating = false;
            _inviting = false;
            _inviteSet.Clear();
            _confirm = null;
            _note = null;
            _listShown = _bodyShown = null;
            SendForChip();
            Render();
        }
        // ---- players' actions, each a confirmed POST from the seat it acts for -----------------

        private bool Busy => _action != null || _create != null || _download != null;

        /// <summary>
        /// A null task means the call was not sent, and nothing changes; otherwise the task, the
        /// seat and service it acts for, and the success text are stored.
        /// </summary>
        private void RunAction(Task<CloudResult> task, string matchId, string done)
        {
            CloudSeat seat = ChipSeat;
            if (task == null || seat == null) return;
            _action = task;
            _actionSeat = seat;
            _actionService = Cloud;
            _actionDone = done;
            _actionMatch = matchId;
            _note = null;
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Actions need an open live screen with nothing else in flight, a chip seat and a cloud
        /// service.
        /// </summary>
        private bool CanAct(out CloudSeat seat, out CloudService cloud)
        {
            seat = ChipSeat;
            cloud = Cloud;
            return IsOpen && _review == null && !Busy && seat != null && cloud != null;
        }

        /// <summary>
        /// Answers an invitation; the success text is shown once the server agrees, the server's
        /// refusal otherwise.
        /// </summary>
        private void Accept(MatchSummary match)
        {
            if (match == null || !CanAct(out CloudSeat seat, out CloudService cloud)) return;
            RunAction(cloud.AcceptMatchAsync(seat, match.id), match.id,
                "You're in. Play your round before the match closes.");
        }

        private void Decline(MatchSummary match)
        {
            if (match == null || !CanAct(out CloudSeat seat, out CloudService cloud)) return;
            RunAction(cloud.DeclineMatchAsync(seat, match.id), match.id, "You declined the match.");
        }

        private void Leave(MatchSummary match)
        {
            // Leaving takes two clicks: the first only arms the button through Confirmed.
            if (match == null || !Confirmed("leave:" + match.id)) return;
            if (!CanAct(out CloudSeat seat, out CloudService cloud)) return;
            RunAction(cloud.LeaveMatchAsync(seat, match.id), match.id, "You left the match.");
        }

        private void CancelMatch(MatchSummary match)
        {
            // Cancelling takes two clicks, like leaving.
            if (match == null || !Confirmed("cancel:" + match.id)) return;
            if (!CanAct(out CloudSeat seat, out CloudService cloud)) return;
            RunAction(cloud.CancelMatchAsync(seat, match.id), match.id, "The match is canceled.");
        }

        private void SendInvites(MatchSummary match)
        {
            // Nothing is sent with no friends picked.
            if (match == null || _inviteSet.Count == 0) return;
            if (!CanAct(out CloudSeat seat, out CloudService cloud)) return;
            // The count is taken before the set is cleared below, so the note says how many were
            // invited, e.g. 3 gives "3 friends are invited."
            int count = _inviteSet.Count;
            RunAction(cloud.InviteToMatchAsync(seat, match.id, _inviteSet.ToList()), match.id,
                count == 1 ? "Your friend is invited." : count + " friends are invited.");
            // The chips close as soon as the request is sent, whatever the server answers.
            _inviting = false;
            _inviteSet.Clear();
        }

        /// <summary>Two-step for the destructive actions: the first click arms the button, a second
        /// click within <see cref="ConfirmSeconds"/> sends.</summary>
        private bool Confirmed(string what)
        {
            // For example, a first click on LEAVE stores "leave:" plus the id and returns false; a
            // second click on the same button within 4 seconds clears it and returns true.
            if (_confirm == what)
            {
                _confirm = null;
                return true;
            }
            // Arming another action replaces the armed one, and the new deadline is 4 seconds from
            // this click.
            _confirm = what;
            _confirmUntil = Time.unscaledTime + ConfirmSeconds;
            _bodyShown = null;
            Render();
            return false;
        }

        private void PollAction()
        {
            // A finished action gives a note from the answer, then marks the list and the match's
            // view stale so both are fetched again.
            if (_action == null || !_action.IsCompleted) return;
            Task<CloudResult> done = _action;
            CloudSeat seat = _actionSeat;
            string matchId = _actionMatch;
            _action = null;
            _actionSeat = null;
            // An answer for another service or a closed screen is dropped without a note.
            if (_actionService != Cloud || !IsOpen || seat == null) return;

            CloudResult result = done.Status == TaskStatus.RanToCompletion
                ? done.Result : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
            if (result.Ok)
            {
                _note = _actionDone;
                _noteGood = true;
            }
            else
            {
                _note = MatchText.Refusal(result.Code, result.Message);
                _noteGood = false;
                // These two refusal codes mean the sign-in is gone, so the seat's session is
                // forgotten.
                if (result.Code == "not_signed_in" || result.Code == "token_expired") seat.Session.Forget();
            }
            // The list and view are removed only when no fetch for them is already out, so
            // SendForChip asks for them again on the next Update.
            if (!string.IsNullOrEmpty(seat.AccountId) && seat != _listSeat) _lists.Remove(seat.AccountId);
            if (!string.IsNullOrEmpty(matchId) && _viewFor != matchId) _views.Remove(matchId);
            _listShown = _bodyShown = null;
            Render();
        }

        // ---- match balls ----------------------------------------------------------------------

        private void EnsureEntry()
        {
            // Made once, and only when the app is there; the built-in courses' non-blank names are
            // passed to the library as folders.
            if (_entry != null || App == null) return;
            List<string> folders = new();
            foreach (CourseSpec built in CourseMenu.BuiltInCourses())
            {
                if (built != null && !string.IsNullOrWhiteSpace(built.name)) folders.Add(built.name);
            }
            // The cloud is read through a callback each time it is needed, so the library follows
            // the app's current cloud.
            _library = new CloudCourseLibrary(() => App != null ? App.Cloud : null, CoursePlayer.CoursesFolder, folders);
            _entry = new TourWeekEntry(App, _library);
        }

        private void Play(MatchSummary match)
        {
            // Play never runs during a review or while another request is out.
            if (!IsOpen || _review != null || match == null || Busy) return;
            // Without the match's rules there is nothing to check the course against, so the
            // player is asked to refresh.
            if (match.tournament == null)
            {
                _note = "This cloud didn't send the match's rules. Try REFRESH.";
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }
            CloudSeat seat = ChipSeat;
            CloudSeat menu = Cloud?.MenuSeat;
            // The round starts for the menu seat, so the chip seat must be that seat before
            // playing from here.
            if (seat != null && menu != null && seat != menu)
            {
                _note = "Make " + ChipName(seat) + " player 1 on PLAYERS to play this match from here.";
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }

            EnsureEntry();
            if (_entry == null) return;
            TourWeekReadiness readiness;
            // A throw while checking the course is logged and shown as a plain reason instead of
            // escaping into the menu.
            try
            {
                readiness = _entry.Check(match.tournament, 1, DateTime.UtcNow);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                readiness = new TourWeekReadiness
                {
                    Reason = "The game could not check the course on this machine.",
                };
            }
            // A missing course is fetched first; PollDownload calls Play again once it arrives and
            // the same match is still selected.
            if (readiness.NeedsDownload)
            {
                _download = _entry.DownloadCourse(match.tournament);
                _downloadFor = match.id;
                _note = "Fetching " + (string.IsNullOrWhiteSpace(match.courseName)
                    ? "the match's course" : match.courseName.Trim()) + "…";
                _noteGood = null;
                _bodyShown = null;
                Render();
                return;
            }
            // Any other reason the round can't start is shown as given, with a default sentence
            // when it is blank.
            if (!readiness.CanPlay)
            {
                _note = string.IsNullOrWhiteSpace(readiness.Reason)
                    ? "The round can't start yet." : readiness.Reason;
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }
            // Start reports its own failure text; a blank one gets a default sentence.
            if (!_entry.Start(match.tournament, 1, out string failure))
            {
                _note = string.IsNullOrWhiteSpace(failure) ? "The round could not be started." : failure;
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }
            GolfLog.Info("Cloud", "Match: " + match.name + " teed off on " + match.courseName + ".");
            // The round has begun, so the overlay closes.
            if (IsOpen) Close();
        }

        private void PollDownload()
        {
            // The download fields are cleared before any check, so Play can start another download
            // later.
            if (_download == null || !_download.IsCompleted) return;
            Task<CloudCourseOutcome> done = _download;
            string matchId = _downloadFor;
            _download = null;
            _downloadFor = null;
            if (!IsOpen || _review != null) return;

            CloudCourseOutcome outcome = done.Status == TaskStatus.RanToCompletion ? done.Result : null;
            if (outcome != null && outcome.Ok)
            {
                // After a good download the library's links are reloaded so the course is found,
                // and the same match, if still selected, goes straight to Play.
                _library?.ReloadLinks();
                MatchSummary selected = Selected(ListLoad(ChipSeat).Value);
                if (selected != null && selected.id == matchId)
                {
                    _note = null;
                    Play(selected);
                    return;
                }
                // The selection moved while fetching, so only the download's note is shown.
                _note = outcome.Note;
                _noteGood = true;
            }
            else
            {
                // A failed or faulted download shows its own note when it has one.
                _note = outcome != null && !string.IsNullOrWhiteSpace(outcome.Note)
                    ? outcome.Note.Trim() : "The match's course could not be fetched. Try again in a moment.";
                _noteGood = false;
            }
            _bodyShown = null;
            Render();
        }

        // ---- rendering -------------------------------------------------------------------------

        protected override void Render()
        {
            // Draws the chips, the header, the list, and either the form or the detail, then the
            // footnote and the head buttons.
            if (Overlay == null || !IsOpen) return;
            RenderChips();
            PlayerProfile player = ChipPlayer;
            // During a review no seat is used; its data comes from the scene.
            CloudSeat seat = _review != null ? null : ChipSeat;
            // A live player without an account id is a guest, and guests have no matches.
            bool guest = _review == null && (player == null || string.IsNullOrWhiteSpace(player.accountId));
            bool canRead = _review != null || seat != null;
            string who = _review != null
                ? (player?.accountName ?? player?.name)
                : ChipName(seat);
            TourLoad<MatchList> load = ListLoad(seat);
            MatchList list = load.IsLoaded ? load.Value : null;

            // The empty pane's title follows the first that applies: guest, not signed in or
            // sign-in ended, failed fetch, still fetching; with a list loaded both stay empty.
            string emptyTitle = string.Empty, emptyText = string.Empty;
            if (guest)
            {
                emptyTitle = "NOTHING IS KEPT FOR GUESTS";
                emptyText = (player != null && !string.IsNullOrWhiteSpace(player.name) ? player.name.Trim() : "This player")
                    + " is playing as a guest, so there are no matches. Sign in on the PLAYERS screen"
                    + " to play in one.";
            }
            else if (!canRead || load.SignInEnded)
            {
                emptyTitle = RoundHistoryText.Named(who).ToUpperInvariant() + " IS NOT SIGNED IN";
                emptyText = "Sign in again on the PLAYERS screen to see " + RoundHistoryText.Named(who) + "'s matches.";
            }
            else if (load.State == TourLoadState.Failed)
            {
                // A not_found refusal is read as a cloud without matches rather than as an error.
                bool missing = load.ErrorCode == "not_found";
                emptyTitle = load.ErrorCode == "unreachable" ? "CAN'T REACH THE CLOUD"
                    : missing ? "NO MATCHES HERE YET" : "COULDN'T FETCH YOUR MATCHES";
                emptyText = missing
                    ? "This cloud doesn't have matches yet."
                    : MatchText.Refusal(load.ErrorCode, load.ErrorMessage);
            }
            else if (list == null)
            {
                emptyTitle = "FETCHING YOUR MATCHES…";
            }

            // The empty pane and the columns swap: exactly one is visible.
            bool haveList = list != null;
            MenuPart.SetVisible(_empty, !haveList);
            MenuPart.SetVisible(_columns, haveList);
            if (_emptyTitle != null) _emptyTitle.text = emptyTitle;
            if (_emptyText != null) _emptyText.text = emptyText;
            MenuPart.SetVisible(_emptyText, emptyText.Length > 0);

            // Making matches needs the Competition plan feature on the seat; a review scene states
            // its own answer.
            bool mayMake = _review != null ? _review.MayMake
                : seat != null && seat.Allows(PlanFeature.Competition);

            if (_headNote != null)
            {
                _headNote.text = haveList ? HeaderLine(list) : string.Empty;
            }
            RenderList(haveList ? list : null);
            // The form replaces the detail only once a list has loaded.
            if (_creating && haveList) RenderForm(seat, mayMake);
            else RenderDetail(haveList ? list : null, seat, mayMake);

            _watchNoteShown = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            // The watch note takes the footnote over any note of this screen; with no note at all,
            // a privacy line is shown under a loaded list.
            if (_watchNoteShown.Length > 0) MenuPart.SetNote(_footnote, _watchNoteShown);
            else MenuPart.SetNote(_footnote,
                string.IsNullOrEmpty(_note) ? haveList ? "Matches are private: only the players in one can see it." : string.Empty : _note,
                string.IsNullOrEmpty(_note) ? (bool?)null : _noteGood);

            // NEW shows only with a list, the right to make matches, and the form closed; REFRESH
            // only for a live signed-in reader.
            MenuPart.SetVisible(_new, haveList && mayMake && _creating == false);
            MenuPart.SetVisible(_refresh, canRead && !guest && _review == null);
            if (_new != null) _new.SetEnabled(!Busy);
        }

        /// <summary>
        /// Counts rows by case; e.g. two invitations and one round to play give "2 INVITATIONS   ·
        /// 1 ROUND TO PLAY", and none of either give an empty line.
        /// </summary>
        private string HeaderLine(MatchList list)
        {
            int answers = 0, plays = 0;
            if (list?.matches != null)
            {
                foreach (MatchSummary match in list.matches)
                {
                    MatchPlayCase play = MatchText.CaseOf(match, NowUtc);
                    if (play == MatchPlayCase.Answer) answers++;
                    else if (play == MatchPlayCase.Play) plays++;
                }
            }
            List<string> parts = new();
            if (answers > 0) parts.Add(answers + (answers == 1 ? " INVITATION" : " INVITATIONS"));
            if (plays > 0) parts.Add(plays + (plays == 1 ? " ROUND TO PLAY" : " ROUNDS TO PLAY"));
            return parts.Count == 0 ? string.Empty : string.Join("   ·   ", parts);
        }

        private void RenderList(MatchList list)
        {
            if (_list == null) return;
            // The key uses the list object's identity, so every freshly fetched list redraws even
            // if its contents are the same.
            string shown = list == null ? "-" : RuntimeHelpers.GetHashCode(list) + "|" + _selectedId + "|" + _creating;
            if (shown == _listShown) return;
            _listShown = shown;
            _list.Clear();
            if (list?.matches == null) return;
            if (list.matches.Count == 0)
            {
                _list.Add(Line("NO MATCHES YET", "online-heading"));
                return;
            }
            foreach (MatchSummary match in list.matches)
            {
                if (match == null) continue;
                string id = match.id;
                // Each row captures its own id, so a click picks that row's match.
                Button row = new Button(() => Pick(id)) { enableRichText = false, name = "match-" + id };
                row.AddToClassList("match-row");
                // No row is marked selected while the form is open.
                row.EnableInClassList("match-row--selected", id == _selectedId && !_creating);
                VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
                words.AddToClassList("online-row-words");
                words.Add(Line(string.IsNullOrWhiteSpace(match.name) ? "A MATCH" : match.name.Trim().ToUpperInvariant(), "match-row-name"));
                words.Add(Line(MatchText.RowDetail(match, NowUtc, Zone), "online-row-detail"));
                row.Add(words);
                string tag = MatchText.RowTag(match, NowUtc);
                if (tag.Length > 0)
                {
                    Label label = Line(tag, "match-row-tag");
                    // The tags that call for the player's move get the action style.
                    label.EnableInClassList("match-row-tag--act", tag == "INVITED" || tag == "PLAY");
                    row.Add(label);
                }
                _list.Add(row);
            }
        }

        /// <summary>
        /// Draws one match: facts, the seat's own line, the actions its case allows, the invite
        /// chips, then players and board once the view has loaded.
        /// </summary>
        private void RenderDetail(MatchList list, CloudSeat seat, bool mayMake)
        {
            if (_body == null) return;
            MatchSummary match = Selected(list);
            TourLoad<MatchView> viewLoad = ViewLoad(_selectedId);
            FriendList friends = _inviting ? FriendsOf(seat) : null;
            // The key covers everything the body shows, so any change in the view, busy state,
            // armed button, picks, friends, note or watcher redraws it.
            string shown = "detail|" + (list == null ? "-" : RuntimeHelpers.GetHashCode(list).ToString()) + "|" + _selectedId
                + "|" + viewLoad.State + "|" + (viewLoad.Value == null ? "-" : RuntimeHelpers.GetHashCode(viewLoad.Value).ToString())
                + "|" + Busy + "|" + _confirm + "|" + _inviting + "|" + string.Join(",", _inviteSet)
                + "|" + (friends == null ? "-" : "f") + "|" + (_note ?? string.Empty)
                + "|" + (Menu.Watch != null && Menu.Watch.Busy);
            if (shown == _bodyShown) return;
            // The focused element's name is taken before the body is cleared, so Refocus can find
            // its replacement.
            string focusedName = (Overlay.panel?.focusController?.focusedElement as VisualElement)?.name;
            _bodyShown = shown;
            _body.Clear();
            // Without a list the body stays empty; the empty pane shows the reason.
            if (list == null) return;

            // With a list but no selection, the body only invites a pick, and says matches need
            // the full game when this seat may not make one.
            if (match == null)
            {
                _body.Add(Line(list.matches == null || list.matches.Count == 0
                    ? "No matches yet. Make one and invite your friends."
                    : "Pick a match on the left.", "online-note"));
                if (!mayMake) _body.Add(Line("Matches need the full game, for the player who makes one and everyone who plays in it.", "online-note"));
                return;
            }

            DateTime now = NowUtc;
            _body.Add(Line(string.IsNullOrWhiteSpace(match.name) ? "A MATCH" : match.name.Trim().ToUpperInvariant(), "match-name"));
            _body.Add(Line(MatchText.Facts(match), "online-row-detail"));
            string madeBy = string.IsNullOrWhiteSpace(match.createdByName)
                ? string.Empty : "   ·   MADE BY " + match.createdByName.Trim().ToUpperInvariant();
            _body.Add(Line(MatchText.Window(match, now, Zone) + madeBy, "online-row-detail"));
            _body.Add(Line(MatchText.YouLine(match, now), "match-you"));

            VisualElement actions = new VisualElement();
            actions.AddToClassList("match-actions");
            MatchPlayCase play = MatchText.CaseOf(match, now);
            // Whether the match is open decides if its creator may still invite or cancel.
            bool open = match.IsOpen(now);
            if (play == MatchPlayCase.Answer)
            {
                actions.Add(Named(ButtonFor("ACCEPT", () => Accept(match), "online-row-action", "menu-button--primary"), "match-accept"));
                actions.Add(Named(ButtonFor("DECLINE", () => Decline(match), "online-row-action", "menu-button--quiet"), "match-decline"));
            }
            else if (play == MatchPlayCase.Play)
            {
                // While a course downloads, PLAY reads FETCHING….
                string playText = _download != null ? "FETCHING…" : "PLAY";
                actions.Add(Named(ButtonFor(playText, () => Play(match), "online-row-action", "menu-button--primary"), "match-play"));
                // Only a player who accepted may leave; the creator cancels instead.
                if (match.you == "accepted")
                    actions.Add(Named(ConfirmButton("LEAVE", "leave:" + match.id, () => Leave(match)), "match-leave"));
            }
            if (match.you == "creator" && open)
            {
                actions.Add(Named(ButtonFor(_inviting ? "CLOSE INVITES" : "INVITE FRIENDS", () => ToggleInviting(), "online-row-action"), "match-invite"));
                actions.Add(Named(ConfirmButton("CANCEL MATCH", "cancel:" + match.id, () => CancelMatch(match)), "match-cancel"));
            }
            if (actions.childCount > 0) _body.Add(actions);

            // The invite chips show only for the creator of an open match, with the loaded view
            // used to skip those already in it.
            if (_inviting && match.you == "creator" && open)
                RenderInvites(match, viewLoad.IsLoaded ? viewLoad.Value : null, friends);

            MatchView view = viewLoad.IsLoaded ? viewLoad.Value : null;
            if (view == null)
            {
                // A failed view shows the server's refusal; anything else not loaded shows that it
                // is fetching.
                _body.Add(Line(viewLoad.State == TourLoadState.Failed
                        ? MatchText.Refusal(viewLoad.ErrorCode, viewLoad.ErrorMessage)
                        : "Fetching the players and the board…",
                    "online-note"));
            }
            else
            {
                // Creator and accepted players count as in; invited ones are counted apart; other
                // states are listed but counted in neither.
                int playing = 0, inviting = 0;
                foreach (MatchPlayer player in view.players)
                {
                    if (player == null) continue;
                    if (player.state == "creator" || player.state == "accepted") playing++;
                    else if (player.state == "invited") inviting++;
                }
                _body.Add(Heading("PLAYERS   ·   " + playing + " IN"
                    + (inviting > 0 ? ", " + inviting + " INVITED" : string.Empty)));
                foreach (MatchPlayer player in view.players)
                {
                    if (player == null) continue;
                    VisualElement row = new VisualElement();
                    row.AddToClassList("online-row");
                    VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
                    words.AddToClassList("online-row-words");
                    words.Add(Line(FriendsText.Named(player.displayName, player.title), "online-row-name"));
                    words.Add(Line(MatchText.PlayerDetail(player, Zone), "online-row-detail"));
                    row.Add(words);
                    _body.Add(row);
                }

                // An empty board shows a single line instead of rows.
                List<LeaderboardRow> board = MatchText.Rows(view.board);
                _body.Add(Heading("BOARD"));
                if (board.Count == 0)
                {
                    _body.Add(Line("No rounds are in yet.", "online-note"));
                }
                else
                {
                    foreach (LeaderboardRow entry in board)
                    {
                        VisualElement row = new VisualElement();
                        row.AddToClassList("online-row");
                        row.AddToClassList("match-board-row");
                        // A rank of zero or less shows a dash.
                        row.Add(Line(entry.rank > 0 ? entry.rank.ToString(CultureInfo.InvariantCulture) : "—", "match-board-rank"));
                        VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
                        words.AddToClassList("online-row-words");
                        words.Add(Line(TourWeekText.PlayerCell(entry), "online-row-name"));
                        words.Add(Line(string.IsNullOrWhiteSpace(entry.monitorName)
                            ? string.Empty : entry.monitorName.Trim().ToUpperInvariant(), "online-row-detail"));
                        row.Add(words);
                        row.Add(Line(MatchText.Score(entry, match.format), "match-board-score"));
                        // A round with an id can be watched, except in a review; while the watcher
                        // is fetching, every WATCH button reads FETCHING… and is disabled.
                        if (!string.IsNullOrWhiteSpace(entry.roundId) && _review == null)
                        {
                            bool fetching = Menu.Watch != null && Menu.Watch.Busy;
                            Button watch = ButtonFor(fetching ? "FETCHING…" : "WATCH",
                                () => WatchRound(entry.roundId, match), "online-row-action");
                            watch.SetEnabled(!fetching);
                            row.Add(Named(watch, "match-watch-" + entry.roundId));
                        }
                        _body.Add(row);
                    }
                }
            }

            // Buttons already shown go grey while a request is out, and come back when it answers.
            foreach (Button button in _body.Query<Button>().ToList())
                button.SetEnabled(button.enabledSelf && !Busy);

            // Focus is put back last, once the new buttons exist.
            Refocus(focusedName);
        }

        /// <summary>
        /// Lists friends not yet in the match as toggle chips and a send button.
        /// </summary>
        private void RenderInvites(MatchSummary match, MatchView view, FriendList friends)
        {
            _body.Add(Heading("INVITE FRIENDS"));
            if (friends == null)
            {
                _body.Add(Line("Fetching your friends…", "online-note"));
                return;
            }

            // Creator, accepted and invited players are left out; players in any other state may
            // be invited again.
            var already = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (view?.players != null)
            {
                foreach (MatchPlayer player in view.players)
                {
                    if (player != null && (player.state == "creator"
                        || player.state == "accepted"
                        || player.state == "invited")) already.Add(player.accountId);
                }
            }
            VisualElement chips = new VisualElement();
            chips.AddToClassList("match-chips");
            int addable = 0;
            foreach (FriendView friend in friends.friends ?? new List<FriendView>())
            {
                if (friend == null || already.Contains(friend.accountId)) continue;
                addable++;
                string id = friend.accountId;
                Button chip = ButtonFor(FriendsText.Named(friend.displayName, null).ToUpperInvariant(), () =>
                {
                    // A click removes a picked friend or else adds it, so each chip toggles.
                    if (!_inviteSet.Remove(id)) _inviteSet.Add(id);
                    _bodyShown = null;
                    Render();
                });
                chip.RemoveFromClassList("menu-button");
                chip.AddToClassList("type-button");
                chip.name = "match-invite-" + id;
                MenuPart.Select(chip, _inviteSet.Contains(id));
                chips.Add(chip);
            }
            // With every friend already in or invited, no chips are shown.
            if (addable == 0)
            {
                _body.Add(Line("Every friend is in this match or invited already. Add friends on the FRIENDS screen.", "online-note"));
                return;
            }
            _body.Add(chips);
            Button send = ButtonFor(_inviteSet.Count == 0
                ? "PICK FRIENDS TO INVITE"
                : "SEND " + _inviteSet.Count + (_inviteSet.Count == 1 ? " INVITE" : " INVITES"),
                () => SendInvites(match), "online-row-action", "menu-button--primary");
            send.name = "match-send-invites";
            // The send button stays disabled until at least one friend is picked.
            send.SetEnabled(_inviteSet.Count > 0);
            VisualElement actions = new VisualElement();
            actions.AddToClassList("match-actions");
            actions.Add(send);
            _body.Add(actions);
        }

        private void WatchRound(string roundId, MatchSummary match)
        {
            // Watching is only for a live open screen with a watcher and a round id.
            if (!IsOpen || _review != null || Menu.Watch == null || string.IsNullOrWhiteSpace(roundId)) return;
            // Without the match's rules, the watcher gets a summary made from the match's own id,
            // name and format.
            TournamentSummary tournament = match?.tournament ?? (match == null ? null : new TournamentSummary
            {
                id = match.id,
                name = match.name,
                format = match.format,
            });
            Menu.Watch.Start(ChipSeat, roundId, tournament, 0);
            _bodyShown = null;
            Render();
        }

        private void ToggleInviting()
        {
            if (!IsOpen) return;
            _inviting = !_inviting;
            _inviteSet.Clear();
            _bodyShown = null;
            SendForChip();
            Render();
        }

        /// <summary>
        /// An armed button gets a question mark and the danger style; its click runs the same
        /// action, which Confirmed then lets through.
        /// </summary>
        private Button ConfirmButton(string text, string what, Action pressed)
        {
            bool armed = _confirm == what;
            Button button = ButtonFor(armed ? text + "?" : text, pressed, "online-row-action", "menu-button--quiet");
            button.EnableInClassList("online-row-action--danger", armed);
            return button;
        }

        /// <summary>Names a button so the focus can find it again after a re-render.</summary>
        private static Button Named(Button button, string name)
        {
            button.name = name;
            return button;
        }

        /// <summary>A click re-renders: put the keyboard focus back on the same-named element, but only
        /// if one still exists.</summary>
        private void Refocus(string focusedName)
        {
            // The focused element is looked up by name in the new tree and refocused a moment
            // later, only if it is still enabled and the screen is still open.
            if (string.IsNullOrEmpty(focusedName)) return;
            VisualElement again = Overlay.Q(focusedName);
            if (again != null && again.enabledInHierarchy)
                Overlay.schedule.Execute(() => { if (IsOpen) FocusStop(again); }).ExecuteLater(1);
        }

        // ---- form ---------------------------------------------------------------------------

        private sealed class MatchForm
        {
            /// <summary>
            /// The form's starting values: empty name and course, middle tees, calm conditions,
            /// medium greens, open for 72 hours, and the format enum's default value.
            /// </summary>
            public string Name = string.Empty;
            public string CourseId = string.Empty;
            public string CourseName = string.Empty;
            public TeeSet Tees = TeeSet.Middle;
            public string Conditions = "calm";
            public string Greens = "medium";
            public int Hours = 72;
            /// <summary>
            /// Friends picked on the form, sent with the create request; RenderForm caps it at 15.
            /// </summary>
            public readonly HashSet<string> Invite = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public TournamentFormat Format;
        }

        private void StartForm()
        {
            // A fresh form replaces the old one each time, so earlier picks are not kept.
            if (!IsOpen || Busy) return;
            _creating = true;
            _inviting = false;
            _form = new MatchForm();
            _note = null;
            _listShown = _bodyShown = null;
            SendForChip();
            Render();
        }

        /// <summary>
        /// Closing the form also gives keyboard input back to the game, since its name field may
        /// have had focus.
        /// </summary>
        private void CloseForm()
        {
            _creating = false;
            _listShown = _bodyShown = null;
            GameInput.TextEntryActive = false;
            Render();
        }

        /// <summary>The course list for the form's picker: the seat's own courses and the published
        /// ones, asked for together and joined. A failure of one still shows the other.</summary>
        private void SendForCourses(CloudSeat seat, CloudService cloud)
        {
            // No second fetch while either course request is out, and none when the courses
            // already came for this seat and service.
            if (_review != null || _mine != null || _published != null) return;
            if (_courses != null && seat == _coursesSeat && cloud == _coursesService) return;
            _courses = null;
            _coursesProblem = null;
            _coursesSeat = seat;
            _coursesService = cloud;
            _mine = cloud.MyCoursesAsync(seat);
            // Both requests start at once; PollCourses joins them when both have finished.
            _published = cloud.BrowseCoursesAsync(seat, string.Empty, 50);
        }

        private void PollCourses()
        {
            // Waits until neither request is still running, so the two lists are joined in one
            // pass.
            if (_mine == null && _published == null) return;
            if ((_mine != null && !_mine.IsCompleted) || (_published != null && !_published.IsCompleted)) return;
            Task<CloudValue<CloudCourseList>> mine = _mine, published = _published;
            _mine = _published = null;
            // Courses fetched for another service, seat, or a closed or review screen are thrown
            // away, so the next SendForChip asks again.
            if (_coursesService != Cloud || !IsOpen || _review != null || _coursesSeat != ChipSeat)
            {
                _courses = null;
                return;
            }

            var courses = new List<CloudCourseSummary>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string problem = null;
            // The seat's own courses come first, so a course in both lists keeps its own-course
            // row and the published copy is skipped as a repeat.
            foreach (Task<CloudValue<CloudCourseList>> done in new[] { mine, published })
            {
                if (done == null) continue;
                if (done.Status != TaskStatus.RanToCompletion || !done.Result.Ok)
                {
                    CloudResult failure = done.Status == TaskStatus.RanToCompletion
                        ? done.Result.Result
                        : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
                    // Only the first refusal is kept, as the sentence shown for the picker.
                    problem ??= MatchText.Refusal(failure.Code, failure.Message);
                    continue;
                }
                foreach (CloudCourseSummary course in done.Result.Value?.courses ?? new List<CloudCourseSummary>())
                {
                    if (course == null || string.IsNullOrEmpty(course.id) || !seen.Add(course.id)) continue;
                    courses.Add(course);
                }
            }
            _courses = courses;
            // The problem shows only when no course came back; with one list good, the other's
            // failure is not mentioned.
            _coursesProblem = courses.Count == 0 ? problem : null;
            _bodyShown = null;
            Render();
        }

        private void Create()
        {
            // Nothing is sent without a course; the note says so instead.
            if (!CanAct(out CloudSeat seat, out CloudService cloud)) return;
            if (string.IsNullOrEmpty(_form.CourseId))
            {
                _note = "Pick a course for the match.";
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }
            var request = new CreateMatchRequest
            {
                name = MatchRules.CleanName(_form.Name),
                courseId = _form.CourseId,
                tees = _form.Tees,
                format = _form.Format,
                conditions = _form.Conditions,
                greens = _form.Greens,
                hours = _form.Hours,
                invite = new List<string>(_form.Invite),
            };
            _create = cloud.CreateMatchAsync(seat, request);
            // A null task means nothing was sent, and no note or seat is stored.
            if (_create == null) return;
            _createSeat = seat;
            _createService = cloud;
            _note = "Making the match…";
            _noteGood = null;
            _bodyShown = null;
            Render();
        }

        private void PollCreate()
        {
            if (_create == null || !_create.IsCompleted) return;
            Task<CloudValue<MatchView>> done = _create;
            CloudSeat seat = _createSeat;
            _create = null;
            _createSeat = null;
            // The answer is dropped for another service, a closed screen, or no seat.
            if (_createService != Cloud || !IsOpen || seat == null) return;

            if (done.Status == TaskStatus.RanToCompletion && done.Result.Ok)
            {
                MatchView view = done.Result.Value;
                // The form still holds what was sent, since StartForm refuses while the create is
                // out.
                int asked = _form.Invite.Count;
                _creating = false;
                GameInput.TextEntryActive = false;
                // The new match is selected and its returned view cached, so it shows at once
                // without a fetch; the list is marked stale to include it.
                _selectedId = view.match.id;
                _views[view.match.id] = TourLoad<MatchView>.Loaded(view);
                if (!string.IsNullOrEmpty(seat.AccountId) && seat != _listSeat) _lists.Remove(seat.AccountId);
                // The note matches the invite count: one friend, several, or none with a hint to
                // invite from the match.
                _note = asked == 1 ? "The match is made, and your friend is invited."
                    : asked > 0 ? "The match is made, and " + asked + " friends are invited."
                    : "The match is made. Invite friends to it from here.";
                _noteGood = true;
            }
            else
            {
                CloudResult failure = done.Status == TaskStatus.RanToCompletion
                    ? done.Result.Result : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
                _note = MatchText.Refusal(failure.Code, failure.Message);
                _noteGood = false;
                // As with actions, these two codes mean the sign-in is gone and the session is
                // forgotten.
                if (failure.Code == "not_signed_in" || failure.Code == "token_expired") seat.Session.Forget();
            }
            _listShown = _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Draws the new-match form: name, course picker, tee, format, conditions, greens and hours
        /// chips, invitees, and the create and cancel buttons.
        /// </summary>
        private void RenderForm(CloudSeat seat, bool mayMake)
        {
            if (_body == null) return;
            IReadOnlyList<CloudCourseSummary> courses = _review != null
                ? _review.Courses : _courses;
            FriendList friends = FriendsOf(seat);
            // The typed name is not in the key, so typing doesn't rebuild the body and drop focus;
            // leaving the field clears the key instead.
            string shown = "form|" + _form.CourseId + "|" + _form.Tees + "|" + _form.Format + "|" + _form.Conditions
                + "|" + _form.Greens + "|" + _form.Hours + "|" + string.Join(",", _form.Invite)
                + "|" + (courses == null ? "-" : courses.Count.ToString(CultureInfo.InvariantCulture))
                + "|" + (friends == null ? "-" : "f") + "|" + Busy + "|" + (_note ?? string.Empty)
                + "|" + mayMake;
            if (shown == _bodyShown) return;
            string focusedName = (Overlay.panel?.focusController?.focusedElement as VisualElement)?.name;
            _bodyShown = shown;
            _body.Clear();

            _body.Add(Line("NEW MATCH", "match-name"));
            _body.Add(Line("Pick a course and the conditions, then invite your friends. Everyone plays one round before the match closes.", "online-note"));

            // A seat that may not make matches sees only the reason and a way back to the list.
            if (!mayMake)
            {
                _body.Add(Line("Matches need the full game, for the player who makes one and everyone who plays in it.", "online-note"));
                VisualElement back = new VisualElement();
                back.AddToClassList("match-actions");
                back.Add(Named(ButtonFor("BACK TO MATCHES", () => CloseForm(), "online-row-action", "menu-button--quiet"), "match-form-back"));
                _body.Add(back);
                return;
            }

            _body.Add(Heading("NAME"));
            TextField name = new TextField { name = "match-form-name" };
            // Names are capped at 40 characters in the field.
            name.maxLength = 40;
            name.value = _form.Name;
            name.AddToClassList("setting-field");
            name.AddToClassList("match-form-name");
            name.RegisterValueChangedCallback(evt => _form.Name = evt.newValue ?? string.Empty);
            // While the field has focus, typing counts as text entry; focus out, CloseForm,
            // closing and a good create all clear it.
            name.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
            name.RegisterCallback<FocusOutEvent>(_ => { GameInput.TextEntryActive = false; _bodyShown = null; });
            _body.Add(name);
            _body.Add(Line("Leave it empty to name it after you.", "online-note"));

            _body.Add(Heading("COURSE"));
            // Both lists go in the picker, each row saying whose course it is.
            if (courses == null || (courses.Count == 0 && _review == null && !string.IsNullOrEmpty(_coursesProblem)))
            {
                _body.Add(Line(string.IsNullOrEmpty(_coursesProblem)
                    ? "Fetching the cloud's courses…" : _coursesProblem, "online-note"));
            }
            else if (courses.Count == 0)
            {
                _body.Add(Line("There are no cloud courses to play yet. Save one to the cloud on PLAY A COURSE,"
                    + " or publish one.", "online-note"));
            }
            else
            {
                foreach (CloudCourseSummary course in courses)
                {
                    // Each row captures its own id and name, so a click picks that course.
                    string id = course.id, courseName = course.name;
                    Button row = new Button(() =>
                    {
                        _form.CourseId = id;
                        _form.CourseName = courseName;
                        _bodyShown = null;
                        Render();
                    }) { enableRichText = false, name = "match-course-" + id };
                    row.AddToClassList("match-row");
                    row.EnableInClassList("match-row--selected", id == _form.CourseId);
                    VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
                    words.AddToClassList("online-row-words");
                    words.Add(Line(CourseDownload.Plain(course.name).ToUpperInvariant(), "match-row-name"));
                    // A course whose owner is the seat reads YOURS, or YOURS, PUBLISHED; any other
                    // reads as published by its owner.
                    string src = seat != null && string.Equals(course.ownerId, seat.AccountId, StringComparison.OrdinalIgnoreCase)
                        ? course.published ? "YOURS, PUBLISHED" : "YOURS"
                        : "PUBLISHED BY " + CourseDownload.Plain(course.ownerDisplayName).ToUpperInvariant();
                    words.Add(Line(course.holes.ToString(CultureInfo.InvariantCulture)
                        + " HOLES   ·   PAR " + course.par.ToString(CultureInfo.InvariantCulture)
                        + "   ·   " + src, "online-row-detail"));
                    row.Add(words);
                    _body.Add(row);
                }
            }

            _body.Add(Heading("TEES"));
            // Each chip row marks the current value and stores a click into the form, then
            // redraws.
            _body.Add(Chips(s_tees, t => TeeLabels.Name(t), t => t == _form.Tees, t => _form.Tees = t, "match-tees-"));
            _body.Add(Heading("FORMAT"));
            _body.Add(Chips(s_formats, MatchText.FormatName, f => f == _form.Format,
                f => _form.Format = f, "match-format-"));
            _body.Add(Heading("CONDITIONS"));
            // The presets and hours are copied into arrays because Chips takes an array.
            _body.Add(Chips(new List<string>(MatchRules.Presets).ToArray(),
                MatchRules.PresetName, preset => preset == _form.Conditions,
                preset => _form.Conditions = preset, "match-wind-"));
            _body.Add(Heading("GREENS"));
            _body.Add(Chips(new[] { "medium", "fast" },
                greens => greens.ToUpperInvariant(), greens => greens == _form.Greens,
                greens => _form.Greens = greens, "match-greens-"));
            _body.Add(Heading("OPEN FOR"));
            _body.Add(Chips(new List<int>(MatchRules.Hours).ToArray(),
                MatchText.HoursName, hours => hours == _form.Hours,
                hours => _form.Hours = hours, "match-hours-"));
            _body.Add(Line("Everyone plays in the same wind, sky, greens and firmness, with 3 ft gimmes and no mulligans.", "online-note"));

            _body.Add(Heading("INVITE FRIENDS" + (_form.Invite.Count > 0 ? "   ·   " + _form.Invite.Count : string.Empty)));
            if (friends == null)
            {
                _body.Add(Line("Fetching your friends…", "online-note"));
            }
            else if (friends.friends == null || friends.friends.Count == 0)
            {
                _body.Add(Line("No friends yet. Add some on the FRIENDS screen, then invite them from the match.", "online-note"));
            }
            else
            {
                VisualElement chips = new VisualElement();
                chips.AddToClassList("match-chips");
                // At most 15 invitees: a click removes a picked friend, and adds one only while
                // fewer than 15 are picked, so the 16th click does nothing.
                int room = 15;
                foreach (FriendView friend in friends.friends)
                {
                    if (friend == null) continue;
                    string id = friend.accountId;
                    bool chosen = _form.Invite.Contains(id);
                    Button chip = ButtonFor(FriendsText.Named(friend.displayName, null).ToUpperInvariant(), () =>
                    {
                        if (!_form.Invite.Remove(id) && _form.Invite.Count < room) _form.Invite.Add(id);
                        _bodyShown = null;
                        Render();
                    });
                    chip.RemoveFromClassList("menu-button");
                    chip.AddToClassList("type-button");
                    chip.name = "match-form-invite-" + id;
                    MenuPart.Select(chip, chosen);
                    chips.Add(chip);
                }
                _body.Add(chips);
            }

            VisualElement actions = new VisualElement();
            actions.AddToClassList("match-actions");
            // The create button reads MAKING… while the request is out and stays disabled until a
            // course is picked and nothing is in flight.
            Button create = ButtonFor(_create != null ? "MAKING…" : "CREATE MATCH", () => Create(), "online-row-action", "menu-button--primary");
            create.name = "match-form-create";
            create.SetEnabled(!Busy && !string.IsNullOrEmpty(_form.CourseId));
            actions.Add(create);
            actions.Add(Named(ButtonFor("CANCEL", () => CloseForm(), "online-row-action", "menu-button--quiet"), "match-form-cancel"));
            _body.Add(actions);
            Refocus(focusedName);
        }

        /// <summary>
        /// The order here is the order of the tee chips.
        /// </summary>
        private static readonly TeeSet[] s_tees = { TeeSet.Championship, TeeSet.Middle, TeeSet.Forward, TeeSet.Back };
        private static readonly TournamentFormat[] s_formats
            = { TournamentFormat.StrokePlay, TournamentFormat.NetStrokePlay, TournamentFormat.Stableford };

        /// <summary>
        /// Builds one row of toggle chips; each chip's name is the prefix plus its label in lower
        /// case with spaces as hyphens, e.g. "TWO WORDS" gives prefix plus "two-words".
        /// </summary>
        private VisualElement Chips<T>(T[] values, Func<T, string> label, Func<T, bool> picked, Action<T> pick, string namePrefix)
        {
            VisualElement chips = new VisualElement();
            chips.AddToClassList("match-chips");
            foreach (T value in values)
            {
                // A copy per loop step, so each chip's click picks its own value.
                T chosen = value;
                Button chip = ButtonFor(label(value), () =>
                {
                    pick(chosen);
                    _bodyShown = null;
                    Render();
                });
                chip.RemoveFromClassList("menu-button");
                chip.AddToClassList("type-button");
                chip.name = namePrefix + label(value).Replace(' ', '-').ToLowerInvariant();
                MenuPart.Select(chip, picked(value));
                chips.Add(chip);
            }
            return chips;
        }

    }
}

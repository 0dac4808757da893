using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal sealed class FriendsScreen : OverlayScreen
    {
        /// <summary>
        /// How long the first REMOVE click stays armed, in unscaled seconds; a second click on the
        /// same friend inside this window sends the removal.
        /// </summary>
        private const float ConfirmSeconds = 4f;

        private VisualElement _empty;
        private ScrollView _body;
        private Label _headNote;
        private Label _emptyTitle;
        private Label _emptyText;
        private Label _footnote;
        private Button _close;
        private Button _newCode;
        private Button _refresh;

        /// <summary>
        /// Friend lists cached per account id, compared without case. An entry is Loading while its
        /// fetch runs. OnOpened clears it, so each opening of the overlay fetches again.
        /// </summary>
        private readonly Dictionary<string, TourLoad<FriendList>> _lists
            = new Dictionary<string, TourLoad<FriendList>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only one list fetch runs at a time. The service and seat it was sent with are kept so
        /// PollList can drop a reply that no longer fits the current cloud or overlay.
        /// </summary>
        private Task<CloudValue<FriendList>> _listRequest;
        private CloudService _listService;
        private CloudSeat _listSeat;

        /// <summary>
        /// At most one of these three action tasks is pending at once (see Busy). The seat and
        /// service captured in BeginAction let PollAction discard results that arrive after the
        /// context changed.
        /// </summary>
        private Task<CloudResult> _action;
        private Task<CloudValue<AddFriendReceipt>> _adding;
        private Task<CloudValue<FriendList>> _renewing;
        private CloudService _actionService;
        private CloudSeat _actionSeat;
        private string _actionDone;

        private string _typedCode = string.Empty;
        private string _note;
        private bool? _noteGood;
        /// <summary>
        /// Cache key of the body last built by RenderBody. Setting it to null forces the next
        /// Render to rebuild the rows even if nothing else changed.
        /// </summary>
        private string _bodyShown;
        /// <summary>
        /// Account id of the friend whose REMOVE button is armed, or null. It expires at
        /// _confirmUntil.
        /// </summary>
        private string _confirmRemove;
        private float _confirmUntil;
        /// <summary>
        /// When set, the overlay shows this given list read-only instead of the chip seat's own
        /// list, and every action method returns early.
        /// </summary>
        private FriendList _review;

        /// <summary>
        /// Friend whose rounds replace the normal body, or null. _roundsAskedFor records which
        /// friend the in-flight request was for, since the user may switch friends before it
        /// returns.
        /// </summary>
        private FriendView _roundsOf;
        private Task<CloudValue<RoundHistory>> _roundsRequest;
        private CloudService _roundsService;
        private string _roundsAskedFor;
        private TourLoad<RoundHistory> _friendRounds = TourLoad<RoundHistory>.NotLoaded;

        /// <summary>
        /// The rail button's tag is refetched at most every 120 unscaled seconds for the same
        /// service and seat.
        /// </summary>
        private const float TagRefreshSeconds = 120f;
        private Task<CloudValue<FriendList>> _tagRequest;
        private CloudService _tagService;
        private CloudSeat _tagSeat;
        /// <summary>
        /// Starts far in the past so the first RefreshRailTag sees an elapsed time above
        /// TagRefreshSeconds and fetches at once. OnClosed resets it to force a fetch.
        /// </summary>
        private float _tagFetchedAt = -1000f;
        private FriendList _tagValue;
        private string _watchNoteShown = string.Empty;

        public FriendsScreen(PauseMenuContext menu) : base(menu) { }

        /// <summary>
        /// Returns the cached list only once it is fully loaded; a missing seat, an empty account
        /// id, no entry, or a Loading or Failed entry all yield null.
        /// </summary>
        public FriendList ListFor(CloudSeat seat)
        {
            if (seat == null || string.IsNullOrEmpty(seat.AccountId)
                || !_lists.TryGetValue(seat.AccountId, out TourLoad<FriendList> load) || !load.IsLoaded)
            {
                return null;
            }
            return load.Value;
        }

        public void Bind(VisualElement root)
        {
            // Cleared so the first Render after binding rebuilds the body rather than matching a
            // stale key.
            _bodyShown = null;
            Button railButton = root.Q<Button>("menu-friends");
            bool bound = BindOverlay(root, "friends-overlay", "friends-players");
            // The rail button is hidden when the overlay elements are missing, and none of the
            // other handlers are wired.
            MenuPart.SetVisible(railButton, bound);
            if (!bound) return;
            _empty = root.Q<VisualElement>("friends-empty");
            _body = root.Q<ScrollView>("friends-body");
            _headNote = root.Q<Label>("friends-note");
            _emptyTitle = root.Q<Label>("friends-empty-title");
            _emptyText = root.Q<Label>("friends-empty-text");
            _footnote = root.Q<Label>("friends-footnote");
            _close = root.Q<Button>("friends-close");
            _newCode = root.Q<Button>("friends-newcode");
            _refresh = root.Q<Button>("friends-refresh");
            // Rich text is turned off so names and messages placed in these labels are shown
            // literally rather than read as markup tags.
            foreach (Label label in new[] { _headNote, _emptyTitle, _emptyText, _footnote })
            {
                if (label != null) label.enableRichText = false;
            }
            MenuPart.Bind(railButton, Show);
            MenuPart.Bind(_close, Close);
            MenuPart.Bind(_newCode, NewCode);
            MenuPart.Bind(_refresh, Reload);
        }

        public void Show()
        {
            if (!Menu.Bound || Overlay == null) return;
            _review = null;
            // Opening waits for the gate to confirm a session, then opens on the gate's chosen
            // menu slot; the string names what the session is needed for.
            Menu.Gate.RequireSession(delegate { OpenOverlay(Menu.Gate.MenuSlot(), null); }, "your friends");
        }

        /// <summary>
        /// Shows a given list read-only. Any open view is closed first, so OnClosed and OnOpened
        /// run and reset state before _review is set. Returns whether the overlay actually opened.
        /// </summary>
        public bool ShowReview(FriendList list)
        {
            if (list == null || !Menu.Bound || Overlay == null) return false;
            if (IsOpen) Close();
            _review = list;
            OpenOverlay(0, null);
            return IsOpen;
        }

        public void Update()
        {
            // All four pollers run every frame even when closed, so finished tasks are always
            // collected and their fields freed for the next request.
            PollTag();
            PollList();
            PollAction();
            PollRounds();
            // The remaining checks only apply to a live, editable view.
            if (!IsOpen || _review != null) return;
            string watchNote = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            // The watch note is shown in the footnote, so a change to it while open needs a
            // re-render.
            if (!string.Equals(watchNote, _watchNoteShown, StringComparison.Ordinal))
            {
                _bodyShown = null;
                Render();
            }
            // Disarms the REMOVE confirmation once its window passes, turning the button label
            // back from REMOVE? to REMOVE.
            if (_confirmRemove != null && Time.unscaledTime > _confirmUntil)
            {
                _confirmRemove = null;
                _bodyShown = null;
                Render();
            }
            // Starts a list fetch for the current chip seat when none is cached. Because this runs
            // each frame, dropping a cache entry anywhere makes the list refetch on the next
            // Update.
            SendForChip();
        }

        protected override void OnOpened()
        {
            // Each opening starts with no cached lists and no rounds view, so stale data from an
            // earlier session is never shown.
            _lists.Clear();
            _note = null;
            _confirmRemove = null;
            _bodyShown = null;
            _roundsOf = null;
            _friendRounds = TourLoad<RoundHistory>.NotLoaded;
            Menu.Watch?.ClearNote();
        }

        protected override void OnClosed()
        {
            _review = null;
            // Forgetting the request lets a later opening send a new one; the old task's reply is
            // no longer collected by PollList.
            _listRequest = null;
            // Cleared here because the code field may have held focus when the overlay closed, and
            // its focus-out callback would then not have run.
            GameInput.TextEntryActive = false;
            // Forces RefreshRailTag to fetch again, so the tag reflects any changes made while the
            // overlay was open.
            _tagFetchedAt = -1000f;
            RefreshRailTag();
        }

        /// <summary>
        /// A different player chip shows a different seat, so per-player input, notes, the armed
        /// removal and the rounds view are reset.
        /// </summary>
        protected override void OnChipChanged()
        {
            _note = null;
            _confirmRemove = null;
            _typedCode = string.Empty;
            _roundsOf = null;
            _friendRounds = TourLoad<RoundHistory>.NotLoaded;
        }

        private void ShowRounds(FriendView friend)
        {
            // Rounds can't be shown in review mode or while closed.
            if (friend == null || !IsOpen || _review != null) return;
            _roundsOf = friend;
            _friendRounds = TourLoad<RoundHistory>.NotLoaded;
            _note = null;
            _bodyShown = null;
            SendRounds();
            Render();
        }

        private void HideRounds()
        {
            _roundsOf = null;
            _friendRounds = TourLoad<RoundHistory>.NotLoaded;
            _bodyShown = null;
            Render();
        }

        private void SendRounds()
        {
            CloudSeat seat = ChipSeat;
            CloudService cloud = Cloud;
            // Only one rounds request runs at a time. If one is pending, PollRounds sends again
            // for the current friend once it returns.
            if (_roundsOf == null || _roundsRequest != null || seat == null || cloud == null) return;
            // Asks for up to 20 of the friend's rounds.
            Task<CloudValue<RoundHistory>> request = cloud.FriendRoundsAsync(seat, _roundsOf.accountId, 20, default);
            if (request == null) return;
            _roundsRequest = request;
            _roundsService = cloud;
            _roundsAskedFor = _roundsOf.accountId;
            _friendRounds = TourLoad<RoundHistory>.Loading();
        }

        private void PollRounds()
        {
            if (_roundsRequest == null || !_roundsRequest.IsCompleted) return;
            Task<CloudValue<RoundHistory>> request = _roundsRequest;
            string askedFor = _roundsAskedFor;
            _roundsRequest = null;
            _roundsAskedFor = null;
            // The reply is thrown away when the cloud service changed, the overlay closed, the
            // rounds view was left, or a different friend is now selected. In the last case a
            // fresh request is sent for whoever is shown now.
            if (_roundsService != Cloud || !IsOpen || _roundsOf == null
                || !string.Equals(askedFor, _roundsOf.accountId, StringComparison.OrdinalIgnoreCase))
            {
                if (IsOpen && _roundsOf != null) SendRounds();
                return;
            }
            // A faulted or cancelled task is passed to From with ran set to false and a default
            // value, so it becomes a failed load instead of throwing on Result.
            bool ran = request.Status == TaskStatus.RanToCompletion;
            _friendRounds = TourLoad<RoundHistory>.From(ran ? request.Result : default(CloudValue<RoundHistory>), ran);
            _bodyShown = null;
            Render();
        }

        private void WatchRound(RoundSummary round)
        {
            if (round == null || !IsOpen || _review != null || Menu.Watch == null) return;
            // Starts watching the chosen round for the chip seat. Watch.Busy and Watch.Note then
            // drive the body key and the footnote.
            Menu.Watch.Start(ChipSeat, round.id, null, 0);
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Sets the rail button's tag from a cached list of the menu seat, fetching a fresh one
        /// when the service or seat changed or the last fetch is older than TagRefreshSeconds. The
        /// tag shows nothing until a matching reply lands.
        /// </summary>
        public void RefreshRailTag()
        {
            Button railButton = Menu.Main?.Q<Button>("menu-friends");
            if (railButton == null) return;
            CloudService cloud = Cloud;
            // A service that isn't configured is treated the same as no seat at all.
            CloudSeat seat = cloud != null && cloud.Configured ? cloud.MenuSeat : null;
            bool signedIn = seat != null && seat.IsSignedIn;
            if (signedIn && _tagRequest == null
                && (cloud != _tagService || seat != _tagSeat || Time.unscaledTime - _tagFetchedAt > TagRefreshSeconds))
            {
                Task<CloudValue<FriendList>> request = cloud.FriendsAsync(seat, default);
                if (request != null)
                {
                    _tagRequest = request;
                    _tagService = cloud;
                    _tagSeat = seat;
                    _tagFetchedAt = Time.unscaledTime;
                }
            }
            // Only uses the cached value when it was fetched for this exact service and seat, so a
            // stale tag from another account is never shown.
            FriendList list = signedIn && cloud == _tagService && seat == _tagSeat ? _tagValue : null;
            MenuLayout.SetTag(railButton, FriendsText.RailTag(list));
        }

        private void PollTag()
        {
            if (_tagRequest == null || !_tagRequest.IsCompleted) return;
            Task<CloudValue<FriendList>> request = _tagRequest;
            _tagRequest = null;
            // Failure of any kind clears the tag value rather than keeping the older one.
            _tagValue = request.Status == TaskStatus.RanToCompletion && request.Result.Ok
                ? request.Result.Value
                : null;
            // Re-runs the tag update to show the new value; this may also start the next fetch if
            // the seat changed meanwhile.
            if (Menu.Bound) RefreshRailTag();
        }

        private TourLoad<FriendList> LoadFor(CloudSeat seat)
        {
            // Review mode always reports the given list as loaded, whatever seat is passed.
            if (_review != null) return TourLoad<FriendList>.Loaded(_review);
            return seat != null && !string.IsNullOrEmpty(seat.AccountId)
                && _lists.TryGetValue(seat.AccountId, out TourLoad<FriendList> load)
                ? load
                : TourLoad<FriendList>.NotLoaded;
        }

        private void SendForChip()
        {
            CloudSeat seat = ChipSeat;
            CloudService cloud = Cloud;
            // Nothing is sent while another list fetch is pending or when an entry already exists
            // for this account, including a Loading entry. This keeps the same account from being
            // requested twice.
            if (_listRequest != null || seat == null || cloud == null
                || string.IsNullOrEmpty(seat.AccountId) || _lists.ContainsKey(seat.AccountId))
            {
                return;
            }
            Task<CloudValue<FriendList>> request = cloud.FriendsAsync(seat, default);
            if (request == null) return;
            // The Loading marker is stored before the reply comes, so Render shows the fetching
            // state and later calls skip this account.
            _lists[seat.AccountId] = TourLoad<FriendList>.Loading();
            _listRequest = request;
            _listService = cloud;
            _listSeat = seat;
            Render();
        }

        private void PollList()
        {
            if (_listRequest == null || !_listRequest.IsCompleted) return;
            Task<CloudValue<FriendList>> request = _listRequest;
            CloudSeat seat = _listSeat;
            _listRequest = null;
            _listSeat = null;
            string accountId = seat?.AccountId;
            // For a stale reply the Loading marker is removed rather than filled, so a later
            // SendForChip for that account can try again.
            if (_listService != Cloud || !IsOpen || string.IsNullOrEmpty(accountId))
            {
                if (!string.IsNullOrEmpty(accountId)) _lists.Remove(accountId);
                return;
            }
            bool ran = request.Status == TaskStatus.RanToCompletion;
            TourLoad<FriendList> load = TourLoad<FriendList>.From(ran ? request.Result : default(CloudValue<FriendList>), ran);
            // An ended sign-in forgets the seat's session. The following IsSignedIn check then
            // drops the entry instead of caching a list for a signed-out seat.
            if (load.SignInEnded) seat.Session.Forget();
            if (!seat.IsSignedIn) _lists.Remove(accountId);
            else _lists[accountId] = load;
            Render();
        }

        /// <summary>
        /// REFRESH drops the cached list and rounds so both are fetched again. The entry of a seat
        /// whose fetch is already in flight is kept, so SendForChip doesn't start a second fetch
        /// for it.
        /// </summary>
        private void Reload()
        {
            if (!IsOpen || _review != null) return;
            CloudSeat seat = ChipSeat;
            if (seat != null && !string.IsNullOrEmpty(seat.AccountId) && seat != _listSeat)
            {
                _lists.Remove(seat.AccountId);
            }
            _note = null;
            SendForChip();
            if (_roundsOf != null)
            {
                _bodyShown = null;
                SendRounds();
            }
            Render();
        }

        private bool Busy { get { return _action != null || _adding != null || _renewing != null; } }

        /// <summary>
        /// Shared gate for every cloud action: it refuses while closed, in review mode, while
        /// another action is pending, or without a seat or service. It records the seat and service
        /// that PollAction later compares against.
        /// </summary>
        private bool BeginAction(out CloudSeat seat, out CloudService cloud)
        {
            seat = ChipSeat;
            cloud = Cloud;
            if (!IsOpen || _review != null || Busy || seat == null || cloud == null) return false;
            _actionSeat = seat;
            _actionService = cloud;
            _note = null;
            return true;
        }

        /// <summary>
        /// Stores the action task and the success message shown when it ends well. A null task
        /// leaves nothing pending.
        /// </summary>
        private void Run(Task<CloudResult> task, string done)
        {
            if (task == null) return;
            _action = task;
            _actionDone = done;
            _bodyShown = null;
            Render();
        }

        private void SendRequest()
        {
            // The code format is checked locally first, so a malformed code shows a note without
            // taking the action slot or contacting the cloud.
            if (!FriendCodes.IsWellFormed(_typedCode))
            {
                _note = "A friend code is eight letters and digits, like ABCD-EFGH.";
                _noteGood = false;
                _bodyShown = null;
                Render();
                return;
            }
            if (!BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            _adding = cloud.AddFriendAsync(seat, _typedCode, default);
            if (_adding == null) return;
            _bodyShown = null;
            Render();
        }

        private void Accept(FriendRequestView request)
        {
            if (request == null || !BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            Run(cloud.AcceptFriendAsync(seat, request.id),
                "You and " + FriendsText.Named(request.displayName, null) + " are friends now.");
        }

        private void Decline(FriendRequestView request)
        {
            if (request == null || !BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            Run(cloud.DeclineFriendAsync(seat, request.id),
                "Request declined.");
        }

        private void Cancel(FriendRequestView request)
        {
            if (request == null || !BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            Run(cloud.CancelFriendRequestAsync(seat, request.id),
                "Request taken back.");
        }

        private void Remove(FriendView friend)
        {
            if (friend == null || !IsOpen || _review != null) return;
            // The first click, or a click on a different friend, only arms the confirmation. The
            // request is sent only on a second click on the same friend before _confirmUntil.
            if (_confirmRemove != friend.accountId)
            {
                _confirmRemove = friend.accountId;
                _confirmUntil = Time.unscaledTime + ConfirmSeconds;
                _bodyShown = null;
                Render();
                return;
            }
            _confirmRemove = null;
            if (!BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            Run(cloud.RemoveFriendAsync(seat, friend.accountId),
                FriendsText.Named(friend.displayName, null) + " is no longer on your friends list.");
        }

        private void NewCode()
        {
            if (!BeginAction(out CloudSeat seat, out CloudService cloud)) return;
            _renewing = cloud.NewFriendCodeAsync(seat, default);
            if (_renewing == null) return;
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Collects whichever action tasks have finished and builds one note from them. If more
        /// than one finished in the same frame, the later branch's note and success flag win.
        /// </summary>
        private void PollAction()
        {
            bool finished = false;
            bool good = false;
            string note = null;
            FriendList renewed = null;

            if (_action != null && _action.IsCompleted)
            {
                Task<CloudResult> task = _action;
                _action = null;
                finished = true;
                bool ran = task.Status == TaskStatus.RanToCompletion;
                if (ran && task.Result.Ok)
                {
                    good = true;
                    note = _actionDone;
                }
                else
                {
                    // A task that faulted or was cancelled is reported as the unreachable failure,
                    // with a hint to refresh.
                    CloudResult result = ran ? task.Result
                        : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
                    note = FriendsText.Refusal(result.Code, result.Message);
                    // Only the generic actions forget the session on these two codes; add and
                    // new-code failures just show the refusal.
                    if (result.Code == "not_signed_in" || result.Code == "token_expired")
                    {
                        _actionSeat?.Session.Forget();
                    }
                }
            }

            if (_adding != null && _adding.IsCompleted)
            {
                Task<CloudValue<AddFriendReceipt>> task = _adding;
                _adding = null;
                finished = true;
                bool ran = task.Status == TaskStatus.RanToCompletion;
                if (ran && task.Result.Ok)
                {
                    good = true;
                    note = FriendsText.AddOutcome(task.Result.Value);
                    _typedCode = string.Empty;
                }
                else
                {
                    CloudResult result = ran ? task.Result.Result
                        : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
                    note = FriendsText.Refusal(result.Code, result.Message);
                }
            }

            if (_renewing != null && _renewing.IsCompleted)
            {
                Task<CloudValue<FriendList>> task = _renewing;
                _renewing = null;
                finished = true;
                bool ran = task.Status == TaskStatus.RanToCompletion;
                if (ran && task.Result.Ok)
                {
                    good = true;
                    renewed = task.Result.Value;
                    note = "Your new code is " + FriendCodes.Format(renewed.code) + ". The old one no longer works.";
                }
                else
                {
                    CloudResult result = ran ? task.Result.Result
                        : CloudResult.Failed("The game can't reach the cloud. Try REFRESH in a moment.", "unreachable");
                    note = FriendsText.Refusal(result.Code, result.Message);
                }
            }

            if (!finished) return;
            CloudSeat seat = _actionSeat;
            // Results are applied only if the same cloud service is still active, the overlay is
            // open and the seat is still signed in. Otherwise the note and list changes are
            // dropped.
            bool current = _actionService == Cloud && IsOpen && seat != null && seat.IsSignedIn;
            _actionSeat = null;
            if (!current) return;
            _note = note;
            _noteGood = good;
            // A new code comes back with a full list, which is cached directly. Any other success
            // drops the cached list so SendForChip refetches it with the change, unless that
            // seat's fetch is already running.
            if (renewed != null)
            {
                _lists[seat.AccountId] = TourLoad<FriendList>.Loaded(renewed);
            }
            else if (good && !string.IsNullOrEmpty(seat.AccountId) && seat != _listSeat)
            {
                _lists.Remove(seat.AccountId);
            }
            _bodyShown = null;
            Render();
        }

        /// <summary>
        /// Rebuilds the visible state from the fields. Empty-panel messages are chosen in order:
        /// guest, not signed in, failed load, then still fetching; once a list is loaded the body
        /// is shown instead.
        /// </summary>
        protected override void Render()
        {
            if (Overlay == null || !IsOpen) return;
            RenderChips();
            PlayerProfile player = ChipPlayer;
            CloudSeat seat = _review != null ? null : ChipSeat;
            // A player with no account id counts as a guest, since nothing is stored for them in
            // the cloud.
            bool guest = _review == null && (player == null || string.IsNullOrWhiteSpace(player.accountId));
            bool hasSeat = _review != null || seat != null;
            string who = _review == null ? ChipName(seat) : (player?.accountName ?? player?.name);
            TourLoad<FriendList> load = LoadFor(seat);
            string title = string.Empty;
            string text = string.Empty;
            FriendList list = load.IsLoaded ? load.Value : null;

            if (guest)
            {
                title = "NOTHING IS KEPT FOR GUESTS";
                text = FriendsText.GuestNote(player?.name);
            }
            else if (!hasSeat || load.SignInEnded)
            {
                title = RoundHistoryText.Named(who).ToUpperInvariant() + " IS NOT SIGNED IN";
                text = FriendsText.NotSignedInNote(who);
            }
            else if (load.State == TourLoadState.Failed)
            {
                // The not_found error gets its own wording; unreachable gets a fixed title, and
                // every other code falls back to the shared refusal text.
                bool missing = load.ErrorCode == "not_found";
                title = load.ErrorCode == "unreachable" ? "CAN'T REACH THE CLOUD"
                    : missing ? "NO FRIENDS LIST HERE YET"
                    : "COULDN'T FETCH YOUR FRIENDS";
                text = missing ? "This cloud doesn't have friends lists yet."
                    : FriendsText.Refusal(load.ErrorCode, load.ErrorMessage);
            }
            else if (list == null)
            {
                title = "FETCHING YOUR FRIENDS…";
            }

            bool shown = list != null;
            MenuPart.SetVisible(_empty, !shown);
            MenuPart.SetVisible(_body, shown);
            if (_emptyTitle != null) _emptyTitle.text = title;
            if (_emptyText != null) _emptyText.text = text;
            MenuPart.SetVisible(_emptyText, text.Length > 0);
            if (_headNote != null) _headNote.text = shown ? FriendsText.HeaderLine(list) : string.Empty;

            RenderBody(list);

            // A watch note takes the footnote over any screen note. Recording it here lets Update
            // notice when it changes.
            _watchNoteShown = Menu.Watch != null ? Menu.Watch.Note : string.Empty;
            if (_watchNoteShown.Length > 0)
            {
                MenuPart.SetNote(_footnote, _watchNoteShown, null);
            }
            else
            {
                // An action or copy note wins over the default line. The default line only appears
                // once a list is shown, and its colour flag is passed only with a note.
                string footnote = !string.IsNullOrEmpty(_note) ? _note
                    : shown ? RoundHistoryText.Named(who) + "'s friends are kept in the cloud."
                    : string.Empty;
                MenuPart.SetNote(_footnote, footnote, string.IsNullOrEmpty(_note) ? null : _noteGood);
            }
            MenuPart.SetVisible(_newCode, shown && _review == null);
            MenuPart.SetVisible(_refresh, hasSeat && !guest && _review == null);
            _newCode?.SetEnabled(!Busy);
        }

        /// <summary>
        /// Rebuilds the scrollable body only when the cache key changes. The key combines the list
        /// object's identity hash, Busy, the armed friend, the note, the rounds view and the watch
        /// state. A new list object, even with equal contents, counts as a change.
        /// </summary>
        private void RenderBody(FriendList list)
        {
            if (_body == null) return;
            bool firing = Menu.Watch != null && Menu.Watch.Busy;
            string key = list == null ? "-"
                : RuntimeHelpers.GetHashCode(list) + "|" + Busy.ToString()
                  + "|" + _confirmRemove + "|" + (_note ?? string.Empty)
                  + "|" + (_roundsOf?.accountId ?? string.Empty) + "|" + _friendRounds.State
                  + "|" + firing;
            if (key == _bodyShown) return;
            // Remembers the focused element's name before clearing, so RestoreFocus can put focus
            // back on the rebuilt element with that name.
            string focusedName = (Overlay.panel?.focusController?.focusedElement as VisualElement)?.name;
            _bodyShown = key;
            _body.Clear();
            if (list == null) return;
            TimeZoneInfo zone = null;

            if (_roundsOf != null)
            {
                RenderRounds(zone, firing);
                RestoreFocus(focusedName);
                return;
            }

            _body.Add(Heading("YOUR FRIEND CODE"));
            VisualElement code = new VisualElement();
            code.AddToClassList("online-row");
            code.Add(Line(string.IsNullOrEmpty(list.code) ? "—" : FriendCodes.Format(list.code),
                "friends-code"));
            // Copying works even without a list change and forces a rebuild so the note appears.
            Button copy = ButtonFor("COPY", delegate
            {
                GUIUtility.systemCopyBuffer = FriendCodes.Format(list.code);
                _note = "Your code is copied. Paste it in a message to a friend.";
                _noteGood = true;
                _bodyShown = null;
                Render();
            }, "online-row-action");
            copy.name = "friends-copy";
            copy.SetEnabled(!string.IsNullOrEmpty(list.code));
            code.Add(copy);
            _body.Add(code);
            _body.Add(Line("Give this code to a friend so they can add you. NEW CODE stops the old one working.",
                "online-note"));

            _body.Add(Heading("ADD A FRIEND"));
            VisualElement add = new VisualElement();
            add.AddToClassList("online-row");
            TextField field = new TextField { name = "friends-add-code" };
            // Caps the raw typed text; whether it is a valid code is decided only when it is sent.
            field.maxLength = 12;
            field.value = _typedCode;
            field.isDelayed = false;
            field.AddToClassList("setting-field");
            field.AddToClassList("friends-add-field");
            // The typed text lives in _typedCode rather than in the field, so it survives the
            // field being rebuilt on each render.
            field.RegisterValueChangedCallback(evt => _typedCode = evt.newValue ?? string.Empty);
            // Game input is flagged while the field has focus, and the flag is cleared again on
            // focus-out.
            field.RegisterCallback<FocusInEvent>(delegate { GameInput.TextEntryActive = true; });
            field.RegisterCallback<FocusOutEvent>(delegate { GameInput.TextEntryActive = false; });
            field.RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
            {
                // Enter in the field sends the request; stopping propagation keeps the key from
                // reaching other handlers.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    evt.StopPropagation();
                    SendRequest();
                }
            });
            add.Add(field);
            Button send = ButtonFor(Busy ? "SENDING…" : "SEND REQUEST", SendRequest, "online-row-action");
            send.name = "friends-send";
            send.SetEnabled(!Busy);
            add.Add(send);
            _body.Add(add);
            _body.Add(Line("Type a friend's code to send them a request.", "online-note"));

            if (list.incoming != null && list.incoming.Count > 0)
            {
                _body.Add(Heading(FriendsText.RequestsHeading(list.incoming.Count)));
                foreach (FriendRequestView request in list.incoming)
                {
                    if (request == null) continue;
                    VisualElement row = Row(FriendsText.Named(request.displayName, request.title),
                        FriendsText.IncomingDetail(request, zone));
                    row.Add(Named(ButtonFor("ACCEPT", delegate { Accept(request); },
                        "online-row-action", "menu-button--primary"), "friends-accept-" + request.id));
                    row.Add(Named(ButtonFor("DECLINE", delegate { Decline(request); },
                        "online-row-action", "menu-button--quiet"), "friends-decline-" + request.id));
                    _body.Add(row);
                }
            }

            if (list.outgoing != null && list.outgoing.Count > 0)
            {
                _body.Add(Heading(FriendsText.SentHeading(list.outgoing.Count)));
                foreach (FriendRequestView request in list.outgoing)
                {
                    if (request == null) continue;
                    VisualElement row = Row(FriendsText.Named(request.displayName, request.title),
                        FriendsText.OutgoingDetail(request, zone));
                    row.Add(Named(ButtonFor("CANCEL", delegate { Cancel(request); },
                        "online-row-action", "menu-button--quiet"), "friends-cancel-" + request.id));
                    _body.Add(row);
                }
            }

            _body.Add(Heading(FriendsText.FriendsHeading(list)));
            if (list.friends == null || list.friends.Count == 0)
            {
                _body.Add(Line("No friends yet. Send your code to someone who plays.", "online-note"));
            }
            else
            {
                foreach (FriendView friend in list.friends)
                {
                    if (friend == null) continue;
                    VisualElement row = Row(FriendsText.Named(friend.displayName, friend.title),
                        FriendsText.FriendDetail(friend, zone));
                    row.Add(Named(ButtonFor("ROUNDS", delegate { ShowRounds(friend); }, "online-row-action"),
                        "friends-rounds-" + friend.accountId));
                    // The armed friend's button reads REMOVE? and gets the danger style until the
                    // window lapses.
                    bool armed = _confirmRemove == friend.accountId;
                    Button remove = ButtonFor(armed ? "REMOVE?" : "REMOVE", delegate
                    {
                        Remove(friend);
                    }, "online-row-action", "menu-button--quiet");
                    remove.EnableInClassList("online-row-action--danger", armed);
                    row.Add(Named(remove, "friends-remove-" + friend.accountId));
                    _body.Add(row);
                }
            }

            // While an action is pending, every button but COPY is disabled. Buttons already
            // disabled on their own, such as COPY with no code, stay disabled.
            foreach (Button button in _body.Query<Button>().ToList())
            {
                button.SetEnabled(button.enabledSelf && (!Busy || button.name == "friends-copy"));
            }
            RestoreFocus(focusedName);
        }

        /// <summary>
        /// Draws the selected friend's rounds: a back button, then a loading or failure line, a
        /// no-rounds line, or one row per round. A WATCH button appears only on rounds that can be
        /// watched.
        /// </summary>
        private void RenderRounds(TimeZoneInfo zone, bool watchBusy)
        {
            string who = FriendsText.Named(_roundsOf.displayName, null);
            _body.Add(Heading(FriendsText.RoundsHeading(who)));
            VisualElement back = new VisualElement();
            back.AddToClassList("match-actions");
            back.Add(Named(ButtonFor("ALL FRIENDS", HideRounds, "online-row-action", "menu-button--quiet"),
                "friends-rounds-back"));
            _body.Add(back);

            if (!_friendRounds.IsLoaded)
            {
                _body.Add(Line(_friendRounds.State == TourLoadState.Failed
                    ? FriendsText.Refusal(_friendRounds.ErrorCode, _friendRounds.ErrorMessage)
                    : "Fetching their rounds…", "online-note"));
                return;
            }

            List<RoundSummary> rounds = _friendRounds.Value?.rounds ?? new List<RoundSummary>();
            // Null rounds are stripped from the list in place before counting, so a reply made
            // only of nulls shows the no-rounds line.
            rounds.RemoveAll(round => round == null);
            if (rounds.Count == 0)
            {
                _body.Add(Line(FriendsText.NoRounds(who), "online-note"));
                return;
            }

            foreach (RoundSummary round in rounds)
            {
                VisualElement row = Row(RoundHistoryText.CourseName(round).ToUpperInvariant(),
                    RoundHistoryText.Line(round, zone));
                if (RoundHistoryText.CanWatch(round))
                {
                    // While a watch fetch is running, each WATCH button is shown as FETCHING… and
                    // disabled.
                    Button watch = ButtonFor(watchBusy ? "FETCHING…" : "WATCH",
                        delegate { WatchRound(round); }, "online-row-action", "menu-button--primary");
                    watch.SetEnabled(!watchBusy);
                    row.Add(Named(watch, "friends-watch-" + round.id));
                }
                _body.Add(row);
            }
            _body.Add(Line("Rounds kept before watching came in have no WATCH.", "online-note"));
        }

        /// <summary>
        /// Focus is looked up in the body first, then in the whole overlay. It is applied a moment
        /// later through the scheduler, after the rebuilt elements are in the panel, and only if
        /// the overlay is still open then.
        /// </summary>
        private void RestoreFocus(string focusedName)
        {
            if (string.IsNullOrEmpty(focusedName)) return;
            VisualElement again = _body.Q(focusedName) ?? Overlay.Q(focusedName);
            if (again != null && again.enabledInHierarchy)
            {
                Overlay.schedule.Execute(delegate { if (IsOpen) FocusStop(again); }).ExecuteLater(1);
            }
        }

        private static VisualElement Row(string name, string detail)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("online-row");
            // The text block ignores picking, so pointer events fall through to the row and its
            // buttons.
            VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
            words.AddToClassList("online-row-words");
            words.Add(Line(name, "online-row-name"));
            words.Add(Line(detail, "online-row-detail"));
            row.Add(words);
            return row;
        }

        /// <summary>
        /// Buttons get stable names built from ids, which RestoreFocus relies on to find the same
        /// button after a rebuild.
        /// </summary>
        private static Button Named(Button button, string name)
        {
            button.name = name;
            return button;
        }
    }
}

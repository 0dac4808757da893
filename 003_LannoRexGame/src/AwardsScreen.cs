/*
 * Shows one player's cloud awards and achievements (trophy case) or lets her pick her cosmetics
 * (locker), inside the pause menu. Open sets the state and calls Render, and Update runs every
 * frame. Update first polls the three single-slot tasks (awards fetch, achievements fetch, locker
 * save). Then, while a live account is shown, it starts whichever fetch the selected chip still
 * lacks. Results are cached per account id in two dictionaries that are emptied on every open and
 * close. Render reads those caches and rebuilds the chips and the grid only when a key string
 * changes, then puts keyboard focus back where it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The pause-menu screen for one player's trophy case and locker. Reached from her account card;
    /// "LOCKER" / "TROPHY CASE" switches between the two views.
    /// </summary>
    /// <remarks>
    /// Two views over the same players, one chip row, one scroll area:
    ///   - TROPHY CASE is read-only: the season's achievements, each with its description and progress
    ///     bar, then the Tour Week awards.
    ///   - LOCKER is what she can wear, and the only view that writes: one grid, sectioned by cosmetic
    ///     kind, where clicking an unlocked card equips it and saves the locker to the cloud.
    /// A guest has no locker. A review scene shows its own players' data and never fetches or saves.
    /// </remarks>
    internal sealed class AwardsScreen : MenuPart
    {
        // One locker can be mid-save at a time. The server's answer updates both the loaded achievements
        // and the settings that remember her look.
        private Task<CloudValue<Locker>> _saving;
        /// <summary>
        /// The service that started the save. PollSave drops the answer when Cloud has been
        /// replaced since.
        /// </summary>
        private CloudService _savingService;
        /// <summary>
        /// The seat the pending save belongs to. Its AccountId tells PollSave which cached
        /// achievement list and remembered look to update.
        /// </summary>
        private CloudSeat _savingSeat;
        /// <summary>
        /// Footnote text that, in the locker view, replaces the usual "kept in the cloud" line. It
        /// is cleared on open, close, chip change, view switch and reload, so a result is shown
        /// only where it was made.
        /// </summary>
        private string _saveNote;
        /// <summary>
        /// Passed to SetNote with the note: null while saving, true after the server accepted the
        /// locker, false after a refusal.
        /// </summary>
        private bool? _saveGood;

        public AwardsScreen(PauseMenuContext menu) : base(menu) { }

        /// <summary>
        /// Added while closed and removed in a scheduled step after opening. It is toggled
        /// separately from style.display, which Open and Close set at once.
        /// </summary>
        private const string HiddenClass = "menu-overlay--hidden";

        /// <summary>
        /// Root of the screen. When the layout has no "awards-overlay", Bind stops early and Open,
        /// ShowReview and Close all do nothing.
        /// </summary>
        private VisualElement _overlay;

        /// <summary>
        /// Looked up by name in Bind. Any of these may be missing from the layout, so each use
        /// checks for null first.
        /// </summary>
        private VisualElement _players;
        private VisualElement _empty;
        private ScrollView _grid;
        private Label _title;
        private Label _note;
        private Label _emptyTitle;
        private Label _emptyText;
        private Label _footnote;
        private Button _refresh;
        private Button _switch;
        private Button _close;

        /// <summary>
        /// Set true only by Open. Close, Disable and Bind set it false, and most entry points
        /// return early while it is false.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>True while the locker view is up.</summary>
        public bool ShowsLocker => IsOpen && _locker;

        /// <summary>Frame of the last Close().</summary>
        public int ClosedAtFrame { get; private set; } = -1;

        /// <summary>
        /// Run once by Close, and cleared just before the call. Open fills it with the caller's
        /// callback or BackToRail. Disable drops it without calling it.
        /// </summary>
        private System.Action _closed;

        // Set while showing a review scene's players. The chips and cards come from the scene then;
        // nothing is fetched and the locker never saves.
        private TourWeekReviewScene _review;

        /// <summary>The seats behind the chips: the review's local pilots, or the session's profiles.</summary>
        private IReadOnlyList<PlayerProfile> Players
        {
            // Builds a new list on every call rather than caching, so chip labels follow edits to
            // the settings. A review returns the scene's own list.
            get
            {
                if (_review != null) return _review.Players;
                var list = new List<PlayerProfile>();
                var stored = App != null && App.Settings != null ? App.Settings.players : null;
                // At most four stored profiles are taken, even when settings hold more.
                for (int i = 0; stored != null && i < stored.Count && list.Count < 4; i++)
                {
                    // A null stored entry becomes a placeholder named by its 1-based position,
                    // e.g. a null at index 2 shows as "Player 3", so chip indices still match
                    // settings indices.
                    list.Add(stored[i] ?? new PlayerProfile { name = "Player " + (i + 1) });
                }
                // With no stored players, one profile is still returned. Because of this, the
                // Mathf.Clamp(…, 0, Players.Count - 1) calls elsewhere get a range of at least
                // one.
                if (list.Count == 0) list.Add(App != null && App.Settings != null ? App.Settings.PlayerAt(0) : new PlayerProfile());
                return list;
            }
        }

        // Chips, and the key the chips and grid were last built for. Rebuilt only when one changes, so
        // a re-render never re-creates the control under the pointer.
        private int _chip;
        /// <summary>
        /// Which view is up: true for the locker, false for the trophy case. Flipped by SwitchView
        /// and set by Open.
        /// </summary>
        private bool _locker;
        /// <summary>
        /// The chip labels joined with newlines, compared in RenderChips to decide whether the
        /// buttons must be rebuilt.
        /// </summary>
        private string _chipsShown;
        /// <summary>
        /// The key the grid was last built for. Both grid renderers prefix their keys ("trophies|"
        /// or "locker|"), so switching views never matches a stale key.
        /// </summary>
        private string _gridShown;
        private readonly List<Button> _chipButtons = new List<Button>();

        // The unlocked locker cards on screen, in grid order. Section headers are not focusable.
        private readonly List<LockerItem> _items = new List<LockerItem>();

        /// <summary>
        /// Section order of the locker grid. A kind's position here becomes the Group of its cards,
        /// so UP/DOWN navigation walks the sections in this order.
        /// </summary>
        private static readonly CosmeticKind[] s_kinds =
        {
            CosmeticKind.Ball, CosmeticKind.Tracer, CosmeticKind.Bag, CosmeticKind.Title
        };

        /// <summary>
        /// One entry per unlocked, clickable locker card. Locked cards are disabled and never
        /// listed, so navigation and focus restore skip them.
        /// </summary>
        private sealed class LockerItem
        {
            public Button Button;
            /// <summary>
            /// Index of the card's section in s_kinds, from 0 to 3. Cards of the same Group sit
            /// next to each other in _items.
            /// </summary>
            public int Group;

            /// <summary>Stays the same across a rebuild, so focus can return to the same card.</summary>
            public string Key { get { return Kind + ":" + Id; } }
            public CosmeticKind Kind;
            public string Id;
            /// <summary>
            /// Marks the equipped card, which FocusGroup prefers when entering a section.
            /// </summary>
            public bool InUse;
        }

        // What was loaded per account while the screen is open, so moving between chips and the two views
        // does not re-fetch. A failed outcome is cached too.
        private readonly Dictionary<string, TourLoad<AwardList>> _loads =
            new Dictionary<string, TourLoad<AwardList>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Achievement loads per account. This also feeds the locker view, since the locker arrives
        /// inside the achievement list.
        /// </summary>
        private readonly Dictionary<string, TourLoad<AchievementList>> _achievements =
            new Dictionary<string, TourLoad<AchievementList>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only one awards fetch runs at a time across all accounts. The Loading entry SendForChip
        /// puts in _loads keeps the same account from being requested again while it waits.
        /// </summary>
        private Task<CloudValue<AwardList>> _request;
        /// <summary>
        /// Compared with Cloud when the task completes, so a result from a replaced service is
        /// thrown away.
        /// </summary>
        private CloudService _requestService;
        private CloudSeat _requestSeat;
        /// <summary>
        /// The single achievements fetch slot, handled like _request but needed by both views.
        /// </summary>
        private Task<CloudValue<AchievementList>> _achievementRequest;
        private CloudService _achievementService;
        private CloudSeat _achievementSeat;

        /// <summary>
        /// Must run before any Open, since every open path needs _overlay. It also forgets the
        /// chips, grid keys and card list, so the first Render after binding rebuilds everything on
        /// the new tree.
        /// </summary>
        public void Bind(VisualElement root)
        {
            IsOpen = false;
            _review = null;
            _closed = null;
            _chipButtons.Clear();
            _chipsShown = null;
            _gridShown = null;
            _items.Clear();

            _overlay = root.Q<VisualElement>("awards-overlay");
            var trigger = root.Q<Button>("account-awards");
            var openLocker = root.Q<Button>("account-locker");
            // The two entry buttons on the account screen are shown only when this screen exists
            // in the layout.
            SetVisible(trigger, _overlay != null);
            SetVisible(openLocker, _overlay != null);
            if (_overlay == null) return;

            _players = root.Q<VisualElement>("awards-players");
            _empty = root.Q<VisualElement>("awards-empty");
            _grid = root.Q<ScrollView>("awards-grid");
            // Cards wrap in rows; the ScrollView's own content is a flex COLUMN, so without this
            // the cards stack into one column.
            if (_grid != null)
            {
                // Row direction plus wrap lets each card sit beside the previous one until the row
                // is full.
                _grid.contentContainer.style.flexDirection = FlexDirection.Row;
                _grid.contentContainer.style.flexWrap = Wrap.Wrap;
                _grid.contentContainer.style.width = Length.Percent(100f);
            }
            _title = root.Q<Label>("awards-title");
            _note = root.Q<Label>("awards-note");
            _emptyTitle = root.Q<Label>("awards-empty-title");
            _emptyText = root.Q<Label>("awards-empty-text");
            _footnote = root.Q<Label>("awards-footnote");
            _refresh = root.Q<Button>("awards-refresh");
            _switch = root.Q<Button>("awards-switch");
            _close = root.Q<Button>("awards-close");

            foreach (var text in new[] { _note, _emptyTitle, _emptyText, _footnote })
                if (text != null) text.enableRichText = false; // tokens and notes may carry angle brackets

            // Both doors open from the ACCOUNT screen, on that screen's player.
            Bind(trigger, () => OpenFromAccount(openLocker: false));
            // Both entries go through OpenFromAccount, which ties closing back to the account
            // screen.
            Bind(openLocker, () => OpenFromAccount(openLocker: true));
            // Reload drops the cached loads for the selected chip's account so they are fetched
            // again.
            Bind(_refresh, Reload);
            Bind(_switch, SwitchView);
            Bind(_close, Close);

            // Escape inside closes the screen and hands back to whoever opened it. IsOpen turns false at
            // once, so the rest of the menu does not act on the same keypress.
            _overlay.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (!IsOpen) return;
                evt.StopPropagation();
                Close();
            });

            // Closed from the start: a freshly built overlay must not show.
            _overlay.style.display = DisplayStyle.None;
            // The hidden class and display None together match the state Close leaves, so Open's
            // later removal of the class has something to undo.
            _overlay.AddToClassList(HiddenClass);
        }

        /// <summary>
        /// Forgets the open state without calling back whoever opened the screen: the caller is about to
        /// put the whole menu away.
        /// </summary>
        public void Disable()
        {
            // Leaves the overlay's display, the cached loads and any task in flight as they are.
            // Only the open state, the review and the callback are forgotten.
            IsOpen = false;
            _review = null;
            _closed = null;
        }

        /// <summary>Opens the trophy case on chip <paramref name="slot"/>.</summary>
        public void Open(int slot, System.Action closed)
        {
            Open(null, slot, closed, locker: false);
        }

        /// <summary>Opens the locker on chip <paramref name="slot"/>.</summary>
        public void OpenLocker(int slot, System.Action closed)
        {
            Open(null, slot, closed, locker: true);
        }

        /// <summary>
        /// Shows a review scene's players and their awards. Nothing is fetched from or saved to an
        /// account. Returns false when the scene cannot be shown.
        /// </summary>
        public bool ShowReview(TourWeekReviewScene scene, System.Action closed = null)
        {
            // Declines before touching any state: no scene, a scene that is not an awards scene,
            // an unbound menu or a missing overlay all return false.
            if (scene == null || !scene.IsAwards || !Menu.Bound || _overlay == null) return false;
            // Open refuses while the screen is open, so an earlier screen is closed first, which
            // also runs its callback.
            if (IsOpen) Close();
            Open(scene, scene.PlayerChip, closed, scene.IsLocker);
            // Reports whether Open took effect rather than assuming it did.
            return IsOpen;
        }

        /// <summary>Hides the screen and hands back to whoever opened it.</summary>
        public void Close()
        {
            // Calling Close on a closed screen does nothing, so the callback cannot run twice.
            if (_overlay == null || !IsOpen) return;
            IsOpen = false;
            _review = null;
            ClosedAtFrame = Time.frameCount;

            // Focus inside the overlay is blurred before hiding, so it does not stay on a control
            // that is no longer displayed.
            var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            if (focused != null && _overlay.Contains(focused)) focused.Blur();
            _overlay.AddToClassList(HiddenClass);
            _overlay.style.display = DisplayStyle.None;
            // Loads that finish after closing are dropped, so their in-flight slots must not survive.
            _loads.Clear();
            // _saving is not cleared here. A save in flight is still polled by Update and, on
            // success, written to settings after closing.
            _achievements.Clear();
            _request = null;
            _achievementRequest = null;
            _saveNote = null;

            // The callback is taken out before it is invoked. If it opens this screen again, Open
            // stores a fresh callback that this Close does not clear.
            var closed = _closed;
            _closed = null;
            if (closed != null) closed();
        }

        public void Update()
        {
            // Polling runs even while closed, so finished tasks free their slots. Each poll then
            // discards results that arrive after closing.
            PollRequest();
            PollAchievements();
            PollSave();
            if (!IsOpen || _review != null) return;
            // Runs after the polls, so a slot freed this frame can carry the next fetch in the
            // same frame.
            SendForChip();
        }

        /// <summary>Arrow-key navigation over the grid; inert once the overlay is dismissed.</summary>
        public void Navigate(NavigationMoveEvent.Direction direction)
        {
            if (!IsOpen) return;
            var footer = FooterStops();
            // The locker grid has its own navigation when it has at least one clickable card.
            // Otherwise only chips and footer can take focus, because trophy cards are not
            // buttons.
            if (_locker && _items.Count > 0) { NavigateLocker(direction, footer); return; }
            var focused = FocusedStop(footer);
            // The 0 passed to RoundHistoryNav is the count for the middle zone between chips and
            // footer, which this view does not use.
            var next = RoundHistoryNav.Move(focused, direction, _chipButtons.Count, 0, footer.Count, _chip);
            // Focus is moved when the stop changes, or when nothing was focused yet, so the first
            // arrow press still lands somewhere.
            if (!next.Equals(focused) || focused.Zone == RoundsZone.None) FocusStop(next, footer);
        }

        // ---------------------------------------------------------------- opening and closing

        private void OpenFromAccount(bool openLocker)
        {
            var account = Menu.Account;
            // Only acts while the account screen is showing. Its slot and its own return target
            // are captured now because the account screen is replaced by this one.
            if (account == null || !account.IsShowing) return;
            int slot = account.Slot;
            var back = account.ReturnTo;
            Open(null, slot, () =>
            {
                // When the whole menu was closed meanwhile, nothing is reopened. Otherwise the
                // menu overlay is shown again and the account screen reopens on the same player
                // with its original return target.
                if (!Menu.IsOpen) return;
                Menu.Overlay.style.display = DisplayStyle.Flex;
                account.Open(slot, back, null);
            }, openLocker);
        }

        private void Open(TourWeekReviewScene review, int slot, System.Action closed, bool locker)
        {
            // A second Open while open is ignored, which is why ShowReview closes first.
            if (!Menu.Bound || _overlay == null || IsOpen) return;
            if (!Menu.IsOpen) Menu.SetOpen(true);
            // When Tour is not open, the main menu overlay is hidden and the rail loses focus.
            // When Tour is open, only the currently focused element inside this overlay's panel is
            // blurred.
            if (Menu.Tour == null || !Menu.Tour.IsOpen)
            {
                Menu.Rail.BlurMenuFocus();
                Menu.Overlay.style.display = DisplayStyle.None;
            }
            else
            {
                var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
                if (focused != null) focused.Blur();
            }

            IsOpen = true;
            _closed = closed ?? BackToRail;
            _review = review;
            _locker = locker;
            // Both caches start empty on every opening, so each opening fetches fresh data for the
            // chip shown.
            _loads.Clear();
            _achievements.Clear();
            _saveNote = null;
            // An out-of-range slot is pulled into range, e.g. slot 5 with two players selects chip
            // 1, and slot -1 selects chip 0.
            _chip = Mathf.Clamp(slot, 0, Players.Count - 1);
            // Render runs before the overlay is displayed, so the first visible frame already has
            // the chips and the empty-state text.
            Render();

            _overlay.style.display = DisplayStyle.Flex;
            // The hidden class is removed 20 ms later instead of at once. The IsOpen check skips
            // that step when the screen was closed within those 20 ms.
            _overlay.schedule.Execute(() =>
            {
                if (IsOpen) _overlay.RemoveFromClassList(HiddenClass);
            }).ExecuteLater(20);
            // First focus is placed 50 ms after opening. FocusFirst leaves focus alone if the
            // player already moved it.
            _overlay.schedule.Execute(FocusFirst).ExecuteLater(50);
        }

        private void BackToRail()
        {
            // Returns to the main menu only while the pause menu is still open, and restores the
            // rail's focus after a delay.
            if (!Menu.IsOpen) return;
            Menu.ShowMain();
            Menu.Overlay.style.display = DisplayStyle.Flex;
            Menu.Rail.RestoreFocus(50);
        }

        private void SwitchView()
        {
            if (!IsOpen) return;
            // Any save note belongs to the old view and is cleared. Render then rebuilds the grid,
            // because the two views use different key prefixes.
            _locker = !_locker;
            _saveNote = null;
            Render();
            // The switch button's text changes with the view, so focus is put back on it 10 ms
            // after the re-render, unless the screen closed meanwhile.
            _overlay.schedule.Execute(() =>
            {
                if (!IsOpen || _switch == null) return;
                _switch.Focus();
            }).ExecuteLater(10);
        }

        // ---------------------------------------------------------------- loading

        private CloudSeat SeatOf(PlayerProfile player)
        {
            // A seat counts only when the cloud is configured and the seat is signed in. Every
            // other case gives null, which the rest of the screen treats as "not signed in".
            var cloud = Cloud;
            var seat = cloud != null && cloud.Configured ? cloud.SeatFor(player) : null;
            return seat != null && seat.IsSignedIn ? seat : null;
        }

        private TourLoad<AwardList> LoadFor(CloudSeat seat)
        {
            TourLoad<AwardList> load;
            // A null seat, an empty account id or an account never requested all give NotLoaded,
            // which the views show as "fetching".
            if (seat == null || string.IsNullOrEmpty(seat.AccountId) || !_loads.TryGetValue(seat.AccountId, out load))
                return TourLoad<AwardList>.NotLoaded;
            return load;
        }

        private TourLoad<AchievementList> AchievementsFor(CloudSeat seat)
        {
            TourLoad<AchievementList> load;
            // Same lookup as LoadFor, on the achievements cache.
            if (seat == null || string.IsNullOrEmpty(seat.AccountId) || !_achievements.TryGetValue(seat.AccountId, out load))
                return TourLoad<AchievementList>.NotLoaded;
            return load;
        }

        private void SelectChip(int slot)
        {
            if (!IsOpen) return;
            // No fetch starts here. Render shows the chip's cached state, and the next Update's
            // SendForChip requests whatever is missing.
            _chip = slot;
            _saveNote = null;
            Render();
        }

        private void SendForChip()
        {
            var players = Players;
            // The chip is clamped again because the player list is rebuilt on each call and may
            // have shrunk.
            var seat = SeatOf(players[Mathf.Clamp(_chip, 0, players.Count - 1)]);
            var cloud = Cloud;
            if (seat == null || cloud == null || string.IsNullOrEmpty(seat.AccountId)) return;

            bool sent = false;
            // Achievements are needed in both views because the locker comes inside them. Nothing
            // is sent while the slot is busy, even for a different account, so a chip switched
            // mid-fetch waits for the slot.
            if (_achievementRequest == null && !_achievements.ContainsKey(seat.AccountId))
            {
                var task = cloud.MyAchievementsAsync(seat, CancellationToken.None);
                // When the service returns no task, nothing is recorded, so the next frame tries
                // again.
                if (task != null)
                {
                    // The Loading entry marks this account as requested until PollAchievements
                    // replaces or removes it.
                    _achievements[seat.AccountId] = TourLoad<AchievementList>.Loading();
                    _achievementRequest = task;
                    _achievementService = cloud;
                    _achievementSeat = seat;
                    sent = true;
                }
            }
            // Awards are fetched only in the trophy case view. Opening the locker alone never
            // requests them.
            if (!_locker && _request == null && !_loads.ContainsKey(seat.AccountId))
            {
                var task = cloud.MyAwardsAsync(seat, CancellationToken.None);
                if (task != null)
                {
                    _loads[seat.AccountId] = TourLoad<AwardList>.Loading();
                    _request = task;
                    _requestService = cloud;
                    _requestSeat = seat;
                    sent = true;
                }
            }
            // Redraws so the view switches to its fetching text at once.
            if (sent) Render();
        }

        private void PollRequest()
        {
            if (_request == null || !_request.IsCompleted) return;
            var task = _request;
            var seat = _requestSeat;
            // The slot is freed before anything else, so every early return below still lets
            // SendForChip start a new request.
            _request = null;
            _requestSeat = null;
            string accountId = seat?.AccountId;
            // A result is dropped when the service was replaced, the screen closed, a review took
            // over or the seat has no account id. Removing the entry makes the account eligible
            // for a fresh request.
            if (_requestService != Cloud || !IsOpen || _review != null || string.IsNullOrEmpty(accountId))
            {
                if (!string.IsNullOrEmpty(accountId)) _loads.Remove(accountId);
                return;
            }

            bool finished = task.Status == TaskStatus.RanToCompletion;
            // A faulted or cancelled task is passed to TourLoad.From as not finished with a
            // default value, instead of reading Result, which would throw.
            var load = TourLoad<AwardList>.From(finished ? task.Result : default(CloudValue<AwardList>), finished);
            // When the load reports that the sign-in ended, the seat's session is forgotten. The
            // check below then sees the seat as signed out.
            if (load.SignInEnded) seat.Session.Forget();
            // Nothing is cached for a seat that is no longer signed in, so a later sign-in fetches
            // again.
            if (!seat.IsSignedIn) _loads.Remove(accountId);
            else _loads[accountId] = load;
            Render();
        }

        private void PollAchievements()
        {
            if (_achievementRequest == null || !_achievementRequest.IsCompleted) return;
            var task = _achievementRequest;
            var seat = _achievementSeat;
            _achievementRequest = null;
            _achievementSeat = null;
            string accountId = seat?.AccountId;
            // Same discard rules as PollRequest, for the achievements slot.
            if (_achievementService != Cloud || !IsOpen || _review != null || string.IsNullOrEmpty(accountId))
            {
                if (!string.IsNullOrEmpty(accountId)) _achievements.Remove(accountId);
                return;
            }

            bool finished = task.Status == TaskStatus.RanToCompletion;
            var load = TourLoad<AchievementList>.From(finished ? task.Result : default(CloudValue<AchievementList>), finished);
            if (load.SignInEnded) seat.Session.Forget();
            if (!seat.IsSignedIn)
            {
                _achievements.Remove(accountId);
            }
            else
            {
                _achievements[accountId] = load;
                // A loaded list also updates the remembered look in settings, using an empty
                // Locker when the list carries none.
                if (load.IsLoaded && load.Value != null) RememberLocker(accountId, load.Value.locker ?? new Locker());
            }
            Render();
        }

        private void Reload()
        {
            if (!IsOpen) return;
            if (_review == null)
            {
                var players = Players;
                var seat = SeatOf(players[Mathf.Clamp(_chip, 0, players.Count - 1)]);
                if (seat != null && !string.IsNullOrEmpty(seat.AccountId))
                {
                    // An entry whose request is still in flight is kept, because removing its
                    // Loading marker would let a duplicate request start on the next frame.
                    // Otherwise the entry goes and SendForChip fetches it again.
                    if (seat != _requestSeat) _loads.Remove(seat.AccountId);
                    if (seat != _achievementSeat) _achievements.Remove(seat.AccountId);
                }
                _saveNote = null;
                SendForChip();
            }
            // In a review nothing is refetched. Only the screen is redrawn.
            Render();
        }

        // ---------------------------------------------------------------- saving

        private static string SlotOf(Locker locker, CosmeticKind kind)
        {
            // Unset slots read as empty strings, matching how Equip stores a default choice. Any
            // kind besides ball, tracer and bag reads the title slot.
            switch (kind)
            {
                case CosmeticKind.Ball: return locker.ball ?? string.Empty;
                case CosmeticKind.Tracer: return locker.tracer ?? string.Empty;
                case CosmeticKind.Bag: return locker.bag ?? string.Empty;
                default: return locker.title ?? string.Empty;
            }
        }

        private void Equip(CosmeticKind kind, string id)
        {
            // Only one save at a time, only in the live locker view. Clicks while a save is
            // pending are ignored, not queued.
            if (!IsOpen || !_locker || _saving != null || _review != null) return;
            var players = Players;
            var seat = SeatOf(players[Mathf.Clamp(_chip, 0, players.Count - 1)]);
            // The current locker comes from the loaded achievement list. While that is not loaded,
            // the list is null and nothing is saved.
            var list = AchievementsFor(seat).Value;
            var cloud = Cloud;
            if (seat == null || list == null || cloud == null) return;

            var current = list.locker ?? new Locker();
            // A copy is edited, so the cached list changes only when PollSave gets the server's
            // answer.
            var wanted = new Locker { ball = current.ball, tracer = current.tracer, bag = current.bag, title = current.title };
            // A default cosmetic is stored as an empty slot. E.g. picking the default ball sets
            // ball to "", and a null id does the same.
            string value = CosmeticCatalog.IsDefault(id) ? string.Empty : id ?? string.Empty;
            switch (kind)
            {
                case CosmeticKind.Ball: wanted.ball = value; break;
                case CosmeticKind.Tracer: wanted.tracer = value; break;
                case CosmeticKind.Bag: wanted.bag = value; break;
                default: wanted.title = value; break;
            }
            // Nothing is sent when the choice equals what she already wears, with null slots
            // compared as empty. E.g. ball null plus a click on the default ball gives "" == ""
            // and returns.
            if (wanted.ball == (current.ball ?? string.Empty)
                && wanted.tracer == (current.tracer ?? string.Empty)
                && wanted.bag == (current.bag ?? string.Empty)
                && wanted.title == (current.title ?? string.Empty))
                return;

            var task = cloud.SaveLockerAsync(seat, wanted, CancellationToken.None);
            if (task == null) return;
            _saving = task;
            _savingService = cloud;
            _savingSeat = seat;
            _saveNote = "Saving…";
            _saveGood = null;
            // The grid key includes whether a save is pending, so this Render rebuilds the grid
            // with the "Saving…" footnote.
            Render();
        }

        private void PollSave()
        {
            if (_saving == null || !_saving.IsCompleted) return;
            var task = _saving;
            var seat = _savingSeat;
            _saving = null;
            _savingSeat = null;
            // A result from a replaced service, or one with no seat, is dropped without touching
            // the note or the caches.
            if (_savingService != Cloud || seat == null) return;

            bool finished = task.Status == TaskStatus.RanToCompletion;
            // On success, the locker the server sent back replaces the cached one, so the grid
            // shows what was stored rather than what was asked for.
            if (finished && task.Result.Ok)
            {
                var saved = task.Result.Value ?? new Locker();
                TourLoad<AchievementList> load;
                // A null account id is looked up as an empty string, which was never stored, so
                // only the settings copy is updated.
                if (_achievements.TryGetValue(seat.AccountId ?? string.Empty, out load) && load.IsLoaded && load.Value != null)
                    load.Value.locker = saved;
                RememberLocker(seat.AccountId, saved);
                _saveNote = "Your locker is saved. You'll see it on your next shot.";
                _saveGood = true;
            }
            else
            {
                // Any failure, including a faulted task, goes through TourLoad.From for its error
                // code and message. The refusal text becomes the footnote.
                var outcome = TourLoad<Locker>.From(finished ? task.Result : default(CloudValue<Locker>), finished);
                if (outcome.SignInEnded) seat.Session.Forget();
                _saveNote = TourWeekText.Refusal(outcome.ErrorCode, outcome.ErrorMessage);
                _saveGood = false;
            }
            Render();
        }

        private void RememberLocker(string accountId, Locker locker)
        {
            // Reviews never write settings. A clone is changed and applied only when
            // CosmeticLook.Remember reports a change, so an unchanged look does not re-apply
            // settings.
            if (App == null || App.Settings == null || _review != null) return;
            var settings = App.Settings.Clone();
            if (!CosmeticLook.Remember(settings, accountId, locker)) return;
            App.ApplySettings(settings);
            // The menu's draft settings, when present, get the same change so both copies agree.
            if (Menu.Draft != null) CosmeticLook.Remember(Menu.Draft, accountId, locker);
        }

        // ---------------------------------------------------------------- rendering

        private void Render()
        {
            if (_overlay == null || !IsOpen) return;
            var footer = FooterStops();
            // Focus is captured before anything is rebuilt. Chips and cards may be replaced below,
            // and the old stop or card key is needed to restore it.
            var before = FocusedStop(footer);
            var beforeItem = FocusedItem();
            var players = Players;
            // Clamped here as well, because the player list may have shrunk since the chip was
            // chosen.
            _chip = Mathf.Clamp(_chip, 0, players.Count - 1);
            RenderChips(players);
            var player = players[_chip];

            bool signedIn;
            string displayName;
            TourLoad<AwardList> load;
            TourLoad<AchievementList> achievements;
            if (_review != null)
            {
                // Review data is read per chip from the scene's lists. At returns the default
                // value for a short or missing list, e.g. false for SignedIn.
                signedIn = At<bool>(_review.SignedIn, _chip);
                displayName = At<string>(_review.DisplayNames, _chip);
                var awards = At<AwardList>(_review.Awards, _chip);
                load = awards != null ? TourLoad<AwardList>.Loaded(awards) : TourLoad<AwardList>.NotLoaded;
                var earned = At<AchievementList>(_review.Achievements, _chip);
                // Missing review achievements count as a "not_found" failure. The trophy case
                // hides that case's failure line, and the locker shows its "no locker here yet"
                // text.
                achievements = earned != null
                    ? TourLoad<AchievementList>.Loaded(earned)
                    : TourLoad<AchievementList>.Failed("not_found", string.Empty);
            }
            else
            {
                var seat = SeatOf(player);
                signedIn = seat != null;
                displayName = seat?.DisplayName;
                load = LoadFor(seat);
                achievements = AchievementsFor(seat);
            }

            // A player without an account id is a guest, whatever the seat says.
            bool guest = player == null || string.IsNullOrWhiteSpace(player.accountId);
            // The name shown prefers the seat's display name, then the profile's account name,
            // then its player name, each trimmed. Null when all three are blank.
            string account = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim()
                : player != null && !string.IsNullOrWhiteSpace(player.accountName) ? player.accountName.Trim()
                : player != null && !string.IsNullOrWhiteSpace(player.name) ? player.name.Trim()
                : null;

            if (_title != null) _title.text = _locker ? "LOCKER" : "TROPHY CASE";
            if (_switch != null) _switch.text = _locker ? "TROPHY CASE" : "LOCKER";

            if (_locker) RenderLocker(player, guest, signedIn, account, achievements);
            else RenderTrophies(player, guest, signedIn, account, load, achievements);

            // Refresh is offered only for a signed-in, non-guest account whose loads have not
            // reported the sign-in ending.
            SetVisible(_refresh, signedIn && !guest && !load.SignInEnded && !achievements.SignInEnded);

            // In the locker, a focused card is restored by its key. Otherwise chip and footer
            // focus is restored by stop.
            if (beforeItem != null && _locker)
            {
                KeepItemFocus(beforeItem);
                return;
            }
            KeepFocus(before);
        }

        private void RenderChips(IReadOnlyList<PlayerProfile> players)
        {
            if (_players == null) return;
            var labels = new string[players.Count];
            for (int i = 0; i < players.Count; i++) labels[i] = RoundHistoryText.ChipLabel(players[i], i);
            string shown = string.Join("\n", labels);
            // Buttons are recreated only when a label or the count changes. The selected style is
            // updated on every call.
            if (shown != _chipsShown || _chipButtons.Count != players.Count)
            {
                _chipsShown = shown;
                _players.Clear();
                _chipButtons.Clear();
                for (int i = 0; i < labels.Length; i++)
                {
                    // A per-iteration copy, so each chip's click selects its own index rather than
                    // the loop's final value.
                    int slot = i;
                    var chip = new Button(() => SelectChip(slot)) { text = labels[i], enableRichText = false };
                    chip.AddToClassList("type-button");
                    chip.AddToClassList("stats-filter");
                    _players.Add(chip);
                    _chipButtons.Add(chip);
                }
            }
            for (int i = 0; i < _chipButtons.Count; i++) Select(_chipButtons[i], i == _chip);
        }

        private void RenderTrophies(PlayerProfile player, bool guest, bool signedIn, string account,
            TourLoad<AwardList> load, TourLoad<AchievementList> achievements)
        {
            string title;
            string text;
            string note = string.Empty;
            var awards = load.IsLoaded ? load.Value : null;
            var earned = achievements.IsLoaded ? achievements.Value : null;
            bool hasAchievements = earned != null && earned.achievements != null && earned.achievements.Count > 0;
            bool hasAwards = awards != null && awards.awards != null && awards.awards.Count > 0;
            // Achievements not yet requested count as pending, just like ones being loaded.
            bool achievementsPending = achievements.State == TourLoadState.Loading || achievements.State == TourLoadState.NotLoaded;
            bool showing = false;

            if (guest)
            {
                title = "NOTHING IS KEPT FOR GUESTS";
                text = TourWeekText.GuestNote(player);
            }
            else if (!signedIn || load.SignInEnded || achievements.SignInEnded)
            {
                title = RoundHistoryText.Named(account).ToUpperInvariant() + " IS NOT SIGNED IN";
                text = TourWeekText.NotSignedInNote(account);
            }
            else if (load.State == TourLoadState.Failed)
            {
                title = load.ErrorCode == "unreachable" ? "CAN'T REACH THE CLOUD" : "COULDN'T FETCH AWARDS";
                text = TourWeekText.Refusal(load.ErrorCode, load.ErrorMessage);
            }
            else if (!load.IsLoaded || (!hasAwards && achievementsPending))
            {
                title = "FETCHING AWARDS…";
                text = string.Empty;
            }
            else
            {
                // The wider separator is applied to the season line before it goes into the note
                // label.
                note = AwardText.SeasonLine(awards).Replace(" · ", "   ·   ");
                showing = hasAwards || hasAchievements;
                title = showing ? string.Empty : "NO AWARDS YET";
                text = showing ? string.Empty : "Play a Tour Week round: the first one earns a trophy.";
            }

            if (_note != null) _note.text = note;
            SetVisible(_empty, !showing);
            SetVisible(_grid, showing);
            if (_emptyTitle != null) _emptyTitle.text = title;
            if (_emptyText != null) _emptyText.text = text;
            SetVisible(_emptyText, text.Length > 0);

            // A failed achievements load is listed in the grid only when awards are being shown,
            // no achievements exist, and the code is not "not_found".
            RenderTrophyGrid(showing ? awards : null, showing ? earned : null,
                showing && !hasAchievements && achievements.State == TourLoadState.Failed && achievements.ErrorCode != "not_found");

            // The footnote names achievements only when there are any.
            string kept = hasAchievements
                ? "'s achievements and awards are kept in the cloud."
                : "'s awards are kept in the cloud.";
            SetNote(_footnote, showing ? RoundHistoryText.Named(account) + kept : string.Empty, null);
            SetVisible(_switch, !guest);
        }

        private void RenderTrophyGrid(AwardList awards, AchievementList earned, bool achievementsFailed)
        {
            if (_grid == null) return;
            // The key uses object identity, not contents. A re-render with the same loaded objects
            // keeps the grid, while a reload's new list objects rebuild it.
            string key = "trophies|" + Identity(awards) + "|" + Identity(earned) + "|" + achievementsFailed;
            if (key == _gridShown) return;
            _gridShown = key;
            _grid.Clear();
            _items.Clear();

            bool hasAchievements = earned != null && earned.achievements != null && earned.achievements.Count > 0;
            if (hasAchievements)
            {
                _grid.Add(SectionTitle(AchievementUiText.Heading(earned)
                    + (earned.counting ? string.Empty : "   ·   THE FULL GAME EARNS THEM")));
                // Distances on achievement cards follow the meters setting. Missing settings fall
                // back to the non-meter form.
                bool meters = App != null && App.Settings != null && App.Settings.units == DistanceUnit.Meters;
                foreach (var view in earned.achievements)
                {
                    if (view != null) _grid.Add(AchievementCardFor(view, earned.season, meters));
                }
            }
            else if (achievementsFailed)
            {
                _grid.Add(SectionTitle("ACHIEVEMENTS   ·   COULDN'T FETCH THEM. TRY REFRESH."));
            }

            // With no award list, the grid holds only the achievements part.
            if (awards == null || awards.awards == null) return;
            // The awards heading appears only under an achievements section or its failure line.
            // Alone, awards need no heading. An empty list gets the "play a round" line in its
            // heading.
            if (hasAchievements || achievementsFailed)
            {
                _grid.Add(SectionTitle(awards.awards.Count > 0
                    ? "AWARDS"
                    : "AWARDS   ·   " + "Play a Tour Week round: the first one earns a trophy.".ToUpperInvariant()));
            }

            // A review passes its own zone to the card text, and a live account passes null.
            var zone = _review?.Zone;
            foreach (var award in awards.awards)
            {
                if (award == null) continue;
                var card = TourWeekText.Card(award, zone);
                // Cards ignore the pointer, so clicks and focus pass to the scroll view and the
                // buttons.
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.AddToClassList("awards-card");
                string tier = TourWeekText.MedalTier(award.kind);
                if (tier != null) box.AddToClassList(tier);

                var head = new VisualElement { pickingMode = PickingMode.Ignore };
                head.AddToClassList("awards-card-head");
                head.Add(CardLine(TourWeekText.Medal(award.kind), "awards-medal"));
                head.Add(CardLine(card.Title, "awards-card-title"));
                box.Add(head);
                box.Add(CardLine(card.Detail, "awards-card-detail"));
                if (card.Event.Length > 0) box.Add(CardLine(card.Event, "awards-card-event"));
                if (card.Date.Length > 0) box.Add(CardLine(card.Date, "awards-card-date"));
                _grid.Add(box);
            }
        }

        private VisualElement AchievementCardFor(AchievementView view, int season, bool meters)
        {
            var card = AchievementUiText.Card(view, season, meters, _review?.Zone);
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("awards-card");
            box.AddToClassList("achievement-card");
            box.AddToClassList(card.Earned ? "achievement-card--earned" : "achievement-card--locked");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("awards-card-head");
            var badge = new VisualElement { pickingMode = PickingMode.Ignore };
            badge.AddToClassList("achievement-badge");
            AchievementArt.DrawBadge(badge, AchievementRules.IconOf(view.icon), card.Earned);
            head.Add(badge);
            head.Add(CardLine(card.Name, "awards-card-title"));
            box.Add(head);
            box.Add(CardLine(card.Description, "achievement-card-text"));

            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("achievement-bar");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("achievement-bar-fill");
            // Progress is clamped to 0..1 before scaling, e.g. 1.3 fills 100% and -0.2 fills 0%.
            fill.style.width = Length.Percent((float)(Math.Max(0d, Math.Min(1d, card.Fill)) * 100d));
            bar.Add(fill);
            box.Add(bar);

            box.Add(CardLine(card.Standing, "achievement-card-standing"));
            if (card.Reward.Length > 0) box.Add(CardLine(card.Reward, "achievement-card-reward"));
            // Retired achievements still show, with a line saying they are no longer earned.
            if (card.Retired) box.Add(CardLine("RETIRED   ·   NO LONGER EARNED", "awards-card-event"));
            box.Add(CardLine(card.Date, "awards-card-date"));
            return box;
        }

        private void RenderLocker(PlayerProfile player, bool guest, bool signedIn, string account,
            TourLoad<AchievementList> achievements)
        {
            string title = string.Empty;
            string text = string.Empty;
            string note = string.Empty;
            var list = achievements.IsLoaded ? achievements.Value : null;
            bool showing = false;

            if (guest)
            {
                title = "NOTHING IS KEPT FOR GUESTS";
                // The guest text names the profile when it has a name, else "This player".
                text = (player != null && !string.IsNullOrWhiteSpace(player.name) ? player.name.Trim() : "This player")
                    + " is playing as a guest, so there's no locker. Sign in on the PLAYERS screen to use one.";
            }
            else if (!signedIn || achievements.SignInEnded)
            {
                title = RoundHistoryText.Named(account).ToUpperInvariant() + " IS NOT SIGNED IN";
                text = "Sign in again on the PLAYERS screen to open " + RoundHistoryText.Named(account) + "'s locker.";
            }
            else if (achievements.State == TourLoadState.Failed)
            {
                // "not_found" means the cloud has no achievements or lockers at all. It gets its
                // own title instead of a refusal message.
                bool missing = achievements.ErrorCode == "not_found";
                title = achievements.ErrorCode == "unreachable" ? "CAN'T REACH THE CLOUD"
                    : missing ? "NO LOCKER HERE YET" : "COULDN'T OPEN THE LOCKER";
                text = missing
                    ? "This cloud doesn't have achievements or lockers yet."
                    : TourWeekText.Refusal(achievements.ErrorCode, achievements.ErrorMessage);
            }
            else if (!achievements.IsLoaded || list == null)
            {
                title = "OPENING THE LOCKER…";
            }
            else
            {
                showing = true;
                note = AchievementUiText.LockerNote(list);
            }

            if (_note != null) _note.text = note;
            SetVisible(_empty, !showing);
            SetVisible(_grid, showing);
            if (_emptyTitle != null) _emptyTitle.text = title;
            if (_emptyText != null) _emptyText.text = text;
            SetVisible(_emptyText, text.Length > 0);

            // A null list clears the grid, so the empty state is the only thing visible.
            RenderLockerGrid(showing ? list : null);

            // A save note takes over the footnote whenever one is set, even while the empty state
            // shows.
            if (!string.IsNullOrEmpty(_saveNote)) SetNote(_footnote, _saveNote, _saveGood);
            else SetNote(_footnote, showing ? RoundHistoryText.Named(account) + "'s locker is kept in the cloud." : string.Empty, null);
            SetVisible(_switch, !guest);
        }

        private void RenderLockerGrid(AchievementList list)
        {
            if (_grid == null) return;
            var slots = (list != null ? list.locker : null) ?? new Locker();
            // Besides the list's identity, the key holds each slot and whether a save is pending.
            // Equipping, saving and its answer each rebuild the grid even when the list object
            // stays the same.
            string key = "locker|" + Identity(list) + "|" + slots.ball + "|" + slots.tracer + "|" + slots.bag
                + "|" + slots.title + "|" + (_saving != null);
            if (key == _gridShown) return;
            _gridShown = key;
            _grid.Clear();
            _items.Clear();
            // The key is recorded even for an empty grid, so repeated renders without a list do
            // not clear it again.
            if (list == null) return;

            var earnedBy = AchievementUiText.EarnedBy(list);
            // Counts sections in s_kinds order and becomes each card's Group.
            int group = 0;
            foreach (var kind in s_kinds)
            {
                string slot = SlotOf(slots, kind);
                var cards = new List<VisualElement>();
                string wearing = string.Empty;
                if (kind == CosmeticKind.Title)
                {
                    // The title section always starts with an unlocked "NO TITLE" card, which is
                    // in use when the title slot is empty.
                    cards.Add(Item(kind, string.Empty, "NO TITLE", null, true, slot.Length == 0, null, group, true));
                    if (slot.Length == 0) wearing = "NONE";
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var view in list.achievements ?? new List<AchievementView>())
                    {
                        // Skipped: null entries, rewards that are not titles, titles without text,
                        // and any reward already listed. The first achievement granting a title
                        // wins.
                        if (view == null || !CosmeticCatalog.IsTitle(view.reward)
                            || string.IsNullOrWhiteSpace(view.rewardTitle) || !seen.Add(view.reward))
                            continue;
                        bool unlocked = CosmeticCatalog.MayUse(view.reward, list.unlocked);
                        // A locked title from a retired achievement is hidden, since it can no
                        // longer be earned. A locked, current one shows disabled with its
                        // achievement's name.
                        if (!unlocked && view.retired) continue;
                        bool inUse = slot == view.reward;
                        string name = view.rewardTitle.Trim().ToUpperInvariant();
                        if (inUse) wearing = name;
                        cards.Add(Item(kind, view.reward, name, null, unlocked, inUse,
                            (view.name ?? string.Empty).Trim().ToUpperInvariant(), group, false));
                    }
                }
                else
                {
                    foreach (var cosmetic in CosmeticCatalog.OfKind(kind))
                    {
                        bool unlocked = CosmeticCatalog.MayUse(cosmetic.Id, list.unlocked);
                        string by;
                        earnedBy.TryGetValue(cosmetic.Id, out by);
                        // A locked cosmetic is listed only when some achievement earns it. Others
                        // stay out of the locker until unlocked.
                        if (!unlocked && string.IsNullOrEmpty(by)) continue;
                        // An empty slot marks the default cosmetic as worn, matching how Equip
                        // saves defaults.
                        bool inUse = slot == cosmetic.Id || (slot.Length == 0 && CosmeticCatalog.IsDefault(cosmetic.Id));
                        if (inUse) wearing = cosmetic.Name.ToUpperInvariant();
                        cards.Add(Item(kind, cosmetic.Id, cosmetic.Name.ToUpperInvariant(), cosmetic, unlocked, inUse, by, group, false));
                    }
                }
                // The section heading names what is worn. It is omitted when nothing in the
                // section matched the slot.
                _grid.Add(SectionTitle(AchievementUiText.KindHeading(kind) + (wearing.Length > 0 ? "   ·   " + wearing : string.Empty)));
                foreach (var card in cards) _grid.Add(card);
                group++;
            }
        }

        private VisualElement Item(CosmeticKind kind, string id, string name, Cosmetic cosmetic, bool unlocked,
            bool inUse, string earnedBy, int group, bool none)
        {
            // Built as a focusable button, unlike trophy cards, so clicks and keyboard focus reach
            // it.
            var button = new Button { enableRichText = false, focusable = true };
            button.AddToClassList("awards-card");
            button.AddToClassList("locker-item");
            button.EnableInClassList("locker-item--in-use", inUse);
            button.EnableInClassList("locker-item--locked", !unlocked);

            var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
            swatch.AddToClassList("locker-swatch");
            AchievementArt.DrawSwatch(swatch, kind, cosmetic, !unlocked, none);
            button.Add(swatch);
            button.Add(CardLine(name, "locker-item-name"));
            button.Add(CardLine(AchievementUiText.ItemLine(inUse, unlocked, earnedBy), "locker-item-line"));

            var item = new LockerItem { Button = button, Kind = kind, Id = id ?? string.Empty, Group = group, InUse = inUse };
            // The key is kept on the button so KeepItemFocus can find the same card after a
            // rebuild.
            button.userData = item.Key;
            if (!unlocked)
            {
                // Locked cards are disabled and left out of _items, so they cannot be clicked or
                // reached by navigation.
                button.SetEnabled(false);
                return button;
            }
            // Reads kind and id from the item so each card equips its own choice. An empty id
            // equips "none" for titles.
            button.clicked += () => Equip(item.Kind, item.Id);
            _items.Add(item);
            return button;
        }

        private static Label SectionTitle(string text)
        {
            // Section titles ignore the pointer and take no focus. Navigation moves between the
            // cards under them.
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("awards-section-title");
            return label;
        }

        private static Label CardLine(string text, string className)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList(className);
            return label;
        }

        private static string Identity(object shown)
        {
            // Uses the runtime's identity hash, so equal-looking lists loaded separately give
            // different keys. Null gives "-".
            return shown != null ? RuntimeHelpers.GetHashCode(shown).ToString(CultureInfo.InvariantCulture) : "-";
        }

        private static T At<T>(IReadOnlyList<T> list, int index)
        {
            // Returns the type's default for a null list or an index out of range, instead of
            // throwing.
            if (list == null || index < 0 || index >= list.Count) return default(T);
            return list[index];
        }

        // ---------------------------------------------------------------- focus

        private List<Button> FooterStops()
        {
            // Footer order is close, switch, refresh. Hidden or disabled buttons are left out, so
            // a footer index can point at a different button once refresh is hidden.
            var stops = new List<Button>(3);
            foreach (var button in new[] { _close, _switch, _refresh })
            {
                if (button != null && button.style.display != DisplayStyle.None && button.enabledInHierarchy) stops.Add(button);
            }
            return stops;
        }

        private RoundsStop FocusedStop(List<Button> footer)
        {
            var focused = _overlay?.panel?.focusController?.focusedElement as VisualElement;
            if (focused == null || !_overlay.Contains(focused)) return RoundsStop.Nowhere;
            // Focus on a child of a button counts as focus on that button. Locker cards match
            // neither list and give Nowhere.
            var button = focused as Button ?? focused.GetFirstAncestorOfType<Button>();
            int index;
            if ((index = _chipButtons.IndexOf(button)) >= 0) return RoundsStop.Chip(index);
            if ((index = footer.IndexOf(button)) >= 0) return RoundsStop.Footer(index);
            return RoundsStop.Nowhere;
        }

        private void FocusStop(RoundsStop stop, List<Button> footer)
        {
            Button target = null;
            switch (stop.Zone)
            {
                case RoundsZone.Chips:
                    // An index past the end focuses nothing, e.g. a footer index kept from before
                    // refresh was hidden.
                    target = stop.Index < _chipButtons.Count ? _chipButtons[stop.Index] : null;
                    break;
                case RoundsZone.Footer:
                    target = stop.Index < footer.Count ? footer[stop.Index] : null;
                    break;
            }
            if (target != null) target.Focus();
        }

        private void FocusFirst()
        {
            if (!IsOpen) return;
            var footer = FooterStops();
            // Acts only when nothing in the overlay holds focus, so a choice made in the first 50
            // ms is kept.
            if (FocusedStop(footer).Zone == RoundsZone.None && FocusedItem() == null)
                FocusStop(RoundHistoryNav.First(_chipButtons.Count, 0, footer.Count, _chip), footer);
        }

        private void KeepFocus(RoundsStop before)
        {
            // Nothing is restored when focus was outside the overlay before the render.
            if (before.Zone == RoundsZone.None) return;
            var focused = _overlay.panel?.focusController?.focusedElement as VisualElement;
            // If the focused element is still attached, inside the overlay and displayed, the
            // render did not disturb it.
            if (focused != null && focused.panel != null && _overlay.Contains(focused) && focused.style.display != DisplayStyle.None)
                return;
            var footer = FooterStops();
            // Otherwise RoundHistoryNav picks a replacement stop from the old one and the current
            // counts.
            FocusStop(RoundHistoryNav.Fallback(before, _chipButtons.Count, 0, footer.Count, _chip), footer);
        }

        private VisualElement FocusedItem()
        {
            var focused = _overlay?.panel?.focusController?.focusedElement as VisualElement;
            if (focused == null || !_overlay.Contains(focused)) return null;
            var button = focused as Button ?? focused.GetFirstAncestorOfType<Button>();
            if (button == null || !button.ClassListContains("locker-item")) return null;
            return button;
        }

        /// <summary>After a rebuild, puts focus back on the card with the same key, else on the first section.</summary>
        private void KeepItemFocus(VisualElement before)
        {
            // A card that survived the render keeps focus as it is.
            if (before.panel != null && _overlay.Contains(before)) return;
            var key = before.userData as string;
            foreach (var item in _items)
            {
                if (item.Key == key)
                {
                    item.Button.Focus();
                    return;
                }
            }
            // When no rebuilt card has the old key, focus goes to group 0: its equipped card, else
            // its first one.
            FocusGroup(0);
        }

        // ---------------------------------------------------------------- locker navigation

        /// <summary>
        /// Arrow keys over the locker cards. LEFT/RIGHT move within a section; UP/DOWN move between
        /// sections, landing on the section's equipped card, else its first unlocked one; leaving the first
        /// or last section reaches the chips or the footer. Next/Previous step through every stop in order,
        /// wrapping.
        /// </summary>
        private void NavigateLocker(NavigationMoveEvent.Direction direction, List<Button> footer)
        {
            var focused = FocusedItem();
            // -1 when focus is on a chip, a footer button or nowhere.
            int cur = focused != null ? _items.FindIndex(i => i.Button == focused) : -1;
            // Group of the last card, which is the highest group present, since cards are added in
            // section order.
            int last = _items.Count > 0 ? _items[_items.Count - 1].Group : 0;

            if (direction == NavigationMoveEvent.Direction.Previous || direction == NavigationMoveEvent.Direction.Next)
            {
                StepLinear(direction == NavigationMoveEvent.Direction.Next ? 1 : -1, footer);
                return;
            }

            if (cur < 0)
            {
                // Off the cards: a chip or a footer stop. DOWN from the chips enters the first section,
                // UP from the footer the last; anything else follows the chip and footer rules.
                var stop = FocusedStop(footer);
                // Navigate calls this only with at least one card, so _items[0] exists. Its group
                // is the first section that has clickable cards.
                if (stop.Zone == RoundsZone.Chips && direction == NavigationMoveEvent.Direction.Down) { FocusGroup(_items[0].Group); return; }
                if (stop.Zone == RoundsZone.Footer && direction == NavigationMoveEvent.Direction.Up) { FocusGroup(last); return; }
                var next = RoundHistoryNav.Move(stop, direction, _chipButtons.Count, 0, footer.Count, _chip);
                if (!next.Equals(stop) || stop.Zone == RoundsZone.None) FocusStop(next, footer);
                return;
            }

            var item = _items[cur];
            switch (direction)
            {
                case NavigationMoveEvent.Direction.Left:
                    // LEFT and RIGHT stop at the section's edge instead of wrapping into the
                    // neighbour section.
                    if (cur > 0 && _items[cur - 1].Group == item.Group) _items[cur - 1].Button.Focus();
                    break;
                case NavigationMoveEvent.Direction.Right:
                    if (cur < _items.Count - 1 && _items[cur + 1].Group == item.Group) _items[cur + 1].Button.Focus();
                    break;
                case NavigationMoveEvent.Direction.Up:
                    // UP from the first section goes to the selected chip, or nowhere when there
                    // are no chips.
                    if (item.Group > _items[0].Group) FocusGroup(PreviousGroup(item.Group));
                    else FocusStop(_chipButtons.Count > 0 ? RoundsStop.Chip(_chip) : RoundsStop.Nowhere, footer);
                    break;
                case NavigationMoveEvent.Direction.Down:
                    if (item.Group < last) FocusGroup(NextGroup(item.Group));
                    else if (footer.Count > 0) FocusStop(RoundsStop.Footer(footer.Count - 1), footer);
                    break;
            }
        }

        /// <summary>Chips, cards and footer as one ring in order, wrapping.</summary>
        private void StepLinear(int by, List<Button> footer)
        {
            // The ring order is chips, then cards in grid order, then footer. Locked cards are
            // absent.
            var stops = new List<Button>(_chipButtons);
            foreach (var item in _items) stops.Add(item.Button);
            stops.AddRange(footer);
            if (stops.Count == 0) return;
            var focused = _overlay?.panel?.focusController?.focusedElement as VisualElement;
            var fb = focused as Button ?? focused?.GetFirstAncestorOfType<Button>();
            int index = fb != null ? stops.IndexOf(fb) : -1;
            // The index wraps both ways. E.g. 5 stops, at index 0 stepping -1 gives ((-1 % 5) + 5)
            // % 5 = 4. Nothing focused starts at index 0.
            int target = index < 0 ? 0 : (((index + by) % stops.Count) + stops.Count) % stops.Count;
            stops[target].Focus();
        }

        private void FocusGroup(int group)
        {
            LockerItem first = null;
            foreach (var item in _items)
            {
                if (item.Group != group) continue;
                // The equipped card wins as soon as it is met. Otherwise the first card seen in
                // the group is used.
                if (item.InUse) { item.Button.Focus(); return; }
                if (first == null) first = item;
            }
            // A group with no cards focuses nothing.
            if (first != null) first.Button.Focus();
        }

        private int PreviousGroup(int group)
        {
            int previous = group;
            // The nearest lower group that has cards. E.g. groups 0, 2, 3 from 2 give 0, since
            // section 1 had no clickable cards. With none lower, it returns the group itself.
            foreach (var item in _items) if (item.Group < group && (previous == group || item.Group > previous)) previous = item.Group;
            return previous;
        }

        private int NextGroup(int group)
        {
            int next = group;
            // The nearest higher group that has cards, or the group itself when none is higher.
            foreach (var item in _items) if (item.Group > group && (next == group || item.Group < next)) next = item.Group;
            return next;
        }
    }
}

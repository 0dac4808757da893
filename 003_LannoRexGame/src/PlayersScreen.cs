/*
 * Edits a working copy of the saved settings, Menu.Draft, on a per-player card screen. Show clones
 * App.Settings into the draft, and every card control writes straight into the draft's
 * PlayerProfile objects; most then call ShowPlayerRows, which clears the rows and rebuilds every
 * card from the draft. An AutoSaveForm watches the section and calls SaveQuietly whenever the
 * draft differs from App.Settings; Tick drives it, and Hide and Done flush it. While _dressing
 * holds a player index, ShowPlayerRows shows the outfit editor instead of the cards, moves the
 * rows and note out of their scroll view, and opens a golfer preview; CloseOutfit and
 * PutOutfitAway undo this. Bind has to run before the rest, because Exists, IsShowing and most
 * methods depend on the fields it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>The players screen: who is playing, how each golfer looks, and the keys that pass play along.</summary>
    internal sealed class PlayersScreen : MenuPart
    {
        /// <summary>
        /// The section root that Bind finds by name. Exists and IsShowing test it for null, so it
        /// stays null until Bind has run.
        /// </summary>
        private VisualElement _players;
        /// <summary>
        /// The container that every card, or the outfit editor, is rebuilt into. While a player is
        /// dressing, SetCreatorLayout moves it out of its scroll view.
        /// </summary>
        private VisualElement _playerRows;
        private Label _playersNote;
        /// <summary>
        /// The row holding the count buttons, found as the grandparent of the first count button.
        /// It is hidden while a player is dressing.
        /// </summary>
        private VisualElement _countRow;
        /// <summary>
        /// The preview opened by ShowPreview and its UI panel in Menu.Overlay. Both exist only
        /// while a player is dressing, and ClosePreview sets both back to null.
        /// </summary>
        private GolferPreview _preview;
        private VisualElement _previewPanel;
        /// <summary>
        /// Kept across rebuilds for the same player, so the open category, slot, locks and other
        /// editor state survive each ShowPlayerRows.
        /// </summary>
        private OutfitEditSession _outfitSession;
        /// <summary>
        /// These hold where the rows and the note sat before the creator layout moved them. A
        /// non-null _rowsParent means the creator layout is in effect.
        /// </summary>
        private VisualElement _rowsParent;
        private int _rowsIndex;
        private VisualElement _noteParent;
        private int _noteIndex;
        /// <summary>
        /// The scroll view the rows normally live in. It is hidden while the creator layout is in
        /// effect and remembered so it can be shown again.
        /// </summary>
        private ScrollView _playersScroll;
        private AutoSaveForm _autoSave;
        /// <summary>
        /// Starts as an empty array, so loops over the count buttons run zero times before Bind
        /// fills it.
        /// </summary>
        private Button[] _playerCountButtons = new Button[0];
        /// <summary>
        /// -1 when nobody is dressing; otherwise the draft index of the player whose outfit is
        /// being edited.
        /// </summary>
        private int _dressing = -1;

        public PlayersScreen(PauseMenuContext menu) : base(menu) { }

        /// <summary>False until Bind has run.</summary>
        public bool Exists => _players != null;

        /// <summary>True while the players screen is up over the title screen.</summary>
        public bool IsShowing => _players != null && _players.style.display == DisplayStyle.Flex;

        /// <summary>True while a player is choosing how their golfer looks: the rest is put away meanwhile.</summary>
        public bool IsDressing => IsShowing && _dressing >= 0;

        public const string SideGamesNote =
            "Closest to the pin is played on every par 3, and long drive on the longest par 5 of each nine. Only tee shots on the green or in the fairway count. A marker shows the leader, and the round's summary names the winners.";

        /// <summary>
        /// Shown by HandicapTyped when the text left in the handicap field cannot be parsed.
        /// </summary>
        public const string HandicapHelp = "Type a handicap from 0 to 54, or one like +2.1 for a plus handicap.";

        /// <summary>Leave the players screen altogether, flushing the auto-save first.</summary>
        public void Hide()
        {
            // Flushes only when the screen is up and a save is pending, so hiding an already
            // hidden screen writes nothing.
            if (IsShowing && _autoSave != null && _autoSave.Pending) _autoSave.Flush();
            // The outfit state is torn down before the section is hidden, so no preview panel or
            // moved rows are left behind.
            PutOutfitAway();
            if (_players != null) _players.style.display = DisplayStyle.None;
        }

        /// <summary>Leaves the outfit choice behind: the card it was shown on may have gone (a round begun, a player removed),
        /// and the golfer shows its saved clothes again.</summary>
        public void PutOutfitAway()
        {
            // Each step checks its own state, so calling this when nothing is being dressed
            // changes nothing visible.
            _dressing = -1;
            _outfitSession = null;
            SetCreatorLayout(false);
            Menu.Overlay?.RemoveFromClassList("menu-overlay--creator");
            // With nothing being tried on, the avatar goes back to the outfit it has saved.
            GolferAvatar.Trying = null;
            ClosePreview();
        }

        // Preview stage.

        private void ShowPreview(GolferWardrobe wardrobe, GolferOutfit outfit)
        {
            // The preview is opened once and reused for later calls. If GolferPreview.Open returns
            // null, nothing is shown and no panel is added.
            if (_preview == null)
            {
                _preview = GolferPreview.Open(wardrobe);
                if (_preview == null) return;
            }

            // Each call replaces the outfit the preview shows, including on every rebuild while a
            // player is dressing.
            _preview.Outfit = outfit;
            // The panel is added to the overlay only once; with no overlay, the preview runs
            // without a panel.
            if (_previewPanel == null && Menu.Overlay != null)
            {
                _previewPanel = OutfitEditor.Preview(_preview);
                Menu.Overlay.Add(_previewPanel);
            }
        }

        private void ClosePreview()
        {
            // Calling this with nothing open leaves every field null and touches nothing else.
            if (_preview != null) _preview.Close();
            _preview = null;
            _previewPanel?.RemoveFromHierarchy();
            _previewPanel = null;
        }

        // Creator layout.

        private void SetCreatorLayout(bool open)
        {
            // The _rowsParent null check makes opening happen only once. Repeated true calls from
            // each rebuild leave the layout as it is.
            if (open && _rowsParent == null && _playerRows != null)
            {
                _playersScroll = _playerRows.GetFirstAncestorOfType<ScrollView>();
                // With no ScrollView ancestor, the layout is left alone and _rowsParent stays
                // null, so a later close does nothing.
                if (_playersScroll == null) return;

                // The parent and index are recorded before the move, because Insert takes an
                // element out of its current parent.
                _rowsParent = _playerRows.parent;
                _rowsIndex = _rowsParent.IndexOf(_playerRows);
                _noteParent = _playersNote.parent;
                _noteIndex = _noteParent.IndexOf(_playersNote);

                // The rows go in at index 0 and the note at 1 of the section, so both sit at the
                // top while the scroll view is hidden.
                _players.Insert(0, _playerRows);
                _players.Insert(1, _playersNote);
                _playersScroll.style.display = DisplayStyle.None;
            }
            else if (!open && _rowsParent != null)
            {
                // The saved index is clamped to the parent's current child count. For example, a
                // remembered index of 3 in a parent that now has 2 children inserts at 2, the end.
                _rowsParent.Insert(Mathf.Min(_rowsIndex, _rowsParent.childCount), _playerRows);
                _noteParent.Insert(Mathf.Min(_noteIndex, _noteParent.childCount), _playersNote);
                _playersScroll.style.display = DisplayStyle.Flex;
                // Clearing these marks the layout as restored, so the next close call falls
                // through both branches.
                _rowsParent = _noteParent = null;
                _playersScroll = null;
            }
        }

        /// <summary>
        /// Back is also reached through Done, so DONE inside the outfit editor returns to the cards
        /// rather than to the menu.
        /// </summary>
        public void Back()
        {
            // The outfit screen comes back to the players screen; the players screen comes back to the menu.
            if (_dressing >= 0) { CloseOutfit(); return; }
            Menu.ShowMain();
        }

        /// <summary>
        /// Every element is looked up by name, and any of them may come back null. The code after
        /// this checks for null before using each one, except the note, which SetCreatorLayout uses
        /// once the rows exist.
        /// </summary>
        public void Bind(VisualElement root)
        {
            _players = root.Q<VisualElement>("menu-players-section");
            _playerRows = root.Q<VisualElement>("players-rows");
            _playersNote = root.Q<Label>("players-note");
            _playerCountButtons = new[]
            {
                root.Q<Button>("players-1"), root.Q<Button>("players-2"),
                root.Q<Button>("players-3"), root.Q<Button>("players-4"),
            };
            // Takes the grandparent of the first count button, or null when that button is
            // missing.
            _countRow = _playerCountButtons[0] != null ? _playerCountButtons[0].parent?.parent : null;
            // The section's own back button is hidden, and the save button becomes DONE, which
            // flushes the auto-save and steps back.
            SetVisible(root.Q<Button>("players-back"), false);
            var save = root.Q<Button>("players-save");
            if (save != null) save.text = "DONE";

            Bind(save, Done);
            _players?.AddToClassList("menu-cards");
            // The first delegate tells the form there is something worth saving: the screen is up,
            // a draft exists, and it differs from App.Settings. The second delegate is the save
            // itself.
            _autoSave = new AutoSaveForm(
                () => IsShowing && Menu.Draft != null && App != null && SettingsScreen.DraftDiffers(Menu.Draft, App.Settings),
                SaveQuietly);
            _autoSave.Watch(_players);

            // count is a fresh local in each iteration, so each button's lambda keeps its own
            // value. Button 0 sets one player, and button 3 sets four.
            for (var player = 0; player < _playerCountButtons.Length; player++)
            {
                var count = player + 1;
                Bind(_playerCountButtons[player], () => SetPlayerCount(count));
            }
        }

        public void Show()
        {
            // Before the menu is bound or settings exist, Show changes nothing, not even
            // visibility.
            if (!Menu.Bound || App == null || App.Settings == null || _players == null) return;

            // Each visit starts again from what has been saved.
            Menu.Draft = App.Settings.Clone();
            // The clone is sanitized before any card reads it.
            Menu.Draft.Sanitize();
            _dressing = -1;
            SetNote(TurnsNote(KeyCaps.Now(GameAction.NextPlayer)));
            ShowPlayerRows();
            Menu.Gate.Cancel();
            // The name and handicap fields set this flag on focus. It is cleared here because a
            // field that had focus may have been torn down without a focus-out.
            GameInput.TextEntryActive = false;

            // The other sections are hidden before this one is shown, so only one is up at a time.
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Account.Hide();
            _players.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Grows or shrinks the draft to count players, after clamping count to 1–4, then rebuilds
        /// the cards.
        /// </summary>
        public void SetPlayerCount(int count)
        {
            var draft = Menu.Draft;
            if (draft == null) return;
            count = Mathf.Clamp(count, 1, 4);
            // A format that does not allow the new count falls back to stroke play before any
            // player is added or removed.
            if (!RoundFormats.Allows(draft.roundFormat, count)) draft.roundFormat = RoundFormat.StrokePlay;
            while (draft.players.Count > count) draft.players.RemoveAt(draft.players.Count - 1);
            // Players are removed from the end. Each new one is named by its 1-based seat and
            // copies the tees of the player before it. For example, going from 1 to 3 players adds
            // "Player 2" and then "Player 3", both on the first player's tees.
            while (draft.players.Count < count)
            {
                draft.players.Add(new PlayerProfile
                {
                    name = "Player " + (draft.players.Count + 1),
                    tees = draft.players[draft.players.Count - 1].tees,
                });
            }
            ShowPlayerRows();
        }

        /// <summary>
        /// The sentence about the next-player key is included only when a key name is given, so an
        /// unbound action leaves it out.
        /// </summary>
        public static string TurnsNote(string nextPlayerKey) =>
            "LOCAL MULTIPLAYER · No internet or account needed. Each player's profile and stats are kept on this computer. " +
            "On a course, everyone tees off in honour order, then whoever is farthest from the hole plays. " +
            "Choose shots per turn below for the range and skill games." +
            (string.IsNullOrEmpty(nextPlayerKey) ? string.Empty : " On the range, " + nextPlayerKey + " hands the mat to the next player early.") +
            " Computer players play on courses only.";

        /// <summary>
        /// As in TurnsNote, the hint about picking another ball appears only when the key has a
        /// name.
        /// </summary>
        public static string ScrambleNote(string anotherBallKey) =>
            "Scramble · 2–4 players play as one team. Everyone plays each shot from the team's ball; then the team plays on from the best one" +
            (string.IsNullOrEmpty(anotherBallKey) ? string.Empty : " (" + anotherBallKey + " picks another)") + " until it is in. " +
            "The team shares one score, which is not saved as anybody's own round.";

        /// <summary>
        /// Any format not listed here, stroke play included, gets the stroke play text.
        /// </summary>
        internal static string FormatNote(RoundFormat format) => format switch
        {
            RoundFormat.Stableford =>
                "Stableford · 1–4 players score points against par on every hole: 2 for a par, 3 a birdie, 4 an eagle, 1 a bogey, none worse. Most points wins.",
            RoundFormat.Skins =>
                "Skins · For 2–4 players, a unique low score wins the hole; ties carry forward. Final ties stay unclaimed.",
            RoundFormat.MatchPlay =>
                "Match play · Two players compete hole by hole: the lower score wins the hole, and a tie halves it. A player up by more than the holes left wins. Scored net, the higher handicap receives the difference in strokes; a computer's level is its handicap. A putt or a hole can be conceded from the pause menu.",
            RoundFormat.Scramble => ScrambleNote(KeyCaps.Now(GameAction.AnotherBall)),
            RoundFormat.BestBall =>
                "Best ball · 2–4 players play in two sides. Everyone plays their own ball, and each side counts its best score on every hole, as a match or by total strokes. Choose the sides below. Every player's own round is saved.",
            RoundFormat.AlternateShot =>
                "Alternate shot · Partners share one ball and take turns hitting it; one tees off on the odd holes and the other on the even holes. Two players are one team, and three or four play in two sides chosen below. The team's score is not saved as anybody's own round.",
            RoundFormat.Shamble =>
                "Shamble · 2–4 players tee off, and the team plays on from its best drive (O picks another). Then everyone plays their own ball into the hole, and the team counts its best score on every hole. Four players can be one team or two sides, chosen below. It is not saved as anybody's own round.",
            _ => "Stroke play · Every stroke counts; the lowest total wins.",
        };

        /// <summary>
        /// Rebuilds the whole screen from the draft: it highlights the count button matching the
        /// player count, then fills _playerRows with either the outfit editor or the cards.
        /// </summary>
        public void ShowPlayerRows()
        {
            var draft = Menu.Draft;
            for (var player = 0; player < _playerCountButtons.Length; player++)
                Select(_playerCountButtons[player], draft.players.Count == player + 1);
            if (_playerRows == null) return;
            // Clearing discards every control built before, so nothing from an earlier build can
            // be reused by reference.
            _playerRows.Clear();

            // The wardrobe belongs to the scene the player came from: a round begun since may have removed it, and the
            // screen then describes an outfit that cannot be dressed.
            var wardrobe = Wardrobe();
            // Dressing is dropped when its index is past the last player, as happens after the
            // count shrinks, or when no wardrobe can be found.
            if (_dressing >= draft.players.Count || wardrobe == null) _dressing = -1;
            SetVisible(_countRow, _dressing < 0);

            if (_dressing >= 0)
            {
                var player = draft.players[_dressing];

                // Trying the outfit on: the golfer on the range, and the sheet below.
                GolferAvatar.Trying = player.outfit;
                ShowPreview(wardrobe, player.outfit);
                SetCreatorLayout(true);
                Menu.Overlay?.AddToClassList("menu-overlay--creator");
                // A new session is made only when the player's outfit object is a different
                // reference from the session's, as when switching players or loading a saved
                // profile. A rebuild for the same outfit keeps its session.
                if (_outfitSession == null || !ReferenceEquals(_outfitSession.Outfit, player.outfit))
                {
                    // The new session takes over the old one's editor state: category, slot, looks
                    // view, palettes, look name and locks.
                    var old = _outfitSession;
                    _outfitSession = new OutfitEditSession(player.outfit, player.looks);
                    if (old != null)
                    {
                        _outfitSession.Category = old.Category;
                        _outfitSession.ClothingSlot = old.ClothingSlot;
                        _outfitSession.ShowingLooks = old.ShowingLooks;
                        _outfitSession.ShowPalettes = old.ShowPalettes;
                        _outfitSession.LookName = old.LookName;
                        // ToggleLock is called once for each category locked in the old session.
                        foreach (OutfitCategory category in System.Enum.GetValues(typeof(OutfitCategory)))
                            if (old.IsLocked(category)) _outfitSession.ToggleLock(category);
                    }
                }
                // The preview is given the session's OriginalOutfit to compare against.
                _preview?.SetComparison(_outfitSession.OriginalOutfit);
                // The editor's callback puts the player's outfit back on the avatar and sets the
                // live-save note. The return skips the cards entirely while dressing.
                _playerRows.Add(OutfitEditor.Build(wardrobe, _outfitSession, _preview, () =>
                {
                    GolferAvatar.Trying = player.outfit;
                    SetNote("Changes are shown live and saved as you make them. DONE goes back to the players.");
                }));
                return;
            }
            // Each rebuild of the card view tears down the dressing state. The calls are harmless
            // when it is already down, because SetCreatorLayout(false) and ClosePreview do nothing
            // then.
            GolferAvatar.Trying = null;
            _outfitSession = null;
            SetCreatorLayout(false);
            Menu.Overlay?.RemoveFromClassList("menu-overlay--creator");
            ClosePreview();

            for (var player = 0; player < draft.players.Count; player++)
                _playerRows.Add(PlayerCard(player, wardrobe));

            // The turn settings are added after all the cards, and only with two or more players.
            if (draft.players.Count >= 2)
            {
                // Shots per turn on the range and in skill games; a rotation needs two players at least.
                _playerRows.Add(TurnSetting("RANGE · SHOTS PER TURN", false));
                _playerRows.Add(TurnSetting("SKILL GAMES · SHOTS PER TURN", true));
            }
            MenuCards.Dress(_players);
        }

        /// <summary>
        /// Returns null when the scene has no GolferAvatar. ShowPlayerRows then leaves outfits out
        /// of the cards and ends any dressing.
        /// </summary>
        private static GolferWardrobe Wardrobe()
        {
            var golfer = UnityEngine.Object.FindFirstObjectByType<GolferAvatar>();
            return golfer != null ? golfer.Wardrobe : null;
        }

        /// <summary>
        /// An index outside the draft is ignored. The note is set after the rebuild, because
        /// ShowPlayerRows itself sets no note on this path.
        /// </summary>
        private void OpenOutfit(int index)
        {
            if (Menu.Draft == null || index < 0 || index >= Menu.Draft.players.Count) return;
            _dressing = index;
            ShowPlayerRows();
            SetNote("Choose how " + PlayerName(Menu.Draft.players[index], index) + "'s golfer looks. The golfer on the range wears each choice.");
        }

        /// <summary>
        /// Restores the turns note that Show sets, with the current next-player key.
        /// </summary>
        private void CloseOutfit()
        {
            _dressing = -1;
            ShowPlayerRows();
            SetNote(TurnsNote(KeyCaps.Now(GameAction.NextPlayer)));
        }

        /// <summary>
        /// A blank name falls back to the 1-based seat. For example, a blank name at index 2 gives
        /// "Player 3"; any other name is trimmed.
        /// </summary>
        private static string PlayerName(PlayerProfile player, int index) =>
            string.IsNullOrWhiteSpace(player.name) ? "Player " + (index + 1) : player.name.Trim();

        /// <summary>
        /// The card's controls capture the PlayerProfile object, not the index, and write into it
        /// directly. Controls that change a selection then call ShowPlayerRows so the highlighted
        /// choice is redrawn.
        /// </summary>
        private VisualElement PlayerCard(int index, GolferWardrobe wardrobe)
        {
            var player = Menu.Draft.players[index];
            var card = new VisualElement();
            card.AddToClassList("player-card");

            var line = new VisualElement();
            line.AddToClassList("player-line");
            var number = new Label((index + 1).ToString());
            number.AddToClassList("player-number");
            line.Add(number);
            // Typing a name writes it without a rebuild. A rebuild would clear the rows and take
            // away the field being typed in.
            var nameField = new TextField { value = player.name, maxLength = 16 };
            nameField.AddToClassList("player-name");
            nameField.RegisterValueChangedCallback(change => player.name = change.newValue);
            // New characters reach the game here, not through the action keys.
            nameField.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true, TrickleDown.NoTrickleDown);
            nameField.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false, TrickleDown.NoTrickleDown);
            line.Add(nameField);

            var dominantHand = new VisualElement();
            dominantHand.AddToClassList("setting-choice");
            // The handedness buttons follow the same pattern as every choice: set the field, then
            // rebuild to move the highlight.
            var right = Choice("RIGHT", player.handedness == Handedness.Right, () => { player.handedness = Handedness.Right; ShowPlayerRows(); });
            var left = Choice("LEFT", player.handedness == Handedness.Left, () => { player.handedness = Handedness.Left; ShowPlayerRows(); });
            dominantHand.Add(right);
            dominantHand.Add(left);
            line.Add(dominantHand);
            card.Add(line);

            // A person can be swapped for a player saved on this computer.
            if (!player.IsComputer) card.Add(LocalProfileLine(index, player));

            // The tees each player plays from.
            var tees = new VisualElement();
            tees.AddToClassList("player-line");
            var teesLabel = new Label("TEES");
            teesLabel.AddToClassList("player-tees-label");
            tees.Add(teesLabel);
            var teesChoice = new VisualElement();
            teesChoice.AddToClassList("setting-choice");
            teesChoice.AddToClassList("setting-choice--wide");
            // boxNames and boxes are parallel arrays, so TIPS stands for TeeSet.Championship.
            var boxNames = new[] { "FORWARD", "MIDDLE", "BACK", "TIPS" };
            var boxes = new[] { TeeSet.Forward, TeeSet.Middle, TeeSet.Back, TeeSet.Championship };
            for (var i = 0; i < boxes.Length; i++)
            {
                // box is copied per iteration, so each lambda sets its own tee set.
                var box = boxes[i];
                teesChoice.Add(Choice(boxNames[i], player.tees == box, () => { player.tees = box; ShowPlayerRows(); }));
            }
            tees.Add(teesChoice);
            card.Add(tees);

            // How high the ball is teed for each club; only offered for a directly connected launch monitor.
            if (!player.IsComputer && Menu.Draft.directMonitor == DirectMonitor.Mevo) card.Add(More(TeeHeightLine(player)));

            // Who plays the player's ball on a course: a person, or the computer set to a level of play.
            card.Add(More(PlayedByLine(index, player)));

            // A computer player's level is always visible, while a person's handicap and auto-putt
            // rows go behind MORE.
            if (player.IsComputer)
            {
                card.Add(LevelLine(player));
            }
            else
            {
                // The player's handicap, and how their putts are settled.
                card.Add(More(HandicapLine(player)));
                card.Add(More(AutoPuttLine(index, player)));
            }

            if (wardrobe != null) card.Add(OutfitLine(index, player, wardrobe));

            // Only people get an account row. Computers also have their account fields cleared by
            // MakeComputer.
            if (!player.IsComputer) card.Add(AccountLine(index, player));
            // DressCard runs last, so it can gather every row marked with More, including those
            // nested inside groups.
            return DressCard(index, player, card);
        }

        /// <summary>Each card's less-used rows sit out of sight until its MORE button opens them, so the card that is open is
        /// the one being changed.</summary>
        private VisualElement DressCard(int index, PlayerProfile player, VisualElement card)
        {
            // Every label with the tees-label class is turned into sentence case, including the
            // headings on HEIGHT, PLAYER, LEVEL and the other rows.
            card.AddToClassList("setting-card");
            foreach (var heading in card.Query<Label>(className: "player-tees-label").ToList())
                heading.text = SettingNames.Sentence(heading.text);

            // The query walks the whole card, so nested lines marked in LocalProfileLine are moved
            // out of their group into the hidden block too. A card with no such lines gets no MORE
            // button.
            var more = card.Query<VisualElement>(className: "player-line--more").ToList();
            if (more.Count == 0) return card;

            // s_openCards is static and keyed by index, so an open card stays open across rebuilds
            // and belongs to the seat, not to whoever sits in it.
            var open = s_openCards.Contains(index);
            var hidden = new VisualElement { name = "player-more-" + index };
            hidden.AddToClassList("player-more");
            foreach (var line in more) hidden.Add(line);
            hidden.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            card.Add(hidden);

            // Remove returns false when the index was absent, and then it is added, which flips
            // the state. The rebuild replaces this button, so focus goes to the new one with the
            // same name.
            var toggle = new Button(() =>
            {
                if (!s_openCards.Remove(index)) s_openCards.Add(index);
                ShowPlayerRows();
                _players.Q<Button>("player-more-toggle-" + index)?.Focus();
            }) { name = "player-more-toggle-" + index, text = open ? "SHOW LESS" : "MORE FOR " + PlayerName(player, index).ToUpperInvariant() };
            toggle.AddToClassList("menu-button");
            toggle.AddToClassList("menu-button--quiet");
            toggle.AddToClassList("player-more-toggle");
            card.Add(toggle);
            return card;
        }

        /// <summary>
        /// Only adds the class; DressCard later moves every line that carries it behind the card's
        /// MORE button.
        /// </summary>
        private static VisualElement More(VisualElement line)
        {
            line.AddToClassList("player-line--more");
            return line;
        }

        /// <summary>The heights a player's tee can be set at, in inches from the grass; 0 is no tee.</summary>
        private static readonly double[] s_teeInches = { 0, 0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5 };

        /// <summary>
        /// The drivers default to the Mevo setup height, woods to 0.01905 m (0.75 in), and irons to
        /// 0, which is no tee.
        /// </summary>
        private VisualElement TeeHeightLine(PlayerProfile player)
        {
            var group = new VisualElement();
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var label = new Label("HEIGHT");
            label.AddToClassList("player-tees-label");
            line.Add(label);
            line.Add(TeePicker("tee-driver", "DRIVER", player.teeDriverMeters, Menu.Draft.mevoTeeHeightMeters, meters => player.teeDriverMeters = meters));
            line.Add(TeePicker("tee-woods", "WOODS", player.teeWoodMeters, 0.01905, meters => player.teeWoodMeters = meters));
            line.Add(TeePicker("tee-irons", "IRONS", player.teeIronMeters, 0, meters => player.teeIronMeters = meters));
            group.Add(line);

            var note = new Label("The Mevo is told the tee height when this player changes clubs. DEFAULT uses the driver height from the Mevo setup, 0.75 in for woods and hybrids, and no tee for irons and wedges.");
            note.AddToClassList("setting-note");
            group.Add(note);
            return group;
        }

        /// <summary>
        /// Builds a dropdown whose entries stand for heights in metres. Choosing an entry passes
        /// its height, or -1 for DEFAULT, to chosen.
        /// </summary>
        private DropdownField TeePicker(string name, string club, double own, double fallback, Action<double> chosen)
        {
            var metric = Menu.Draft.units == DistanceUnit.Meters;
            // Zero or less reads as NO TEE. Other heights show in centimetres with one decimal
            // when metric, or in inches with two. For example, 0.01905 m reads "1.9 CM" or "0.75
            // IN".
            string Label(double meters) => meters <= 0 ? "NO TEE" : metric
                ? (meters * 100).ToString("0.#", CultureInfo.InvariantCulture) + " CM"
                : (meters / 0.0254).ToString("0.##", CultureInfo.InvariantCulture) + " IN";

            // In metres. -1 means no height of the player's own: the fallback is used and shown as DEFAULT.
            var heights = new List<double> { -1 };
            foreach (var inches in s_teeInches) heights.Add(inches * 0.0254);
            // A stored height that matches none of the listed ones within 1e-5 m is appended at
            // the end, so it can still be shown as picked.
            if (own >= 0 && !heights.Exists(h => h >= 0 && Math.Abs(h - own) < 1e-5)) heights.Add(own);

            // Each entry is prefixed with the club, for example "DRIVER · 1.5 IN". The -1 entry
            // shows the fallback height followed by DEFAULT.
            var choices = heights.ConvertAll(h => club + " · " + (h < 0 ? Label(fallback) + " DEFAULT" : Label(h)));
            // A negative stored height picks the DEFAULT entry at 0. Otherwise the stored height's
            // position in the list is used.
            var picked = own < 0 ? 0 : heights.FindIndex(h => h >= 0 && Math.Abs(h - own) < 1e-5);
            var dropdown = new DropdownField(choices, Math.Max(0, picked)) { name = name };
            dropdown.AddToClassList("setting-dropdown");
            dropdown.style.flexGrow = 1;
            dropdown.style.flexBasis = 0;
            dropdown.RegisterValueChangedCallback(change =>
            {
                // The chosen text is mapped back to its height through the parallel choices and
                // heights lists.
                var index = choices.IndexOf(change.newValue);
                if (index >= 0) chosen(heights[index]);
            });
            return dropdown;
        }

        /// <summary>
        /// Builds the shots-per-turn choices for the range, or for skill games when skills is true,
        /// and writes the pick into the draft.
        /// </summary>
        private VisualElement TurnSetting(string title, bool skills)
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("setting-row");
            wrap.AddToClassList("setting-row--stacked");
            var label = new Label(title);
            label.AddToClassList("setting-label");
            wrap.Add(label);

            var choice = new VisualElement();
            choice.AddToClassList("setting-choice");
            var chosen = skills ? Menu.Draft.skillsShotsPerTurn : Menu.Draft.rangeShotsPerTurn;
            // 0 shows as MANUAL and is offered on the range only, because skill games skip it.
            // picked is copied per iteration for its lambda.
            foreach (var shots in new[] { 0, 1, 2, 3, 5, 10, 20 })
            {
                if (skills && shots == 0) continue;
                var picked = shots;
                choice.Add(Choice(shots == 0 ? "MANUAL" : shots.ToString(), chosen == shots, () =>
                {
                    if (skills) Menu.Draft.skillsShotsPerTurn = picked;
                    else Menu.Draft.rangeShotsPerTurn = picked;
                    ShowPlayerRows();
                }));
            }
            wrap.Add(choice);
            var note = new Label(skills ? "Applies when the next skill game starts. Each player keeps their own score." :
                "Passes to the next person after this many shots. MANUAL waits for the next-player key.");
            note.AddToClassList("setting-note");
            wrap.Add(note);
            return wrap;
        }

        /// <summary>
        /// Builds the row for swapping in a saved local player or a new one, plus that player's
        /// stats from the local store.
        /// </summary>
        private VisualElement LocalProfileLine(int index, PlayerProfile player)
        {
            var group = new VisualElement();
            var row = new VisualElement();
            row.AddToClassList("player-line");
            var choices = new List<string> { "Choose saved player…" };
            var saved = new List<PlayerProfile>();
            // Saved players whose localId already sits in the draft are left out. Each entry shows
            // a name and the first six characters of its localId.
            foreach (var entry in LocalPlayersStore.Book.players)
            {
                if (Menu.Draft.players.Exists(p => p.localId == entry.profile.localId)) continue;
                saved.Add(entry.profile);
                choices.Add(entry.profile.name + " · " + entry.profile.localId.Substring(0, 6));
            }
            var existing = new DropdownField(choices, 0) { style = { flexGrow = 1 } };
            existing.RegisterValueChangedCallback(change =>
            {
                // The placeholder takes position 0 of choices, so subtracting 1 lines the choice
                // up with saved. Choosing the placeholder gives -1 and does nothing.
                var choice = choices.IndexOf(change.newValue) - 1;
                if (choice < 0 || !CanReplaceLocalPlayer()) return;
                // The seat gets a clone of the stored profile, so editing the draft works on the
                // copy.
                Menu.Draft.players[index] = saved[choice].Clone();
                ShowPlayerRows();
                SetNote($"{Menu.Draft.players[index].name} is playing now. Their local stats stay with them.");
            });
            row.Add(existing);
            row.Add(Choice("NEW PLAYER", false, () =>
            {
                if (!CanReplaceLocalPlayer()) return;
                // A fresh profile that keeps only the seat's tees. The profile it replaces stays
                // in the store.
                Menu.Draft.players[index] = new PlayerProfile { name = "Player " + (index + 1), tees = player.tees };
                ShowPlayerRows();
                SetNote("Enter the new player's name. The previous saved player remains available.");
            }));
            group.Add(row);
            // The swap row goes behind MORE, while the stats summary added below stays visible.
            row.AddToClassList("player-line--more");

            // Without a stored record, the summary says the player is new and the history is
            // empty.
            var record = LocalPlayersStore.Book.Find(player.localId);
            var debut = record == null
                ? "A new player, kept on this computer."
                : Count(record.ShotCount, "shot") + " · " + Count(record.CompletedRounds, "round") + " · Average carry " + UnitFormat.Distance(record.AverageCarry, Menu.Draft.units, 0);
            var course = record == null ? string.Empty : Count(record.HolesPlayed, "hole") + " · " + Count(record.Strokes, "stroke") + " · " + Count(record.CompletedSkills, "skill game") + " · Longest shot " + UnitFormat.Distance(record.LongestShot, Menu.Draft.units, 0);
            if (record != null && record.rounds.Count > 0)
            {
                var latest = record.rounds[record.rounds.Count - 1];
                // The last entries in rounds and skills are shown as the latest.
                course += $"\nLast round: {latest.course} · {Count(latest.holes, "hole")} · {Count(latest.strokes, "stroke")}{(latest.complete ? " · Complete" : " · Partial")}";
            }
            if (record != null && record.skills.Count > 0)
            {
                var latest = record.skills[record.skills.Count - 1];
                course += $"\nLast skill game: {SkillsGame.TitleOf(latest.kind)} · {Count(latest.points, "point")} · {Count(latest.shots, "shot")}";
            }
            // Any error the local store reports is shown under the summary.
            if (!string.IsNullOrEmpty(LocalPlayersStore.Book.Error)) debut += "\n" + LocalPlayersStore.Book.Error;
            var stats = new Label(debut);
            stats.AddToClassList("setting-note");
            stats.AddToClassList("player-stats");
            group.Add(stats);
            // The history label goes behind MORE and is added only when there is history to show.
            if (course.Length > 0)
            {
                var history = new Label(course);
                history.AddToClassList("setting-note");
                history.AddToClassList("player-stats");
                history.AddToClassList("player-line--more");
                group.Add(history);
            }
            return group;
        }

        /// <summary>
        /// Adds an s except for exactly one. For example, 1 gives "1 shot", while 0 and 3 give "0
        /// shots" and "3 shots".
        /// </summary>
        private static string Count(int count, string what) => count + " " + what + (count == 1 ? string.Empty : "s");

        /// <summary>
        /// Replacement is refused only while a CoursePlayer is in the scene and either PlayerTurns
        /// reports that anyone has started or the card shows holes played by player 0. With no
        /// CoursePlayer, it is always allowed.
        /// </summary>
        private bool CanReplaceLocalPlayer()
        {
            var turns = UnityEngine.Object.FindFirstObjectByType<PlayerTurns>();
            var course = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            if (course != null && (((turns != null) && turns.AnyoneStarted) || (course.Card != null && course.Card.HolesPlayedBy(0) > 0)))
            {
                SetNote("Return to the range before replacing a player in this round. Their current scores stay with them.", good: false);
                return false;
            }
            return true;
        }

        /// <summary>Person or computer: who plays the player's ball on a course.</summary>
        private VisualElement PlayedByLine(int index, PlayerProfile player)
        {
            // PERSON clears the flag directly, while COMPUTER goes through MakeComputer and its
            // checks.
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var title = new Label("PLAYER");
            title.AddToClassList("player-tees-label");
            line.Add(title);

            var choice = new VisualElement();
            choice.AddToClassList("setting-choice");
            choice.Add(Choice("PERSON", !player.IsComputer, () => { player.computer = false; ShowPlayerRows(); }));
            choice.Add(Choice("COMPUTER", player.IsComputer, () => { MakeComputer(index); }));
            line.Add(choice);
            return line;
        }

        /// <summary>Turns a player into a computer player: its level of play is set to the nearest offered, and it gets a name
        /// of its own unless it already has a distinctive one. A round cannot be played without at least one human player.</summary>
        private void MakeComputer(int index)
        {
            // Does nothing for a player who is already a computer.
            var draft = Menu.Draft;
            var player = draft.players[index];
            if (player.IsComputer) return;
            // Refuses when this player is the only person left, counting every non-computer in the
            // draft.
            if (draft.players.FindAll(other => !other.IsComputer).Count <= 1)
            {
                SetNote("One player has to be a person: add a player to play against a computer.", good: false);
                return;
            }

            player.computer = true;
            // The account link is dropped, so the AccountLine for a signed-in seat no longer
            // applies.
            player.accountId = null;
            player.accountName = null;
            // Snaps the stored level to the nearest one offered, so one of LevelLine's buttons
            // shows as selected.
            player.computerHandicap = NearestLevel(player.computerHandicap);
            // A computer is renamed only when its name is blank or still the default "Player N"
            // for its seat. It takes the first listed name that no player has, compared trimmed
            // and case-insensitively. If every name is taken, it keeps its own.
            if (string.IsNullOrWhiteSpace(player.name) || player.name.Trim() == "Player " + (index + 1))
            {
                // A name nobody else has, from a small list; as many players as you like can share a level.
                foreach (var candidate in s_computerNames)
                {
                    if (draft.players.TrueForAll(other => !string.Equals(other.name?.Trim(), candidate, StringComparison.OrdinalIgnoreCase)))
                    {
                        player.name = candidate;
                        break;
                    }
                }
            }

            SetNote(player.name + " is a computer player now. Pick how well it plays: its level is a handicap, and TOUR plays like a tour pro.");
            ShowPlayerRows();
        }

        private static readonly string[] s_computerNames = { "Alex", "Jordan", "Casey", "Riley", "Morgan", "Taylor", "Jamie", "Quinn" };

        /// <summary>
        /// Strict less-than keeps the earlier level on a tie, so a handicap exactly halfway between
        /// two levels goes to the one listed first in OpponentSkill.Levels.
        /// </summary>
        private static double NearestLevel(double handicap)
        {
            var nearest = OpponentSkill.Levels[0];
            foreach (var level in OpponentSkill.Levels)
                if (Math.Abs(level - handicap) < Math.Abs(nearest - handicap)) nearest = level;
            return nearest;
        }

        private VisualElement LevelLine(PlayerProfile player)
        {
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var label = new Label("LEVEL");
            label.AddToClassList("player-tees-label");
            line.Add(label);

            var choice = new VisualElement();
            choice.AddToClassList("setting-choice");
            choice.AddToClassList("setting-choice--wide");
            // -5 is offered ahead of OpponentSkill.Levels. A level within 0.01 of zero shows as
            // "0", and every other level uses OpponentSkill.Label.
            var levels = new List<double> { -5 };
            levels.AddRange(OpponentSkill.Levels);
            foreach (var level in levels)
            {
                var chosen = level;
                var text = Math.Abs(level) < 0.01 ? "0" : OpponentSkill.Label(level);
                // Selection is compared within 0.01, so a stored level counts as chosen despite
                // small floating-point differences.
                choice.Add(Choice(text, Math.Abs(player.computerHandicap - level) < 0.01, () => { player.computerHandicap = chosen; ShowPlayerRows(); }));
            }
            line.Add(choice);
            return line;
        }

        /// <summary>
        /// Builds the handicap stepper: the minus and plus buttons step by one, and the text field
        /// accepts a typed value.
        /// </summary>
        private VisualElement HandicapLine(PlayerProfile player)
        {
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var label = new Label("HANDICAP");
            label.AddToClassList("player-tees-label");
            label.style.width = StyleKeyword.Auto;
            line.Add(label);

            var stepper = new VisualElement();
            stepper.AddToClassList("setting-choice");
            stepper.Add(Choice("−", false, () => StepHandicap(player, -1)));
            var field = new TextField { value = NetScoring.Format(player.handicap), maxLength = 5 };
            field.AddToClassList("setting-field");
            // Keystrokes update the handicap only when the text parses. Anything else leaves the
            // last good value until focus leaves the field.
            field.RegisterValueChangedCallback(change => { if (NetScoring.TryParse(change.newValue, out var value)) player.handicap = value; });
            // New characters reach the game here, not through the action keys.
            field.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true, TrickleDown.NoTrickleDown);
            // On focus out, the text-entry flag is cleared first, then HandicapTyped sets the
            // field back to the formatted value.
            field.RegisterCallback<FocusOutEvent>(_ => { GameInput.TextEntryActive = false; HandicapTyped(player, field); }, TrickleDown.NoTrickleDown);
            stepper.Add(field);
            stepper.Add(Choice("+", false, () => StepHandicap(player, 1)));
            line.Add(stepper);

            // Offers the index from the player's signed-in account when it differs.
            var account = AccountHandicap(player);
            // Both values are clamped before comparing, so the USE button appears only when the
            // account would actually change the handicap.
            if (account.HasValue && NetScoring.Clamp(account.Value) != NetScoring.Clamp(player.handicap))
            {
                var index = NetScoring.Clamp(account.Value);
                line.Add(AccountAction("USE " + NetScoring.Format(index), () =>
                {
                    player.handicap = index;
                    ShowPlayerRows();
                    var name = string.IsNullOrWhiteSpace(player.name) ? "This player" : player.name.Trim();
                    SetNote(name + "'s handicap is " + NetScoring.Format(index) + ", from their account.");
                }, false));
            }
            return line;
        }

        /// <summary>How the player's putts are settled: by the player, or by the app.</summary>
        private VisualElement AutoPuttLine(int index, PlayerProfile player)
        {
            // Builds one button per option in AutoPuttChoices.Offered.
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var label = new Label("AUTO-PUTT");
            label.AddToClassList("player-tees-label");
            label.style.width = StyleKeyword.Auto;
            line.Add(label);

            var choice = new VisualElement();
            choice.AddToClassList("setting-choice");
            foreach (var kind in AutoPuttChoices.Offered)
            {
                var chosen = kind;
                // The stored value passes through AutoPuttChoices.Known before comparing, and the
                // chosen option's note uses the player's name and handicap.
                choice.Add(Choice(AutoPuttChoices.Name(chosen), AutoPuttChoices.Known(player.autoPutt) == chosen, () =>
                {
                    player.autoPutt = chosen;
                    ShowPlayerRows();
                    SetNote(AutoPuttText.PlayersNote(chosen, PlayerName(player, index), player.handicap));
                }));
            }
            line.Add(choice);
            return line;
        }

        /// <summary>The index the player's account shows now, when one is signed in at their seat.</summary>
        private double? AccountHandicap(PlayerProfile player)
        {
            // Computers and seats with no cloud, no seat or no account give null, and HandicapLine
            // then offers no USE button.
            var seat = Cloud != null && !player.IsComputer ? Cloud.SeatFor(player) : null;
            return seat != null && seat.Account != null ? seat.Account.handicapIndex : (double?)null;
        }

        private void StepHandicap(PlayerProfile player, double by)
        {
            // The stepped value passes through NetScoring.Clamp, so repeated presses stop at its
            // range.
            player.handicap = NetScoring.Clamp(player.handicap + by);
            ShowPlayerRows();
        }

        private void HandicapTyped(PlayerProfile player, TextField field)
        {
            // When parsing fails, the field is reset to the last good handicap and the help note
            // is shown.
            var parsed = NetScoring.TryParse(field.value, out var value);
            if (parsed) player.handicap = value;
            field.SetValueWithoutNotify(NetScoring.Format(player.handicap));
            if (!parsed) SetNote(HandicapHelp, good: false);
        }

        private VisualElement OutfitLine(int index, PlayerProfile player, GolferWardrobe wardrobe)
        {
            var line = new VisualElement();
            line.AddToClassList("player-line");
            var label = new Label("OUTFIT");
            label.AddToClassList("player-tees-label");
            label.AddToClassList("player-outfit-label");
            line.Add(label);
            // Rich text is off, so the wardrobe's summary is shown as plain text.
            var choice = new Label(wardrobe.Summary(player.outfit)) { enableRichText = false };
            choice.AddToClassList("player-outfit");
            line.Add(choice);
            var show = new Button(() => OpenOutfit(index)) { text = "CHANGE" };
            show.AddToClassList("type-button");
            show.AddToClassList("player-account-action");
            line.Add(show);
            return line;
        }

        /// <summary>The row that names the account a seat is signed in to, with buttons to sign in or out.
        /// Until someone is signed in, it says the player is a guest and offers SIGN IN.</summary>
        private VisualElement AccountLine(int index, PlayerProfile player)
        {
            // Shows one of three states: signed in now, signed in before and remembered by account
            // id, or guest. Each state has its own buttons.
            var line = new VisualElement();
            line.AddToClassList("player-line");
            line.AddToClassList("player-account-line");

            var seat = Cloud != null ? Cloud.SeatFor(player) : null;
            var text = new Label { enableRichText = false };
            text.AddToClassList("player-account");
            line.Add(text);

            var actions = new VisualElement();
            actions.AddToClassList("player-account-actions");
            if (seat != null)
            {
                text.text = AccountText.Seated(seat.DisplayName, seat.Tier);
                text.AddToClassList("player-account--signed-in");
                actions.Add(AccountAction("SIGN OUT", () => SignOutPlayer(index), false));
            }
            else if (!string.IsNullOrEmpty(player.accountId))
            {
                text.text = AccountText.Remembered(player.accountName);
                // The hint takes no clicks; the button is the control.
                var again = new Label("SIGN IN AGAIN") { pickingMode = PickingMode.Ignore };
                again.AddToClassList("player-account-again");
                line.Add(again);
                actions.Add(AccountAction("SIGN IN", () => OpenPlayerAccount(index), true));
                actions.Add(AccountAction("FORGET", () => ForgetPlayerAccount(index), false));
            }
            else
            {
                text.text = "GUEST";
                text.AddToClassList("player-account--guest");
                actions.Add(AccountAction("SIGN IN", () => OpenPlayerAccount(index), true));
            }
            line.Add(actions);
            return line;
        }

        private static Button AccountAction(string text, Action chosen, bool primary)
        {
            // Primary buttons get an extra class; otherwise these match the choice buttons without
            // a selected state.
            var button = new Button(chosen) { text = text };
            button.AddToClassList("type-button");
            button.AddToClassList("player-account-action");
            if (primary) button.AddToClassList("player-account-action--primary");
            return button;
        }

        private void OpenPlayerAccount(int index)
        {
            // Saves before opening, because the account screen returns through Show, which
            // rebuilds the draft from App.Settings and would drop unsaved edits.
            if (Menu.Draft == null || App == null || index < 0 || index >= Menu.Draft.players.Count) return;
            SavePlayers();
            Menu.Account.Open(index, Show, null);
        }

        /// <summary>
        /// Unlinks the seat, starts signing it out in the cloud, and tells the player they are a
        /// guest.
        /// </summary>
        private void SignOutPlayer(int index)
        {
            if (Menu.Draft == null || index < 0 || index >= Menu.Draft.players.Count) return;
            var player = Menu.Draft.players[index];
            var seat = Cloud != null ? Cloud.SeatFor(player) : null;
            // The name is read before unlinking, from the live seat if there is one, otherwise
            // from the remembered account name.
            var name = seat != null ? seat.DisplayName : player.accountName;
            Menu.SignIn.LinkSlot(index, null, null);
            // The sign-out call is not awaited, so the rows are rebuilt straight after it starts.
            if (seat != null) Cloud.SignOutSeatAsync(seat);
            ShowPlayerRows();
            SetNote((string.IsNullOrWhiteSpace(name) ? "The account is signed out" : name.Trim() + " is signed out") +
                    ". Player " + (index + 1) + " plays as a guest.");
        }

        private void ForgetPlayerAccount(int index)
        {
            // Unlinks the remembered account without a cloud call, since no seat is signed in.
            if (Menu.Draft == null || index < 0 || index >= Menu.Draft.players.Count) return;
            Menu.SignIn.LinkSlot(index, null, null);
            ShowPlayerRows();
            SetNote("Player " + (index + 1) + " plays as a guest.");
        }

        /// <summary>
        /// Lets the auto-save form decide when to check the draft and save.
        /// </summary>
        public void Tick() => _autoSave?.Tick();

        public void Done()
        {
            // Flushes first, then Back either closes the outfit editor or returns to the main
            // menu.
            if (IsShowing) _autoSave?.Flush();
            Back();
        }

        /// <summary>
        /// Applies the draft but keeps it as the working copy, so open fields and cards stay in
        /// place. Only localIds are copied back in.
        /// </summary>
        private void SaveQuietly()
        {
            if (App == null || Menu.Draft == null) return;
            var saved = App.ApplySettings(Menu.Draft);
            // Keep the local ids ApplySettings gave to players who had none.
            for (var player = 0; player < Menu.Draft.players.Count && player < App.Settings.players.Count; player++)
                if (string.IsNullOrEmpty(Menu.Draft.players[player].localId)) Menu.Draft.players[player].localId = App.Settings.players[player].localId;
            // A player without an account keeps the anonymous credential; never leave them on the previous player's.
            Menu.SignIn.SignOutUnlinkedSeats();
            // A failed disk write still applies the settings for the session and shows a warning.
            if (!saved) SetNote("Your changes are applied for this session, but they could not be saved to disk.", good: false);
        }

        /// <summary>
        /// Unlike SaveQuietly, this replaces the draft with a fresh clone of the applied settings
        /// and returns whether the disk write succeeded.
        /// </summary>
        public bool SavePlayers()
        {
            var saved = App.ApplySettings(Menu.Draft);
            Menu.Draft = App.Settings.Clone();
            Menu.SignIn.SignOutUnlinkedSeats();
            return saved;
        }

        /// <summary>
        /// Builds a button whose selected class reflects the current value. It acts through the
        /// chosen callback, which usually rebuilds.
        /// </summary>
        private static Button Choice(string text, bool selected, Action chosen)
        {
            var button = new Button(chosen) { text = text };
            button.AddToClassList("type-button");
            button.EnableInClassList(SelectedClass, selected);
            return button;
        }

        /// <summary>
        /// Passing good as false marks a warning; null leaves it neutral.
        /// </summary>
        public void SetNote(string text, bool? good = null) => SetNote(_playersNote, text, good);

        /// <summary>Which cards have their MORE rows open.</summary>
        private static readonly HashSet<int> s_openCards = new();
    }
}

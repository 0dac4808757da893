/*
 * Runs a ship-placement overlay that Tick polls each frame. While the skills challenge is placing
 * ships, Tick opens the screen on the first player whose fleet is unfinished. It then turns keys,
 * grid hovers and grid clicks into the board's Place, UndoLast and PlaceRemainingAtRandom calls.
 * Sync moves the screen to the next unfinished player and, once every fleet is down, tells the
 * challenge to go on and hides the screen. With more than one player, a passing state hides the
 * grid between fleets until Confirm or a tap on the card, and Refresh redraws the labels, the
 * fleet and a preview of the ship at the cursor.
 */
using System;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The screen on which each player places their ships before the
    /// battleship challenge is played, by keyboard or by clicking cells.
    /// Hovering a cell previews the ship before a button places it.
    /// </summary>
    internal sealed class BattleshipPlacement
    {
        /// <summary>
        /// Tells Tick whether placement is under way and which game is being played; when it is
        /// null, Tick does nothing.
        /// </summary>
        private readonly SkillsChallenge _skills;
        /// <summary>
        /// When this is null, Refresh names the player "PLAYER n", counting from 1.
        /// </summary>
        private readonly Func<int, string> _nameOf;

        /// <summary>The frame on which Back last closed this screen.</summary>
        public static int ClosedAtFrame { get; private set; } = -1;

        /// <summary>
        /// When no overlay is found, the constructor stops early and Tick returns at once, so the
        /// screen stays inert.
        /// </summary>
        private readonly VisualElement _overlay;
        private readonly VisualElement _gridBox;
        private readonly Label _title;
        private readonly Label _ship;
        private readonly Label _why;
        private readonly Label _keys;
        /// <summary>
        /// Null when the grid box is missing; Refresh then updates only the labels.
        /// </summary>
        private readonly BattleshipHudGrid _grid;

        /// <summary>
        /// Non-null exactly while the screen is shown, and compared by reference in Tick to notice
        /// a new game.
        /// </summary>
        private SkillsGame _game;
        /// <summary>
        /// A cell index from 0 to 29, numbered y * Columns + x as in Move.
        /// </summary>
        private int _cursor;
        private bool _across = true;
        /// <summary>
        /// While handing over, every action except going on is ignored and the grid is hidden.
        /// </summary>
        private bool _passing;
        private int _player = -1;

        /// <summary>
        /// Tick reads no keys on the frame Show ran, so the screen does not act on input in the
        /// same frame it appeared.
        /// </summary>
        private int _shownAtFrame = -1;
        /// <summary>
        /// Starts at -1 so the first Tick always names the keys.
        /// </summary>
        private int _keysVersion = -1;
        /// <summary>
        /// The ship count when the grid was last drawn, so Tick can redraw when the count changes
        /// without a key from this screen.
        /// </summary>
        private int _placedSeen = -1;

        private const string ShownClass = "battleship-place--shown";
        private const string Sep = "   ·   ";
        /// <summary>
        /// Columns by Rows gives 30 cells; ResetCursor's cell 17 is x = 2, y = 3.
        /// </summary>
        private const int Columns = 5;
        private const int Rows = 6;

        public bool IsShown => _game != null;

        /// <summary>
        /// Reports -1 while hidden, whatever _player holds.
        /// </summary>
        public int Player => _game == null ? -1 : _player;

        // ------------------------------------------------------------------
        //  The screen, and the keyboard
        // ------------------------------------------------------------------

        public BattleshipPlacement(VisualElement root, SkillsChallenge skills,
                                   Func<int, string> nameOf)
        {
            _skills = skills;
            _nameOf = nameOf;

            _overlay = root?.Q<VisualElement>("battleship-place");
            if (_overlay == null)
            {
                return;
            }

            _title = root.Q<Label>("battleship-place-title");
            _ship = root.Q<Label>("battleship-place-ship");
            _why = root.Q<Label>("battleship-place-why");
            _keys = root.Q<Label>("battleship-place-keys");

            _gridBox = root.Q<VisualElement>("battleship-place-grid");
            // Pickable so the grid raises the hover and press events wired below.
            _grid = _gridBox == null ? null : new BattleshipHudGrid(_gridBox, pickable: true);
            if (_grid != null)
            {
                // Hovering moves the cursor, and a press places or turns (see Press).
                _grid.CellEntered += MoveTo;
                _grid.CellPressed += Press;
            }

            // While the board is being handed over, a tap on the card goes on.
            var card = root.Q<VisualElement>("battleship-place-card");
            if (card != null)
            {
                card.RegisterCallback<PointerDownEvent>(_ => { if (_passing) GoOn(); });
            }
        }

        /// <summary>Keys, but never through a menu, a curtain, a cinematic or while typing.</summary>
        public void Tick()
        {
            if (_overlay == null || _skills == null)
            {
                return;
            }

            // The board is null when the challenge is not placing ships or the game has no
            // battleship board, and either case hides the screen.
            var game = _skills.IsPlacingShips ? _skills.Game : null;
            var board = game?.Battleship;
            if (board == null)
            {
                Hide();
                return;
            }

            // A different game object reopens the screen from its first unfinished player.
            if (!ReferenceEquals(game, _game))
            {
                Show(game);
            }

            // False means every fleet is placed, and Sync has already hidden the screen.
            if (!Sync(board))
            {
                return;
            }

            // The key names follow the device in use.
            if (_keysVersion != GameControls.PromptVersion)
            {
                NameKeys();
            }

            // Redraw only when the number of ships placed has changed.
            if (_player >= 0 && board.ShipsPlaced(_player) != _placedSeen)
            {
                Refresh();
            }

            // The display stays current, but keys are left alone on the opening frame and while
            // another layer owns input.
            if (Time.frameCount == _shownAtFrame
                || GameInput.MenuOpen || GameInput.CurtainClosed
                || GameInput.TextEntryActive || GameInput.CinematicActive)
            {
                return;
            }

            if (_passing)
            {
                if (GameControls.Pressed(GameAction.Confirm))
                {
                    // Records that this frame's key press was consumed here.
                    GameInput.KeysTakenAtFrame = Time.frameCount;
                    GoOn();
                }

                return;
            }

            // Back leaves this player's remaining ships to chance.
            if (GameControls.Pressed(GameAction.Back))
            {
                // Set before LeaveToChance, even if that call then returns early.
                ClosedAtFrame = Time.frameCount;
                GameInput.KeysTakenAtFrame = Time.frameCount;
                LeaveToChance();
                return;
            }

            if (GameControls.Pressed(GameAction.Confirm))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                Place();
                return;
            }

            // Mulligan takes back the last ship placed.
            if (GameControls.Pressed(GameAction.Mulligan))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                TakeBack();
                return;
            }

            if (GameControls.Pressed(GameAction.ClubUp) || GameControls.Pressed(GameAction.ClubDown))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                Turn();
                return;
            }

            int dx = 0;
            int dy = 0;
            // Left wins over right and up over down; ChoiceUp raises the row by one, so from cell
            // 17 (2, 3) it moves to cell 22 (2, 4).
            if (GameControls.Pressed(GameAction.AimLeft))        dx = -1;
            else if (GameControls.Pressed(GameAction.AimRight))  dx = 1;

            if (GameControls.Pressed(GameAction.ChoiceUp))       dy = 1;
            else if (GameControls.Pressed(GameAction.ChoiceDown)) dy = -1;

            if (dx != 0 || dy != 0)
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                Move(dx, dy);
            }
        }

        /// <summary>
        /// Close without placing anything — leaving the challenge, or
        /// placement ending.
        /// </summary>
        public void Hide()
        {
            if (_game == null)
            {
                return;
            }

            // The _game check above makes a second Hide a no-op, and this releases the ChoiceOpen
            // flag that Show set.
            _game = null;
            _player = -1;
            _passing = false;
            GameInput.ChoiceOpen = false;

            if (_overlay != null)
            {
                _overlay.RemoveFromClassList(ShownClass);
            }
        }

        void Show(SkillsGame game)
        {
            _game = game;
            _player = NextToPlace(game.Battleship);
            _passing = false;
            _shownAtFrame = Time.frameCount;
            ResetCursor();

            GameInput.ChoiceOpen = true;
            _overlay.AddToClassList(ShownClass);

            // Tick ignores keys while text entry is active, so a focused field is blurred and the
            // flag is cleared.
            if (GameInput.TextEntryActive)
            {
                _overlay.focusController?.focusedElement?.Blur();
                GameInput.TextEntryActive = false;
            }

            Refresh();
        }

        /// <summary>
        /// Every ship down for everyone: the challenge is told to go on and
        /// the placement screen closes on its own.
        /// </summary>
        bool Sync(BattleshipBoard board)
        {
            // Finishing comes before hiding, and the false result stops Tick from reading keys for
            // a board that is done.
            if (board.AllPlaced)
            {
                _skills.FinishPlacingShips();
                Hide();
                return false;
            }

            // Only when there is no current player, or the current fleet is complete, does the
            // screen look for another.
            if (_player < 0 || board.IsPlaced(_player))
            {
                var next = NextToPlace(board);
                if (next != _player)
                {
                    // With more than one player, the board is handed over
                    // with the last fleet hidden.
                    _passing = _player >= 0 && _game.PlayerCount > 1;
                    _player = next;
                    ResetCursor();
                    Refresh();
                }
            }

            return true;
        }

        static int NextToPlace(BattleshipBoard board)
        {
            // Players are served in index order, and -1 means none is left.
            for (int p = 0; p < board.Players; p++)
            {
                if (!board.IsPlaced(p))
                {
                    return p;
                }
            }

            return -1;
        }

        /// <summary>Near the middle of the board, and across, when a player comes to it.</summary>
        void ResetCursor()
        {
            _cursor = 17;
            _across = true;
        }

        void GoOn()
        {
            if (!_passing)
            {
                return;
            }

            _passing = false;
            ResetCursor();
            Refresh();
        }

        // ------------------------------------------------------------------
        //  Keys
        // ------------------------------------------------------------------

        void Place()
        {
            var board = Board;
            if (board == null || _passing)
            {
                return;
            }

            // Sync runs only on an accepted placement and may hand over or finish. If it hid the
            // screen, Board is null and Refresh returns early.
            if (board.Place(_player, _cursor, _across))
            {
                Sync(board);
            }

            Refresh();
        }

        void TakeBack()
        {
            var board = Board;
            if (board == null || _passing)
            {
                return;
            }

            // The undo result is not checked, and the grid is redrawn either way.
            board.UndoLast(_player);
            Refresh();
        }

        void Turn()
        {
            if (_passing)
            {
                return;
            }

            _across = !_across;
            Refresh();
        }

        void Move(int dx, int dy)
        {
            if (_passing)
            {
                return;
            }

            // Clamping stops the cursor at the edges instead of wrapping.
            int x = Mathf.Clamp(BattleshipGrid.Column(_cursor) + dx, 0, Columns - 1);
            int y = Mathf.Clamp(BattleshipGrid.Row(_cursor) + dy, 0, Rows - 1);
            MoveTo(y * Columns + x);
        }

        void MoveTo(int cell)
        {
            // Out-of-range cells are rejected, and moving to the current cell skips a needless
            // redraw.
            if (_game == null || _passing || cell < 0 || cell >= Columns * Rows || cell == _cursor)
            {
                return;
            }

            _cursor = cell;
            Refresh();
        }

        void Press(int cell, int button)
        {
            // Only the menu is checked here, since pointer events do not pass through Tick's input
            // filter.
            if (_game == null || _passing || GameInput.MenuOpen)
            {
                return;
            }

            // Moving first makes Place and Turn act on the clicked cell.
            if (cell != _cursor)
            {
                MoveTo(cell);
            }

            // 0 = left, 1 = right.
            if (button == 0)      Place();
            else if (button == 1) Turn();
        }

        /// <summary>
        /// The player leaves their own remaining ships to be placed at
        /// random, and the board moves on.
        /// </summary>
        void LeaveToChance()
        {
            var board = Board;
            if (board == null || _passing)
            {
                return;
            }

            // Sync then moves on to the next player or finishes placement.
            board.PlaceRemainingAtRandom(_player);

            Sync(board);
        }

        BattleshipBoard Board => _game?.Battleship;

        // ------------------------------------------------------------------
        //  Presentation
        // ------------------------------------------------------------------

        void NameKeys()
        {
            _keysVersion = GameControls.PromptVersion;
            if (_passing)
            {
                // During a hand-over, Confirm is the only key that does anything.
                Set(_keys, KeyCaps.Now(GameAction.Confirm) + " WHEN THEY ARE READY");
                return;
            }

            Set(_keys, KeyCaps.Now(GameAction.AimLeft) + " " + KeyCaps.Now(GameAction.AimRight)
                       + " " + KeyCaps.Now(GameAction.ChoiceUp) + " " + KeyCaps.Now(GameAction.ChoiceDown) + " MOVE"
                       + Sep + KeyCaps.Now(GameAction.ClubUp) + " TURNS"
                       + Sep + KeyCaps.Now(GameAction.Confirm) + " PLACES"
                       + Sep + KeyCaps.Now(GameAction.Mulligan) + " TAKES BACK"
                       + Sep + KeyCaps.Now(GameAction.Back) + " LEAVES THE REST TO CHANCE");
        }

        /// <summary>
        /// Title, ship, and the grid itself. While the board is handed over
        /// the grid is hidden, so no placed ship shows.
        /// </summary>
        void Refresh()
        {
            var board = Board;
            if (board == null || _player < 0)
            {
                return;
            }

            string who = _nameOf != null ? _nameOf(_player) : "PLAYER " + (_player + 1);
            bool shares = _game.PlayerCount > 1;

            if (_passing)
            {
                Set(_title, "PASS TO " + who);
                // The grid box is hidden so the previous player's fleet cannot be seen.
                Set(_ship, "THE LAST SHIPS ARE HIDDEN" + Sep + who + " PLACES NEXT");
                Set(_why, string.Empty);
                NameKeys();
                if (_gridBox != null)
                {
                    _gridBox.style.display = DisplayStyle.None;
                }

                return;
            }

            // The ship number is the count placed plus one, out of the fleet size that ShipLengths
            // gives.
            int length = board.NextShipLength(_player);
            Set(_title, shares ? who + ", PLACE YOUR SHIPS" : "PLACE YOUR SHIPS");
            Set(_ship, "SHIP " + (board.ShipsPlaced(_player) + 1) + " OF "
                       + BattleshipBoard.ShipLengths.Length + Sep + length + " CELLS" + Sep
                       + (_across ? "ACROSS" : "ALONG"));
            NameKeys();

            if (_gridBox != null)
            {
                _gridBox.style.display = DisplayStyle.Flex;
            }

            if (_grid == null)
            {
                return;
            }

            // A local copy, so the grid's cell callback keeps asking about this fleet even if
            // _player changes later.
            int fleet = _player;
            _placedSeen = board.ShipsPlaced(fleet);
            // The grid marks the cells that hold this player's ships.
            _grid.Show(null, cell => board.HasShip(fleet, cell), -1);

            // The preview is drawn whether or not the placement is legal, tinted by the result,
            // and the board's reason shows only when it is illegal.
            bool legal = board.CanPlace(_player, _cursor, _across, length, out string reason);
            _grid.Preview(BattleshipBoard.ShipCells(_cursor, _across, length), legal);
            Set(_why, legal ? string.Empty : reason);
        }

        static void Set(Label label, string text)
        {
            if (label != null)
            {
                label.text = text;
            }
        }
    }
}

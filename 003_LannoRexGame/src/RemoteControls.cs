using System;
using System.Collections.Generic;
using LannoRex.Connectors;

namespace LannoRex.Game
{
    /// <summary>
    /// The few commands a remote can reach. A button can want a command at one moment and not the
    /// next, so the answer depends on whether a choice is open and whether a shot is being watched.
    /// </summary>
    public static class RemoteControls
    {
        private static readonly GameAction[][] s_actions = Build();
        private static readonly GameAction[] s_none = new GameAction[0];
        private static readonly GameAction[] s_goOnWatching = { GameAction.Confirm, GameAction.NextHole };

        /// <summary>
        /// This set, not the button table, decides MayPress; a command is pressable only if listed
        /// here.
        /// </summary>
        private static readonly HashSet<GameAction> s_allowed = new HashSet<GameAction>
        {
            GameAction.ClubUp, GameAction.ClubDown,
            GameAction.AimLeft, GameAction.AimRight,
            GameAction.Mulligan, GameAction.Replay,
            GameAction.Camera, GameAction.TargetView, GameAction.Flyover, GameAction.GreenGrid,
            GameAction.Scorecard, GameAction.Confirm, GameAction.GoOn, GameAction.NextHole,
            GameAction.Back, GameAction.Menu,
            GameAction.ChoiceUp, GameAction.ChoiceDown,
        };

        /// <summary>Every command a button can start, knowing nothing of where the game is.</summary>
        public static IReadOnlyList<GameAction> ActionsOf(RemoteButton button)
        {
            int i = (int)button;
            // A button value outside the table falls back to the shared empty list rather than
            // throwing, as does a slot Build left unset.
            return i >= 0 && i < s_actions.Length ? s_actions[i] : s_none;
        }

        /// <summary>Commands for a button now, knowing whether a choice is open and whether a shot is watched</summary>
        public static IReadOnlyList<GameAction> ActionsFor(RemoteButton button, bool choiceOpen, bool watching)
        {
            // Rewind, Fast and Ok do nothing unless a choice is open, so their checks come before
            // the Power case and the plain table.
            if (!choiceOpen && IsChoiceButton(button)) return s_none;
            // While a shot is watched, Power answers Confirm and NextHole in place of its usual
            // Confirm and GoOn.
            if (watching && button == RemoteButton.GoOn) return s_goOnWatching;
            return ActionsOf(button);
        }

        public static bool IsChoiceButton(RemoteButton button)
        {
            return button == RemoteButton.ChoiceUp || button == RemoteButton.ChoiceDown || button == RemoteButton.TakeIt;
        }

        /// <summary>Whether a command is one a remote may ever press - the name does not decide it</summary>
        public static bool MayPress(GameAction action) { return s_allowed.Contains(action); }

        private static GameAction[][] Build()
        {
            // Sized by RemoteButtons.Count, so a button whose value is at or past that count has
            // no slot and gets no commands from ActionsOf.
            var a = new GameAction[RemoteButtons.Count][];
            a[(int)RemoteButton.ClubUp] = new[] { GameAction.ClubUp };
            a[(int)RemoteButton.ClubDown] = new[] { GameAction.ClubDown };
            a[(int)RemoteButton.AimLeft] = new[] { GameAction.AimLeft };
            a[(int)RemoteButton.AimRight] = new[] { GameAction.AimRight };
            a[(int)RemoteButton.Mulligan] = new[] { GameAction.Mulligan };
            a[(int)RemoteButton.Replay] = new[] { GameAction.Replay };
            a[(int)RemoteButton.Camera] = new[] { GameAction.Camera };
            a[(int)RemoteButton.TargetView] = new[] { GameAction.TargetView };
            a[(int)RemoteButton.Flyover] = new[] { GameAction.Flyover };
            a[(int)RemoteButton.GreenGrid] = new[] { GameAction.GreenGrid };
            a[(int)RemoteButton.Scorecard] = new[] { GameAction.Scorecard };
            // Power carries two commands, and a caller gets both.
            a[(int)RemoteButton.GoOn] = new[] { GameAction.Confirm, GameAction.GoOn };
            a[(int)RemoteButton.Back] = new[] { GameAction.Back };
            a[(int)RemoteButton.Menu] = new[] { GameAction.Menu };
            a[(int)RemoteButton.ChoiceUp] = new[] { GameAction.ChoiceUp };
            a[(int)RemoteButton.ChoiceDown] = new[] { GameAction.ChoiceDown };
            a[(int)RemoteButton.TakeIt] = new[] { GameAction.Confirm };
            return a;
        }
    }

    /// <summary>
    /// Presses and holds made by something other than a real key. A press is only seen in the
    /// frame it was made for; a hold lasts until its clock runs out.
    /// </summary>
    public sealed class VirtualPresses
    {
        private readonly int[] _pressedAt;
        private readonly double[] _heldUntil;

        public VirtualPresses()
        {
            // One slot per GameAction value, sized from the enum's length, so an action whose
            // value is at or beyond that length is ignored by every method.
            int n = Enum.GetValues(typeof(GameAction)).Length;
            _pressedAt = new int[n];
            _heldUntil = new double[n];
            Clear();
        }

        public void Press(GameAction action, int frame)
        {
            int a = (int)action;
            if (a >= 0 && a < _pressedAt.Length) _pressedAt[a] = frame;
        }

        public void Hold(GameAction action, double until)
        {
            int a = (int)action;
            if (a >= 0 && a < _heldUntil.Length) _heldUntil[a] = until;
        }

        /// <summary>Let a hold go before its clock runs out</summary>
        public void Release(GameAction action) { Hold(action, double.NegativeInfinity); }

        public void Clear()
        {
            for (int i = 0; i < _pressedAt.Length; i++)
            {
                // int.MinValue stands for never pressed, so Pressed is false for any ordinary
                // frame number.
                _pressedAt[i] = int.MinValue;
                _heldUntil[i] = double.NegativeInfinity;
            }
        }

        public bool Pressed(GameAction action, int frame)
        {
            int a = (int)action;
            return a >= 0 && a < _pressedAt.Length && _pressedAt[a] == frame;
        }

        public bool Held(GameAction action, int frame, double now)
        {
            int a = (int)action;
            // Held is true in the frame of a press, or while the hold's clock is still ahead of
            // now.
            return a >= 0 && a < _pressedAt.Length && (_pressedAt[a] == frame || now < _heldUntil[a]);
        }

        public bool IsHolding(GameAction action, double now)
        {
            int a = (int)action;
            return a >= 0 && a < _heldUntil.Length && now < _heldUntil[a];
        }
    }
}

/*
 * Captures the next key or gamepad button the player presses so it can be bound to an action, with
 * one capture live at a time. Begin stores a new capture in a static slot and replaces any earlier
 * one. The caller then calls Poll once per frame until it returns something other than Waiting. An
 * answer, a cancel, the timeout or Cancel clears the slot through End. Poll checks the mouse, then
 * the keyboard, then each gamepad, and builds the returned path through ControlPaths. Busy reports
 * a capture that is live or has only just ended, so the press that ended it is not read again as
 * game input.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LannoRex.Game
{
    public sealed class ControlCapture
    {
        /// <summary>
        /// Taken is the only outcome that sets a path; Cancelled is also what a capture gets once
        /// it is no longer the live one.
        /// </summary>
        public enum Outcome { Waiting, Taken, Cancelled, GaveUp }

        /// <summary>
        /// Counted in unscaled seconds from construction, and only exceeded strictly, so exactly
        /// ten seconds still waits.
        /// </summary>
        public const float GiveUpSeconds = 10f;

        /// <summary>
        /// Order decides which press wins when several land on the same frame: the first pad in
        /// Gamepad.all, then the first entry here. Names with a slash are the only ones a stick
        /// capture can accept.
        /// </summary>
        private static readonly (string Name, Func<Gamepad, ButtonControl> Pick)[] s_padButtons =
        {
            (nameof(Gamepad.buttonSouth), pad => pad.buttonSouth),
            (nameof(Gamepad.buttonEast), pad => pad.buttonEast),
            (nameof(Gamepad.buttonWest), pad => pad.buttonWest),
            (nameof(Gamepad.buttonNorth), pad => pad.buttonNorth),
            (nameof(Gamepad.leftShoulder), pad => pad.leftShoulder),
            (nameof(Gamepad.rightShoulder), pad => pad.rightShoulder),
            (nameof(Gamepad.leftTrigger), pad => pad.leftTrigger),
            (nameof(Gamepad.rightTrigger), pad => pad.rightTrigger),
            ("leftStickPress", pad => pad.leftStickButton),
            ("rightStickPress", pad => pad.rightStickButton),
            ("start", pad => pad.startButton),
            ("select", pad => pad.selectButton),
            ("dpad/up", pad => pad.dpad.up),
            ("dpad/down", pad => pad.dpad.down),
            ("dpad/left", pad => pad.dpad.left),
            ("dpad/right", pad => pad.dpad.right),
            ("leftStick/up", pad => pad.leftStick.up),
            ("leftStick/down", pad => pad.leftStick.down),
            ("leftStick/left", pad => pad.leftStick.left),
            ("leftStick/right", pad => pad.leftStick.right),
            ("rightStick/up", pad => pad.rightStick.up),
            ("rightStick/down", pad => pad.rightStick.down),
            ("rightStick/left", pad => pad.rightStick.left),
            ("rightStick/right", pad => pad.rightStick.right),
        };

        private readonly ControlKind _kind;
        private readonly bool _keyboardOnly;
        private readonly bool _takesEscape;
        private readonly bool _backCancels;
        private readonly int _startedAtFrame;
        private readonly float _startedAt;
        /// <summary>
        /// The first modifier key pressed during this capture, held across polls until it is
        /// released or another key is taken.
        /// </summary>
        private string _modifier;

        /// <summary>
        /// Example: after Begin or a Poll at frame 100, Busy stays true through frame 102 even if
        /// polling stops, then false. After End at frame 150, it stays true through 151.
        /// </summary>
        public static bool Busy =>
            (s_waiting != null && Time.frameCount <= s_polledAtFrame + 2)
            || Time.frameCount <= s_endedAtFrame + 1;

        /// <summary>
        /// Runs at subsystem registration, so with domain reload turned off a capture left from an
        /// earlier play session does not survive into the next.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            s_waiting = null;
            s_polledAtFrame = -10;
            s_endedAtFrame = -10;
        }

        private static ControlCapture s_waiting;
        /// <summary>
        /// Starting at -10 keeps Busy false on the first frames: frame 0 is greater than -10 + 2.
        /// </summary>
        private static int s_polledAtFrame = -10;
        private static int s_endedAtFrame = -10;

        private ControlCapture(ControlKind kind, bool keyboardOnly, bool takesEscape, bool backCancels)
        {
            _kind = kind;
            _keyboardOnly = keyboardOnly;
            _takesEscape = takesEscape;
            _backCancels = backCancels;
            _startedAtFrame = Time.frameCount;
            _startedAt = Time.unscaledTime;
        }

        /// <summary>
        /// With both flags off, Escape always cancels and the east pad button binds like any other.
        /// </summary>
        public static ControlCapture Begin(ControlKind kind, bool keyboardOnly)
        {
            return Begin(kind, keyboardOnly, takesEscape: false, backCancels: false);
        }

        public static ControlCapture Begin(
            ControlKind kind, bool keyboardOnly, bool takesEscape, bool backCancels)
        {
            // Replacing the slot makes an earlier capture's Poll return Cancelled and its Cancel
            // do nothing. Marking the frame keeps Busy true before the first Poll.
            s_waiting = new ControlCapture(kind, keyboardOnly, takesEscape, backCancels);
            s_polledAtFrame = Time.frameCount;
            return s_waiting;
        }

        /// <summary>
        /// For Menu and Back, pressing Escape binds Escape instead of cancelling.
        /// </summary>
        public static bool TakesEscape(GameAction action)
        {
            return action == GameAction.Menu || action == GameAction.Back;
        }

        public static bool BackCancels(GameAction action, ControlDevice lastUsed)
        {
            // Binding Back itself can still take the east button, even from a gamepad.
            return lastUsed == ControlDevice.Gamepad && action != GameAction.Back;
        }

        public void Cancel()
        {
            // A stale capture must not end a newer one that replaced it.
            if (ReferenceEquals(s_waiting, this))
            {
                End();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match returns: start frame, timeout, mouse,
        /// Escape, other keys, released modifier, then pads. Device stays Keyboard unless a pad
        /// button is taken.
        /// </summary>
        public Outcome Poll(out ControlDevice device, out string path)
        {
            device = ControlDevice.Keyboard;
            path = null;
            if (!ReferenceEquals(s_waiting, this))
            {
                return Outcome.Cancelled;
            }
            // Refreshing this frame keeps Busy true while the caller keeps polling.
            s_polledAtFrame = Time.frameCount;
            // Whatever was pressed on the frame that started the capture must not
            // be taken for what the player is choosing now.
            if (Time.frameCount <= _startedAtFrame)
            {
                return Outcome.Waiting;
            }
            // The timer runs on real time, so a pause menu with time stopped still
            // lets go.
            if (Time.unscaledTime - _startedAt > GiveUpSeconds)
            {
                return End(Outcome.GaveUp);
            }

            // A mouse click cancels rather than binding anything.
            Mouse mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
            {
                return End(Outcome.Cancelled);
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Escape cancels, unless the action takes Escape itself.
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    if (!_takesEscape)
                    {
                        return End(Outcome.Cancelled);
                    }
                    path = ControlPaths.Key("escape");
                    return End(Outcome.Taken);
                }

                // Refused keys are skipped without cancelling, so pressing one just leaves the
                // capture waiting.
                foreach (KeyControl key in keyboard.allKeys)
                {
                    if (key == null || !key.wasPressedThisFrame || Refused(key.name))
                    {
                        continue;
                    }
                    if (ControlPaths.IsModifierName(key.name))
                    {
                        // Pressing a modifier just remembers it; the first one
                        // pressed is kept.
                        _modifier = _modifier ?? ControlPaths.Canonical(key.name);
                        continue;
                    }
                    // The chord comes from what is held now, not from _modifier. Ctrl wins over
                    // Alt, and Shift never forms a chord: Shift held then K yields the plain K
                    // path. Stick captures never chord.
                    string modifier = _kind == ControlKind.Stick
                        ? null
                        : keyboard.ctrlKey.isPressed ? "ctrl" : keyboard.altKey.isPressed ? "alt" : null;
                    // Alt+Tab and Alt+F4 reach Windows whatever the game has bound.
                    if (modifier == "alt" && (key.name == "tab" || key.name == "f4"))
                    {
                        return End(Outcome.Cancelled);
                    }
                    path = modifier != null ? ControlPaths.Chord(modifier, key.name) : ControlPaths.Key(key.name);
                    return End(Outcome.Taken);
                }

                // Holding Ctrl while choosing a plain key makes a chord; letting go
                // without pressing anything settles for the modifier on its own.
                if (_modifier != null && !Held(keyboard, _modifier))
                {
                    // Held is false for any name other than shift, ctrl or alt, so such a stored
                    // modifier is taken on the next poll that has no other key.
                    path = ControlPaths.Key(_modifier);
                    return End(Outcome.Taken);
                }
            }

            // Keyboard-only captures ignore pads entirely, so a pad press neither binds nor
            // cancels.
            if (_keyboardOnly)
            {
                // Nothing pressed yet; any modifier stays pending.
                return Outcome.Waiting;
            }

            foreach (Gamepad pad in Gamepad.all)
            {
                foreach ((string name, Func<Gamepad, ButtonControl> pick) in s_padButtons)
                {
                    ButtonControl button = pick(pad);
                    if (button == null || !button.wasPressedThisFrame)
                    {
                        continue;
                    }
                    // B is the menu's own back on a gamepad, so pressing it to close
                    // is not a legal answer to any other action.
                    if (_backCancels && name == nameof(Gamepad.buttonEast))
                    {
                        return End(Outcome.Cancelled);
                    }
                    // For a stick capture, a button that is not a stick or dpad direction yields
                    // null and is skipped. For example, South while binding a stick leaves the
                    // capture waiting.
                    string taken = PadPath(name, _kind);
                    if (taken != null)
                    {
                        device = ControlDevice.Gamepad;
                        path = taken;
                        return End(Outcome.Taken);
                    }
                }
            }
            return Outcome.Waiting;
        }

        /// <summary>
        /// Button kinds pass the name straight through. Stick kinds keep only the part before the
        /// first slash: "leftStick/up" gives the path for "leftStick", while "buttonSouth" or "/up"
        /// gives null. A null or empty name also gives null.
        /// </summary>
        public static string PadPath(string name, ControlKind kind)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (kind == ControlKind.Button)
            {
                return ControlPaths.Button(name);
            }
            // A stick binds as the whole stick or dpad.
            int slash = name.IndexOf('/');
            string root = slash > 0 ? name.Substring(0, slash) : null;
            if (root != "leftStick" && root != "rightStick" && root != "dpad")
            {
                return null;
            }
            return ControlPaths.Button(root);
        }

        /// <summary>
        /// These names can never be bound. Escape reaches this check only after the Escape branch
        /// above has already handled it.
        /// </summary>
        public static bool Refused(string name)
        {
            return name == "escape"
                || name == "leftMeta" || name == "rightMeta"
                || name == "contextMenu" || name == "printScreen";
        }

        private static bool Held(Keyboard keyboard, string modifier)
        {
            switch (modifier)
            {
                case "shift":
                    return keyboard.shiftKey.isPressed;
                case "ctrl":
                    return keyboard.ctrlKey.isPressed;
                case "alt":
                    return keyboard.altKey.isPressed;
                default:
                    return false;
            }
        }

        private Outcome End(Outcome outcome)
        {
            End();
            return outcome;
        }

        private void End()
        {
            // Clearing the slot makes any later Poll on this instance return Cancelled.
            s_waiting = null;
            // Never again this frame: a single-frame trigger would still read as
            // pressed by now and could stand for a different action.
            s_endedAtFrame = Time.frameCount;
        }
    }
}

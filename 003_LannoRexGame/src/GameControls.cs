using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LannoRex.Game
{
    /// <summary>
    /// Builds an input action map from the current controls and answers whether an action was pressed, held or moved,
    /// by the player or by remote presses. It also tracks which device and controller style was last used.
    /// </summary>
    public static class GameControls
    {
        /// <summary>How far a stick must be moved before it counts as use.</summary>
        public const float StickUseMagnitude = 0.5f;

        /// <summary>The key map the actions were built from.</summary>
        private static InputActionMap s_map;
        /// <summary>
        /// Indexed by the GameAction value, like the bindings; null until the map is built.
        /// </summary>
        private static InputAction[] s_actions;

        /// <summary>The chord action of each action, or null where it has none.</summary>
        private static InputAction[] s_chords;
        /// <summary>
        /// The controls that carry a chord, by control name, so a plain press on them can be held
        /// back while a modifier is down.
        /// </summary>
        private static readonly HashSet<string> s_chordKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>The chord actions that stand on each action's plain keys.</summary>
        private static InputAction[][] s_rivals;

        private static bool s_padUsed;
        private static PadStyle s_padStyle;

        /// <summary>The style of the most recently used controller, or of the connected one until a controller is used.</summary>
        public static PadStyle PadStyle
        {
            // Until a controller sends input, the connected one's style is shown. After that, the
            // last one used is kept even if it is unplugged.
            get => s_padUsed ? s_padStyle : StyleOf(Gamepad.current);
        }

        /// <summary>Raised when the device the controls are drawn for changes.</summary>
        public static event Action DeviceChanged;

        public static ControlDevice Device { get; private set; } = ControlDevice.Keyboard;

        /// <summary>Raised when the controls change.</summary>
        public static event Action BindingsChanged;

        /// <summary>Rises whenever the controls or the device change, so prompts drawn before can be drawn again.</summary>
        public static int PromptVersion { get; private set; }

        public static bool PadConnected => Gamepad.current != null;

        public static VirtualPresses Remote { get; } = new VirtualPresses();

        public static bool PressedHere(GameAction action)
        {
            if (!Find(action, out InputAction plain, out InputAction chord))
            {
                return false;
            }

            // && binds tighter than ||: a chord press counts on its own, and a plain press counts
            // only when no chord took it.
            return plain?.WasPressedThisFrame() == true && !TakenByChord(plain, action, false) || chord?.WasPressedThisFrame() == true;
        }

        /// <summary>
        /// Runs before a scene loads, so statics are reset even when domain reload is turned off in
        /// the editor.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            if (s_map != null)
            {
                s_map.actionTriggered -= HandleTriggered;
            }

            s_map = null;
            s_actions = null;
            s_chords = null;
            s_rivals = null;
            s_chordKeys.Clear();
            Remote.Clear();
            ControlSet.MakeCurrent(null);
            Device = ControlDevice.Keyboard;
            s_padUsed = false;
            s_padStyle = PadStyle.Xbox;
            // Subscribers from an earlier play session are dropped with the rest.
            DeviceChanged = null;
            BindingsChanged = null;
            PromptVersion++;
        }

        public static void Follow(LannoRexSettings settings)
        {
            Use(ControlSet.From(settings));
        }

        public static void Use(ControlSet set)
        {
            set = set ?? ControlSet.Defaults;
            // An equal set is ignored, so the map is not rebuilt and prompts are not redrawn for
            // nothing.
            if (set.SameAs(ControlSet.Current))
            {
                return;
            }

            ControlSet.MakeCurrent(set);
            // The map is dropped here and built again lazily on the next query.
            DropMap();
            PromptVersion++;
            BindingsChanged?.Invoke();
        }

        public static bool Pressed(GameAction action)
        {
            // Remote presses come first and count on their own; chords do not hold them back.
            return Remote.Pressed(action, Time.frameCount) || PressedHere(action);
        }

        /// <summary>
        /// A plain press is heard only when no chord on the same key was pressed with it and no modifier of a chord key
        /// is held.
        /// </summary>
        public static bool PlainPressHeard(bool pressed, bool chordOnTheSameKeyPressed, bool modifierHeldOnAChordKey)
        {
            return pressed && !chordOnTheSameKeyPressed && !modifierHeldOnAChordKey;
        }

        public static bool Held(GameAction action)
        {
            if (Remote.Held(action, Time.frameCount, Time.unscaledTimeAsDouble))
            {
                return true;
            }

            if (!Find(action, out InputAction plain, out InputAction chord))
            {
                return false;
            }

            return plain?.IsPressed() == true && !TakenByChord(plain, action, true) || chord?.IsPressed() == true;
        }

        /// <summary>The stick action's direction this frame; zero where the action is not a stick or has no input.</summary>
        public static Vector2 Direction(GameAction action)
        {
            ControlBinding binding = ControlSet.Current.Of(action);
            if (binding == null || binding.Kind != ControlKind.Stick || !Find(action, out InputAction move, out InputAction _))
            {
                return Vector2.zero;
            }

            // The plain action of a stick is its Vector2 action; it may be null when the map
            // failed to build.
            return move != null ? move.ReadValue<Vector2>() : Vector2.zero;
        }

        private static bool Find(GameAction action, out InputAction plain, out InputAction chord)
        {
            plain = chord = null;
            // Built on first use after each change; outside play mode nothing is built and every
            // query answers false.
            if (s_actions == null && !Build())
            {
                return false;
            }

            int index = (int)action;
            if (index < 0 || index >= s_actions.Length)
            {
                return false;
            }

            plain = s_actions[index];
            chord = s_chords[index];
            return true;
        }

        private static bool TakenByChord(InputAction plain, GameAction action, bool held)
        {
            InputAction[] rivals = s_rivals != null && (int)action < s_rivals.Length ? s_rivals[(int)action] : null;
            if (rivals == null)
            {
                return false;
            }

            bool chordPressed = false;
            for (int i = 0; i < rivals.Length && !chordPressed; i++)
            {
                // Stops at the first rival chord that is down; a held plain key yields to a held
                // chord, and a new press to a new chord.
                chordPressed = held ? rivals[i].IsPressed() : rivals[i].WasPressedThisFrame();
            }

            InputControl control = plain.activeControl;
            Keyboard keyboard = control?.device as Keyboard;
            // Ctrl or Alt held on a chord key holds back the plain press even when no chord has
            // fired, so a modifier pressed a moment early does not set off both.
            bool modifierHeld = keyboard != null && s_chordKeys.Contains(control.name)
                                && (keyboard.ctrlKey.isPressed || keyboard.altKey.isPressed);
            return !PlainPressHeard(true, chordPressed, modifierHeld);
        }

        /// <summary>The other actions whose chords stand on one of this action's plain keys.</summary>
        public static List<GameAction> ChordsOnKeysOf(ControlSet set, GameAction action)
        {
            List<GameAction> chorded = new List<GameAction>();
            ControlBinding binding = set?.Of(action);
            if (binding == null || binding.Kind != ControlKind.Button)
            {
                return chorded;
            }

            foreach (ControlBinding other in set.All)
            {
                if (other.Action == action || other.Kind != ControlKind.Button || chorded.Contains(other.Action))
                {
                    continue;
                }

                foreach (string path in other.Keys)
                {
                    // Only the chord's key is matched against this action's plain keys; the
                    // modifier plays no part.
                    if (ControlPaths.SplitChord(path, out string modifier, out string key) && UsesPlainKey(binding.Keys, key))
                    {
                        chorded.Add(other.Action);
                        break;
                    }
                }
            }

            return chorded;
        }

        private static bool UsesPlainKey(IReadOnlyList<string> paths, string key)
        {
            foreach (string path in paths)
            {
                if (!ControlPaths.IsChord(path) && ControlPaths.Overlap(path, key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether an input counts as the player using the controls: any button, or a stick moved far enough.</summary>
        public static bool CountsAsUse(bool stick, float magnitude)
        {
            return !stick || magnitude >= StickUseMagnitude;
        }

        private static void HandleTriggered(InputAction.CallbackContext context)
        {
            if (!context.performed || context.control == null)
            {
                return;
            }

            // Value-typed actions are the sticks; button presses always count.
            if (!CountsAsUse(context.action != null && context.action.type == InputActionType.Value, context.control.EvaluateMagnitude()))
            {
                return;
            }

            InputDevice device = context.control.device;
            bool pad = device is Gamepad;
            ControlDevice kind = pad ? ControlDevice.Gamepad : ControlDevice.Keyboard;
            PadStyle style = pad ? StyleOf(device) : s_padStyle;
            // No change and no redraw when the device and style are as they were. The first
            // controller press still goes through, so s_padUsed gets set.
            if (kind == Device && style == s_padStyle && (s_padUsed || !pad))
            {
                return;
            }

            Device = kind;
            // Never cleared by keyboard use, so the last controller's style is kept for the next
            // time a controller is used.
            s_padUsed |= pad;
            s_padStyle = style;
            PromptVersion++;
            DeviceChanged?.Invoke();
        }

        /// <summary>A DualShock device whose layout names the DualSense is a DualSense; any other DualShock is PlayStation.</summary>
        private static PadStyle StyleOf(InputDevice device)
        {
            if (device is UnityEngine.InputSystem.DualShock.DualShockGamepad)
            {
                return device.layout != null && device.layout.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0
                    ? PadStyle.DualSense : PadStyle.PlayStation;
            }
            return PadStyle.Xbox;
        }

        // --- building the map ---

        private static bool Build()
        {
            // The map is built only while the game is running.
            if (!Application.isPlaying)
            {
                return false;
            }

            try
            {
                MakeMap(ControlSet.Current);
            }
            catch (Exception error)
            {
                GolfLog.Error("Controls", "The keys and controller buttons could not be set up.", error);
                DropMap();
                // Empty actions: nothing is heard, and there are no chords to find.
                s_actions = new InputAction[ControlLayout.Defaults.Count];
                s_chords = new InputAction[ControlLayout.Defaults.Count];
            }

            // True even after a failure, because the empty arrays are in place.
            return true;
        }

        /// <summary>One action per control with its plain keys and controller buttons, and a separate chord action where
        /// any of its keys needs a modifier.</summary>
        private static void MakeMap(ControlSet set)
        {
            InputActionMap map = new InputActionMap("Home Nine");
            InputAction[] actions = new InputAction[set.All.Count];
            InputAction[] chords = new InputAction[set.All.Count];
            s_chordKeys.Clear();
            foreach (ControlBinding binding in set.All)
            {
                string name = binding.Action.ToString();
                InputAction action;
                if (binding.Kind == ControlKind.Stick)
                {
                    action = map.AddAction(name, binding: null, interactions: null, processors: null, groups: null, expectedControlLayout: "Vector2");
                    if (binding.Keys.Count == 4)
                    {
                        InputActionSetupExtensions.CompositeSyntax arrows = action.AddCompositeBinding(
                            binding.Normalized ? "2DVector(mode=0)" : "2DVector(mode=1)");
                        // Keys are stored up, down, left, right — the order Fit demands four of.
                        arrows = arrows.With("Up", binding.Keys[0]);
                        arrows = arrows.With("Down", binding.Keys[1]);
                        arrows = arrows.With("Left", binding.Keys[2]);
                        arrows.With("Right", binding.Keys[3]);
                    }
                }
                else
                {
                    action = map.AddAction(name, InputActionType.Button);
                    foreach (string path in binding.Keys)
                    {
                        if (ControlPaths.SplitChord(path, out string modifier, out string chord))
                        {
                            // One chord action per action, made when the first chord key is met
                            // and shared by all its other chord keys.
                            InputAction pressed = chords[(int)binding.Action] ?? (chords[(int)binding.Action] =
                                map.AddAction(name + "Chord", InputActionType.Button));
                            pressed.AddCompositeBinding("OneModifier").With("Modifier", modifier).With("Binding", chord);
                            s_chordKeys.Add(ControlPaths.Control(chord));
                        }
                        else
                        {
                            action.AddBinding(path);
                        }
                    }
                }

                // Controller buttons go on the plain action, even for a stick, where a single
                // stick path gives the Vector2.
                foreach (string path in binding.Pad)
                {
                    action.AddBinding(path);
                }

                actions[(int)binding.Action] = action;
            }

            // The chord actions standing on each action's plain keys.
            InputAction[][] rivals = new InputAction[set.All.Count][];
            // With no chord keys anywhere, every rival entry stays null and nothing is held back.
            if (s_chordKeys.Count > 0)
            {
                foreach (ControlBinding binding in set.All)
                {
                    List<GameAction> chorded = ChordsOnKeysOf(set, binding.Action);
                    if (chorded.Count != 0)
                    {
                        List<InputAction> takers = new List<InputAction>();
                        foreach (GameAction option in chorded)
                        {
                            if (chords[(int)option] != null)
                            {
                                takers.Add(chords[(int)option]);
                            }
                        }

                        rivals[(int)binding.Action] = takers.Count > 0 ? takers.ToArray() : null;
                    }
                }
            }

            // Hooked up before Enable, so the first input already updates the device.
            map.actionTriggered += HandleTriggered;
            map.Enable();
            s_map = map;
            s_actions = actions;
            s_chords = chords;
            s_rivals = rivals;
        }

        private static void DropMap()
        {
            if (s_map != null)
            {
                s_map.actionTriggered -= HandleTriggered;
                s_map.Disable();
                // Unhooked before disposing, so a dropped map can never raise HandleTriggered
                // again.
                s_map.Dispose();
            }

            s_map = null;
            s_actions = null;
            s_chords = null;
            s_rivals = null;
            s_chordKeys.Clear();
        }
    }
}

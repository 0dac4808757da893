/*
 * Keeps one set of controls as an array of bindings indexed by action number, built from a
 * layout's defaults and then adjusted by saved entries or by changes from the menu. From replays
 * saved entries through the same Fit and MayUseAll checks that Change uses. Overrides writes out
 * only the keyboard and gamepad lists that differ from the layout. Change leaves the set it is
 * called on as it was: it clones the array, gives the action its new switches, and lets each
 * clashing groupmate hand over its overlapping switch through GiveWay. The static Current is the
 * set GameControls builds its input map from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// What the player has asked for: each usable action mapped to its keys and controller buttons, starting from the layout
    /// they chose. The defaults are built-in, and only what the player changed is written down.
    ///
    /// A change that does not fit is refused, and where two actions would share a switch, the one that had it gives way.
    /// </summary>
    public sealed class ControlSet
    {
        /// <summary>
        /// Static initializers run in text order, so Defaults is already set when Current is
        /// initialized from it on the next property.
        /// </summary>
        public static ControlSet Defaults { get; } = For(KeyLayout.HomeNine);

        /// <summary>The ones in effect now.</summary>
        public static ControlSet Current { get; private set; } = Defaults;

        /// <summary>
        /// A null set falls back to Defaults, so Current is never null.
        /// </summary>
        internal static void MakeCurrent(ControlSet set) => Current = set ?? Defaults;

        public KeyLayout Layout { get; }

        /// <summary>
        /// One binding per action, at the index given by the action's enum value, which Of, From
        /// and Change all rely on.
        /// </summary>
        private readonly ControlBinding[] _bindings;

        private ControlSet(KeyLayout layout, ControlBinding[] bindings)
        {
            Layout = layout;
            _bindings = bindings;
        }

        public IReadOnlyList<ControlBinding> All => _bindings;

        public ControlBinding Of(GameAction action)
        {
            int index = (int)action;
            // A value outside the array gives null rather than an exception; Change and Clashes
            // take their binding from here.
            return index < 0 || index >= _bindings.Length ? null : _bindings[index];
        }

        // --- from the settings file ---

        /// <summary>The layout's own controls; an unknown layout falls back to the original one.</summary>
        public static ControlSet For(KeyLayout layout)
        {
            // The bindings are copied into a fresh array, so From can replace entries in place
            // without writing into the list ControlLayout.For returned.
            return new ControlSet(
                Enum.IsDefined(typeof(KeyLayout), layout) ? layout : KeyLayout.HomeNine,
                new List<ControlBinding>(ControlLayout.For(layout)).ToArray());
        }

        public static ControlSet From(LannoRexSettings settings)
        {
            // Without settings the result is the shared Defaults instance, not a fresh copy.
            return settings == null ? Defaults : From(settings.keyLayout, settings.controlOverrides);
        }

        public static ControlSet From(KeyLayout layout, IEnumerable<ControlOverride> overrides)
        {
            ControlSet set = For(layout);
            if (overrides == null)
            {
                return set;
            }

            // This array belongs to the set made just above, so it is filled in place before the
            // set is returned.
            ControlBinding[] bindings = set._bindings;
            foreach (ControlOverride entry in overrides)
            {
                GameAction action;
                ControlDevice device;
                // Entries with an unknown action name or a device other than "keyboard" or
                // "gamepad" are skipped without a message.
                if (!Read(entry, out action, out device))
                {
                    continue;
                }

                // The binding is read back from the array, so a second entry for the same action
                // builds on what the first one set.
                ControlBinding binding = bindings[(int)action];
                // A missing path list counts as empty; for a button that passes both checks and
                // clears the device, while a keyboard stick needs exactly four.
                string[] paths = entry.paths ?? new string[0];
                // The same rules as a change from the menu: a bad entry is set aside and the layout's own keys stand.
                if (binding.Changeable && Fit(binding.Kind, device, paths) && MayUseAll(action, paths))
                {
                    bindings[(int)action] = binding.With(device, paths);
                }
            }

            return set;
        }

        /// <summary>How many of the actions have changed keyboard keys — the number the menu shows.</summary>
        public int ChangedKeys()
        {
            // Overrides gives each action at most one keyboard entry, so this counts actions, not
            // keys.
            int count = 0;
            foreach (ControlOverride entry in Overrides())
            {
                if (entry.device == "keyboard")
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Only what differs from the chosen layout.</summary>
        public List<ControlOverride> Overrides()
        {
            List<ControlOverride> overrides = new List<ControlOverride>();
            IReadOnlyList<ControlBinding> defaults = ControlLayout.For(Layout);
            // defaults[i] is matched to _bindings[i] by position, so both lists must hold the
            // actions in the same order.
            for (int i = 0; i < _bindings.Length; i++)
            {
                ControlBinding binding = _bindings[i];
                // Only what the player can change.
                if (!binding.Changeable)
                {
                    continue;
                }

                // Same is order-sensitive, so the same keys listed in another order are still
                // written out as a change.
                if (!Same(binding.Keys, defaults[i].Keys))
                {
                    overrides.Add(new ControlOverride
                    {
                        action = binding.Action.ToString(),
                        device = "keyboard",
                        paths = ToArray(binding.Keys)
                    });
                }

                if (!Same(binding.Pad, defaults[i].Pad))
                {
                    overrides.Add(new ControlOverride
                    {
                        action = binding.Action.ToString(),
                        device = "gamepad",
                        paths = ToArray(binding.Pad)
                    });
                }
            }

            return overrides;
        }

        // --- comparing ---

        public bool SameAs(ControlSet other)
        {
            // Only Layout and the key and pad lists are compared; two sets that differ in nothing
            // else count as the same, which lets GameControls.Use skip rebuilding its map.
            if (other == null || other.Layout != Layout || other._bindings.Length != _bindings.Length)
            {
                return false;
            }

            for (int i = 0; i < _bindings.Length; i++)
            {
                if (!Same(_bindings[i].Keys, other._bindings[i].Keys) || !Same(_bindings[i].Pad, other._bindings[i].Pad))
                {
                    return false;
                }
            }

            return true;
        }

        // --- picked in the menu ---

        /// <summary>Another layout's keys, keeping only the controller buttons the player re-pointed.</summary>
        public ControlSet WithLayout(KeyLayout layout)
        {
            // Keyboard changes are dropped because they belonged to the old layout's keys.
            List<ControlOverride> keep = new List<ControlOverride>();
            foreach (ControlOverride entry in Overrides())
            {
                if (entry.device == "gamepad")
                {
                    keep.Add(entry);
                }
            }

            // The kept controller entries pass through From's checks again, so any the new layout
            // will not accept are dropped.
            return From(layout, keep);
        }

        /// <summary>
        /// Every change on both devices is lost; only the layout stays.
        /// </summary>
        public ControlSet Reset() => For(Layout);

        /// <summary>
        /// The chosen controls with one action given these switches, any action that wanted them put somewhere else, or the reason
        /// nothing was changed.
        /// </summary>
        public ControlChange Change(GameAction action, ControlDevice device, IReadOnlyList<string> paths)
        {
            // Checks run in a fixed order and the first failure is the refusal reported: Fixed,
            // then DoesNotFit, then WorksTheMenus, then StickNeedsItsKeys.
            ControlBinding binding = Of(action);
            if (binding == null || !binding.Changeable)
            {
                return new ControlChange(null, ControlRefusal.Fixed, null);
            }

            // Unlike From, an empty list is refused here, so the menu cannot leave a control with
            // nothing on a device.
            string[] wanted = paths == null ? new string[0] : ToArray(paths);
            if (wanted.Length == 0 || !Fit(binding.Kind, device, wanted))
            {
                return new ControlChange(null, ControlRefusal.DoesNotFit, null);
            }

            if (!MayUseAll(action, wanted))
            {
                return new ControlChange(null, ControlRefusal.WorksTheMenus, null);
            }

            // The action's previous switches on this device are what a displaced groupmate may be
            // given instead.
            IReadOnlyList<string> old = binding.On(device);
            // A shallow clone: this set's array is left as it was and bindings are swapped with
            // With rather than edited, so a refused change leaves this set as it was.
            ControlBinding[] bindings = (ControlBinding[])_bindings.Clone();
            bindings[(int)action] = binding.With(device, wanted);

            List<ControlMove> moves = new List<ControlMove>();
            foreach (ControlGroup group in ControlLayout.Groups)
            {
                if (!Contains(group.Actions, action))
                {
                    continue;
                }

                foreach (GameAction other in group.Actions)
                {
                    // The new binding is already in the cloned array, so later checks in GiveWay
                    // and FreeFor see the action holding its wanted switches.
                    if (other != action && !ControlLayout.MayShare(action, other)
                        && !GiveWay(bindings, other, device, wanted, old, binding.Kind, moves))
                    {
                        // The moves gathered so far are thrown away along with the clone.
                        return new ControlChange(null, ControlRefusal.StickNeedsItsKeys, null);
                    }
                }
            }

            // Moves lists every switch a groupmate lost and what, if anything, replaced it.
            return new ControlChange(new ControlSet(Layout, bindings), ControlRefusal.None, moves);
        }

        private static bool GiveWay(ControlBinding[] bindings, GameAction other, ControlDevice device,
            string[] wanted, IReadOnlyList<string> old, ControlKind kind, List<ControlMove> moves)
        {
            // Reads from the shared working array, so earlier give-ways in the same change are
            // already visible.
            ControlBinding binding = bindings[(int)other];
            List<string> current = new List<string>(binding.On(device));
            bool disturbed = false;
            for (int i = 0; i < current.Count; i++)
            {
                // overlap is a position in wanted, not in current.
                int overlap = IndexOfOverlap(wanted, current[i]);
                if (overlap < 0)
                {
                    continue;
                }

                string now = current[i];

                // The action that lets go takes the changed action's old switch, if it can hold it and nothing else has it.
                string replacement = kind == ControlKind.Stick && device == ControlDevice.Keyboard
                    ? (overlap < old.Count ? old[overlap] : null)
                    : (old.Count > 0 ? old[0] : null);
                // After one switch has been replaced, a second overlap finds the replacement
                // already in current and fails here, so the old switch is handed over at most once
                // per action.
                bool free = replacement != null && ControlPaths.Fits(replacement, device, binding.Kind)
                            && ControlLayout.MayUse(other, replacement)
                            && IndexOfOverlap(current, replacement) < 0 && IndexOfOverlap(wanted, replacement) < 0
                            && FreeFor(bindings, other, device, replacement);
                if (free)
                {
                    current[i] = replacement;
                    moves.Add(new ControlMove(other, device, now, replacement));
                    disturbed = true;
                    continue;
                }

                // A stick cannot lose a direction.
                if (binding.Kind == ControlKind.Stick)
                {
                    // Returning false makes Change refuse as a whole, since a stick without all
                    // four directions cannot be built.
                    return false;
                }

                // i is stepped back so the entry that slides into this slot is still checked.
                current.RemoveAt(i--);
                moves.Add(new ControlMove(other, device, now, null));
                disturbed = true;
            }

            if (disturbed)
            {
                // The binding is replaced only when something moved, so an untouched groupmate
                // keeps its own instance.
                bindings[(int)other] = binding.With(device, current);
            }

            return true;
        }

        /// <summary>
        /// True when no groupmate of the action that may not share with it already has a switch
        /// overlapping this one on this device.
        /// </summary>
        private static bool FreeFor(ControlBinding[] bindings, GameAction action, ControlDevice device, string path)
        {
            foreach (ControlGroup group in ControlLayout.Groups)
            {
                if (!Contains(group.Actions, action))
                {
                    continue;
                }

                foreach (GameAction other in group.Actions)
                {
                    if (other != action && !ControlLayout.MayShare(action, other)
                        && IndexOfOverlap(bindings[(int)other].On(device), path) >= 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Two actions on one key where neither may share it.</summary>
        public List<string> Clashes()
        {
            // Each message reads as group name, the two actions, then the path, for example
            // "Group: A and B on path"; a clash is listed once for each path of the first action
            // that overlaps.
            List<string> found = new List<string>();
            foreach (ControlGroup group in ControlLayout.Groups)
            {
                IReadOnlyList<GameAction> actions = group.Actions;
                for (int i = 0; i < actions.Count; i++)
                {
                    for (int j = i + 1; j < actions.Count; j++)
                    {
                        if (ControlLayout.MayShare(actions[i], actions[j]))
                        {
                            continue;
                        }

                        // Clashes on each device are looked for separately; a key and a controller
                        // button never clash.
                        foreach (ControlDevice device in new[] { ControlDevice.Keyboard, ControlDevice.Gamepad })
                        {
                            foreach (string path in Of(actions[i]).On(device))
                            {
                                if (IndexOfOverlap(Of(actions[j]).On(device), path) >= 0)
                                {
                                    found.Add(group.Name + ": " + actions[i] + " and " + actions[j] + " on " + path);
                                }
                            }
                        }
                    }
                }
            }

            return found;
        }

        // --- reading and checking a saved file ---

        private static bool Read(ControlOverride entry, out GameAction action, out ControlDevice device)
        {
            // Out parameters need a value even on failure; the values set here mean nothing when
            // false is returned.
            action = GameAction.Hit;
            device = ControlDevice.Keyboard;
            if (entry == null || string.IsNullOrEmpty(entry.action))
            {
                return false;
            }

            // A string argument is matched against enum names exactly, so a number or a name in
            // another case is refused.
            if (!Enum.IsDefined(typeof(GameAction), entry.action))
            {
                return false;
            }

            action = (GameAction)Enum.Parse(typeof(GameAction), entry.action);

            // The device words are compared ordinally and must be lowercase exactly.
            if (entry.device == "keyboard")
            {
                device = ControlDevice.Keyboard;
            }
            else if (entry.device == "gamepad")
            {
                device = ControlDevice.Gamepad;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>At most eight switches and none twice — and four on a stick from the keys, one on a controller.</summary>
        private static bool Fit(ControlKind kind, ControlDevice device, IReadOnlyList<string> paths)
        {
            if (paths.Count > 8)
            {
                return false;
            }

            // && binds tighter than ?:, so a keyboard stick needs exactly four paths, a controller
            // stick at most one, and a button passes here at any count up to eight.
            if (kind == ControlKind.Stick && device == ControlDevice.Keyboard ? paths.Count != 4
                : kind == ControlKind.Stick && paths.Count > 1)
            {
                return false;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                if (!ControlPaths.Fits(paths[i], device, kind))
                {
                    return false;
                }

                // Each path is checked only against earlier ones, so every pair is tested once.
                for (int j = 0; j < i; j++)
                {
                    if (ControlPaths.Overlap(paths[i], paths[j]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool MayUseAll(GameAction action, IReadOnlyList<string> paths)
        {
            // An empty list passes.
            for (int i = 0; i < paths.Count; i++)
            {
                if (!ControlLayout.MayUse(action, paths[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The first of the paths that could hear the same press as this one, or -1.</summary>
        private static int IndexOfOverlap(IReadOnlyList<string> paths, string path)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                // Matching uses Overlap rather than string equality, so two different paths that
                // the same press could trigger still count as the same switch.
                if (ControlPaths.Overlap(paths[i], path))
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool Contains(IReadOnlyList<GameAction> actions, GameAction action)
        {
            for (int i = 0; i < actions.Count; i++)
            {
                if (actions[i] == action)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Same(IReadOnlyList<string> a, IReadOnlyList<string> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                // Ordinal and position by position: the same switches in another order are
                // different.
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private static string[] ToArray(IReadOnlyList<string> paths)
        {
            // A fresh array, so later changes to the caller's list never reach the binding.
            string[] copy = new string[paths.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = paths[i];
            }

            return copy;
        }
    }
}

/*
 * Keeps UI labels showing the keys or controller buttons of the controls in effect, and answers
 * with the words for one action's keys. Each label is wrapped in a Cap and named right away; while
 * the label is on a panel it sits in s_shown, and the first label shown subscribes Refresh to both
 * GameControls events, which renames every shown label. Now caches the words per action and works
 * them out again only when GameControls.PromptVersion has moved. LatePress is a small
 * frame-stamped flag for taking a press after it was first heard.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Labels that name the keys or controller buttons of the controls in effect, redrawn whenever the device in use
    /// or the controls change.
    /// </summary>
    public static class KeyCaps
    {
        /// <summary>
        /// Set once the first label is shown, so Refresh is subscribed to each event only once.
        /// </summary>
        private static bool s_listening;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            // Resetting s_listening lets the next shown label subscribe again; clearing s_now
            // forces every cached word to be worked out anew.
            s_shown.Clear();
            s_listening = false;
            Array.Clear(s_now, 0, s_now.Length);
        }

        public static void Follow(UnityEngine.UIElements.Label label, KeyStyle style, params GameAction[] actions)
        {
            if (label != null)
            {
                // The text comes from the actions' current keys or buttons, in the label's style
                // and separated by spaces.
                Track(new Cap { Label = label, Style = style, Actions = actions });
            }
        }

        public static void Follow(UnityEngine.UIElements.Label label, string keyboard, string pad)
        {
            if (label != null)
            {
                // Null words become empty; the controller words are shown only when not empty,
                // otherwise the keyboard words stand.
                Track(new Cap { Label = label, Keyboard = keyboard ?? string.Empty, Pad = pad ?? string.Empty });
            }
        }

        /// <summary>A label for one fixed key and controller button, whatever the controls say.</summary>
        public static void FollowFixed(UnityEngine.UIElements.Label label, KeyStyle style, string keyPath, string padPath)
        {
            if (label != null)
            {
                // A non-null KeyPath is what makes Name treat this label as fixed, ahead of any
                // actions.
                Track(new Cap { Label = label, Style = style, KeyPath = keyPath, PadPath = padPath });
            }
        }

        /// <summary>The current words for an action's keys, or empty; worked out again only when the prompts change.</summary>
        public static string Now(GameAction action)
        {
            int index = (int)action;
            if (index < 0 || index >= s_now.Length)
            {
                return string.Empty;
            }

            // The null check covers the first call, since s_nowVersion starts at zero and may
            // already equal PromptVersion.
            if (s_now[index] == null || s_nowVersion[index] != GameControls.PromptVersion)
            {
                ControlDevice device = GameControls.Device;
                // The controller style only matters on a gamepad; on the keyboard Xbox is passed
                // as a placeholder.
                PadStyle style = device == ControlDevice.Gamepad ? GameControls.PadStyle : PadStyle.Xbox;
                s_now[index] = ControlNames.For(device, style, KeyStyle.Upper, " ", new[] { action });
                s_nowVersion[index] = GameControls.PromptVersion;
            }

            return s_now[index];
        }

        /// <summary>The words followed by the action's keys in brackets, where it has any.</summary>
        public static string Tagged(string words, GameAction action)
        {
            string keys = Now(action);
            if (keys.Length <= 0)
            {
                return words;
            }

            // For example, words "Hit" with keys "SPACE" give "Hit   (SPACE)", with three spaces.
            return words + "   (" + keys + ")";
        }

        /// <summary>Followed while the label is on a panel, and dropped when it leaves.</summary>
        private static void Track(Cap cap)
        {
            // Named now so the label has text even before it reaches a panel.
            Name(cap);
            cap.Label.RegisterCallback<UnityEngine.UIElements.AttachToPanelEvent>(_ => Show(cap));
            cap.Label.RegisterCallback<UnityEngine.UIElements.DetachFromPanelEvent>(_ => s_shown.Remove(cap));
            // A label already on a panel gets no attach event, so it is shown straight away.
            if (cap.Label.panel != null)
            {
                Show(cap);
            }
        }

        private static void Show(Cap cap)
        {
            // Caps are matched by reference, so attaching the same label again does not add it
            // twice.
            if (!s_shown.Contains(cap))
            {
                s_shown.Add(cap);
            }

            Name(cap);
            if (!s_listening)
            {
                s_listening = true;
                GameControls.DeviceChanged += Refresh;
                GameControls.BindingsChanged += Refresh;
            }
        }

        private static void Refresh()
        {
            foreach (Cap cap in s_shown)
            {
                Name(cap);
            }
        }

        private static void Name(Cap cap)
        {
            bool pad = GameControls.Device == ControlDevice.Gamepad;
            if (cap.KeyPath != null)
            {
                cap.Label.text = pad ? ControlNames.PadName(cap.PadPath, cap.Style, GameControls.PadStyle) : ControlNames.KeyName(cap.KeyPath, cap.Style);
                return;
            }

            if (cap.Actions != null)
            {
                cap.Label.text = ControlNames.For(
                    GameControls.Device, pad ? GameControls.PadStyle : PadStyle.Xbox, cap.Style, " ", cap.Actions);
                return;
            }

            // A label with fixed words shows the keyboard words unless the gamepad is in use and
            // there are controller words.
            cap.Label.text = pad && cap.Pad.Length > 0 ? cap.Pad : cap.Keyboard;
        }

        private static readonly List<Cap> s_shown = new List<Cap>();

        /// <summary>
        /// One cached entry per action, indexed by the action's value; Now checks the index against
        /// this length.
        /// </summary>
        private static readonly string[] s_now = new string[Enum.GetValues(typeof(GameAction)).Length];
        private static readonly int[] s_nowVersion = new int[s_now.Length];

        private sealed class Cap
        {
            public UnityEngine.UIElements.Label Label;
            public KeyStyle Style;
            public GameAction[] Actions;
            public string Keyboard;
            public string Pad;
            public string KeyPath;
            public string PadPath;
        }
    }

    /// <summary>
    /// Remembers the frame a press was heard, so the press can still be taken on that same frame later.
    /// </summary>
    public sealed class LatePress
    {
        public void Early(bool heard, int frame)
        {
            // A press not heard clears the mark, so Late can only succeed on the frame of the
            // latest Early.
            _freeAtFrame = heard ? frame : -1;
        }

        public bool Late(bool heard, int frame)
        {
            // Late does not clear the mark: after Early(true, 120), Late(true, 120) is true each
            // time it is asked on frame 120, and Late(true, 121) is false.
            return heard && _freeAtFrame == frame;
        }

        private int _freeAtFrame = -1;
    }
}

/*
 * ControlsText holds the fixed English text for the controls screen: short status words and
 * messages, the grouped order in which actions are listed, display names for actions and key
 * layouts, and sentences built from a layout choice, a rebinding prompt, a refusal or a set of
 * moves. The methods share only static read-only tables. Name supplies every action label used by
 * the other methods, and Listed joins input names into prose. Both Prompt overloads and
 * PromptStickKey draw their direction words from s_ways. Moved turns a list of ControlMove
 * records, and optionally the resulting ControlSet, into one paragraph saying where each affected
 * action now lives.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// All the words the controls screen says.
    /// </summary>
    public static class ControlsText
    {
        public const string Change          = "CHANGE";
        public const string Waiting         = "WAITING";
        public const string None            = "NONE";
        public const string NothingToReset  = "There is nothing to reset. Every key and button is where the layout puts it.";
        public const string GaveUp          = "Nothing was pressed, so nothing changed.";
        public const string AlreadyThere        = "That's already its key.";
        public const string AlreadyThereButton  = "That's already its button.";
        public const string TakenTwice          = "That key is already one of the four. Press another.";
        public const string DoesNotFit          = "That can't be used for this.";
        /// <summary>
        /// Refused also returns these two messages for the matching ControlRefusal values, so the
        /// wording is defined once.
        /// </summary>
        public const string StickNeedsItsKeys   =
            "That key moves the photo camera, which needs all four of its keys. Choose another.";
        public const string WorksTheMenus       =
            "That moves around the menus and chooses in them, so it can't open or leave them. Choose another.";

        /// <summary>
        /// Exposing the array as IReadOnlyList keeps callers from replacing entries through this
        /// property. They get the groups, and the actions inside each group, in the order written
        /// below.
        /// </summary>
        public static IReadOnlyList<ControlsGroup> Groups => s_groups;

        /// <summary>
        /// In this table each action listed appears in exactly one group.
        /// </summary>
        static readonly ControlsGroup[] s_groups =
        {
            new ControlsGroup("PLAYING A HOLE", new[]
            {
                GameAction.ClubUp, GameAction.ClubDown, GameAction.AimLeft, GameAction.AimRight,
                GameAction.AimBigSteps, GameAction.Bag, GameAction.Mulligan, GameAction.RestartHole,
                GameAction.Unplayable, GameAction.AnotherBall, GameAction.Confirm, GameAction.NextHole,
                GameAction.Scorecard, GameAction.Details, GameAction.GoOn,
                GameAction.NextPlayer,
            }),
            new ControlsGroup("LOOKING AROUND", new[]
            {
                GameAction.Camera, GameAction.Replay, GameAction.GreenGrid, GameAction.TargetView,
                GameAction.Flyover, GameAction.PhotoMode, GameAction.Statistics, GameAction.ManualShot,
                GameAction.SwingVideo,
            }),
            new ControlsGroup("MENUS AND CARDS", new[]
            {
                GameAction.Menu, GameAction.Back, GameAction.ChoiceUp, GameAction.ChoiceDown,
            }),
            new ControlsGroup("IN THE BAG", new[]
            {
                GameAction.BagPrevious, GameAction.BagNext,
            }),
            new ControlsGroup("PHOTO MODE", new[]
            {
                GameAction.PhotoMove, GameAction.PhotoTurn, GameAction.PhotoRise,
                GameAction.PhotoSink, GameAction.PhotoFast, GameAction.PhotoTake,
            }),
            new ControlsGroup("PRACTICE SHOTS", new[]
            {
                GameAction.Hit, GameAction.PracticeDriver, GameAction.PracticeSevenIron,
                GameAction.PracticeWedge, GameAction.PracticeFat, GameAction.PracticeTopped,
                GameAction.PracticeExact,
            }),
            new ControlsGroup("PRACTICE ON ONE HOLE", new[]
            {
                GameAction.PlaceBall, GameAction.HitAgain,
            }),
        };

        /// <summary>
        /// Name gives the label shown for an action. Every case is a fixed upper-case string.
        /// </summary>
        public static string Name(GameAction action)
        {
            switch (action)
            {
                // These describe what the key does.
                case GameAction.ClubUp:       return "LONGER CLUB";
                case GameAction.ClubDown:     return "SHORTER CLUB";
                case GameAction.AimLeft:      return "AIM LEFT";
                case GameAction.AimRight:     return "AIM RIGHT";
                case GameAction.AimBigSteps:  return "BIGGER AIM STEPS (HOLD)";
                case GameAction.Bag:          return "LOOK IN THE BAG";
                case GameAction.Mulligan:     return "MULLIGAN";
                case GameAction.RestartHole:  return "START THE HOLE AGAIN";
                case GameAction.Unplayable:   return "UNPLAYABLE";
                case GameAction.AnotherBall:  return "ANOTHER BALL (SCRAMBLE)";
                case GameAction.Confirm:      return "TAKE THE CHOICE / GO ON";
                case GameAction.NextHole:     return "NEXT HOLE";
                case GameAction.Scorecard:    return "SCORECARD";
                case GameAction.Details:      return "SHOT DETAILS AND MAP";
                case GameAction.GoOn:         return "HURRY OR SKIP";
                case GameAction.NextPlayer:   return "NEXT PLAYER (RANGE)";
                case GameAction.Camera:       return "CAMERA";
                case GameAction.Replay:       return "REPLAY";
                case GameAction.GreenGrid:    return "GREEN GRID";
                case GameAction.TargetView:   return "TARGET VIEW";
                case GameAction.Flyover:      return "FLYOVER";
                case GameAction.PhotoMode:    return "PHOTO MODE";
                case GameAction.Statistics:   return "STATISTICS";
                case GameAction.ManualShot:   return "MANUAL SHOT";
                case GameAction.SwingVideo:   return "SWING CLIP";
                case GameAction.Menu:         return "MENU";
                case GameAction.Back:         return "BACK";
                case GameAction.ChoiceUp:     return "CHOICE ABOVE";
                case GameAction.ChoiceDown:   return "CHOICE BELOW";
                case GameAction.BagPrevious:  return "CLUB BEFORE";
                case GameAction.BagNext:      return "CLUB AFTER";
                case GameAction.PhotoMove:    return "MOVE THE CAMERA";
                case GameAction.PhotoTurn:    return "TURN THE CAMERA";
                case GameAction.PhotoRise:    return "CAMERA UP";
                case GameAction.PhotoSink:    return "CAMERA DOWN";
                case GameAction.PhotoFast:    return "FASTER (HOLD)";
                case GameAction.PhotoTake:    return "SAVE A PICTURE";
                case GameAction.Hit:             return "PRACTICE SHOT";
                case GameAction.PracticeDriver:  return "DRIVER";
                case GameAction.PracticeSevenIron: return "7-IRON";
                case GameAction.PracticeWedge:   return "WEDGE";
                case GameAction.PracticeFat:     return "FAT SHOT";
                case GameAction.PracticeTopped:  return "TOPPED SHOT";
                case GameAction.PracticeExact:   return "EXACT SHOT (HOLD)";
                case GameAction.PlaceBall:    return "PLACE BALL";
                case GameAction.HitAgain:     return "HIT AGAIN";
                // This is the fallback for any action without a case above: the enum member's own
                // name, upper-cased. ToUpperInvariant keeps the result the same whatever the
                // machine's culture is.
                default:                         return action.ToString().ToUpperInvariant();
            }
        }

        public static string LayoutName(KeyLayout layout)
        {
            switch (layout)
            {
                // GSPRO is the only layout named separately here. Every other KeyLayout value is
                // called HOME NINE, both here and in LayoutNote.
                case KeyLayout.GsPro: return "GSPRO";
                default:              return "HOME NINE";
            }
        }

        public static string LayoutNote(KeyLayout layout)
        {
            switch (layout)
            {
                case KeyLayout.GsPro:
                    return "These are GSPro's keys, for a control box made for GSPro. "
                         + "START THE HOLE AGAIN is on Backspace, ANOTHER BALL on X and "
                         + "STATISTICS on E.";
                default:
                    return "These are the game's own keys. Choose GSPRO to use a control "
                         + "box made for GSPro.";
            }
        }

        public static string LayoutChosen(KeyLayout layout, bool keysWereChanged)
        {
            // For example, LayoutChosen(GsPro, false) gives "Every key is now the GSPRO layout's."
            // With true, it adds that the changed keys were reset too and that controller buttons
            // are left alone.
            var result = "Every key is now the " + LayoutName(layout) + " layout's";
            return keysWereChanged ? result + ", including the ones you changed. Your "
                                           + "controller's buttons stay as they are."
                                   : result + ".";
        }

        public static string LayoutArmed(KeyLayout layout, int changedKeys)
        {
            // Only a count of exactly 1 takes the singular. Any other count, including 0, names
            // the number: 3 with GsPro reads "The 3 keys you changed go back to the GSPRO
            // layout's. Press GSPRO again to switch."
            var which = changedKeys == 1 ? "The key you changed goes"
                                         : "The " + changedKeys + " keys you changed go";
            return which + " back to the " + LayoutName(layout) + " layout's. Press "
                 + LayoutName(layout) + " again to switch.";
        }

        public static string ResetDone(KeyLayout layout)
        {
            return "Every key is back to the " + LayoutName(layout) + " layout's, and every "
                 + "button to the game's.";
        }

        /// <summary>
        /// Name it plainly and give a way out.
        /// </summary>
        public static string Prompt(bool controller)
        {
            // The short form means no stick, Esc still free and no controller cancel button. So
            // Prompt(true) yields "Press the new key or button. Esc cancels."
            return Prompt(controller, false, false, null);
        }

        /// <summary>
        /// A stick changes several keys at once, so its prompt first says which
        /// one this press will set and then the usual way out.
        /// </summary>
        public static string Prompt(bool controller, bool stick, bool escapeIsTaken,
                                    string cancelButton)
        {
            // A stick prompt always names s_ways[0], "up". Offering "or move a stick" depends on
            // the controller flag.
            var how = stick
                ? (controller
                    ? "Press the key for " + s_ways[0] + ", or move a stick"
                    : "Press the key for " + s_ways[0])
                : (controller ? "Press the new key or button" : "Press the new key");
            // The list holds at most two ways to cancel. Esc is left out when escapeIsTaken is
            // true, and the cancel button is added only when it is non-empty. For example, Esc
            // taken with cancelButton "B" gives "... B cancels." With neither, the sentence ends
            // ", or click to cancel."
            var endings = new List<string>(2);
            if (!escapeIsTaken) endings.Add("Esc");
            if (!string.IsNullOrEmpty(cancelButton)) endings.Add(cancelButton);
            return endings.Count > 0
                ? how + ". " + string.Join(" or ", endings) + " cancels."
                : how + ", or click to cancel.";
        }

        /// <summary><paramref name="index"/> is 0 to 3: up, down, left, right.</summary>
        public static string PromptStickKey(int index)
        {
            // Clamping keeps out-of-range indexes from throwing: -1 reads "up" and 7 reads
            // "right".
            var i = Math.Max(0, Math.Min(3, index));
            return "Press the key for " + s_ways[i] + ". Esc cancels.";
        }

        /// <summary>
        /// Index order here is up, down, left, right. Prompt and PromptStickKey both depend on this
        /// order.
        /// </summary>
        static readonly string[] s_ways = { "up", "down", "left", "right" };

        public static string Refused(ControlRefusal refusal)
        {
            switch (refusal)
            {
                case ControlRefusal.StickNeedsItsKeys: return StickNeedsItsKeys;
                case ControlRefusal.WorksTheMenus:     return WorksTheMenus;
                // Any refusal other than the two named ones gets the generic DoesNotFit text.
                default:                               return DoesNotFit;
            }
        }

        /// <summary>
        /// Say what the controls now are, not just what was pressed. Changing an
        /// action that was already on the key pushes the action it was replacing
        /// somewhere else, silently, and the controls screen has no other way to
        /// show that: the labels always show what the controls actually do. The
        /// move goes to whichever input it was replacing - another action on the
        /// same key, or another button - and to nothing if there was none.
        /// </summary>
        public static string Moved(IReadOnlyList<ControlMove> moves, PadStyle pad)
        {
            return Moved(moves, null, pad);
        }

        /// <summary>
        /// With the resulting <paramref name="after"/> controls, it can also say where a
        /// cleared action went or what is still quietly shared. With no controls given it
        /// says what it always said.
        /// </summary>
        public static string Moved(IReadOnlyList<ControlMove> moves,
                                   ControlSet after, PadStyle pad)
        {
            var lines = new List<string>();
            // seen makes only the first move for each action produce a sentence. Later moves for
            // that action are still read by the inner loop below.
            var seen = new HashSet<GameAction>();
            foreach (var move in moves)
            {
                if (!seen.Add(move.Action)) continue;
                // Each lost input is named, not counted. "The key it used to be on moved with
                // it" is true and says nothing about what took it.
                var gamepad = move.Device == ControlDevice.Gamepad;
                // lost collects the Given input of every move for this action, including the
                // current move. Each input is named by the gamepad or keyboard namer, chosen by
                // the device of the first move. For example, two Camera moves giving X and Y
                // produce "Swapped with CAMERA, which is on X and Y now."
                var lost = new List<string>();
                foreach (var other in moves)
                    if (other.Action == move.Action && other.Given != null)
                        lost.Add(gamepad ? ControlNames.PadName(other.Given, KeyStyle.Words, pad)
                                         : ControlNames.KeyName(other.Given, KeyStyle.Words));
                var name = Name(move.Action);
                if (lost.Count > 0)
                {
                    lines.Add("Swapped with " + name + ", which is on "
                              + Listed(lost) + " now.");
                    // When any input was given, the sentence is complete and the lookup in after
                    // is skipped.
                    continue;
                }

                // The action's inputs are looked up in after, filtered to this move's device. When
                // after is null the list is empty, so the sentence falls to "has no key now" or
                // "has no button now".
                var where = after != null
                    ? ControlNames.All(after.Of(move.Action), move.Device, KeyStyle.Words, pad)
                    : new List<string>();
                lines.Add(where.Count > 0
                    ? name + " is on " + Listed(where) + " now."
                    : name + (gamepad ? " has no button now." : " has no key now."));
            }
            // Sentences are joined by single spaces. An empty moves list gives an empty string.
            return string.Join(" ", lines);
        }

        static string Listed(List<string> names)
        {
            // One name is returned alone, two become "A and B", and three become "A, B and C",
            // with no comma before "and". Both callers pass only non-empty lists.
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and "
                 + names[names.Count - 1];
        }
    }
}

/*
 * Builds, once, the shipped binding for every GameAction and a second layout that swaps some
 * keyboard keys. It also answers the rules that rebinding relies on: which action pairs may share
 * a control, and which controls are kept off Menu and Back because the menus are walked with them.
 * Both layouts are arrays indexed by each action's numeric value, so Of and callers of For look a
 * binding up by action rather than by list position. Build checks that every action has exactly
 * one entry, and BuildGsPro derives from that result, so the two static initializers must run in
 * the order they are declared.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The paths the shipped layout is written in, before any rebind is applied.
    /// </summary>
    public static class ControlLayout
    {
        // Keys.
        public const string Space = "<Keyboard>/space";
        public const string Enter = "<Keyboard>/enter";
        public const string NumpadEnter = "<Keyboard>/numpadEnter";
        public const string Escape = "<Keyboard>/escape";
        public const string Tab = "<Keyboard>/tab";
        public const string Shift = "<Keyboard>/shift";
        public const string LeftArrow = "<Keyboard>/leftArrow";
        public const string RightArrow = "<Keyboard>/rightArrow";
        public const string UpArrow = "<Keyboard>/upArrow";
        public const string DownArrow = "<Keyboard>/downArrow";
        /// <summary>
        /// The AnyKey action uses this path, and ControlPaths.Fits refuses a keyboard control named
        /// anyKey when rebinding, so it cannot be handed to another action.
        /// </summary>
        public const string AnyKeyPath = "<Keyboard>/anyKey";

        // The gamepad.
        public const string South = "<Gamepad>/buttonSouth";
        public const string East = "<Gamepad>/buttonEast";
        public const string West = "<Gamepad>/buttonWest";
        public const string North = "<Gamepad>/buttonNorth";
        public const string LeftShoulder = "<Gamepad>/leftShoulder";
        public const string RightShoulder = "<Gamepad>/rightShoulder";
        public const string LeftTrigger = "<Gamepad>/leftTrigger";
        public const string RightTrigger = "<Gamepad>/rightTrigger";
        public const string LeftStickPress = "<Gamepad>/leftStickPress";
        public const string RightStickPress = "<Gamepad>/rightStickPress";
        public const string Start = "<Gamepad>/start";
        public const string Select = "<Gamepad>/select";
        public const string DpadUp = "<Gamepad>/dpad/up";
        public const string DpadDown = "<Gamepad>/dpad/down";
        public const string DpadLeft = "<Gamepad>/dpad/left";
        public const string DpadRight = "<Gamepad>/dpad/right";
        /// <summary>
        /// Whole two-axis controls, used as the single pad path of a Stick binding; Overlap treats
        /// the direction paths below as parts of them, for example leftStick/up overlaps leftStick.
        /// </summary>
        public const string LeftStick = "<Gamepad>/leftStick";
        public const string RightStick = "<Gamepad>/rightStick";
        public const string LeftStickUp = "<Gamepad>/leftStick/up";
        public const string LeftStickDown = "<Gamepad>/leftStick/down";
        public const string LeftStickLeft = "<Gamepad>/leftStick/left";
        public const string LeftStickRight = "<Gamepad>/leftStick/right";

        // The shipped layout, and a second one whose keyboard follows the other simulator's keys.
        private static readonly ControlBinding[] s_defaults = Build();
        /// <summary>
        /// Static readonly fields initialise in textual order, and BuildGsPro reads Defaults, which
        /// is s_defaults; declared above s_defaults, it would find null and throw while the class
        /// initialises.
        /// </summary>
        private static readonly ControlBinding[] s_gsPro = BuildGsPro();

        /// <summary>Everything the player can be asked to press, as it comes out of the box.</summary>
        public static IReadOnlyList<ControlBinding> Defaults { get { return s_defaults; } }

        /// <summary>The bindings a layout names — <see cref="s_gsPro"/>; otherwise the shipped ones.</summary>
        public static IReadOnlyList<ControlBinding> For(KeyLayout layout)
        {
            // Every layout value other than GsPro, including one outside the enum, falls back to
            // the shipped bindings.
            return layout == KeyLayout.GsPro ? s_gsPro : s_defaults;
        }

        /// <summary>
        /// What an action comes out of the box as. Null only for a value outside the actions.
        /// </summary>
        public static ControlBinding Of(GameAction action)
        {
            // Build stores each binding at its action's number, so the cast is the index; a value
            // such as -1, or one at or past the array's length, gives null instead of throwing.
            // This always reads the shipped layout, never the GsPro one.
            int a = (int)action;
            return a >= 0 && a < s_defaults.Length ? s_defaults[a] : null;
        }

        /// <summary>The sections the Controls card is drawn in, English.</summary>
        public static IReadOnlyList<ControlGroup> Groups { get { return s_groups; } }

        /// <summary>
        /// Whether two actions may share a control.
        /// </summary>
        public static bool MayShare(GameAction a, GameAction b)
        {
            // Order-insensitive, and the same action paired with itself is not listed, so it
            // returns false. Each listed pair does share a shipped control: Hit, Confirm and GoOn
            // all use South, Hit and GoOn share Space, AimBigSteps and PracticeExact share Shift,
            // Menu and Back share Escape, and NextPlayer and PlaceBall share P.
            return
                Pair(a, b, GameAction.Hit, GameAction.Confirm) ||
                Pair(a, b, GameAction.AimBigSteps, GameAction.PracticeExact) ||
                Pair(a, b, GameAction.GoOn, GameAction.Hit) ||
                Pair(a, b, GameAction.GoOn, GameAction.Confirm) ||
                Pair(a, b, GameAction.Menu, GameAction.Back) ||
                Pair(a, b, GameAction.NextPlayer, GameAction.PlaceBall);
        }

        /// <summary>
        /// Whether an action is one a menu hears for itself: Menu and Back.
        /// </summary>
        public static bool HeardInTheMenu(GameAction action)
        {
            // These are the only two actions MayUse restricts.
            return action == GameAction.Menu || action == GameAction.Back;
        }

        /// <summary>
        /// Whether a path is one the menus are walked with.
        /// <para>
        /// A chord is asked about as its key is.
        /// </para>
        /// </summary>
        public static bool WorksTheMenus(string path)
        {
            // A null or empty path is never counted as a menu control.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            string modifier;
            string key;
            // A chord counts as its key alone, with the modifier ignored. For example, ctrl+w
            // splits to the path for w, which is in the menu list, so the chord is refused for
            // Menu and Back.
            if (ControlPaths.SplitChord(path, out modifier, out key))
            {
                path = key;
            }
            for (int i = 0; i < s_menuControls.Length; i++)
            {
                // Overlap rather than plain equality, so every part of a listed whole control also
                // matches. For example, <Gamepad>/dpad/left starts with <Gamepad>/dpad/ and counts
                // as a menu control.
                if (ControlPaths.Overlap(s_menuControls[i], path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether an action may be bound to a given control: a menu action may not take a control the
        /// menus are walked with.
        /// </summary>
        public static bool MayUse(GameAction action, string path)
        {
            // Only Menu and Back are ever refused, and only for menu-walking controls. Back on
            // Escape is allowed, but Back on buttonSouth or on any D-pad direction is not.
            return !HeardInTheMenu(action) || !WorksTheMenus(path);
        }

        private static bool Pair(GameAction a, GameAction b, GameAction x, GameAction y)
        {
            // Matches the pair in either order.
            return (a == x && b == y) || (a == y && b == x);
        }

        private static ControlBinding[] Build()
        {
            // The listing order does not decide where a binding ends up, since the loop below
            // places each one by its action. A null keyboard list, as for Details, means no key; a
            // missing pad argument means nothing on the pad.
            ControlBinding[] defaults =
            {
                Button(GameAction.Hit,       Keys(Space),     Pad(South)),
                Button(GameAction.AimLeft,   Keys(LeftArrow), Pad(DpadLeft, LeftStickLeft)),
                Button(GameAction.AimRight,  Keys(RightArrow), Pad(DpadRight, LeftStickRight)),
                Button(GameAction.AimBigSteps, Keys(Shift),  Pad(LeftTrigger)),
                Button(GameAction.ClubUp,    Keys(ControlPaths.Key("q")), Pad(LeftShoulder)),
                Button(GameAction.ClubDown,  Keys(ControlPaths.Key("e")), Pad(RightShoulder)),
                Button(GameAction.Bag,       Keys(ControlPaths.Key("b"))),
                Button(GameAction.Mulligan,  Keys(ControlPaths.Key("u")), Pad(North)),
                Button(GameAction.RestartHole, Keys(ControlPaths.Key("r"))),
                Button(GameAction.Unplayable, Keys(ControlPaths.Key("l"))),
                Button(GameAction.AnotherBall, Keys(ControlPaths.Key("o"))),
                Button(GameAction.NextPlayer, Keys(ControlPaths.Key("p"))),
                Button(GameAction.Confirm,   Keys(Enter, NumpadEnter), Pad(South)),
                Button(GameAction.NextHole,  Keys(ControlPaths.Key("n"))),
                Button(GameAction.Scorecard, Keys(Tab), Pad(Select)),
                Button(GameAction.Details,   null, Pad(DpadDown)),
                Button(GameAction.GoOn,      Keys(Space), Pad(South)),
                Button(GameAction.Camera,    Keys(ControlPaths.Key("c")), Pad(West)),
                Button(GameAction.Replay,    Keys(ControlPaths.Key("v")), Pad(DpadUp)),
                Button(GameAction.GreenGrid, Keys(ControlPaths.Key("g")), Pad(LeftStickPress)),
                Button(GameAction.TargetView, Keys(ControlPaths.Key("j")), Pad(RightTrigger)),
                Button(GameAction.Flyover,   Keys(ControlPaths.Key("h")), Pad(RightStickPress)),
                Button(GameAction.PhotoMode, Keys(ControlPaths.Key("f"))),
                Button(GameAction.Statistics, Keys(ControlPaths.Key("t"))),
                Button(GameAction.ManualShot, Keys(ControlPaths.Key("m"))),
                Button(GameAction.SwingVideo, Keys(ControlPaths.Key("y"))),
                Button(GameAction.Menu,      Keys(Escape), Pad(Start)),
                Button(GameAction.Back,      Keys(Escape), Pad(East)),
                Button(GameAction.ChoiceUp,  Keys(UpArrow), Pad(DpadUp, LeftStickUp)),
                Button(GameAction.ChoiceDown, Keys(DownArrow), Pad(DpadDown, LeftStickDown)),

                // Not rebindable.
                Fixed(GameAction.AnyKey,     Keys(AnyKeyPath), Pad(South, Start)),
                Fixed(GameAction.CaretLeft,  Keys(LeftArrow, ControlPaths.Key("numpad4"))),
                Fixed(GameAction.CaretRight, Keys(RightArrow, ControlPaths.Key("numpad6"))),

                // Paging through the bag.
                Button(GameAction.BagPrevious, Keys(LeftArrow, ControlPaths.Key("q"), ControlPaths.Key("a")),
                    Pad(DpadLeft, LeftStickLeft, LeftShoulder)),
                Button(GameAction.BagNext, Keys(RightArrow, ControlPaths.Key("e"), ControlPaths.Key("d")),
                    Pad(DpadRight, LeftStickRight, RightShoulder)),

                // Photo mode.
                Stick(GameAction.PhotoMove, Keys(
                    ControlPaths.Key("w"), ControlPaths.Key("s"), ControlPaths.Key("a"), ControlPaths.Key("d")),
                    LeftStick, normalized: true),
                Stick(GameAction.PhotoTurn, Keys(UpArrow, DownArrow, LeftArrow, RightArrow),
                    RightStick, normalized: false),
                Button(GameAction.PhotoRise, Keys(ControlPaths.Key("e")), Pad(RightShoulder)),
                Button(GameAction.PhotoSink, Keys(ControlPaths.Key("q")), Pad(LeftShoulder)),
                Button(GameAction.PhotoFast, Keys(Shift), Pad(LeftTrigger)),
                Button(GameAction.PhotoTake, Keys(Space), Pad(South)),

                // Practice.
                Button(GameAction.PracticeDriver,   Keys(ControlPaths.Key("1"), ControlPaths.Key("numpad1"))),
                Button(GameAction.PracticeSevenIron, Keys(ControlPaths.Key("2"), ControlPaths.Key("numpad2"))),
                Button(GameAction.PracticeWedge,    Keys(ControlPaths.Key("3"), ControlPaths.Key("numpad3"))),
                Button(GameAction.PracticeFat,      Keys(ControlPaths.Key("4"), ControlPaths.Key("numpad4"))),
                Button(GameAction.PracticeTopped,   Keys(ControlPaths.Key("5"), ControlPaths.Key("numpad5"))),
                Button(GameAction.PracticeExact,    Keys(Shift)),
                Button(GameAction.PlaceBall,        Keys(ControlPaths.Key("p"))),
                Button(GameAction.HitAgain,         Keys(ControlPaths.Key("a"))),
                Fixed(GameAction.Benchmark,         Keys(ControlPaths.Key("f8"))),
            };

            // One slot per enum value, indexed by the value itself, which assumes GameAction's
            // values run from zero upward without gaps; a value at or beyond the count would throw
            // IndexOutOfRangeException here.
            var byAction = new ControlBinding[Enum.GetValues(typeof(GameAction)).Length];
            foreach (ControlBinding binding in defaults)
            {
                int a = (int)binding.Action;
                // A duplicate entry throws while the static initialiser runs, so the first use of
                // ControlLayout fails with a TypeInitializationException wrapping this message.
                if (byAction[a] != null)
                {
                    throw new InvalidOperationException(
                        "The control layout names " + binding.Action + " twice.");
                }
                byAction[a] = binding;
            }
            // A second pass catches any action the list never named; a layout with a hole is
            // rejected outright rather than left with a null slot.
            for (int a = 0; a < byAction.Length; a++)
            {
                if (byAction[a] == null)
                {
                    throw new InvalidOperationException(
                        "The control layout has nothing for " + ((GameAction)a) + ".");
                }
            }
            // The validated array, ordered by action value, is what Defaults and Of read.
            return byAction;
        }

        // The shipped layout with some keyboard keys moved; the gamepad and every other action stay as
        // they are.
        private static ControlBinding[] BuildGsPro()
        {
            // Only the keyboard lists of these actions change; a repeated key in this initializer
            // would make Dictionary.Add throw.
            var keyboard = new Dictionary<GameAction, string[]>
            {
                { GameAction.ClubUp,         Keys(ControlPaths.Key("i")) },
                { GameAction.ClubDown,       Keys(ControlPaths.Key("k")) },
                { GameAction.Mulligan,       Keys(ControlPaths.Chord("ctrl", "m")) },
                { GameAction.RestartHole,    Keys(ControlPaths.Key("backspace")) },
                { GameAction.AnotherBall,    Keys(ControlPaths.Key("x")) },
                { GameAction.NextHole,       Keys(ControlPaths.Key("0")) },
                { GameAction.Scorecard,      Keys(ControlPaths.Key("t")) },
                { GameAction.Camera,         Keys(ControlPaths.Key("j")) },
                { GameAction.TargetView,     Keys(ControlPaths.Key("f3")) },
                { GameAction.Flyover,        Keys(ControlPaths.Key("o")) },
                { GameAction.PhotoMode,      Keys(ControlPaths.Key("f5")) },
                { GameAction.Statistics,     Keys(ControlPaths.Key("e")) },
                { GameAction.BagPrevious,    Keys(LeftArrow, ControlPaths.Key("i")) },
                { GameAction.BagNext,        Keys(RightArrow, ControlPaths.Key("k")) },
            };

            // Same length and indexing as the shipped array, so position a holds the binding for
            // action a in both layouts.
            var byAction = new ControlBinding[Defaults.Count];
            for (int a = 0; a < byAction.Length; a++)
            {
                ControlBinding binding = Defaults[a];
                string[] keys;
                // Listed actions get what With returns for the keyboard and the new keys. Every
                // other slot reuses the very same shipped ControlBinding object, so the two
                // layouts share those instances.
                byAction[a] = keyboard.TryGetValue(binding.Action, out keys)
                    ? binding.With(ControlDevice.Keyboard, keys)
                    : binding;
            }
            return byAction;
        }

        private static string Key(string name) { return ControlPaths.Key(name); }

        /// <summary>
        /// Keys and Pad return the params array itself; they only mark which device a list belongs
        /// to, with the keyboard list first and the pad list second in Button, Fixed and Stick.
        /// </summary>
        private static string[] Keys(params string[] paths) { return paths; }
        private static string[] Pad(params string[] paths) { return paths; }

        private static ControlBinding Button(GameAction action, string[] keys, string[] pad = null)
        {
            // Button bindings may be rebound and are never normalized.
            return new ControlBinding(action, ControlKind.Button, keys, pad, changeable: true, normalized: false);
        }

        private static ControlBinding Fixed(GameAction action, string[] keys, string[] pad = null)
        {
            // Fixed bindings cannot be rebound; in the shipped list they are AnyKey, the two caret
            // actions and Benchmark.
            return new ControlBinding(action, ControlKind.Button, keys, pad, changeable: false, normalized: false);
        }

        private static ControlBinding Stick(GameAction action, string[] upDownLeftRight, string stick, bool normalized)
        {
            // The keyboard list holds four keys in up, down, left, right order, which
            // ControlNames.All reorders to up, left, down, right for display. The pad gets the one
            // whole stick, the kind ControlPaths.Fits requires for a Stick.
            return new ControlBinding(action, ControlKind.Stick, upDownLeftRight, new[] { stick },
                changeable: true, normalized: normalized);
        }

        // The Controls card, in the order it reads in.
        private static readonly ControlGroup[] s_groups =
        {
            new ControlGroup("in play",
                GameAction.Hit, GameAction.AimLeft, GameAction.AimRight, GameAction.AimBigSteps,
                GameAction.ClubUp, GameAction.ClubDown, GameAction.Bag, GameAction.Mulligan, GameAction.RestartHole,
                GameAction.Unplayable, GameAction.AnotherBall, GameAction.NextPlayer, GameAction.Confirm,
                GameAction.NextHole, GameAction.Scorecard, GameAction.Details, GameAction.GoOn,
                GameAction.Camera, GameAction.Replay, GameAction.GreenGrid, GameAction.TargetView,
                GameAction.Flyover, GameAction.PhotoMode, GameAction.Statistics, GameAction.ManualShot,
                GameAction.SwingVideo, GameAction.Menu, GameAction.Back, GameAction.PracticeDriver,
                GameAction.PracticeSevenIron, GameAction.PracticeWedge, GameAction.PracticeFat,
                GameAction.PracticeTopped, GameAction.PracticeExact, GameAction.PlaceBall, GameAction.HitAgain),
            new ControlGroup("placing the ball",
                GameAction.PlaceBall, GameAction.AimLeft, GameAction.AimRight, GameAction.ChoiceUp,
                GameAction.ChoiceDown, GameAction.AimBigSteps, GameAction.Confirm, GameAction.Back),
            new ControlGroup("the card of where to play from",
                GameAction.ChoiceUp, GameAction.ChoiceDown, GameAction.Confirm, GameAction.Back,
                GameAction.Unplayable),
            new ControlGroup("the bag",
                GameAction.BagPrevious, GameAction.BagNext, GameAction.Confirm, GameAction.Hit,
                GameAction.Back, GameAction.Bag),
            new ControlGroup("photo mode",
                GameAction.PhotoMove, GameAction.PhotoTurn, GameAction.PhotoRise, GameAction.PhotoSink,
                GameAction.PhotoFast, GameAction.PhotoTake, GameAction.PhotoMode, GameAction.Back),
            new ControlGroup("a round being watched",
                GameAction.GoOn, GameAction.AimLeft, GameAction.AimRight, GameAction.NextHole,
                GameAction.Camera, GameAction.Menu),
            new ControlGroup("the highlights",
                GameAction.GoOn, GameAction.Camera, GameAction.Back),
            new ControlGroup("the flyover",
                GameAction.GoOn, GameAction.Flyover, GameAction.Back),
        };

        // The controls the menus are walked with.
        private static readonly string[] s_menuControls =
        {
            "<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Keyboard>/tab",
            "<Keyboard>/upArrow", "<Keyboard>/downArrow",
            "<Keyboard>/leftArrow", "<Keyboard>/rightArrow",
            ControlPaths.Key("w"), ControlPaths.Key("a"), ControlPaths.Key("s"), ControlPaths.Key("d"),
            "<Gamepad>/buttonSouth", "<Gamepad>/dpad", "<Gamepad>/leftStick",
            "<Gamepad>/rightStick",
        };
    }
}

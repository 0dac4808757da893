/*
 * Builds the HELP tab of the pause menu as a list of HelpGroup objects, each holding HelpLine
 * rows. For reads the settings, or a fresh default set when none are given, and uses them to word
 * the launch monitor group and the checklist below it, then appends groups that rarely change. A
 * row tied to game actions goes through Line, which asks ControlNames for the bound keys and, only
 * when the Deck says a control box is on, for its buttons spelled for the PadStyle. The Deck is
 * built once in For and passed by ref through every helper that names controls.
 */
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// One line of the HELP tab on the pause menu: the keys, the controller buttons
    /// beside them, and what they do.
    /// </summary>
    public readonly struct HelpLine
    {
        /// <summary>
        /// Leaves Pad empty, for rows that name only keyboard keys.
        /// </summary>
        public HelpLine(string keys, string text) : this(keys, string.Empty, text) { }

        public HelpLine(string keys, string pad, string text)
        {
            // Nulls become empty strings, so the page can test Length on any field without
            // guarding against null.
            Keys = keys ?? string.Empty;
            Pad = pad ?? string.Empty;
            Text = text ?? string.Empty;
        }

        /// <summary>Keys for the keyboard. Empty when nothing reaches it.</summary>
        public string Keys { get; }

        /// <summary>Controller buttons, spelled for the deck in use. Empty when there are none.</summary>
        public string Pad { get; }

        /// <summary>
        /// What the controls do, or the whole message when Keys and Pad are both empty.
        /// </summary>
        public string Text { get; }
    }

    /// <summary>A titled run of keys and what they do, in reading order.</summary>
    public sealed class HelpGroup
    {
        /// <summary>
        /// params lets callers list rows inline. An explicit null array becomes an empty one, so
        /// Lines is never null.
        /// </summary>
        public HelpGroup(string title, params HelpLine[] lines)
        {
            Title = title ?? string.Empty;
            // The array is kept as given, not copied, so changing it after construction changes
            // the group.
            Lines = lines ?? new HelpLine[0];
        }

        public string Title { get; }
        public IReadOnlyList<HelpLine> Lines { get; }
    }

    public static class HelpTopics
    {
        /// <summary>
        /// The longest line a HELP page is meant to hold.
        /// </summary>
        public const int LongestLine = 120;

        /// <summary>Every topic, in the order the page shows them.</summary>
        public static List<HelpGroup> For(LannoRexSettings settings)
        {
            // Keyboard only: with the controller flag off, PadFor returns empty, and the Xbox
            // style is passed only to fill the parameter.
            return For(settings, false, PadStyle.Xbox);
        }

        /// <summary>
        /// With `controller` on, each line also names the control box's buttons, spelled
        /// for the given deck.
        /// </summary>
        public static List<HelpGroup> For(LannoRexSettings settings, bool controller, PadStyle pad)
        {
            // Adds a clause only when a control is bound. With name "SHIFT" it returns " Hold
            // SHIFT for bigger steps."; with an empty name the clause disappears instead of
            // reading "Hold  for bigger steps."
            string Sentence(string before, string name, string after)
            {
                return name.Length > 0 ? " " + before + name + after : string.Empty;
            }

            // Both fields are assigned before the first use, which a struct local needs before it
            // can be passed by ref.
            Deck deck;
            deck.controller = controller;
            deck.pad = pad;
            // From here on every settings field is read without null checks.
            settings = settings ?? new LannoRexSettings();
            // The invariant culture makes the port read the same whatever the player's locale.
            string port = settings.port.ToString(CultureInfo.InvariantCulture);
            var groups = new List<HelpGroup>();

            // Shared by the four direct-link branches, and used only when Open Connect is enabled,
            // to say it keeps running beside the direct link.
            string settingsNote = "Open Connect stays on too, on port " + port + ", for a putting connector. While one is connected, it takes your putts.";

            // Which launch monitor is wired in decides what the help says it does.
            if (settings.directMonitor == DirectMonitor.R10)
            {
                // A list rather than an array because the Open Connect note is appended only when
                // that connection is enabled. The other monitors always have a fourth line and
                // swap its wording instead.
                var lines = new List<HelpLine>
                {
                    new HelpLine(string.Empty, "DIRECT LINK is set to R10, so the game talks to your Garmin R10 over Bluetooth. Close the Garmin Golf app."),
                    new HelpLine(string.Empty, "Pair the R10 in Windows first, under Bluetooth & devices, and set it 6 to 8 feet behind the ball."),
                    new HelpLine(string.Empty, "When the light beside CLUB says READY, hit a ball. The R10 gets ready again by itself after each shot.")
                };
                if (settings.openConnectEnabled)
                {
                    lines.Add(new HelpLine(string.Empty, settingsNote));
                }
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", lines.ToArray()));
            }
            else if (settings.directMonitor == DirectMonitor.Omni)
            {
                // The last row is either the Open Connect note or a line about the Omni's club
                // data, depending on openConnectEnabled.
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", new[]
                {
                    new HelpLine(string.Empty, "DIRECT LINK is set to OMNI, so the game talks to your Square Golf Omni over Bluetooth."),
                    new HelpLine(string.Empty, "Close the Square Golf app on any phone or tablet first. The Omni takes one connection at a time."),
                    new HelpLine(string.Empty, "When the light beside CLUB says READY, hit a ball. The Omni switches to putting when the putter is in hand."),
                    new HelpLine(string.Empty, settings.openConnectEnabled
                        ? settingsNote
                        : "Club data and the strike on the face come with every shot the Omni tracks.")
                }));
            }
            else if (settings.directMonitor == DirectMonitor.Nova)
            {
                // Without Open Connect, the last row says the club speed is worked out from the
                // ball speed.
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", new[]
                {
                    new HelpLine(string.Empty, "DIRECT LINK is set to NOVA, so the game connects to your Open Launch Nova over the home network."),
                    new HelpLine(string.Empty, "Keep the Nova on the same network as this computer. FIND NOVA, beside YOUR NOVA, lists the ones it can see."),
                    new HelpLine(string.Empty, settings.openConnectEnabled
                        ? settingsNote
                        : "The Nova measures the ball only. CLUB DATA shows a club speed worked out from the ball speed.")
                }));
            }
            else if (settings.directMonitor == DirectMonitor.Mevo)
            {
                // Automatic switching gets the putting and chipping wording; any other MevoModes
                // value gets the full-swing wording.
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", new[]
                {
                    new HelpLine(string.Empty, "DIRECT LINK is on the Mevo, so the game talks to it itself. Close FS Golf and join this computer to the Mevo's Wi-Fi."),
                    new HelpLine(string.Empty, settings.mevoModes == MevoModes.Automatic
                        ? "When the light beside CLUB says READY, hit a ball. The Mevo switches to putting and chipping by itself."
                        : "When the light beside CLUB says READY, hit a ball. The Mevo stays in full-swing mode for every shot."),
                    new HelpLine(string.Empty, settings.openConnectEnabled
                        ? settingsNote
                        : "Club data needs the Pro Package on the Mevo. It starts with the second or third shot, once the camera has warmed up.")
                }));
            }
            else if (settings.openConnectEnabled)
            {
                // StepsFor can give null for this monitor id; the ?? below then falls back to
                // generic Open API wording that carries the port.
                string wiring = MonitorSetup.StepsFor(settings.launchMonitorId);
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", new[]
                {
                    new HelpLine(string.Empty, wiring
                        ?? "If your monitor's software sends to GSPro's Open API (Open Connect), point it at this computer, port " + port + "."),
                    new HelpLine(string.Empty, "Then hit a ball. The game plays every shot the monitor measures."),
                    new HelpLine(string.Empty, "The light beside CLUB says whether the game will play your next shot.")
                }));
            }
            else
            {
                // Reached with no direct link and Open Connect off, so the group only tells how to
                // turn the connection on.
                groups.Add(new HelpGroup("YOUR LAUNCH MONITOR", new[]
                {
                    new HelpLine(string.Empty, "The launch monitor connection is off. Turn on Open Connect in SETTINGS."),
                    new HelpLine(string.Empty, "Then point your monitor's connector program at this computer, port " + port + ".")
                }));
            }

            // Always added, straight after the monitor group.
            groups.Add(new HelpGroup("IF SHOTS DON'T ARRIVE", ShotsDontArrive(settings, port)));

            // The club row's wording follows the caddie mode. The aim row gives the big-step key
            // only when it is bound, through Sentence.
            groups.Add(new HelpGroup("PLAYING A HOLE",
                Line("Change club. " + CaddieLine(settings.caddie), new[] { GameAction.ClubUp, GameAction.ClubDown }, ref deck),
                Line("Aim." + Sentence("Hold ", KeysOrPad(GameAction.AimBigSteps, ref deck), " for bigger steps."), new[] { GameAction.AimLeft, GameAction.AimRight }, ref deck),
                Line("Look in the bag.", new[] { GameAction.Bag }, ref deck),
                Line("Show the grid on the green.", new[] { GameAction.GreenGrid }, ref deck),
                Line("Take the last shot again.", new[] { GameAction.Mulligan }, ref deck),
                Line("Start the hole again.", new[] { GameAction.RestartHole }, ref deck),
                Line("Go to the next hole.", new[] { GameAction.Confirm }, ref deck),
                Line("Show the scorecard.", new[] { GameAction.Scorecard }, ref deck)));

            // A list because the controller flag adds Details and removes SwingVideo, so its
            // length varies.
            var looking = new List<HelpLine>
            {
                Line("Look at where the shot will land. You can still aim, and pressing it again brings you back.", new[] { GameAction.TargetView }, ref deck),
                Line("Fly over the hole again.", new[] { GameAction.Flyover }, ref deck),
                Line("Change the camera. During a replay, it changes the angle.", new[] { GameAction.Camera }, ref deck),
                Line("Watch the last shot again. A full shot is shown side on.", new[] { GameAction.Replay }, ref deck)
            };
            if (deck.controller)
            {
                looking.Add(Line("Show the details: the shot's numbers and the map.", new[] { GameAction.Details }, ref deck));
            }
            // The photo key is spelled with KeyStyle.Title from the keyboard binding, even when a
            // control box is on.
            looking.Add(Line("Photo mode." + Sentence(string.Empty, ControlNames.Key(GameAction.PhotoTake, KeyStyle.Title), " saves a picture."), new[] { GameAction.PhotoMode }, ref deck));
            looking.Add(Line("Your statistics.", new[] { GameAction.Statistics }, ref deck));
            if (!deck.controller)
            {
                looking.Add(Line("Your last swing clip, full size, frame by frame. Set up the cameras in SETTINGS > SWING CAMERA.", new[] { GameAction.SwingVideo }, ref deck));
            }
            // The choose button comes from a raw gamepad binding path, not an action, so rebinding
            // never changes it. When Back has no pad button, the sentence ends at "chooses."
            string menuButton = ControlNames.PadName("<Gamepad>/buttonSouth", KeyStyle.Words, deck.pad);
            string backButton = ControlNames.Pad(GameAction.Back, KeyStyle.Words, deck.pad);
            looking.Add(Line(deck.controller
                ? "Open the menu. In it, " + menuButton + (backButton.Length > 0 ? " chooses and " + backButton + " goes back." : " chooses.")
                : "Open the menu.", new[] { GameAction.Menu }, ref deck));
            groups.Add(new HelpGroup("LOOKING AROUND", looking.ToArray()));

            // Plain text with no controls, so every row is built directly and Keys and Pad stay
            // empty.
            groups.Add(new HelpGroup("YOUR NUMBERS",
                new HelpLine(string.Empty, "CARRY is how far the ball flew. TOTAL adds the roll, and OFFLINE is how far left or right it ended up."),
                new HelpLine(string.Empty, "BALL SPEED is how fast it left the face. LAUNCH is how steeply it rose, and DIRECTION is where it started."),
                new HelpLine(string.Empty, "SPIN is how fast it turned, in rpm. SPIN AXIS is the tilt of that spin: tilted right, the ball curves right."),
                new HelpLine(string.Empty, "APEX is the top of the flight. LANDED ON says what the ball came down on."),
                new HelpLine(string.Empty, "From a monitor that reads the club: ATTACK is up or down on the ball, PATH is where the club moved."),
                new HelpLine(string.Empty, "FACE is where the club pointed, and FACE TO PATH is what curves the ball."),
                new HelpLine(string.Empty, "SMASH is ball speed over club speed. A driver struck right in the middle gets close to 1.50.")));

            // Without a launch monitor these are the only ways to play at all.
            if (settings.mockMode)
            {
                // Shown only when mockMode is on, the one way to play without a monitor.
                groups.Add(new HelpGroup("WITHOUT A LAUNCH MONITOR",
                    Line("Hit a practice shot with the club in hand.", new[] { GameAction.Hit }, ref deck),
                    Line("Hit a driver, a 7-iron or a wedge.", new[] { GameAction.PracticeDriver, GameAction.PracticeSevenIron, GameAction.PracticeWedge }, ref deck),
                    Line("Type in a chip or a putt.", new[] { GameAction.ManualShot }, ref deck)));
            }

            // Mixes rows tied to actions with text-only rows about the SHORT GAME menu.
            groups.Add(new HelpGroup("PRACTICE ON ONE HOLE",
                Line("Put the ball down anywhere on the hole. You can also click the hole's map.", new[] { GameAction.PlaceBall }, ref deck),
                Line("Hit the last shot again from the same place. No stroke is counted.", new[] { GameAction.HitAgain }, ref deck),
                new HelpLine(string.Empty, "SHORT GAME in the menu sets up putting, chipping or bunker practice: the distances, the slope or lie, and the hole."),
                new HelpLine(string.Empty, "In the short game, click the green map to play from there. Shift-click it to move the hole, and scroll to zoom."),
                new HelpLine(string.Empty, "Every short-game ball is kept. SHORT GAME shows your numbers by distance, for today and over time.")));

            // The water card row names the confirm control only when one is bound; the uneven-lies
            // row is worded for either setting.
            groups.Add(new HelpGroup("GOOD TO KNOW",
                new HelpLine(string.Empty, "In the water or on a path, a card shows where you can play from." +
                    Sentence(string.Empty, KeysOrPad(GameAction.Confirm, ref deck), " takes the gold choice.")),
                Line("Declare the ball unplayable. It costs a stroke, and you choose where to drop.", new[] { GameAction.Unplayable }, ref deck),
                new HelpLine(string.Empty, settings.unevenLies
                    ? "Uneven lies are on. A slope changes the shot, and LIE says how the ball sits."
                    : "UNEVEN LIES in SETTINGS lets a slope change the shot, as it does on a course."),
                new HelpLine(string.Empty, "A round you leave waits for CONTINUE ROUND. After a round, HIGHLIGHTS plays your best shots again."),
                new HelpLine(string.Empty, "TEXT SIZE in SETTINGS makes everything larger, to read from the mat."),
                new HelpLine(string.Empty, "CONTROLS in SETTINGS changes any key or button, and has GSPro's keys for a GSPro control box."),
                new HelpLine(string.Empty, "PLAYERS sets up one to four players, each with their own tees."),
                new HelpLine(string.Empty, "Sign in to keep your rounds and play Tour Week. You can play without an account too.")));

            return groups;
        }

        /// <summary>
        /// The checklist for shots that don't arrive, with the problem report last.
        /// </summary>
        static HelpLine[] ShotsDontArrive(LannoRexSettings settings, string port)
        {
            // Built in order: the light's states first, then a line for the chosen monitor, then
            // Open Connect checks, then the test screen and the report.
            var lines = new List<HelpLine>
            {
                new HelpLine(string.Empty, "The light beside CLUB: SEARCHING means nothing is connected, LINKED connected, READY hit a ball."),
                new HelpLine(string.Empty, "ARMING means the monitor is getting ready after a change of club. Wait for READY before you swing."),
                new HelpLine(string.Empty, "WAIT means the game won't play a shot just now: the ball is still moving, or a card or the menu is up."),
                new HelpLine(string.Empty, "SETTINGS > LAUNCH MONITOR > STATUS says what is wrong and what to do about it.")
            };
            // Off, or any value without a case, adds no monitor line.
            switch (settings.directMonitor)
            {
                case DirectMonitor.R10:
                    lines.Add(new HelpLine(string.Empty, "Bluetooth must be on, and the R10 paired in Windows. Close the Garmin Golf app."));
                    break;
                case DirectMonitor.Omni:
                    lines.Add(new HelpLine(string.Empty, "Bluetooth must be on in Windows. Never pair the Omni, and close the Square Golf app."));
                    break;
                case DirectMonitor.Mevo:
                    lines.Add(new HelpLine(string.Empty, "This computer must be on the Mevo's Wi-Fi while you play, and FS Golf closed."));
                    break;
                case DirectMonitor.Nova:
                    lines.Add(new HelpLine(string.Empty, "The Nova and this computer must be on the same network. Type its address if the game can't find it."));
                    break;
            }
            if (settings.openConnectEnabled)
            {
                // The connector program line applies only when Open Connect is the only source,
                // with no direct link.
                if (settings.directMonitor == DirectMonitor.Off)
                {
                    lines.Add(new HelpLine(string.Empty, "Your monitor's connector program must be running, and pointed at this computer."));
                }
                // Added whenever Open Connect is on, since that connection listens on this port.
                lines.Add(new HelpLine(string.Empty, "Only one program can use port " + port + ". Close GSPro, or change PORT in SETTINGS and in your monitor's app."));
            }
            lines.Add(new HelpLine(string.Empty, "SETTINGS > LAUNCH MONITOR > MONITOR TEST shows every message and shot the game hears."));
            lines.Add(new HelpLine(string.Empty, "Still stuck? Press REPORT A PROBLEM below. It sends us what the game heard, so we can fix it."));
            return lines.ToArray();
        }

        /// <summary>
        /// Wording for the club-change row. The default covers every other mode, including a caddie
        /// that also advises on strategy.
        /// </summary>
        static string CaddieLine(CaddieMode caddie)
        {
            switch (caddie)
            {
                case CaddieMode.ClubOnly:
                    return "The caddie hands you one for each shot.";
                case CaddieMode.Off:
                    return "The caddie is off, so the club is yours to pick. You get the putter on the green.";
                default:
                    return "The caddie hands you one for each shot, and says when to lay up or carry the water.";
            }
        }

        /// <summary>Every key bound to the given actions, joined for a help line.</summary>
        internal static string KeysFor(GameAction[] actions)
        {
            // Joins every bound key for the actions with two spaces, in KeyStyle.Words.
            return ControlNames.Keys(KeyStyle.Words, "  ", actions);
        }

        /// <summary>
        /// The same actions on a control box, spelled for its deck, or empty when the
        /// control box is off.
        /// </summary>
        static string PadFor(GameAction[] actions, ref Deck deck)
        {
            // Uses the same two-space join as KeysFor, so the keys and pad columns read alike.
            return deck.controller ? ControlNames.Pads(KeyStyle.Words, deck.pad, "  ", actions) : string.Empty;
        }

        /// <summary>
        /// One help line: the keys always, and on a control box the deck's button or
        /// axis beside them, in a column of its own so the row does not widen.
        /// </summary>
        static HelpLine Line(string text, GameAction[] actions, ref Deck deck)
        {
            // Keys and pad go in separate fields, so the page can lay them out as columns.
            return new HelpLine(KeysFor(actions), PadFor(actions, ref deck), text);
        }

        /// <summary>The keys bound to one action, the control box's button for it, or both.</summary>
        static string KeysOrPad(GameAction action, ref Deck deck)
        {
            // Worked case: keys "SPACE" and pad "A" give "SPACE or A". With only one bound it
            // returns that one, and with neither it returns empty, which Sentence then drops.
            string keys = KeysFor(new[] { action });
            string pad = deck.controller ? ControlNames.Pad(action, KeyStyle.Words, deck.pad) : string.Empty;
            return keys.Length > 0 && pad.Length > 0 ? keys + " or " + pad : keys + pad;
        }

        /// <summary>
        /// Carries the controller flag and the pad style together, so every helper spells the same
        /// deck without separate parameters.
        /// </summary>
        struct Deck
        {
            public bool controller;
            public PadStyle pad;
        }
    }
}

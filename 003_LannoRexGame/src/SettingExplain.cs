/*
 * Keeps a catalogue of one-line explanations keyed by a setting row's label text, and fits a
 * settings section with a UI Toolkit label that shows them. Attach adds the label once per section
 * and places it before the section's own actions row or at the end. It then registers pointer-over
 * and focus-in handlers on the section itself, so events from any row inside it reach them. Each
 * handler walks up from the event target to the enclosing "setting-row", reads its "setting-label"
 * text and looks it up through For. When the row or its text has no entry, the handler falls back
 * to Prompt. All exposes the same dictionary so a check can compare it with SettingCards.AllRows.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The explanation under each Menu page: the line a setting takes as it is hovered or focused,
    /// and before one is.
    /// </summary>
    public static class SettingExplain
    {
        /// <summary>Shown while the page's settings say nothing about themselves yet.</summary>
        public const string Prompt = "Point at a setting, or move to it with the keys, to see what it does.";

        /// <summary>
        /// Serves as both the label's element name and its USS class. The name is what lets Attach
        /// detect a line it already added.
        /// </summary>
        const string LineName = "setting-explain";

        /// <summary>What a setting does, by the term the page uses for it; null when it has nothing to say.</summary>
        public static string For(string rowName)
        {
            // The name is trimmed first, so " GREEN GRID " finds its entry, but the comparison is
            // case-sensitive: "Green grid" gives null. A null name also gives null rather than
            // throwing.
            return rowName != null && s_text.TryGetValue(rowName.Trim(), out var text) ? text : null;
        }

        /// <summary>The catalogue itself, for proving it covers the rows the Menu builds.</summary>
        public static IEnumerable<KeyValuePair<string, string>> All => s_text;

        /// <summary>
        /// Gives one settings page the line: what a setting does, shown as it is hovered or focused.
        /// </summary>
        public static void Attach(VisualElement section)
        {
            // Returning when the section already has a label of this name makes a repeated Attach
            // harmless. Without this check, each call would add another line and another set of
            // handlers.
            if (section == null || section.Q<Label>(LineName) != null) return;
            // With picking ignored, the explanation label never becomes the pointer's target, so
            // hovering over the text does not count as hovering over anything in the section.
            var line = new Label(Prompt) { name = LineName, pickingMode = PickingMode.Ignore };
            line.AddToClassList(LineName);

            // Above the page's actions row when it has one of its own; otherwise at the end.
            var actions = section.Q(className: "setting-actions");
            // Q searches all descendants, but IndexOf and Insert only work with direct children.
            // An actions row nested deeper would give an index of -1, so in that case the line is
            // appended instead.
            if (actions != null && actions.parent == section)
                section.Insert(section.IndexOf(actions), line);
            else
                section.Add(line);

            // A local function, so both handlers share the captured line without any field.
            // Pointer-over and focus-in events bubble up from the element under the pointer or the
            // focused element, so one registration on the section covers every row.
            void Show(EventBase e)
            {
                // The target is often a part inside a control, such as a toggle's checkmark, so
                // the code climbs to the row rather than using the target directly.
                var row = RowOf(e.target as VisualElement);
                // Over gaps, headers or anything outside a row, the text is left as it was instead
                // of being reset. The last explanation therefore stays while the pointer crosses
                // the space between rows.
                if (row == null) return;
                // Takes the first label carrying the "setting-label" class inside the row. Other
                // labels in the row, such as value readouts, are not used.
                var label = row.Q<Label>(null, "setting-label");
                // Either a missing label or a label text with no catalogue entry shows the prompt.
                // For example, a row labelled "WINDOW" shows its line, while one labelled "Window"
                // falls back to Prompt.
                line.text = (label != null ? For(label.text) : null) ?? Prompt;
            }
            // Registered in the default bubble-up phase, so it runs after the row's own controls
            // have seen the event.
            section.RegisterCallback<PointerOverEvent>(Show);
            // Moving with the keys raises focus-in rather than pointer events, and this handler
            // gives keyboard users the same explanation.
            section.RegisterCallback<FocusInEvent>(Show);
            // Only the pointer leaving resets the line. No handler exists for focus moving out, so
            // after keyboard navigation leaves the section the last explanation remains.
            section.RegisterCallback<PointerLeaveEvent>(_ => line.text = Prompt);
        }

        // The setting row an element sits in, if any.
        static VisualElement RowOf(VisualElement element)
        {
            // Begins at the element itself, so a row that is the target counts. It stops at the
            // first row found going up, which is the innermost one, and ends when it passes the
            // root.
            for (var e = element; e != null; e = e.parent)
                if (e.ClassListContains("setting-row")) return e;
            // Reached for a null element or an element with no row above it. Show then leaves the
            // text unchanged.
            return null;
        }

        /// <summary>
        /// Keys are the upper-case row terms exactly as SettingCards lists them, grouped by page in
        /// the comments. The final seven keys, from WEATHER to PINS, belong to no card in
        /// SettingCards.
        /// </summary>
        static readonly Dictionary<string, string> s_text = new Dictionary<string, string>
        {
            // Display and sound.
            ["AIM LINE"] = "The line that shows where you're aiming on full shots. When it's hidden, it still shows while you turn your aim.",
            ["PUTT AIM LINE"] = "The aim line on putts. When it's hidden, it still shows while you turn your aim.",
            ["GREEN GRID"] = "AUTO shows the grid when your ball is on the green. ON keeps it up, and OFF keeps it down. Its key switches it in play.",
            ["WINDOW"] = "How the game fills the screen. BORDERLESS switches to your launch monitor's app the fastest.",
            ["RESOLUTION"] = "How many pixels the game draws. A lower one keeps a slower computer smooth.",
            ["TEXT SIZE"] = "Makes the menus and the HUD larger, to read from the hitting mat.",
            ["GRAPHICS"] = "The level of detail. MEDIUM or LOW keep a slower computer smooth.",
            ["V-SYNC"] = "Waits for the screen before each frame, so the picture never tears.",
            ["FRAME LIMIT"] = "With v-sync off, the most frames a second. A limit keeps a laptop cooler and quieter.",
            ["SOFT SHADING (SSAO)"] = "Soft shade where things meet the ground. Turn it off on a slower graphics card.",
            ["LIGHTING"] = "NATURAL warms the picture with a low sun and cools it under cloud. FIXED keeps one look.",
            ["BROADCAST FOCUS"] = "Close views keep the ball, cup and flag sharp and soften what lies beyond, as on television.",
            ["GREEN EDGES"] = "How the edge of the green is painted: soft, or a crisp cut line. The ball plays the same.",
            ["DIVOTS AND SAND"] = "What shots leave behind: divots, pitch marks, footprints and rake lines, or a simpler set.",
            ["SOUND"] = "All of the game's sound, on or off.",
            ["VOLUME"] = "How loud the game is overall.",
            ["EFFECTS"] = "The club, the ball and the menus, against the rest of the sound.",
            ["STRIKE SOUND"] = "NOT FOR MY SWINGS leaves out the strike for shots you hit in the room, where you heard it already.",
            ["AMBIENCE"] = "The wind, rain, birds, sea and streams.",
            ["CROWD"] = "The gallery and the caller: applause, cheers and groans.",
            ["MUSIC"] = "Music in the arcade games. Each game has songs of its own.",
            ["GALLERY"] = "People watching beside the tee and round the green.",
            ["GOLFER"] = "Shows a golfer standing by the ball.",
            ["AUTOMATIC REPLAY"] = "A shot holed from a long way plays again by itself. V plays the last shot again either way.",
            ["TRACER NUMBERS"] = "Ball speed, apex and carry beside the line the ball flies.",
            ["MONITOR AND MANUAL SHOT"] = "MORE in the bottom bar: the launch monitor's state, RECONNECT and MANUAL SHOT. M still opens a manual shot.",
            // Play.
            ["UNITS"] = "Yards and feet, or meters.",
            ["ALTITUDE"] = "How high above the sea you play. The air is thinner up high, so the ball carries farther.",
            ["REAL COURSES PLAY AT"] = "A real course can fly the ball in its own air, at its own altitude, or in yours.",
            ["GIMME WITHIN (0 = OFF)"] = "A ball this close to the hole counts as holed, with one more stroke.",
            ["ROUGH AND SAND COST DISTANCE"] = "Shots from the rough and sand come out slower, and with less spin, than the mat measured.",
            ["UNEVEN LIES"] = "A slope changes the shot as on a real course: the ball above or below your feet, uphill or down.",
            ["CADDIE"] = "ADVICE hands you a club and says when to lay up. CLUB ONLY hands you one. OFF leaves it to you.",
            ["PUTT GUIDE"] = "On the green, LINE shows where the putt will roll. AIM POLE marks only where to aim. OFF shows neither.",
            ["PUTT READ"] = "Shows READ and PACE on the hole strip, and the putt guide. OFF lets you read the green yourself.",
            ["SHOT GRADES"] = "Grades range shots S to E. MY GAME compares each with your usual miss. SCRATCH uses a scratch golfer's.",
            ["COMPUTER PLAYERS"] = "NORMAL: a computer player looks at its shot first. QUICK: hardly a pause, its shots flown fast.",
            // Controls.
            ["KEYS AND BUTTONS"] = "Change any key or controller button, or use GSPro's keys for a GSPro control box.",
            // Swing camera.
            ["FACE ON"] = "The webcam in front of you, facing you, at about hip height. OFF films nothing from there.",
            ["DOWN THE LINE"] = "The webcam behind you, looking down the target line, at about hand height.",
            ["CAMERA RESOLUTION"] = "How sharp the clips are. 1280 X 720 shows the club better but takes more memory and disk.",
            ["CLIP TIMING"] = "Moves the clip earlier (minus) or later, in seconds, if the strike is not in the middle of it.",
            ["BODY TRACKING"] = "Draws your body over the clip, with how far your head and hips moved and how your spine tilted.",
            ["KEEP CLIPS"] = "How many clips stay in your save folder. OFF plays each clip but never saves it.",
            ["LINE UP"] = "Shows the cameras live, to set them up before you hit. Press it again to stop.",
            // Launch monitor.
            ["YOUR LAUNCH MONITOR"] = "The monitor you hit with.",
            ["STATUS"] = "Whether your launch monitor is connected, and what to do if it isn't.",
            ["YOUR NOVA"] = "Which Nova is yours. FIND NOVA lists the ones on this network, and the game remembers the one you choose.",
            ["OPEN CONNECT"] = "Takes shots from a connector program that sends to GSPro's Open API, on the port below.",
            ["PORT"] = "Where Open Connect listens. 921 is GSPro's, so change it only if another program needs it.",
            ["PUTT CAMERA"] = "Puts the webcam putting window over the game while the putter is in hand. SELECTED also makes it active.",
            ["DIRECT LINK"] = "The game talks to your monitor itself, with no app in between. OFF stops the link.",
            ["NOVA ADDRESS"] = "The Nova's address on your network. Leave it empty and the game looks for the Nova itself.",
            ["LISTEN ON NETWORK"] = "ON lets a connector on another computer or tablet reach Open Connect. OFF takes shots from this computer only.",
            ["MONITOR TEST"] = "Shows what your monitor sends, shot by shot, and checks that three shots come through.",
            ["MEVO BALL"] = "Choose RCT for radar-coated balls, such as Titleist's RCT. Indoors, the Mevo reads their spin better.",
            ["MONITOR TO BALL"] = "How far the Mevo or the R10 sits behind the ball. Measure it: the monitor looks for the ball there.",
            ["MEVO MODES"] = "AUTOMATIC switches the Mevo to putting and chipping by itself. FULL SWING keeps it in one mode.",
            ["MOCK SHOTS (KEYS 1–5)"] = "Practice shots from the keyboard, for playing without a launch monitor.",
            ["WEATHER"] = "Set the sky yourself, or LIVE for the weather at the course right now (courses in the US).",
            ["TIME OF DAY"] = "Where the sun is, from the morning to the golden hour.",
            ["WIND"] = "How hard the wind blows on a course. The range is always calm.",
            ["TEMPERATURE"] = "Warm air is thinner, so the ball carries a little farther.",
            ["GREENS (STIMP)"] = "How fast the greens roll. A higher number rolls farther, and TOUR 13 is the fastest.",
            ["FAIRWAYS"] = "How firm the ground is: SOFT holds a ball where it lands, FIRM lets it bound on and run.",
            ["PINS"] = "Where the holes are cut: the course's own spots, a new one each day, or easy, medium or hard ones.",
        };
    }
}

/*
 * Holds the fixed layout of the Menu's settings pages as a map from page title to an array of
 * cards. Each card has a title, a flag and its entries in order. For gives a page's cards by exact
 * title, and AllRows flattens every card's entries across all pages, minus the '#' ones, into the
 * row names that SettingExplain's catalogue is keyed by. The map is built once when the type
 * initialises and nothing here changes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoRex.Game
{
    /// <summary>The Menu's setting pages and the cards each one holds.</summary>
    public static class SettingCards
    {
        /// <summary>
        /// A null or unknown page gives null, not an empty list, so callers must check. The lookup
        /// uses the dictionary's default ordinal comparer, so "Play" does not find "PLAY". The
        /// stored array itself is returned, typed as a read-only list.
        /// </summary>
        internal static IReadOnlyList<MenuCards.Card> For(string page) =>
            page != null && s_pages.TryGetValue(page, out var cards) ? cards : null;

        /// <summary>Every row the pages hold, leaving out the '#' markers.</summary>
        public static System.Collections.Generic.IEnumerable<string> AllRows => s_pages.Values
            .SelectMany(p => p)
            .SelectMany(c => c.Items)
            .Where(i => !i.StartsWith("#"));

        /// <summary>
        /// Entries here must match SettingExplain's keys character for character, including the en
        /// dash in "MOCK SHOTS (KEYS 1–5)". Every non-'#' entry below has an explanation there,
        /// while its WEATHER, WIND, PINS and similar keys appear on no card.
        /// </summary>
        static readonly Dictionary<string, MenuCards.Card[]> s_pages = new Dictionary<string, MenuCards.Card[]>
        {
            ["DISPLAY AND SOUND"] = new[]
            {
                new MenuCards.Card("SCREEN", false, "WINDOW", "GRAPHICS", "TEXT SIZE",
                    "#screen-alignment-configure"),
                new MenuCards.Card("SOUND", false, "SOUND", "VOLUME", "CROWD", "MUSIC"),
                new MenuCards.Card("ON SCREEN", false,
                    "GOLFER", "AIM LINE", "#setting-aim-line", "PUTT AIM LINE", "#setting-putt-aim-line",
                    "GREEN GRID", "#setting-green-grid", "AUTOMATIC REPLAY", "TRACER NUMBERS"),
                new MenuCards.Card("PICTURE", true,
                    "RESOLUTION", "V-SYNC", "FRAME LIMIT", "SOFT SHADING (SSAO)", "LIGHTING",
                    "BROADCAST FOCUS", "GREEN EDGES", "DIVOTS AND SAND"),
                new MenuCards.Card("SOUND MIX", true, "EFFECTS", "AMBIENCE", "STRIKE SOUND"),
                new MenuCards.Card("ON THE COURSE", true,
                    "GALLERY", "MONITOR AND MANUAL SHOT"),
            },
            ["PLAY"] = new[]
            {
                new MenuCards.Card("YOUR GAME", false,
                    "UNITS", "CADDIE", "PUTT GUIDE", "GIMME WITHIN (0 = OFF)", "SHOT GRADES"),
                new MenuCards.Card("RULES AND AIR", true,
                    "ROUGH AND SAND COST DISTANCE", "UNEVEN LIES", "PUTT READ", "ALTITUDE",
                    "REAL COURSES PLAY AT", "COMPUTER PLAYERS"),
            },
            ["CONTROLS"] = new[]
            {
                new MenuCards.Card("KEYS AND BUTTONS", false, "KEYS AND BUTTONS"),
            },
            ["SWING CAMERA"] = new[]
            {
                new MenuCards.Card("CAMERAS", false, "FACE ON", "DOWN THE LINE", "LINE UP"),
                new MenuCards.Card("CLIPS", true,
                    "CAMERA RESOLUTION", "CLIP TIMING", "BODY TRACKING", "KEEP CLIPS"),
            },
            ["LAUNCH MONITOR"] = new[]
            {
                new MenuCards.Card("YOUR LAUNCH MONITOR", false,
                    "YOUR LAUNCH MONITOR", "STATUS", "DIRECT LINK", "YOUR NOVA", "NOVA ADDRESS",
                    "MONITOR TO BALL", "MEVO BALL", "MEVO MODES", "OPEN CONNECT"),
                new MenuCards.Card("EXTRAS", true,
                    "PORT", "LISTEN ON NETWORK", "PUTT CAMERA", "MONITOR TEST",
                    "MOCK SHOTS (KEYS 1–5)"),
            },
        };
    }
}

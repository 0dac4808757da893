using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The wording the watch view reads out — built rather than formatted inline, for the same reason
    /// the rest of the game's screen text lives where a test can get at it: the scene and the tests
    /// must never disagree about what was said.
    /// </summary>
    /// <remarks>
    /// Distances are formatted by <see cref="UnitFormat"/>; this file names the pieces and joins them.
    /// </remarks>
    public static class WatchText
    {
        private static int s_keysVersion = -1;
        private static string s_heldKeys;
        private static string s_overKeys;

        /// <summary>
        /// The key prompts, named again whenever the controls' prompt version changes.
        /// </summary>
        public static string HeldKeys { get { NameKeys(); return s_heldKeys; } }

        public static string OverKeys { get { NameKeys(); return s_overKeys; } }

        private static void NameKeys()
        {
            // Names are rebuilt when none exist yet or the prompt version moved, so rebound keys
            // show their new caps.
            if (s_heldKeys != null && s_keysVersion == GameControls.PromptVersion) return;
            s_keysVersion = GameControls.PromptVersion;
            s_heldKeys = "HELD   ·   " + KeyCaps.Now(GameAction.GoOn) + ": GO ON";
            s_overKeys = KeyCaps.Now(GameAction.Confirm) + ": WATCH AGAIN   ·   " + KeyCaps.Now(GameAction.Menu) + ": MENU";
        }

        /// <summary>The chyron's title line — the player, then whatever they titled the round (blank: nothing).</summary>
        public static string Title(WatchedRound round)
        {
            if (round == null) return "WATCHING";
            string suffix = round.Title.Length > 0 ? "   ·   " + round.Title.ToUpperInvariant() : string.Empty;
            return "WATCHING " + round.PlayerName.ToUpperInvariant() + suffix;
        }

        /// <summary>The chyron's middle line — hole, then what par it played for.</summary>
        public static string Where(WatchedHole hole, WatchedShot shot)
        {
            if (hole == null) return string.Empty;
            return "HOLE " + hole.Number + "   ·   PAR " + hole.Par
                + (shot != null ? "   ·   STROKE " + shot.Stroke : string.Empty);
        }

        public static string Before(WatchedShot shot, double toPinMeters, DistanceUnit unit)
        {
            if (shot == null) return string.Empty;
            // Putts use the short-distance format and say "TO THE HOLE"; other shots name their
            // club.
            if (shot.IsPutt) return "PUTT   ·   " + UnitFormat.ShortDistance(toPinMeters, unit) + " TO THE HOLE";
            return (shot.Club != null ? shot.Club.Name.ToUpperInvariant() : "SHOT") + "   ·   " + UnitFormat.Distance(toPinMeters, unit) + " TO THE PIN";
        }

        /// <summary>
        /// The chyron's bottom line, once a shot is laid out: the club (or "SHOT"), its carry and total;
        /// a putt reads as the putt it was.
        /// </summary>
        public static string Shot(WatchedShot shot, DistanceUnit unit)
        {
            if (shot == null) return string.Empty;
            string holed = shot.Holed ? "   ·   HOLED" : string.Empty;
            if (shot.IsPutt) return "PUTT   ·   " + UnitFormat.ShortDistance(shot.TotalMeters, unit) + holed;
            string name = shot.Club != null ? shot.Club.Name.ToUpperInvariant() : "SHOT";
            return name + "   ·   CARRY " + UnitFormat.Distance(shot.CarryMeters, unit) + "   ·   TOTAL " + UnitFormat.Distance(shot.TotalMeters, unit) + holed;
        }

        /// <summary>The overlay's first line — the round's own verdict so far. Blank before any hole holds a score.</summary>
        public static string Score(IReadOnlyList<WatchedHole> holes, int holesOver)
        {
            if (holes == null) return string.Empty;
            int strokes = 0;
            int par = 0;
            int counted = 0;
            // Only holes before holesOver count, and only those with a score: three holes of 4, 5,
            // 3 on par 4s read as level par "THRU 3".
            for (int index = 0; index < holes.Count && index < holesOver; index++)
            {
                if (holes[index].Strokes <= 0) continue;
                strokes += holes[index].Strokes;
                par += holes[index].Par;
                counted++;
            }
            return counted == 0 ? string.Empty : Scorecard.FormatToPar(strokes - par) + " THRU " + counted;
        }

        /// <summary>The overlay's title for a hole that has played out — the score's name when the hole has one.</summary>
        public static string HoleOverTitle(WatchedHole hole)
        {
            // A hole with no strokes has no score name, so it reads "Hole over".
            return hole != null && hole.Strokes > 0 ? HoleController.ScoreName(hole.Strokes, hole.Par) : "Hole over";
        }

        public static string HoleOverDetail(WatchedHole hole)
        {
            if (hole == null) return string.Empty;
            // Picked up takes precedence over conceded when both are set.
            string how = hole.PickedUp ? "   ·   NOT PLAYED OUT" : hole.Conceded ? "   ·   GIMME" : string.Empty;
            return "HOLE " + hole.Number + "   ·   " + hole.Strokes + (hole.Strokes == 1 ? " STROKE" : " STROKES") + how;
        }

        public static string RoundOverDetail(WatchedRound round)
        {
            if (round == null) return string.Empty;
            int strokes = 0;
            int par = 0;
            int holes = 0;
            foreach (WatchedHole hole in round.Holes)
            {
                // Unscored holes are left out of strokes, par and the hole count alike.
                if (hole.Strokes <= 0) continue;
                strokes += hole.Strokes;
                par += hole.Par;
                holes++;
            }
            return strokes + "   ·   " + Scorecard.FormatToPar(strokes - par) + "   ·   " + holes + (holes == 1 ? " HOLE" : " HOLES");
        }
    }
}

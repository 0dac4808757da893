using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// What a standalone mocap clip is, judged by its file name alone, so a shot can use a clip of the
    /// club it was played with without anyone wiring the file up by hand. Pure and engine-free.
    public static class GolferClipNames
    {
        /// Filename fragments of clips that are not club swings: reactions, idles, walks, tee-ups and
        /// the T-pose.
        private static readonly string[] s_ignored =
        {
            "victory", "fail", "idle", "pre", "bad", "celebrat", "walk", "tee up", "tee_up", "teeup",
            "reaction", "success", "assess", "before", "spectator", "bonus", "spin around", "t pose", "t-pose", "tpose",
        };

        /// <summary>
        /// Checked in this order and the first fragment found wins, so a name holding two club
        /// fragments takes the earlier one.
        /// </summary>
        private static readonly (string Fragment, ClubCategory Club)[] s_clubs =
        {
            ("driver", ClubCategory.Driver),
            ("wood", ClubCategory.Wood), ("hybrid", ClubCategory.Hybrid),
            ("iron", ClubCategory.Iron), ("wedge", ClubCategory.Wedge),
            ("putter", ClubCategory.Putter),
        };

        /// The fragments that mark a bad-shot reaction.
        private static readonly string[] s_reactions = { "bad", "fail", "miss" };

        /// A clip that is not a club swing.
        public static bool IsIgnored(string fileName)
        {
            var name = Normalize(fileName);
            // Matches substrings anywhere in the name, not whole words.
            return s_ignored.Any(name.Contains);
        }

        /// The character to show among the skinned files: only those with body parts count; a file that
        /// is only a character comes first, then the one with the most body parts, then one that is not
        /// an ignored clip, then by name. Null when there is none.
        public static string PickCharacter(IReadOnlyList<(string FileName, int BodypartCount)> skinned)
        {
            if (skinned == null) return null;
            // Files with no body parts are dropped; true sorts before false under the descending
            // order.
            return skinned.Where(file => file.BodypartCount > 0)
                .OrderByDescending(file => IsCharacterOnly(file.FileName))
                .ThenByDescending(file => file.BodypartCount)
                .ThenBy(file => IsIgnored(file.FileName))
                .ThenBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(file => file.FileName)
                .FirstOrDefault();
        }

        /// A file that is neither a shot, an ignored clip nor a bad-shot reaction.
        public static bool IsCharacterOnly(string fileName) =>
            !Classify(fileName, out _).HasValue && !IsIgnored(fileName) && !IsBadShotReaction(fileName);

        /// A reaction to a bad shot; a putt is never one.
        public static bool IsBadShotReaction(string fileName)
        {
            var name = Normalize(fileName);
            // Any name containing "putt" is never a bad-shot reaction, even when it also holds
            // "bad", "fail" or "miss".
            return s_reactions.Any(name.Contains) && !name.Contains("putt");
        }

        /// The club a clip names, or null for an ignored clip or one that names no club.
        public static ClubCategory? ClubOf(string fileName)
        {
            var name = Normalize(fileName);
            if (s_ignored.Any(name.Contains)) return null;
            foreach (var (fragment, club) in s_clubs)
                if (name.Contains(fragment)) return club;
            return null;
        }

        /// Which shot kind a clip serves. A clip that names a club is that club's stroke; otherwise the
        /// movement's name decides. Strength: 3 = names a known club, 2 = names the move, 1 = only says
        /// "golf", 0 = nothing to go on.
        public static GolferShotKind? Classify(string fileName, out int strength)
        {
            strength = 0;
            var name = Normalize(fileName);
            // An ignored fragment wins over any club or move in the same name.
            if (s_ignored.Any(name.Contains)) return null;

            var club = ClubOf(fileName);
            if (club != null)
            {
                strength = 3;
                return club == ClubCategory.Putter ? GolferShotKind.Putt : GolferShotKind.Full;
            }

            // Strength is set before each group of tests so a return carries the level of the test
            // that matched.
            strength = 2;
            if (name.Contains("putt")) return GolferShotKind.Putt;
            if (name.Contains("chip") || name.Contains("pitch")) return GolferShotKind.Chip;
            if (name.Contains("drive") || name.Contains("swing") || name.Contains("full")) return GolferShotKind.Full;

            strength = 1;
            if (name.Contains("golf")) return GolferShotKind.Full;

            strength = 0;
            return null;
        }

        /// The file name without directory or ".fbx", in lower case.
        private static string Normalize(string fileName)
        {
            // A null name is treated as empty, so it matches no fragment.
            var name = fileName ?? string.Empty;
            var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
            if (slash >= 0) name = name.Substring(slash + 1);
            // The extension is removed whatever its case.
            if (name.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - ".fbx".Length);
            return name.ToLowerInvariant();
        }
    }
}

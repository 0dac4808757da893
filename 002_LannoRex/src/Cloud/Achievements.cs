using System;
using System.Collections.Generic;

namespace LannoRex.Cloud
{
    /// <summary>
    /// One achievement, with this player's progress folded in where it has any.
    /// </summary>
    /// <remarks>
    /// Serialised with Newtonsoft, whose reflection reads and writes fields as readily as
    /// properties, and the cloud's JSON is camelCase field names.
    /// </remarks>
    public sealed class AchievementView
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public string description = string.Empty;
        public string icon = string.Empty;
        public string rule = string.Empty;
        public int target;
        public string reward = string.Empty;
        public string rewardTitle = string.Empty;
        public bool seasonOnly;
        public bool retired;

        /// <summary>
        /// Non-null once the player has won it: when. One-time achievements never clear;
        /// season ones clear in <see cref="withdrawn"/> when their season moves on.
        /// </summary>
        public DateTime? earnedUtc;

        /// <summary>
        /// Where the player stands toward it; null for achievements that are not numeric.
        /// </summary>
        public int? progress;

        /// <summary>
        /// 0 for the ever-list, the season number for a season achievement.
        /// </summary>
        public int season;

        /// <summary>
        /// True when <see cref="earnedUtc"/> is set but the mark is not on the player's
        /// record any more: the season it was won in is over.
        /// </summary>
        public bool withdrawn;

        /// <summary>
        /// The seasons a season achievement has been won in. Empty for everything else.
        /// </summary>
        public List<int> earnedSeasons = new List<int>();
    }

    /// <summary>
    /// What the player has chosen to wear.
    /// </summary>
    public sealed class Locker
    {
        public string ball = string.Empty;
        public string tracer = string.Empty;
        public string bag = string.Empty;
        public string title = string.Empty;

        /// <summary>
        /// What the player displays as their title.
        /// </summary>
        public string titleText = string.Empty;
    }

    /// <summary>
    /// The catalog and the player's record against it, as the server computed them.
    /// </summary>
    public sealed class AchievementList
    {
        public int season;
        public List<AchievementView> achievements = new List<AchievementView>();
        public List<string> unlocked = new List<string>();
        public Locker locker = new Locker();

        /// <summary>
        /// False once the competition has closed: nothing new can reach the record.
        /// </summary>
        public bool counting = true;
    }

    /// <summary>
    /// A cosmetic swatch, shown where a real ball, tracer or bag would be.
    /// </summary>
    public sealed class Cosmetic
    {
        public Cosmetic(string id, CosmeticKind kind, string name, string color,
            string color2 = null, string color3 = null)
        {
            Id = id; Kind = kind; Name = name; Color = color;
            // A missing second or third tone repeats the first, so Color2 and Color3 are never
            // null unless color is.
            Color2 = color2 ?? color;
            Color3 = color3 ?? color;
        }

        public string Id { get; }
        public CosmeticKind Kind { get; }
        public string Name { get; }
        public string Color { get; }

        /// <summary>
        /// The second tone, for a two-colour kit. Equal to <see cref="Color"/> on every other part.
        /// </summary>
        public string Color2 { get; }

        /// <summary>
        /// The third tone, for a three-colour kit. Equal to <see cref="Color"/> on every other part.
        /// </summary>
        public string Color3 { get; }
    }
}

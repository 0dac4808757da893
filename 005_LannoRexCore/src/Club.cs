using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// One club of the bag: its OpenConnect code, its names, and its stock strike (ball speed,
    /// launch and spin of a flush full swing) with the carry that strike gives.
    /// </summary>
    public sealed class Club
    {
        public Club(string code, string name, string shortName, ClubCategory category, double loftDeg,
            double ballSpeedMph, double launchAngleDeg, double spinRpm, double carryMeters)
        {
            Code = code;
            Name = name;
            ShortName = shortName;
            Category = category;
            LoftDeg = loftDeg;
            BallSpeedMph = ballSpeedMph;
            LaunchAngleDeg = launchAngleDeg;
            SpinRpm = spinRpm;
            CarryMeters = carryMeters;
        }

        /// <summary>OpenConnect club code, such as "DR", "I7" or "PT".</summary>
        public string Code { get; }
        public string Name { get; }
        public string ShortName { get; }
        public ClubCategory Category { get; }
        public double LoftDeg { get; }
        public double BallSpeedMph { get; }
        public double LaunchAngleDeg { get; }
        public double SpinRpm { get; }
        /// <summary>Carry of the stock strike, in metres.</summary>
        public double CarryMeters { get; }
        public bool IsPutter => Category == ClubCategory.Putter;

        public override string ToString() => Name;
    }

    /// <summary>
    /// The standard bag, longest club first and the putter last, and the player's carry table,
    /// keyed by club code for full swings and by code and swing for shorter ones.
    /// </summary>
    public static class ClubSet
    {
        static readonly Club[] Clubs =
        {
            new Club("DR", "Driver", "Dr", ClubCategory.Driver, 10.5, 150, 12.5, 2700, 210),
            new Club("W3", "3 Wood", "3W", ClubCategory.Wood, 15, 142, 11.5, 3600, 192),
            new Club("W5", "5 Wood", "5W", ClubCategory.Wood, 18, 136, 12.5, 4300, 180),
            new Club("W7", "7 Wood", "7W", ClubCategory.Wood, 21, 131, 13.5, 4700, 171),
            new Club("H4", "4 Hybrid", "4H", ClubCategory.Hybrid, 22, 128, 13.5, 4800, 165),
            new Club("I5", "5 Iron", "5i", ClubCategory.Iron, 26, 121, 13.5, 5300, 155),
            new Club("I6", "6 Iron", "6i", ClubCategory.Iron, 30, 116, 15.5, 6100, 146),
            new Club("I7", "7 Iron", "7i", ClubCategory.Iron, 34, 110, 17.5, 6900, 137),
            new Club("I8", "8 Iron", "8i", ClubCategory.Iron, 38, 104, 19.5, 7700, 127),
            new Club("I9", "9 Iron", "9i", ClubCategory.Iron, 42, 98, 21.5, 8400, 117),
            new Club("PW", "Pitching Wedge", "PW", ClubCategory.Wedge, 46, 92, 24, 9000, 107),
            new Club("GW", "Gap Wedge", "GW", ClubCategory.Wedge, 50, 86, 26.5, 9400, 96),
            new Club("SW", "Sand Wedge", "SW", ClubCategory.Wedge, 56, 79, 29, 9800, 84),
            new Club("LW", "Lob Wedge", "LW", ClubCategory.Wedge, 60, 72, 31, 10000, 73),
            new Club("PT", "Putter", "Pt", ClubCategory.Putter, 3, 0, 0, 0, 0),
        };

        public static IReadOnlyList<Club> Standard => Clubs;
        public static Club Driver => Clubs[0];
        public static Club Putter => Clubs[Clubs.Length - 1];

        /// <summary>The standard club with this code, ignoring case, or null.</summary>
        public static Club Find(string code)
        {
            foreach (Club club in Clubs)
            {
                if (string.Equals(club.Code, code, StringComparison.OrdinalIgnoreCase)) return club;
            }
            return null;
        }

        /// <summary>The club's place in <see cref="Standard"/>, or -1 for null or a club not in it.</summary>
        public static int IndexOf(Club club) => club == null ? -1 : Array.IndexOf(Clubs, club);

        /// <summary>The carry table's key: the code alone for a full swing, "code:Swing" for a shorter one.</summary>
        public static string CarryKey(string code, SwingLength swing)
            => swing == SwingLength.Full ? code : code + ":" + swing;

        /// <summary>Reads a carry table key back; false when its club or swing is not known.</summary>
        public static bool TryParseCarryKey(string key, out Club club, out SwingLength swing)
        {
            swing = SwingLength.Full;
            club = null;
            if (string.IsNullOrEmpty(key)) return false;
            int colon = key.IndexOf(':');
            if (colon >= 0 && (!Enum.TryParse(key.Substring(colon + 1), out swing) || swing == SwingLength.Full)) return false;
            club = Find(colon >= 0 ? key.Substring(0, colon) : key);
            return club != null;
        }

        /// <summary>The player's full-swing carry for the club where the table holds a positive one,
        /// else the club's stock carry; 0 with no club.</summary>
        public static double CarryOf(Club club, IReadOnlyDictionary<string, double> carries)
        {
            if (club == null) return 0;
            double carry;
            if (carries != null && carries.TryGetValue(club.Code, out carry) && carry > 0) return carry;
            return club.CarryMeters;
        }

        /// <summary>The shortest club whose carry reaches the distance, the putter left out and the
        /// driver and woods only with <paramref name="woods"/>; the longest such club when none reaches.</summary>
        public static Club SuggestFor(double distanceMeters, bool woods, IReadOnlyDictionary<string, double> carries)
        {
            Club longest = null;
            Club picked = null;
            foreach (Club club in Clubs)
            {
                if (club.IsPutter) continue;
                if (!woods && (club.Category == ClubCategory.Driver || club.Category == ClubCategory.Wood)) continue;
                if (longest == null) longest = club;
                if (CarryOf(club, carries) >= distanceMeters) picked = club;
            }
            return picked ?? longest;
        }
    }
}

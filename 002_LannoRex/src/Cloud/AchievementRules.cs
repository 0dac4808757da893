using System;
using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Cloud
{
    public static class AchievementRules
    {
        /// <summary>The longest name the server keeps.</summary>
        public const int MaxName = 32;

        /// <summary>The longest description the server keeps.</summary>
        public const int MaxDescription = 120;

        /// <summary>The longest title an unlocked title cosmetic carries.</summary>
        public const int MaxTitle = 16;

        /// <summary>
        /// Parse a rule NAME. An unknown name is `false` rather than a guess, so a rule introduced later
        /// never becomes a silent, wrong comparison here.
        /// </summary>
        public static bool TryParse(string name, out AchievementRule rule)
        {
            // The out value must be set on every path; it means nothing when the method returns
            // false.
            rule = AchievementRule.BirdiesInRound;
            if (string.IsNullOrEmpty(name)) return false;
            // A leading digit or sign would let the enum parser accept a number, so a row that names a
            // number is refused rather than read as whatever rule that integer happens to point at.
            if (char.IsDigit(name[0]) || name[0] == '-') return false;
            // IsDefined also refuses comma-joined names, which TryParse would otherwise combine
            // into a value no rule has.
            return Enum.TryParse(name, false, out rule) && Enum.IsDefined(typeof(AchievementRule), rule);
        }

        /// <summary>
        /// Which symbol an achievement is drawn with, by the icon's NAME. A name this version does not
        /// know is a trophy.
        /// </summary>
        public static AchievementIcon IconOf(string name)
        {
            AchievementIcon icon;
            // Same numeric and undefined-name guards as TryParse, but falling back to Trophy
            // instead of failing.
            return !string.IsNullOrEmpty(name)
                && !char.IsDigit(name[0]) && name[0] != '-'
                && Enum.TryParse(name, false, out icon)
                && Enum.IsDefined(typeof(AchievementIcon), icon)
                    ? icon
                    : AchievementIcon.Trophy;
        }

        /// <summary>True for the rules where a LOWER number is the better result.</summary>
        public static bool LowerIsBetter(AchievementRule rule)
        {
            return rule == AchievementRule.BreakScore
                || rule == AchievementRule.UnderPar
                || rule == AchievementRule.FewestPutts;
        }

        /// <summary>
        /// True for the rules that are read off a single round, and so have a target the player can meet
        /// in one sitting. The rest are records over every round the player has ever played.
        /// </summary>
        public static bool IsPerRound(AchievementRule rule)
        {
            return rule == AchievementRule.BirdiesInRound
                || rule == AchievementRule.BreakScore
                || rule == AchievementRule.UnderPar
                || rule == AchievementRule.BirdieStreak
                || rule == AchievementRule.LongestDrive
                || rule == AchievementRule.FewestPutts;
        }

        /// <summary>
        /// The range an achievement target can sit in, so the dev form builds its pickers to match and
        /// nobody authors a bar no round could meet (a streak of 30 on a round that has 18 holes, say).
        ///
        /// (1, 1) for a rule this version does not know.
        /// </summary>
        public static void Range(AchievementRule rule, out int min, out int max)
        {
            switch (rule)
            {
                // A round reads eighteen holes, so no holes-based target may reach past it.
                case AchievementRule.BirdiesInRound: min = 1; max = 18; break;
                // BreakScore targets are total strokes for eighteen holes, so the range is a score
                // band, not a count.
                case AchievementRule.BreakScore: min = 55; max = 150; break;
                // Zero is a reachable bar: the comparison is "at or under".
                case AchievementRule.UnderPar: min = 0; max = 18; break;
                // A streak needs two holes and cannot exceed the round it is inside.
                case AchievementRule.BirdieStreak: min = 2; max = 18; break;
                // The longest drive in yards.
                case AchievementRule.LongestDrive: min = 150; max = 450; break;
                // A round between one putt a hole and two and a half.
                case AchievementRule.FewestPutts: min = 18; max = 45; break;
                // From here the rules are career totals, so their ceilings are far beyond one
                // round.
                case AchievementRule.ChipIns: min = 1; max = 500; break;
                case AchievementRule.RoundsPlayed: min = 1; max = 5000; break;
                case AchievementRule.CoursesPlayed: min = 1; max = 500; break;
                case AchievementRule.BirdiesTotal: min = 1; max = 10000; break;
                case AchievementRule.HolesInOne: min = 1; max = 50; break;
                case AchievementRule.TourWeeksPlayed: min = 1; max = 500; break;
                // A single-value range keeps a picker usable for a rule this version cannot
                // describe.
                default: min = 1; max = 1; break;
            }
        }

        /// <summary>
        /// True when `progress` meets `target` under this rule. Null is never met: a blank field is
        /// never a guess about what the player did.
        /// </summary>
        public static bool Met(AchievementRule rule, int target, int? progress)
        {
            if (!progress.HasValue) return false;
            // Strictly under: breaking 80 means 79 or fewer, so 80 itself does not meet a target
            // of 80.
            if (rule == AchievementRule.BreakScore) return progress.Value < target;
            // Progress is relative to par and target is strokes under par: target 3 is met by -3
            // or lower, and target 0 by level par.
            if (rule == AchievementRule.UnderPar) return progress.Value <= -target;
            // At or under, so exactly the target number of putts counts.
            if (rule == AchievementRule.FewestPutts) return progress.Value <= target;
            return progress.Value >= target;
        }
    }

    /// <summary>
    /// The words an achievement is judged, earned and rewarded in. Every one of them is a pure function
    /// of the achievement and the player's progress, so every screen reads the same line.
    /// </summary>
    public static class AchievementText
    {
        /// <summary>The rule as a player reads it, target number included.</summary>
        public static string RuleLine(AchievementRule rule, int target)
        {
            // Invariant culture keeps digits and grouping the same on every player's locale.
            string n = target.ToString(CultureInfo.InvariantCulture);
            switch (rule)
            {
                case AchievementRule.BirdiesInRound:
                    return target == 1 ? "Make a birdie." : "Make " + n + " birdies in one round.";
                case AchievementRule.BreakScore:
                    return "Shoot an 18-hole round under " + n + ".";
                case AchievementRule.UnderPar:
                    // Target 1 reads as plain "under par"; target 0 is level par, which is met
                    // too.
                    if (target == 1) return "Finish a round under par.";
                    return target == 0
                        ? "Finish a round at level par or better."
                        : "Finish a round " + n + " under par or better.";
                case AchievementRule.BirdieStreak:
                    return "Make " + n + " birdies in a row.";
                case AchievementRule.LongestDrive:
                    return "Carry a drive " + n + " yards.";
                case AchievementRule.FewestPutts:
                    return "Take " + n + " putts or fewer in an 18-hole round.";
                case AchievementRule.ChipIns:
                    return target == 1 ? "Hole a shot from off the green." : "Hole " + n + " shots from off the green.";
                case AchievementRule.RoundsPlayed:
                    return target == 1 ? "Play a round." : "Play " + n + " rounds.";
                case AchievementRule.CoursesPlayed:
                    return "Play " + n + " different courses.";
                case AchievementRule.BirdiesTotal:
                    return "Make " + n + " birdies.";
                case AchievementRule.HolesInOne:
                    return target == 1 ? "Make a hole in one." : "Make " + n + " holes in one.";
                case AchievementRule.TourWeeksPlayed:
                    return target == 1 ? "Play a Tour Week round." : "Play " + n + " Tour Week rounds.";
                default:
                    // An unknown rule has no sentence, so the screen shows nothing rather than a
                    // wrong one.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Progress against the target, in the same words the Play tiles use. Null reads "NOT YET", which
        /// is a different sentence from a round that ended in zero.
        /// </summary>
        public static string Progress(AchievementRule rule, int target, int? progress, bool meters = false)
        {
            // Null and zero differ: null is no round at all, zero is a real result.
            if (!progress.HasValue) return "NOT YET";
            int v = progress.Value;
            string n = v.ToString(CultureInfo.InvariantCulture);
            string of = " OF " + target.ToString(CultureInfo.InvariantCulture);
            switch (rule)
            {
                case AchievementRule.BirdiesInRound:
                    return "BEST: " + n + (v == 1 ? " BIRDIE" : " BIRDIES") + " IN A ROUND";
                case AchievementRule.BreakScore:
                    return "BEST 18 HOLES: " + n;
                case AchievementRule.UnderPar:
                    return "BEST: " + ToPar(v);
                case AchievementRule.BirdieStreak:
                    return "BEST: " + n + " IN A ROW";
                case AchievementRule.LongestDrive:
                    // Yards to metres at 0.9144 and rounded: 300 yd shows as 274 M.
                    return meters
                        ? "LONGEST: " + ((int)Math.Round(v * UnitConversion.MetersPerYard)).ToString(CultureInfo.InvariantCulture) + " M"
                        : "LONGEST: " + n + " YD";
                case AchievementRule.FewestPutts:
                    return "FEWEST: " + n + " PUTTS";
                case AchievementRule.ChipIns:
                    return n + of + " HOLED";
                case AchievementRule.RoundsPlayed:
                    return n + of + " ROUNDS";
                case AchievementRule.CoursesPlayed:
                    return n + of + " COURSES";
                case AchievementRule.BirdiesTotal:
                    return n + of + " BIRDIES";
                case AchievementRule.HolesInOne:
                    // Zero gets its own words because "0 OF 1" reads like a broken counter.
                    return v == 0 ? "NONE YET" : n + of;
                case AchievementRule.TourWeeksPlayed:
                    return n + of + " ROUNDS";
                default:
                    return n + of;
            }
        }

        /// <summary>
        /// How far along an achievement is, 0 (not yet) to 1 (met), for a bar the tile draws. A lower-is-
        /// better bar is measured from a fixed far end rather than from zero.
        /// </summary>
        public static double Fraction(AchievementRule rule, int target, int? progress)
        {
            if (!progress.HasValue) return 0;
            double v = progress.Value;
            if (rule == AchievementRule.BreakScore)
                return Clamp01((120.0 - v) / Math.Max(1.0, 120.0 - (target - 1)));
            if (rule == AchievementRule.UnderPar)
                // `target` is measured below par while progress is relative to par, so a lower progress is
                // one more step along.
                return Clamp01((20.0 - v) / Math.Max(1.0, 20.0 + target));
            if (rule == AchievementRule.FewestPutts)
                return Clamp01((45.0 - v) / Math.Max(1.0, 45.0 - target));
            // A zero or negative target counts as already full, which also avoids dividing by
            // zero.
            return target > 0 ? Clamp01(v / target) : 1.0;
        }

        /// <summary>
        /// The reward as the player reads it: a cosmetic is its name and kind, a title is the title
        /// itself. Empty when the catalog does not hold the cosmetic.
        /// </summary>
        public static string RewardLine(string reward, string title)
        {
            if (CosmeticCatalog.IsTitle(reward))
                return string.IsNullOrEmpty(title) ? string.Empty : "TITLE: " + title.ToUpperInvariant();
            Cosmetic c = CosmeticCatalog.Find(reward);
            return c != null ? Named(c) : string.Empty;
        }

        /// <summary>
        /// A cosmetic the way the game names it: the hue and the kind, which is what tells a white ball
        /// from a white tracer from a white bag. Empty for no cosmetic.
        /// </summary>
        public static string Named(Cosmetic cosmetic)
        {
            if (cosmetic == null) return string.Empty;
            // A title or unknown kind gets no suffix, only the name.
            string kind = cosmetic.Kind == CosmeticKind.Ball ? " BALL"
                : cosmetic.Kind == CosmeticKind.Tracer ? " TRACER"
                : cosmetic.Kind == CosmeticKind.Bag ? " BAG" : string.Empty;
            return cosmetic.Name.ToUpperInvariant() + kind;
        }

        /// <summary>Golf's word for a score relative to par: E, -1, +2 and so on.</summary>
        public static string ToPar(int toPar)
        {
            // Level par is written "E", never "0" or "+0".
            if (toPar == 0) return "E";
            return toPar > 0
                ? "+" + toPar.ToString(CultureInfo.InvariantCulture)
                : toPar.ToString(CultureInfo.InvariantCulture);
        }

        private static double Clamp01(double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }
    }
}

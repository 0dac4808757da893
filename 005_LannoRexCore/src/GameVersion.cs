/*
 * Decides whether one version string is later than another by parsing each into three numbers and
 * an optional pre-release tag, then comparing field by field. Text that fails to parse makes
 * IsNewer return false rather than throw.
 */
using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>Which of two game versions is the later one.</summary>
    /// <remarks>Accepts the <c>1.1.0-dev</c> form: a release sorts after any pre-release of the same numbers.</remarks>
    public static class GameVersion
    {
        public static bool IsNewer(string candidate, string current)
        {
            Parsed left;
            Parsed right;
            // Equal versions also give false, and the current value is not parsed at all when the
            // candidate fails.
            return TryParse(candidate, out left) && TryParse(current, out right) && Compare(left, right) > 0;
        }

        /// <summary>The full order, because "1.0.0", "1.1.0-dev" and "1.1.0" no longer sort apart by one string comparison.</summary>
        private static int Compare(Parsed a, Parsed b)
        {
            for (int i = 0; i < 3; i++)
            {
                // Numbers that were never written stay zero, so "1.2" equals "1.2.0".
                if (a.Numbers[i] != b.Numbers[i]) { return a.Numbers[i].CompareTo(b.Numbers[i]); }
            }
            bool aFinal = a.PreRelease.Length == 0;
            bool bFinal = b.PreRelease.Length == 0;
            if (aFinal || bFinal)
            {
                // A release outranks a pre-release of the same numbers: "1.1.0" is newer than
                // "1.1.0-dev".
                return aFinal == bFinal ? 0 : aFinal ? 1 : -1;
            }
            string[] left = a.PreRelease.Split('.');
            string[] right = b.PreRelease.Split('.');
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                long lw, rw;
                bool ln = Int64.TryParse(left[i], NumberStyles.None, CultureInfo.InvariantCulture, out lw);
                bool rn = Int64.TryParse(right[i], NumberStyles.None, CultureInfo.InvariantCulture, out rw);
                // Numeric identifiers compare by value and sort below text ones, so "dev.2" comes
                // before "dev.10", and "2" comes before "alpha".
                int order = ln && rn ? lw.CompareTo(rw) : ln ? -1 : rn ? 1 : String.CompareOrdinal(left[i], right[i]);
                if (order != 0) { return order; }
            }
            // When every shared identifier ties, the longer tag wins: "dev.1" is newer than "dev".
            return left.Length.CompareTo(right.Length);
        }

        private static bool TryParse(string text, out Parsed version)
        {
            version = default(Parsed);
            if (String.IsNullOrWhiteSpace(text)) { return false; }
            string value = text.Trim();
            // A leading "v" and any build part after '+' are dropped, so "v1.2.0+abc" reads as
            // 1.2.0.
            if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase)) { value = value.Substring(1); }
            int plus = value.IndexOf('+');
            if (plus >= 0) { value = value.Substring(0, plus); }
            string preRelease = String.Empty;
            int dash = value.IndexOf('-');
            if (dash >= 0)
            {
                preRelease = value.Substring(dash + 1);
                value = value.Substring(0, dash);
                // A dash with nothing after it, as in "1.2.0-", is rejected.
                if (preRelease.Length == 0) { return false; }
            }
            string[] parts = value.Split('.');
            if (parts.Length < 1 || parts.Length > 3) { return false; }
            int[] numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None rejects signs and spaces, and an empty part such as the middle
                // of "1..2" fails.
                if (!Int32.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) { return false; }
            }
            version = new Parsed(numbers, preRelease);
            return true;
        }

        /// <summary>SemVer-shaped, though one or two numbers are legal too.</summary>
        private readonly struct Parsed
        {
            public Parsed(int[] numbers, string preRelease)
            {
                Numbers = numbers;
                PreRelease = preRelease;
            }
            public int[] Numbers { get; }
            public string PreRelease { get; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoRex.Core
{
    /// <summary>One player's standing in an event.</summary>
    public sealed class EventEntry
    {
        public int ToPar;
        public int Points;
        public int Thru;
        public bool Finished;
        public bool Ours;
        public bool Started { get { return Finished || Thru > 0; } }
        public string Name = String.Empty;
        public string AccountId = String.Empty;
    }

    /// <summary>One line of a standings board: somebody's position, their name, where they are, and their score.</summary>
    public sealed class EventBoardLine
    {
        public string Position = String.Empty;
        public string Name = String.Empty;
        public string Score = String.Empty;
        public string Thru = String.Empty;
        public bool Ours;
        public bool UnderPar;
    }

    /// <summary>Ruling a standings page: shortening names so they fit, and trimming a title to the width of its column.</summary>
    public static class EventBoard
    {
        /// <summary>How many lines a standings board shows by default.</summary>
        public const int Shown = 5;

        /// <summary>The longest a player's name may be on a board.</summary>
        public const int NameLength = 14;

        public const string NotStarted = "–";
        public const string NoScores = "NO SCORES YET";

        /// <summary>Every entry on a board - live entries, and posted ones only for players not among them - ranked best
        /// first and cut down to <paramref name="shown"/> lines; our own entry takes the last line when it would otherwise
        /// fall off.</summary>
        public static List<EventBoardLine> Lines(IEnumerable<EventEntry> posted, IEnumerable<EventEntry> live, EventScoring scoring, int shown = Shown)
        {
            List<EventEntry> entries = new List<EventEntry>();
            // Account ids are matched trimmed and ignoring case; a live entry hides the posted
            // entry of the same player.
            HashSet<string> standing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (live != null)
            {
                foreach (EventEntry entry in live)
                {
                    if (entry == null) { continue; }
                    entries.Add(entry);
                    if (!String.IsNullOrWhiteSpace(entry.AccountId)) { standing.Add(entry.AccountId.Trim()); }
                }
            }
            if (posted != null)
            {
                foreach (EventEntry entry in posted)
                {
                    if (entry == null) { continue; }
                    // Posted entries without an account id can't be matched, so they are always
                    // kept.
                    if (String.IsNullOrWhiteSpace(entry.AccountId) || !standing.Contains(entry.AccountId.Trim()))
                    {
                        entries.Add(entry);
                    }
                }
            }

            List<int> order = new List<int>();
            for (int i = 0; i < entries.Count; i++) { order.Add(i); }
            order.Sort(delegate(int a, int b)
            {
                EventEntry x = entries[a];
                EventEntry y = entries[b];
                // Players who have started always rank above those who have not; then comes score,
                // then holes played, with finished counting as most.
                if (x.Started != y.Started) { return x.Started ? -1 : 1; }
                int by = Better(x, y, scoring);
                if (by != 0) { return by; }
                int far = HolesOf(y).CompareTo(HolesOf(x));
                if (far != 0) { return far; }
                int name = String.CompareOrdinal(ShortName(x.Name), ShortName(y.Name));
                // The final tie-break on list position makes the order stable and total.
                return name != 0 ? name : a.CompareTo(b);
            });

            List<EventBoardLine> lines = new List<EventBoardLine>();
            int count = Math.Max(0, Math.Min(shown, order.Count));
            bool carried = false;
            for (int i = 0; i < count; i++)
            {
                EventEntry entry = entries[order[i]];
                lines.Add(Line(entry, entries, scoring));
                carried |= entry.Ours;
            }
            // When our entry is ranked below the cut, it replaces the last shown line, so the
            // board keeps the same number of lines.
            if (!carried && count > 0 && count < order.Count)
            {
                for (int i = count; i < order.Count; i++)
                {
                    EventEntry entry = entries[order[i]];
                    if (!entry.Ours) { continue; }
                    lines[count - 1] = Line(entry, entries, scoring);
                    break;
                }
            }
            return lines;
        }

        /// <summary>The first line of a page - the column titles.</summary>
        public static EventBoardLine Header(EventScoring scoring)
        {
            return new EventBoardLine
            {
                Position = "POS",
                Name = "PLAYER",
                Score = scoring == EventScoring.Points ? "PTS" : "TO PAR",
                Thru = "THRU"
            };
        }

        /// <summary>The event's title in capitals, with the round added when it fits; an unnamed event gets a stock
        /// title.</summary>
        public static string Title(string eventName, bool isMatch, int round = 0)
        {
            string name = Clip(Capitals(eventName), TitleLength);
            // The title is clipped before the round is added, so a long name just loses the round
            // suffix.
            if (name.Length == 0) { name = isMatch ? "MATCH" : "TOUR WEEK"; }
            if (!isMatch && round > 0)
            {
                string stamped = name + " · ROUND " + round.ToString(CultureInfo.InvariantCulture);
                if (stamped.Length <= TitleLength) { return stamped; }
            }
            return name;
        }

        /// <summary>The longest a board title may be.</summary>
        public const int TitleLength = 26;

        /// <summary>A player's name in capitals: whole while it fits <see cref="NameLength"/>, otherwise the first word
        /// with the last word's initial, otherwise cut to the length.</summary>
        public static string ShortName(string name)
        {
            string words = Capitals(name);
            if (words.Length == 0) { return "PLAYER"; }
            if (words.Length <= NameLength) { return words; }
            string[] parts = words.Split(' ');
            if (parts.Length > 1)
            {
                // parts can't hold empty words because Capitals has already collapsed the white
                // space.
                string initial = parts[parts.Length - 1].Substring(0, 1);
                string paired = parts[0] + " " + initial + ".";
                if (paired.Length <= NameLength) { return paired; }
            }
            // TrimEnd drops a space left by cutting at the width.
            return words.Substring(0, NameLength).TrimEnd();
        }

        public static string ToPar(int toPar)
        {
            if (toPar == 0) { return "E"; }
            return (toPar > 0 ? "+" : String.Empty) + toPar.ToString(CultureInfo.InvariantCulture);
        }

        private static EventBoardLine Line(EventEntry entry, List<EventEntry> all, EventScoring scoring)
        {
            EventBoardLine line = new EventBoardLine { Name = ShortName(entry.Name), Ours = entry.Ours };
            if (!entry.Started)
            {
                line.Score = NotStarted;
                line.Thru = NotStarted;
                return line;
            }
            int above = 0;
            bool tied = false;
            foreach (EventEntry other in all)
            {
                // Position counts only started players scoring strictly better; any equal score
                // adds the "T" prefix, for example "T3".
                if (ReferenceEquals(other, entry) || !other.Started) { continue; }
                int by = Better(other, entry, scoring);
                if (by < 0) { above++; }
                else if (by == 0) { tied = true; }
            }
            line.Position = (tied ? "T" : String.Empty) + (above + 1).ToString(CultureInfo.InvariantCulture);
            line.Score = scoring == EventScoring.Points ? entry.Points.ToString(CultureInfo.InvariantCulture) : ToPar(entry.ToPar);
            line.UnderPar = scoring == EventScoring.ToPar && entry.ToPar < 0;
            line.Thru = entry.Finished ? "F" : entry.Thru.ToString(CultureInfo.InvariantCulture);
            return line;
        }

        /// <summary>Negative when <paramref name="x"/> belongs above <paramref name="y"/>.</summary>
        private static int Better(EventEntry x, EventEntry y, EventScoring scoring)
        {
            return scoring == EventScoring.Points
                ? y.Points.CompareTo(x.Points)
                : x.ToPar.CompareTo(y.ToPar);
        }

        private static int HolesOf(EventEntry entry) { return entry.Finished ? Int32.MaxValue : entry.Thru; }

        /// <summary>ALL-CAPS, with each '&lt;' and '&gt;' folded to a word gap and runs of white space made single.</summary>
        internal static string Capitals(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) { return String.Empty; }
            StringBuilder built = new StringBuilder();
            // A null separator splits on any white space.
            foreach (string word in text.Replace('<', ' ').Replace('>', ' ').Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (built.Length > 0) { built.Append(' '); }
                built.Append(word);
            }
            return built.ToString().ToUpperInvariant();
        }

        /// <summary>Cut to a column's width - at a word boundary when one is near the width, and at the width itself
        /// when not.</summary>
        internal static string Clip(string text, int length)
        {
            if (text.Length <= length) { return text; }
            // The search runs back from index length; a space found no more than 8 characters
            // before the width is used as the break.
            int space = text.LastIndexOf(' ', length);
            return (space >= length - 8 && space > 0 ? text.Substring(0, space) : text.Substring(0, length)).TrimEnd();
        }
    }
}

using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// One label placed along an aim line: its text, how far along the line it sits, and
    /// whether it is a club carry.
    /// </summary>
    public readonly struct TargetTag
    {
        public TargetTag(string text, double along, bool carry)
        {
            Text = text ?? string.Empty;
            Along = along;
            IsCarry = carry;
        }

        public string Text { get; }
        public double Along { get; }

        /// <summary>Club carry rather than terrain truth, so renderers can style it apart.</summary>
        public bool IsCarry { get; }
    }

    /// <summary>
    /// The words a read of the fairway puts on the ground, in one place so consecutive
    /// readings agree.  Pure text with no UI dependency.
    /// </summary>
    public static class TargetViewText
    {
        public const string Dot = " · ";

        public const int MostTags = 5;

        public static string Hazard(AimLineRun run, DistanceUnit unit)
        {
            var noun = run.Surface == SurfaceType.Water ? "WATER" : "BUNKER";
            return run.Open
                ? noun + Dot + "NO CARRY"
                : noun + Dot + "CARRY " + HoleGuideText.Whole(run.To, unit) + " " + HoleGuideText.UnitName(unit);
        }

        public static string Green(AimLineRun green, DistanceUnit unit)
        {
            return "GREEN" + Dot + "FRONT " + HoleGuideText.Whole(green.From, unit) +
                (green.Open ? string.Empty : Dot + "BACK " + HoleGuideText.Whole(green.To, unit)) +
                " " + HoleGuideText.UnitName(unit);
        }

        /// <summary>
        /// "<c>6I</c>" + <see cref="Dot"/> + "<c>148 YD</c>", the club's carry anchored
        /// where the ball would land.  Empty when there is no club, when <paramref name="club"/>
        /// is a putter (a putt has no carry) or the carry is too short to mean anything.
        /// </summary>
        public static string Carry(Club club, double carryMeters, DistanceUnit unit)
        {
            // The !(x >= 1.0) form also rejects NaN carries.
            return club == null || club.IsPutter || !(carryMeters >= 1.0) ? string.Empty
                : club.Name.ToUpperInvariant() + Dot +
                HoleGuideText.Whole(carryMeters, unit) + " " + HoleGuideText.UnitName(unit);
        }

        /// <summary>
        /// The tags a line carries: up to three hazards short of or near the pin, the
        /// green itself, then the club's carry.
        /// </summary>
        public static List<TargetTag> Tags(
            IReadOnlyList<AimLineRun> runs, double toPinMeters, Club club, double carryMeters, DistanceUnit unit)
        {
            var tags = new List<TargetTag>();
            if (runs != null)
            {
                var shown = 0;
                foreach (var run in runs)
                {
                    if (run.Surface == SurfaceType.Green || shown >= 3) continue;

                    // A hazard well beyond the pin is no target for this shot.
                    if (run.From > toPinMeters + 20.0) continue;
                    shown++;
                    // An open-ended hazard is anchored at its start, a closed one at its far edge,
                    // which is the carry point.
                    tags.Add(new TargetTag(Hazard(run, unit), run.Open ? run.From : run.To, false));
                }

                var gr = AimLine.First(runs, SurfaceType.Green);
                // The green tag sits at the midpoint of the first green run.
                if (gr.HasValue) tags.Add(new TargetTag(Green(gr.Value, unit), (gr.Value.From + gr.Value.To) * 0.5, false));
            }

            var carry = Carry(club, carryMeters, unit);
            if (carry.Length > 0) tags.Add(new TargetTag(carry, carryMeters, true));
            return tags;
        }
    }

    /// <summary>
    /// The words for a tee set, in one place.  <c>Name</c> is the upper-case label
    /// ("BACK"); <c>Phrase</c> is a noun phrase ("BACK TEES"), and the tips are just "TIPS".
    /// </summary>
    public static class TeeLabels
    {
        public static string Name(TeeSet tees)
        {
            switch (tees)
            {
                case TeeSet.Forward: return "FORWARD";
                case TeeSet.Middle: return "MIDDLE";
                case TeeSet.Back: return "BACK";
                default: return "TIPS";
            }
        }

        /// <summary>A noun phrase: a tee set, or the tips.</summary>
        public static string Phrase(TeeSet tees)
        {
            return tees == TeeSet.Championship ? "TIPS" : Name(tees) + " TEES";
        }

        public static string InASentence(TeeSet tees)
        {
            return "the " + Phrase(tees).ToLowerInvariant();
        }

        /// <summary>The style class that colours a tee set's dot.</summary>
        public static string ColorClass(TeeSet tees)
        {
            switch (tees)
            {
                case TeeSet.Forward: return "tee--forward";
                case TeeSet.Middle: return "tee--middle";
                case TeeSet.Back: return "tee--back";
                default: return "tee--tips";
            }
        }

        /// <summary>Every colour a dot can wear, so a class list can drop the others.</summary>
        public static readonly string[] ColorClasses =
            {"tee--forward", "tee--middle", "tee--back", "tee--tips"};

        public static string Length(double meters, DistanceUnit unit)
        {
            return UnitConversion.MetersTo(unit, meters).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                   (unit == DistanceUnit.Yards ? " YD" : " M");
        }
    }

    /// <summary>
    /// Balances wrapped label text: a caption that runs over several lines is broken at
    /// its sentences or dotted parts, then narrowed so its lines come out even, and the
    /// label is put back as it was once the balance no longer applies.
    /// </summary>
    public sealed class TextBalance
    {
        public const int MostLines = 4;
        private const int LeastLength = 16;
        private const char NoBreak = '\u00A0';

        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnityEngine.UIElements.Label, State> _states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<UnityEngine.UIElements.Label, State>();
        private readonly System.Collections.Generic.Stack<UnityEngine.UIElements.VisualElement> _stack =
            new System.Collections.Generic.Stack<UnityEngine.UIElements.VisualElement>();

        private static readonly HashSet<string> Abbreviations = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "St", "Mt", "Mr", "Mrs", "Ms", "Dr", "Jr", "Sr", "No", "vs", "Ft", "approx", "etc"
        };

        /// <summary>
        /// The narrowest width at which the text keeps the line count it has at
        /// <paramref name="room"/>; <paramref name="room"/> itself when it fits on one line
        /// or runs over <paramref name="mostLines"/>.
        /// </summary>
        public static float EvenWidth(float room, float lineHeight, System.Func<float, float> heightAt, int mostLines = MostLines)
        {
            if (room <= 0f || lineHeight <= 0f) return room;

            var height = heightAt(room);
            // The line count is the rounded ratio of height to line height. One line, or more than
            // mostLines lines, is left at full room.
            var lines = UnityEngine.Mathf.RoundToInt(height / lineHeight);
            if (lines < 2 || lines > mostLines) return room;

            var low = room * 0.5f;
            var high = room;
            // Bisection between half the room and the full room, at most 12 steps, stopping under
            // half a pixel. A quarter-line of height slack lets rounding jitter still count as the
            // same line count.
            for (var step = 0; step < 12 && high - low > 0.5f; step++)
            {
                var middle = (low + high) * 0.5f;
                if (heightAt(middle) <= height + lineHeight * 0.25f) high = middle;
                else low = middle;
            }

            // Rounding up may exceed room, so the result is capped to never be wider than room.
            return UnityEngine.Mathf.Min(room, UnityEngine.Mathf.Ceil(high));
        }

        /// <summary>
        /// Breaks each line of <paramref name="text"/> between its sentences, else between
        /// its dotted parts, else keeps each dotted part whole.  Marked-up text is left alone.
        /// </summary>
        public static string Flow(string text, float room, System.Func<string, float> widthOf)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') >= 0) return text;

            var lines = text.Split('\n');
            var changed = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var flowed = SentenceLines(line, room, widthOf);
                // The tries run in order of preference: sentence breaks, then dotted-part breaks,
                // then keeping parts whole. Each is reported as unchanged by returning the very
                // same string instance, which is why the checks use ReferenceEquals.
                if (ReferenceEquals(flowed, line)) flowed = ListLines(line, room, widthOf);
                if (ReferenceEquals(flowed, line)) flowed = KeepParts(line, room, widthOf);
                if (!ReferenceEquals(flowed, line))
                {
                    lines[i] = flowed;
                    changed = true;
                }
            }

            return changed ? string.Join("\n", lines) : text;
        }

        public static string SentenceLines(string text, float room, System.Func<string, float> widthOf)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\n') >= 0 || text.IndexOf('<') >= 0) return text;

            var sentences = Sentences(text);
            if (sentences.Count < 2 || widthOf(text) <= room) return text;

            var joins = new List<string>();
            for (var i = 1; i < sentences.Count; i++) joins.Add(" ");

            var lines = PackEvenly(sentences, joins, room, widthOf);
            return lines != null ? string.Join("\n", lines) : text;
        }

        public static string ListLines(string text, float room, System.Func<string, float> widthOf)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\n') >= 0 || text.IndexOf('<') >= 0 ||
                text.IndexOf(" \u00B7", System.StringComparison.Ordinal) < 0) return text;

            var parts = new List<string>();
            var joins = new List<string>();
            // The loop ends on a break when no further dot is found. Each join keeps the exact
            // spaces and dot, so rejoining the parts rebuilds the text.
            for (var start = 0; start <= text.Length;)
            {
                if (FindDot(text, start, out var spacesStart, out var spacesEnd) < 0)
                {
                    parts.Add(text.Substring(start));
                    break;
                }

                parts.Add(text.Substring(start, spacesStart - start));
                joins.Add(text.Substring(spacesStart, spacesEnd - spacesStart));
                start = spacesEnd;
            }

            if (parts.Count < 2 || widthOf(text) <= room) return text;

            var lines = PackEvenly(parts, joins, room, widthOf);
            return lines != null ? string.Join("\n", lines) : text;
        }

        private static List<string> PackEvenly(List<string> pieces, List<string> joins, float room, System.Func<string, float> widthOf)
        {
            var widest = 0f;
            foreach (var piece in pieces) widest = UnityEngine.Mathf.Max(widest, widthOf(piece));
            // One piece wider than the room cannot be packed without breaking inside it, so the
            // caller gets null and keeps the text unchanged.
            if (widest > room) return null;

            var lines = new List<string>();
            var count = Pack(pieces, joins, room, widthOf, lines);
            if (count < 2) return lines;

            // The narrowest width that still packs into as many lines.
            var low = widest;
            var high = room;
            for (var step = 0; step < 10 && high - low > 1f; step++)
            {
                var middle = (low + high) * 0.5f;
                // Pack with a null list only counts lines and builds no strings.
                if (Pack(pieces, joins, middle, widthOf, null) <= count) high = middle;
                else low = middle;
            }

            lines.Clear();
            Pack(pieces, joins, high, widthOf, lines);
            return lines;
        }

        /// <summary>
        /// A greedy pack: each piece joins the current line while the joined width fits, otherwise
        /// it starts a new line. A single piece wider than width still takes its own line. At least
        /// one piece is required.
        /// </summary>
        private static int Pack(List<string> pieces, List<string> joins, float width, System.Func<string, float> widthOf, List<string> lines)
        {
            var count = 1;
            var line = pieces[0];
            for (var i = 1; i < pieces.Count; i++)
            {
                var joined = line + joins[i - 1] + pieces[i];
                if (widthOf(joined) <= width)
                {
                    line = joined;
                }
                else
                {
                    lines?.Add(line);
                    line = pieces[i];
                    count++;
                }
            }

            lines?.Add(line);
            return count;
        }

        private static List<string> Sentences(string text)
        {
            var sentences = new List<string>();
            var start = 0;
            // Stopping at Length - 2 leaves room for a space and a following character after a
            // mark. A mark at the very end closes the last sentence through the tail.
            for (var i = 0; i < text.Length - 2; i++)
            {
                var mark = text[i];
                if (mark != '.' && mark != '?' && mark != '!') continue;
                if (text[i + 1] != ' ') continue;

                var next = i + 1;
                while (next < text.Length && text[next] == ' ') next++;
                if (next >= text.Length) continue;
                // A break counts only when the next sentence starts with a capital or a digit, so
                // "e.g. this" stays joined.
                if (!char.IsUpper(text[next]) && !char.IsDigit(text[next])) continue;
                if (mark == '.' && !EndsSentence(text, start, i)) continue;

                sentences.Add(text.Substring(start, i + 1 - start).Trim());
                start = next;
                // Resume at the first character of the next sentence. The loop's i++ then lands on
                // it.
                i = next - 1;
            }

            if (start < text.Length) sentences.Add(text.Substring(start).Trim());
            return sentences;
        }

        /// <summary>Whether the full stop at <paramref name="stop"/> ends a sentence rather than an abbreviation or initials.</summary>
        private static bool EndsSentence(string text, int from, int stop)
        {
            var wordStart = stop;
            while (wordStart > from && text[wordStart - 1] != ' ') wordStart--;

            var word = text.Substring(wordStart, stop - wordStart).TrimStart('(', '"', '\'');
            // Empty words, single letters ("J.") and dotted initials ("U.S") do not end a
            // sentence.
            if (word.Length == 0 || (word.Length == 1 && char.IsLetter(word[0])) || Initials(word)) return false;
            return !Abbreviations.Contains(word);
        }

        private static bool Initials(string word)
        {
            // Initials alternate letter, dot, letter, and have odd length because the final dot
            // sits outside the word. For example, "U.S" has length 3.
            if (word.Length < 3) return false;
            for (var i = 0; i < word.Length; i++)
            {
                var letter = char.IsLetter(word[i]);
                if (i % 2 == 0 ? !letter : word[i] != '.') return false;
            }

            return word.Length % 2 == 1;
        }

        /// <summary>Joins the words of each dotted part that fits on a line, so a break falls only between parts.</summary>
        public static string KeepParts(string text, float room, System.Func<string, float> widthOf)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') >= 0 ||
                text.IndexOf(" \u00B7", System.StringComparison.Ordinal) < 0) return text;

            var kept = new System.Text.StringBuilder(text.Length);
            for (var start = 0; start < text.Length;)
            {
                var dot = FindDot(text, start, out var spacesStart, out var spacesEnd);
                var part = dot < 0 ? text.Substring(start) : text.Substring(start, spacesStart - start);
                // A dotted part that fits on a line and has several words gets non-breaking
                // spaces, so the wrapper can only break at a dot.
                kept.Append(part.IndexOf(' ') >= 0 && widthOf(part) <= room ? part.Replace(' ', NoBreak) : part);
                if (dot < 0) break;

                // The spaces before the dot become non-breaking, so the dot never starts a line.
                // The dot and the spaces after it are copied as they are, which keeps the break
                // after the dot.
                for (var i = spacesStart; i < dot; i++) kept.Append(NoBreak);
                kept.Append(text, dot, spacesEnd - dot);
                start = spacesEnd;
            }

            return kept.ToString();
        }

        /// <summary>The next " · " from <paramref name="from"/>, with the spaces around it.</summary>
        private static int FindDot(string text, int from, out int spacesStart, out int spacesEnd)
        {
            for (var i = from; i < text.Length; i++)
            {
                // A dot counts only with a space on each side. The spaces searched before it never
                // reach back past from.
                if (text[i] != '\u00B7' || i == 0 || text[i - 1] != ' ' || i + 1 >= text.Length || text[i + 1] != ' ') continue;

                var before = i;
                while (before > from && text[before - 1] == ' ') before--;
                var after = i + 1;
                while (after < text.Length && text[after] == ' ') after++;

                spacesStart = before;
                spacesEnd = after;
                return i;
            }

            spacesStart = spacesEnd = -1;
            return -1;
        }

        public void Refresh(UnityEngine.UIElements.VisualElement root)
        {
            if (root == null) return;
            _stack.Clear();
            _stack.Push(root);
            while (_stack.Count > 0)
            {
                var e = _stack.Pop();
                // Hidden subtrees are skipped, since their layout widths cannot be used.
                if (e.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None) continue;
                if (e is UnityEngine.UIElements.Label label) Balance(label);
                if (e is UnityEngine.UIElements.TextField) continue;   // edited text owns its own wrap
                var n = e.hierarchy.childCount;
                for (var c = 0; c < n; c++) _stack.Push(e.hierarchy[c]);
            }
        }

        private void Balance(UnityEngine.UIElements.Label label)
        {
            var s = label.resolvedStyle;
            _states.TryGetValue(label, out var state);
            var current = label.text;
            // When this holds, the label shows our own flowed text, and the text before the breaks
            // comes from state.Source. Otherwise the label's current text is the source.
            var owned = state != null && state.Active && current == state.Shown;
            var source = owned ? state.Source : current;
            var width = label.layout.width;

            if (string.IsNullOrEmpty(source) || source.Length < LeastLength || source.IndexOf(' ') < 0 ||
                s.whiteSpace != UnityEngine.UIElements.WhiteSpace.Normal ||
                s.textOverflow == UnityEngine.UIElements.TextOverflow.Ellipsis ||
                float.IsNaN(width) || width <= 0f)
            {
                if (state != null) Restore(label, state, source);
                return;
            }

            // The parent's content width is tracked so that resizing the container restores the
            // label and balances it again.
            var parent = label.parent != null ? label.parent.contentRect.width : 0f;
            if (state != null && state.Active)
            {
                if (state.Source == source && UnityEngine.Mathf.Approximately(state.FontSize, s.fontSize) &&
                    UnityEngine.Mathf.Abs(state.ParentWidth - parent) < 0.5f)
                {
                    // The source, font size and parent width are unchanged, but the label holds
                    // other text, so the balanced text is put back. Any change to these three
                    // restores the label instead, and the next pass balances again from a clean
                    // state.
                    if (!owned) label.text = state.Shown;   // our own Flow's break, returning
                    return;
                }

                // After a restore, Active is false and Room is -1, so the next Refresh measures
                // the label again from its unpadded layout.
                Restore(label, state, source);
                return;
            }

            var room = width - s.borderLeftWidth - s.borderRightWidth - s.paddingLeft - s.paddingRight;
            // Inactive and already settled for this source, room and font size (within half a
            // pixel). This covers a label that was measured and judged to need no change, so it is
            // not measured again every pass.
            if (state != null && state.Source == source &&
                UnityEngine.Mathf.Abs(state.Room - room) < 0.5f && UnityEngine.Mathf.Approximately(state.FontSize, s.fontSize)) return;   // nothing to settle

            if (state == null)
            {
                state = new State();
                _states.Add(label, state);
            }
            state.Source = source;
            state.Room = room;
            state.FontSize = s.fontSize;
            state.ParentWidth = parent;

            var lineHeight = label.MeasureTextSize("Ag", 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).y;
            // At room + 1, a height under 1.5 lines means the text already fits on one line. The
            // extra pixel absorbs rounding in the layout width.
            if (lineHeight <= 0f || label.MeasureTextSize(source, room + 1f, UnityEngine.UIElements.VisualElement.MeasureMode.Exactly, 0f,
                    UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).y < lineHeight * 1.5f)
                return;   // already on one line

            // Break between sentences or dotted parts, keeping each part whole where it fits.
            var kept = Flow(source, room - 2f,
                part => label.MeasureTextSize(part, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).x);

            // The narrowest width that keeps the same number of lines.
            var evenWidth = EvenWidth(room, lineHeight, w => label.MeasureTextSize(kept, w, UnityEngine.UIElements.VisualElement.MeasureMode.Exactly, 0f,
                UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).y);
            // The spare width goes into padding. For example, room 300 and even width 241.6 give
            // floor(300 - 241.6 - 1) = 57, split 28 and 28 when centred. Less than 4 pixels is not
            // worth a change.
            var toAdd = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Floor(room - evenWidth - 1f));
            if (toAdd < 4f) toAdd = 0f;
            // No breaks were inserted and there is no padding to add, so the label is left alone
            // and stays inactive.
            if (ReferenceEquals(kept, source) && toAdd <= 0f) return;

            state.Active = true;
            state.Shown = kept;
            if (current != kept) label.text = kept;
            // minWidth keeps the label at its drawn width. Without it, the extra padding would
            // widen the label or shrink its text box, and the padding would not do its job.
            label.style.minWidth = width;   // keep the width it is drawn at
            var anchor = s.unityTextAlign;
            var left = IsCentred(anchor) ? UnityEngine.Mathf.Floor(toAdd * 0.5f) : IsRight(anchor) ? toAdd : 0f;
            var right = IsCentred(anchor) ? UnityEngine.Mathf.Floor(toAdd * 0.5f) : IsRight(anchor) ? 0f : toAdd;
            // Padding is only written when something is added, so Restore clears only the sides
            // that were set. AddedLeft and AddedRight record which sides those are.
            if (left > 0f) label.style.paddingLeft = s.paddingLeft + left;
            if (right > 0f) label.style.paddingRight = s.paddingRight + right;
            state.AddedLeft = left;
            state.AddedRight = right;
        }

        private static void Restore(UnityEngine.UIElements.Label label, State state, string text)
        {
            if (state.Active)
            {
                label.style.minWidth = UnityEngine.UIElements.StyleKeyword.Null;
                if (state.AddedLeft > 0f) label.style.paddingLeft = UnityEngine.UIElements.StyleKeyword.Null;
                if (state.AddedRight > 0f) label.style.paddingRight = UnityEngine.UIElements.StyleKeyword.Null;
                if (label.text != text) label.text = text;
            }
            state.Active = false;
            state.Shown = null;
            state.AddedLeft = state.AddedRight = 0f;
            state.Room = -1f;
        }

        private static bool IsCentred(UnityEngine.TextAnchor anchor)
        {
            return anchor == UnityEngine.TextAnchor.UpperCenter || anchor == UnityEngine.TextAnchor.MiddleCenter || anchor == UnityEngine.TextAnchor.LowerCenter;
        }

        private static bool IsRight(UnityEngine.TextAnchor anchor)
        {
            return anchor == UnityEngine.TextAnchor.UpperRight || anchor == UnityEngine.TextAnchor.MiddleRight || anchor == UnityEngine.TextAnchor.LowerRight;
        }

        private sealed class State
        {
            public string Source;
            public string Shown;
            public float FontSize;
            public float ParentWidth;
            public float AddedLeft;
            public float AddedRight;
            public bool Active;
            public float Room = -1f;
        }
    }

    /// <summary>Where a tour week stands at an instant: its phase, round and round window.</summary>
    public readonly struct TourWeekMoment
    {
        public TourWeekMoment(TourWeekPhase phase, int round, Cloud.RoundWindow window)
        {
            Phase = phase;
            Round = round;
            Window = window;
        }

        public TourWeekPhase Phase { get; }
        public int Round { get; }
        public Cloud.RoundWindow Window { get; }
    }

    /// <summary>Whether the player has anything on a day.</summary>
    public static class TourWeekDayStates
    {
        /// <summary>A day that is taken reads as used, otherwise as free.</summary>
        public static TourWeekDayState Known(bool used)
        {
            return used ? TourWeekDayState.Used : TourWeekDayState.Free;
        }
    }

    /// <summary>
    /// One competitor's row as display text, a cell per column.  Display only: the tour
    /// table decides what each cell styles.
    /// </summary>
    public sealed class TourRowCells
    {
        internal TourRowCells(string rank, string player, string monitor,
            System.Collections.Generic.IReadOnlyList<string> rounds, string total, string toPar)
        {
            Rank = rank;
            Player = player;
            Monitor = monitor;
            Rounds = rounds;
            Total = total;
            ToPar = toPar;
        }

        public string Rank { get; }
        public string Player { get; }
        public string Monitor { get; }

        /// <summary>A cell per round, in order.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Rounds { get; }
        public string Total { get; }
        public string ToPar { get; }
    }

    /// <summary>A dated award, as the Trophies card shows it.</summary>
    public sealed class AwardCard
    {
        internal AwardCard(string title, string detail, string eventName, string date)
        {
            Title = title;
            Detail = detail;
            Event = eventName;
            Date = date;
        }

        public string Title { get; }
        public string Detail { get; }
        public string Event { get; }
        public string Date { get; }
    }
}

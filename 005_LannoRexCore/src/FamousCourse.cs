/*
 * Holds a fixed list of real courses, each tied to an OpenStreetMap way or relation, and matches
 * the player's saved course files back to them. ElementOf turns any text holding a "way/" or
 * "relation/" id into one standard reference, and OfElement uses it to gather the entries on that
 * element. Find and FindSaved then choose among those entries by selector through Named, or by
 * name through ByName. Shelf runs FindSaved over each saved file and records each match in a
 * FamousShelf, whose set of claimed files lets callers see which files belong to no entry.
 * Problems checks the list's own data against the length limits, the state table and the element
 * and selector rules, and returns one readable line per problem.
 */
using System;

namespace LannoRex.Core
{
    // A real course the game knows by name, pointing at the map element whose ground it is built from.
    public sealed class FamousCourse
    {
        /// <summary>
        /// The selector is optional and becomes empty when left out, which marks an entry that is
        /// the whole element's course.
        /// </summary>
        public FamousCourse(string name, string place, string state, CourseAccess access,
                            int par, int holes, string knownFor, string elementType, long elementId,
                            double latitude, double longitude, string searchWords, string selector = null)
        {
            // Each text field is stored as empty rather than null, so later code can read Length
            // and call Trim without null checks; Problems reports most of the fields that end up
            // empty.
            Name = name ?? string.Empty;
            Place = place ?? string.Empty;
            State = state ?? string.Empty;
            Access = access;
            Par = par;
            Holes = holes;
            KnownFor = knownFor ?? string.Empty;
            ElementType = elementType ?? string.Empty;
            ElementId = elementId;
            Latitude = latitude;
            Longitude = longitude;
            SearchWords = searchWords ?? string.Empty;
            Selector = selector ?? string.Empty;
            // Two entries for the same map element are both true and mean different courses, so the
            // selector on the end is what keeps them apart.
            Reference = ElementType + "/" + ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Key adds the selector after '#' only when there is one, e.g. "way/29468839#Black";
            // with no selector Key equals Reference, as in "relation/3741806". Reference keeps
            // ElementType exactly as given, so it lines up with the lowercase form ElementOf
            // produces only when the type is already lowercase; Problems reports any type other
            // than "way" or "relation".
            Key = Selector.Length > 0 ? Reference + "#" + Selector : Reference;
            // FileName comes from the same CourseStore.FileNameFor that ByName applies to a saved
            // file's name, so the two are compared on equal terms; Problems also uses it to find
            // two entries that would write to one file.
            FileName = CourseStore.FileNameFor(Name);
        }

        public string Name { get; }
        public string Place { get; }
        public string State { get; }
        public CourseAccess Access { get; }
        public int Par { get; }
        public int Holes { get; }
        public string KnownFor { get; }
        public string ElementType { get; }
        public long ElementId { get; }
        /// <summary>
        /// Element type, a slash and the id, with no selector; OfElement matches on this, so every
        /// entry on one element shares it.
        /// </summary>
        public string Reference { get; }

        // Which course this is, when one element holds more than one of them. Empty when the element
        // is the whole course.
        public string Selector { get; }

        // The course inside the map, the same thing two entries here may not share.
        public string Key { get; }
        public double Latitude { get; }
        public double Longitude { get; }
        public string SearchWords { get; }
        public string FileName { get; }

        public string Address
        {
            // The place already holds the town and state, e.g. "Freshwater Surf Links, Haven,
            // Wisconsin".
            get { return Name + ", " + Place; }
        }
    }

    // One course in the list, with the files you have that were built from it.
    public sealed class FamousShelfItem
    {
        public FamousShelfItem(FamousCourse course)
        {
            Course = course;
        }

        public FamousCourse Course { get; }

        // The files built from this course, every build you have of it.
        public System.Collections.Generic.List<CourseFileSummary> Saved { get; }
            = new System.Collections.Generic.List<CourseFileSummary>();

        /// <summary>
        /// True once any file is in Saved, which FamousShelf.Claim fills.
        /// </summary>
        public bool IsSaved
        {
            get { return Saved.Count > 0; }
        }
    }

    // The list set against what you have.
    public sealed class FamousShelf
    {
        /// <summary>
        /// One item per distinct FamousCourse instance, in list order, filled by
        /// FamousCourses.Shelf.
        /// </summary>
        public System.Collections.Generic.List<FamousShelfItem> Items { get; }
            = new System.Collections.Generic.List<FamousShelfItem>();

        // Has this file already been claimed for a course on the list?
        public bool Claims(CourseFileSummary summary)
        {
            // A null summary is never claimed. The lookup runs over every item's files at once, so
            // a caller can find the saved files that no entry took without walking Items.
            return summary != null && _claimed.Contains(summary);
        }

        /// <summary>
        /// Adds the file to the item's list and to the shelf-wide set together; the two must change
        /// as a pair, or Claims and IsSaved would disagree.
        /// </summary>
        internal void Claim(FamousShelfItem item, CourseFileSummary summary)
        {
            item.Saved.Add(summary);
            _claimed.Add(summary);
        }

        private readonly System.Collections.Generic.HashSet<CourseFileSummary> _claimed
            = new System.Collections.Generic.HashSet<CourseFileSummary>();
    }

    // The list itself. Each entry points at a real course in OpenStreetMap's data.
    public static class FamousCourses
    {
        public static System.Collections.Generic.IReadOnlyList<FamousCourse> All
        {
            // The fixed list in declaration order; the overloads of Find that take no list search
            // it, and list order breaks ties.
            get { return s_all; }
        }

        // What a two-letter state is when you say it. The entry stores the code; a line a person
        // reads should say the state whole.
        public static string StateName(string code)
        {
            string name;
            // The lookup is ordinal and case-sensitive, so "ga" or " GA" gives null, just as an
            // unknown code or null does; Problems reads null as an unknown state.
            return code != null && s_states.TryGetValue(code, out name) ? name : null;
        }

        public static FamousCourse Find(string reference)
        {
            // The reference may be any text ElementOf can read an element from, not only a bare
            // "way/123".
            return Find(All, reference, null);
        }

        public static FamousCourse Find(string reference, string selector)
        {
            return Find(All, reference, selector);
        }

        public static FamousCourse Find(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                        string reference)
        {
            return Find(courses, reference, null);
        }

        // The entry for a map element, picked out by its selector when one is given, otherwise the
        // first entry on that element.
        public static FamousCourse Find(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                        string reference, string selector)
        {
            // OfElement runs the reference through ElementOf first, so "WAY/00871993734" and
            // "way/871993734" find the same entries; text with no way or relation id finds none.
            var ofElement = OfElement(courses, reference);
            if (ofElement.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(selector))
            {
                // A selector that matches no entry gives null here; there is no fallback to the
                // first entry.
                return Named(ofElement, selector);
            }
            // Without a selector the earliest entry in list order wins, whether or not it has a
            // selector of its own; on the way the two Coos County entries share, that is the first
            // of the two.
            return ofElement[0];
        }

        public static FamousCourse FindSaved(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                             string sourceId, string courseName, bool isRealCourse)
        {
            // Passes no source course, so an element with several entries resolves only through an
            // entry without a selector or through the file's name.
            return FindSaved(courses, sourceId, null, courseName, isRealCourse);
        }

        // Which course a course file was built from. A file built from OpenStreetMap carries the
        // element it fetched, so the element is the answer; only without one does the name count.
        //
        // Answers null when no entry has the file's element, so a course file you made yourself
        // does not take the character of a famous course of the same name.
        //
        // A file with no source course in it is a course built whole from its element. Only a file
        // that says which course it is from can pick one entry out of the element's several.
        public static FamousCourse FindSaved(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                             string sourceId, string sourceCourse,
                                             string courseName, bool isRealCourse)
        {
            // A file not marked as a real course never matches, even when its name or element fits
            // an entry.
            if (courses == null || !isRealCourse)
            {
                return null;
            }

            // ElementOf finds the element wherever it sits in sourceId, so an id with other text
            // around it still counts.
            string element = ElementOf(sourceId);
            if (element.Length > 0)
            {
                var ofElement = OfElement(courses, element);
                if (ofElement.Count == 0)
                {
                    // Fetched from an element the list does not know: a course the list doesn't have.
                    return null;
                }

                // Say which course the file is from and it is that course. Otherwise it is the
                // element's own course, the entry without a selector, or failing that the one named.
                if (!string.IsNullOrWhiteSpace(sourceCourse))
                {
                    // Named may answer null here, and nothing falls back to the name: a file that
                    // names a course the element does not hold matches nothing.
                    return Named(ofElement, sourceCourse);
                }

                // If several entries on the element lack a selector, list order decides, though
                // Problems reports that case.
                foreach (var course in ofElement)
                {
                    if (course.Selector.Length == 0)
                    {
                        return course;
                    }
                }
                // Reached only when every entry on the element has a selector and the file names
                // none. For example, a file from the way the two Coos County entries share matches
                // the one whose file name equals the file's own name, or neither.
                return ByName(ofElement, courseName);
            }

            // With no element in sourceId, the name alone decides, across the whole list.
            return ByName(courses, courseName);
        }

        public static FamousCourse FindSaved(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                             CourseFileSummary summary)
        {
            // IsSurveyed is what marks a file as a real course for this check.
            return summary == null
                ? null
                : FindSaved(courses, summary.SourceId, summary.SourceCourse, summary.Name, summary.IsSurveyed);
        }

        private static FamousCourse ByName(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                           string courseName)
        {
            // A blank name matches nothing.
            if (string.IsNullOrWhiteSpace(courseName))
            {
                return null;
            }

            // Both sides go through FileNameFor and are compared ignoring case, so names that land
            // in the same file match; the first such entry in list order is returned.
            string name = CourseStore.FileNameFor(courseName);
            foreach (var course in courses)
            {
                if (course != null && string.Equals(course.FileName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return course;
                }
            }
            return null;
        }

        // The one map element an element id names, as "way/871993734" or "relation/2731386".
        // "node/" deliberately is not here: a node is a dot on the map, not a course's ground.
        public static string ElementOf(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return string.Empty;
            }

            // Trimmed and lowercased once, so "Way/" and "RELATION/" match and the element
            // returned is always lowercase.
            string text = sourceId.Trim().ToLowerInvariant();
            // Kinds are tried in s_elementKinds order, so text holding both a valid relation id
            // and a valid way id yields the relation.
            foreach (var kind in s_elementKinds)
            {
                string prefix = kind + "/";
                // Each occurrence of the prefix is tried in turn, so a bad match early in the text
                // does not hide a good one later.
                for (int at = text.IndexOf(prefix, StringComparison.Ordinal);
                     at >= 0;
                     at = text.IndexOf(prefix, at + 1, StringComparison.Ordinal))
                {
                    // A prefix right after a letter is the tail of a longer word: in "subway/5"
                    // the "way/" at index 3 follows 'b' and is skipped.
                    bool fresh = at == 0 || !char.IsLetter(text[at - 1]);
                    int start = at + prefix.Length;
                    int end = start;
                    // Takes the run of ASCII digits after the slash; any other character,
                    // including other kinds of digit, stops it.
                    while (end < text.Length && text[end] >= '0' && text[end] <= '9')
                    {
                        end++;
                    }
                    // The digits must end the text or be followed by something that is neither a
                    // letter nor a digit, so "way/12a" is rejected while "way/12)" gives "way/12".
                    bool complete = end == text.Length || !char.IsLetterOrDigit(text[end]);

                    long id;
                    // At most 15 digits keeps the value inside a long, and NumberStyles.None
                    // accepts digits alone. Leading zeros are dropped and zero is refused, so
                    // "way/007" gives "way/7" and "way/0" gives nothing.
                    if (fresh && complete && end > start && end - start <= 15 &&
                        long.TryParse(text.Substring(start, end - start),
                                      System.Globalization.NumberStyles.None,
                                      System.Globalization.CultureInfo.InvariantCulture, out id) && id > 0L)
                    {
                        return kind + "/" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            // Blank input, or text with no valid id, gives an empty string, which callers treat as
            // no element.
            return string.Empty;
        }

        // The list set against what you have: each entry once, with the saved files built from it.
        // The entries lead, in the order the list is kept in.
        public static FamousShelf Shelf(System.Collections.Generic.IReadOnlyList<FamousCourse> courses,
                                        System.Collections.Generic.IReadOnlyList<CourseFileSummary> saved)
        {
            // A null list gives an empty shelf rather than null, so callers always have Items to
            // walk.
            var shelf = new FamousShelf();
            if (courses == null)
            {
                return shelf;
            }

            // Keyed by the FamousCourse instance itself. The class defines no equality of its own,
            // so two entries with identical data stay separate, while one instance listed twice
            // becomes a single item.
            var byCourse = new System.Collections.Generic.Dictionary<FamousCourse, FamousShelfItem>();
            foreach (var course in courses)
            {
                if (course != null && !byCourse.ContainsKey(course))
                {
                    var item = new FamousShelfItem(course);
                    byCourse.Add(course, item);
                    shelf.Items.Add(item);
                }
            }

            // With no files or no entries there is nothing to claim.
            if (saved == null || shelf.Items.Count == 0)
            {
                return shelf;
            }

            foreach (var summary in saved)
            {
                // FindSaved searches the same list, so any course it returns is an instance
                // already in byCourse; a file that matches no entry is left unclaimed.
                var course = FindSaved(courses, summary);
                FamousShelfItem item;
                if (course != null && byCourse.TryGetValue(course, out item))
                {
                    // Each file goes to at most one item, because FindSaved answers with a single
                    // course.
                    shelf.Claim(item, summary);
                }
            }
            return shelf;
        }

        // The entries on the map element a reference names.
        private static System.Collections.Generic.List<FamousCourse> OfElement(
                System.Collections.Generic.IReadOnlyList<FamousCourse> courses, string reference)
        {
            var ofElement = new System.Collections.Generic.List<FamousCourse>();
            // The reference passes through ElementOf like any source id, and entries are then
            // compared on their stored Reference, ordinally and in list order.
            string element = ElementOf(reference);
            if (courses == null || element.Length == 0)
            {
                return ofElement;
            }

            foreach (var course in courses)
            {
                // Null entries in the list are skipped.
                if (course != null && string.Equals(course.Reference, element, StringComparison.Ordinal))
                {
                    ofElement.Add(course);
                }
            }
            return ofElement;
        }

        private static FamousCourse Named(System.Collections.Generic.List<FamousCourse> candidates,
                                          string selector)
        {
            // First pass: the earliest entry whose selector CourseSelector.Same accepts wins at
            // once; an entry without a selector never matches a selector.
            foreach (var candidate in candidates)
            {
                if (candidate.Selector.Length > 0 && CourseSelector.Same(candidate.Selector, selector))
                {
                    return candidate;
                }
            }

            // No exact match: a selector naming no course finds nothing, and otherwise the one entry
            // whose selector covers it or is covered by it is the course; more than one is ambiguous.
            if (CourseSelector.IsUnnamed(selector))
            {
                return null;
            }

            FamousCourse outside = null;
            foreach (var candidate in candidates)
            {
                // Entries with no selector, or with an unnamed one, take no part in the covering
                // match.
                if (candidate.Selector.Length == 0 || CourseSelector.IsUnnamed(candidate.Selector))
                {
                    continue;
                }
                // Covering is checked both ways, so the file's selector may cover the entry's or
                // be covered by it.
                bool overlaps = CourseSelector.Covers(candidate.Selector, selector) ||
                                CourseSelector.Covers(selector, candidate.Selector);
                if (!overlaps)
                {
                    continue;
                }
                // A second overlapping entry ends the search with null rather than picking either
                // one.
                if (outside != null)
                {
                    return null;
                }
                outside = candidate;
            }

            return outside;
        }

        // A mistake in the list must be found before a course is, not by the course.
        public static System.Collections.Generic.List<string> Problems(
                System.Collections.Generic.IReadOnlyList<FamousCourse> courses)
        {
            var problems = new System.Collections.Generic.List<string>();
            if (courses == null)
            {
                return problems;
            }

            // places holds, for each element reference, the entries already seen on it; files
            // holds the file names already taken, ignoring case as ByName does.
            var places = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<FamousCourse>>(System.StringComparer.Ordinal);
            var files = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int listAt = 0; listAt < courses.Count; listAt++)
            {
                var course = courses[listAt];
                if (course == null)
                {
                    // Entry numbers are 1-based positions in the list.
                    problems.Add("Entry " + (listAt + 1) + " is empty.");
                    continue;
                }

                // Messages name the entry by its name, or by its position when the name is empty.
                string label = course.Name.Length > 0 ? course.Name : "Entry " + (listAt + 1);
                if (course.Name.Trim().Length == 0)
                {
                    problems.Add(label + " has no name.");
                }
                else if (course.Name != course.Name.Trim())
                {
                    problems.Add(label + " has spaces round its name.");
                }
                if (course.Name.Length > MaxNameLength)
                {
                    problems.Add(label + "'s name is longer than " + MaxNameLength + " characters.");
                }
                // HashSet.Add returns false for a file name already seen, so the later of the two
                // entries is the one reported.
                if (!files.Add(course.FileName))
                {
                    // A second entry with the same name writes to the same file.
                    problems.Add(label + " is in the list twice (by its name).");
                }

                // The full state name drives the place check below, so an unknown code skips that
                // check.
                string stateName = StateName(course.State);
                if (stateName == null)
                {
                    problems.Add(label + " has an unknown state code (" + course.State + ").");
                }
                else if (!IsPlace(course.Place, stateName))
                {
                    problems.Add(label + "'s place should be the town and then " + stateName +
                                 " (\"Town, " + stateName + "\").");
                }
                if (course.Place.Length > MaxPlaceLength)
                {
                    problems.Add(label + "'s place is longer than " + MaxPlaceLength + " characters.");
                }
                // Catches access values cast from numbers that CourseAccess does not define.
                if (!System.Enum.IsDefined(typeof(CourseAccess), course.Access))
                {
                    problems.Add(label + " has an unknown access.");
                }
                // Par is checked only when the hole count is in range, at 3 to 5 a hole: 18 holes
                // allow 54 to 90, and the list's pars of 70 to 73 all fit.
                if (course.Holes < 1 || course.Holes > 18)
                {
                    problems.Add(label + " has " + course.Holes + " holes (1 to 18 can be played).");
                }
                else if (course.Par < 3 * course.Holes || course.Par > 5 * course.Holes)
                {
                    problems.Add(label + "'s par of " + course.Par +
                                 " does not suit " + course.Holes + " holes.");
                }

                string knownFor = course.KnownFor.Trim();
                if (knownFor.Length == 0)
                {
                    problems.Add(label + " has no line about it.");
                }
                else if (knownFor != course.KnownFor || knownFor.EndsWith(".", StringComparison.Ordinal))
                {
                    problems.Add(label + "'s line about it has spaces round it or ends in a period.");
                }
                if (course.KnownFor.Length > MaxKnownForLength)
                {
                    problems.Add(label + "'s line about it is longer than " + MaxKnownForLength + " characters.");
                }
                // Words are counted on the trimmed line; "Wide fairways, desert scrub and lakes"
                // counts 6 against the limit of 8.
                if (WordsIn(knownFor) > MaxKnownForWords)
                {
                    problems.Add(label + "'s line about it has more than " + MaxKnownForWords + " words.");
                }

                // Only "way" or "relation" in lowercase with a positive id are accepted, which
                // matches what ElementOf produces, so an entry that fails here could never be
                // found by OfElement.
                if ((course.ElementType != "way" && course.ElementType != "relation") || course.ElementId <= 0)
                {
                    problems.Add(label + " has no OpenStreetMap way or relation.");
                }
                else
                {
                    System.Collections.Generic.List<FamousCourse> ofElement;
                    if (!places.TryGetValue(course.Reference, out ofElement))
                    {
                        places[course.Reference] = ofElement = new System.Collections.Generic.List<FamousCourse>();
                    }
                    // The first entry on an element is always accepted; from the second on, a
                    // missing selector on either side is reported. The two Coos County entries
                    // both carry selectors, so for them only the Same check below can fire.
                    if (ofElement.Exists(other => other.Selector.Length == 0 || course.Selector.Length == 0))
                    {
                        // An element that names more than one course needs a selector on each entry,
                        // so one of them is never built as the other.
                        problems.Add(label + " uses the element " + course.Reference +
                                     " another course uses, and each needs a selector to tell them apart.");
                    }
                    else if (ofElement.Exists(other =>
                                 CourseSelector.Same(other.Selector, course.Selector)))
                    {
                        problems.Add(label + " uses the element " + course.Reference +
                                     " for the same course as another entry.");
                    }
                    // The entry joins the element's list even when reported, so later entries are
                    // checked against it too.
                    ofElement.Add(course);
                }

                if (course.Selector != course.Selector.Trim())
                {
                    problems.Add(label + " has spaces round its selector.");
                }
                else if (course.Selector.Length > 0 && CourseSelector.Key(course.Selector).Length == 0)
                {
                    // A selector with nothing in it to match names no course.
                    problems.Add(label + "'s selector names no course.");
                }
                // Length is checked separately from the spacing and naming checks, so one selector
                // can draw two messages.
                if (course.Selector.Length > MaxSelectorLength)
                {
                    problems.Add(label + "'s selector is longer than " + MaxSelectorLength + " characters.");
                }
                // Only the position is checked; nothing ties it to the state the entry names.
                if (!InTheUnitedStates(course.Latitude, course.Longitude))
                {
                    problems.Add(label + " is not placed in the United States.");
                }
                // Fewer than three characters after trimming counts as no search words.
                if (course.SearchWords.Trim().Length < 3)
                {
                    problems.Add(label + " has no words to search for it by.");
                }
            }
            return problems;
        }

        private static int WordsIn(string line)
        {
            // Counts each start of a run of non-whitespace characters: "A long, hilly test with
            // deep bunkers" gives 7, and an empty line gives 0.
            int words = 0;
            bool inWord = false;
            foreach (char ch in line)
            {
                bool space = char.IsWhiteSpace(ch);
                if (!space && !inWord)
                {
                    words++;
                }
                inWord = !space;
            }
            return words;
        }

        private static bool IsPlace(string place, string state)
        {
            // The place must end with a comma, a space and the full state name, in exactly that
            // case. What is left is the town, which must be non-empty, have no spaces at either
            // end and hold no comma. "Coos County, Oregon" checked against Oregon leaves "Coos
            // County" and passes; "Portland,Oregon" fails on the suffix.
            string suffix = ", " + state;
            if (place == null || !place.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }
            string town = place.Substring(0, place.Length - suffix.Length);
            return town.Length > 0 && town == town.Trim() && town.IndexOf(',') < 0;
        }

        // The list holds only courses in the United States.
        private static bool InTheUnitedStates(double latitude, double longitude)
        {
            // Bounds are 18 to 72 degrees north and 65 to 180 degrees west; the Maui entry at
            // 21.0, -156.6 falls inside.
            return latitude >= 18.0 && latitude <= 72.0 && longitude >= -180.0 && longitude <= -65.0;
        }

        /// <summary>
        /// List order matters: Find without a selector and ByName both return the earliest match,
        /// and two entries share an element only when both carry a selector, which Problems checks.
        /// </summary>
        private static readonly FamousCourse[] s_all = new[]
        {
            new FamousCourse("Blossom Creek Pines", "Richmond County, Georgia", "GA",
                             CourseAccess.Private, 72, 18,
                             "Tall pines, flowering shrubs and a creek",
                             "way", 871993734L, 33.500558, -82.0225816,
                             "augusta national golf club", "Augusta National"),

            new FamousCourse("Kelp Point Links", "Monterey County, California", "CA",
                             CourseAccess.Resort, 72, 18,
                             "Cliff-top holes over a Pacific bay",
                             "relation", 3741806L, 36.5642591, -121.9394359,
                             "pebble beach golf course"),

            new FamousCourse("Coquina Marsh Links", "Ponte Vedra Beach, Florida", "FL",
                             CourseAccess.Resort, 72, 18,
                             "Lagoons, marsh and water on every hole",
                             "relation", 1783123L, 30.1960044, -81.3937539,
                             "tpc sawgrass", "Stadium"),

            new FamousCourse("Turkey Oak Sands", "Moore County, North Carolina", "NC",
                             CourseAccess.Resort, 72, 18,
                             "Sandy waste areas and domed greens",
                             "way", 1358696570L, 35.1916623, -79.4637323,
                             "pinehurst no. 2", "No. 2"),

            new FamousCourse("High Terrace Golf Club", "Allegheny County, Pennsylvania", "PA",
                             CourseAccess.Private, 71, 18,
                             "Treeless hills, deep ditches and fast greens",
                             "relation", 6174192L, 40.5289164, -79.8260486,
                             "oakmont country club"),

            new FamousCourse("Cedar Water Heath", "Camden County, New Jersey", "NJ",
                             CourseAccess.Private, 70, 18,
                             "Forced carries over sand and scrub",
                             "way", 820204638L, 39.7878968, -74.9716827,
                             "pine valley golf club", "Unnamed course"),

            new FamousCourse("Peconic Moor Links", "Southampton, New York", "NY",
                             CourseAccess.Private, 70, 18,
                             "Windswept fescue on sandy rises by the sea",
                             "way", 689056680L, 40.8967318, -72.4403889,
                             "shinnecock hills golf club"),

            new FamousCourse("Scrub Oak Park Course", "Farmingdale, New York", "NY",
                             CourseAccess.Public, 71, 18,
                             "A long, hilly test with deep bunkers",
                             "way", 29468839L, 40.7463273, -73.455813,
                             "bethpage state park golf courses", "Black"),

            new FamousCourse("Sandstone Mesa Links", "San Diego, California", "CA",
                             CourseAccess.Public, 72, 18,
                             "Long holes on canyon rims over the sea",
                             "way", 35679036L, 32.8971363, -117.247647,
                             "torrey pines south course"),

            new FamousCourse("Quarry Brook Golf Club", "Haverford Township, Pennsylvania", "PA",
                             CourseAccess.Private, 70, 18,
                             "Short, sharp holes around an old quarry",
                             "way", 225722010L, 40.0003142, -75.3114148,
                             "merion golf club haverford pennsylvania"),

            // This entry and the next share one way; the selector tells them apart.
            new FamousCourse("Gorse Headland Links", "Coos County, Oregon", "OR",
                             CourseAccess.Resort, 72, 18,
                             "Links on gorse-lined bluffs over the Pacific",
                             "way", 362513477L, 43.1986374, -124.3909077,
                             "bandon dunes golf resort", "Bandon Dunes"),

            new FamousCourse("Sea Stack Bluffs", "Coos County, Oregon", "OR",
                             CourseAccess.Resort, 71, 18,
                             "Blowout bunkers and cliff-edge ocean holes",
                             "way", 362513477L, 43.1986374, -124.3909077,
                             "bandon dunes golf resort", "Pacific Dunes"),

            new FamousCourse("Freshwater Surf Links", "Haven, Wisconsin", "WI",
                             CourseAccess.Resort, 72, 18,
                             "Bunker-strewn bluffs above Lake Michigan",
                             "way", 205111637L, 43.8498725, -87.7346441,
                             "whistling straits"),

            new FamousCourse("Sea Oat Dunes", "Charleston County, South Carolina", "SC",
                             CourseAccess.Resort, 72, 18,
                             "Windy dunes and marsh along the Atlantic",
                             "relation", 17647608L, 32.6116466, -80.0287931,
                             "kiawah island ocean course"),

            new FamousCourse("Eucalyptus Canyon Club", "Los Angeles, California", "CA",
                             CourseAccess.Private, 71, 18,
                             "Kikuyu rough, tall trees and a dry creek",
                             "way", 44652700L, 34.0453082, -118.5022055,
                             "riviera country club pacific palisades"),

            new FamousCourse("Limestone Run Golf Club", "Dublin, Ohio", "OH",
                             CourseAccess.Private, 72, 18,
                             "Creeks, ponds and hardwoods on rolling land",
                             "relation", 337418L, 40.1442555, -83.1500922,
                             "muirfield village golf club"),

            new FamousCourse("Desert Wash Course", "Scottsdale, Arizona", "AZ",
                             CourseAccess.Public, 71, 18,
                             "Wide fairways, desert scrub and lakes",
                             "way", 78388948L, 33.6401459, -111.9158897,
                             "tpc scottsdale stadium course"),

            new FamousCourse("Oak Canopy Links", "Hilton Head Island, South Carolina", "SC",
                             CourseAccess.Resort, 71, 18,
                             "Tight holes under live oaks by the sound",
                             "relation", 4813858L, 32.1307456, -80.8107889,
                             "harbour town golf links"),

            new FamousCourse("Bluestem Oaks Golf Club", "Tulsa, Oklahoma", "OK",
                             CourseAccess.Private, 71, 18,
                             "Oak-lined rolling holes and Bermuda rough",
                             "relation", 19140582L, 36.0728132, -95.9497365,
                             "southern hills country club tulsa"),

            new FamousCourse("Traprock Ridge Golf Club", "Springfield, New Jersey", "NJ",
                             CourseAccess.Private, 72, 18,
                             "Parkland holes below a wooded ridge",
                             "way", 39835869L, 40.6983726, -74.3334465,
                             "baltusrol golf course"),

            new FamousCourse("Fog Belt Hills", "San Francisco, California", "CA",
                             CourseAccess.Private, 70, 18,
                             "Sloping fairways among cypress in the fog",
                             "way", 1417078425L, 37.7104327, -122.4923835,
                             "olympic club lake course"),

            new FamousCourse("Lake Chain Golf Club", "Orlando, Florida", "FL",
                             CourseAccess.Resort, 72, 18,
                             "Wide lakes and bunkers on flat Florida land",
                             "relation", 5462405L, 28.4653696, -81.5103932,
                             "bay hill golf club orlando"),

            new FamousCourse("Hardwood Creek Golf Club", "Charlotte, North Carolina", "NC",
                             CourseAccess.Private, 71, 18,
                             "Tall hardwoods, a creek and a hard finish",
                             "way", 877659537L, 35.114081, -80.841676,
                             "quail hollow club charlotte"),

            new FamousCourse("Streetcar Oaks Golf Club", "Atlanta, Georgia", "GA",
                             CourseAccess.Private, 70, 18,
                             "Old oaks and open water inside the city",
                             "way", 25587469L, 33.7436053, -84.3024566,
                             "east lake golf club atlanta"),

            new FamousCourse("Snowcap View Golf Club", "Arapahoe County, Colorado", "CO",
                             CourseAccess.Private, 72, 18,
                             "Parkland holes, a creek and mountain views",
                             "way", 51955172L, 39.6434187, -104.9675561,
                             "cherry hills country club"),

            new FamousCourse("Prairie Bend Golf Club", "Fort Worth, Texas", "TX",
                             CourseAccess.Private, 70, 18,
                             "Tree-lined holes along a river bend",
                             "way", 27865544L, 32.7192029, -97.3719937,
                             "colonial country club fort worth"),

            new FamousCourse("Quarry Sound Links", "University Place, Washington", "WA",
                             CourseAccess.Public, 72, 18,
                             "Fescue links in an old sand quarry",
                             "way", 26787026L, 47.2065845, -122.5753553,
                             "chambers bay golf course"),

            new FamousCourse("Glacial Fescue Links", "Washington County, Wisconsin", "WI",
                             CourseAccess.Public, 72, 18,
                             "Long, wide fescue holes on glacial ground",
                             "way", 172725497L, 43.2449514, -88.4018099,
                             "erin hills golf course"),

            new FamousCourse("Old Lakebed Links", "Nekoosa, Wisconsin", "WI",
                             CourseAccess.Resort, 72, 18,
                             "Sandy blowouts, jack pines and fescue",
                             "relation", 20579379L, 44.1729345, -89.854344,
                             "sand valley golf resort", "Sand Valley"),

            new FamousCourse("Trade Wind Slopes", "Maui, Hawaii", "HI",
                             CourseAccess.Resort, 73, 18,
                             "Big slopes and trade winds above the sea",
                             "relation", 12152889L, 21.003756, -156.6405613,
                             "the plantation course kapalua"),
        };

        // Ways and relations only: the two kinds that outline the ground a course is played on.
        private static readonly string[] s_elementKinds = new[] { "relation", "way" };

        /// <summary>
        /// Limits Problems holds each entry to, counted in characters of the stored text; the line
        /// about a course is also limited in words.
        /// </summary>
        public const int MaxNameLength = 28;
        public const int MaxPlaceLength = 36;

        public const int MaxKnownForLength = 44;
        public const int MaxKnownForWords = 8;

        public const int MaxSelectorLength = 32;

        // The states and the District of Columbia, by their two-letter codes.
        private static readonly System.Collections.Generic.Dictionary<string, string> s_states = StateTable();

        private static System.Collections.Generic.Dictionary<string, string> StateTable()
        {
            // Ordinal keys make lookups case-sensitive. The table holds 51 codes, and
            // Dictionary.Add throws on a repeated key, so a code entered twice would fail when the
            // class is first set up.
            var states = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            states.Add("AL", "Alabama"); states.Add("AK", "Alaska"); states.Add("AZ", "Arizona");
            states.Add("AR", "Arkansas"); states.Add("CA", "California"); states.Add("CO", "Colorado");
            states.Add("CT", "Connecticut"); states.Add("DE", "Delaware");
            states.Add("DC", "District of Columbia"); states.Add("FL", "Florida");
            states.Add("GA", "Georgia"); states.Add("HI", "Hawaii"); states.Add("ID", "Idaho");
            states.Add("IL", "Illinois"); states.Add("IN", "Indiana"); states.Add("IA", "Iowa");
            states.Add("KS", "Kansas"); states.Add("KY", "Kentucky"); states.Add("LA", "Louisiana");
            states.Add("ME", "Maine"); states.Add("MD", "Maryland"); states.Add("MA", "Massachusetts");
            states.Add("MI", "Michigan"); states.Add("MN", "Minnesota"); states.Add("MS", "Mississippi");
            states.Add("MO", "Missouri"); states.Add("MT", "Montana"); states.Add("NE", "Nebraska");
            states.Add("NV", "Nevada"); states.Add("NH", "New Hampshire"); states.Add("NJ", "New Jersey");
            states.Add("NM", "New Mexico"); states.Add("NY", "New York");
            states.Add("NC", "North Carolina"); states.Add("ND", "North Dakota"); states.Add("OH", "Ohio");
            states.Add("OK", "Oklahoma"); states.Add("OR", "Oregon"); states.Add("PA", "Pennsylvania");
            states.Add("RI", "Rhode Island"); states.Add("SC", "South Carolina");
            states.Add("SD", "South Dakota"); states.Add("TN", "Tennessee"); states.Add("TX", "Texas");
            states.Add("UT", "Utah"); states.Add("VT", "Vermont"); states.Add("VA", "Virginia");
            states.Add("WA", "Washington"); states.Add("WV", "West Virginia"); states.Add("WI", "Wisconsin");
            states.Add("WY", "Wyoming");
            return states;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport;

/// <summary>
/// Finding the course, when there is more than one: parkland courses
/// share an estate, so one OpenStreetMap outline can hold nine greens
/// and also eighteen. Holes are then carried over to the course they
/// follow on, or named like it; what still matches no other hole
/// stays as it was.
/// </summary>
public static class MapCourses
{
	public const string UnnamedCourse = "Unnamed course";

	/// <summary>How many holes may disagree about naming a course. Beyond this, there is no course.</summary>
	private const int StrayMost = 2;

	/// <summary>How many holes take a name of their own, apart from the rest.</summary>
	private const int RealCourse = 9;

	/// <summary>
	/// Furthest a hole may start from the end of the one it follows on,
	/// metres. Greens running into one another sit much closer – this is
	/// also what keeps a back nine from following on from its own front.
	/// </summary>
	private const double FurthestStep = 500;

	/// <summary>
	/// Nearest two greens may come by accident, metres. A loop of six or
	/// less rails back over its own ground a hundred metres or so short
	/// of the green, so leaving its first green is not enough to say it
	/// has gone – it has to come some way short of twice its first gap.
	/// </summary>
	private const double PlainlyNearer = 2;

	/// <summary>OpenStreetMap's tags for the name of a course apart from its holes.</summary>
	private static readonly string[] s_courseTags =
	{
		"golf:course:name", "golf:course_name", "course_name",
		"course:name", "golf_course:name"
	};

	/// <summary>Words that may head a name in place of a hole's number.</summary>
	private static readonly HashSet<string> s_numberWords
		= new (StringComparer.Ordinal) { "hole", "no", "nr", "number", "num" };

	/// <summary>One hole of the course, set back into local metres.</summary>
	private sealed class Hole
	{
		public OsmElement Way;
		public int Number;
		public double[] Line;

		/// <summary>What it is called; null while it is not, or only after Find splits the course.</summary>
		public string Label;

		/// <summary>The course it names, lower-cased; null when it has none.</summary>
		public string CourseKey;
	}

	/// <summary>
	/// What the holes in an outline make up. Most outlines make one
	/// course; ones shared with another hold both, sometimes with an
	/// extra round besides. Nothing is chosen until someone asks, and
	/// a course only when there are names enough to say one exists.
	/// </summary>
	public static List<MapCourse> Find(IList<OsmElement> holeWays, LocalMap map)
	{
		List<MapCourse> found = new ();
		if (holeWays == null)
			return found;

		List<Hole> holes = new ();
		foreach (OsmElement way in holeWays)
		{
			// Ways that are null, have fewer than two points or carry no hole number above zero
			// are dropped here, so every Hole has a line with an end to step from.
			int number = way != null && way.Geometry.Count >= 2 ? CourseAssembler.HoleNumber (way) : 0;
			if (number > 0)
				holes.Add (new Hole { Way = way, Number = number, Line = CourseAssembler.ToLocal (way.Geometry, map) });
		}
		// What the holes carry.
		if (holes.Select (hole => hole.Number).Distinct ().Count () == holes.Count)
			return found;

		Func<Hole, string>[] sources =
		{
			hole => CourseTag (hole.Way),
			hole => NameLabel (hole.Way.Tag ("name"), hole.Number),
			hole => RefLabel (hole.Way.Tag ("ref"))
		};
		// Later sources only reach holes still without a course key, so a course tag outranks the
		// name, and the name outranks ref.
		for (int pass = 0; pass < sources.Length; pass++)
		{
			Func<Hole, string> name = sources[pass];
			// Their names, as far as they can be laid together.
			List<KeyValuePair<Hole, string>> named = holes.Where (hole => hole.CourseKey == null).Select (hole => new KeyValuePair<Hole, string> (hole, name (hole))).ToList ();
			// Claims count distinct hole numbers per key, so the same number tagged twice under
			// one name still counts once.
			Dictionary<string, HashSet<int>> claims = new (StringComparer.Ordinal);
			foreach (KeyValuePair<Hole, string> giving in named)
			{
				string key = CourseSelector.Key (giving.Value);
				if (key.Length == 0)
					continue;

				HashSet<int> numbers;
				if (!claims.TryGetValue (key, out numbers))
					claims[key] = numbers = new HashSet<int> ();
				numbers.Add (giving.Key.Number);
			}
			// Those that name a course of their own. Grouping them by name
			// would bunch together course:name values written differently only
			// in case, and names that did not say which start on them.
			foreach (KeyValuePair<Hole, string> giving in named)
			{
				string key = CourseSelector.Key (giving.Value);
				// A name has to be claimed by more than StrayMost distinct numbers, so at least
				// three, before any hole takes it as its course.
				if (key.Length > 0 && claims[key].Count > StrayMost)
				{
					giving.Key.CourseKey = key;
					giving.Key.Label = CourseSelector.Tidy (giving.Value);
				}
			}
		}

		foreach (IGrouping<string, Hole> same in holes.Where (hole => hole.CourseKey != null)
			.GroupBy (hole => hole.CourseKey))
		{
			// Two spellings of one name. The course's own reading is named
			// the same way as its holes, so the reading most holes give wins.
			string label = same.GroupBy (hole => hole.Label, StringComparer.Ordinal)
				.OrderByDescending (same => same.Count ()).First().Key;
			// Named courses keep duplicate numbers apart in Make, so only the longest hole of each
			// number adds to the par.
			found.Add (Make (label, true, same.ToList (), false));
		}
		// The order does not depend on case, so "west" and "West" sort together and the result
		// does not hang on dictionary order.
		found.Sort (( a, b ) => string.Compare (a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

		// What named itself to nothing. Following on from one another, it
		// may still be a course of its own; otherwise just holes of it.
		List<Hole> spare = holes.Where (hole => hole.CourseKey == null).ToList ();
		if (spare.Count <= 0)
			return found;

		// A null here means the spare holes could not be split into rounds, so they go in as one
		// course with every duplicate counted.
		List<List<Hole>> rounds = FollowOn (spare);
		if (rounds == null)
			found.Add (Make (UnnamedCourse, false, spare, true));
		else if (rounds.Count == 1)
			found.Add (Make (UnnamedCourse, false, rounds[0], false));
		else
		{
			// The rounds are numbered from 1 in the order their first holes appeared, giving
			// "Unnamed course 1", "Unnamed course 2".
			for (int round = 0; round < rounds.Count; round++)
				found.Add (Make (UnnamedCourse + " " + (round + 1).ToString (System.Globalization.CultureInfo.InvariantCulture), false, rounds[round], false));
		}

		// A small outlying bit of another golf course is not a course.
		if (found.Any (course => course.Holes >= RealCourse))
			found.RemoveAll (course => course.Holes <= StrayMost);

		return found;
	}

	/// <summary>
	/// The course named, or null. A selector that covers only one found
	/// course is named like it: a course named only partway through its
	/// name still picks out the course named in full.
	/// </summary>
	public static MapCourse Choose(IList<MapCourse> courses, string selector)
	{
		// An empty or whitespace selector gives an empty key and picks nothing, rather than
		// matching every course.
		string key = CourseSelector.Key (selector);
		if (courses == null || key.Length == 0)
			return null;

		List<MapCourse> exact = courses.Where (course => course != null && CourseSelector.Key (course.Name) == key).ToList ();
		if (exact.Count == 1)
			return exact[0];

		// Two exact matches are ambiguous, and an "unnamed" selector never falls through to loose
		// matching.
		if (exact.Count > 1 || CourseSelector.IsUnnamed (selector))
			return null;

		// Covers is tried both ways round, so "Old" picks out "Old Course" and "Old Course Links"
		// picks out "Old Course", but only if no other named course matches too.
		List<MapCourse> loose = courses.Where (course => course != null && course.Named && (CourseSelector.Covers (selector, course.Name) || CourseSelector.Covers (course.Name, selector))).ToList ();
		return loose.Count == 1 ? loose[0] : null;
	}

	/// <summary>What the downloaded course ought to be called, given what it carries.</summary>
	public static string NameFor(string outlineName, MapCourse course)
	{
		if (course == null)
			return (outlineName ?? string.Empty).Trim ();

		if (string.IsNullOrWhiteSpace (outlineName))
			return course.Name;

		// The outline's name already says where it is, so it is not
		// repeated; one that does not is kept, with the course it holds.
		return CourseSelector.Covers (outlineName, course.Name)
			? outlineName.Trim ()
			: outlineName.Trim () + " (" + course.Name + ")";
	}

	/// <summary>What the downloaded course ought to be called, given what it was found under.</summary>
	public static string NameFor(CourseSearchResult searched, MapCourse course)
	{
		if (searched == null)
			return course == null ? string.Empty : course.Name;

		// A search result with plain names is taken as it is. Anything
		// else still goes through the outline's rule above.
		return searched.PlainNames ? (searched.Name ?? string.Empty).Trim () : NameFor (searched.Name, course);
	}

	/// <summary>
	/// The course a hole names. A hole of none – or of another run,
	/// whose tags say it is not there – is counted by name instead.
	/// </summary>
	internal static string CourseKeyOf(OsmElement element)
	{
		if (element == null)
			return string.Empty;

		string text = CourseTag (element);
		string key = CourseSelector.Key (text);
		// When no course tag yields a key, the ref label stands in for it.
		return key.Length > 0 ? key : CourseSelector.Key (RefLabel (element.Tag ("ref")));
	}

	/// <summary>The course hole this hole names, told aside by the number it opens with.</summary>
	internal static bool NameIsTheCourses(OsmElement hole, MapCourse course)
	{
		if (hole == null || course == null || !course.Named)
			return false;
		string label = CourseSelector.Key (NameLabel (hole.Tag ("name"), CourseAssembler.HoleNumber (hole)));
		return label.Length > 0 && label == CourseSelector.Key (course.Name);
	}

	/// <summary>What the holes name their course as between them, if anything.</summary>
	private static string CourseTag(OsmElement element)
	{
		foreach (string key in s_courseTags)
		{
			string text = element.Tag (key);
			if (!string.IsNullOrWhiteSpace (text))
				return text;
		}
		return null;
	}

	/// <summary>
	/// The name a hole gives to itself: the course's name alone, without
	/// its number – "Bonavista - St. Andrews #1" as "Bonavista - St.
	/// Andrews", "Hole 9" as nothing. All of a course may then agree.
	/// </summary>
	internal static string NameLabel(string name, int number)
	{
		if (string.IsNullOrWhiteSpace (name))
			return null;

		string text = name.Trim ();
		string found = number.ToString (System.Globalization.CultureInfo.InvariantCulture);
		// Only a run of digits equal to the hole number is taken out, with leading zeros ignored,
		// so "Lake 2 #07" with number 7 keeps "2".
		for (int ordinal = 0; ordinal < text.Length; ordinal++)
		{
			if (!char.IsDigit (text[ordinal]))
				continue;

			int end = ordinal;
			while (end < text.Length && char.IsDigit (text[end]))
				end++;

			if (text.Substring (ordinal, end - ordinal).TrimStart ('0') != found)
			{
				// Setting ordinal to end lets the loop's ++ step past the whole run rather than
				// checking each digit of it in turn.
				ordinal = end;
				continue;
			}

			// "... ice 1 - St. Andrews": the course follows the number.
			text = text.Substring (0, ordinal) + ' ' + text.Substring (PastOrdinal (text, end));
			break;
		}

		return TrimEnds (text);
	}

	/// <summary>
	/// The name a hole gives its number to in its own tags. "Hole 9"
	/// and "Programme 6" alike become what they are named for (whatever
	/// type case they came in), so that the tags of one course always
	/// read alike; berths and lanes have nothing to call themselves.
	/// </summary>
	internal static string RefLabel(string reference)
	{
		if (string.IsNullOrWhiteSpace (reference))
			return null;

		string text = reference.Trim ();
		int digit = 0;
		while (digit < text.Length && !char.IsDigit (text[digit]))
			digit++;

		if (digit == text.Length)
			return null;

		int end = digit;
		while (end < text.Length && char.IsDigit (text[end]))
			end++;

		// Only the first run of digits is taken out, whatever its value: "Hole 9th East" becomes
		// "Hole  East" and then "East" once TrimEnds has run.
		return TrimEnds (text.Substring (0, digit) + ' ' + text.Substring (PastOrdinal (text, end)));
	}

	/// <summary>One past "st"/"nd"/"rd"/"th" when the number is an ordinal, the number itself otherwise.</summary>
	private static int PastOrdinal(string text, int end)
	{
		// The suffix counts only when the two letters end the text or come before a non-letter, so
		// "12 stone" keeps "st" while "1st" loses it.
		if (end + 2 > text.Length || end + 2 < text.Length && char.IsLetter (text[end + 2]))
			return end;

		string ordinal = text.Substring (end, 2).ToLowerInvariant ();
		return ordinal is "st" or "nd" or "rd" or "th" ? end + 2 : end;
	}

	/// <summary>Punctuation and boilerplate stripped from what is left.</summary>
	private static string TrimEnds(string text)
	{
		string before;
		do
		{
			before = text;
			text = text.Trim (" \t-–—:,.;/|()[]".ToCharArray ());
			// A dangling marker reads like the number it stood by.
			if (text.EndsWith ("#", StringComparison.Ordinal))
				text = text.Substring (0, text.Length - 1);
			// A leading "#" goes only when no digit follows it, so "#5" keeps its marker.
			if (text.StartsWith ("#", StringComparison.Ordinal) && (text.Length == 1 || !char.IsDigit (text[1])))
				text = text.Substring (1);

			// Just one number word is taken off, from the front or else the end, each time round;
			// the loop goes on until nothing more changes.
			string[] words = text.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length > 0 && s_numberWords.Contains (words[0].TrimEnd ('.').ToLowerInvariant ()))
				text = string.Join (" ", words.Skip (1));
			else if (words.Length > 0 && s_numberWords.Contains (words[words.Length - 1].TrimEnd ('.').ToLowerInvariant ()))
				text = string.Join (" ", words.Take (words.Length - 1));
		}
		while (text != before);

		// Letters taken out where the number was leave their gaps wider.
		return string.Join (" ", text.Split (new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// Holes that do not share a name, in the rounds one after another
	/// that they may amount to. Tagging runs down as well as around:
	/// each hole follows on from the hole that ends nearest it, over an
	/// ordinary run of so much as a step or so.
	/// </summary>
	private static List<List<Hole>> FollowOn(List<Hole> holes)
	{
		// Each loop starts at the lowest number present, which need not be 1.
		int lowest = holes.Min (hole => hole.Number);
		int highest = holes.Max (hole => hole.Number);
		List<Hole> loops = holes.Where (hole => hole.Number == lowest).ToList ();

		// One careful loop of holes; or one full round to somewhere else.
		if (loops.Count < 2)
			return loops.Count == 1 && holes.Select (hole => hole.Number).Distinct ().Count () == holes.Count ? new List<List<Hole>> { holes } : null;

		HashSet<Hole> used = new (loops);
		List<List<Hole>> rounds = new ();
		foreach (Hole lead in loops)
		{
			Hole current = lead;
			List<Hole> round = new () { lead };
			for (int number = lowest + 1; number <= highest; number++)
			{
				List<Hole> those = holes.Where (hole => hole.Number == number).ToList ();
				// Holes already taken by an earlier round are skipped, so each hole goes into at
				// most one round.
				Hole best = those.Where (hole => !used.Contains (hole)).OrderBy (hole => Step (current, hole)).FirstOrDefault ();
				if (best == null)
					break;

				double step = Step (current, best);
				// A gap of a hundred metres is not one round on after
				// another: the two loops run side by side for a way,
				// and a hole of one ends up next to one of the other.
				if (step > FurthestStep || those.Any (other => other != best && Step (current, other) < PlainlyNearer * step))
					return null;

				used.Add (best);
				round.Add (best);
				current = best;
			}
			rounds.Add (round);
		}

		// Every hole of a round is given to one, and a round of nine
		// holes or more is a golf course of its own; anything less is
		// a loop of one course found more than once.
		return used.Count == holes.Count && !rounds.Any (round => round.Count < RealCourse) ? rounds : null;
	}

	private static double Step(Hole from, Hole to)
	{
		// Line holds x,y pairs, so its last point sits at Length-2 and Length-1, and Step goes
		// from one hole's end to the next hole's start.
		int last = from.Line.Length - 2;
		return Planar.Distance (from.Line[last], from.Line[last + 1], to.Line[0], to.Line[1]);
	}

	/// <summary>One round of the course, out of the hole ways it reads.</summary>
	private static MapCourse Make(string name, bool named, List<Hole> holes, bool together)
	{
		// Two holes of one number are set against one another only when
		// they are the two ends of one run; numbered alike otherwise (two
		// loops at one hotel, say), only the longer of them counts.
		IEnumerable<Hole> counted = together
			? holes
			: holes.GroupBy (hole => hole.Number).Select (same => same.OrderByDescending (hole => Planar.Length (hole.Line)).First ());

		int used = 0;
		int par = 0;
		foreach (Hole hole in counted)
		{
			// A tagged par above zero wins; any other value makes the par follow from the hole's
			// length.
			int tagged = CourseAssembler.LenientPar (hole.Way.Tag ("par"));
			par += tagged > 0 ? tagged : CourseAssembler.ParForLength (Planar.Length (hole.Line));
			used++;
		}

		// All hole ways are kept, duplicates too, although only the counted holes go into the hole
		// count and par.
		return new MapCourse (name, named, holes.Select (hole => hole.Way).ToList (), used, par);
	}

}

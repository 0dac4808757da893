using System;
using System.Collections.Generic;
using System.Text;

namespace LannoRex.Connectors.CourseImport;

/// <summary>
/// What becomes of the tags of the map ways the app does not itself read:
/// kept for <see cref="MapRender"/> to draw, or left behind. Green, tee,
/// fairway and the rest already have their own reading, so only what
/// nothing in the app reads is asked for – which is also what is kept in
/// the cache, so that unrelated tags never make a course stale.
/// </summary>
public static class MapTags
{
	/// <summary>
	/// What is kept of a golf ground's tags, for the bit of ground
	/// itself. <c>golf</c> carries over what is on the ground – a
	/// protected area, rough around a reserve, a bunker said to be a
	/// pond – so that such ground drops not into the course around it.
	/// </summary>
	private static readonly string[] s_areaKeys = { "golf", "natural", "water", "wetland", "landuse", "leisure", "surface", "tee", "colour", "intermittent" };

	/// <summary>What is kept of a golf way's tags, for its line.</summary>
	private static readonly string[] s_lineKeys = { "golf", "highway", "golf_cart", "waterway", "natural", "tunnel", "covered", "bridge", "intermittent", "surface" };

	/// <summary>Longest value kept: names long enough to be so just to be unassuming are not stored.</summary>
	private const int MaxValueLength = 40;

	/// <summary>
	/// What of this element is kept for drawing, or null when nothing of
	/// it is. The tags go together, <c>;</c> between <c>key=value</c>.
	/// </summary>
	public static string ForArea(OsmElement element) => Deciding (element, s_areaKeys);

	/// <summary>
	/// The same as ForArea, with the keys kept for lines.
	/// </summary>
	public static string ForLine(OsmElement element) => Deciding (element, s_lineKeys);

	/// <summary>
	/// The named values of this element that have words that paint them,
	/// joined <c>key=value</c>, <c>;</c> between.
	/// </summary>
	private static string Deciding(OsmElement element, string[] keys)
	{
		if (element == null)
			return null;

		StringBuilder kept = new ();
		foreach (string key in keys)
		{
			string value = element.Tag (key);
			if (string.IsNullOrWhiteSpace (value))
				continue;

			// Tidied so that nothing stored needs quoting later, and cut
			// with nothing to show where a value was cut.
			value = value.Trim ().Replace (';', ',').Replace ('=', ':');
			if (value.Length > MaxValueLength)
				value = value.Substring (0, MaxValueLength);
			if (kept.Length > 0)
				kept.Append (';');
			kept.Append (key).Append ('=').Append (value);
		}

		return kept.Length > 0 ? kept.ToString () : null;
	}

	/// <summary>One tag out of what <see cref="ForArea"/> or <see cref="ForLine"/> kept, or null.</summary>
	public static string Value(string tags, string key)
	{
		if (string.IsNullOrEmpty (tags) || string.IsNullOrEmpty (key))
			return null;

		// The first entry that matches wins, and keys are compared case-sensitively.
		foreach (string tag in tags.Split (';'))
		{
			int equals = tag.IndexOf ('=');
			// equals > 0 skips entries with no key before the '='.
			if (equals > 0 && string.Equals (tag.Substring (0, equals), key, StringComparison.Ordinal))
				return tag.Substring (equals + 1);
		}

		return null;
	}

	/// <summary>A colour as a <c>#rrggbb</c> to paint with, or null when the text is not one.</summary>
	public static string Color(string text)
	{
		if (string.IsNullOrWhiteSpace (text))
			return null;

		text = text.Trim ();
		if (text[0] == '#')
		{
			string hex = text.Substring (1);
			// Three digits stand for their doubled selves.
			if (hex.Length == 3 && IsHex (hex))
				return string.Concat ("#", hex[0].ToString (), hex[0].ToString (), hex[1].ToString (), hex[1].ToString (), hex[2].ToString (), hex[2].ToString ()).ToLowerInvariant ();
			return hex.Length == 6 && IsHex (hex) ? ("#" + hex).ToLowerInvariant () : null;
		}

		// Spaces, underscores and hyphens are taken out before the lookup, so "light grey" and
		// "light_grey" both find "lightgrey".
		string key = text.Replace (" ", string.Empty).Replace ("_", string.Empty).Replace ("-", string.Empty);
		string hexOf;
		return s_colors.TryGetValue (key, out hexOf) ? hexOf : null;
	}

	private static bool IsHex(string text)
	{
		foreach (char letter in text)
		{
			if (!Uri.IsHexDigit (letter))
				return false;
		}

		return true;
	}

	/// <summary>
	/// One word of a tag's value – lower case, no spaces inside, length
	/// capped so a running text is not taken for one – or null.
	/// </summary>
	public static string Word(string text, int maxLength = 24)
	{
		if (string.IsNullOrWhiteSpace (text))
			return null;

		text = text.Trim ().ToLowerInvariant ();
		if (text.Length > maxLength)
			return null;

		foreach (char letter in text)
		{
			// Only a-z, '_' and '-' are let through, so digits, spaces and accented letters all
			// give null.
			if (letter is (< 'a' or > 'z') and not '_' and not '-')
				return null;
		}

		return text;
	}

	/// <summary>A count as it reads: positive, capped; or null when it does not.</summary>
	public static double? Count(string text, double min, double max)
	{
		if (string.IsNullOrWhiteSpace (text))
			return null;

		return !double.TryParse (text.Trim (), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
			out double value) || double.IsNaN (value) || value < min ? null : Math.Min (max, value);
	}

	/// <summary>
	/// A name, as kept: control characters taken out, length capped at
	/// twice the bound <see cref="MaxValueLength"/> puts on the other
	/// tags that are drawn.
	/// </summary>
	public static string Name(string text)
	{
		if (string.IsNullOrWhiteSpace (text))
			return null;

		StringBuilder kept = new ();
		string name = text.Trim ();
		for (int ordinal = 0; ordinal < name.Length; ordinal++)
		{
			char letter = name[ordinal];
			// The cap of 80 characters counts characters kept, and it is checked before trimming,
			// so the result can end up shorter after the final Trim.
			if (kept.Length >= MaxValueLength * 2)
				break;
			kept.Append (char.IsControl (letter) ? ' ' : letter);
		}
		return kept.ToString ().Trim ();
	}

	/// <summary>
	/// The colour names map reads, without their type case.
	/// </summary>
	private static readonly Dictionary<string, string> s_colors
		= new (StringComparer.OrdinalIgnoreCase)
		{
			["white"] = "#ffffff", ["black"] = "#000000",
			["gray"] = "#808080", ["grey"] = "#808080",
			["silver"] = "#c0c0c0",
			["lightgray"] = "#d3d3d3", ["lightgrey"] = "#d3d3d3",
			["darkgray"] = "#a9a9a9", ["darkgrey"] = "#a9a9a9",
			["dimgray"] = "#696969", ["dimgrey"] = "#696969",
			["red"] = "#ff0000", ["darkred"] = "#8b0000", ["maroon"] = "#800000",
			["brown"] = "#a52a2a", ["saddlebrown"] = "#8b4513", ["sienna"] = "#a0522d",
			["chocolate"] = "#d2691e",
			["tan"] = "#d2b48c", ["beige"] = "#f5f5dc", ["wheat"] = "#f5deb3",
			["cream"] = "#fffdd0", ["ivory"] = "#fffff0", ["linen"] = "#faf0e6",
			["yellow"] = "#ffff00", ["gold"] = "#ffd700",
			["orange"] = "#ffa500", ["salmon"] = "#fa8072",
			["pink"] = "#ffc0cb",
			["green"] = "#008000", ["darkgreen"] = "#006400", ["olive"] = "#808000",
			["blue"] = "#0000ff", ["navy"] = "#000080",
			["lightblue"] = "#add8e6",
			["teal"] = "#008080",
			["slategray"] = "#708090", ["slategrey"] = "#708090",
			["terracotta"] = "#e2725b", ["sand"] = "#c2b280"
		};
}

using System;
using System.Globalization;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// A pasted OpenStreetMap address or plain element reference, in any of the commonly
    /// accepted shapes: the long <c>https://www.openstreetmap.org/way/23477851</c>, a
    /// <c>#map=15/42.3663/-71.0169</c> view position, and the bare forms <c>w23477851</c>,
    /// <c>r12345</c>, <c>rel12345</c>.
    /// </summary>
    public sealed class OsmLink
    {
        public string Type = string.Empty;
        public long Id;

        /// <summary>
        /// The position the address carried, when it had one: the map view first, otherwise
        /// the marker.
        /// </summary>
        public bool HasPosition;
        public double Latitude;
        public double Longitude;

        public string Reference
        {
            get { return Type + "/" + Id.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Whether the text is an OpenStreetMap address rather than an element reference or a
        /// search phrase.
        /// </summary>
        public static bool LooksLikeLink(string text)
        {
            // Matched anywhere in the text, ignoring case.
            var value = (text ?? string.Empty).Trim().ToLowerInvariant();
            return value.Contains("openstreetmap.org") || value.Contains("osm.org/");
        }

        public static bool TryParse(string text, out OsmLink link)
        {
            link = null;
            text = (text ?? string.Empty).Trim();
            // Text longer than 400 characters is refused outright.
            if (text.Length < 2 || text.Length > 400) return false;

            var lower = text.ToLowerInvariant();
            string type;
            long id;

            var isLink = LooksLikeLink(lower);
            if (isLink)
            {
                // A link must name a way or a relation; links to nodes are refused.
                if (!FindTypeAndId(lower, out type, out id)) return false;
            }
            else if (!ReadShortForm(lower, out type, out id))
            {
                return false;
            }

            link = new OsmLink { Type = type, Id = id };
            // Only links carry a position; bare references never do.
            if (isLink) ReadPosition(lower, link);
            return true;
        }

        private static bool FindTypeAndId(string address, out string type, out long id)
        {
            type = null;
            id = 0;

            // The address may end in a position (#map=15/42.36/-71.02) or query; only the
            // path part names the element.
            var cut = address.IndexOfAny(new[] { '?', '#' });
            var path = cut >= 0 ? address.Substring(0, cut) : address;

            // Ways are tried before relations.
            foreach (var name in new[] { "way", "relation" })
            {
                // The slashes on both sides keep "/ways/" and similar paths from matching.
                var at = path.IndexOf("/" + name + "/", StringComparison.Ordinal);
                if (at < 0) continue;
                // The id starts just past "/way/" or "/relation/", that is the name's length plus
                // the two slashes.
                if (!ReadId(path, at + name.Length + 2, out id)) continue;
                type = name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a bare reference: the type is a word or its first letter, the id is digits,
        /// and nothing may follow them — so a course named "w236..." typed into a search never
        /// counts as one, while "way/236" and "w/23677851" still do.
        /// </summary>
        private static bool ReadShortForm(string text, out string type, out long id)
        {
            type = null;
            id = 0;

            // Longest words first, so "relation 23" is read as the whole word rather than
            // one of its shorter forms.
            foreach (var form in new[] { new[] { "relation", "relation" }, new[] { "rel", "relation" }, new[] { "way", "way" }, new[] { "r", "relation" }, new[] { "w", "way" } })
            {
                if (!text.StartsWith(form[0], StringComparison.Ordinal)) continue;
                var at = form[0].Length;
                // Any run of slashes, spaces, colons and hashes may separate the type from the id,
                // so "w / 23" reads as way 23.
                while (at < text.Length && (text[at] == '/' || text[at] == ' ' || text[at] == ':' || text[at] == '#'))
                    at++;
                // A word longer than a letter that runs straight on into something other than
                // digits is a different word.
                if (at == form[0].Length && form[0].Length > 1 && at < text.Length && !char.IsDigit(text[at])) continue;

                if (!ReadId(text, at, out id)) continue;
                // Anything after the digits refuses the form, so "w123 golf" is not a reference.
                if (at + Digits(text, at) != text.Length) continue;

                type = form[1];
                return true;
            }
            return false;
        }

        private static int Digits(string text, int at)
        {
            var n = 0;
            while (at + n < text.Length && char.IsDigit(text[at + n])) n++;
            return n;
        }

        private static bool ReadId(string text, int at, out long id)
        {
            id = 0;
            var digits = Digits(text, at);
            // Fifteen digits at most, so the parse cannot overflow a long. NumberStyles.None
            // refuses signs and spaces, and 0 is refused.
            return digits > 0 && digits <= 15
                && long.TryParse(text.Substring(at, digits), NumberStyles.None, CultureInfo.InvariantCulture, out id)
                && id > 0;
        }

        /// <summary>
        /// Both forms a map page writes its position in: <c>#map=15/42.3663/-71.0169</c>, or
        /// the <c>mlat</c>/<c>mlon</c> query parameters used when an element has been
        /// selected.
        /// </summary>
        private static void ReadPosition(string address, OsmLink link)
        {
            const StringComparison compare = StringComparison.Ordinal;
            // The view position takes priority over the marker. For "#map=15/42.3663/-71.0169",
            // the zoom 15 is ignored, the latitude is 42.3663 and the longitude is -71.0169.
            var at = address.IndexOf("map=", compare);
            if (at >= 0)
            {
                var rest = address.Substring(at + 4);
                var amp = rest.IndexOf('&');
                var hash = rest.IndexOf('#');
                // Cuts at whichever of '&' or '#' comes first.
                var cut = amp < 0 ? hash : (hash < 0 ? amp : Math.Min(amp, hash));
                if (cut >= 0) rest = rest.Substring(0, cut);

                var parts = rest.Split('/');
                // A view position that cannot be read or is out of range falls through to the
                // marker.
                if (parts.Length >= 3 && TryNumber(parts[1], out var lat) && TryNumber(parts[2], out var lon) && Valid(lat, lon))
                {
                    link.HasPosition = true;
                    link.Latitude = lat;
                    link.Longitude = lon;
                    return;
                }
            }

            if (TryParameter(address, "mlat", out var mlat)
                && TryParameter(address, "mlon", out var mlon)
                && Valid(mlat, mlon))
            {
                link.HasPosition = true;
                link.Latitude = mlat;
                link.Longitude = mlon;
            }
        }

        private static bool TryParameter(string address, string name, out double value)
        {
            value = 0;
            // Only the first occurrence of the name is read.
            var at = address.IndexOf(name + "=", StringComparison.Ordinal);
            if (at < 0) return false;
            var rest = address.Substring(at + name.Length + 1);
            var cut = rest.IndexOfAny(new[] { '&', '#' });
            return TryNumber(cut < 0 ? rest : rest.Substring(0, cut), out value);
        }

        private static bool TryNumber(string text, out double value)
        {
            // The extra checks refuse non-finite values that TryParse can accept.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Valid(double latitude, double longitude)
        {
            // The limits are inclusive: ±90 for latitude and ±180 for longitude.
            return latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180;
        }
    }
}

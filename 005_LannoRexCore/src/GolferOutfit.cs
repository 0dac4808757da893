using System;
using System.Text.RegularExpressions;

namespace LannoRex.Core
{
    /// <summary>
    /// How a golfer looks, so opponents are easier to tell apart on a shared
    /// tee. These are components - a body, a skin, a hair, a top and
    /// bottom, shoes, a hat - with a colour each.
    /// </summary>
    [Serializable]
    public sealed class GolferOutfit
    {
        // An outfit is stored as text, so a word that is too long or not a
        // plain word is not used, and the colour has to be a colour.
        public const int MaxWordLength = 40;
        /// <summary>
        /// Matched against the trimmed, lower-cased text, so stored words are always lower case; an
        /// upper-case or leading-dash word falls back to its default.
        /// </summary>
        private static readonly Regex s_word = new Regex("^[a-z0-9][a-z0-9_-]*$");
        /// <summary>
        /// Matched against the trimmed, upper-cased text, so "#7fb3e6" is accepted and stored as
        /// "#7FB3E6"; a three-digit form like "#FFF" is not a colour.
        /// </summary>
        private static readonly Regex s_colour = new Regex("^#[0-9A-F]{6}$");

        // The components.
        public string body = "male";
        public string skin = "#D7CDC6";
        public string hair = "short";
        public string hairColor = "#3B281A";
        public string facialHair = "none";
        public string top = "polo";
        public string topColor = "#7FB3E6";
        public string bottom = "trousers";
        public string bottomColor = "#C3AE85";
        public string shoes = "low";
        public string shoesColor = "#F2F2F2";
        public string hat = "cap";
        public string hatColor = "#F2F2F2";

        /// <summary>
        /// Every field is a string, so a memberwise copy is fully independent of the original.
        /// </summary>
        public GolferOutfit Clone()
        {
            return (GolferOutfit)MemberwiseClone();
        }

        /// <summary>
        /// Adopt another outfit's values without replacing the object, so anything
        /// holding this instance sees the change.
        /// </summary>
        public void CopyFrom(GolferOutfit other)
        {
            if (other == null) throw new ArgumentNullException("other");
            body = other.body;
            skin = other.skin;
            hair = other.hair;
            hairColor = other.hairColor;
            facialHair = other.facialHair;
            top = other.top;
            topColor = other.topColor;
            bottom = other.bottom;
            bottomColor = other.bottomColor;
            shoes = other.shoes;
            shoesColor = other.shoesColor;
            hat = other.hat;
            hatColor = other.hatColor;
        }

        /// <summary>Shape and garments without colours; the hat is deliberately excluded.</summary>
        public string GeometryKey
        {
            // Two outfits that differ only in colour or hat share this key, so one shape can be
            // reused under different colours.
            get { return string.Join("|", body, hair, facialHair, top, bottom, shoes); }
        }

        // Cache keys, so the same look is built once and not rebuilt
        // every frame. The key covers the colours too.

        public string Key
        {
            // The hat goes last so the same string without its tail is KeyWithoutHat.
            get { return KeyWithoutHat + "|" + hat + "|" + hatColor; }
        }

        public string KeyWithoutHat
        {
            get { return KeyWithoutHatWithHair(hair); }
        }

        /// <summary>Key without the hat, using the given visible hair item.</summary>
        public string KeyWithoutHatWithHair(string visibleHair)
        {
            // Order matters: changing it changes every key, so anything cached under the old keys
            // would no longer match.
            return string.Join("|", body, skin, visibleHair, hairColor, facialHair,
                top, topColor, bottom, bottomColor, shoes, shoesColor);
        }

        /// <summary>
        /// Replace anything that is not a plain word or a colour with its default. Returns true
        /// if it changed a field, so the caller knows to write the profile back.
        /// </summary>
        public bool Sanitize()
        {
            bool changed = false;
            GolferOutfit d = new GolferOutfit();
            // Single "|" rather than "||" so every field is checked and fixed even after the first
            // change.
            changed |= Word(ref body, d.body) | Colour(ref skin, d.skin) | Word(ref hair, d.hair)
                     | Colour(ref hairColor, d.hairColor) | Word(ref facialHair, d.facialHair)
                     | Word(ref top, d.top) | Colour(ref topColor, d.topColor)
                     | Word(ref bottom, d.bottom) | Colour(ref bottomColor, d.bottomColor)
                     | Word(ref shoes, d.shoes) | Colour(ref shoesColor, d.shoesColor)
                     | Word(ref hat, d.hat) | Colour(ref hatColor, d.hatColor);
            return changed;
        }

        public static bool IsColour(string text)
        {
            return text != null && s_colour.IsMatch(text.Trim().ToUpperInvariant());
        }

        private static bool Word(ref string value, string fallback)
        {
            string w = (value ?? string.Empty).Trim().ToLowerInvariant();
            // Returns the default rather than a trimmed copy when the word is unusable, e.g. a
            // 41-character word becomes the fallback.
            if (w.Length == 0 || w.Length > MaxWordLength || !s_word.IsMatch(w)) w = fallback;
            // A value that only needed trimming or lower-casing still counts as a change, since it
            // differs from what was stored.
            if (w == value) return false;
            value = w;
            return true;
        }

        private static bool Colour(ref string value, string fallback)
        {
            string c = (value ?? string.Empty).Trim().ToUpperInvariant();
            // A null or empty colour ends here too, and takes the fallback.
            if (!s_colour.IsMatch(c)) c = fallback;
            if (c == value) return false;
            value = c;
            return true;
        }
    }
}

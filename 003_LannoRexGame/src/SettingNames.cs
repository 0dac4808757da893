using System;
using System.Text.RegularExpressions;

namespace LannoRex.Game
{
    /// <summary>
    /// Turns a setting's card name, which the Menu keeps in capitals, into ordinary sentence case,
    /// keeping the proper spelling of the names and abbreviations it knows.
    /// </summary>
    public static class SettingNames
    {
        /// <summary>
        /// Returns null, empty or whitespace input unchanged. Otherwise the trimmed text is lowered
        /// and its first character raised: "  SOFT SHADING (SSAO)" becomes "Soft shading (ssao)",
        /// then "Soft shading (SSAO)".
        /// </summary>
        public static string Sentence(string caps)
        {
            if (string.IsNullOrWhiteSpace(caps)) return caps;
            var text = char.ToUpperInvariant(caps.Trim().ToLowerInvariant()[0])
                     + caps.Trim().ToLowerInvariant().Substring(1);
            // Replacements run in array order on whole words, ignoring case, so a name at the
            // start of the sentence also gets its proper spelling: "gspro keys" becomes "GSPro
            // keys".
            foreach (var (word, proper) in s_proper)
                text = Regex.Replace(text, "\\b" + Regex.Escape(word) + "\\b", proper,
                                     RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Each entry is a lower-case word matched on word boundaries. "us" also matches the plain
        /// word "us" in any name, which would be written "US".
        /// </summary>
        static readonly (string Word, string Proper)[] s_proper =
        {
            ("ssao", "SSAO"), ("gspro", "GSPro"), ("open connect", "Open Connect"),
            ("nova", "Nova"), ("mevo", "Mevo"), ("r10", "R10"), ("omni", "Omni"),
            ("rct", "RCT"), ("hud", "HUD"), ("us", "US"),
        };
    }
}

using System;

namespace LannoRex.Core
{
    /// <summary>
    /// The cosmetic loadout a signed-in player wears. It stores catalog IDs only.
    /// </summary>
    [Serializable]
    public sealed class PlayerCosmetics
    {
        public const int MaxIdLength = 64;
        public const int MaxTitleLength = 16;
        /// <summary>The signed-in account that owns these IDs.</summary>
        public string accountId;
        /// <summary>Ball skin ID.</summary>
        public string ball = string.Empty;
        /// <summary>Tracer ID.</summary>
        public string tracer = string.Empty;
        /// <summary>Golf-bag ID.</summary>
        public string bag = string.Empty;
        /// <summary>Player-title badge ID.</summary>
        public string title = string.Empty;
        /// <summary>The title's text; owner-validated like the badge.</summary>
        public string titleText = string.Empty;
        /// <summary>
        /// titleText is not checked: Sanitize clears it whenever title is empty.
        /// </summary>
        public bool IsEmpty { get { return ball.Length == 0 && tracer.Length == 0 && bag.Length == 0 && title.Length == 0; } }

        public PlayerCosmetics Clone() { return (PlayerCosmetics)MemberwiseClone(); }
        public bool BelongTo(string playerAccountId)
        {
            return !string.IsNullOrWhiteSpace(accountId) && !string.IsNullOrWhiteSpace(playerAccountId)
                && string.Equals(accountId.Trim(), playerAccountId.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        public bool SameAs(PlayerCosmetics other)
        {
            // accountId is compared exactly, unlike BelongTo, so trimming it in Sanitize counts as
            // a change.
            return other != null && string.Equals(accountId ?? string.Empty, other.accountId ?? string.Empty, StringComparison.Ordinal)
                && ball == other.ball && tracer == other.tracer && bag == other.bag
                && title == other.title && titleText == other.titleText;
        }

        /// <summary>Clear everything that is not this account's, and any id that is not a
        /// well-formed catalog id. Returns true if it changed.</summary>
        public bool Sanitize(string playerAccountId)
        {
            PlayerCosmetics before = Clone();
            // A null or blank id on either side never belongs, so a profile without an account
            // loses every cosmetic.
            if (!BelongTo(playerAccountId))
            {
                accountId = null;
                ball = tracer = bag = title = titleText = string.Empty;
                return !SameAs(before);
            }
            accountId = accountId.Trim();
            ball = CleanId(ball); tracer = CleanId(tracer);
            bag = CleanId(bag); title = CleanId(title);
            titleText = CleanTitle(titleText);
            // A badge and its text are kept or cleared together; one without the other is dropped.
            if (title.Length == 0 || titleText.Length == 0) { title = titleText = string.Empty; }
            return !SameAs(before);
        }

        /// <summary>A catalog id is short and plain: letters, digits, dot, colon, dash, underscore.</summary>
        public static string CleanId(string id)
        {
            string s = (id ?? string.Empty).Trim();
            // One bad character clears the whole id rather than stripping that character.
            if (s.Length == 0 || s.Length > MaxIdLength) return string.Empty;
            foreach (char ch in s)
                if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != ':' && ch != '-' && ch != '_') return string.Empty;
            return s;
        }

        /// <summary>A title badge is short caps; control whitespace never survives.</summary>
        public static string CleanTitle(string text)
        {
            string t = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // Cut before upper-casing; e.g. 20 characters keep the first 16, trimmed of any space
            // left at the cut.
            if (t.Length > MaxTitleLength) { t = t.Substring(0, MaxTitleLength).Trim(); }
            return t.ToUpperInvariant();
        }
    }
}

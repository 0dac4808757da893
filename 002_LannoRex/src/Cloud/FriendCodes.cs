using System;
using System.Text;

namespace LannoRex.Cloud
{
    /// <summary>
    /// What a friend code looks like and how one is wrong.
    ///
    /// Codes come out as eight characters from a thirty-one-character alphabet: no zero, no one, no letter I, no
    /// letter L, no letter O. Those are what people misread off a card or a TV screen. The code is the address:
    /// nobody finds a player by searching for a name.
    /// </summary>
    public static class FriendCodes
    {
        /// <summary>Where a request stands when the other player has not answered.</summary>
        public const string Sent = "sent";
        /// <summary>Where it stands once they have.</summary>
        public const string NowFriends = "friends";
        /// <summary>The characters a code may hold.</summary>
        public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        /// <summary>Characters per code.</summary>
        public const int Length = 8;

        /// <summary>A player's friend list is capped.</summary>
        public const int MaxFriends = 200;

        /// <summary>Outgoing requests are capped too.</summary>
        public const int MaxOutgoing = 50;

        /// <summary>What the player typed, in whatever shape their fingers produced, as the stored form: separators
        /// dropped and upper-cased. Empty when it is not a code.</summary>
        public static string Normalize(string typed)
        {
            // Null, empty and all-whitespace input all read as not a code, the same answer as any
            // other non-code.
            if (string.IsNullOrWhiteSpace(typed))
                return string.Empty;
            StringBuilder text = new StringBuilder(Length);
            foreach (char c0 in typed)
            {
                // Hyphens, spaces and tabs are skipped wherever they fall, so "abcd-efgh" and
                // "ABCD EFGH" both normalize to "ABCDEFGH".
                if (c0 == '-' || c0 == ' ' || c0 == '\t')
                    continue;
                char c = char.ToUpperInvariant(c0);
                // Refusing as soon as a ninth valid character arrives means an over-long entry is
                // never cut down to eight that happen to match someone else's code.
                if (Alphabet.IndexOf(c) < 0 || text.Length >= Length)
                    return string.Empty;  // a letter this alphabet left out is a typo, not leniency
                text.Append(c);
            }
            // Anything shorter than eight valid characters is empty, never a partial code.
            return text.Length == Length ? text.ToString() : string.Empty;
        }

        /// <summary>Whether what the player typed is a friend code.</summary>
        public static bool IsWellFormed(string typed) => Normalize(typed).Length == Length;

        /// <summary>How a code is written for a person to read: <c>ABCD-EFGH</c>, not <c>ABCDEFGH</c>. Empty when
        /// it is not a code.</summary>
        public static string Format(string code)
        {
            string text = Normalize(code);
            if (text.Length != Length)
                return string.Empty;
            // Takes the normalized form, so formatting "abcd efgh" and "ABCDEFGH" both give
            // "ABCD-EFGH".
            const int Every = 4;  // groups of four
            return text.Substring(0, Every) + "-" + text.Substring(Every);
        }

        /// <summary>Eight random bytes in, one code out. Only the alphabet arithmetic; the randomness is the
        /// caller's.</summary>
        public static string Make(byte[] random)
        {
            // Only the first eight bytes are used; any beyond that are ignored.
            if (random == null || random.Length < Length)
                throw new ArgumentException("Eight random bytes are needed.", nameof(random));
            char[] c = new char[Length];
            for (int i = 0; i < Length; i++)
                c[i] = Alphabet[random[i] % Alphabet.Length];
            return new string(c);
        }
    }
}

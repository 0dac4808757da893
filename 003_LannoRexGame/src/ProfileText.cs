using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>Human labels for saved players, shared by the setup cards
    /// and the play-area status chip.</summary>
    public static class ProfileText
    {
        /// <summary>The round's players as one short line, comma-joined; at
        /// three or more the roster collapses so the chip stays compact.</summary>
        public static string Names(IList<PlayerProfile> players)
        {
            // An empty or missing roster still reads as one default player, so the chip never
            // shows a blank line.
            if (players == null || players.Count == 0) return "PLAYER 1";
            var first = NameOf(players, 0);
            if (players.Count == 1) return first;
            if (players.Count == 2) return first + " & " + NameOf(players, 1);
            // Past two names the rest collapse into a count; four players give "ANNA, BEN +2".
            return first + ", " + NameOf(players, 1) + " +" + (players.Count - 2);
        }

        /// <summary>Secondary chip line: the shared conditions when one player
        /// plays, the roster size otherwise. Gallery rounds say
        /// "3 PLAYERS (2 COMPUTERS) · STABLEFORD" — a glance says who's a
        /// person and which format decides.</summary>
        public static string Detail(IList<PlayerProfile> players, RoundFormat format)
        {
            if (players == null || players.Count <= 1)
            {
                // A missing roster falls back to a fresh profile, so the conditions line still
                // shows that profile's handedness and tees.
                var p = players != null && players.Count == 1 && players[0] != null ? players[0] : new PlayerProfile();
                string hand = p.handedness == Handedness.Left ? "LEFT-HANDED" : "RIGHT-HANDED";
                return hand + " · " + TeeLabels.Phrase(p.tees)
                    + (format == RoundFormat.Stableford ? " · STABLEFORD" : string.Empty);
            }
            int machines = 0;
            // Null entries are skipped here and count as people in the roster size, not as
            // computers.
            for (int i = 0; i < players.Count; i++) if (players[i] != null && players[i].IsComputer) machines++;
            return players.Count + " PLAYERS"
                + (machines > 0 ? " (" + machines + (machines == 1 ? " COMPUTER)" : " COMPUTERS)") : string.Empty)
                + " · " + RoundFormats.Name(format);
        }

        /// <summary>One letter per player — the first visible character of
        /// the name, falling back to the player's number.</summary>
        public static string Initial(PlayerProfile player, int index)
        {
            // Leading punctuation or symbols are passed over, so "_max" gives "M"; a name with no
            // letter or digit falls back to the one-based number.
            string name = player != null ? (player.name ?? string.Empty).Trim() : string.Empty;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            }
            return (index + 1).ToString();
        }

        static string NameOf(IList<PlayerProfile> players, int index)
        {
            var name = players[index] != null ? (players[index].name ?? string.Empty).Trim() : string.Empty;
            // Blank or null names become "PLAYER n" with n one-based, and every name is
            // upper-cased to match the chip's style.
            return (name.Length > 0 ? name : "PLAYER " + (index + 1)).ToUpperInvariant();
        }
    }
}

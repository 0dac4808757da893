using System;
using System.Globalization;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>
    /// Who writes what the FRIENDS page shows. Kept out of the scene on purpose: the words
    /// the player reads are the part that drifts, and a string buried in a MonoBehaviour is
    /// a string nobody re-reads.
    /// </summary>
    public static class FriendsText
    {
        // One separator, used everywhere this page links a few short facts on one line.
        const string Dot = "   ·   ";

        public const string CodeNote = "Give this code to a friend so they can add you. NEW CODE stops the old one working.";
        public const string AddNote = "Type a friend's code to send them a request.";
        public const string NoFriends = "No friends yet. Send your code to someone who plays.";
        public const string GuestTitle = "NOTHING IS KEPT FOR GUESTS";

        public const string NoFriendsHere = "This cloud doesn't have friends lists yet.";

        /// <summary>How much of a friend's shelf the page asks for.</summary>
        public const int RoundsShown = 20;

        public const string FetchingRounds = "Fetching their rounds…";

        /// <summary>The caution under a friend's bests.</summary>
        public const string RoundsNote = "Rounds kept before watching came in have no WATCH.";

        /// <summary>The page's heading over a friend's shelf.</summary>
        public static string RoundsHeading(string name)
        {
            // A blank name becomes "YOUR FRIEND". A real one is trimmed and upper-cased to suit
            // the heading.
            return (string.IsNullOrWhiteSpace(name) ? "YOUR FRIEND" : name.Trim().ToUpperInvariant()) + "'S ROUNDS";
        }

        public static string NoRounds(string name)
        {
            return (string.IsNullOrWhiteSpace(name) ? "Your friend" : name.Trim()) + " has no rounds kept yet.";
        }

        /// <summary>What a guest is told, in place of the friends page.</summary>
        public static string GuestNote(string name)
        {
            return (string.IsNullOrWhiteSpace(name) ? "This player" : name.Trim()) +
                " is playing as a guest, so there's no friends list. Sign in on the PLAYERS screen to use one.";
        }

        /// <summary>What an inactive slot is told: no token, so the cloud cannot be asked.</summary>
        public static string NotSignedInNote(string name)
        {
            return "Sign in again on the PLAYERS screen to see " +
                (string.IsNullOrWhiteSpace(name) ? "this player" : name.Trim()) + "'s friends.";
        }

        /// <summary>
        /// The word over the REQUESTS line: how many are waiting. Empty when none are, or
        /// when there is no list.
        /// </summary>
        public static string RailTag(FriendList list)
        {
            // A null list, or a null incoming list, counts as zero waiting, so the tag is empty
            // and never "0 REQUESTS".
            int waiting = list?.incoming?.Count ?? 0;
            return waiting > 0 ? waiting.ToString(Invariant) + (waiting == 1 ? " REQUEST" : " REQUESTS") : string.Empty;
        }

        /// <summary>The list's bar: how many friends, out of how many allowed.</summary>
        public static string FriendsHeading(FriendList list)
        {
            int count = list?.friends?.Count ?? 0;
            // A missing or non-positive cap shows as 200, e.g. 3 friends with maxFriends 0 reads
            // "FRIENDS · 3 OF 200".
            int max = (list?.maxFriends ?? 0) > 0 ? list.maxFriends : 200;
            return "FRIENDS" + Dot + count.ToString(Invariant) + " OF " + max.ToString(Invariant);
        }

        /// <summary>The one caption over the whole list: how many, and how much is waiting on you.</summary>
        public static string HeaderLine(FriendList list)
        {
            int count = list?.friends?.Count ?? 0;
            int waiting = list?.incoming?.Count ?? 0;
            // With 0 friends and 2 waiting this reads "NO FRIENDS YET · 2 REQUESTS WAITING". One
            // of each reads "1 FRIEND · 1 REQUEST WAITING".
            string line = count == 0 ? "NO FRIENDS YET" : count.ToString(Invariant) + (count == 1 ? " FRIEND" : " FRIENDS");
            if (waiting > 0)
            {
                line += Dot + waiting.ToString(Invariant) + (waiting == 1 ? " REQUEST WAITING" : " REQUESTS WAITING");
            }
            return line;
        }

        public static string RequestsHeading(int count) => "REQUESTS" + Dot + count.ToString(Invariant);
        public static string SentHeading(int count) => "SENT" + Dot + count.ToString(Invariant);

        /// <summary>A name with its title: "Dana · IRON".</summary>
        public static string Named(string displayName, string title)
        {
            // A blank title drops the separator entirely, leaving just the name.
            string name = string.IsNullOrWhiteSpace(displayName) ? "A player" : displayName.Trim();
            return string.IsNullOrWhiteSpace(title) ? name : name + " · " + title.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// "Friends since Mar 2026" and, when there is one, "last played May 4". Local dates:
        /// the cloud reports UTC, and a row that flips its day at the player's own midnight is
        /// the kind of small wrongness that never gets reported, only lived with.
        /// </summary>
        public static string FriendDetail(FriendView friend, TimeZoneInfo zone = null)
        {
            // A null friend gives an empty line rather than a crash in the row.
            if (friend == null) return string.Empty;
            // Invariant culture keeps the month abbreviations in English, matching the rest of the
            // upper-case page. "Mar 2026" becomes "MAR 2026".
            string since = "FRIENDS SINCE " + ToLocal(friend.sinceUtc, zone).ToString("MMM yyyy", Invariant).ToUpperInvariant();
            // A friend with no lastRoundUtc gets "NO ROUNDS KEPT YET" in place of a date.
            string last = friend.lastRoundUtc.HasValue
                ? "LAST PLAYED " + ToLocal(friend.lastRoundUtc.Value, zone).ToString("MMM d", Invariant).ToUpperInvariant()
                : "NO ROUNDS KEPT YET";
            return since + Dot + last;
        }

        /// <summary>What sits under somebody who is waiting on your answer.</summary>
        public static string IncomingDetail(FriendRequestView request, TimeZoneInfo zone = null)
        {
            return request == null ? string.Empty
                : "WANTS TO BE FRIENDS" + Dot + ToLocal(request.sentUtc, zone).ToString("MMM d", Invariant).ToUpperInvariant();
        }

        /// <summary>What sits under somebody the player has asked and who has not answered.</summary>
        public static string OutgoingDetail(FriendRequestView request, TimeZoneInfo zone = null)
        {
            return request == null ? string.Empty
                : "ASKED " + ToLocal(request.sentUtc, zone).ToString("MMM d", Invariant).ToUpperInvariant()
                    + Dot + "NO ANSWER YET";
        }

        /// <summary>
        /// The NOTE line after SEND A REQUEST: friends already, or a request on its way.
        /// </summary>
        public static string AddOutcome(AddFriendReceipt receipt)
        {
            if (receipt == null) return "Request sent.";
            // Any outcome other than "friends" is treated as a request sent. The name is added
            // only when the receipt carries one.
            if (receipt.outcome == "friends")
            {
                string who = receipt.friend != null && !string.IsNullOrWhiteSpace(receipt.friend.displayName)
                    ? receipt.friend.displayName.Trim()
                    : "that player";
                return "You and " + who + " are friends now.";
            }
            string to = receipt.request != null && !string.IsNullOrWhiteSpace(receipt.request.displayName)
                ? " to " + receipt.request.displayName.Trim()
                : string.Empty;
            return "Request sent" + to + ".";
        }

        /// <summary>
        /// Said back when the cloud refuses, or cannot be reached. Only a few codes have
        /// wording of their own - the rest repeat the response's own message, and nothing
        /// falls through to blank.
        /// </summary>
        public static string Refusal(string code, string message)
        {
            // These two codes get their own wording even when the response has a message.
            if (code == "unreachable")
                return "The game can't reach the cloud. Try REFRESH in a moment.";
            if (code == "too_many_requests")
                return "That's a lot of requests at once. Wait a little, then try again.";
            // The cloud's message is passed through trimmed. Only a blank one falls back to the
            // generic line.
            return !string.IsNullOrWhiteSpace(message) ? message.Trim() : "The cloud refused. Try REFRESH in a moment.";
        }

        static DateTime ToLocal(DateTime utc, TimeZoneInfo zone)
        {
            // The time is stamped UTC before converting, since ConvertTimeFromUtc throws on a
            // value marked Local. A null zone means the machine's own.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
        }

        /// <summary>
        /// Used for every count and date so digits and month names don't change with the player's
        /// locale.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }
}

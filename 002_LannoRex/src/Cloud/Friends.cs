using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// One account as a friend sees them.
    /// </summary>
    public sealed class FriendView
    {
        public string accountId = string.Empty;
        public string displayName = string.Empty;
        public string title = string.Empty;
        public DateTime sinceUtc;
        /// <summary>
        /// Null when the friend has no recorded round.
        /// </summary>
        public DateTime? lastRoundUtc;
    }

    /// <summary>
    /// One friend REQUEST, in one direction.
    /// </summary>
    public sealed class FriendRequestView
    {
        public string id = string.Empty;
        /// <summary>
        /// The other account: the sender for an incoming request, the recipient for an outgoing
        /// one.
        /// </summary>
        public string accountId = string.Empty;
        public string displayName = string.Empty;
        public string title = string.Empty;
        public DateTime sentUtc;
    }

    /// <summary>
    /// Everything the Friends section draws from, fetched in one round trip.
    ///
    /// `code` only ever comes back to the account it belongs to, and travels here -- rather than the UI
    /// generating its own -- because the SERVER is the one that can say which codes already exist.
    /// </summary>
    public sealed class FriendList
    {
        /// <summary>
        /// The account's own friend code, which another player types to send a request.
        /// </summary>
        public string code = string.Empty;

        /// <summary>The accounts this account is friends with.</summary>
        public List<FriendView> friends = new List<FriendView>();

        /// <summary>Somebody asked for this account's code, and nothing has answered yet.</summary>
        public List<FriendRequestView> incoming = new List<FriendRequestView>();

        /// <summary>This account asked for somebody else's code, and that somebody has not answered.</summary>
        public List<FriendRequestView> outgoing = new List<FriendRequestView>();

        /// <summary>
        /// The cap the server applies; 200 when the server does not say.
        /// </summary>
        public int maxFriends = FriendCodes.MaxFriends;
    }

    /// <summary>What "add this friend" sends: the code the player typed.</summary>
    public sealed class AddFriendRequest
    {
        public string code = string.Empty;
    }

    /// <summary>
    /// What adding a friend achieved.
    ///
    /// `sent` is a request still waiting on the other person. `friends` is the other person having
    /// already asked for THIS account's code, so both sides agreed.
    /// </summary>
    public sealed class AddFriendReceipt
    {
        public const string SentOutcome = "sent";
        public const string FriendsOutcome = "friends";

        /// <summary>
        /// One of SentOutcome or FriendsOutcome; exactly one of friend and request is filled to
        /// match.
        /// </summary>
        public string outcome = string.Empty;

        /// <summary>Present only when the code's holder had already asked.</summary>
        public FriendView friend;

        /// <summary>Present only when a request is now waiting on the OTHER account.</summary>
        public FriendRequestView request;
    }
}

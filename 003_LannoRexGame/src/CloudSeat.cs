using System;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>
    /// The account signed in on this device: the session every online surface shares,
    /// and the client that talks to the server as it.
    /// </summary>
    public sealed class CloudSeat
    {
        private Action _watcher;

        internal CloudSeat(CloudSession session)
        {
            // A seat always has a session, and its Client is built once from that same session.
            Session = session ?? throw new ArgumentNullException("session");
            Client = new CloudApiClient(session);
        }

        /// <summary>The app's session.</summary>
        public CloudSession Session { get; }

        /// <summary>The client, created for this seat's session.</summary>
        public CloudApiClient Client { get; }

        public AccountSummary Account => Session.Account;
        public string AccountId => Session.Account?.id;
        public string DisplayName => Session.Account?.displayName ?? string.Empty;
        public bool IsSignedIn => Session.IsSignedIn;
        public PlanTier Tier => Session.Tier;
        public bool IsDeveloper => Session.IsDeveloper;
        public bool Allows(PlanFeature feature) => Session.Allows(feature);

        /// <summary>Whether this is the seated account, by its server id.</summary>
        public bool Is(string accountId)
        {
            var mine = AccountId;
            // Null or empty ids on either side never match; the given id is trimmed and compared
            // without regard to case, while the seated id is used as it stands.
            return !string.IsNullOrEmpty(accountId) && !string.IsNullOrEmpty(mine) &&
                   string.Equals(mine, accountId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces any earlier watcher, so at most one handler is ever attached to Session.Changed
        /// through this seat; passing null just detaches it.
        /// </summary>
        internal void Watch(Action changed)
        {
            Unwatch();
            _watcher = changed;
            if (_watcher != null) Session.Changed += _watcher;
        }

        internal void Unwatch()
        {
            // Removes the same delegate that was added, which is why it is kept in _watcher rather
            // than taken again from the caller.
            if (_watcher != null) Session.Changed -= _watcher;
            _watcher = null;
        }

        public override string ToString()
        {
            // Shows the display name with its plan name while signed in, and a fixed marker
            // otherwise.
            return IsSignedIn ? DisplayName + " (" + PlanRules.DisplayName(Tier) + ")" : "(signed out)";
        }
    }

    /// <summary>The answer to signing this device in.</summary>
    public readonly struct SeatSignIn
    {
        public SeatSignIn(CloudResult result, CloudSeat seat)
        {
            Result = result;
            Seat = seat;
        }

        public CloudResult Result { get; }
        public CloudSeat Seat { get; }

        /// <summary>Whether the sign-in succeeded and a seat is present.</summary>
        public bool Ok => Result.Ok && Seat != null;

        /// <summary>Whether the sign-in was declined because another account was already in this seat.</summary>
        public bool AlreadySeated => !Result.Ok && Result.Code == "already_seated";
    }
}

/*
 * Holds the ROUNDS screen's data in two immutable types. RoundHistoryLoad records one fetch
 * outcome (not loaded, loading, loaded or failed) through its factory methods, clamping the row
 * limit and turning the service's history into a row list with nulls dropped.
 * RoundHistoryStatus.For reads a player profile, sign-in state, plan and such a load and picks the
 * single case the screen shows, with its title, text and whether a fetch should start. The checks
 * run in a fixed order: guest, not signed in, plan, load state, then whether any rows came back.
 */
using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What the ROUNDS screen knows about one signed-in player's saved history: still
    /// fetching, fetched, or failed. The displayed rows are taken from the
    /// service's <see cref="RoundHistory"/>.
    /// </summary>
    public sealed class RoundHistoryLoad
    {
        /// <summary>
        /// Private, so every instance comes from a factory or NotLoaded; null error strings become
        /// empty ones.
        /// </summary>
        private RoundHistoryLoad(
            RoundHistoryLoadState state, int limit, RoundHistory history, string errorCode, string errorMessage)
        {
            State = state;
            // The limit is clamped to 1..MaxLimit: 0 or a negative value becomes 1, and 500
            // becomes 200.
            Limit = Math.Max(1, Math.Min(RoundHistoryText.MaxLimit, limit));
            History = history;
            // Rows are built once here, so Rounds is never null, whatever the state.
            Rounds = BuildRows(history);
            ErrorCode = errorCode ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public RoundHistoryLoadState State { get; }
        public int Limit { get; }
        public RoundHistory History { get; }
        public IReadOnlyList<RoundSummary> Rounds { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }

        public static RoundHistoryLoad Loading(int limit = RoundHistoryText.DefaultLimit)
        {
            return new RoundHistoryLoad(RoundHistoryLoadState.Loading, limit, null, null, null);
        }

        public static RoundHistoryLoad Loaded(RoundHistory history, int limit = RoundHistoryText.DefaultLimit)
        {
            // A null history is replaced by an empty one, so a loaded state always has a non-null
            // History.
            return new RoundHistoryLoad(
                RoundHistoryLoadState.Loaded, limit, history ?? new RoundHistory(), null, null);
        }

        public static RoundHistoryLoad Failed(
            string errorCode, string errorMessage, int limit = RoundHistoryText.DefaultLimit)
        {
            return new RoundHistoryLoad(RoundHistoryLoadState.Failed, limit, null, errorCode, errorMessage);
        }

        // Null rounds are dropped; a missing or empty list reads as no rounds.
        private static IReadOnlyList<RoundSummary> BuildRows(RoundHistory history)
        {
            var rows = new List<RoundSummary>();
            if (history?.rounds != null)
                foreach (var round in history.rounds)
                    if (round != null) rows.Add(round);
            // Example: [a, null, b] yields [a, b]; when nothing survives, the shared empty array
            // is returned instead of the new list.
            return rows.Count > 0 ? rows : s_none;
        }

        /// <summary>
        /// Must stay declared above NotLoaded: static fields initialize in textual order, and
        /// NotLoaded's constructor calls BuildRows, which would otherwise return this field while
        /// it is still null.
        /// </summary>
        private static readonly IReadOnlyList<RoundSummary> s_none = new RoundSummary[0];

        /// Nothing fetched for this chip yet.
        public static readonly RoundHistoryLoad NotLoaded = new RoundHistoryLoad(
            RoundHistoryLoadState.NotLoaded, RoundHistoryText.DefaultLimit, null, null, null);
    }

    /// <summary>
    /// The one thing the ROUNDS screen shows, decided by who is looking and whether
    /// the cloud has anything.
    /// </summary>
    public sealed class RoundHistoryStatus
    {
        private RoundHistoryStatus(RoundHistoryCase state, string title, string text, bool needsFetch)
        {
            Case = state;
            Title = title ?? string.Empty;
            Text = text ?? string.Empty;
            NeedsFetch = needsFetch;
        }

        public RoundHistoryCase Case { get; }
        public string Title { get; }
        public string Text { get; }
        /// <summary>
        /// The table is shown only in the Rows case; every other case shows Title and Text instead.
        /// </summary>
        public bool ShowsTable => Case == RoundHistoryCase.Rows;

        /// Whether this state should cause a fetch when it is first shown.
        public bool NeedsFetch { get; }

        /// <summary>
        /// Whose rounds this chip refers to: a signed-in player, shown by name.
        /// </summary>
        public static RoundHistoryStatus For(
            PlayerProfile player, CloudSeat seat, PlanTier plan, RoundHistoryLoad load)
        {
            // A seat counts as signed in only when it exists and says so, and only then does its
            // display name get passed on.
            var signedIn = seat != null && seat.IsSignedIn;
            return For(player, signedIn, plan, load, signedIn ? seat.DisplayName : null);
        }

        public static RoundHistoryStatus For(
            PlayerProfile player, bool signedIn, PlanTier plan, RoundHistoryLoad load,
            string displayName = null)
        {
            // No account id means a guest, whatever signedIn or the load say; the guest case never
            // asks for a fetch.
            if (player == null || string.IsNullOrWhiteSpace(player.accountId))
            {
                var guestName = player != null && !string.IsNullOrWhiteSpace(player.name)
                    ? player.name.Trim()
                    : "This player";
                return new RoundHistoryStatus(
                    RoundHistoryCase.Guest, "NOTHING IS KEPT FOR GUESTS",
                    guestName + " is playing as a guest, so their rounds are not kept " +
                    "anywhere. Sign in on the PLAYERS screen to keep this player's rounds.",
                    false);
            }

            var who = Display(player, displayName);
            // A null load is treated as NotLoaded, which falls through to the Loading case with
            // NeedsFetch set.
            load = load ?? RoundHistoryLoad.NotLoaded;
            // A failed load with one of these codes is shown as signed out even when signedIn is
            // true.
            var notSignedIn = load.State == RoundHistoryLoadState.Failed &&
                (load.ErrorCode == "not_signed_in" || load.ErrorCode == "token_expired");
            if (!signedIn || notSignedIn)
            {
                var named = RoundHistoryText.Named(who);
                return new RoundHistoryStatus(
                    RoundHistoryCase.NotSignedIn, named.ToUpperInvariant() + " IS NOT SIGNED IN",
                    "Sign-ins are not remembered after the game closes. Sign in again on the " +
                    "PLAYERS screen to see " + RoundHistoryText.NamedInSentence(who) + "'s rounds.",
                    false);
            }
            // The plan is checked only after sign-in, so a signed-out player sees the sign-in
            // message first.
            if (!PlanRules.Allows(plan, PlanFeature.CloudRounds))
                return new RoundHistoryStatus(
                    RoundHistoryCase.NeedsPlan, "KEEPING ROUNDS NEEDS THE FULL GAME",
                    PlanRules.Explain(PlanFeature.CloudRounds) + " " +
                    RoundHistoryText.Named(who) + " hasn't bought it yet.", false);

            switch (load.State)
            {
                case RoundHistoryLoadState.Loading:
                case RoundHistoryLoadState.NotLoaded:
                    // Loading already reflects a fetch under way, so only NotLoaded sets
                    // NeedsFetch.
                    return new RoundHistoryStatus(
                        RoundHistoryCase.Loading, "FETCHING ROUNDS…", string.Empty,
                        load.State == RoundHistoryLoadState.NotLoaded);
                case RoundHistoryLoadState.Failed:
                    if (load.ErrorCode == "unreachable")
                        return new RoundHistoryStatus(
                            RoundHistoryCase.Unreachable, "CAN'T REACH THE CLOUD",
                            "Try REFRESH in a moment.", false);
                    // A rate-limit code gets fixed wording; any other failure shows the server's
                    // message trimmed, or a fallback when that is blank.
                    var detail = load.ErrorCode == "too_many_requests"
                        ? "The cloud is busy. Try again in a minute."
                        : string.IsNullOrWhiteSpace(load.ErrorMessage)
                            ? "Try REFRESH in a moment."
                            : load.ErrorMessage.Trim();
                    return new RoundHistoryStatus(
                        RoundHistoryCase.Failed, "COULDN'T FETCH ROUNDS", detail, false);
            }

            // Only a Loaded state reaches here; zero rounds means none survived BuildRows.
            if (load.Rounds.Count == 0)
                return new RoundHistoryStatus(
                    RoundHistoryCase.NoRounds, "NO ROUNDS KEPT YET",
                    "Play a round on a course while signed in: when it ends, it is kept here.",
                    false);
            return new RoundHistoryStatus(RoundHistoryCase.Rows, string.Empty, string.Empty, false);
        }

        /// <summary>
        /// Prefers the seat's name, then the account name, then the profile name; null when all are
        /// blank, which Named and NamedInSentence turn into "This player" or "this player".
        /// </summary>
        private static string Display(PlayerProfile player, string displayName = null)
        {
            if (!string.IsNullOrWhiteSpace(displayName)) return displayName.Trim();
            if (!string.IsNullOrWhiteSpace(player.accountName)) return player.accountName.Trim();
            if (!string.IsNullOrWhiteSpace(player.name)) return player.name.Trim();
            return null;
        }
    }
}

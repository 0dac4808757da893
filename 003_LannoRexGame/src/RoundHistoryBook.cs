using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Read-only snapshot of what the round-history screen shows for one player. It is built only
    /// through For, so the text fields are never null.
    /// </summary>
    public sealed class RoundHistoryView
    {
        /// <summary>
        /// Shared empty list, so views without a table never hand out null Rounds.
        /// </summary>
        private static readonly IReadOnlyList<RoundSummary> s_none = new RoundSummary[0];
        public RoundHistoryStatus Status { get; }
        public RoundHistoryLoad Load { get; }
        public bool ShowsTable => Status.ShowsTable;
        public bool NeedsFetch => Status.NeedsFetch;
        public IReadOnlyList<RoundSummary> Rounds { get; }
        public int SelectedRow { get; }
        public string Note { get; }
        public string Legend { get; }
        public string Footnote { get; }
        public bool ShowsCounts { get; }
        public bool ShowsMore { get; }

        private RoundHistoryView(RoundHistoryStatus status, RoundHistoryLoad load,
            IReadOnlyList<RoundSummary> rounds, int selectedRow, string note, string legend,
            string footnote, bool showsCounts, bool showsMore)
        {
            Status = status;
            Load = load;
            Rounds = rounds;
            SelectedRow = selectedRow;
            Note = note ?? string.Empty;
            Legend = legend ?? string.Empty;
            Footnote = footnote ?? string.Empty;
            ShowsCounts = showsCounts;
            ShowsMore = showsMore;
        }

        public static RoundHistoryView For(PlayerProfile player, bool signedIn, PlanTier plan,
            string displayName, RoundHistoryLoad load, string selectedRoundId = null,
            TimeZoneInfo zone = null)
        {
            // A null load is treated as NotLoaded, so the status and text helpers always receive a
            // value.
            load = load ?? RoundHistoryLoad.NotLoaded;
            RoundHistoryStatus status = RoundHistoryStatus.For(player, signedIn, plan,
                load, displayName);
            string accountName = AccountName(player, displayName);
            // The handicap note only belongs with a table or an empty-history result. Every other
            // status gets an empty note.
            string note = status.Case == RoundHistoryCase.Rows
                || status.Case == RoundHistoryCase.NoRounds
                    ? RoundHistoryText.HandicapNote(load, accountName)
                    : string.Empty;
            // Without a table there are no rows, no selection (-1), no legend or footnote, and no
            // counts or "more" link.
            if (!status.ShowsTable)
                return new RoundHistoryView(status, load, s_none, -1, note,
                    string.Empty, string.Empty, false, false);

            IReadOnlyList<RoundSummary> rounds = load.Rounds;
            // An id that is missing or not found gives -1, which switches the footnote to the
            // account-wide default.
            int index = IndexOf(rounds, selectedRoundId);
            string footnote = index >= 0
                ? RoundHistoryText.Footnote(rounds[index], zone)
                : RoundHistoryText.DefaultFootnote(accountName, load.Limit);
            return new RoundHistoryView(status, load, rounds, index, note,
                RoundHistoryText.LegendFor(load), footnote,
                RoundHistoryText.ShowsCounts(rounds), RoundHistoryText.ShowMore(load));
        }

        /// <summary>
        /// Finds the first row whose id matches ordinally, so case matters. Null rows are skipped.
        /// A null list or an empty id gives -1.
        /// </summary>
        public static int IndexOf(IReadOnlyList<RoundSummary> rounds, string roundId)
        {
            if (rounds == null || string.IsNullOrEmpty(roundId))
                return -1;
            for (int i = 0; i < rounds.Count; i++)
                if (rounds[i] != null && string.Equals(rounds[i].id, roundId,
                        StringComparison.Ordinal))
                    return i;
            return -1;
        }

        /// <summary>
        /// Order of preference is the passed display name, then the profile's account name, then
        /// its name, each trimmed. If all are blank the result is null.
        /// </summary>
        private static string AccountName(PlayerProfile player, string displayName)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName.Trim();
            if (player != null && !string.IsNullOrWhiteSpace(player.accountName))
                return player.accountName.Trim();
            return player == null || string.IsNullOrWhiteSpace(player.name)
                ? null
                : player.name.Trim();
        }
    }

    // Host-side state for "my rounds": keeps each loaded history next to the
    // seat it was fetched for. Owns no UI: the host decides when to render.
    // Keyed by whatever seat reference the host uses.
    public sealed class RoundHistoryBook<TSeat> where TSeat : class
    {
        private readonly Dictionary<TSeat, RoundHistoryLoad> _loads =
            new Dictionary<TSeat, RoundHistoryLoad>();

        // Who a request is in flight for, and the limit it asked with.
        public TSeat Asking { get; private set; }
        public int AskingLimit { get; private set; }
        public bool Busy => Asking != null;

        // What has been loaded for this seat so far; NotLoaded when nothing
        // was asked for it.
        public RoundHistoryLoad LoadFor(TSeat seat)
        {
            RoundHistoryLoad load;
            return seat != null && _loads.TryGetValue(seat, out load)
                ? load
                : RoundHistoryLoad.NotLoaded;
        }

        /// <summary>
        /// Only one request may be in flight. A second Begin while busy returns false and changes
        /// nothing. The limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200.
        /// </summary>
        public bool Begin(TSeat seat, int limit)
        {
            if (seat == null || Busy)
                return false;
            limit = Math.Max(1, Math.Min(200, limit));
            Asking = seat;
            AskingLimit = limit;
            // The seat shows a loading state right away, replacing anything it held before.
            _loads[seat] = RoundHistoryLoad.Loading(limit);
            return true;
        }

        // The limit to ask when this seat asks again: what it already holds
        // (at least the default), or the default asked fresh.
        public int ReloadLimit(TSeat seat)
        {
            RoundHistoryLoad load = LoadFor(seat);
            // With nothing loaded the answer is 50. A held limit of 120 stays 120, while one of 20
            // is raised to 50.
            return load.State == RoundHistoryLoadState.NotLoaded
                ? 50
                : Math.Max(50, load.Limit);
        }

        // Resolve the request in flight; returns what became of the answer.
        // `stillSignedIn` is the host's question — an answer that lands after
        // the host isn't holding those credentials is dropped, and so is one
        // whose seat is no longer the one showing.
        public RoundHistoryAnswer Finish(TSeat showing, bool stillSignedIn,
            CloudValue<RoundHistory> answer)
        {
            // The in-flight slot is cleared before any check, so every path out of Finish leaves
            // the book free for the next Begin.
            TSeat asking = Asking;
            int limit = AskingLimit;
            Asking = null;
            AskingLimit = 0;
            if (asking == null)
                return RoundHistoryAnswer.None;

            string code = answer.Result.Code ?? string.Empty;
            // A lost sign-in discards the seat's load whichever seat is showing.
            if (!answer.Ok && (code == "not_signed_in"
                || code == "token_expired"))
            {
                _loads.Remove(asking);
                return RoundHistoryAnswer.SignInEnded;
            }

            // Dropped answers also remove the loading entry, so the seat falls back to NotLoaded.
            if (!stillSignedIn || showing == null || !asking.Equals(showing))
            {
                _loads.Remove(asking);
                return RoundHistoryAnswer.Dropped;
            }

            _loads[asking] = answer.Ok
                ? RoundHistoryLoad.Loaded(answer.Value, limit)
                : RoundHistoryLoad.Failed(code, answer.Result.Message, limit);
            return RoundHistoryAnswer.Stored;
        }

        // Forget what was loaded for a seat. The seat a request is in flight
        // for is left for Finish to settle.
        public void Forget(TSeat seat)
        {
            // Forgetting the asking seat would lose its loading state while Finish still expects
            // to settle it.
            if (seat != null && !seat.Equals(Asking))
                _loads.Remove(seat);
        }

        // Forget a request that will never be answered, together with the
        // loading state held for its seat.
        public void Abandon()
        {
            if (Asking != null)
                _loads.Remove(Asking);
            Asking = null;
            AskingLimit = 0;
        }

        // Settle every load: credentials changed underneath the book, and what
        // loaded before may belong to someone who is no longer at the keyboard.
        // An in-flight request keeps its loading state until Finish settles it.
        public void Clear()
        {
            // Everything is wiped, then the in-flight seat's loading entry is put back with its
            // original limit.
            _loads.Clear();
            if (Asking != null)
                _loads[Asking] = RoundHistoryLoad.Loading(AskingLimit);
        }
    }
}

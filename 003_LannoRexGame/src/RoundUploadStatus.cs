using System;
using System.Collections.Generic;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>
    /// What became of one player's uploads at the end of a signed-in round: its state, a message saying why it
    /// wasn't ranked, the entry it made and the awards it earned.
    /// </summary>
    public sealed class RoundUploadStatus
    {
        public int player;
        public RoundUploadState state;
        public string message = string.Empty;
        public EntryReceipt entry;
        public List<AwardSummary> awards = new List<AwardSummary>();

        /// <summary>
        /// Records a finished save - a ranked round is Entered, any other is Recorded with the reason it wasn't ranked.
        /// </summary>
        public void Take(RoundReceipt receipt)
        {
            if (receipt == null) return;
            state = receipt.ranked ? RoundUploadState.Saved : RoundUploadState.SavedNotCounting;
            // A ranked round always clears the message; an unranked one with no reason given gets
            // an empty message, not null.
            message = receipt.ranked ? string.Empty : receipt.notRankedReason ?? string.Empty;
            entry = receipt.entry;
            // A copy of the list, so later edits to the receipt don't show up here; null awards
            // are dropped and an empty list is used when none came back.
            awards = receipt.awards != null ? new List<AwardSummary>(receipt.awards) : new List<AwardSummary>();
            awards.RemoveAll(award => award == null);
        }

        /// <summary>
        /// Records a save whose round was kept but not entered: the entry is dropped and the message says why.
        /// </summary>
        public void TakeKeptNotEntered(RoundReceipt receipt, string refusal)
        {
            Take(receipt);
            // Take is run first for the state and awards; the entry and message it set are then
            // overwritten.
            entry = null;
            message = KeptNotEntered(refusal);
        }

        public static string KeptNotEntered(string refusal)
            => !string.IsNullOrWhiteSpace(refusal)
                ? "The round is kept but not entered: " + refusal.Trim()
                : "The round is kept but not entered.";
    }
}

using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Game {
    /// <summary>A roster line of one player, as saved.</summary>
    public sealed class SavedRoundPlayer {
        public bool computer;
        public string name = string.Empty;
        public string localId = string.Empty;
        // The account the player's signed in as: the round's claim on their profile when it syncs, and which local
        // profile should get it back when the account is signed in here on their own with the round on their disk. Written alongside
        // the profile's own link, its try read back even with the profile gone, so the round's side shows again after its bookkeeping.
        public string accountId = string.Empty;
        /// <summary>
        /// Stored by name instead of number, so reordering the enum does not change what saved
        /// rounds read back.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet tees = TeeSet.Middle;
    }

    /// <summary>One hole of a saved round: everything <see cref="PlayerRound.Hole"/>/<see cref="PlayerRound.Ending"/>/<see cref="PlayerRound.Mulligan"/>/<see cref="PlayerRound.AutoPutt"/>/<see cref="PlayerRound.FairwayDrop"/>
    /// hold, in one list per player per field, indexed by player.</summary>
    public sealed class SavedRoundHole {
        public int hole;
        /// <summary>
        /// Every list here is indexed by player, so all of them keep the roster's order and length.
        /// </summary>
        public List<int> strokes = new List<int>();
        public List<int> tees = new List<int>();
        public List<int> shotsUsed = new List<int>();
        public List<int> endings = new List<int>();
        public List<int> mulligans = new List<int>();
        public List<int> autoPutts = new List<int>();
        public List<int> fairwayDrops = new List<int>();
    }

    /// <summary>One pink-ball side bet a round has carried to date — a settled one has left the scene, so each row here is a round
    /// the group is still owed a point for. <see cref="player"/> is the ball's index (-1 for a bet that isn't one golfer's, which are the
    /// only kind made today); the rest come from the recorded <see cref="SideGameEvent"/>.</summary>
    public sealed class SavedSideGame {
        [JsonConverter(typeof(StringEnumConverter))]
        public SideGame game;
        public int hole;
        public double meters;
        public bool holed;
        /// <summary>
        /// Defaults to -1, so a row missing this field reads as a bet that is not tied to one
        /// golfer.
        /// </summary>
        public int player = -1;
    }
}

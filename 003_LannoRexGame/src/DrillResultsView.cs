using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>A row of a leaderboard: a player's name and what they score.</summary>
    public sealed class DrillScoreRow
    {
        public string Name;
        public string Points;
        public bool Current;
        /// <summary>The place the row stands at ("1ST", "2ND", ...); null when the drill does
        /// not rank.</summary>
        public string Place;

        /// <summary>A sentence shown under the row; null when there is nothing to say.</summary>
        public string Feedback;
    }

    /// <summary>One station's scores across the drill — a row on the stations board.</summary>
    public sealed class DrillStationRow
    {
        public string Label;
        /// <summary>
        /// One entry per player, in the same order as the results view's PlayerNames.
        /// </summary>
        public string[] Best;
    }

    /// <summary>What the game overlay's drill card says.</summary>
    public sealed class DrillHudView
    {
        public string Title;
        public string Station;
        public string Last;
        public string Hint;
        /// <summary>
        /// Starts empty, never null, so the HUD can enumerate it without a check.
        /// </summary>
        public List<DrillScoreRow> Scores = new List<DrillScoreRow>();
    }

    /// <summary>
    /// What the drill's results screen says: the ranking, the stations board, a summary and
    /// the distances entry.
    /// </summary>
    public sealed class DrillResultsView
    {
        public string Title;
        public string Subtitle;
        /// <summary>The ranked rows.</summary>
        public List<DrillScoreRow> Ranking = new List<DrillScoreRow>();
        /// <summary>The stations board's player columns.</summary>
        public string[] PlayerNames = new string[0];
        /// <summary>The stations board's rows.</summary>
        public List<DrillStationRow> Stations = new List<DrillStationRow>();
        public string Summary;
        public string[] ChartColumns;
        public bool OffersDistances;
        /// <summary>Whether the distances entry can be kept.</summary>
        public bool CanSaveDistances;
        /// <summary>The distances control's hint.</summary>
        public string DistancesHint = string.Empty;
    }
}

/*
 * Builds fixed sample views for the drill pages: a HUD view partway through a drill, the same HUD
 * once the drill is over, and a full results view with ranking, summary and a nine-station table.
 * The end-of-drill HUD starts from a freshly built mid-drill view and overwrites its fields, so
 * the two never share row objects. Every value is a literal, so each call returns the same
 * content.
 */
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The drill pages, filled with sample drill data so a screenshot has
    /// readable numbers in it rather than empty labels.
    /// </summary>
    public static class DrillReview
    {
        public const string SkillsCourse = "skills-course";
        public const string Hud = "drill-hud";
        public const string Results = "drill-results";

        /// <summary>
        /// Holds the same three strings as the constants above, in the same order, so a new page
        /// has to be added in both places.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = new[]
        {
            "skills-course", "drill-hud", "drill-results",
        };

        /// <summary>
        /// ResultsFixture hands out a clone of this array, so a caller that edits a view's
        /// PlayerNames leaves later fixtures unchanged.
        /// </summary>
        private static readonly string[] s_names = { "ALEX", "MIA", "LEO" };

        public static DrillHudView HudFixture() => new DrillHudView
        {
            Title = "APPROACH CHALLENGE",
            Station = "STATION 6 OF 9   ·   170 YD   ·   PLAYER 2   ·   BALL 2 OF 2",
            Scores = new List<DrillScoreRow>
            {
                Row("ALEX", "412 PTS", current: false),
                Row("MIA", "455 PTS", current: true),
                Row("LEO", "380 PTS", current: false),
            },
            Last = "14 FT FROM THE PIN   ·   72 PTS",
            Hint = DrillHudText.NextStationHint,
        };

        public static DrillHudView HudFixtureOver()
        {
            // A new HudFixture on each call, so the edits below touch only this view; Scores index
            // 0, 1, 2 are ALEX, MIA, LEO.
            var view = HudFixture();
            view.Station = "STATION 9 OF 9   ·   120 YD";
            view.Scores[0].Points = "702 PTS";
            view.Scores[1].Points = "745 PTS";
            view.Scores[1].Current = false;
            view.Scores[2].Points = "660 PTS";
            view.Last = "HOLED   ·   100 PTS";
            view.Hint = string.Empty;
            return view;
        }

        public static DrillResultsView ResultsFixture()
        {
            var view = new DrillResultsView
            {
                Title = "APPROACH CHALLENGE",
                Subtitle = DrillHudText.Subtitle("Practice Ground", 9, 2, 3),
                PlayerNames = (string[])s_names.Clone(),
            };

            view.Ranking.Add(new DrillScoreRow
            {
                Place = "1", Name = "MIA", Points = "745 PTS", Current = true,
                Feedback = "Average 16 FT from the pin   ·   1 holed",
            });
            view.Ranking.Add(new DrillScoreRow
            {
                Place = "2", Name = "ALEX", Points = "702 PTS", Current = false,
                Feedback = "Average 19 FT from the pin   ·   1 holed",
            });
            view.Ranking.Add(new DrillScoreRow
            {
                Place = "3", Name = "LEO", Points = "660 PTS", Current = false,
                Feedback = "Average 22 FT from the pin   ·   nearest 3.2 FT",
            });

            // One station of each length, so the page shows what a course drill
            // gives for its diagram - not what a range drill gives.
            var lengths = new[] { 60, 90, 110, 130, 150, 170, 185, 200, 120 };
            // Indexed [player][station], with players in the order of s_names, not the ranking
            // order. Each inner array needs one entry per length, or the loop below throws.
            var best = new[] { new[] { "94", "100", "88", "80", "72", "65", "61", "55", "87" },
                               new[] { "90", "96", "92", "84", "100", "78", "70", "52", "83" },
                               new[] { "96", "88", "80", "74", "66", "60", "58", "50", "88" } };
            // For i = 0 the label is "1   60 YD" and Best is 94, 90, 96, taking column i from each
            // player.
            for (var i = 0; i < lengths.Length; i++)
                view.Stations.Add(new DrillStationRow
                {
                    Label = $"{i + 1}   {lengths[i]} YD",
                    Best = new[] { best[0][i], best[1][i], best[2][i] },
                });

            // Runs after the ranking is filled, because the summary is made from those rows.
            view.Summary = DrillHudText.Summary(view.Ranking);
            return view;
        }

        /// <summary>
        /// Place and Feedback are set to empty strings rather than left null.
        /// </summary>
        private static DrillScoreRow Row(string name, string points, bool current) => new DrillScoreRow
        {
            Name = name, Points = points, Current = current, Place = string.Empty, Feedback = string.Empty,
        };
    }
}

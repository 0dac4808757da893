using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    public static partial class RoundHistoryReview
    {
        /// <summary>The monitors the fixture rounds were played on, in turn.</summary>
        static readonly string[] s_monitors = { "Mevo+", "Approach R10", "Open Connect" };

        /// <summary>
        /// The fixture history: this many rounds, newest first, a day and a half apart from
        /// <see cref="LatestUtc"/>, going round the courses and partners above. Every fourth round
        /// did not count; eighteen holes alternate with nine; the index is worked out from the
        /// counted rounds as the cloud would.
        /// </summary>
        public static RoundHistory History(int count)
        {
            var history = new RoundHistory();
            var differentials = new List<RoundDifferential>();
            for (int i = 0; i < count; i++)
            {
                int holes = i % 3 == 2 ? 9 : 18;
                int par = holes == 18 ? 72 : 36;
                // Scores wander from 2 under to 12 over for eighteen, half that for nine.
                int over = (i * 7 % 15 - 2) * holes / 18;
                bool ranked = i % 4 != 3;
                var round = new RoundSummary
                {
                    id = "review-round-" + i,
                    courseName = s_courses[i % s_courses.Length],
                    monitorName = s_monitors[i % s_monitors.Length],
                    holesPlayed = holes,
                    totalStrokes = par + over,
                    toPar = over,
                    ranked = ranked,
                    watchable = i % 2 == 0,
                    partners = new List<string>(s_partners[i % s_partners.Length]),
                    finishedUtc = LatestUtc.AddHours(-36 * i),
                    notRankedReason = ranked ? string.Empty : "Played with mulligans.",
                    unevenLies = i % 5 == 1,
                };
                if (ranked)
                {
                    round.differential = Math.Round(HandicapIndex.Differential(round.totalStrokes, par, holes), 1);
                    differentials.Add(new RoundDifferential(round.differential.Value, round.finishedUtc));
                    history.rankedRounds++;
                }
                history.rounds.Add(round);
            }
            history.handicapIndex = HandicapIndex.Compute(differentials);
            return history;
        }
    }
}

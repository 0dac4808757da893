using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// Where a round's handicap strokes land: each player's course handicap allocated to the
    /// course's holes by stroke index (their hardest on the lowest index, counting back if the
    /// handicap is higher than the round is long).
    /// </summary>
    public sealed class RoundHandicaps
    {
        private readonly int[] _strokeIndex;      // per course hole
        private readonly int[] _courseHandicaps;
        private readonly int[][] _received;       // per player, per course hole

        // Two players only: each player's strokes off the lower handicap, as a match receives
        // them. Null otherwise.
        private readonly int[][] _matchReceived;

        // Each player's strokes off their stroke-play handicap, where the round's format
        // changed them. Null when the two agree.
        private int[][] _fullReceived;

        // Each player's handicap as given, clamped.
        private double[] _playedOff = new double[0];

        public RoundHandicaps(IReadOnlyList<int> strokeIndex, RoundHoles holes, IReadOnlyList<int> courseHandicaps)
        {
            if (strokeIndex == null) throw new ArgumentNullException("strokeIndex");
            if (courseHandicaps == null) throw new ArgumentNullException("courseHandicaps");
            var n = strokeIndex.Count;
            _strokeIndex = new int[n];
            for (var i = 0; i < n; i++) _strokeIndex[i] = strokeIndex[i];
            // The hole range is re-based on the number of holes this course has, so stroke indices
            // and the range cover the same holes.
            Holes = holes.CourseHoles == n ? holes : holes.On(n);

            // Hardest hole first. Ties keep course order, which is what
            // courses without surveyed indices get.
            var rank = new int[n];
            var order = new List<int>();
            for (var c = Holes.First; c <= Holes.Last && c < n; c++) order.Add(c);
            // Only holes in the range played are ranked. Holes outside it keep rank 0 in the array
            // passed to Allocate.
            order.Sort((a, b) => _strokeIndex[a] != _strokeIndex[b]
                ? _strokeIndex[a].CompareTo(_strokeIndex[b])
                : a.CompareTo(b));
            for (var i = 0; i < order.Count; i++) rank[order[i]] = i + 1;

            var played = order.Count;
            _courseHandicaps = new int[courseHandicaps.Count];
            _received = new int[courseHandicaps.Count][];
            for (var p = 0; p < courseHandicaps.Count; p++)
            {
                _courseHandicaps[p] = courseHandicaps[p];
                _received[p] = Allocate(courseHandicaps[p], rank, played);
            }

            // Match strokes come off the lower handicap. With handicaps 12 and 8, the players
            // receive 4 and 0.
            if (courseHandicaps.Count == 2)
            {
                var low = Math.Min(courseHandicaps[0], courseHandicaps[1]);
                _matchReceived = new[] { Allocate(courseHandicaps[0] - low, rank, played), Allocate(courseHandicaps[1] - low, rank, played) };
            }
        }

        /// <summary>
        /// The handicap strokes of a stroke-play round over <paramref name="holes"/> of
        /// <paramref name="course"/>, one handicap per player.
        /// </summary>
        public static RoundHandicaps For(CourseSpec course, RoundHoles holes, IReadOnlyList<double> handicaps)
        {
            return For(course, holes, handicaps, RoundFormat.StrokePlay, null, TeamPlay.Match);
        }

        public static RoundHandicaps For(CourseSpec course, RoundHoles holes, IReadOnlyList<double> handicaps,
            RoundFormat format, TeamSides sides, TeamPlay play)
        {
            if (course == null) throw new ArgumentNullException("course");
            if (handicaps == null) throw new ArgumentNullException("handicaps");
            var index = StrokeIndex.Of(course);
            var span = holes.CourseHoles == index.Length ? holes : holes.On(index.Length);
            // The format may change the handicap strokes, for instance a team allowance.
            // Stroke-play strokes are kept apart below for FullReceivedOn.
            var whole = TeamScoring.HandicapStrokes(format, play, sides, handicaps, span.Count);
            var result = new RoundHandicaps(index, span, whole);
            result._playedOff = new double[handicaps.Count];
            for (var p = 0; p < handicaps.Count; p++) result._playedOff[p] = NetScoring.Clamp(handicaps[p]);
            // Keep the stroke-play allocation as well, where it differs from the format's.
            var full = TeamScoring.HandicapStrokes(RoundFormat.StrokePlay, play, null, handicaps, span.Count);
            var read = true;
            // When the two agree, _fullReceived stays null and FullReceivedOn falls back to
            // _received.
            for (var h = 0; h < full.Length && read; h++) read = full[h] == whole[h];
            if (!read) result._fullReceived = new RoundHandicaps(index, span, full)._received;
            return result;
        }

        /// <summary>The strokes received on a hole off the player's stroke-play handicap, or
        /// <c>0</c> off the range.</summary>
        public int FullReceivedOn(int player, int hole)
        {
            var full = _fullReceived ?? _received;
            return player < 0 || player >= full.Length || hole < 0 || hole >= _strokeIndex.Length
                ? 0 : full[player][hole];
        }

        /// <summary>Each player's handicap as given, clamped.</summary>
        public IReadOnlyList<double> HandicapsPlayedOff { get { return _playedOff; } }

        /// <summary>The hole range the play used, course numbered.</summary>
        public RoundHoles Holes { get; private set; }
        public int PlayerCount { get { return _courseHandicaps.Length; } }
        public int HoleCount { get { return _strokeIndex.Length; } }
        public int CourseHandicapOf(int player) { return player >= 0 && player < _courseHandicaps.Length ? _courseHandicaps[player] : 0; }
        public int StrokeIndexOf(int hole) { return hole >= 0 && hole < _strokeIndex.Length ? _strokeIndex[hole] : 0; }

        /// <summary>The strokes the player receives on this hole.</summary>
        public int ReceivedOn(int player, int hole)
        {
            return player < 0 || player >= _received.Length || hole < 0 || hole >= _strokeIndex.Length
                ? 0 : _received[player][hole];
        }

        // The strokes a player receives on a hole in a two-player match, off the lower handicap.
        public int MatchReceivedOn(int player, int hole)
        {
            return _matchReceived == null || player < 0 || player >= 2 || hole < 0 || hole >= _strokeIndex.Length
                ? 0 : _matchReceived[player][hole];
        }

        /// <summary>Each player's handicap less the lower one's — the strokes a match is played on.</summary>
        public int MatchStrokesOf(int player)
        {
            // This works from the course handicaps given to the constructor, which For derives
            // after the format has adjusted them.
            return _matchReceived == null || player < 0 || player > 1 ? 0
                : Math.Max(0, _courseHandicaps[player] - Math.Min(_courseHandicaps[0], _courseHandicaps[1]));
        }

        private static int[] Allocate(int courseHandicap, int[] rank, int played)
        {
            var received = new int[rank.Length];
            for (var h = 0; h < rank.Length; h++)
                received[h] = NetScoring.StrokesOn(courseHandicap, rank[h], played);
            return received;
        }
    }
}

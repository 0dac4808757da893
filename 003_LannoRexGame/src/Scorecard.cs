using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// A round's scoring, for one player or up to four. Handicaps turn strokes into net.
    /// </summary>
    public sealed class Scorecard
    {
        /// <summary>
        /// Sized to the whole course, indexed by course hole. The round's Holes pick out which of
        /// these count.
        /// </summary>
        readonly int[] _pars;
        readonly int[][] _strokes;
        readonly TeeSet?[][] _tees;
        readonly int[][] _shotsUsed;

        /// <summary>
        /// Defaults to playing every hole of the course.
        /// </summary>
        public Scorecard(CourseSpec course, int players = 1) : this(course, players, RoundHoles.All(course.holes.Count)) {}
        public RoundPins Pins { get; set; } = new RoundPins();

        public Scorecard(CourseSpec course, int players, RoundHoles holes)
        {
            _pars = new int[course.holes.Count];
            for (int i = 0; i < _pars.Length; i++) _pars[i] = course.holes[i].par;
            // Holes built for a different course length are re-fitted to this course's hole count.
            Holes = holes.CourseHoles == _pars.Length ? holes : holes.On(_pars.Length);
            // The player count is clamped to 1–4, so 0 or a negative number still gives one player
            // and 6 gives four.
            _strokes = new int[System.Math.Max(1, System.Math.Min(4, players))][];
            _tees = new TeeSet?[_strokes.Length][];
            _shotsUsed = new int[_strokes.Length][];
            for (int player = 0; player < _strokes.Length; player++)
            {
                _strokes[player] = new int[_pars.Length];
                _tees[player] = new TeeSet?[_pars.Length];
                _shotsUsed[player] = new int[_pars.Length];
            }
        }

        public int PlayerCount => _strokes.Length;
        public int HoleCount => _pars.Length;
        public RoundHoles Holes { get; }

        public int ParOf(int hole) => _pars[hole];
        /// <summary>Par over just the round's holes.</summary>
        public int ParOfHoles { get { int par = 0; for (int hole = Holes.First; hole <= Holes.Last && hole < _pars.Length; hole++) par += _pars[hole]; return par; } }

        // Player 1. Everything below with a player index is for two or more.
         public int StrokesOn(int hole) => StrokesOn(0, hole);
        public bool IsPlayed(int hole) => IsPlayed(0, hole);
        public void Record(int hole, int strokes) => Record(0, hole, strokes);
        public int HolesPlayed => HolesPlayedBy(0);
        public int TotalStrokes => TotalStrokesOf(0);
        public int ToPar => ToParOf(0);

        /// <summary>
        /// Holes outside the round, or unknown players, always read as 0 strokes, which also makes
        /// them unplayed.
        /// </summary>
        public int StrokesOn(int player, int hole) => Known(player, hole) ? _strokes[player][hole] : 0;
        public bool IsPlayed(int player, int hole) => StrokesOn(player, hole) > 0;

        /// <summary>
        /// Zero or negative strokes clear the hole. The tees and shots used go with it, so nothing
        /// stale outlives the score.
        /// </summary>
        public void Record(int player, int hole, int strokes)
        {
            if (!Known(player, hole)) return;
            _strokes[player][hole] = System.Math.Max(0, strokes);
            if (strokes <= 0) { _tees[player][hole] = null; _shotsUsed[player][hole] = 0; }
        }

        /// <summary>Strokes of real play that a recorded hole cost; 0 when unknown or unplayed.</summary>
        public void RecordShotsUsed(int player, int hole, int shots)
        {
            if (Known(player, hole)) _shotsUsed[player][hole] = System.Math.Max(0, shots);
        }

        public int ShotsUsedOn(int player, int hole) =>
            Known(player, hole) && IsPlayed(player, hole) ? _shotsUsed[player][hole] : 0;

        public int ShotsUsedBy(int player)
        {
            int total = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
                if (IsPlayed(player, hole)) total += _shotsUsed[player][hole];
            return total;
        }

        public void Record(int player, int hole, int strokes, TeeSet tees)
        {
            Record(player, hole, strokes);
            // Tees are kept only for a real score, so an unplayed hole never reports tees.
            if (Known(player, hole) && strokes > 0) _tees[player][hole] = tees;
        }

        /// <summary>The tees played on a hole; null until recorded.</summary>
        public TeeSet? TeesOn(int player, int hole) =>
            Known(player, hole) && IsPlayed(player, hole) ? _tees[player][hole] : null;

        /// <summary>Whether a player's recorded holes changed tees partway through.</summary>
        public bool ChangedTees(int player)
        {
            // Holes with no recorded tees are skipped, so gaps don't count as a change.
            TeeSet? first = null;
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
            {
                TeeSet? tees = TeesOn(player, hole);
                if (tees == null) continue;
                if (first != null && first != tees) return true;
                first = tees;
            }
            return false;
        }

        public int HolesPlayedBy(int player)
        {
            int total = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++) total += IsPlayed(player, hole) ? 1 : 0;
            return total;
        }

        public int TotalStrokesOf(int player)
        {
            int total = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++) total += StrokesOn(player, hole);
            return total;
        }

        /// <summary>
        /// Only played holes count, so a partial round is measured against the par of the holes
        /// actually played.
        /// </summary>
        public int ToParOf(int player)
        {
            int toPar = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
                if (IsPlayed(player, hole)) toPar += StrokesOn(player, hole) - _pars[hole];
            return toPar;
        }

        /// <summary>Null for a gross round.</summary>
        public RoundHandicaps Handicaps { get; set; }

        /// <summary>This round is scored and matched in net strokes.</summary>
        public bool IsNet => Handicaps != null;

        /// <summary>Strokes received on a hole (zero for gross rounds or unknown players/holes).</summary>
        public int ReceivedOn(int player, int hole) =>
            Handicaps == null || !Known(player, hole) ? 0 : Handicaps.ReceivedOn(player, hole);

        /// <summary>The strokes that stand for this hole in a net match.</summary>
        public int MatchReceivedOn(int player, int hole) =>
            Handicaps == null || !Known(player, hole) ? 0 : Handicaps.MatchReceivedOn(player, hole);

        /// <summary>
        /// Net can go below zero on a hole when received strokes exceed strokes taken. An unplayed
        /// hole gives 0.
        /// </summary>
        public int NetOn(int player, int hole) =>
            IsPlayed(player, hole) ? StrokesOn(player, hole) - ReceivedOn(player, hole) : 0;

        public int NetTotalOf(int player)
        {
            int total = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++) if (IsPlayed(player, hole)) total += NetOn(player, hole);
            return total;
        }

        public int NetToParOf(int player)
        {
            int toPar = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
                if (IsPlayed(player, hole)) toPar += NetOn(player, hole) - _pars[hole];
            return toPar;
        }

        /// <summary>The figure a match is decided on: net on a handicapped round, strokes otherwise.</summary>
        public int ScoreToParOf(int player) => IsNet ? NetToParOf(player) : ToParOf(player);

        bool Known(int player, int hole) =>
            player >= 0 && player < _strokes.Length && hole >= 0 && hole < _pars.Length && Holes.Contains(hole);

        /// <summary>Relative to par, for display: "E", "+1", "-2".</summary>
        public static string FormatToPar(int toPar) => toPar == 0 ? "E" : toPar > 0 ? "+" + toPar : toPar.ToString();

        public MulliganRule Mulligans { get; set; }
        public MaxScoreRule MaxScore { get; set; }
        public OutOfBoundsRule OutOfBounds { get; set; }

        /// <summary>Some house rule varies play, so the round says so on its card.</summary>
        public bool HasHouseRules => Mulligans != MulliganRule.Off || MaxScore != MaxScoreRule.Off
            || OutOfBounds != OutOfBoundsRule.StrokeAndDistance;

        /// <summary>The most strokes that count for a player on a hole (net when the round is
        /// handicapped); 0 for an unknown player or hole.</summary>
        public int MaxScoreOn(int player, int hole)
        {
            if (!Known(player, hole)) return 0;
            // The cap uses the full strokes received, not the match strokes.
            int full = Handicaps == null ? 0 : Handicaps.FullReceivedOn(player, hole);
            return HouseRules.MaxScore(MaxScore, _pars[hole], IsNet, full);
        }

        /// <summary>
        /// Null until some hole ends other than holed, so untouched cards carry no endings grid.
        /// </summary>
        HoleEnding[][] _endings;

        /// <summary>How a hole ended when it ended early; holed otherwise. Cards written before
        /// this held no endings, which is the same thing.</summary>
        public void RecordEnding(int player, int hole, HoleEnding ending)
        {
            if (!Known(player, hole)) return;
            if (_endings == null)
            {
                // Holed is the default, so recording it on a card with no grid changes nothing and
                // allocates nothing.
                if (ending == HoleEnding.Holed) return;
                _endings = Grid<HoleEnding>();
            }
            _endings[player][hole] = ending;
        }

        /// <summary>
        /// An unplayed hole reads as holed even if an ending was stored for it.
        /// </summary>
        public HoleEnding EndingOn(int player, int hole) =>
            _endings == null || !IsPlayed(player, hole) ? HoleEnding.Holed : _endings[player][hole];

        public bool PickedUpOn(int player, int hole) => EndingOn(player, hole) == HoleEnding.PickedUp;

        /// <summary>Which of two players conceded (0 or 1), -1 when neither.</summary>
        public int ConcededBy(int hole)
        {
            // Defined only for a two-player card with both scores in. Player 0 is checked first.
            if (PlayerCount != 2 || !IsPlayed(0, hole) || !IsPlayed(1, hole)) return -1;
            if (EndingOn(0, hole) == HoleEnding.Conceded) return 0;
            return EndingOn(1, hole) == HoleEnding.Conceded ? 1 : -1;
        }

        /// <summary>Whether this card carries any endings worth writing (false on old and untouched cards).</summary>
        public bool AnyNotHoled
        {
            get
            {
                for (int player = 0; player < PlayerCount; player++)
                    for (int hole = Holes.First; hole <= Holes.Last; hole++)
                        if (EndingOn(player, hole) != HoleEnding.Holed) return true;
                return false;
            }
        }

        int[][] _mulligans;

        /// <summary>Teed off again from the same place (house-ruled; not a shot, not stroke-and-distance).</summary>
        public void NoteMulligan(int player, int hole)
        {
            if (!Known(player, hole)) return;
            if (_mulligans == null) _mulligans = Grid<int>();
            _mulligans[player][hole]++;
        }

        /// <summary>How many times this player played the hole again from the tee.</summary>
        public int MulligansOn(int player, int hole) =>
            _mulligans == null || !Known(player, hole) ? 0 : _mulligans[player][hole];

        /// <summary>Restores a stored mulligan count. Recording zero on an untouched card keeps it free.</summary>
        public void RecordMulligans(int player, int hole, int count)
        {
            // Zero or less on a card with no mulligan grid is ignored, so the grid stays null.
            if (!Known(player, hole) || (count <= 0 && _mulligans == null)) return;
            if (_mulligans == null) _mulligans = Grid<int>();
            _mulligans[player][hole] = System.Math.Max(0, count);
        }

        /// <summary>Mulligans a player took on the holes of the same nine as a hole.</summary>
        public int MulligansInNineOf(int player, int hole)
        {
            if (_mulligans == null || player < 0 || player >= PlayerCount) return 0;
            // Only the round's holes are summed. Holes of that nine outside the round are skipped.
            int nine = HouseRules.NineOf(hole), total = 0;
            for (int h = Holes.First; h <= Holes.Last; h++)
                if (HouseRules.NineOf(h) == nine) total += _mulligans[player][h];
            return total;
        }

        /// <summary>A round's random seed for its automatic putts. Zero draws a fresh one on first use.</summary>
        public int AutoPuttSeed
        {
            get
            {
                // Zero means "not drawn yet", so a draw that happens to hash to 0 is replaced by
                // 1. Otherwise the seed would be redrawn on the next read.
                if (_autoPuttSeed == 0) { int draw = System.Guid.NewGuid().GetHashCode(); _autoPuttSeed = draw != 0 ? draw : 1; }
                return _autoPuttSeed;
            }
            set => _autoPuttSeed = value;
        }

        /// <summary>Putts rolled out automatically on a hole. Recording zero on an untouched card keeps it free.</summary>
        public void RecordAutoPutts(int player, int hole, int count)
        {
            if (!Known(player, hole) || (count <= 0 && _autoPutts == null)) return;
            if (_autoPutts == null) _autoPutts = Grid<int>();
            _autoPutts[player][hole] = System.Math.Max(0, count);
        }

        /// <summary>
        /// Unplayed holes read 0 whatever was stored.
        /// </summary>
        public int AutoPuttsOn(int player, int hole) =>
            _autoPutts == null || !IsPlayed(player, hole) ? 0 : _autoPutts[player][hole];

        /// <summary>Whether any putts were rolled out automatically on this player's card.</summary>
        public bool AutoPuttedBy(int player)
        {
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
                if (AutoPuttsOn(player, hole) > 0) return true;
            return false;
        }

        /// <summary>Times play was dropped onto the fairway under the fairway-drop house rule.</summary>
        public void RecordFairwayDrops(int player, int hole, int count)
        {
            if (!Known(player, hole) || (count <= 0 && _fairwayDrops == null)) return;
            if (_fairwayDrops == null) _fairwayDrops = Grid<int>();
            _fairwayDrops[player][hole] = System.Math.Max(0, count);
        }

        public int FairwayDropsOn(int player, int hole) =>
            _fairwayDrops == null || !IsPlayed(player, hole) ? 0 : _fairwayDrops[player][hole];

        int[][] _autoPutts;
        int _autoPuttSeed;
        int[][] _fairwayDrops;

        /// <summary>
        /// Each player gets a row covering every course hole, matching the other per-player arrays.
        /// </summary>
        T[][] Grid<T>()
        {
            var grid = new T[PlayerCount][];
            for (int player = 0; player < grid.Length; player++) grid[player] = new T[HoleCount];
            return grid;
        }

        /// <summary>Two opposing sides scoring together; null for individual rounds.</summary>
        public TeamSides Teams { get; set; }

        /// <summary>How the sides' scores are counted.</summary>
        public TeamPlay TeamPlay { get; set; }

        /// <summary>Whether the competition is sides rather than individuals.</summary>
        public bool HasSides => Teams != null && Teams.SideCount == 2;

        /// <summary>Running totals of the round's optional side games; created on first use.</summary>
        public SideGameCard SideGames => _sideGames ?? (_sideGames = new SideGameCard(HoleCount));
        SideGameCard _sideGames;

        /// <summary>A side's score on a hole, null when it has none.</summary>
        public int? SideScoreOn(int side, int hole)
        {
            // A hole outside the round, or a card without teams, has no side score.
            if (Teams == null || hole < 0 || hole >= _pars.Length || !Holes.Contains(hole)) return null;
            // Received strokes are passed only on a net round. Null makes the team score gross.
            return TeamScoring.TryScoreOn(Teams, side, hole, StrokesOn, IsNet ? (System.Func<int, int, int>)ReceivedOn : null, out int best) ? best : (int?)null;
        }

        public int SideHolesPlayed(int side)
        {
            int played = 0;
            // Holes where a side has no score are not counted as played.
            for (int hole = Holes.First; hole <= Holes.Last; hole++) played += SideScoreOn(side, hole) == null ? 0 : 1;
            return played;
        }

        public int SideTotalOf(int side)
        {
            int total = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++) total += SideScoreOn(side, hole) ?? 0;
            return total;
        }

        public int SideToParOf(int side)
        {
            int toPar = 0;
            for (int hole = Holes.First; hole <= Holes.Last; hole++)
                if (SideScoreOn(side, hole) is int score) toPar += score - _pars[hole];
            return toPar;
        }

        /// <summary>The sides' running match over the round's holes, or null without two sides.</summary>
        public MatchStatus SideMatch() =>
            !HasSides || Holes.Count <= 0 ? null : TeamScoring.Match(
            Teams, Holes.First, Holes.Count, StrokesOn, IsNet ? (System.Func<int, int, int>)ReceivedOn : null);
    }
}

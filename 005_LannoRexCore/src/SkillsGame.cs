/*
 * Runs a multi-player golf skills match. The constructor fixes the target distances and radii,
 * picks one rules object for the game kind and builds each player's order of target indices. Every
 * way of recording a shot goes through Place. Place checks the entry, takes the current player and
 * target, scores the miss with SkillsScoring.Points, stores the attempt and passes it to the rules
 * object. Turn order, shot counts, totals and rankings are all worked out again from the attempt
 * list each time they are read. The rules object can end the game early through IsDecided or
 * HasFinished. ToCsv and Feedback turn the recorded attempts into an export and a short readout.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>One real shot's result in a skills match.</summary>
    public sealed class SkillsAttempt
    {
        /// <summary>Shot Shaper only: the measured result against its target line.</summary>
        public ShapeEvaluation Shape { get; internal set; }

        /// <summary>
        /// Block Blast counters. SkillsGame itself only fills BlastHit and BlastCrushedIds; ToCsv
        /// writes these other Blast values out as they stand.
        /// </summary>
        public int BlastDestroyed { get; internal set; }
        public int BlastBombs { get; internal set; }
        public int BlastLevel { get; internal set; }
        public int BlastStars { get; internal set; }
        public string BlastSkill { get; internal set; }
        public string BlastBall { get; internal set; }
        public int BlastPowerups { get; internal set; }
        public int BlastCrushed { get; internal set; }
        public IReadOnlyList<int> BlastCrushedIds { get; internal set; }

        /// <summary>Block Blast only; -1 when no hit was recorded.</summary>
        public int BlastHit { get; internal set; } = -1;

        /// <summary>
        /// Defaults to empty, so the quoted CSV outcome column reads "" when nothing sets it.
        /// </summary>
        public string Outcome { get; internal set; } = "";

        /// <summary>Battleship only — the player's display cell, or -1.</summary>
        public int Cell { get; internal set; } = -1;

        /// <summary>
        /// Zero-based player index; ToCsv writes it plus one.
        /// </summary>
        public int Player { get; internal set; }
        public int TargetIndex { get; internal set; }
        public double TargetDistanceMeters { get; internal set; }
        public double MissMeters { get; internal set; }
        /// <summary>
        /// Set by SkillsScoring.Points in Place, then overwritten and clamped to 0..100 by Award
        /// for awarded shots; TotalPoints adds BonusPoints on top.
        /// </summary>
        public int Points { get; internal set; }
        public int BonusPoints { get; internal set; }
        /// <summary>Consecutive scoring shots for Inflatable Targets; 0 for other modes.</summary>
        public int Streak { get; internal set; }
        /// <summary>Signed directional miss in the shot's own carry-aimed frame, meters.
        /// Positive long / right of the actual line. Unavailable for legacy awards.</summary>
        public double? LongErrorMeters { get; internal set; }
        /// <summary>
        /// Null for Record and RecordBlast. For RecordShape it holds the raw rightMeters, whose
        /// absolute value is also the miss.
        /// </summary>
        public double? RightErrorMeters { get; internal set; }
        public string Source { get; internal set; }
        public string ClubCode { get; internal set; }
        /// <summary>
        /// Not written by SkillsGame; only exported in the progress column.
        /// </summary>
        public int Progress { get; internal set; }
    }

    /// <summary>
    /// Holds every attempt of one match and derives all turn and score state from that list plus an
    /// optional per-kind rules object.
    /// </summary>
    public sealed class SkillsGame
    {
        /// <summary>
        /// Used for any target whose supplied radius is missing, zero, negative, NaN or infinite.
        /// </summary>
        public const double DefaultGreenRadiusMeters = 9.0;
        private readonly double[] _targets;
        private readonly double[] _radii;
        private readonly int[] _sequence;     // shotsPerPlayer entries → target indices
        private readonly ISkillsRules _rules;
        /// <summary>
        /// The only per-shot state. ShotsTaken, CurrentPlayer and TotalPoints all rescan it, so
        /// attempts must be added only through Place.
        /// </summary>
        private readonly List<SkillsAttempt> _attempts = new List<SkillsAttempt>();

        public SkillsGame(SkillsGameKind kind, int players, IReadOnlyList<double> targetDistancesMeters,
                          int shotsPerTarget, IReadOnlyList<double> targetRadiiMeters = null, int seed = 0,
                          int shotsPerTurn = 1, IReadOnlyList<BlastSkill> blastSkills = null,
                          int blastLevel = 0)
        {
            // At least one distance is required even for kinds that use only the first one.
            if (targetDistancesMeters == null || targetDistancesMeters.Count == 0)
                throw new ArgumentException("A skills game needs a target.", nameof(targetDistancesMeters));
            Kind = kind;
            PlayerCount = Math.Max(1, players);
            // Block Blast ignores the caller's shot count and always uses 50 shots per target.
            ShotsPerTarget = kind == SkillsGameKind.BlockBlast ? 50 : Math.Max(1, shotsPerTarget);
            // Clamped to 1..20, so a zero or negative value still gives one shot per turn.
            ShotsPerTurn = Math.Max(1, Math.Min(20, shotsPerTurn));
            // Block Blast keeps only the first distance; other kinds keep every distance supplied.
            _targets = new double[kind == SkillsGameKind.BlockBlast ? 1 : targetDistancesMeters.Count];
            _radii = new double[_targets.Length];
            for (int i = 0; i < _targets.Length; i++)
            {
                _targets[i] = targetDistancesMeters[i];
                // A radius list that is shorter than the distance list leaves the later targets at
                // r = 0, which then falls back to the default. For example, radii {5} with three
                // distances gives {5, 9, 9}.
                double r = targetRadiiMeters != null && i < targetRadiiMeters.Count
                           ? targetRadiiMeters[i] : 0;
                _radii[i] = r > 0 && !double.IsNaN(r) && !double.IsInfinity(r)
                            ? r : DefaultGreenRadiusMeters;
            }
            // Kinds without a case leave _rules and every rule property null, so they are scored
            // only by SkillsScoring. Single-target rules read _radii[0] or _targets[0].
            switch (kind)
            {
                case SkillsGameKind.BlockBlast: Blast = new BlockBlastRules(PlayerCount, blastSkills, blastLevel); _rules = Blast; break;
                case SkillsGameKind.ShotShaper: Shape = new ShotShapeRules(PlayerCount); _rules = Shape; break;
                case SkillsGameKind.Ladder: Ladder = new LadderRules(PlayerCount, _targets.Length); _rules = Ladder; break;
                case SkillsGameKind.CashGame: Clock = new ClockRules(PlayerCount, _radii); _rules = Clock; break;
                case SkillsGameKind.SkeeBall: Rings = RingBoard.SkeeBall; _rules = new SkeeBallRules(PlayerCount, Rings, _radii[0]); break;
                case SkillsGameKind.Darts: Darts = new DartsRules(PlayerCount, _radii[0]); _rules = Darts; break;
                case SkillsGameKind.Battleship: Battleship = new BattleshipBoard(PlayerCount, seed, _targets[0]); _rules = Battleship; break;
            }
            // Must run after Kind, _targets and ShotsPerTarget are set, because ShotsPerPlayer
            // reads all three. With three targets and two shots each this gives [0,0,1,1,2,2]. For
            // CashGame the length doubles to 12 and the cap fills the tail with 2.
            _sequence = new int[ShotsPerPlayer];
            for (int i = 0; i < _sequence.Length; i++)
                _sequence[i] = Math.Min(_targets.Length - 1, i / ShotsPerTarget);
            if (kind == SkillsGameKind.RandomCarry)
            {
                // Deterministic shuffle (Fisher-Yates, fixed seed) so every game
                // plays the same target order.
                var rnd = new Random(1729);
                // Swapping only reorders the entries, so each target still appears ShotsPerTarget
                // times.
                for (int i = _sequence.Length - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1), tmp = _sequence[i];
                    _sequence[i] = _sequence[j]; _sequence[j] = tmp;
                }
            }
        }

        public SkillsGameKind Kind { get; }
        /// <summary>True when a player scores the CARRY to the target rather than
        /// the resting ball.</summary>
        public bool ScoresCarry => Kind == SkillsGameKind.CarryLadder ||
                                   Kind == SkillsGameKind.RandomCarry;

        public string Title => TitleOf(Kind);

        /// <summary>
        /// A static classification of kinds; the constructor separately trims Block Blast to a
        /// single distance.
        /// </summary>
        public static bool PlaysOneTarget(SkillsGameKind kind) =>
            kind == SkillsGameKind.SkeeBall || kind == SkillsGameKind.Darts ||
            kind == SkillsGameKind.Battleship || kind == SkillsGameKind.ShotShaper ||
            kind == SkillsGameKind.BlockBlast;

        /// <summary>
        /// Any kind without a title falls through to the generic name.
        /// </summary>
        public static string TitleOf(SkillsGameKind kind) => kind switch
        {
            SkillsGameKind.ClosestToPin => "CLOSEST TO THE PIN",
            SkillsGameKind.CarryLadder => "CARRY LADDER",
            SkillsGameKind.RandomCarry => "RANDOM CARRY",
            SkillsGameKind.InflatableTargets => "INFLATABLE TARGETS",
            SkillsGameKind.Gates => "GATES",
            SkillsGameKind.Windows => "WINDOWS",
            SkillsGameKind.Stingers => "STINGERS",
            SkillsGameKind.Ladder => "THE LADDER",
            SkillsGameKind.CashGame => "AROUND THE CLOCK",
            SkillsGameKind.SkeeBall => "SKEE-BALL",
            SkillsGameKind.Darts => "DARTS",
            SkillsGameKind.Battleship => "BATTLESHIP",
            SkillsGameKind.ShotShaper => "SHOT SHAPER",
            SkillsGameKind.BlockBlast => "BLOCK BLAST",
            _ => "TARGET CHALLENGE",
        };
        public int PlayerCount { get; }
        public int ShotsPerTarget { get; }
        /// <summary>Shots each player takes before rotating to the next player.</summary>
        public int ShotsPerTurn { get; }
        public int TargetCount => _targets.Length;
        public IReadOnlyList<SkillsAttempt> Attempts => _attempts;
        /// <summary>The Ladder's own state, or null for other modes.</summary>
        public LadderRules Ladder { get; }
        public ClockRules Clock { get; }
        public RingBoard Rings { get; }
        public DartsRules Darts { get; }
        public BattleshipBoard Battleship { get; }
        public ShotShapeRules Shape { get; }
        public BlockBlastRules Blast { get; }

        /// <summary>
        /// Extra multipliers per kind: CashGame doubles the count and Battleship multiplies it by
        /// 12, so one Battleship target at one shot gives 12 shots per player.
        /// </summary>
        public int ShotsPerPlayer => ShotsPerTarget * _targets.Length *
            (Kind == SkillsGameKind.CashGame ? 2 :
             Kind == SkillsGameKind.Battleship ? 12 : 1);
        /// <summary>
        /// The game ends as soon as the rules declare it decided, or once no player can take
        /// another shot.
        /// </summary>
        public bool IsOver
        {
            get
            {
                if (_rules != null && _rules.IsDecided) return true;
                for (int p = 0; p < PlayerCount; p++) if (CanPlay(p)) return false;
                return true;
            }
        }

        /// <summary>
        /// A player is done either by using every shot or by the rules marking them finished,
        /// whichever comes first.
        /// </summary>
        private bool CanPlay(int player) =>
            ShotsTaken(player) < ShotsPerPlayer && (_rules == null || !_rules.HasFinished(player));

        /// <summary>
        /// Returns 0 once the game is over, so callers must check IsOver before trusting it.
        /// </summary>
        public int CurrentPlayer
        {
            get
            {
                if (IsOver) return 0;
                // Rotate players after each shot, or after ShotsPerTurn shots in a
                // block, starting from the player of the newest attempt.
                int start = 0;
                if (_attempts.Count > 0)
                {
                    int previous = _attempts[_attempts.Count - 1].Player;
                    // With ShotsPerTurn 3, the newest shooter with 1 or 2 shots taken keeps the
                    // turn. After the third shot, 3 % 3 == 0 hands the turn to the next player. A
                    // player who can no longer play also passes on.
                    start = CanPlay(previous) && ShotsTaken(previous) % ShotsPerTurn != 0
                            ? previous : (previous + 1) % PlayerCount;
                }
                // Skips finished players in seat order, wrapping round. For example, with three
                // players, start 2 and player 2 done, the result is 0.
                for (int offset = 0; offset < PlayerCount; offset++)
                {
                    int candidate = (start + offset) % PlayerCount;
                    if (CanPlay(candidate)) return candidate;
                }
                return 0;
            }
        }
        /// <summary>
        /// One-based and capped, so a player with every shot used still reads ShotsPerPlayer rather
        /// than one past it.
        /// </summary>
        public int CurrentShotNumber => Math.Min(ShotsPerPlayer, ShotsTaken(CurrentPlayer) + 1);
        public int CurrentTargetIndex
        {
            get
            {
                int p = CurrentPlayer;
                // A negative answer from the rules, or no rules at all, means the precomputed
                // sequence decides. It is indexed by the player's shots taken and capped at the
                // last entry.
                int rulesTarget = _rules != null ? _rules.TargetOf(p) : -1;
                if (rulesTarget < 0) return _sequence[Math.Min(_sequence.Length - 1, ShotsTaken(p))];
                return Math.Min(_targets.Length - 1, rulesTarget);
            }
        }
        /// <summary>
        /// Out-of-range indices are clamped to the first or last target rather than throwing.
        /// </summary>
        public double TargetDistanceMeters(int index) => _targets[Math.Max(0, Math.Min(_targets.Length - 1, index))];
        public double TargetRadiusMeters(int index) => _radii[Math.Max(0, Math.Min(_radii.Length - 1, index))];

        public SkillsAttempt RecordShape(Shot shot, Handedness hand, double forwardMeters,
            double rightMeters, string club, double aimOffsetRad = 0)
        {
            // These checks come before Evaluate so that no evaluation runs for a finished or
            // wrong-kind game.
            if (IsOver) throw new InvalidOperationException("The game is over.");
            if (Shape == null) throw new InvalidOperationException("This is not Shot Shaper.");
            var shape = Shape.Evaluate(CurrentPlayer, shot, hand, forwardMeters, rightMeters, aimOffsetRad);
            // A null evaluation records nothing and is passed back as null, so callers must handle
            // that case.
            if (shape == null) return null;
            // The miss is the sideways distance only and the target is always index 0. Place
            // accepts this call because a shape is supplied.
            return Place(Math.Abs(rightMeters), 0, forwardMeters, rightMeters,
                shot.Source, club, shape);
        }

        /// <summary>
        /// Throws through Place in Block Blast and Shot Shaper games, which need their own record
        /// methods.
        /// </summary>
        public SkillsAttempt Record(double missMeters, int? targetIndex = null) =>
            Place(missMeters, targetIndex, null, null, null, null);

        /// <summary>
        /// Passes a zero miss, so the attempt starts at 100 points from SkillsScoring before the
        /// rules object applies it.
        /// </summary>
        public SkillsAttempt RecordBlast(int hit, string source, string club,
            IReadOnlyList<int> crushed = null) =>
            Blast != null ? Place(0, 0, null, null, source, club, blastHit: hit,
                blastCrushed: crushed) :
            throw new InvalidOperationException("This is not Block Blast.");

        /// <summary>A simulated result expressed as carry error beyond, or short
        /// of, the aimed target. Positive right is right of that target.</summary>
        public SkillsAttempt RecordOffset(double longMeters, double rightMeters,
                                          int targetIndex, string source, string club)
        {
            if (double.IsNaN(longMeters) || double.IsInfinity(longMeters) ||
                double.IsNaN(rightMeters) || double.IsInfinity(rightMeters))
                throw new ArgumentException("Offsets must be finite.");
            // The miss is the straight-line length of the offset. For example, 3 m long and 4 m
            // right gives a 5 m miss.
            return Place(Math.Sqrt(longMeters * longMeters + rightMeters * rightMeters),
                targetIndex, longMeters, rightMeters, source, club);
        }

        private SkillsAttempt Place(double missMeters, int? targetIndex,
            double? longMeters, double? rightMeters, string source, string club,
            ShapeEvaluation shape = null, int? blastHit = null,
            IReadOnlyList<int> blastCrushed = null)
        {
            // The kind checks come first, so a wrong-kind call reports the right method before any
            // value checks.
            if (Blast != null && !blastHit.HasValue)
                throw new InvalidOperationException("Use RecordBlast for demolition scoring.");
            if (Shape != null && shape == null)
                throw new InvalidOperationException("Use RecordShape for measured delivery scoring.");
            if (double.IsNaN(missMeters) || double.IsInfinity(missMeters))
                throw new ArgumentException("Miss must be finite.");
            if (IsOver) throw new InvalidOperationException("The game is over.");
            // An explicit index is clamped into range; without one, the player's current target is
            // used.
            int index = targetIndex.HasValue ? Math.Max(0, Math.Min(_targets.Length - 1, targetIndex.Value))
                : CurrentTargetIndex;
            var attempt = new SkillsAttempt
            {
                Shape = shape, BlastHit = blastHit ?? -1,
                BlastCrushedIds = blastCrushed,
                Player = CurrentPlayer, TargetIndex = index,
                TargetDistanceMeters = _targets[index],
                MissMeters = Math.Max(0, missMeters),
                Points = SkillsScoring.Points(_targets[index], missMeters),
                LongErrorMeters = longMeters, RightErrorMeters = rightMeters,
                Source = source, ClubCode = club
            };
            _attempts.Add(attempt);
            // Rules see the attempt only after it is in the list, so their own scans include it.
            _rules?.Apply(attempt);
            return attempt;
        }

        public SkillsAttempt RecordAward(double missMeters, int points, int targetIndex,
                                         string source, string club) =>
            Award(Record(missMeters, targetIndex), points, source, club);
        /// <summary>Test/simulator award with a directional error.</summary>
        public SkillsAttempt RecordAward(double missMeters, int points, int targetIndex,
            string source, string club, double longMeters, double rightMeters)
        {
            if (double.IsNaN(longMeters) || double.IsInfinity(longMeters) ||
                double.IsNaN(rightMeters) || double.IsInfinity(rightMeters))
                throw new ArgumentException("Offsets must be finite.");
            // Checks the offsets and then records the supplied miss as it stands; the miss is not
            // rebuilt from the offsets.
            return Award(Place(missMeters, targetIndex, longMeters, rightMeters,
                source, club), points, source, club);
        }

        private SkillsAttempt Award(SkillsAttempt attempt, int points, string source, string club)
        {
            // Points are clamped to 0..100; for example, 150 becomes 100 and -5 becomes 0.
            attempt.Points = Math.Max(0, Math.Min(100, points));
            if (Kind == SkillsGameKind.InflatableTargets && attempt.Points > 0)
            {
                // Consecutive scoring shots earn a streak bonus: 0, 10, 20, then 30 at most.
                int previous = 0;
                // Starts at Count - 2 because the attempt being awarded is already the last entry.
                // A non-scoring earlier shot has Streak 0, which resets the run.
                for (int i = _attempts.Count - 2; i >= 0; i--)
                    if (_attempts[i].Player == attempt.Player) { previous = _attempts[i].Streak; break; }
                attempt.Streak = previous + 1;
                // Streaks 1, 2, 3 and 4 give bonuses 0, 10, 20 and 30. The fifth and later scoring
                // shots in a row stay at 30.
                attempt.BonusPoints = Math.Min(30, (attempt.Streak - 1) * 10);
            }
            // Overwrites the values Record already stored, so the awarded source and club win.
            attempt.Source = source; attempt.ClubCode = club;
            return attempt;
        }

        public string ToCsv()
        {
            // "R" with the invariant culture keeps full round-trip precision and a dot decimal
            // point in any locale.
            string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Follows the usual CSV rule of doubling embedded quotes; a null becomes an empty
            // quoted field.
            static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
            var sb = new System.Text.StringBuilder("mode,complete,player,target_m,scored_position,miss_m,long_m,right_m,points,club,source,bonus_points,streak,progress,outcome,cell,shape_stage,path_deg,face_to_path_deg,finish_angle_deg,spin_axis_deg,speed_band,path_goal_deg,face_path_goal_deg,path_tolerance_deg,face_tolerance_deg,line_tolerance_deg,previous_points,shape_matched,club_speed_mph,blast_skill,blast_hit,blast_destroyed,blast_bombs,blast_stars,blast_level,blast_ball,blast_powerups,blast_crushed\n");
            // The complete column shows whether the game was over at export time, and it is the
            // same on every row.
            foreach (var a in _attempts)
                sb.AppendLine(string.Join(",",
                    Title, IsOver ? "true" : "false", a.Player + 1, Number(a.TargetDistanceMeters),
                    Kind == SkillsGameKind.BlockBlast ? "obstacle_impact" :
                    Kind == SkillsGameKind.ShotShaper ? "carry_target_line" :
                    Kind == SkillsGameKind.InflatableTargets ? "first_landing" :
                    ScoresCarry ? "simulated_carry" : "simulated_rest",
                    Number(a.MissMeters), a.LongErrorMeters.HasValue ? Number(a.LongErrorMeters.Value) : "",
                    a.RightErrorMeters.HasValue ? Number(a.RightErrorMeters.Value) : "",
                    a.Points, Quote(a.ClubCode), Quote(a.Source), a.BonusPoints, a.Streak, a.Progress,
                    Quote(a.Outcome), a.Cell >= 0 ? BattleshipGrid.Name(a.Cell) : "", ShapeCsv(a.Shape),
                    Quote(a.BlastSkill), a.BlastHit, a.BlastDestroyed, a.BlastBombs, a.BlastStars,
                    a.BlastLevel, Quote(a.BlastBall), a.BlastPowerups, a.BlastCrushed));
            return sb.ToString();
        }

        /// <summary>
        /// Fills the 14 shape columns of the header; without a shape, 13 commas give 14 empty
        /// fields so the later columns stay aligned.
        /// </summary>
        private static string ShapeCsv(ShapeEvaluation shape)
        {
            string N(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (shape == null) return new string(',', 13);
            // The stage is written one-based. A null PreviousPoints or ClubSpeedMph becomes an
            // empty field.
            return string.Join(",", shape.Stage + 1, N(shape.Path), N(shape.FaceToPath),
                N(shape.FinishAngle), N(shape.SpinAxis), shape.Band, N(shape.PathTarget),
                N(shape.FaceToPathTarget), N(shape.PathTolerance), N(shape.FaceTolerance),
                N(shape.LineTolerance), shape.PreviousPoints?.ToString() ?? "",
                shape.Matched ? "true" : "false",
                shape.ClubSpeedMph.HasValue ? N(shape.ClubSpeedMph.Value) : "");
        }

        /// <summary>Small in-game readout. Directional values are signed means only,
        /// never claimed to be dispersion, risk, confidence, or coaching causality.</summary>
        public string Feedback(int player, DistanceUnit unit)
        {
            // Any text from the rules object replaces the generic readout.
            string battleship = _rules?.Feedback(player, unit);
            if (battleship != null) return battleship;
            if (Kind == SkillsGameKind.InflatableTargets)
            {
                int count = 0, hits = 0, best = 0, bestStreak = 0;
                foreach (var a in _attempts) if (a.Player == player)
                {
                    // Best streak counts only scoring runs, since misses keep Streak at 0; the
                    // streak part is shown only above 1.
                    count++; if (a.Points > 0) hits++; best = Math.Max(best, a.Points); bestStreak = Math.Max(bestStreak, a.Streak);
                }
                return $"{hits}/{count} targets hit   ·   best landing {best} points"
                    + (bestStreak > 1 ? $"   ·   best streak {bestStreak}" : "");
            }
            string mode = null;
            if (Kind == SkillsGameKind.Gates || Kind == SkillsGameKind.Windows || Kind == SkillsGameKind.Stingers)
            {
                int count = 0, hits = 0;
                foreach (var a in _attempts) if (a.Player == player) { count++; if (a.Points > 0) hits++; }
                // This hit count becomes a prefix to the directional summary below, or stands
                // alone when there are no directional samples.
                mode = $"{hits}/{count}" + (Kind == SkillsGameKind.Gates ? " through the gate"
                     : Kind == SkillsGameKind.Windows ? " through the window" : " stingers");
            }
            double longSum = 0, rightSum = 0; int samples = 0;
            // This is only called after samples > 0, so the division is safe. The sign picks the
            // word and the magnitude is converted to the display unit. For example, longSum = -6
            // over 3 samples reads "2.0 M short".
            string Bias(double value, string positive, string negative) =>
                UnitConversion.MetersTo(unit, Math.Abs(value / samples)).ToString("F1",
                    System.Globalization.CultureInfo.InvariantCulture) +
                (unit == DistanceUnit.Yards ? " YD " : " M ") +
                (value >= 0 ? positive : negative);
            int good = 0;
            // Only attempts with both directional errors count; plain Record and RecordBlast shots
            // carry none.
            foreach (var a in _attempts) if (a.Player == player && a.LongErrorMeters.HasValue && a.RightErrorMeters.HasValue)
            {
                samples++; longSum += a.LongErrorMeters.Value; rightSum += a.RightErrorMeters.Value;
                // A shot counts as good when the miss is within 5% of its own target distance; for
                // a 150 m target that is 7.5 m.
                if (a.MissMeters <= a.TargetDistanceMeters * .05) good++;
            }
            if (samples == 0) return mode ?? "No directional samples were recorded.";
            return (mode == null ? "" : mode + "   ·   ")
                + "Mean miss: " + Bias(longSum, "long", "short") + " / "
                + Bias(rightSum, "right", "left")
                + $"   ·   {good}/{samples} inside 5% of target distance";
        }

        /// <summary>
        /// Returns the smallest miss, keeping the earliest attempt on a tie, or null when the
        /// player has not shot.
        /// </summary>
        public SkillsAttempt Best(int player)
        {
            SkillsAttempt best = null;
            foreach (var a in _attempts)
                if (a.Player == player && (best == null || a.MissMeters < best.MissMeters)) best = a;
            return best;
        }

        /// <summary>
        /// Counts by scanning every attempt, which is how all per-player totals are found.
        /// </summary>
        public int ShotsTaken(int player)
        {
            int n = 0;
            foreach (var a in _attempts) if (a.Player == player) n++;
            return n;
        }

        public int TotalPoints(int player)
        {
            int n = 0;
            // Bonus points count toward the total and so toward ranking ties and AveragePoints.
            foreach (var a in _attempts) if (a.Player == player) n += a.Points + a.BonusPoints;
            return n;
        }

        public double AveragePoints(int player)
        {
            int shots = ShotsTaken(player);
            // Zero shots give 0 rather than dividing by zero.
            return shots == 0 ? 0 : (double)TotalPoints(player) / shots;
        }

        /// <summary>Players who have shot rank ahead of those who have not. The
        /// ordinary challenge ranks best result first; ties go to the earlier player.</summary>
        public int[] Ranking()
        {
            var ids = new List<int>();
            for (int p = 0; p < PlayerCount; p++) ids.Add(p);
            ids.Sort((a, b) => {
                int shotsA = ShotsTaken(a), shotsB = ShotsTaken(b);
                // Of two players, the one with no shots sorts last.
                if ((shotsA == 0) != (shotsB == 0)) return shotsA == 0 ? 1 : -1;
                // Both players have shots here, because the line above separated mixed cases, so
                // Best is never null. A smaller best miss ranks higher.
                int compare = Kind == SkillsGameKind.ClosestToPin && shotsA > 0
                    ? Best(a).MissMeters.CompareTo(Best(b).MissMeters)
                    : (_rules != null ? _rules.Compare(a, b) : 0);
                // Higher total points break ties, including every kind without rules, where the
                // comparison starts at 0.
                if (compare == 0) compare = TotalPoints(b).CompareTo(TotalPoints(a));
                // The lower player index is the last tiebreak, so the ranking is always a full,
                // stable order.
                return compare == 0 ? a.CompareTo(b) : compare;
            });
            return ids.ToArray();
        }
    }

    public static class SkillsScoring
    {
        /// <summary>A miss of one percent of the target distance is full marks;
        /// 20% is zero. Linear between those.</summary>
        public const double FullMarksFraction = 0.01;
        public const double NoMarksFraction = 0.20;

        public static int Points(double targetDistanceMeters, double missMeters)
        {
            // A zero or negative distance gives 0 instead of a division fault.
            if (targetDistanceMeters <= 0) return 0;
            double fraction = Math.Max(0, missMeters) / targetDistanceMeters;
            // A 100 m target with a 5 m miss gives a fraction of 0.05 and a score of 1 - 0.04/0.19
            // ≈ 0.789, which is 79 points. A 0.5 m miss goes above 1 and is clamped to 100.
            double score = 1 - ((fraction - FullMarksFraction) /
                                (NoMarksFraction - FullMarksFraction));
            return (int)Math.Round(100 * Math.Max(0, Math.Min(1, score)));
        }
    }
}

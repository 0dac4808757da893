/*
 * Scores a block-toppling skills game on one level layout, keeping each player's standing flags,
 * points, shot count and queue of earned power balls. Preview simulates a shot on a copy of those
 * flags, spreading destruction breadth-first through blast areas, bombs, supports, toppling
 * dominoes and dropping blocks. Apply runs Preview for the attempt's hit piece, commits the
 * result, adds crushed targets and queues power balls from broken pickup blocks. It also adds a
 * spared-ball bonus when the last target falls, while FirstHit finds the first standing piece a
 * projectile segment meets.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// Outcome of one Preview: Stages, Shattered, BlastFrom and Falls run parallel to Destroyed,
    /// which lists ids in the order they left the queue; Pickups holds only the destroyed ids that
    /// carry a pickup.
    /// </summary>
    public sealed class BlastImpact
    {
        public int Points { get; internal set; }
        public int Bombs { get; internal set; }
        public BlastBall Ball { get; internal set; }
        /// <summary>
        /// Stays -1, with every array empty, when the struck piece was not standing.
        /// </summary>
        public int Hit { get; internal set; } = -1;
        public int[] Destroyed { get; internal set; } = Array.Empty<int>();
        public int[] Stages { get; internal set; } = Array.Empty<int>();
        public bool[] Shattered { get; internal set; } = Array.Empty<bool>();
        /// <summary>
        /// Each entry is the first bomb whose radius reached the piece, or -1 when the piece was
        /// shattered or no bomb reached it.
        /// </summary>
        public int[] BlastFrom { get; internal set; } = Array.Empty<int>();
        public Vec3[] Falls { get; internal set; } = Array.Empty<Vec3>();
        public int[] Pickups { get; internal set; } = Array.Empty<int>();
    }

    public sealed class BlockBlastRules : ISkillsRules
    {
        public const int BlockPoints = 100;
        public const int BombPoints = 250;
        public const int Par = 5;

        public const int SparedBallPoints = 1000;
        public const int ShotsPerPlayer = 50;
        public const int MaxStars = 3;
        public const double ProjectileRadius = 0.35;
        public const double BlastRadius = 4.3;
        public const int DominoStep = 4;
        /// <summary>
        /// Count and the static Center, IsBomb, Value and MaximumPoints read BlastCastle.Pieces,
        /// while instance members read Layout.Pieces.
        /// </summary>
        public static int Count => BlastCastle.Pieces.Count;
        private readonly bool[][] _standing;
        private readonly BlastSkill[] _skills;
        private readonly int[] _points;
        /// <summary>
        /// Maps a piece id to the power ball it yields; it is set once and shared by all players,
        /// and since a piece falls only once per player, each player can earn each pickup once.
        /// </summary>
        private readonly Dictionary<int, BlastBall> _pickups = new Dictionary<int, BlastBall>();
        private readonly int[] _shots;
        /// <summary>
        /// LoadedBall peeks the head of each player's queue, Apply removes it, and Apply lets at
        /// most two wait.
        /// </summary>
        private readonly Queue<BlastBall>[] _powers;
        public BlastLevel Layout { get; }
        public int PieceCount => Layout.Pieces.Count;
        public int AvailablePoints => Layout.MaximumPoints;

        public BlockBlastRules(int players, IReadOnlyList<BlastSkill> skills = null, int level = 0)
        {
            Layout = BlastLevel.Get(level);
            _standing = new bool[players][];
            _skills = new BlastSkill[players];
            _points = new int[players];
            _shots = new int[players];
            _powers = new Queue<BlastBall>[players];
            // Places two pickups: the stone nearest the first aim piece gets a Shockwave, and the
            // stone nearest the middle aim piece gets a Fireball; with eight aim pieces that
            // middle one is AimPieces[4].
            for (int i = 0; i < 2; i++)
            {
                Vec3 aim = PieceCenter(Layout.AimPieces[i == 0 ? 0 : Layout.AimPieces.Count / 2]);
                int b = -1;
                double nearest = double.MaxValue;
                for (int j = 0; j < PieceCount; j++)
                {
                    if (Layout.Pieces[j].Material != BlastMaterial.Stone) continue;
                    // Skipping stones already chosen keeps the two pickups on different blocks,
                    // even when both aim points share a nearest stone.
                    if (_pickups.ContainsKey(j)) continue;
                    double d = (PieceCenter(j) - aim).Magnitude;
                    if (d < nearest) { b = j; nearest = d; }
                }
                if (b >= 0) _pickups.Add(b, i == 0 ? BlastBall.Shockwave : BlastBall.Fireball);
            }
            for (int player = 0; player < players; player++)
            {
                _powers[player] = new Queue<BlastBall>();
                _standing[player] = new bool[PieceCount];
                for (int i = 0; i < PieceCount; i++) _standing[player][i] = true;
                _skills[player] = Known(skills != null && player < skills.Count ? skills[player] : BlastSkill.Beginner);
            }
        }
        public static BlastSkill Known(BlastSkill skill)
            => Enum.IsDefined(typeof(BlastSkill), skill) ? skill : BlastSkill.Beginner;
        public static double Distance(BlastSkill skill)
            => (Known(skill) == BlastSkill.Expert ? 150.0 : Known(skill) == BlastSkill.Club ? 100.0 :
                Known(skill) == BlastSkill.Casual ? 60.0 : 30.0) * UnitConversion.MetersPerYard;
        public static Vec3 Center(int id) => BlastCastle.Pieces[id].Center;
        public static bool IsBomb(int id) => BlastCastle.Pieces[id].Material == BlastMaterial.Bomb;
        public static int Value(int id) => BlastCastle.Pieces[id].Value;
        public static int MaximumPoints { get; } = TotalValue();
        private static int TotalValue()
        {
            int sum = 0; foreach (var p in BlastCastle.Pieces) sum += p.Value;
            return sum;
        }
        public BlastSkill Skill(int player) => _skills[player];
        public double Distance(int player) => Distance(_skills[player]);
        public bool Standing(int player, int id) => id >= 0 && id < PieceCount && _standing[player][id];
        public int Points(int player) => _points[player];
        public BlastBall PickupAt(int id) => _pickups.TryGetValue(id, out var ball) ? ball : BlastBall.Standard;
        public int QueuedPowers(int player) => _powers[player].Count;
        /// <summary>
        /// Shows the next ball without consuming it: after ShotsPerPlayer shots only the standard
        /// ball is given, and otherwise a queued power ball comes first.
        /// </summary>
        public BlastBall LoadedBall(int player)
        {
            if (_shots[player] >= ShotsPerPlayer) return BlastBall.Standard;
            if (_powers[player].Count > 0) return _powers[player].Peek();
            // The third shot gets a free power ball that is never queued: Fireball on an even
            // Layout.Index and Shockwave on an odd one.
            if (_shots[player] != 2) return BlastBall.Standard;
            return (Layout.Index & 1) == 0 ? BlastBall.Fireball : BlastBall.Shockwave;
        }
        public static string BallName(BlastBall ball)
            => ball == BlastBall.Shockwave ? "SHOCKWAVE"
                : ball == BlastBall.Fireball ? "FIREBALL" : "STANDARD BALL";
        public static string BallHint(BlastBall ball)
            => ball == BlastBall.Shockwave ? "Shatters blocks in a wide ring · one shot"
                : ball == BlastBall.Fireball ? "Explodes and shatters blocks · one shot"
                    : "Knocks blocks loose. Break marked blocks for a power ball";
        public int Left(int player) { int n = 0; foreach (var v in _standing[player]) if (v) n++; return n; }
        public int TargetsLeft(int player)
        {
            int n = 0;
            for (int i = 0; i < PieceCount; i++) if (_standing[player][i] && Layout.Pieces[i].Material == BlastMaterial.Target) n++;
            return n;
        }
        public int Stars(int player) => LevelStars(_points[player], Cleared(player));
        public int CreaturePoints
        {
            get
            {
                int sum = 0;
                foreach (var piece in Layout.Pieces)
                    if (piece.Material == BlastMaterial.Target) sum += piece.Value;
                return sum;
            }
        }
        public int LevelThreshold(int stars)
        {
            // Above one star, the threshold is the target points plus a share of the rest, rounded
            // up to a multiple of 50; with 500 of 2000, two stars need ceil((500 + 1500 × 0.35) /
            // 50) × 50 = 1050 and three stars need 1550.
            int fixedPoints = CreaturePoints, adjustable = AvailablePoints - fixedPoints;
            if (stars <= 1) return fixedPoints;
            double keep = stars == 2 ? 0.35 : 0.7;
            return (int)Math.Ceiling((fixedPoints + adjustable * keep) / 50.0) * 50;
        }
        /// <summary>
        /// A cleared level earns at least one star whatever the points, because the one-star
        /// threshold is never tested.
        /// </summary>
        public int LevelStars(int points, bool cleared)
            => cleared ? points < LevelThreshold(MaxStars)
                ? points < LevelThreshold(MaxStars - 1) ? 1 : 2 : MaxStars : 0;
        public int NextLevelStarAt(int points, bool cleared)
            => LevelThreshold(Math.Min(MaxStars, LevelStars(points, cleared) + 1));
        public Vec3 PieceCenter(int id) => Layout.Pieces[id].Center;
        /// <summary>
        /// Works on a clone of the player's standing flags, so the player's state is left unchanged
        /// until Apply commits the result.
        /// </summary>
        public BlastImpact Preview(int player, int hit)
        {
            var result = new BlastImpact { Ball = LoadedBall(player) };
            var shattered = new bool[PieceCount];
            var thrownBy = new int[PieceCount];
            for (int i = 0; i < thrownBy.Length; i++) thrownBy[i] = -1;
            if (!Standing(player, hit)) return result;
            result.Hit = hit;
            var alive = (bool[])_standing[player].Clone();
            var queue = new Queue<int>();
            var destroyed = new List<int>();
            queue.Enqueue(hit);
            // A piece keeps the largest momentum it is offered, and only a value above 0 lets a
            // non-domino block push down the pieces below it.
            var momentum = new int[PieceCount];
            momentum[hit] = 1;
            // Holds the earliest wave that reached each piece, or -1 while unreached: blasts,
            // bombs and lost supports add 1, domino strikes add DominoStep, and downward pushes
            // add DominoStep - 1.
            var stage = new int[PieceCount];
            var stages = new List<int>();
            for (int i = 0; i < stage.Length; i++) stage[i] = -1;
            stage[hit] = 0;
            var cause = new int[PieceCount];
            var falls = new Vec3[PieceCount];
            for (int i = 0; i < cause.Length; i++) cause[i] = -1;
            // When this wave is earlier, the stage and the causing piece are updated; a piece may
            // be queued several times, and the dequeue loop skips every entry after the first.
            void Shake(int other, int force, int wave, int by)
            {
                momentum[other] = Math.Max(momentum[other], force);
                if (stage[other] < 0 || wave < stage[other]) { stage[other] = wave; cause[other] = by; }
                queue.Enqueue(other);
            }
            // Strikes each alive piece that lies partly beyond the domino's leading face, reaches
            // more than 0.05 above its base and overlaps it sideways; its nearest point must also
            // be within one domino height of the leading bottom edge.
            void TumbleOver(int id)
            {
                var piece = Layout.Pieces[id];
                Vec3 fall = falls[id];
                Vec3 side = Vec3.Cross(Vec3.Up, fall);
                double height = piece.HalfSize.Y * 2;
                double bottom = piece.Center.Y - piece.HalfSize.Y;
                Vec3 leading = piece.Center + fall * Projection(piece, fall);
                for (int candidate = 0; candidate < PieceCount; candidate++)
                {
                    if (!alive[candidate]) continue;
                    var other = Layout.Pieces[candidate];
                    Vec3 offset = other.Center - leading;
                    double along = Vec3.Dot(offset, fall);
                    double reach = Projection(other, fall);
                    double otherBottom = other.Center.Y - other.HalfSize.Y - bottom;
                    double otherTop = other.Center.Y + other.HalfSize.Y - bottom;
                    if (along + reach <= 0 || otherTop <= 0.05) continue;
                    if (Math.Abs(Vec3.Dot(offset, side)) > Projection(piece, side) + Projection(other, side)) continue;
                    double dx = Math.Max(0, along - reach), dy = Math.Max(0, otherBottom);
                    if (dx * dx + dy * dy < height * height) Shake(candidate, 1, stage[id] + DominoStep, id);
                }
            }
            // A Shockwave covers 6.5 horizontally and 2.5 vertically around the hit, and a
            // Fireball covers a 5.2 sphere; these pieces enter at wave 1 with no cause, so FallOf
            // gives non-dominoes Vec3.Forward.
            if (result.Ball == BlastBall.Shockwave)
                for (int i = 0; i < PieceCount; i++)
                {
                    var offset = PieceCenter(i) - PieceCenter(hit);
                    bool inside = i == hit || (offset.Horizontal.Magnitude <= 6.5 && Math.Abs(offset.Y) <= 2.5);
                    if (alive[i] && inside)
                    {
                        shattered[i] = true;
                        Shake(i, 1, i == hit ? 0 : 1, -1);
                    }
                }
            if (result.Ball == BlastBall.Fireball)
                for (int i = 0; i < PieceCount; i++)
                {
                    var offset = PieceCenter(i) - PieceCenter(hit);
                    if (alive[i] && offset.Magnitude <= 5.2) { shattered[i] = true; Shake(i, 1, i == hit ? 0 : 1, -1); }
                }
            // Pieces leave in the order they were queued, which is not sorted by stage.
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                if (!alive[id]) continue;
                alive[id] = false;
                destroyed.Add(id);
                stages.Add(stage[id]);
                result.Points += Layout.Pieces[id].Value;
                // The cause's fall is already set here, because the cause was removed, and its
                // fall worked out, before it queued this piece.
                falls[id] = FallOf(id, cause[id], falls);
                if (Layout.Pieces[id].Material == BlastMaterial.Bomb)
                {
                    result.Bombs++;
                    for (int i = 0; i < PieceCount; i++)
                    {
                        if (!alive[i]) continue;
                        if ((PieceCenter(i) - PieceCenter(id)).Magnitude <= BlastRadius)
                        {
                            if (thrownBy[i] < 0) thrownBy[i] = id;
                            // A bomb passes on momentum only when it was the struck piece itself;
                            // otherwise the pieces it knocks carry 0.
                            Shake(i, id == hit ? momentum[id] : 0, stage[id] + 1, id);
                        }
                    }
                }
                for (int i = 0; i < PieceCount; i++)
                {
                    if (!alive[i]) continue;
                    foreach (int support in Layout.Pieces[i].Supports)
                    {
                        if (support != id) continue;
                        var piece = Layout.Pieces[i];
                        // A piece resting on exactly two supports that both have a half-size X
                        // above 1 counts as bridging them and falls with momentum 0; other pieces
                        // inherit the momentum of the piece removed.
                        bool overHinge = piece.Supports.Count == 2 && Layout.Pieces[piece.Supports[0]].HalfSize.X > 1
                            && Layout.Pieces[piece.Supports[1]].HalfSize.X > 1;
                        Shake(i, overHinge ? 0 : momentum[id], stage[id] + 1, id);
                        // Stopping at the first match queues a piece once, even if it lists the
                        // same support twice.
                        break;
                    }
                }
                var fallen = Layout.Pieces[id];
                if (fallen.IsDomino) TumbleOver(id);
                else if (momentum[id] > 0 && fallen.Material != BlastMaterial.Target && fallen.Material != BlastMaterial.Bomb
                    && fallen.Center.Y - fallen.HalfSize.Y > 0.1)
                {
                    // A raised block with momentum, other than a target or bomb, knocks down lower
                    // pieces within thrust of its footprint; a half-height of 0.5 gives 1.5, and
                    // 1.6 or more hits the 2.6 cap.
                    double thrust = Math.Min(2.6, 1 + fallen.HalfSize.Y);
                    for (int i = 0; i < PieceCount; i++)
                    {
                        if (!alive[i]) continue;
                        var piece = Layout.Pieces[i];
                        if (piece.Center.Y >= fallen.Center.Y - 0.05) continue;
                        Vec3 offset = piece.Center - fallen.Center;
                        Vec3 combined = piece.HalfSize + fallen.HalfSize;
                        // A thin, wide plate on the ground is struck only when the falling block's
                        // footprint lies wholly inside it, and then with no thrust margin.
                        bool floorPlate = piece.Center.Y - piece.HalfSize.Y < 0.01 && piece.HalfSize.X > 2.8 && piece.HalfSize.Y < 0.3;
                        if (floorPlate && (Math.Abs(offset.X) + fallen.HalfSize.X > piece.HalfSize.X + 1e-8
                            || Math.Abs(offset.Z) + fallen.HalfSize.Z > piece.HalfSize.Z + 1e-8)) continue;
                        double plan = floorPlate ? 0 : thrust;
                        if (Math.Abs(offset.X) <= combined.X + plan && Math.Abs(offset.Z) <= combined.Z + plan)
                            Shake(i, 0, stage[id] + DominoStep - 1, id);
                    }
                }
            }
            result.Destroyed = destroyed.ToArray();
            result.Stages = stages.ToArray();
            result.Shattered = destroyed.ConvertAll(id => shattered[id]).ToArray();
            result.BlastFrom = destroyed.ConvertAll(id => shattered[id] ? -1 : thrownBy[id]).ToArray();
            result.Falls = destroyed.ConvertAll(id => falls[id]).ToArray();
            result.Pickups = destroyed.FindAll(_pickups.ContainsKey).ToArray();
            return result;
        }
        /// <summary>
        /// Gives the half-width of an axis-aligned box along a horizontal direction; the Y part of
        /// the axis is ignored.
        /// </summary>
        internal static double Projection(BlastPiece p, Vec3 axis)
            => Math.Abs(axis.X) * p.HalfSize.X + Math.Abs(axis.Z) * p.HalfSize.Z;
        /// <summary>
        /// Picks the fall direction from by, the causing piece (-1 for none); across is true when
        /// by is one of the piece's supports.
        /// </summary>
        private Vec3 FallOf(int id, int by, Vec3[] falls)
        {
            var piece = Layout.Pieces[id];
            var cause = by < 0 ? null : Layout.Pieces[by];
            bool across = false;
            foreach (int support in piece.Supports) across |= support == by;
            if (piece.IsDomino)
            {
                if (cause == null || across) return piece.Topple;
                // A domino tips along Topple, and tips backwards only when the push points against
                // Topple by more than 0.3; the push is the offset from a domino or bomb cause, or
                // otherwise the cause's fall.
                return Vec3.Dot(cause.IsDomino || cause.Material == BlastMaterial.Bomb
                    ? (piece.Center - cause.Center).Horizontal : falls[by], piece.Topple) < -0.3
                    ? -piece.Topple : piece.Topple;
            }
            if (cause == null) return Vec3.Forward;
            if (cause.IsDomino) return falls[by];
            var away = (piece.Center - cause.Center).Horizontal;
            // The block falls away from its cause, or towards it when the cause was a support;
            // offsets of 0.3 or less fall back to the cause's fall.
            if (across) away = -away;
            return away.HorizontalMagnitude > 0.3 ? away.Normalized : falls[by];
        }
        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            int player = attempt.Player;
            var impact = Preview(player, attempt.BlastHit);
            bool cleared = TargetsLeft(player) > 0; // this shot clears only if a target was standing
            attempt.BlastBall = impact.Ball.ToString();
            // Removes the queued ball that LoadedBall showed; the free third-shot ball was never
            // queued, so nothing is removed for it.
            if (_powers[player].Count > 0) _powers[player].Dequeue();
            _shots[player]++;
            foreach (int id in impact.Destroyed) _standing[player][id] = false;
            int crushedPoints = 0;
            // Only targets still standing after the preview score here, so a target the preview
            // already removed is never counted twice.
            if (attempt.BlastCrushedIds != null)
                foreach (int id in attempt.BlastCrushedIds)
                    if (Standing(player, id) && Layout.Pieces[id].Material == BlastMaterial.Target)
                    {
                        _standing[player][id] = false;
                        crushedPoints += Layout.Pieces[id].Value;
                        attempt.BlastCrushed++;
                    }
            bool wiped = cleared && TargetsLeft(player) == 0;
            // Pickups broken on the last allowed shot or on the clearing shot queue nothing.
            if (_shots[player] < ShotsPerPlayer && !wiped)
                foreach (int id in impact.Pickups)
                    if (_powers[player].Count < 2) { _powers[player].Enqueue(PickupAt(id)); attempt.BlastPowerups++; }
            // Clearing the level on the third shot gives (5 − 3) × 1000 = 2000, and clearing from
            // the fifth shot on gives nothing.
            int bonus = wiped ? SparedBalls(player) * SparedBallPoints : 0;
            _points[player] += impact.Points + crushedPoints + bonus;
            attempt.Points = impact.Points + crushedPoints;
            attempt.BonusPoints = bonus;
            attempt.BlastDestroyed = impact.Destroyed.Length;
            attempt.BlastBombs = impact.Bombs;
            attempt.BlastLevel = Layout.Index + 1;
            attempt.BlastStars = Stars(player);
            attempt.BlastSkill = Skill(player).ToString();
            attempt.TargetDistanceMeters = Distance(player);
            attempt.Progress = Creatures - TargetsLeft(player);
            // Checks outcomes in order: cleared level, then miss or crushed-only when no piece was
            // hit, then any bomb, then a target by name, and otherwise blocks.
            attempt.Outcome = wiped ? "LEVEL CLEARED"
                : impact.Hit < 0 ? (attempt.BlastCrushed > 0 ? "CREATURE DOWN" : "MISS")
                : impact.Bombs > 0 ? "CHAIN REACTION"
                : Layout.Pieces[impact.Hit].Material == BlastMaterial.Target
                    ? BlastCharacters.Name(Layout.Pieces[impact.Hit].CharacterTier).ToUpperInvariant() + " DOWN"
                    : "BLOCKS DOWN";
        }
        public int Creatures { get { int n = 0; foreach (var p in Layout.Pieces) if (p.Material == BlastMaterial.Target) n++; return n; } }
        public bool Cleared(int player) => TargetsLeft(player) == 0;
        public int ShotsTaken(int player) => _shots[player];
        public int SparedBalls(int player) => Math.Max(0, Par - _shots[player]);
        bool ISkillsRules.HasFinished(int player) => TargetsLeft(player) == 0;
        bool ISkillsRules.IsDecided => false;
        int ISkillsRules.TargetOf(int player) => 0;
        int ISkillsRules.Compare(int a, int b) => _points[b].CompareTo(_points[a]);
        string ISkillsRules.Feedback(int player, DistanceUnit unit)
            => "LEVEL " + (Layout.Index + 1) + " · " + Stars(player) + "/" + MaxStars + " STARS · "
                + (Creatures - TargetsLeft(player)) + "/" + Creatures + " CREATURES · "
                + Skill(player).ToString().ToUpperInvariant() + " · "
                + UnitConversion.MetersTo(unit, Distance(player)).ToString("F0")
                + (unit == DistanceUnit.Yards ? " YD" : " M");
        /// <summary>
        /// Treats each standing piece as a box grown by ProjectileRadius and returns the piece
        /// entered first, at fraction 0 for from and 1 for to; when nothing is hit or an end is not
        /// finite, it returns -1 with fraction double.MaxValue.
        /// </summary>
        public int FirstHit(int player, Vec3 from, Vec3 to, out double fraction, out Vec3 normal)
        {
            fraction = double.MaxValue;
            normal = Vec3.Zero;
            int best = -1;
            if (!Finite(from) || !Finite(to)) return -1;
            Vec3 delta = to - from;
            for (int i = 0; i < PieceCount; i++)
            {
                if (!Standing(player, i)) continue;
                Vec3 rel = from - PieceCenter(i);
                Vec3 halves = Layout.Pieces[i].HalfSize;
                double enter = 0, exit = 1;
                // When the segment starts inside a box, enter stays 0 and this normal is kept.
                Vec3 hit = -delta.Normalized;
                if (!Slab(rel.X, delta.X, halves.X + ProjectileRadius, Vec3.Right, ref enter, ref exit, ref hit)) continue;
                if (!Slab(rel.Y, delta.Y, halves.Y + ProjectileRadius, Vec3.Up, ref enter, ref exit, ref hit)) continue;
                if (!Slab(rel.Z, delta.Z, halves.Z + ProjectileRadius, Vec3.Forward, ref enter, ref exit, ref hit)) continue;
                if (enter < fraction) { fraction = enter; normal = hit; best = i; }
            }
            return best;
        }
        private static bool Finite(Vec3 v)
            => !double.IsNaN(v.X + v.Y + v.Z) && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z);
        /// <summary>
        /// Narrows enter and exit to where the segment lies within ±extent on one axis, and sets
        /// normal to the face crossed last; the test fails once the overlap is gone or falls
        /// outside 0 to 1.
        /// </summary>
        private static bool Slab(double p, double d, double extent, Vec3 axis, ref double enter, ref double exit, ref Vec3 normal)
        {
            if (Math.Abs(d) < 1e-10) return Math.Abs(p) <= extent;
            double near = (-extent - p) / d, far = (extent - p) / d;
            Vec3 sign = d > 0 ? -axis : axis;
            if (near > far) { double swap = near; near = far; far = swap; }
            if (near > enter) { enter = near; normal = sign; }
            exit = Math.Min(exit, far);
            return enter <= exit && exit >= 0 && enter <= 1;
        }
    }
}

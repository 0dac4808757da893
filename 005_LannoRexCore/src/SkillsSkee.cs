using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>One scoring ring of the Skee-Ball board:
    /// the ring reaching out to <c>Share</c> of the board,
    /// its wall's <c>Height</c> and the <see cref="Points"/> it
    /// scores.</summary>
    public readonly struct SkeeWall
    {
        public SkeeWall(double share, double height, int points)
        {
            Share = share;
            Height = height;
            Points = points;
        }

        public double Share { get; }

        public double Height { get; }

        public int Points { get; }
    }

    /// <summary>The Skee-Ball board's measurements:
    /// three lane lengths to choose from, a board of 1.5 m radius
    /// tilted 15 degrees up from a 0.1 m near edge, and its scoring
    /// rings.</summary>
    public static class SkeeBoardLayout
    {
        /// <summary>
        /// The lane choice is clamped into this table, so any out-of-range choice takes the nearest
        /// lane.
        /// </summary>
        public static readonly int[] LaneFeet = { 25, 35, 50 };

        public static double LaneMeters(int choice) =>
            UnitConversion.FeetToMeters(LaneFeet[Math.Max(
                0, Math.Min(LaneFeet.Length - 1, choice))]);

        public const double BallRadius = 0.075;

        public const double Thickness = 0.05;

        public const double BoardRadius = 1.5;

        public const double TiltDegrees = 15;

        public const double NearHeight = 0.1;

        public const double Gap = 0.15;

        public const double BackGap = 0.35;

        public const double BackHalfDegrees = 105;

        public const double BackHeight = 1.1;

        public const double LaneHalfWidth = 0.6;

        /// <summary>
        /// Rings are listed inner to outer, with Share rising to the full board and points falling.
        /// </summary>
        public static readonly SkeeWall[] Walls =
        {
            new SkeeWall(0.15, 0.2, 100),
            new SkeeWall(0.35, 0.17, 75),
            new SkeeWall(0.65, 0.15, 50),
            new SkeeWall(1.0, 0.13, 25),
        };

        public static double BackRadius => 1.85;

        public static double TallestMeters
        {
            get
            {
                double tallest = 0;
                foreach (var wall in Walls)
                    tallest = Math.Max(tallest, wall.Height);
                return tallest;
            }
        }

        /// <summary>
        /// The board's centre lies past the lane, the gap and one board radius: a 25 ft lane (7.62
        /// m) puts it at 7.62 + 0.15 + 1.5 = 9.27 m.
        /// </summary>
        public static double CenterDistance(double laneMeters) =>
            laneMeters + Gap + BoardRadius;

        /// <summary>
        /// Along is measured from the board's centre, so the near edge at -1.5 m sits at 0.1 m and
        /// the far edge at 0.1 + 3 × tan 15° ≈ 0.90 m.
        /// </summary>
        public static double BoardRise(double along) =>
            NearHeight + (along + BoardRadius) *
            Math.Tan(TiltDegrees * Math.PI / 180.0);
    }

    /// <summary>A player's standing best for one skills setup:
    /// the game mode — target, balls per frame, player count — plus the
    /// score and its display words frozen at that moment. Only a
    /// qualifying attempt (<see cref="SkillsBests.Qualifies"/>) earns a
    /// best.</summary>
    public sealed class SkillsBest
    {
        public string player = string.Empty;

        /// <summary>The signed-in profile the best belongs to — "" for
        /// a roster name. <see cref="SkillsBests.Find"/> matches it when
        /// it is asked, else the name.</summary>
        public string localPlayerId = string.Empty;

        public string game = string.Empty;
        public int target;
        public int balls = 1;
        public int players = 1;

        /// <summary>The score the comparison decides on.</summary>
        public double score;

        public string detail = string.Empty;
        public string date = string.Empty;

        /// <summary>Whether another best's setup matches: name, game,
        /// target, balls and player count.</summary>
        public bool SameSetup(string playerName, string gameName,
            int targetChosen, int ballsChosen, int playerCount) =>
            SkillsBests.SameName(player, playerName) &&
            string.Equals(game, gameName, StringComparison.OrdinalIgnoreCase) &&
            target == targetChosen && balls == ballsChosen &&
            players == playerCount;
    }

    /// <summary>The skills bests store: all-time bests per
    /// player and game mode, persisted as a plain JSON file. Blank or
    /// invalid input loads as an empty store.</summary>
    public sealed class SkillsBests
    {
        public const int CurrentVersion = 1;

        /// <summary>The card line for a run with mock balls: they set
        /// no best.</summary>
        public const string MockLine = "MOCK BALLS SET NO BEST";

        /// <summary>The Skills screen's empty state.</summary>
        public const string NoBestLine = "NO BEST YET";

        public int version = CurrentVersion;

        public List<SkillsBest> bests = new List<SkillsBest>();

        /// <summary>The player's current best for a setup, or null. A
        /// signed-in player's best is matched by his local id; without
        /// one, by the roster name.</summary>
        public SkillsBest Find(string playerName, string gameName,
            int target, int balls, int players, string localPlayerId = null)
        {
            if (string.IsNullOrWhiteSpace(playerName) ||
                string.IsNullOrWhiteSpace(gameName)) return null;
            // The setup is compared with the best's own name, so the name check inside SameSetup
            // always passes; the branch below decides whose best it is.
            return bests.Find(best => best != null && best.SameSetup(
                best.player, gameName, target, balls, players) &&
                (string.IsNullOrEmpty(localPlayerId)
                    ? string.IsNullOrEmpty(best.localPlayerId) &&
                          SameName(best.player, playerName)
                    : best.localPlayerId == localPlayerId));
        }

        /// <summary>Takes a candidate that beats the standing best —
        /// first time for the setup, else strictly better. Returns
        /// whether it took.</summary>
        public bool Offer(SkillsBest candidate)
        {
            if (candidate == null ||
                string.IsNullOrWhiteSpace(candidate.player) ||
                string.IsNullOrWhiteSpace(candidate.game) ||
                double.IsNaN(candidate.score) ||
                double.IsInfinity(candidate.score))
                return false;
            var standing = Find(candidate.player, candidate.game,
                candidate.target, candidate.balls, candidate.players,
                candidate.localPlayerId);
            // Equal scores do not replace the standing best.
            if (standing != null && !Better(candidate.game,
                candidate.score, standing.score))
                return false;
            // The standing best is removed before the candidate is added, so each setup holds at
            // most one best per player.
            if (standing != null) bests.Remove(standing);
            candidate.player = candidate.player.Trim();
            bests.Add(candidate);
            return true;
        }

        /// <summary>Closest to the pin, cash game and darts bests score
        /// down.</summary>
        public static bool LessIsBetter(string gameName) =>
            string.Equals(gameName, GameName(SkillsGameKind.ClosestToPin),
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(gameName, GameName(SkillsGameKind.CashGame),
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(gameName, GameName(SkillsGameKind.Darts),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether <paramref name="a"/> beats <paramref name="b"/>
        /// for the game's score direction.</summary>
        public static bool Better(string gameName, double a, double b) =>
            LessIsBetter(gameName) ? a < b : a > b;

        public static bool SameName(string a, string b) =>
            (a ?? string.Empty).Trim().Equals((b ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>The stored name of a game mode.</summary>
        public static string GameName(SkillsGameKind kind) =>
            kind == SkillsGameKind.BlockBlast ? "BlockBlastClearV4" : kind.ToString();

        /// <summary>The stored name of a game: its layout's record key
        /// for a Block Blast layout, else its mode's name.</summary>
        public static string GameName(SkillsGame game)
        {
            return game.Blast == null
                ? GameName(game.Kind) : game.Blast.Layout.RecordKey;
        }

        public static string GameName(DrillKind kind) => kind.ToString();

        /// <summary>The game's target distance in whole meters: the
        /// last target's distance, or the Block Blast distance for the
        /// player.</summary>
        public static int TargetOf(SkillsGame game, int player = 0)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            return TargetOf(game.Blast == null ?
                game.TargetDistanceMeters(game.TargetCount - 1) :
                game.Blast.Distance(player));
        }

        /// <summary>Whole meters, rounded; NaN and infinities store as 0.</summary>
        public static int TargetOf(double meters) =>
            double.IsNaN(meters) || double.IsInfinity(meters) ?
            0 : (int)Math.Round(meters);

        /// <summary>A shot qualifies only when it came from the launch
        /// monitor.</summary>
        public static bool Qualifies(string source) =>
            ShotProvenance.OriginOf(source) == ShotOrigin.Monitor;

        /// <summary>A finished run earns a best only when every attempt
        /// qualifies.</summary>
        public static bool Counts(SkillsGame game)
        {
            // A run with no attempts never earns a best.
            if (game == null || game.Attempts.Count == 0) return false;
            foreach (var attempt in game.Attempts)
                if (!Qualifies(attempt.Source)) return false;
            return true;
        }

        /// <summary>A player's run as a comparable best candidate —
        /// null for a player with no balls played, or a cash game that
        /// never completed its round.</summary>
        public static SkillsBest ResultOf(SkillsGame game, int player,
            string playerName, DistanceUnit unit, DateTime date)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (player < 0 || player >= game.PlayerCount ||
                game.ShotsTaken(player) == 0) return null;
            double score; string words;
            switch (game.Kind)
            {
                case SkillsGameKind.BlockBlast:
                    score = game.TotalPoints(player);
                    words = SkillsGameText.ResultScore(game, player);
                    break;
                case SkillsGameKind.ShotShaper:
                    // Stages dominate: each completed stage outweighs a million points, so 3
                    // stages and 250 points score 3,000,250.
                    score = game.Shape.Completed(player) * 1_000_000.0 +
                        game.TotalPoints(player);
                    words = game.Shape.Completed(player) + "/" +
                        ShotShapeRules.Stages + " SHAPES · " +
                        game.TotalPoints(player) + " PTS";
                    break;
                case SkillsGameKind.ClosestToPin:
                    score = game.Best(player).MissMeters;
                    words = DrillText.Proximity(score, unit);
                    break;
                case SkillsGameKind.Ladder:
                    int peak = game.Ladder.Peak(player);
                    int throws = game.Ladder.Balls(player);
                    // A higher peak always wins; fewer throws break ties while throws stay under
                    // 1000.
                    score = peak * 1000.0 - throws;
                    words = (game.Ladder.HasTopped(player) ? "TOP" :
                        "RUNG " + peak + " OF " + game.Ladder.Rungs) +
                        " IN " + Balls(throws);
                    break;
                case SkillsGameKind.CashGame:
                    // Only a completed round is a best.
                    if (!game.Clock.IsRound(player)) return null;
                    score = game.Clock.Balls(player);
                    words = "ROUND IN " + Balls(game.Clock.Balls(player));
                    break;
                case SkillsGameKind.Darts:
                    // Fewer points left first, then fewer balls.
                    int left = game.Darts.Left(player);
                    int balls = game.Darts.Balls(player);
                    // Points left dominate and balls break ties: 20 left in 15 balls scores
                    // 20,015, and 0 left in 30 balls scores 30.
                    score = left * 1000.0 + balls;
                    words = game.Darts.HasWon(player) ?
                        "301 IN " + Balls(balls) :
                        left + " LEFT";
                    break;
                case SkillsGameKind.Battleship:
                    // More hits first, then fewer balls.
                    int hits = game.Battleship.Hits(player);
                    int fired = game.Battleship.Balls(player);
                    // More hits first; fewer balls break ties while under 1000.
                    score = hits * 1000.0 - fired;
                    words = hits + (hits == 1 ? " HIT IN " : " HITS IN ") +
                        Balls(fired);
                    break;
                default:
                    score = game.TotalPoints(player);
                    words = game.TotalPoints(player)
                        .ToString(CultureInfo.InvariantCulture) + " PTS";
                    break;
            }
            return new SkillsBest
            {
                player = (playerName ?? string.Empty).Trim(),
                game = GameName(game),
                target = TargetOf(game, player),
                balls = game.ShotsPerTarget,
                players = game.PlayerCount,
                score = score,
                detail = words,
                date = DateOf(date),
            };
        }

        /// <summary>A complete drill station, or null for a player with none.</summary>
        public static SkillsBest ResultOf(DrillGame game, int player,
            string playerName, DistanceUnit unit, DateTime date)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (player < 0 || player >= game.PlayerCount ||
                game.BallsPlayed(player) == 0) return null;
            int points = game.TotalPoints(player);
            return new SkillsBest
            {
                player = (playerName ?? string.Empty).Trim(),
                game = GameName(game.Kind),
                target = game.Stations.Count,
                balls = game.BallsPerStation,
                players = game.PlayerCount,
                score = points,
                detail = DrillText.Points(game.Kind, points, unit),
                date = DateOf(date),
            };
        }

        private static string Balls(int count) =>
            count + (count == 1 ? " BALL" : " BALLS");

        /// <summary>
        /// Invariant culture keeps the stored date in the same form in every locale.
        /// </summary>
        public static string DateOf(DateTime date) =>
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>The card's best line for a basic run: a new
        /// best names the player when several play, a non-best reads
        /// the standing best back, and a mock attempt sets no best. Null
        /// when there is nothing to say.</summary>
        public static string CardLine(string playerName, bool several,
            SkillsBest best, bool isNew, bool mock)
        {
            if (mock) return MockLine;
            string name = (playerName ?? string.Empty).Trim().ToUpperInvariant();
            // The name is left out when only one plays or the name is blank.
            if (isNew) return !several || name.Length == 0 ?
                "NEW BEST!" : "NEW BEST FOR " + name + "!";
            return best == null ? null :
                (several && name.Length > 0 ? name + "'S BEST " :
                    "YOUR BEST ") + best.detail;
        }

        /// <summary>The selection screen's preview line: the
        /// setup's standing best with its date, or NoBestLine when the
        /// setup has none.</summary>
        public static string ScreenLine(SkillsBest best) =>
            best == null ? NoBestLine :
            "YOUR BEST: " + best.detail +
            (string.IsNullOrEmpty(best.date) ? string.Empty :
                "   ·   " + best.date);

        /// <summary>In-code migration and repair: blank or invalid
        /// entries drop, duplicate setups keep their best, and the
        /// version stamps current.</summary>
        public void Sanitize()
        {
            if (bests == null) bests = new List<SkillsBest>();
            bests.RemoveAll(best => best == null ||
                string.IsNullOrWhiteSpace(best.player) ||
                string.IsNullOrWhiteSpace(best.game) ||
                double.IsNaN(best.score) || double.IsInfinity(best.score));
            var kept = new List<SkillsBest>();
            foreach (var best in bests)
            {
                best.player = best.player.Trim();
                best.detail = best.detail ?? string.Empty;
                best.date = best.date ?? string.Empty;
                // Duplicates are matched by the same rule as Find, so a repaired store has what
                // Offer would have kept.
                var standing = kept.Find(other => other.SameSetup(
                    other.player, best.game, best.target, best.balls,
                    best.players) &&
                    (string.IsNullOrEmpty(best.localPlayerId)
                        ? string.IsNullOrEmpty(other.localPlayerId) &&
                              SameName(other.player, best.player)
                        : other.localPlayerId == best.localPlayerId));
                if (standing == null) kept.Add(best);
                else if (Better(best.game, best.score, standing.score))
                    kept[kept.IndexOf(standing)] = best;
            }
            bests = kept;
            version = CurrentVersion;
        }

        /// <summary>
        /// Unknown members are ignored and nulls are not written, so an older or newer file still
        /// loads.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings s_json =
            new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                MissingMemberHandling =
                    Newtonsoft.Json.MissingMemberHandling.Ignore,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            };

        public string ToJson() =>
            Newtonsoft.Json.JsonConvert.SerializeObject(this, s_json);

        /// <summary>Parses saved JSON; blank or invalid input is an
        /// empty, current store.</summary>
        public static SkillsBests FromJson(string json)
        {
            SkillsBests bests = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    bests = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<SkillsBests>(json, s_json);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    bests = null;
                }
            }
            bests = bests ?? new SkillsBests();
            // Every load runs through Sanitize, so a parsed file is repaired and stamped current
            // before use.
            bests.Sanitize();
            return bests;
        }

        /// <summary>The file's bests, or an empty store when the file
        /// is missing, blank, invalid or unreadable.</summary>
        public static SkillsBests Load(string path)
        {
            try
            {
                return FromJson(!string.IsNullOrEmpty(path) &&
                    System.IO.File.Exists(path) ?
                    System.IO.File.ReadAllText(path) : null);
            }
            catch (Exception x) when (x is System.IO.IOException ||
                x is UnauthorizedAccessException)
            {
                return new SkillsBests();
            }
        }

        /// <summary>Saves the file — JSON to a sibling temp file, then
        /// a move — creating the folder when needed. False on an empty
        /// path or an I/O failure.</summary>
        public bool Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string folder = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    System.IO.Directory.CreateDirectory(folder);
                // The JSON is written in full to a temp file first, so a failed write leaves the
                // old file in place.
                string temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, ToJson());
                // The old file is deleted before the move, since File.Move throws when the target
                // already exists; a failure between the two leaves only the temp file.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(temp, path);
                return true;
            }
            catch (Exception x) when (x is System.IO.IOException ||
                x is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

/*
 * Keeps a player's saved history of shots, rounds and skills games, and works out the career
 * figures from those lists instead of storing them. It also picks the round-over highlights from a
 * finished round's strokes. Pick filters the strokes and sorts them into play order, then finds
 * each hole's cup. It takes scoring moments and long hole-outs first, then the best remaining
 * drive, approach and holed putt, tops up to Fewest if needed, and returns the picks in play
 * order. Title, Detail and Count turn a pick into display text. StatsFilter selects shots and
 * ClubStatistics summarises one club's shots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    public sealed class LocalPlayerRecord
    {
        public PlayerProfile profile;
        public List<ShotRecord> shots = new List<ShotRecord>();
        public List<LocalRoundRecord> rounds = new List<LocalRoundRecord>();
        public List<LocalSkillsRecord> skills = new List<LocalSkillsRecord>();

        // Derived from the histories already held, so the save never records the same fact twice.
        [JsonIgnore] public int ShotCount => shots.Count(s => !s.Excluded);
        /// <summary>
        /// DefaultIfEmpty(0) gives 0 when every shot is excluded or none exist; Average or Max on
        /// an empty sequence would throw instead.
        /// </summary>
        [JsonIgnore] public double AverageCarry => shots.Where(s => !s.Excluded).Select(s => s.CarryMeters).DefaultIfEmpty(0).Average();
        [JsonIgnore] public double LongestShot => shots.Where(s => !s.Excluded).Select(s => s.TotalMeters).DefaultIfEmpty(0).Max();
        /// <summary>
        /// Sums every round, complete or not, whereas CompletedRounds counts only the complete
        /// ones.
        /// </summary>
        [JsonIgnore] public int HolesPlayed => rounds.Sum(r => r.holes);
        [JsonIgnore] public int Strokes => rounds.Sum(r => r.strokes);
        [JsonIgnore] public int CompletedRounds => rounds.Count(r => r.complete);
        [JsonIgnore] public int CompletedSkills => skills.Count(g => g.complete);
    }

    /// <summary>Completed round or practice — enough for the career totals, not a scorecard.</summary>
    public sealed class LocalRoundRecord
    {
        public string id;
        public string course;
        public RoundFormat format;
        public int holes;
        public int strokes;
        public int toPar;
        public bool complete;
        /// <summary>
        /// A record created or read without a saved time keeps the moment it was constructed.
        /// </summary>
        public DateTime savedUtc = DateTime.UtcNow;
    }

    public sealed class LocalSkillsRecord
    {
        public SkillsGameKind kind;
        public int stars;
        public int shots;
        public int points;
        public string difficulty;
        public double targetMeters;
        public bool complete;
        public string id;
        public DateTime savedUtc = DateTime.UtcNow;
    }

    /// <summary>One stroke of a finished round's book — what <see cref="RoundHighlights"/> picks from.</summary>
    public sealed class HighlightShot
    {
        public int Index;
        public int Player;
        public int Hole;
        public int Par;
        public int Stroke;
        /// <summary>
        /// On the ball's last stroke of a hole this is compared against Par to find eagles and
        /// better; a value below 1 marks a practice shot.
        /// </summary>
        public int HoleStrokes;
        public bool Conceded;
        public bool IsPutt;
        public bool Holed;
        public Vec3 Start;
        public Vec3 Rest;
        /// <summary>
        /// Optional; when no stroke on a hole has a pin, CupsOf uses where the first holed ball
        /// came to rest.
        /// </summary>
        public Vec3? Cup;
        public double TotalMeters;
        public string RestLie = string.Empty;
        public DateTime Time;
    }

    public sealed class Highlight
    {
        public Highlight(HighlightShot shot, HighlightKind kind, double meters, bool best)
        {
            Shot = shot;
            Kind = kind;
            Meters = meters;
            Best = best;
        }

        public HighlightShot Shot { get; }
        public HighlightKind Kind { get; }
        public double Meters { get; }
        /// <summary>
        /// True only for the first entry of a sorted drive, approach or putt pool; Title uses it to
        /// choose the superlative wording.
        /// </summary>
        public bool Best { get; }
    }

    /// <summary>
    /// The standout moments on the round-over screen, chosen from a finished round's book.
    /// </summary>
    public static class RoundHighlights
    {
        /// <summary>
        /// Most caps the number of picks; Fewest is the count the top-up loop in Pick tries to
        /// reach from the remaining pools.
        /// </summary>
        public const int Most = 5;
        public const int Fewest = 3;
        public const double LongPuttMeters = 3.0;
        public const double HoledOutFromMeters = 5.0;
        public const double ApproachFromMeters = 40.0;
        public const double ApproachWithinMeters = 10.0;
        public const double ShortestDriveMeters = 90.0;

        // A next stroke from within a metre of where this one was struck means it was played over...
        private const double PlayedAgainWithin = 1.0;

        // ...unless this one barely moved: a fluff is not a shot played over.
        private const double WentSomewhere = 5.0;

        /// <summary>
        /// Up to five moments from a finished round, in the order played: the scoring moments
        /// first, then the longest drive, the closest approach and the longest holed putt, then
        /// further drive/approach/putt picks in turn until there are three. Fewer only when the
        /// strokes aren't there.
        /// </summary>
        public static List<Highlight> Pick(IReadOnlyList<HighlightShot> shots)
        {
            // A null list, null entries, and strokes with no hole or stroke number are dropped, so
            // a null input yields an empty result.
            var played = new List<HighlightShot>();
            if (shots != null)
            {
                foreach (var shot in shots)
                {
                    if (shot != null && shot.Hole > 0 && shot.Stroke > 0) played.Add(shot);
                }
            }
            // NextOnTheHole and PreviousOnTheHole scan neighbours and stop at the first stroke on
            // another hole, so they depend on this hole-first order.
            played.Sort(InOrder);
            var cups = CupsOf(played);

            var moments = new List<Highlight>();
            // A shot can back only one highlight: every pick goes through picked.Add, and the
            // pools skip shots already in the set.
            var picked = new HashSet<HighlightShot>();
            AddScoringMoments(played, cups, moments, picked);
            foreach (var shot in played)
            {
                var from = FromCup(shot, cups);
                // Catches non-putt hole-outs from 5 m or more that were not already taken as a
                // scoring moment; a hole in one fails picked.Add here and is not listed twice.
                if (!shot.IsPutt && shot.Holed && from >= HoledOutFromMeters && picked.Add(shot))
                    moments.Add(new Highlight(shot, HighlightKind.HoledOut, from, false));
            }
            // Orders moments by the declared order of HighlightKind, and within a kind by
            // distance, largest first, so the cap below keeps the earlier kinds.
            moments.Sort((a, b) => a.Kind == b.Kind ? b.Meters.CompareTo(a.Meters) : a.Kind.CompareTo(b.Kind));

            // What is left to choose from, each class longest- or closest-first — and nothing
            // that was played over.
            var drives = Drives(played, picked);
            var approaches = Approaches(played, cups, picked);
            var putts = Putts(played, cups, picked);

            var picks = new List<Highlight>();
            foreach (var moment in moments)
            {
                // Scoring moments take priority; with more than five, the ones later in the sort
                // are dropped.
                if (picks.Count >= Most) break;
                picks.Add(moment);
            }
            foreach (var winner in new[] { drives, approaches, putts })
            {
                // Each pool contributes its best entry only while there is room under Most.
                if (picks.Count >= Most || winner.Count == 0) continue;
                picks.Add(winner[0]);
            }
            // Starts at index 1 because index 0 of each pool was offered above. Example: no
            // moments, three drives and nothing else gives drive 0, then drive 1 when extra is 1
            // and drive 2 when extra is 2, for three picks.
            for (var extra = 1; picks.Count < Fewest; extra++)
            {
                var any = false;
                foreach (var pool in new[] { drives, approaches, putts })
                {
                    if (extra >= pool.Count || picks.Count >= Fewest) continue;
                    picks.Add(pool[extra]);
                    any = true;
                }
                // Stops once no pool has an entry at this depth, which is how fewer than three
                // picks can come back.
                if (!any) break;
            }

            // Returns the picks in the order they were played, using each shot's position in the
            // sorted list.
            picks.Sort((a, b) => played.IndexOf(a.Shot).CompareTo(played.IndexOf(b.Shot)));
            return picks;
        }

        private static void AddScoringMoments(
            List<HighlightShot> played,
            Dictionary<int, Vec3> cups,
            List<Highlight> moments,
            HashSet<HighlightShot> picked)
        {
            for (var i = 0; i < played.Count; i++)
            {
                var shot = played[i];
                // Par under 3 also counts as practice.
                if (shot.HoleStrokes < 1 || shot.Par < 3) continue;        // a practice shot
                if (NextOnTheHole(played, i) >= 0) continue;               // not the ball's last on it
                if (!shot.Holed && !shot.Conceded) continue;               // still somewhere on it

                var left = FromCup(shot, cups);
                // A hole in one needs the first stroke to be holed with one stroke on the hole;
                // its distance is the start-to-cup span.
                if (shot.HoleStrokes == 1 && shot.Holed && shot.Stroke == 1)
                {
                    if (picked.Add(shot)) moments.Add(new Highlight(shot, HighlightKind.HoleInOne, left, false));
                    continue;
                }
                // Only eagle or better goes on. Example: par 5 holed in 3 gives 3 <= 3 and Eagle;
                // holed in 2 gives 2 <= 2 and Albatross.
                if (shot.HoleStrokes > shot.Par - 2) continue;
                var kind = shot.HoleStrokes <= shot.Par - 3 ? HighlightKind.Albatross : HighlightKind.Eagle;
                var story = shot;
                var meters = left;
                if (shot.Conceded)
                {
                    // A conceded ball is not holed, so Left measures how far from the cup it
                    // stopped.
                    meters = Left(shot, cups);
                }
                else if (left < (shot.IsPutt ? LongPuttMeters : HoledOutFromMeters))
                {
                    var earlier = PreviousOnTheHole(played, i);
                    if (earlier >= 0 && !double.IsNaN(Left(played[earlier], cups)))
                    {
                        story = played[earlier];                           // nobody holes a putt a foot long
                        meters = Left(story, cups);
                    }
                }
                if (picked.Add(story)) moments.Add(new Highlight(story, kind, meters, false));
            }
        }

        private static List<Highlight> Drives(List<HighlightShot> played, HashSet<HighlightShot> picked)
        {
            var drives = new List<HighlightShot>();
            for (var i = 0; i < played.Count; i++)
            {
                var shot = played[i];
                // Only tee shots on par 4 and longer count as drives.
                if (shot.Stroke != 1 || shot.Par < 4 || shot.IsPutt) continue;
                if (picked.Contains(shot) || PlayedAgain(played, i)) continue;
                // The drive must come to rest on fairway or green. The comparison trims the lie
                // and ignores case.
                if (!IsLie(shot, "Fairway") && !IsLie(shot, "Green")) continue;
                // Drives with a NaN or infinite total, or one under 90 m, are left out.
                if (IsNumber(shot.TotalMeters) && shot.TotalMeters >= ShortestDriveMeters) drives.Add(shot);
            }
            drives.Sort((a, b) => b.TotalMeters.CompareTo(a.TotalMeters));
            // drives is already sorted here, so Best marks the longest drive.
            return drives.ConvertAll(shot =>
                new Highlight(shot, HighlightKind.Drive, shot.TotalMeters, ReferenceEquals(shot, drives[0])));
        }

        private static List<Highlight> Approaches(
            List<HighlightShot> played,
            Dictionary<int, Vec3> cups,
            HashSet<HighlightShot> picked)
        {
            var approaches = new List<HighlightShot>();
            for (var i = 0; i < played.Count; i++)
            {
                var shot = played[i];
                // Holed strokes are left out because hole-outs are taken earlier as HoledOut or
                // scoring moments.
                if (shot.IsPutt || shot.Holed || picked.Contains(shot) || PlayedAgain(played, i) ||
                    IsLie(shot, "Water")) continue;
                var from = FromCup(shot, cups);
                var left = Left(shot, cups);
                // Both distances are NaN when the hole has no known cup, and a comparison with NaN
                // is false, so such strokes drop out. Example: struck from 60 m, finished 4 m
                // away, so it qualifies.
                if (from >= ApproachFromMeters && left <= ApproachWithinMeters) approaches.Add(shot);
            }
            // Closest finish first, so approaches[0] is the best.
            approaches.Sort((a, b) => Left(a, cups).CompareTo(Left(b, cups)));
            return approaches.ConvertAll(shot =>
                new Highlight(shot, HighlightKind.Approach, Left(shot, cups), ReferenceEquals(shot, approaches[0])));
        }

        private static List<Highlight> Putts(
            List<HighlightShot> played,
            Dictionary<int, Vec3> cups,
            HashSet<HighlightShot> picked)
        {
            var putts = new List<HighlightShot>();
            foreach (var shot in played)
            {
                if (!shot.IsPutt || !shot.Holed || picked.Contains(shot)) continue;
                var from = FromCup(shot, cups);
                // Holed putts from under 3 m are not kept; the rest are ordered longest first.
                if (from >= LongPuttMeters) putts.Add(shot);
            }
            putts.Sort((a, b) => FromCup(b, cups).CompareTo(FromCup(a, cups)));
            return putts.ConvertAll(shot =>
                new Highlight(shot, HighlightKind.PuttHoled, FromCup(shot, cups), ReferenceEquals(shot, putts[0])));
        }

        public static string Title(Highlight highlight)
        {
            if (highlight == null) return string.Empty;
            switch (highlight.Kind)
            {
                case HighlightKind.HoleInOne: return "HOLE IN ONE";
                case HighlightKind.Albatross: return "ALBATROSS";
                case HighlightKind.Eagle: return "EAGLE";
                case HighlightKind.HoledOut: return "HOLED OUT";
                case HighlightKind.PuttHoled: return highlight.Best ? "LONGEST PUTT HOLED" : "PUTT HOLED";
                case HighlightKind.Approach: return highlight.Best ? "CLOSEST APPROACH" : "APPROACH";
                // Drive falls to this default branch, as would any kind not listed.
                default: return highlight.Best ? "LONGEST DRIVE" : "DRIVE";
            }
        }

        public static string Detail(Highlight highlight, string player, DistanceUnit unit)
        {
            if (highlight == null) return string.Empty;
            // A blank name leaves out the player prefix; otherwise the name is trimmed and
            // upper-cased.
            var who = string.IsNullOrWhiteSpace(player) ? string.Empty : player.Trim().ToUpperInvariant() + "   ·   ";
            var hole = "HOLE " + highlight.Shot.Hole.ToString(CultureInfo.InvariantCulture);
            // A NaN, infinite or negative distance shows only the player and hole.
            if (!IsNumber(highlight.Meters) || highlight.Meters < 0) return who + hole;
            // Drives are formatted with DrillText.WholeDistance; every other kind uses
            // DrillText.Proximity.
            var span = highlight.Kind == HighlightKind.Drive
                ? DrillText.WholeDistance(highlight.Meters, unit)
                : DrillText.Proximity(highlight.Meters, unit);
            return who + hole + "   ·   " + span;
        }

        public static string Count(int index, int count)
        {
            var culture = CultureInfo.InvariantCulture;
            // index is zero-based: Count(0, 4) gives "HIGHLIGHTS   ·   1 OF 4".
            return "HIGHLIGHTS   ·   " + (index + 1).ToString(culture) + " OF " + count.ToString(culture);
        }

        private static int InOrder(HighlightShot a, HighlightShot b)
        {
            if (a.Hole != b.Hole) return a.Hole.CompareTo(b.Hole);
            // Time comes before player, so on a shared hole the players' strokes interleave as
            // they were struck; stroke number only breaks exact ties.
            if (a.Time != b.Time) return a.Time.CompareTo(b.Time);
            if (a.Player != b.Player) return a.Player.CompareTo(b.Player);
            return a.Stroke.CompareTo(b.Stroke);
        }

        private static Dictionary<int, Vec3> CupsOf(List<HighlightShot> played)
        {
            // A recorded pin wins; otherwise the rest of the first ball holed there stands in for the cup.
            var cups = new Dictionary<int, Vec3>();
            foreach (var shot in played)
            {
                // When several strokes on a hole carry a pin, the last one in play order
                // overwrites the earlier ones.
                if (shot.Cup.HasValue) cups[shot.Hole] = shot.Cup.Value;
            }
            foreach (var shot in played)
            {
                if (!shot.Holed || cups.ContainsKey(shot.Hole)) continue;
                // Uses the first holed ball in play order, because any later one finds the key
                // already present.
                cups[shot.Hole] = shot.Rest;
            }
            return cups;
        }

        private static double FromCup(HighlightShot shot, Dictionary<int, Vec3> cups)
        {
            if (cups.TryGetValue(shot.Hole, out var cup))
            {
                // The distance from where the stroke was struck to the cup, as
                // Vec3.HorizontalMagnitude of their difference.
                return (shot.Start - cup).HorizontalMagnitude;
            }
            // When no cup is known, a holed stroke falls back to its own start-to-rest span; any
            // other stroke returns NaN.
            return shot.Holed ? (shot.Start - shot.Rest).HorizontalMagnitude : double.NaN;
        }

        private static double Left(HighlightShot shot, Dictionary<int, Vec3> cups)
        {
            // Zero for any holed stroke; otherwise the rest-to-cup distance, or NaN when the hole
            // has no cup.
            if (shot.Holed) return 0;
            return cups.TryGetValue(shot.Hole, out var cup) ? (shot.Rest - cup).HorizontalMagnitude : double.NaN;
        }

        private static int NextOnTheHole(List<HighlightShot> played, int at)
        {
            var shot = played[at];
            for (var i = at + 1; i < played.Count; i++)
            {
                if (played[i].Hole != shot.Hole) break;
                // Returns the index of the same player's next stroke on this hole, or -1 if this
                // was their last stroke there.
                if (played[i].Player == shot.Player) return i;
            }
            return -1;
        }

        private static int PreviousOnTheHole(List<HighlightShot> played, int at)
        {
            var shot = played[at];
            for (var i = at - 1; i >= 0; i--)
            {
                if (played[i].Hole != shot.Hole) break;
                if (played[i].Player == shot.Player) return i;
            }
            return -1;
        }

        private static bool PlayedAgain(List<HighlightShot> played, int at)
        {
            var next = NextOnTheHole(played, at);
            // Example: a drive that travels 200 m, followed by the same player's next stroke from
            // within 1 m of the same tee spot, counts as replayed. It is then kept out of the
            // drive and approach pools.
            return next >= 0
                && (played[next].Start - played[at].Start).HorizontalMagnitude <= PlayedAgainWithin
                && (played[at].Rest - played[at].Start).HorizontalMagnitude > WentSomewhere;
        }

        private static bool IsLie(HighlightShot shot, string lie)
        {
            // A null lie is treated as empty, so it matches no named lie.
            return string.Equals((shot.RestLie ?? string.Empty).Trim(), lie, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// One recorded stroke: the measurement, plus where the shot was struck and which
    /// session it belongs to.
    /// </summary>
    public sealed class ShotRecord
    {
        public int Player;
        public int Number { get; internal set; }
        public string PlayerName = string.Empty;
        public string LocalPlayerId = string.Empty;
        /// <summary>
        /// Each new record gets a fresh 32-hex-digit id with no hyphens; Clone copies the field, so
        /// a clone shares its source's id.
        /// </summary>
        public string LocalShotId = Guid.NewGuid().ToString("N");
        public string SessionId = string.Empty;     // empty on legacy history lines

        [JsonIgnore]   // derived from SessionId, which is what gets written
        public string HistorySessionId =>
            !string.IsNullOrEmpty(SessionId)
                ? SessionId
                : "legacy:" + TimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public string ClubCode = string.Empty;
        public ShotVenue Venue;

        // Offline = lateral side.
        public double CarryMeters;
        public double TotalMeters;
        public double CarryOfflineMeters;
        public double TotalOfflineMeters;
        public double ApexMeters;
        public double BallSpeedMps;
        public double LaunchAngleRad;
        public double AzimuthRad;
        public double SpinRadPerSec;
        public double SpinAxisRad;

        // Optional facts; older rows omit them.
        public StrikeKind Strike;
        public double? ClubSpeedMps;
        public double? AttackRad;
        public double? PathRad;
        public double? FaceToPathRad;
        public double? SmashFactor;
        public bool CleanLie = true;

        /// <summary>
        /// The attribute lets Json.NET use the internal setter, so the flag survives a save and
        /// reload.
        /// </summary>
        [JsonProperty]
        public bool Excluded { get; internal set; }
        public string Source = string.Empty;
        public DateTime TimeUtc = DateTime.UtcNow;

        public ShotGrade Grade;
        public double? GradeMeantMeters;

        public ShotRecord Clone()
        {
            return (ShotRecord)MemberwiseClone();   // the six optionals are values, so a shallow copy is a deep one
        }
    }

    public struct StatsFilter
    {
        public string SessionId;   // exact session, or null/empty for every session
        public string LocalPlayerId;
        public int? Player;        // player index, or null for everyone
        public ShotVenue? Venue;   // or null for every venue

        /// <summary>
        /// Each unset criterion places no limit, so a default filter accepts every non-null shot.
        /// The session test uses HistorySessionId, so a legacy-day id selects that day's legacy
        /// shots.
        /// </summary>
        public bool Accepts(ShotRecord shot)
        {
            return shot != null
                && (string.IsNullOrEmpty(SessionId) || shot.HistorySessionId == SessionId)
                && (string.IsNullOrEmpty(LocalPlayerId) || shot.LocalPlayerId == LocalPlayerId)
                && (!Player.HasValue || shot.Player == Player.Value)
                && (!Venue.HasValue || shot.Venue == Venue.Value);
        }
    }

    /// <summary>
    /// Dispersion summary for one club.
    /// </summary>
    public sealed class ClubStatistics
    {
        public Club Club { get; internal set; }
        public int Count { get; internal set; }
        public double CarryMean { get; internal set; }
        public double CarrySd { get; internal set; }
        public double CarryMin { get; internal set; }
        public double CarryMax { get; internal set; }
        public double TotalMean { get; internal set; }
        public double OfflineMean { get; internal set; }
        public double OfflineSd { get; internal set; }
        public double BallSpeedMean { get; internal set; }
        public double LaunchMean { get; internal set; }
        public double SpinMean { get; internal set; }
        public double ApexMean { get; internal set; }

        /// <summary>
        /// Average clubhead speed and smash factor over the strikes that recorded them.
        /// </summary>
        public double? ClubSpeedMean { get; internal set; }
        public double? SmashMean { get; internal set; }

        /// <summary>
        /// Carry gap to the next club, for the "distance gap" row. Null when not known.
        /// </summary>
        public double? GapToNextMeters { get; internal set; }

        public bool NextIsNeighbour { get; internal set; }

        /// <summary>
        /// Whether the gap to the neighbouring club is out of line: under six yards, or wider
        /// than 35 yards for drivers and woods and 22 yards for the rest.
        /// </summary>
        public bool GapIsOdd
        {
            get
            {
                // Gives no verdict when the gap is unknown or the next club is not a neighbour.
                if (!GapToNextMeters.HasValue || !NextIsNeighbour) return false;
                var gap = UnitConversion.MetersTo(DistanceUnit.Yards, GapToNextMeters.Value);
                var woodish = Club.Category == ClubCategory.Driver || Club.Category == ClubCategory.Wood;
                // Example: a 25-yard gap is odd for an iron but not for a driver or wood, whose
                // limit is 35; any gap under 6 yards is odd for every club.
                return gap < NarrowestGapYards || gap > (woodish ? WidestWoodGapYards : WidestGapYards);
            }
        }

        private const double NarrowestGapYards = 6.0;  // a gap shorter than this is odd, in yards
        private const double WidestGapYards = 22.0;
        private const double WidestWoodGapYards = 35.0;

        public IReadOnlyList<ShotRecord> Shots { get; internal set; }
    }
}

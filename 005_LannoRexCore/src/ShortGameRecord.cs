using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>
    /// One ball played in a short game: the distance it was played from, whether it was
    /// holed, and where it came to rest measured from the hole (none when it never came
    /// back to a spot in play).
    /// </summary>
    public sealed class ShortGameBall
    {
        /// <summary>
        /// These lowercase field names are the JSON property names of saved records; renaming one
        /// drops that value from files already saved.
        /// </summary>
        public ShortGameKind kind;
        public double from;
        public bool holed;
        public double? rest;

        /// <summary>Whether it came to rest on the green; absent reads as off the green.</summary>
        public bool onGreen;

        public string player = string.Empty;
        public string session = string.Empty;
        public string date = string.Empty;

        /// <summary>
        /// How many shots the ball needed to be holed, when it was played out; read for
        /// up and down.
        /// </summary>
        public int? strokes;

        /// <summary>Whether a putt finished past the hole rather than short; absent when not known.</summary>
        public bool? past;

        /// <summary>Whether it was a trial ball, left out when a player's balls are read across sessions.</summary>
        public bool mock;
    }

    /// <summary>
    /// What the balls played from one distance band add up to: the balls, the holed,
    /// the rests summed for the average miss, how many came to rest on the green, and
    /// how many of those played out got up and down in two.
    /// </summary>
    public sealed class ShortGameBand
    {
        public string Name = string.Empty;
        public double FromMeters;
        public double ToMeters;
        public int Balls;
        public int Holed;
        public int InPlay;
        public double RestSum;
        public int OnGreen;
        public int PlayedOut;
        public int UpAndDown;

        public double? AverageMiss
        {
            // Averages the rests over the in-play balls not holed; null when there are none, so a
            // band with no misses shows no average rather than zero.
            get { return InPlay - Holed > 0 ? RestSum / (InPlay - Holed) : (double?)null; }
        }
    }

    /// <summary>
    /// The record of the short game balls played, kept ball by ball so the distances
    /// can be banded and the averages recomputed, and saved as JSON. Used from the
    /// session thread alone.
    /// </summary>
    public sealed class ShortGameRecord
    {
        public const int CurrentVersion = 1;
        public const int MostBalls = 20000;

        public int version = CurrentVersion;
        public List<ShortGameBall> balls = new List<ShortGameBall>();

        private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };

        public void Add(ShortGameBall ball)
        {
            if (ball == null)
                return;

            balls.Add(ball);

            // Only the newest MostBalls are kept; the oldest balls are dropped first.
            if (balls.Count > MostBalls)
                balls.RemoveRange(0, balls.Count - MostBalls);
        }

        /// <summary>
        /// The balls of one player and kind: of one session, or of every session but the
        /// trial balls when no session is given.
        /// </summary>
        public IEnumerable<ShortGameBall> Of(string player, ShortGameKind kind, string session)
        {
            // A given session is matched exactly (ordinal) and includes trial balls; a null
            // session spans all sessions but leaves the trial balls out.
            foreach (ShortGameBall ball in balls)
                if (ball != null && ball.kind == kind && SkillsBests.SameName(ball.player, player)
                    && (session != null
                        ? string.Equals(ball.session, session, StringComparison.Ordinal)
                        : !ball.mock))
                    yield return ball;
        }

        /// <summary>The band edges of a kind, in meters, in order, from the zero band up.</summary>
        public static double[] Edges(ShortGameKind kind, DistanceUnit unit)
        {
            if (kind == ShortGameKind.Putting)
                return unit == DistanceUnit.Yards
                    ? Array.ConvertAll(new double[] { 3.0, 6.0, 10.0, 15.0, 25.0, 40.0 }, UnitConversion.FeetToMeters)
                    : new double[] { 1.0, 2.0, 3.0, 5.0, 8.0, 12.0 };
            double[] edges = { 10.0, 20.0, 30.0, 40.0 };
            return unit == DistanceUnit.Yards ? Array.ConvertAll(edges, UnitConversion.YardsToMeters) : edges;
        }

        /// <summary>The band of the edges a distance falls in, counted from zero.</summary>
        public static int BandOf(double meters, double[] edges)
        {
            int band = 0;
            // A distance on an edge falls into the band above it, e.g. metric putt edges 1, 2, 3…:
            // 2.5 m gives band 2 and 3.0 m gives band 3; past the last edge gives edges.Length.
            while (band < edges.Length && meters >= edges[band] - 1e-6)
                band++;
            return band;
        }

        /// <summary>The names the bands are shown by, in the player's units.</summary>
        public static string BandName(ShortGameKind kind, DistanceUnit unit, double[] edges, int band)
        {
            bool feet = kind == ShortGameKind.Putting && unit == DistanceUnit.Yards;

            string Whole(double meters)
            {
                return Math.Round(feet ? UnitConversion.MetersToFeet(meters) : UnitConversion.MetersTo(unit, meters))
                    .ToString("F0", CultureInfo.InvariantCulture);
            }

            string suffix = feet ? " FT" : unit == DistanceUnit.Yards ? " YD" : " M";

            // The band past the last edge is open-ended, e.g. "12+ M".
            if (band >= edges.Length)
                return Whole(edges[edges.Length - 1]) + "+" + suffix;

            return (band == 0 ? "0" : Whole(edges[band - 1])) + "–" + Whole(edges[band]) + suffix;
        }

        /// <summary>
        /// Tallies a list of balls into the bands of <see cref="Edges"/> by the distance
        /// they were played from.
        /// </summary>
        public static IReadOnlyList<ShortGameBand> Bands(IEnumerable<ShortGameBall> from, ShortGameKind kind, DistanceUnit unit)
        {
            double[] edges = Edges(kind, unit);
            // There is one more band than there are edges, because the last band is open-ended.
            List<ShortGameBand> bands = new List<ShortGameBand>(edges.Length + 1);

            for (int i = 0; i <= edges.Length; i++)
                bands.Add(new ShortGameBand
                {
                    Name = BandName(kind, unit, edges, i),
                    FromMeters = i == 0 ? 0.0 : edges[i - 1],
                    ToMeters = i < edges.Length ? edges[i] : double.PositiveInfinity
                });

            if (from == null)
                return bands;

            foreach (ShortGameBall ball in from)
            {
                if (ball == null)
                    continue;

                ShortGameBand band = bands[BandOf(ball.from, edges)];
                band.Balls++;

                if (ball.holed)
                    band.Holed++;

                // A ball with a rest counts as in play; only the balls not holed add
                // their rest to the average miss.
                if (ball.rest.HasValue)
                {
                    band.InPlay++;
                    if (!ball.holed)
                        band.RestSum += ball.rest.Value;
                }

                // A holed ball counts as on the green even though onGreen may be false.
                if (ball.onGreen || ball.holed)
                    band.OnGreen++;

                // A ball played out is read for up and down.
                if (ball.strokes.HasValue)
                {
                    band.PlayedOut++;
                    // Holed in at most two shots counts as up and down.
                    if (ball.strokes.Value <= 2)
                        band.UpAndDown++;
                }
            }

            return bands;
        }

        /// <summary>The band a distance falls in, of the balls a game has played so far.</summary>
        public static ShortGameBand BandFor(IEnumerable<ShortGameBall> from, ShortGameKind kind, DistanceUnit unit, double meters)
        {
            IReadOnlyList<ShortGameBand> bands = Bands(from, kind, unit);
            // All bands are tallied just to pick one; callers get a fresh band with no shared
            // state.
            return bands[BandOf(meters, Edges(kind, unit))];
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, s_json);
        }

        public static ShortGameRecord FromJson(string json)
        {
            ShortGameRecord record = null;

            // Empty or unreadable JSON yields an empty record rather than an exception.
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    record = JsonConvert.DeserializeObject<ShortGameRecord>(json, s_json);
                }
                catch (JsonException)
                {
                    record = null;
                }
            }

            record = record ?? new ShortGameRecord();
            record.balls = record.balls ?? new List<ShortGameBall>();
            // Drops balls whose kind or distance could not be banded; a NaN or negative distance
            // would otherwise fall into the zero band.
            record.balls.RemoveAll(ball => ball == null
                || !Enum.IsDefined(typeof(ShortGameKind), ball.kind)
                || double.IsNaN(ball.from) || ball.from < 0.0);

            if (record.balls.Count > MostBalls)
                record.balls.RemoveRange(0, record.balls.Count - MostBalls);

            // The version is set to the current one whatever the file held.
            record.version = CurrentVersion;
            return record;
        }

        /// <summary>The saved record, or an empty one when there is nothing readable to read off.</summary>
        public static ShortGameRecord Load(string path)
        {
            try
            {
                // A missing file goes through FromJson(null) and so gives an empty record.
                string json = !string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllText(path) : null;
                return FromJson(json);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return new ShortGameRecord();
            }
        }

        /// <summary>Saves the record where the game keeps it; false when the disk would not have it.</summary>
        public bool Save(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // Writing to a temp file first means a failed write leaves the previous save
                // untouched; only between the Delete and the Move is the record held by the .tmp
                // file alone.
                string temp = path + ".tmp";
                File.WriteAllText(temp, ToJson());

                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

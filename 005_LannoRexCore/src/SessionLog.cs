using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LannoRex.Core
{
    /// <summary>
    /// The shots of one session, in the order they were hit, with the per-club dispersion the
    /// stats page draws. A shot counts toward the numbers only from a clean lie and when it has not
    /// been left out.
    /// </summary>
    public sealed class SessionLog
    {
        private readonly List<ShotRecord> _shots = new List<ShotRecord>();
        private int _numbered;

        /// <summary>Raised after any shot is added, changed or removed.</summary>
        public event Action Changed;

        /// <summary>The id stamped on this session's shots; a new one after <see cref="Clear"/>.</summary>
        public string SessionId { get; private set; } = Guid.NewGuid().ToString("N");

        public IReadOnlyList<ShotRecord> Shots => _shots;

        /// <summary>Adds a shot, numbering it from 1 within the log.</summary>
        public void Add(ShotRecord shot)
        {
            if (shot == null) return;
            shot.Number = ++_numbered;
            _shots.Add(shot);
            Changed?.Invoke();
        }

        /// <summary>The shots the filter accepts, left-out ones included; with a club code, only that club's, ignoring case.</summary>
        public List<ShotRecord> ShotsOf(StatsFilter filter, string clubCode = null)
        {
            return _shots.Where(s => filter.Accepts(s)
                && (clubCode == null || string.Equals(s.ClubCode, clubCode, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// One summary a club of the standard set, longest club first, over the counted shots the
        /// filter accepts. Putts and clubs the set does not know are not summarized.
        /// </summary>
        public List<ClubStatistics> Summarize(StatsFilter filter)
        {
            var result = new List<ClubStatistics>();
            foreach (Club club in ClubSet.Standard)
            {
                if (club.IsPutter) continue;
                var shots = _shots.Where(s => s.CleanLie && !s.Excluded && filter.Accepts(s)
                    && string.Equals(s.ClubCode, club.Code, StringComparison.OrdinalIgnoreCase)).ToList();
                if (shots.Count == 0) continue;
                var speeds = shots.Where(s => s.ClubSpeedMps.HasValue).Select(s => s.ClubSpeedMps.Value).ToList();
                var smashes = shots.Where(s => s.SmashFactor.HasValue).Select(s => s.SmashFactor.Value).ToList();
                result.Add(new ClubStatistics
                {
                    Club = club,
                    Count = shots.Count,
                    CarryMean = shots.Average(s => s.CarryMeters),
                    CarrySd = Spread(shots.Select(s => s.CarryMeters)),
                    CarryMin = shots.Min(s => s.CarryMeters),
                    CarryMax = shots.Max(s => s.CarryMeters),
                    TotalMean = shots.Average(s => s.TotalMeters),
                    OfflineMean = shots.Average(s => s.CarryOfflineMeters),
                    OfflineSd = Spread(shots.Select(s => s.CarryOfflineMeters)),
                    BallSpeedMean = shots.Average(s => s.BallSpeedMps),
                    LaunchMean = shots.Average(s => s.LaunchAngleRad),
                    SpinMean = shots.Average(s => s.SpinRadPerSec),
                    ApexMean = shots.Average(s => s.ApexMeters),
                    ClubSpeedMean = speeds.Count > 0 ? speeds.Average() : (double?)null,
                    SmashMean = smashes.Count > 0 ? smashes.Average() : (double?)null,
                    Shots = shots,
                });
            }
            // The gap runs to the next shorter club summarized; it is a neighbour when nothing in
            // the set lies between them.
            for (int i = 0; i + 1 < result.Count; i++)
            {
                result[i].GapToNextMeters = result[i].CarryMean - result[i + 1].CarryMean;
                result[i].NextIsNeighbour = ClubSet.IndexOf(result[i + 1].Club) == ClubSet.IndexOf(result[i].Club) + 1;
            }
            return result;
        }

        public void SetExcluded(ShotRecord shot, bool excluded)
        {
            if (shot == null) return;
            shot.Excluded = excluded;
            Changed?.Invoke();
        }

        /// <summary>Hands one stored player's shots of one session to another player.</summary>
        public void Reassign(string fromPlayerId, string sessionId, string toPlayerId, int toPlayer, string toName)
        {
            foreach (ShotRecord shot in _shots.Where(s => s.LocalPlayerId == fromPlayerId && s.HistorySessionId == sessionId))
            {
                shot.LocalPlayerId = toPlayerId;
                shot.Player = toPlayer;
                shot.PlayerName = toName ?? string.Empty;
            }
            Changed?.Invoke();
        }

        public void RemoveSession(string playerId, string sessionId)
        {
            _shots.RemoveAll(s => s.LocalPlayerId == playerId && s.HistorySessionId == sessionId);
            Changed?.Invoke();
        }

        /// <summary>Drops every shot and begins a new session.</summary>
        public void Clear()
        {
            _shots.Clear();
            _numbered = 0;
            SessionId = Guid.NewGuid().ToString("N");
            Changed?.Invoke();
        }

        /// <summary>A CSV sheet of the shots, one row each, distances and speeds in the unit shown.</summary>
        public static string ToCsv(IReadOnlyList<ShotRecord> shots, DistanceUnit unit)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            string Number(double value) => Math.Round(value, 2).ToString("R", culture);
            string Distance(double meters) => Number(UnitConversion.MetersTo(unit, meters));
            string Speed(double mps) => Number(unit == DistanceUnit.Yards ? UnitConversion.MpsToMph(mps) : mps * 3.6);
            static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
            string length = unit == DistanceUnit.Yards ? "yd" : "m";
            string pace = unit == DistanceUnit.Yards ? "mph" : "kmh";
            var csv = new StringBuilder("shot,time_utc,player,club,venue,carry_" + length + ",total_" + length + ",offline_" + length
                + ",apex_" + length + ",ball_speed_" + pace + ",launch_deg,azimuth_deg,spin_rpm,spin_axis_deg,club_speed_" + pace
                + ",smash,strike,clean_lie,excluded,session\n");
            foreach (ShotRecord s in shots ?? new ShotRecord[0])
            {
                csv.AppendLine(string.Join(",", s.Number.ToString(culture), s.TimeUtc.ToString("o", culture), Quote(s.PlayerName),
                    Quote(s.ClubCode), s.Venue, Distance(s.CarryMeters), Distance(s.TotalMeters), Distance(s.CarryOfflineMeters),
                    Distance(s.ApexMeters), Speed(s.BallSpeedMps), Number(UnitConversion.RadToDeg(s.LaunchAngleRad)),
                    Number(UnitConversion.RadToDeg(s.AzimuthRad)), Number(UnitConversion.RadPerSecToRpm(s.SpinRadPerSec)),
                    Number(UnitConversion.RadToDeg(s.SpinAxisRad)), s.ClubSpeedMps.HasValue ? Speed(s.ClubSpeedMps.Value) : "",
                    s.SmashFactor.HasValue ? Number(s.SmashFactor.Value) : "", s.Strike, s.CleanLie ? "true" : "false",
                    s.Excluded ? "true" : "false", Quote(s.HistorySessionId)));
            }
            return csv.ToString();
        }

        // The sample standard deviation; 0 for fewer than two values.
        private static double Spread(IEnumerable<double> values)
        {
            var list = values.ToList();
            if (list.Count < 2) return 0;
            double mean = list.Average();
            return Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
        }
    }
}

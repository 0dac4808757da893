using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// A kept round, read off <see cref="RoundReplay"/> once and then played back: who played it, the
    /// livery that goes with it, and each hole as the shots that were on it.
    /// </summary>
    /// <remarks>
    /// Each shot's flight is rebuilt by <see cref="ReplayCodec.Rebuild"/> from the stored shot.
    /// </remarks>
    public sealed class WatchedRound
    {
        /// <summary>The sentences the menu will say when a round can't be watched.</summary>
        public const string NotWatchable = "This round was kept before rounds could be watched.";
        public const string NoCourse = "This round was played on a course that isn't in the cloud.";
        public const string NoShots = "This round has no shots to watch.";
        public const string Unreadable = "The round could not be read.";

        private readonly List<WatchedHole> _holes = new List<WatchedHole>();

        /// <summary>What the player searched for, to remind them later. Unused by this type itself.</summary>
        public string AskedAs { get; set; } = string.Empty;

        public WatchedRound(RoundReplay replay)
        {
            Replay = replay ?? new RoundReplay();
            // A blank or missing display name reads as "A player".
            PlayerName = string.IsNullOrWhiteSpace(Replay.displayName) ? "A player" : Replay.displayName.Trim();
            Title = Replay.title != null ? Replay.title.Trim() : string.Empty;

            var holes = new List<ReplayHole>(Replay.holes ?? new List<ReplayHole>());
            // Null holes and hole numbers below 1 are dropped, so every Index is at least 0.
            holes.RemoveAll(hole => hole == null || hole.hole < 1);
            // Sorted by hole number, so hole positions follow play order, not storage order.
            holes.Sort((a, b) => a.hole.CompareTo(b.hole));
            foreach (ReplayHole hole in holes) _holes.Add(new WatchedHole(hole));
        }

        public RoundReplay Replay { get; }

        public string PlayerName { get; }

        public string Title { get; }

        public IReadOnlyList<WatchedHole> Holes => _holes;

        /// <summary>The ball livery the round was kept in.</summary>
        public Color? BallColor => CosmeticLook.ColorOf(CosmeticLook.Of(Replay.ball, CosmeticKind.Ball));

        /// <summary>The player's own tracer colour.</summary>
        public Color? TracerColor => CosmeticLook.ColorOf(CosmeticLook.Of(Replay.tracer, CosmeticKind.Tracer));

        /// <summary>Set by the menu, which is the one that looked this replay up against the course.</summary>
        public bool CourseChanged { get; set; }

        /// <summary>This round's own event, when it was played in one — <c>null</c>: an ordinary round.</summary>
        public TournamentSummary Event { get; set; }

        /// <summary>Which of the event's rounds this is.</summary>
        public int EventRound { get; set; }

        /// <summary>The first hole from <paramref name="from"/> that has a shot on it, or -1 — playback never stops on a hole with nothing to say.</summary>
        public int NextHoleWithShots(int from)
        {
            // A negative start is treated as 0.
            for (int index = Math.Max(0, from); index < _holes.Count; index++)
            {
                if (_holes[index].Shots.Count > 0) return index;
            }
            return -1;
        }

        public int PreviousHoleWithShots(int before)
        {
            // Searches strictly before the given index; a value past the end starts from the last
            // hole.
            for (int index = Math.Min(before, _holes.Count) - 1; index >= 0; index--)
            {
                if (_holes[index].Shots.Count > 0) return index;
            }
            return -1;
        }

        /// <summary>Why this round refuses to be watched — <c>null</c> when it doesn't.</summary>
        public static string WhyNot(RoundReplay replay)
        {
            if (replay == null) return Unreadable;
            // Without a cloud course there is nothing to play it back on.
            if (string.IsNullOrWhiteSpace(replay.courseId)) return NoCourse;

            bool anyShot = false;
            foreach (ReplayHole hole in replay.holes ?? new List<ReplayHole>())
                anyShot = anyShot || (hole != null && hole.shots != null && hole.shots.Count > 0);
            if (!anyShot) return NoShots;

            // Checked last, so missing course or shots is reported ahead of an old format.
            return replay.watchable ? null : NotWatchable;
        }

        /// <summary>
        /// Why this replay doesn't fit on <paramref name="course"/> — or <c>null</c> when every hole with
        /// shots on it is on the course.
        /// </summary>
        public string WhyNotOn(CourseSpec course)
        {
            int holes = course != null && course.holes != null ? course.holes.Count : 0;
            foreach (WatchedHole hole in _holes)
            {
                // Index compares against the hole count: hole 19 has Index 18, off an 18-hole
                // course. Shotless holes never fail this.
                if (hole.Shots.Count > 0 && hole.Index >= holes) return "This round's hole " + hole.Number + " isn't on the course any more.";
            }
            return null;
        }
    }

    /// <summary>One hole of a kept round, as replayed: the shots, and how the hole came out.</summary>
    public sealed class WatchedHole
    {
        private readonly List<WatchedShot> _shots = new List<WatchedShot>();

        internal WatchedHole(ReplayHole hole)
        {
            Number = hole.hole;
            Par = hole.par;
            Strokes = hole.strokes;
            Putts = hole.putts;
            Conceded = hole.conceded;
            // The pin is copied only when valid, so later changes to the replay's array can't move
            // it; an invalid one is null.
            Pin = ReplayRules.IsValidPosition(hole.pinPosition) ? (double[])hole.pinPosition.Clone() : null;
            PickedUp = hole.pickedUp;

            var shots = new List<ReplayShot>(hole.shots ?? new List<ReplayShot>());
            // Null shots dropped, then sorted by stroke so Shots reads in playing order.
            shots.RemoveAll(shot => shot == null);
            shots.Sort((a, b) => a.stroke.CompareTo(b.stroke));
            foreach (ReplayShot shot in shots) _shots.Add(new WatchedShot(shot));
        }

        /// <summary>Round-local hole number, like every score in the game — 1-based.</summary>
        public int Number { get; }

        /// <summary>0-based.</summary>
        public int Index => Number - 1;

        public int Par { get; }

        public int Strokes { get; }

        public int Putts { get; }

        public bool Conceded { get; }

        public double[] Pin { get; }

        public bool PickedUp { get; }

        /// <summary>The shots in stroke order. May be empty — a hole the round was picked up on still has a score and nothing flown on it.</summary>
        public IReadOnlyList<WatchedShot> Shots => _shots;
    }

    /// <summary>One shot of a kept round: the stored sample, and the <see cref="ShotResult"/> rebuilt from it through <see cref="ReplayCodec"/>.</summary>
    public sealed class WatchedShot
    {
        private ShotResult _result;
        private bool _rebuilt;

        internal WatchedShot(ReplayShot shot)
        {
            Source = shot;
            // A stroke number below 1 reads as 1.
            Stroke = Math.Max(1, shot.stroke);
            Club = ClubSet.Find(shot.club);
            Start = ReplayCodec.ToVec3(shot.startPosition);
            Rest = ReplayCodec.ToVec3(shot.restPosition);
            IsPutt = ReplayCodec.IsPutt(shot);
        }

        public ReplayShot Source { get; }

        public int Stroke { get; }

        /// <summary>What it was struck with, as the club set knows it.</summary>
        public Club Club { get; }

        /// <summary>Where the ball was put down for this shot.</summary>
        public Vec3 Start { get; }

        /// <summary>Where it finished.</summary>
        public Vec3 Rest { get; }

        public bool IsPutt { get; }

        /// <summary>Holed out — the shot has a cup time.</summary>
        public bool Holed => Source.cupTimeSeconds != null;

        /// <summary>Carry, straight off the round's own stored figures — never re-read off the rebuilt flight (see <see cref="Result"/>).</summary>
        public double CarryMeters => Source.carryMeters;

        public double TotalMeters => Source.totalMeters;

        /// <summary>Rebuilt once, on first use.</summary>
        public ShotResult Result
        {
            get
            {
                // The flag, not a null result, marks the rebuild done, so a null result is never
                // rebuilt again.
                if (!_rebuilt) { _rebuilt = true; _result = ReplayCodec.Rebuild(Source); }
                return _result;
            }
        }

        /// <summary>
        /// The same shot in <see cref="Core.Shot"/>'s own form: its launch, stroke number and whether it
        /// was a putt.
        /// </summary>
        public Shot AsShot()
        {
            return new Shot(
                new BallLaunch(Math.Max(0d, Source.ballSpeedMps), Source.launchAngleRad, 0d, 0d, 0d),
                "Watch", Stroke, IsPutt ? ShotKind.Putt : ShotKind.Full);
        }
    }
}

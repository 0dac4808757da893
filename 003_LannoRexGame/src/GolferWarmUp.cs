using System;
using System.Collections.Generic;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using Random = System.Random;

namespace LannoRex.Game
{
    /// <summary>
    /// Lets the golfer fill the dead air at the driving range: every so often
    /// he sets up to a fresh ball, takes a few practice gestures, swings it,
    /// and lets the shot go.
    ///
    /// Nothing here is recorded. The flight comes off the ballistic model and
    /// the ball is put back on the mat afterwards.
    /// </summary>
    public sealed class GolferWarmUp
    {
        // ---- timing ---------------------------------------------------

        const float FirstSwingDelay = 1.2f;

        const float FirstSettle = 0.4f;

        /// <summary>The blend settle used after every swing.</summary>
        const float ReaddressBlend = 1.1f;

        /// <summary>How long the ball is watched after its flight ends.</summary>
        const float WatchAfterLanding = 1.2f;

        // ---- the strike -----------------------------------------------

        const float StrikeLevel = 0.6f;

        /// <summary>
        /// How long a ball sits on the mat before it is hit when no golfer is
        /// shown.
        /// </summary>
        const float BallOnMatLow = 2.5f, BallOnMatHigh = 4f;

        // ---- the look down the line -----------------------------------

        const float LookTurn = 0.45f;
        /// <summary>
        /// Seconds from the start of the address: the first look turns out at 0.6, holds 0.9 and
        /// turns back, ending at 2.4, just before the second look starts at 2.6.
        /// </summary>
        const float FirstLook = 0.6f, FirstLookHold = 0.9f;
        const float SecondLook = 2.6f, SecondLookHold = 0.5f;
        const float SwingAfterLook = 0.5f;

        // ---- waggle ---------------------------------------------------

        const float WaggleDepth = 0.22f;
        const float WaggleOut = 0.3f, WaggleBack = 0.35f;
        /// <summary>
        /// Waggle starts in seconds from the address; each waggle lasts 0.3 out plus 0.35 back, so
        /// the second one ends at 1.75, about when the look, which starts at WagglesTake, begins.
        /// </summary>
        const float FirstWaggle = 0.3f, SecondWaggle = 1.1f;
        const float WagglesTake = 1.7f;

        // ---- which club for which routine -----------------------------

        /// <summary>Which club each routine swings.</summary>
        public static string ClubFor(WarmUpRoutine routine)
        {
            switch (routine)
            {
                case WarmUpRoutine.Iron: return "I7";
                case WarmUpRoutine.Pitch: return "SW";
                case WarmUpRoutine.Rehearsal: return "W3";
                default: return "DR";
            }
        }

        static readonly WarmUpRoutine[] s_routines = new[]
        {
            WarmUpRoutine.Drive, WarmUpRoutine.WaggleDrive, WarmUpRoutine.Iron,
            WarmUpRoutine.Pitch, WarmUpRoutine.Mishit, WarmUpRoutine.Rehearsal,
        };

        /// <summary>
        /// The practice gestures that come between an address and the swing,
        /// and how long the address and all of its looks take. One place for
        /// both, because "is he still looking" and "what is his body doing"
        /// have to agree on the seconds they each own.
        /// </summary>
        public static void PreShot(WarmUpRoutine routine, int looks, float t,
                                   float takeaway, out float look, out float rehearsal)
        {
            look = 0f;
            rehearsal = 0f;
            switch (routine)
            {
                case WarmUpRoutine.Pitch:
                    // No practice swing and no look.
                    return;

                case WarmUpRoutine.WaggleDrive:
                    // The waggle is capped at WaggleDepth of the takeaway, so it never looks like
                    // a real backswing; Max of the two bumps keeps them from adding where they
                    // meet.
                    rehearsal = Mathf.Min(takeaway, WaggleDepth)
                              * Mathf.Max(Bump(t, FirstWaggle, WaggleOut, 0f, WaggleBack),
                                          Bump(t, SecondWaggle, WaggleOut, 0f, WaggleBack));
                    // The look clock starts once the waggles are done; a negative t gives 0, since
                    // Bump is flat before its start.
                    look = LookAt(t - WagglesTake, 1);
                    return;

                case WarmUpRoutine.Rehearsal:
                    // A practice swing goes most of the way back, to 85 percent of the takeaway,
                    // not a full backswing.
                    rehearsal = takeaway * RehearsalShare
                              * Bump(t, RehearsalStart, RehearsalUp, RehearsalHold, RehearsalDown);
                    look = LookAt(t - RehearsalTakes, 1);
                    return;

                case WarmUpRoutine.Drive:
                    look = LookAt(t, looks);
                    return;

                default:
                    look = LookAt(t, 1);
                    return;
            }
        }

        public static float PreShotLength(WarmUpRoutine routine, int looks)
        {
            switch (routine)
            {
                // Pitch has no gestures, so this only covers a short settle; PreShot leaves look
                // and rehearsal at 0 for it.
                case WarmUpRoutine.Pitch: return 0.3f;   // the address settle, and nothing else
                case WarmUpRoutine.WaggleDrive: return WagglesTake + AddressLength(1);
                case WarmUpRoutine.Rehearsal: return RehearsalTakes + AddressLength(1);
                case WarmUpRoutine.Drive: return AddressLength(looks);
                default: return AddressLength(1);
            }
        }

        const float RehearsalShare = 0.85f;
        const float RehearsalStart = 0.4f;
        /// <summary>How long a practice swing lasts, so the gestures before it can end as it starts.</summary>
        const float RehearsalUp = 1.4f;
        const float RehearsalHold = 0.5f;
        const float RehearsalDown = 1.1f;
        /// <summary>
        /// Must cover the practice swing: 0.4 start + 1.4 up + 0.5 hold + 1.1 down = 3.4, so the
        /// look, shifted by this value, begins just before the club is fully back down.
        /// </summary>
        const float RehearsalTakes = 3.3f;

        const float PitchPowerLow = 0.5f, PitchPowerHigh = 0.62f;

        /// <summary>
        /// Where he is looking along the line: 0 at the ball, 1 at the flag.
        /// </summary>
        public static float LookAt(float t, int looks)
        {
            // Each look eases out over LookTurn, holds, and eases back, reaching 1 only during the
            // hold.
            float look = Bump(t, FirstLook, LookTurn, FirstLookHold, LookTurn);
            if (looks > 1)
            {
                // Max rather than a sum, so the result stays within 0 to 1 even if the two bumps
                // overlap.
                look = Mathf.Max(look, Bump(t, SecondLook, LookTurn, SecondLookHold, LookTurn));
            }
            return look;
        }

        public static float AddressLength(int looks)
        {
            // The length runs to the end of the last look plus a pause. One look: 0.6 + 0.45 + 0.9
            // + 0.45 + 0.5 = 2.9 s. Two looks: 2.6 + 0.45 + 0.5 + 0.45 + 0.5 = 4.5 s.
            return looks > 1
                ? SecondLook + LookTurn + SecondLookHold + LookTurn + SwingAfterLook
                : FirstLook + LookTurn + FirstLookHold + LookTurn + SwingAfterLook;
        }

        // ---- the flight -----------------------------------------------

        /// <summary>
        /// A full-power launch for the club, jittered.
        /// </summary>
        public static BallLaunch WarmUpLaunch(Club club, Random random)
        {
            if (club == null) throw new ArgumentNullException("club");
            if (random == null) throw new ArgumentNullException("random");

            BallLaunch stock = MockShotSource.NominalLaunch(club, 1.0);
            return Jittered(stock, random);
        }

        /// <summary>
        /// Launch for one of the structured routines.
        /// </summary>
        public static BallLaunch LaunchFor(WarmUpRoutine routine, Club club, Random random)
        {
            if (club == null) throw new ArgumentNullException("club");
            if (random == null) throw new ArgumentNullException("random");
            BallLaunch stock = MockShotSource.NominalLaunch(club, 1.0);
            switch (routine)
            {
                case WarmUpRoutine.Pitch:
                    return Jittered(MockShotSource.NominalLaunch(
                        club, PitchPowerLow + (PitchPowerHigh - PitchPowerLow) * random.NextDouble()), random);

                case WarmUpRoutine.WaggleDrive:
                {
                    // A drive that curves, starting off to the other side.
                    double sideDeg = (random.NextDouble() < 0.5 ? -1.0 : 1.0)
                                   * (8.0 + 6.0 * random.NextDouble());
                    return BallLaunch.FromLaunchMonitorUnits(
                        stock.SpeedMph * (1.0 + Jitter(random, 0.02)),
                        stock.LaunchAngleDeg + Jitter(random, 1.0),
                        -Math.Sign(sideDeg) * (1.5 + 1.5 * random.NextDouble()),
                        stock.TotalSpinRpm * (1.0 + Jitter(random, 0.06)),
                        sideDeg);
                }

                case WarmUpRoutine.Mishit:
                {
                    // A thin hit that runs along the ground, or a slice one
                    // way or the other.
                    double roll = random.NextDouble();
                    // Roughly a third each: thin below 0.34, right below 0.67, left for the rest.
                    if (roll < 0.34)
                    {
                        // A thin hit keeps 45 percent of the speed, launches at only 1 to 3
                        // degrees, and has low spin, so it runs along the ground.
                        return BallLaunch.FromLaunchMonitorUnits(
                            stock.SpeedMph * 0.45, 1.0 + 2.0 * random.NextDouble(),
                            Jitter(random, 2.0), 1400 + 400 * random.NextDouble(), 0);
                    }
                    double side = roll < 0.67 ? 1.0 : -1.0;   // mishit right or left
                    return BallLaunch.FromLaunchMonitorUnits(
                        stock.SpeedMph * 0.9, stock.LaunchAngleDeg + (side > 0 ? 2 : -3),
                        side * (3 + 3 * random.NextDouble()),
                        stock.TotalSpinRpm * 1.25, side * (26 + 10 * random.NextDouble()));
                }

                default:
                    return Jittered(stock, random);
            }
        }

        static BallLaunch Jittered(BallLaunch stock, Random random)
        {
            return BallLaunch.FromLaunchMonitorUnits(
                stock.SpeedMph * (1.0 + Jitter(random, 0.03)),
                Math.Max(1.0, stock.LaunchAngleDeg + Jitter(random, 1.2)),
                Jitter(random, 2.5),
                stock.TotalSpinRpm * (1.0 + Jitter(random, 0.08)),
                Jitter(random, 6.0));
        }

        static double Jitter(Random random, double spread)
        {
            // Adding two uniform draws gives a triangular spread in -spread..spread that peaks at
            // 0, so small deviations are the most common.
            return spread * (random.NextDouble() + random.NextDouble() - 1.0);
        }

        // ------------------------------------------------------- internals

        /// <summary>Up to a level and back down, both eased.</summary>
        static float Bump(float t, float start, float up, float hold, float down)
        {
            // Bump returns rise minus fall. Both are clamped by SmoothStep, so the value is 0
            // before start, 1 through the hold, and 0 again after down. A zero up or down divides
            // by zero, so the durations must be positive.
            float rise = Mathf.SmoothStep(0, 1, (t - start) / up);
            float fall = Mathf.SmoothStep(0, 1, (t - start - up - hold) / down);
            return rise - fall;
        }

        /// <summary>How long to keep the ball up: enough for the shape to be seen.</summary>
        static float WatchFor(ShotResult flight)
        {
            // Ball flight time plus WatchAfterLanding, held within 3.5 to 9 s. For example, a 6.1
            // s flight is watched for 7.3 s. With no flight, it is watched for the 3.5 s minimum.
            return flight == null ? 3.5f : Mathf.Clamp((float)flight.FlightTime + WatchAfterLanding, 3.5f, 9f);
        }

        // ----------------------------------------------------------- state

        readonly Random _random = new Random();
        readonly List<WarmUpRoutine> _bag = new List<WarmUpRoutine>();
        bool _looked;
        ShotController _controller;
        GolferAvatar _golfer;
        GameAudio _audio;

        Phase _phase;
        float _phaseAt;
        WarmUpRoutine _routine;
        int _looks = 1;
        bool _reacted;
        bool _withGolfer;
        float _ballWait;
        ShotResult _flight;
        double _flightTime;

        enum Phase { Off, Address, Swing, Watch }

        /// <param name="wanted">Whether the warm-up may run right now.</param>
        public void Update(bool wanted)
        {
            if (!wanted || !Ready())
            {
                Stop();
                return;
            }
            // Put away while the golfer is away. Put the routine away with it,
            // because a routine chosen with the golfer shown does not fit one
            // without him, and the other way round.
            if (_phase != Phase.Off && GolferShown != _withGolfer) Stop();

            float now = Time.time;
            switch (_phase)
            {
                case Phase.Off:
                    // A fresh round, so what comes out does not depend on what
                    // went before it.
                    _bag.Clear();
                    // The phase clock starts FirstSwingDelay seconds ahead, so t is negative until
                    // then and no gesture starts early.
                    Begin(WarmUpRoutine.Drive, FirstSettle, now + FirstSwingDelay);
                    break;

                case Phase.Address:
                {
                    float t = now - _phaseAt;
                    if (_withGolfer)
                    {
                        PreShot(_routine, _looks, t, _golfer.TakeawaySeconds, out float look,
                                out float rehearsal);
                        _golfer.LookDownTheLine = look;
                        _golfer.Rehearsal = rehearsal;
                        if (t >= PreShotLength(_routine, _looks)) TrySwing(now);
                    }
                    else if (t >= _ballWait)
                    {
                        // With no golfer the ball is the only thing at the range,
                        // so it just waits its time on the mat.
                        TrySwing(now);
                    }
                    break;
                }

                case Phase.Swing:
                    // The swing is the golfer's; this component only times the
                    // cut. A golfer that turns out not to be there leaves
                    // nothing to wait on.
                    if (_withGolfer && !_golfer.IsSwinging) Begin(_routine, ReaddressBlend, now + ReaddressBlend);
                    break;

                case Phase.Watch:
                    Fly();
                    if (_withGolfer && _routine == WarmUpRoutine.Mishit && !_reacted
                        && !_golfer.IsSwinging)
                    {
                        // Once the swing is done he reacts to the bad shot.
                        _reacted = true;
                        _golfer.PlayBadShotReaction();
                    }
                    // With a golfer, the ball is kept in view until his swing and any mishit
                    // reaction are done, and the watch time has passed.
                    if ((!_withGolfer || (!_golfer.IsSwinging
                            && (_routine != WarmUpRoutine.Mishit || _reacted)))
                        && now - _phaseAt >= WatchFor(_flight))
                    {
                        PutBallBack();
                        Begin(NextRoutine(),
                              ReaddressBlend,
                              _withGolfer ? now + ReaddressBlend : now);
                    }
                    break;
            }
        }

        /// <summary>Whether the golfer is here and shown.</summary>
        bool GolferShown => _golfer != null && _golfer.IsShown;

        /// <summary>Stop at once, with the ball where the player put it.</summary>
        public void Stop()
        {
            if (_phase == Phase.Off) return;
            PutBallBack();
            if (_golfer != null)
            {
                _golfer.LookDownTheLine = 0f;
                _golfer.Rehearsal = 0f;
                // Settle out of the posed address rather than freezing in it, so
                // handing him back to the player and walking away do not read
                // as a snap to another pose.
                _golfer.AddressAgain(0.25f, null, -1);
            }
            _phase = Phase.Off;
        }

        /// <summary>Fisher-Yates over the whole list, so every order has the same chance of coming out.</summary>
        public static List<WarmUpRoutine> ShuffledRound(IReadOnlyList<WarmUpRoutine> available, WarmUpRoutine? last, Random random)
        {
            if (available == null) throw new ArgumentNullException("available");
            if (random == null) throw new ArgumentNullException("random");
            var out_ = new List<WarmUpRoutine>(available);
            for (int i = out_.Count - 1; i > 0; --i)
            {
                int j = random.Next(i + 1);
                WarmUpRoutine swap = out_[j];
                out_[j] = out_[i];
                out_[i] = swap;
            }
            // The first item is kept from repeating the routine just played by swapping it to the
            // end. This only applies when the list has more than one item, since a single item
            // cannot avoid itself.
            if (out_.Count > 1 && last.HasValue && out_[0] == last.Value)
            {
                WarmUpRoutine swap = out_[0];
                out_[0] = out_[out_.Count - 1];
                out_[out_.Count - 1] = swap;
            }
            return out_;
        }

        // ------------------------------------------------------------ play

        bool Ready()
        {
            // The scene is searched only once. Objects that are missing on that first call stay
            // null, so Ready stays false for good.
            if (!_looked)
            {
                _looked = true;
                _controller = UnityEngine.Object.FindFirstObjectByType<ShotController>();
                _golfer = UnityEngine.Object.FindFirstObjectByType<GolferAvatar>();
                _audio = UnityEngine.Object.FindFirstObjectByType<GameAudio>();
            }

            // Driving range only: on the course the play is somebody else's.
            return _controller != null && _controller.Ball != null && _controller.App != null
                   && _controller.PlayArea is DrivingRange && _controller.PlayArea.CanPlay;
        }

        void Begin(WarmUpRoutine routine, float settle, float settledAt)
        {
            _routine = routine;
            // Two looks come up about 40 percent of the time, but only Drive uses the count.
            _looks = _random.NextDouble() < 0.4 ? 2 : 1;
            _reacted = false;
            _withGolfer = GolferShown;
            _ballWait = Mathf.Lerp(BallOnMatLow, BallOnMatHigh, (float)_random.NextDouble());

            if (_withGolfer)
            {
                _golfer.LookDownTheLine = 0f;
                _golfer.Rehearsal = 0f;
                _golfer.AddressAgain(settle, StanceFor(routine), ClubIndex(ClubFor(routine)));
            }
            _phase = Phase.Address;
            _phaseAt = settledAt;
        }

        WarmUpRoutine NextRoutine()
        {
            if (_bag.Count == 0)
            {
                _bag.AddRange(ShuffledRound(s_routines, _routine, _random));
            }
            WarmUpRoutine next = _bag[0];
            _bag.RemoveAt(0);
            return next;
        }

        GolferShotKind StanceFor(WarmUpRoutine routine)
        {
            return routine == WarmUpRoutine.Pitch
                && _golfer != null && _golfer.HasChipSwing
                    ? GolferShotKind.Chip
                    : GolferShotKind.Full;
        }

        static int ClubIndex(string code)
        {
            IReadOnlyList<Club> bag = ClubSet.Standard;
            for (int i = 0; i < bag.Count; ++i)
            {
                if (string.Equals(bag[i].Code, code, StringComparison.OrdinalIgnoreCase)) return i;
            }
            // Returns -1 when the club code is not in the standard set; this is passed on to
            // AddressAgain as is.
            return -1;
        }

        /// <summary>Starts the swing if the ball is at rest; otherwise waits again.</summary>
        void TrySwing(float now)
        {
            if (!_withGolfer)
            {
                if (!_controller.IsBallMoving)
                {
                    _phase = Phase.Swing;
                    Launch();
                }
                else _phaseAt = now;   // the ball is moving, so wait again
                return;
            }

            // Only while the ball is still, because the strike moves it. A
            // pitch uses the hinged chip swing when the golfer has one.
            bool hinged = StanceFor(_routine) == GolferShotKind.Chip;
            // SwingThrough calls Launch at the strike. If it refuses, the address clock restarts
            // and PreShotLength must pass again before the next try.
            if (!_controller.IsBallMoving && _golfer.SwingThrough(() => Launch(), hinged))
            {
                _golfer.LookDownTheLine = 0f;
                _golfer.Rehearsal = 0f;
                _phase = Phase.Swing;
                _phaseAt = now;
            }
            else _phaseAt = now;
        }

        /// <summary>The strike: the flight is simulated and the ball starts to fly.</summary>
        void Launch()
        {
            // Launch may run later from the golfer's callback, so the phase is checked again to
            // skip a strike after Stop or reset.
            if (_phase != Phase.Swing || !Ready()) return;

            Club club = ClubSet.Find(ClubFor(_routine)) ?? ClubSet.Driver;
            LannoRexApp app = _controller.App;
            IPlayArea area = _controller.PlayArea;
            var shot = new Shot(LaunchFor(_routine, club, _random), "Warm-up");

            _flight = new BallSimulator(null, app.Surfaces)
                .Simulate(shot, area.GetShotSetup(), app.Environment, area.Ground, area.Obstacles);
            _flightTime = 0;
            if (_audio != null)
            {
                _audio.PlayStrike((double)shot.Ball.SpeedMps, StrikeLevel,
                                  club.Category, SurfaceType.Fairway);
            }

            _phase = Phase.Watch;
            _phaseAt = Time.time;
            Fly();
        }

        void Fly()
        {
            // The player's own shot takes priority: while the ball is moving under the controller,
            // it is not repositioned.
            if (_flight == null || _controller == null || _controller.Ball == null || _controller.IsBallMoving)
            {
                return;
            }
            _flightTime = Math.Min(_flightTime + Time.deltaTime, _flight.TotalTime);
            BallPhase phase;
            _controller.Ball.PlaceAt(_flight.Evaluate(_flightTime, out phase).ToUnity());
        }

        void PutBallBack()
        {
            if (_flight == null)
            {
                return;
            }
            _flight = null;
            // The ball is only reset when it is at rest, so a live player shot is not teleported
            // away.
            if (_controller != null && _controller.Ball != null && !_controller.IsBallMoving && _controller.PlayArea != null)
            {
                _controller.Ball.PlaceAt(_controller.PlayArea.GetShotSetup().StartPosition.ToUnity());
            }
        }
    }
}

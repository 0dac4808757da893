using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The one rule for where the cup is on a hole: its usual pin, or the sheet's spot for the
    /// day. A round being watched takes the pin it was played to, and a drill always cuts the
    /// usual pin.
    /// </summary>
    public static class HolePins
    {
        const string LogCategory = "Course";

        /// <summary>A holed ball that came to rest farther than this from the usual pin shows the
        /// cup was cut somewhere else.</summary>
        public const float HoledAwayMeters = 0.3f;

        /// <summary>
        /// Recutting a hole replays the spot this round already chose for it, so a hole played
        /// again keeps the same cup instead of asking the sheet anew. Watched rounds and drills
        /// never read or write the round's record.
        /// </summary>
        public static void Cut(IHoleLayout layout, int holeIndex, LannoRexSettings settings, bool drill, WatchedRound watched, RoundPins round, bool again, Vector3 origin)
        {
            if (layout == null) return;
            // Pins are remembered only for a live, non-drill round. A drill or a watched round
            // leaves the round's record untouched.
            var pins = !drill && watched == null ? round : null;
            if (again && pins != null && pins.TryRecall(holeIndex, out var cut))
            {
                // Remembered spots are world coordinates and are turned back into layout-local
                // ones against this origin. A spot that was not moved cuts the usual pin exactly.
                layout.CutAt(cut.Moved ? new Vector2((float)(cut.X - origin.x), (float)(cut.Z - origin.z)) : layout.UsualPin, cut.With);
                return;
            }
            // The choice is worked out before the try. If the sheet lookup throws, the cup still
            // goes to the usual pin and the hole is still remembered.
            var choice = ChoiceInForce(settings, TourWeekEntry.IsEntering, RoundRecorder.SelectedTournamentId);
            double[] holed = null;
            Vector2 spot;
            try
            {
                holed = PinOf(watched, holeIndex, layout.UsualPin, origin);
                spot = Spot(layout, holeIndex + 1, choice, DayFor(round), drill, watched != null, holed, origin);
            }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "Hole " + (holeIndex + 1) + "'s pin sheet could not be worked out, so it is cut at its usual pin: " + e.Message);
                spot = layout.UsualPin;
            }
            // A spot counts as moved when it is more than 0.1 m from the usual pin (0.01 squared).
            // Smaller offsets are treated as the usual pin.
            var moved = (spot - layout.UsualPin).sqrMagnitude > 0.01f;
            // Only a moved cup in a live, non-drill round is tagged with the chooser's choice.
            // Everything else is recorded as Usual.
            var with = moved && watched == null && !drill ? choice : PinChoice.Usual;
            layout.CutAt(spot, with);
            // The spot is stored in world coordinates, as layout x plus origin x and layout y plus
            // origin z, in doubles. A recall under a different origin still lands in the same
            // place.
            pins?.Remember(holeIndex, moved, (double)spot.x + origin.x, (double)spot.y + origin.z, with);
            // A watched round that gave a pin but still cut at the usual spot means Spot rejected
            // that pin as off the green.
            if (watched != null && holed != null && !moved)
            {
                GolfLog.Warn(LogCategory, "Hole " + (holeIndex + 1) + " of the round being watched says its pin was off the green, so it is cut at its usual pin.");
                return;
            }
            if (moved) GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Hole {0} is cut {1} m from its usual pin: {2}.",
                holeIndex + 1, Vector2.Distance(spot, layout.UsualPin).ToString("F1", CultureInfo.InvariantCulture),
                watched != null ? "the pin the round was played to" : PinChoices.Name(choice) + " pins, " + Describe(layout, spot)));
        }

        /// <summary>The choice in force for a chooser pick. A tournament round that is not being
        /// entered plays the usual pins.</summary>
        public static PinChoice ChoiceInForce(LannoRexSettings settings, bool entering, string tournamentId)
        {
            // Precedence is settings null OR (a tournament is chosen AND it is not being entered).
            // A tournament round that is being entered keeps the player's pin choice.
            if (settings == null || !string.IsNullOrEmpty(tournamentId) && !entering) return PinChoice.Usual;
            return settings.pins;
        }

        /// <summary>
        /// Where a cup goes. The round being watched wins outright: it takes the cup it was
        /// played to, or the usual pin where that is missing or not on the green. A drill and
        /// Usual pins ask the sheet nothing.
        /// </summary>
        public static Vector2 Spot(IHoleLayout layout, int hole, PinChoice choice, int day, bool drill, bool watching, double[] watchedPin, Vector3 origin)
        {
            if (layout == null) return Vector2.zero;
            if (watching)
            {
                // The watched pin is read as a world x, y, z triple. Only x and z are used, made
                // local against the origin.
                if (!ReplayRules.IsValidPosition(watchedPin)) return layout.UsualPin;
                // A pin off the green is not one a cup can be cut at; the usual pin stands in
                // and the caller says why.
                var pinLocal = new Vector2((float)(watchedPin[0] - origin.x), (float)(watchedPin[2] - origin.z));
                return layout.SurfaceAt(pinLocal.x, pinLocal.y) == Physics.SurfaceType.Green ? pinLocal : layout.UsualPin;
            }
            // The hole is 1-based here, since the caller passes holeIndex + 1.
            if (drill || choice == PinChoice.Usual) return layout.UsualPin;
            var spot = layout.Pins.SpotFor(choice, day, hole);
            return new Vector2((float)spot.X, (float)spot.Z);
        }

        /// <summary>"Left pin on hole 5" means the day's left-of-centre spot. Under a
        /// tournament's rules that is the event's day for the round being entered.</summary>
        public static int DayFor(RoundPins round)
        {
            if (TourWeekEntry.IsEntering)
            {
                var entered = TourWeekEntry.Entered;
                // The event day comes from the tournament id, its wind seed (0 when there are no
                // rules) and the round number. Every entrant of an event round gets the same sheet
                // day.
                return PinSheet.EventDay(entered?.id, entered?.rules != null ? entered.rules.windSeed : 0, RoundRecorder.SelectedRoundNumber);
            }
            // Without a round, the day falls back to today's local date.
            return round != null ? round.Day : PinSheet.DayOf(DateTime.Now);
        }

        /// <summary>What a 3D hole-out reports for the card: the cup's position when the pin is
        /// off its usual spot, null otherwise.</summary>
        public static double[] Posted(IHoleLayout layout, Vec3 cup)
        {
            // This uses the same 0.1 m threshold as Cut, so a cup counts as off its usual spot on
            // the same terms everywhere.
            if (layout == null || (layout.Pin - layout.UsualPin).sqrMagnitude <= 0.01f) return null;
            return ReplayCodec.Position(cup);
        }

        /// <summary>The pin a round being watched was played to on a hole: the card's record of
        /// it, or the cup the player holed into for rounds recorded before the card kept it.
        /// Null is plainly "no information" and the pin stays put.</summary>
        public static double[] PinOf(WatchedRound watched, int holeIndex, Vector2 usualPin, Vector3 origin)
        {
            if (watched == null) return null;
            foreach (var hole in watched.Holes)
                if (hole.Index == holeIndex) return hole.Pin ?? HoledAt(hole, usualPin, origin);
            return null;
        }

        /// <summary>The cup a watched round's ball dropped in: its last shot came to rest with a
        /// cup time, at least <see cref="HoledAwayMeters"/> from the usual pin. Null where
        /// nothing holed out or the ball dropped at the usual pin.</summary>
        public static double[] HoledAt(WatchedHole hole, Vector2 usualPin, Vector3 origin)
        {
            var shots = hole != null ? hole.Shots : null;
            if (shots == null || shots.Count == 0) return null;
            // Only the last shot can be the hole-out. Earlier shots are never examined.
            var holedOut = shots[shots.Count - 1].Source;
            if (holedOut == null || !holedOut.cupTimeSeconds.HasValue ||
                !ReplayRules.IsValidPosition(holedOut.restPosition)) return null;
            var dx = holedOut.restPosition[0] - (usualPin.x + origin.x);
            var dz = holedOut.restPosition[2] - (usualPin.y + origin.z);
            // The comparison is written negated so that a NaN distance also returns null. The
            // threshold is squared: 0.3 m gives 0.09.
            if (!(dx * dx + dz * dz >= HoledAwayMeters * HoledAwayMeters)) return null;
            // The rest position is cloned so the caller cannot alter the watched round's shot
            // record.
            return (double[])holedOut.restPosition.Clone();
        }

        static string Describe(IHoleLayout layout, Vector2 spot)
        {
            // A spot matches a sheet entry within 5 cm on each axis. Anything else is reported as
            // off the sheet.
            foreach (var one in layout.Pins.Spots)
                if (Mathf.Abs((float)one.X - spot.x) < 0.05f && Mathf.Abs((float)one.Z - spot.y) < 0.05f)
                    return string.Format(CultureInfo.InvariantCulture, "the {0} spot, {1:F1} m from the edge (difficulty {2:F2})",
                        PinChoices.Where(one.Place).ToLowerInvariant(), one.EdgeMeters, one.Difficulty);
            return "a spot off the sheet";
        }
    }

    /// <summary>
    /// Brings a cloud lobby to the 3D course: relays the player's shots, ball drops and
    /// hole-outs to the lobby, plays the other players' shots in one at a time, holds the next
    /// tee for players still on the hole, and shows the others' balls alongside the player's.
    /// </summary>
    public sealed class LobbyRunner : MonoBehaviour
    {
        const int MaxWaiting = 4;

        CoursePlayer _course;
        HoleController _hole;
        ShotController _shots;
        ClubSelection _clubs;
        CompanionBalls _companions;
        HudToast _toast;
        RemoteFlight _flight;
        bool _started;

        readonly Dictionary<int, int> _holedHere = new Dictionary<int, int>();
        float _resentAt = -1000f;
        string _ballsKey = string.Empty;
        readonly Queue<LobbyMessage> _waiting = new Queue<LobbyMessage>();
        readonly List<CompanionBall> _remoteBalls = new List<CompanionBall>(4);
        /// <summary>
        /// Sender ids are compared ignoring case, matching the account-id comparisons in
        /// RefreshBalls.
        /// </summary>
        readonly HashSet<string> _flying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Start()
        {
            _course = GetComponent<CoursePlayer>();
            _hole = FindFirstObjectByType<HoleController>();
            _shots = FindFirstObjectByType<ShotController>();
            _clubs = FindFirstObjectByType<ClubSelection>();
            _companions = GetComponent<CompanionBalls>();
            _toast = FindFirstObjectByType<HudToast>();
            if (_course == null || _hole == null || _shots == null)
            {
                enabled = false;
                return;
            }
            _shots.ShotStarted += HandleShotStarted;
            _course.HoleCompleted += HandleHoleCompleted;
            _course.HoleBuilt += HandleHoleBuilt;
            _hole.DropFinished += HandleDropFinished;
            // The hold is a static hook, and OnDestroy clears it only if it still points here.
            // That way another runner's hook is not wiped.
            CoursePlayer.AdvanceHold = HoldNextTee;
            CompanionBalls.RemoteBalls = () => _remoteBalls;
            LobbySession.Changed += HandleLobbyChanged;
            _flight = new GameObject("Lobby: another player's shot").AddComponent<RemoteFlight>();
            _flight.transform.SetParent(transform, false);
            _started = true;
            HandleLobbyChanged();
        }

        void OnDestroy()
        {
            // Start may have disabled the runner before subscribing. In that case there is nothing
            // to unsubscribe.
            if (!_started) return;
            _shots.ShotStarted -= HandleShotStarted;
            _course.HoleCompleted -= HandleHoleCompleted;
            _course.HoleBuilt -= HandleHoleBuilt;
            if (_hole != null) _hole.DropFinished -= HandleDropFinished;
            if (CoursePlayer.AdvanceHold == HoldNextTee) CoursePlayer.AdvanceHold = null;
            CompanionBalls.RemoteBalls = null;
            LobbySession.Changed -= HandleLobbyChanged;
            TourWeekEntry.ForgetLobbyPlayers();
            // Leaving the game mid-round leaves the lobby too.
            var view = LobbySession.View;
            if (LobbySession.Active && view != null && view.state == "playing") LobbySession.Leave();
        }

        /// <summary>
        /// The position is 0-based from the course's first hole. The lobby speaks in positions, not
        /// hole numbers.
        /// </summary>
        int Position => _course.HoleIndex - _course.Holes.First;

        DistanceUnit Units => _course.Units;

        /// <summary>Relays the player's own shot with the same record the solo round keeps, plus
        /// the hole and stroke.</summary>
        void HandleShotStarted(Shot shot, Physics.ShotResult result)
        {
            // Replayed shots are not relayed, or each replay would reach the lobby as a new
            // stroke.
            if (shot == null || result == null || !LobbySession.Active || _shots.IsReplaying) return;
            var settings = _shots.App != null ? _shots.App.Settings : null;
            var described = RoundRecorder.Describe(shot, result,
                _clubs != null && _clubs.Current != null ? _clubs.Current.Code : string.Empty,
                ShotProvenance.Of(shot, settings != null ? settings.launchMonitorId : string.Empty, UnityEngine.Object.FindFirstObjectByType<OpenConnectHost>()?.LastDeviceId),
                _shots.CurrentStrike != null ? _shots.CurrentStrike.Kind : StrikeKind.Clean, _shots.CurrentStance);
            described.hole = _course.HoleIndex + 1;
            // Strokes has not yet been counted for this shot, so the stroke number is one more
            // than it.
            described.stroke = _hole.Strokes + 1;
            LobbySession.Send(new LobbyMessage { t = "shot", hole = Position, shot = described });
        }

        void HandleDropFinished()
        {
            if (LobbySession.Active) LobbySession.Send(new LobbyMessage
            {
                t = "ball",
                ball = ReplayCodec.Position(_hole.BallPosition),
            });
        }

        /// <summary>Announces the strokes taken on a hole, once per hole.</summary>
        void HandleHoleCompleted()
        {
            var hole = Position;
            // _holedHere stops duplicate announcements and keeps each hole's score for
            // ResendLostHoleOut.
            if (!LobbySession.Active || _holedHere.ContainsKey(hole) || _course.Card == null) return;
            var strokes = _course.Card.StrokesOn(0, _course.HoleIndex);
            // A hole with no strokes on the card is neither announced nor recorded.
            if (strokes < 1) return;
            _holedHere[hole] = strokes;
            LobbySession.Send(new LobbyMessage { t = "holed", hole = hole, strokes = strokes });
        }

        /// <summary>A shot still waiting from the last hole is dropped, since this hole is not the
        /// one it was for, and any leftover flight animation is cut short.</summary>
        void HandleHoleBuilt()
        {
            // Nothing of the last hole waits into the new one.
            _waiting.Clear();
            _flying.Clear();
            if (_flight != null) _flight.Stop();
            RefreshBalls(force: true);
        }

        /// <summary>Holds the player at the next tee while others are still on the hole. On the
        /// last hole the player leaves the lobby and is taken back to the range.</summary>
        string HoldNextTee(bool lastHole)
        {
            if (lastHole)
            {
                if (LobbySession.Active) LobbySession.Leave();
                var pauseMenu = FindFirstObjectByType<PauseMenu>();
                if (pauseMenu != null) pauseMenu.GoToRange();
                // An empty string, rather than null, tells the hook the advance is being handled
                // here.
                return string.Empty;
            }
            if (!TourWeekEntry.InLobby && !LobbySession.Active) return null;
            var view = LobbySession.View;
            // A lobby that has left releases the hold: this course may keep being played alone.
            if (!LobbySession.Active || view == null || view.state != "playing") return null;
            // Once the lobby has opened a hole beyond this one, the player moves on without
            // waiting.
            if (view.openHole > Position) return null;
            var waiting = LobbyRules.WaitingOn(view);
            // The player's own name is removed from the list, so they are never told to wait for
            // themselves.
            waiting.RemoveAll(name => string.Equals(name, LobbySession.Me?.displayName, StringComparison.Ordinal));
            if (waiting.Count > 0) return "Waiting for " + Names(waiting) + " to finish the hole.";
            return "The next tee opens in a moment.";
        }

        /// <summary>
        /// Joining works like this: one name stands alone; "A, B and C" for three. The caller only
        /// calls it with at least one name.
        /// </summary>
        static string Names(List<string> names) =>
            names.Count == 1 ? names[0] : string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];

        /// <summary>Plays the other players' shots in, one at a time: a shot that arrives while
        /// another still flies waits its turn. A shot delivered for a hole other than the one now
        /// playing is only announced.</summary>
        void Update()
        {
            if (!_started) return;
            // Every pending remote shot is drained each frame. Only shots for this hole enter the
            // play queue.
            for (var incoming = LobbySession.NextRemoteShot(); incoming != null; incoming = LobbySession.NextRemoteShot())
            {
                if (incoming.hole == Position)
                {
                    // The queue is bounded: the oldest waiting shot is announced and dropped.
                    if (_waiting.Count >= MaxWaiting) Tell(_waiting.Dequeue());
                    _waiting.Enqueue(incoming);
                    // A sender whose shot is queued has their resting ball hidden until the flight
                    // ends.
                    if (!string.IsNullOrEmpty(incoming.from)) _flying.Add(incoming.from);
                }
                else Tell(incoming);
            }
            // Remote flights wait while the player's own ball moves, a replay runs or a highlight
            // reel plays, so they never overlap.
            if (_waiting.Count > 0 && !_flight.Flying && !_shots.IsBallMoving && !_shots.IsReplaying && !HighlightReel.IsPlaying)
            {
                var playing = _waiting.Dequeue();
                // Announced as the flight starts, so everyone sees whose ball it is.
                if (_flight.Play(playing.shot)) Tell(playing);
                // A shot that could not be played backs out: its player's ball shows again.
                else _flying.Remove(playing.from ?? string.Empty);
            }
            // Balls are redrawn only after the queue is empty and no flight remains. This avoids a
            // ball flashing back between a sender's queued shots.
            if (!_flight.Flying && _flying.Count > 0 && _waiting.Count == 0)
            {
                // No shot is left in the air: the senders' balls show where they rest.
                _flying.Clear();
                RefreshBalls(force: true);
            }
        }

        /// <summary>Refreshes the other players' balls and re-sends a hole-out the lobby may have
        /// missed.</summary>
        void HandleLobbyChanged()
        {
            RefreshBalls(force: false);
            ResendLostHoleOut();
        }

        /// <summary>Nothing makes the server re-tell a hole-out that was lost on the way; a
        /// re-send at most every five seconds recovers an announcement that never reached it.</summary>
        void ResendLostHoleOut()
        {
            var view = LobbySession.View;
            var me = LobbySession.Me;
            // The 5 s throttle uses unscaled time, so pausing or slowing time does not change the
            // re-send rate.
            if (view == null || me == null || view.state != "playing" || Time.unscaledTime - _resentAt < 5f) return;
            // The hole the server believes this player finished last is where a lost hole-out
            // would show. A local score for that position is sent again.
            var position = LobbyRules.FinishedInOrder(me, view.holeCount);
            if (_holedHere.TryGetValue(position, out var strokes))
            {
                _resentAt = Time.unscaledTime;
                LobbySession.Send(new LobbyMessage { t = "holed", hole = position, strokes = strokes });
            }
        }

        /// <summary>"ALICE · 7 IRON · 142 YD": who hit it, with what, and how far, in the round's
        /// own unit.</summary>
        void Tell(LobbyMessage message)
        {
            if (_toast == null || message?.shot == null) return;
            var hitter = LobbySession.View?.Player(message.from);
            var who = ScorecardPanel.ShortName(hitter != null ? hitter.displayName : "Another player", 9).ToUpperInvariant();
            var club = ClubName(message.shot.club);
            var far = CompanionBallRules.Distance(message.shot.totalMeters, message.shot.lie == "Green", Units);
            // A shot from another hole names its hole.
            var sideNote = message.hole == Position ? string.Empty : "ON HOLE " + HoleNumberAt(message.hole.GetValueOrDefault());
            _toast.Show(who + "   ·   " + club + "   ·   " + far, sideNote.Length > 0 ? sideNote : null);
        }

        int HoleNumberAt(int position) => _course.Holes.First + position + 1;

        static string ClubName(string code)
        {
            foreach (var club in ClubSet.Standard)
                if (club != null && string.Equals(club.Code, code, StringComparison.OrdinalIgnoreCase)) return club.Name.ToUpperInvariant();
            return string.IsNullOrEmpty(code) ? "SHOT" : code.ToUpperInvariant();
        }

        /// <summary>Other players still playing this hole show a ball at the last spot they
        /// reported, unless their shot is still in the air.</summary>
        void RefreshBalls(bool force)
        {
            var view = LobbySession.View;
            _remoteBalls.Clear();
            var keyParts = new System.Text.StringBuilder();
            if (view != null && view.state == "playing")
            {
                var hole = Position;
                foreach (var phone in view.players)
                {
                    if (phone == null || phone.gone || phone.ball == null || phone.ball.Length != 3) continue;
                    if (string.Equals(phone.accountId, LobbySession.AccountId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Players on another hole, players the server already counts as past this one,
                    // and players with a shot in flight are skipped.
                    if (phone.hole != hole || LobbyRules.FinishedInOrder(phone, view.holeCount) > hole || _flying.Contains(phone.accountId)) continue;
                    _remoteBalls.Add(new CompanionBall { Remote = true, Name = phone.displayName, Ball = new Vec3(phone.ball[0], phone.ball[1], phone.ball[2]) });
                    // The key holds id and x/z only, so height changes alone do not trigger a
                    // redraw.
                    keyParts.Append(phone.accountId).Append(':').Append(phone.ball[0]).Append(',').Append(phone.ball[2]).Append(';');
                }
            }
            var key = keyParts.ToString();
            // Companion balls are redrawn only when the visible set changes, unless forced.
            if (!force && key == _ballsKey) return;
            _ballsKey = key;
            if (_companions != null) _companions.RefreshRemote();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Gates and holds the advice strip around the human's preview on a Caddie Assistance
    /// game. What the advice is, and when, is PlayerCaddie's: the advisor does the planning
    /// work off the thread that draws, and drops what has expired, so the strip names the
    /// current ball's lie and is gone when the ball has moved.
    /// </summary>
    public sealed class CaddieAdvisor
    {
        private const string LogCategory = "Caddie";

        public event Action Changed;

        /// <summary>
        /// What the caddie asks of the next shot. None is the silence: nothing to say.
        /// </summary>
        public CaddieAdvice Advice { get; private set; }

        private Task<Result> _planning;
        private Club _handed;

        private Vec3 _ball;
        private int _player = -1;
        private int _holeNumber;
        private int _strokes;

        /// <summary>The human's shaping scatter, and what it was cut from - read only here.</summary>
        private OpponentSkill _skill;
        private long _skillKey;

        public void Plan(LannoRexApp app, HoleController hole, Club handed)
        {
            // Clearing first drops any plan still running, so a late result for the last lie
            // cannot land on this one.
            Clear();
            _handed = handed;
            // On the green there is nothing to plan, and the strip stays at None.
            if (!Wanted(app, hole) || hole.Lie == SurfaceType.Green) return;

            var player = app.ActivePlayer;
            var index = app.ActivePlayerIndex;
            var log = SessionStats.Log;
            var key = SkillKey(index, player.carries, log);
            // A stored scatter is reused only when the key still matches; any new shot, verdict or
            // carry change for this player gives a new key and a fresh cut.
            var skill = _skill != null && key == _skillKey ? _skill : null;

            // The shaping scatter, cut once per session state and reused: the calibration
            // reads the whole log, and it changes only with that player's own shots. The
            // read runs on the thread - and only when there is no stamp matching.
            Dictionary<string, double> carries = null;
            List<ShotRecord> shots = null;
            if (skill == null)
            {
                // The carries and this player's shots are copied here on the main thread, so the
                // worker never reads a dictionary or log that play may change under it.
                carries = player.carries == null
                    ? new() : new Dictionary<string, double>(player.carries);
                shots = new List<ShotRecord>();
                var all = log.Shots;
                for (var i = 0; i < all.Count; i++)
                    if (all[i].Player == index) shots.Add(all[i]);
            }

            // The plan is made for this lie on the hole as it stands, and the strip reads
            // the same numbers.
            var view = new OpponentHole(hole.Ground, hole.CupPosition, hole.InBounds, hole.TeeAimPoint,
                null, hole.Trees);
            var ball = hole.BallPosition;
            var onTee = hole.OnTee;
            var air = app.Environment;
            var surfaces = app.Surfaces;
            var lies = app.Settings.liePenalties;
            var uneven = UnevenLies.PlayedOn(hole, app.Settings);
            var handedness = player.handedness;
            // These four are the stamp that Tick checks against; a plan finishing after any of
            // them changed is kept for its scatter but never shown.
            _ball = ball;
            _player = index;
            _holeNumber = hole.HoleNumber;
            _strokes = hole.Strokes;

            // The planning runs on a pool thread, so it works only on what was copied or read
            // above; it must not touch Unity objects or the live log.
            _planning = Task.Run(() =>
            {
                var scatter = skill
                    ?? PlayerCaddie.SkillFor(carries, shots, index, 15d);
                var caddie = PlayerCaddie.CaddieFor(scatter, surfaces);
                var plan = caddie.Plan(view, ball, onTee, air, lies, handedness, uneven);
                return new Result { Skill = scatter, SkillKey = key, Plan = plan,
                    Advice = PlayerCaddie.Advise(plan, view, ball) };
            });
        }

        public void Clear(bool announce = true)
        {
            // Dropping the reference is all the cancelling there is: the task runs on, and Tick
            // simply never sees its result.
            _planning = null;
            if (announce) SetAdvice(CaddieAdvice.None);
            else Advice = CaddieAdvice.None;
        }

        public void Tick(LannoRexApp app, HoleController hole)
        {
            // Drop what no longer holds rather than waiting for a press elsewhere:
            // the strip should not keep advising after the rules moved it.
            if (!Advice.IsNone && (app == null || app.Settings == null
                || app.Settings.caddie != CaddieMode.Advice || hole == null || hole.IsHoledOut))
                SetAdvice(CaddieAdvice.None);

            var task = _planning;
            // Only a finished task is read, so Result never blocks the frame.
            if (task is not { IsCompleted: true }) return;
            _planning = null;
            if (task.IsFaulted || task.Result == null)
            {
                // A failed plan is logged and leaves the advice as it was; the scatter is not
                // stored, so the next Plan cuts it again.
                Debug.LogException((Exception)task.Exception ?? new InvalidOperationException("No plan."));
                return;
            }
            var result = task.Result;
            // The scatter is kept even when the world has moved, since it depends on the log and
            // not on where the ball lies.
            _skill = result.Skill;
            _skillKey = result.SkillKey;

            // The same world still? The hand can walk the ball or change the question.
            if (!Wanted(app, hole) || !NothingMoved(app, hole)) return;

            var watched = PlayerCaddie.WorthSaying(result.Advice, _handed);
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Plan for the player (scatter of a {0:F1} handicap): {1}; says {2}.",
                result.Skill.Handicap, result.Plan, watched ? result.Advice.Kind.ToString() : "nothing"));
            // Advice the caddie would not bother saying for the club in hand is shown as None.
            SetAdvice(watched ? result.Advice : CaddieAdvice.None);
        }

        private static bool Wanted(LannoRexApp app, HoleController hole)
            => app != null && app.Settings != null && app.Settings.caddie == CaddieMode.Advice
                && hole != null && !hole.IsHoledOut && hole.CanPlay
                && !hole.InDrill && !CourseDrill.IsSelected && !RoundWatch.IsSelected
                && !app.ActivePlayer.IsComputer;

        /// <summary>
        /// The world the plan was made for, and still standing: same player, same hole,
        /// same stroke, the ball where the plan started.
        /// </summary>
        private bool NothingMoved(LannoRexApp app, HoleController hole)
            => app.ActivePlayerIndex == _player && hole.HoleNumber == _holeNumber
                && hole.Strokes == _strokes
                && (hole.BallPosition - _ball).Magnitude < 0.01;

        private void SetAdvice(CaddieAdvice advice)
        {
            var before = Advice;
            Advice = advice;
            // Changed fires only on a visible difference; a leave within a centimetre of the last
            // one stays quiet.
            if (before.Kind != advice.Kind || before.Club != advice.Club
                || Math.Abs(before.LeavesMeters - advice.LeavesMeters) >= 0.01) Changed?.Invoke();
        }

        /// <summary>
        /// What the log says about this state, in one sum: the calibration reads the
        /// player's shots, so their count and their verdicts - and the carry profile -
        /// all fold in.
        /// </summary>
        private static long SkillKey(int player, Dictionary<string, double> carries, SessionLog log)
        {
            var key = 527L + player;
            if (carries != null)
            {
                var sum = 0L;
                foreach (var entry in carries)
                    sum += (entry.Key ?? string.Empty).GetHashCode() * 7919L
                        + BitConverter.DoubleToInt64Bits(entry.Value);
                key = key * 31 + carries.Count;
                key = key * 31 + sum;
            }
            if (log != null)
            {
                // A different log object changes the key even where the shots would read the same.
                key = key * 31 + log.GetHashCode();
                var shots = log.Shots;
                for (var i = 0; i < shots.Count; i++)
                    if (shots[i].Player == player)
                        key = key * 31 + (shots[i].Number * 2 + (shots[i].Excluded ? 1 : 0));
            }
            return key;
        }

        private sealed class Result
        {
            public OpponentSkill Skill;
            public long SkillKey;
            public OpponentPlan Plan;
            public CaddieAdvice Advice;
        }
    }
}

/*
 * Builds one hoop ring and its pole, hidden until shown, and mirrors them as an obstacle field the
 * range can register for the ball to strike. SetWindow must run before a round is judged: it
 * clamps the round index, places the hoop 27 m along the line to the target at that round's
 * height, sizes the pole to meet the ring, and rebuilds Field. Show registers Field with the range
 * or clears it, and SetWindow registers the new Field at once when the root is active. Judge looks
 * for ring contact and the first in-flight plane crossing, turns the crossing into offsets from
 * the pole base and hands them to WindowsPlan.Judge; Detail turns the outcome into display text.
 */
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// One round of Windows: a ring on a pole along the challenge line, raised to the height of the
    /// chosen round. The ring and its pole are also obstacles the ball can strike.
    /// </summary>
    public sealed class RangeWindows
    {
        const float PoleRadius = 0.04f;
        readonly DrivingRange _range;
        readonly Transform _hoop, _pole;
        readonly GameObject _root;
        /// <summary>
        /// Reused on every SetWindow call: it is cleared and then refilled with the single pole.
        /// </summary>
        readonly PostField _poleField = new PostField();
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Null until SetWindow first runs, so a Show call before that passes null to the range.
        /// </summary>
        public IObstacleField Field { get; private set; }
        public HoopObstacle Ring => _ring;
        /// <summary>
        /// -1 means no round has been set; Judge, Stage and the window-less Detail treat a negative
        /// value as unset.
        /// </summary>
        int _window = -1;
        public int Window => _window;
        HoopObstacle _ring;
        /// <summary>
        /// Saved by SetWindow so Judge can build rings at other heights and measure offsets from
        /// the same base point.
        /// </summary>
        Vector3 _origin, _forward, _right;

        public RangeWindows(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Range Hoop");
            _root.transform.SetParent(range.transform, false);
            var material = RangeGameProps.Lit("Hoop", new Color(1f, 0.42f, PoleRadius, 1f), 0.5f, _owned);
            var poleMaterial = RangeGameProps.Lit("Hoop Pole", new Color(0.45f, 0.47f, 0.5f), 0.3f, _owned);
            const float ringRadius = 1.72f;
            var ring = RangeGameProps.StandingTorus("Hoop Ring", ringRadius, 0.12f, 96, 16, _owned);
            _hoop = RangeGameProps.Part(_root.transform, "Ring", ring, material);
            _pole = RangeGameProps.Part(_root.transform, "Pole", RangeGameProps.Cylinder("Hoop Pole", PoleRadius, 1f, 12, _owned), poleMaterial);
            _root.SetActive(false);
        }

        public void Show(bool visible)
        {
            if (_root != null)
                _root.SetActive(visible);
            if (visible)
                _range.SetGameObstacles(Field);
            else
                _range.ClearGameObstacles(Field);
        }

        public void SetWindow(int window, int rangeTarget)
        {
            // A window of -2 becomes 0, and one past the last round becomes the last round.
            window = Mathf.Clamp(window, 0, WindowsPlan.Rounds.Length - 1);
            RangeGameProps.LineToTarget(_range, rangeTarget, out var outboard, out _forward, out _right);
            // The pole base sits 27 m along the line from its origin and is then dropped to ground
            // height.
            _origin = outboard + _forward * 27f;
            _origin.y = RangeGameProps.GroundHeight(_range, _origin.x, _origin.z);
            _window = window;
            float height = (float)WindowsPlan.Rounds[window].HeightMeters;
            var center = _origin + Vector3.up * height;
            _hoop.position = center;
            _hoop.rotation = Quaternion.LookRotation(_forward, Vector3.up);
            const float ringRadius = 1.72f;
            _pole.position = _origin;
            // The pole runs from the ground to the bottom of the ring: a 4 m round gives 4 - 1.72
            // = 2.28; the floor of 0.1 keeps the scale positive for rounds lower than the ring
            // radius.
            _pole.localScale = new Vector3(1f, Mathf.Max(0.1f, height - ringRadius), 1f);
            // A new obstacle is built on each call, so Judge's _ring always matches the current
            // round's height.
            _ring = new HoopObstacle(VectorConversions.ToVec3(center), VectorConversions.ToVec3(_forward), 1.6, 0.12);
            _poleField.Clear();
            _poleField.Add(VectorConversions.ToVec3(_origin), height - ringRadius, PoleRadius);
            Field = new CompositeObstacleField(_ring, _poleField);
            // While hidden, the new Field is not registered here; a later Show(true) registers it.
            if (_root.activeSelf)
                _range.SetGameObstacles(Field);
        }

        /// <summary>
        /// The shared plan's outcome, and the plane crossing it was judged at.
        /// </summary>
        public WindowOutcome Judge(ShotResult result, out double acrossMeters, out double upMeters)
            => Judge(result, _window, out acrossMeters, out upMeters);
        public WindowOutcome Judge(ShotResult result, int window, out double acrossMeters, out double upMeters)
        {
            acrossMeters = 0;
            upMeters = 0;
            // Every invalid input returns Wide with both offsets left at zero.
            if (_window < 0 || _ring is null || window < 0 || window >= WindowsPlan.Rounds.Length || result is null)
                return WindowOutcome.Wide;
            // A judged height other than the stage's gets its own ring at that height.
            var judged = window == _window ? _ring
                : new HoopObstacle(VectorConversions.ToVec3(_origin + Vector3.up * (float)WindowsPlan.Rounds[window].HeightMeters), VectorConversions.ToVec3(_forward), 1.6, 0.12);
            var ringFirst = false;
            // Any inflatable event touching the judged ring sets ringFirst, wherever it appears in
            // the list.
            foreach (var ev in result.Events)
            {
                if (ev.Type == TrajectoryEventType.Inflatable && judged.Touches(ev.Position))
                    ringFirst = true;
            }
            // First plane crossing while the ball is in flight.
            var crosses = false;
            var across = default(Vec3);
            var crossingFlag = false;
            var pts = result.Points;
            // Only segments that start in flight are tested, and the loop stops at the first
            // crossing, so a later pass through the plane after a bounce is ignored.
            for (int i = 1; i < pts.Count && !crosses; i++)
                if (pts[i - 1].Phase == BallPhase.Flight)
                    crosses = judged.Crosses(pts[i - 1].Position, pts[i].Position, out crossingFlag, out across);
            if (crosses)
            {
                var u = VectorConversions.ToUnity(across);
                // Signed distance along _right from the pole base; a negative value is reported as
                // LEFT by Detail.
                acrossMeters = Vector3.Dot(u - _origin, _right);
                // Height above the ground at the pole base, with 0.021335 added to the crossing's
                // y; the same constant is passed to WindowsPlan.Judge.
                upMeters = u.y + 0.021335 - _origin.y;
            }
            return WindowsPlan.Judge(WindowsPlan.Rounds[window], ringFirst, crosses, acrossMeters, upMeters, 0.021335);
        }

        public string Detail(WindowOutcome outcome, int window, double acrossMeters, double upMeters, DistanceUnit unit)
        {
            if (window < 0 || window >= WindowsPlan.Rounds.Length) return "";
            // rise is the offset from the ring centre: up 4.3 m in a 4.0 m round gives 0.3 HIGH.
            var rise = upMeters - WindowsPlan.Rounds[window].HeightMeters;
            var side = acrossMeters < 0 ? " LEFT" : " RIGHT";
            var high = SkillsChallenge.Proximity(System.Math.Abs(rise), unit) + (rise < 0 ? " LOW" : " HIGH");
            switch (outcome)
            {
                case WindowOutcome.Through:
                    return SkillsChallenge.Proximity(System.Math.Abs(acrossMeters), unit) + side + "   ·   " + high + " OF THE MIDDLE";
                case WindowOutcome.Under:
                case WindowOutcome.Over:
                    // Reports only the distance beyond the 1.6 m radius used for the obstacle,
                    // floored at zero: a rise of -2.0 gives 0.4 UNDER THE RING.
                    return SkillsChallenge.Proximity(System.Math.Max(0, System.Math.Abs(rise) - 1.6), unit) + (rise < 0 ? " UNDER THE RING" : " OVER THE RING");
                case WindowOutcome.Wide:
                    // Same reduction sideways: 2.1 m across gives 0.5 beyond the ring.
                    return SkillsChallenge.Proximity(System.Math.Max(0, System.Math.Abs(acrossMeters) - 1.6), unit) + side + " OF THE RING";
                case WindowOutcome.Rim:
                    return "THE RING   ·   NO POINTS";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Null until SetWindow has run; the height passed is the top of the ring, which is the
        /// round height plus the ring radius.
        /// </summary>
        public ObstacleStage? Stage
        {
            get
            {
                if (_window < 0) return null;
                const float ringRadius = 1.72f;
                return new ObstacleStage(_origin, _forward, (float)WindowsPlan.Rounds[_window].HeightMeters + ringRadius, ringRadius);
            }
        }

        /// <summary>
        /// Uses the round last set by SetWindow instead of a passed index, and returns empty text
        /// when none has been set.
        /// </summary>
        public string Detail(WindowOutcome outcome, double acrossMeters, double upMeters, DistanceUnit unit)
        {
            if (_window < 0) return "";
            var rise = upMeters - WindowsPlan.Rounds[_window].HeightMeters;
            var side = acrossMeters < 0 ? " LEFT" : " RIGHT";
            var high = SkillsChallenge.Proximity(System.Math.Abs(rise), unit) + (rise < 0 ? " LOW" : " HIGH");
            switch (outcome)
            {
                case WindowOutcome.Through:
                    return SkillsChallenge.Proximity(System.Math.Abs(acrossMeters), unit) + side + "   ·   " + high + " OF THE MIDDLE";
                case WindowOutcome.Under:
                case WindowOutcome.Over:
                    return SkillsChallenge.Proximity(System.Math.Max(0, System.Math.Abs(rise) - 1.6), unit) + (rise < 0 ? " UNDER THE RING" : " OVER THE RING");
                case WindowOutcome.Wide:
                    return SkillsChallenge.Proximity(System.Math.Max(0, System.Math.Abs(acrossMeters) - 1.6), unit) + side + " OF THE RING";
                case WindowOutcome.Rim:
                    return "THE RING   ·   NO POINTS";
                default:
                    return "";
            }
        }

        public void Dispose()
        {
            // Show(false) runs first, so Field is cleared from the range's obstacles before the
            // objects are destroyed.
            Show(false);
            if (_root != null) UnityEngine.Object.Destroy(_root);
            foreach (var asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset);
            _owned.Clear();
        }
    }
}

/*
 * Stands two gate posts 13.7 m down the flat line from the tee toward a range target, spaced for
 * the current round from GatesPlan.Rounds. SetRound moves the posts and refills Field, the post
 * obstacles that Show hands to the range while the gate is visible. Judge combines obstacle hits
 * on the posts with where the flight crosses the gate's vertical plane, and Detail turns the
 * outcome into display text. Until SetRound is first called the round is -1, so Judge returns
 * Short, Stage is null and the standing-round Detail is empty.
 */
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// A pair of gate posts standing on open ground down the line from the tee to a range
    /// target. SetRound moves the posts to the round in play and rebuilds the post field.
    /// </summary>
    public sealed class RangeGates
    {
        /// <summary>
        /// Height of the red band at the top of each post.
        /// </summary>
        private const float BandHeight = 0.30f;
        private readonly DrivingRange _range;
        private readonly GameObject _root;
        private readonly Transform _leftPost;
        private readonly Transform _rightPost;
        private readonly List<Object> _owned = new List<Object>();
        private Vector3 _origin;
        private Vector3 _forward;
        private Vector3 _right;
        /// <summary>
        /// Minus one means no round has been set yet.
        /// </summary>
        private int _round = -1;
        /// <summary>
        /// Scratch field used only to judge a round other than the standing one, so Field, which
        /// may be registered with the range, stays as it is.
        /// </summary>
        private readonly PostField _judging = new PostField();
        public PostField Field { get; } = new PostField();
        public int Round { get { return _round; } }
        public RangeGates(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Range Gate"); _root.transform.SetParent(range.transform, false);
            Material white = RangeGameProps.Lit("Gate Post", new Color(0.93f, 0.93f, 0.90f), 0.35f, _owned);
            Material red = RangeGameProps.Lit("Gate Post Band", new Color(0.80f, 0.08f, 0.08f), 0.4f, _owned);
            const float radius = 0.06f, height = 6f;
            Mesh post = RangeGameProps.Cylinder("Gate Post", radius, height, 20, _owned);
            // The band's radius is 6 mm larger than the post's, so the band wraps around the post
            // instead of sharing its surface.
            Mesh band = RangeGameProps.Cylinder("Gate Post Band", radius + 0.006f, BandHeight, 20, _owned);
            _leftPost = Post("Left Post", post, band, white, red, height);
            _rightPost = Post("Right Post", post, band, white, red, height);
            // Hidden until Show(true). Both posts share the same meshes and materials.
            _root.SetActive(false);
        }
        private Transform Post(string name, Mesh post, Mesh band, Material white, Material red, float height)
        {
            Transform transform = new GameObject(name).transform; transform.SetParent(_root.transform, false);
            RangeGameProps.Part(transform, "Post", post, white);
            // Lifts the band so its top meets the top of the post: on a 6 m post the band starts
            // at 5.7 m.
            RangeGameProps.Part(transform, "Band", band, red).localPosition = Vector3.up * (height - BandHeight);
            return transform;
        }
        public void Show(bool visible)
        {
            if (_root != null) _root.SetActive(visible);
            // The same Field object is passed every time; SetRound refills it in place rather than
            // replacing it.
            if (visible) _range.SetGameObstacles(Field); else _range.ClearGameObstacles(Field);
        }
        public void SetRound(int round, int rangeTarget)
        {
            round = Mathf.Clamp(round, 0, GatesPlan.Rounds.Length - 1);
            Gate gate = GatesPlan.Rounds[round];
            Vector3 tee; RangeGameProps.LineToTarget(_range, rangeTarget, out tee, out _forward, out _right);
            // The gate line origin sits 13.7 m from the tee and is dropped to the ground under
            // that point.
            _origin = tee + _forward * 13.7f;
            _origin.y = RangeGameProps.GroundHeight(_range, _origin.x, _origin.z);
            _round = round;
            Field.Clear();
            // Post offsets run along the right axis, so a negative offset puts that post to the
            // left of the line.
            Stand(_leftPost, _origin + _right * (float)gate.LeftPostMeters);
            Stand(_rightPost, _origin + _right * (float)gate.RightPostMeters);
        }
        private void Stand(Transform post, Vector3 at)
        { at.y = RangeGameProps.GroundHeight(_range, at.x, at.z); post.position = at; Field.Add(VectorConversions.ToVec3(at), 6d, 0.06); }
        /// <summary>Judges the round the player has been playing, the round the field was built for.</summary>
        public GateOutcome Judge(ShotResult result, out double acrossMeters, out double upMeters)
        { return Judge(result, _round, out acrossMeters, out upMeters); }
        /// <summary>
        /// Judges the given round. A round other than the one standing is judged against its
        /// own posts, placed at the same spot down the line.
        /// </summary>
        public GateOutcome Judge(ShotResult result, int round, out double acrossMeters, out double upMeters)
        {
            acrossMeters = 0; upMeters = 0;
            // Any invalid input, or no round set yet, is judged Short with both distances left at
            // zero.
            if (_round < 0 || round < 0 || round >= GatesPlan.Rounds.Length || result == null) return GateOutcome.Short;
            PostField field = Field;
            if (round != _round)
            {
                Gate gate = GatesPlan.Rounds[round];
                _judging.Clear();
                // Uses the origin and right axis from the last SetRound, so other rounds are
                // judged at the same spot, with their posts footed on the ground like the standing
                // ones.
                _judging.Add(VectorConversions.ToVec3(Footed(_origin + _right * (float)gate.LeftPostMeters)), 6d, 0.06);
                _judging.Add(VectorConversions.ToVec3(Footed(_origin + _right * (float)gate.RightPostMeters)), 6d, 0.06);
                field = _judging;
            }
            // Any obstacle event whose position TryFind locates in the field marks a post hit.
            // This is independent of the plane crossing below; GatesPlan.Judge weighs both.
            bool post = false; int index; foreach (TrajectoryEvent hit in result.Events) if (hit.Type == TrajectoryEventType.Obstacle && field.TryFind(hit.Position, out index)) post = true;
            Vec3 crossing; bool clear = VerticalPlane.FlightCrossing(result.Points, VectorConversions.ToVec3(_origin), VectorConversions.ToVec3(_forward), out crossing);
            // Across is the crossing's signed distance from the origin along the right axis. Up is
            // the crossing's height above the ground beneath it, plus 0.021335, the same figure
            // passed to GatesPlan.Judge. With no crossing, both stay zero.
            if (clear) { Vector3 high = VectorConversions.ToUnity(crossing); acrossMeters = Vector3.Dot(high - _origin, _right); upMeters = high.y + 0.021335 - RangeGameProps.GroundHeight(_range, high.x, high.z); }
            return GatesPlan.Judge(GatesPlan.Rounds[round], post, clear, acrossMeters, upMeters, 0.021335);
        }
        public string Detail(GateOutcome outcome, int round, double acrossMeters, double upMeters, DistanceUnit unit)
        {
            if (round < 0 || round >= GatesPlan.Rounds.Length) return string.Empty;
            Gate gate = GatesPlan.Rounds[round];
            // Off is measured from the gate's middle: across 0.8 with an offset of 0.5 gives 0.3,
            // reported as RIGHT.
            double off = acrossMeters - gate.OffsetMeters;
            string half = off < 0 ? " LEFT" : " RIGHT";
            switch (outcome)
            {
                case GateOutcome.Through: return SkillsChallenge.Proximity(System.Math.Abs(off),unit)+half+" OF THE MIDDLE   ·   "+Height(upMeters,unit)+" UP";
                // Reports how far outside the nearer post the ball passed, never below zero: a gap
                // of 2 and off of -1.4 give 0.4.
                case GateOutcome.WideLeft: case GateOutcome.WideRight: return SkillsChallenge.Proximity(System.Math.Max(0,System.Math.Abs(off)-gate.GapMeters/2),unit)+" OUTSIDE THE POST";
                case GateOutcome.Post: return "THE"+half+" POST   ·   NO POINTS";
                default: return string.Empty;
            }
        }
        public ObstacleStage? Stage
        {
            get
            {
                if (_round < 0) return null;
                Gate gate = GatesPlan.Rounds[_round];
                // The half width covers the farther post plus its radius: offsets of -1.2 and 0.9
                // give 1.26. The height of 6 matches the posts.
                float half = (float)System.Math.Max(System.Math.Abs(gate.LeftPostMeters), System.Math.Abs(gate.RightPostMeters))+0.06f;
                return new ObstacleStage(_origin, _forward, 6f, half);
            }
        }
        private Vector3 Footed(Vector3 at)
        { at.y = RangeGameProps.GroundHeight(_range, at.x, at.z); return at; }
        /// <summary>
        /// Produces the same text as the overload that takes a round, but for the standing round.
        /// </summary>
        public string Detail(GateOutcome outcome, double acrossMeters, double upMeters, DistanceUnit unit)
        {
            if (_round < 0) return string.Empty;
            Gate gate = GatesPlan.Rounds[_round];
            double off = acrossMeters - gate.OffsetMeters;
            string half = off < 0 ? " LEFT" : " RIGHT";
            switch (outcome)
            {
                case GateOutcome.Through: return SkillsChallenge.Proximity(System.Math.Abs(off),unit)+half+" OF THE MIDDLE   ·   "+Height(upMeters,unit)+" UP";
                case GateOutcome.WideLeft: case GateOutcome.WideRight: return SkillsChallenge.Proximity(System.Math.Max(0,System.Math.Abs(off)-gate.GapMeters/2),unit)+" OUTSIDE THE POST";
                case GateOutcome.Post: return "THE"+half+" POST   ·   NO POINTS";
                default: return string.Empty;
            }
        }
        public static string Height(double meters, DistanceUnit unit)
        { return unit==DistanceUnit.Meters?meters.ToString("F1",CultureInfo.InvariantCulture)+" M":UnitConversion.MetersToFeet(meters).ToString("F0",CultureInfo.InvariantCulture)+" FT"; }
        public void Dispose()
        { Show(false); if (_root!=null) Object.Destroy(_root); foreach (Object owned in _owned) if (owned!=null) Object.Destroy(owned); _owned.Clear(); }
    }
}

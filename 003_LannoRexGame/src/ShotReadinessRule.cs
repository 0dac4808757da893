using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    // Answers one question: may this shot be swung right now, and if not, why not.
    public static class ShotReadinessRule
    {
        public static ShotReadiness Decide(bool watching, bool covered, bool betweenHoles,
            bool menuOpen, bool ballMoving, bool canPlay, bool holeOver)
        {
            // Passes false for choosing, so callers without a relief choice never get
            // ChoosingRelief.
            return Decide(watching, covered, betweenHoles, menuOpen, false, ballMoving, canPlay,
                holeOver);
        }

        public static ShotReadiness Decide(bool watching, bool covered, bool betweenHoles,
            bool menuOpen, bool choosing, bool ballMoving, bool canPlay, bool holeOver)
        {
            // Checks run in priority order and the first match wins, so a covered screen reports
            // loading even while a menu is open, and a moving ball is reported before a hole that
            // is over.
            if (watching) return ShotReadiness.Watching;
            if (covered)
                return betweenHoles ? ShotReadiness.NextHoleComing : ShotReadiness.Loading;
            if (menuOpen) return ShotReadiness.MenuOpen;
            if (choosing) return ShotReadiness.ChoosingRelief;
            if (ballMoving) return ShotReadiness.BallMoving;
            // With play refused, holeOver only picks which reason is shown: HoleOver when it is
            // set, otherwise BallNotDown.
            if (!canPlay) return holeOver ? ShotReadiness.HoleOver : ShotReadiness.BallNotDown;
            return ShotReadiness.Ready;
        }

        // The guards ahead of the replay check.
        public static bool RefusedBeforeReplay(ShotReadiness why)
        {
            // These are the first four reasons Decide can return; keep this list in step if the
            // order in Decide changes.
            return why == ShotReadiness.Watching
                || why == ShotReadiness.Loading
                || why == ShotReadiness.NextHoleComing
                || why == ShotReadiness.MenuOpen;
        }
    }

    // A tee peg under the ball at rest on the tee, raised to suit the selected club, which may
    // fly off when the ball is struck.
    public sealed class TeePeg : MonoBehaviour
    {
        /// <summary>
        /// The peg is 0.054 long, so a driver peg shows 0.018 above ground and the rest is buried,
        /// since the base sits at height minus Length.
        /// </summary>
        const float Length = 0.054f;
        const float DriverHeight = 0.036f;
        const float WoodHeight = 0.018f;
        const float IronHeight = 0.006f;

        ShotController _controller;
        ClubSelection _clubs;
        Transform _peg;
        Material _material;
        Mesh _mesh;
        float _height;
        bool _standing;
        bool _flying;
        Vector3 _velocity;
        Vector3 _spinAxis;
        float _spin;

        public void Use(ShotController controller)
        {
            _controller = controller;
            if (_controller == null) return;
            _controller.ShotStarted += HandleShotStarted;
        }

        void OnDestroy()
        {
            if (_controller != null)
            {
                _controller.ShotStarted -= HandleShotStarted;
                // Clears the lift this component put on the ball so it does not stay raised after
                // the peg is gone.
                if (_controller.Ball != null) _controller.Ball.RestLift = 0f;
            }
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }

        public static float HeightFor(ClubCategory club)
        {
            switch (club)
            {
                case ClubCategory.Driver: return DriverHeight;
                case ClubCategory.Wood:
                case ClubCategory.Hybrid: return WoodHeight;
                // A putter gets no peg; zero height makes LateUpdate hide it and clear the ball's
                // lift.
                case ClubCategory.Putter: return 0f;
                default: return IronHeight;
            }
        }

        void LateUpdate()
        {
            if (_controller == null || _controller.Ball == null) return;
            // A peg already in flight keeps flying even while the next peg is being placed below.
            if (_flying) Fly(Time.deltaTime);

            BallPlayback ball = _controller.Ball;
            bool atRest = !ball.IsPlaying && !_controller.IsReplaying
                && _controller.PlayArea is HoleController h && h.OnTee && !h.IsHoledOut;
            if (_clubs == null) _clubs = FindFirstObjectByType<ClubSelection>();
            float height = atRest && _clubs != null ? HeightFor(_clubs.Current.Category) : 0f;

            // Zero height covers a moving ball, a replay, being off the tee, a holed-out ball, no
            // club selection, or a putter.
            if (height <= 0f)
            {
                // Lift is only cleared at rest so a ball in flight is never changed mid-shot.
                if (!ball.IsPlaying) ball.RestLift = 0f;
                if (_standing)
                {
                    _standing = false;
                    // A flying peg stays visible until it lands.
                    if (_peg != null && !_flying) _peg.gameObject.SetActive(false);
                }
                return;
            }

            Make();
            // Placing a standing peg cancels any flight still going.
            _flying = false;
            _standing = true;
            _height = height;
            ball.RestLift = height;
            Vector3 contact = ball.ContactPoint;
            _peg.gameObject.SetActive(true);
            // Puts the peg's top under the ball's contact point at the raised height.
            _peg.SetPositionAndRotation(contact + Vector3.up * (height - Length), Quaternion.identity);
        }

        void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (!_standing || _peg == null || shot == null || shot.Kind == ShotKind.Putt) return;
            _standing = false;
            float speed = (float)shot.Ball.SpeedMps;
            bool drivenOff = _height >= WoodHeight;
            // Only some strikes send the peg flying: about 90% with wood or driver heights, about
            // 35% with iron height; otherwise it stays in place.
            if (Random.value > (drivenOff ? 0.9f : 0.35f)) return;

            Vector3 along = result != null ? LaunchVectors.HeadingToDirection(result.AimHeadingRad).ToUnity() : Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, along);
            // Maps ball speed 20 to 75 m/s onto 0 to 1; a 47.5 m/s shot gives 0.5, so forward
            // speed is about 2.3 before the random factor.
            float s = Mathf.InverseLerp(20f, 75f, speed);
            _velocity = along * Mathf.Lerp(1.2f, 3.4f, s) * Random.Range(0.7f, 1.1f)
                      + Vector3.up * Mathf.Lerp(1.6f, 3.2f, s) * Random.Range(0.8f, 1.1f)
                      + across * Random.Range(-0.7f, 0.7f);
            _spinAxis = (across + along * Random.Range(-0.4f, 0.4f) + Vector3.up * Random.Range(-0.3f, 0.3f)).normalized;
            _spin = Random.Range(700f, 1500f);
            // Lifts the peg by the buried part so the whole peg starts its flight above ground.
            _peg.position += Vector3.up * (Length - _height);
            _flying = true;
        }

        void Fly(float dt)
        {
            _velocity += Vector3.down * (9.81f * dt);
            Vector3 next = _peg.position + _velocity * dt;
            _peg.Rotate(_spinAxis, _spin * dt, Space.World);
            // The small offset keeps the landed peg just above the terrain surface.
            float ground = (float)_controller.PlayArea.Ground.Sample(next.x, next.z).Height + 0.004f;
            // Lands only while falling, so a peg thrown up from a low point is not caught on the
            // way up.
            if (next.y <= ground && _velocity.y < 0f)
            {
                next.y = ground;
                Vector3 slope = Vector3.ProjectOnPlane(_peg.up, Vector3.up);
                // A peg that is almost upright has no horizontal lean, so it falls back to forward
                // so the rotation stays defined.
                if (slope.sqrMagnitude < 0.0001f) slope = Vector3.forward;
                _peg.rotation = Quaternion.FromToRotation(Vector3.up, slope.normalized);
                _flying = false;
            }
            _peg.position = next;
        }

        void Make()
        {
            if (_peg != null) return;
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            _material = new Material(lit != null ? lit : Shader.Find("Standard")) { name = "Tee peg" };
            _material.SetColor("_BaseColor", new Color(0.93f, 0.9f, 0.82f));
            if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", 0.35f);
            // Culling is turned off so faces show from both sides whichever way the rings wind.
            if (_material.HasProperty("_Cull")) _material.SetFloat("_Cull", 0f);
            _mesh = Turned();
            var go = new GameObject("Tee Peg");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            _peg = go.transform;
        }

        // One revolution of a height/radius profile round the up axis, capped at the top.
        static Mesh Turned()
        {
            Vector2[] profile =
            {
                new Vector2(0f, 0.0002f),
                new Vector2(0.008f, 0.0016f),
                new Vector2(0.040f, 0.0021f),
                new Vector2(0.047f, 0.003f),
                new Vector2(0.052f, 0.0052f),
                new Vector2(Length, IronHeight),
                new Vector2(0.0525f, 0.0035f),
            };
            const int Sides = 10;
            // Each ring repeats its first vertex at the end so the seam has its own vertices, and
            // one more vertex is kept for the crown.
            var vertices = new Vector3[profile.Length * (Sides + 1) + 1];
            var triangles = new System.Collections.Generic.List<int>();
            for (int ring = 0; ring < profile.Length; ring++)
            {
                for (int i = 0; i <= Sides; i++)
                {
                    float angle = i * Mathf.PI * 2f / Sides;
                    vertices[ring * (Sides + 1) + i] = new Vector3(
                        Mathf.Cos(angle) * profile[ring].y, profile[ring].x, Mathf.Sin(angle) * profile[ring].y);
                }
            }
            for (int ring = 0; ring + 1 < profile.Length; ring++)
                for (int i = 0; i < Sides; i++)
                {
                    int lower = ring * (Sides + 1) + i, upper = lower + 1;
                    int above = lower + Sides + 1, aboveUpper = above + 1;
                    triangles.Add(lower); triangles.Add(above); triangles.Add(upper);
                    triangles.Add(upper); triangles.Add(above); triangles.Add(aboveUpper);
                }
            int crown = vertices.Length - 1;
            // The crown sits a little below the top of the profile, which makes a dip in the head
            // for the ball.
            vertices[crown] = new Vector3(0f, 0.0515f, 0f);
            // The crown is fanned from the last profile ring, the inner rim of the cup.
            int rim = (profile.Length - 1) * (Sides + 1);
            for (int i = 0; i < Sides; i++)
            {
                triangles.Add(rim + i); triangles.Add(crown); triangles.Add(rim + i + 1);
            }
            var mesh = new Mesh { name = "Tee peg", vertices = vertices, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Shows the event dressing pieces laid out around a green. A piece is hidden when it
    /// is beyond its drawing distance or when the camera is over it. It is hidden for good
    /// once it stands in the way of the ball being played.
    /// </summary>
    public sealed class EventDressingView : MonoBehaviour
    {
        /// <summary>How often, in seconds, the hole is looked for until it is found.</summary>
        private const float LookForTheBallEvery = 1;

        private readonly List<Part> _parts = new();
        /// <summary>
        /// Negative infinity makes the first Update look for the hole at once.
        /// </summary>
        private float _lookedForTheBall = float.NegativeInfinity;
        /// <summary>
        /// NaN never equals any ball, so the first ball position read always runs the in-the-way
        /// check.
        /// </summary>
        private Vector2 _ballSeen = new(float.NaN, float.NaN);
        private Vector3 _origin;
        private Vector2 _pin;
        private HoleController _hole;

        /// <summary>How many pieces are showing, and how many have been moved out of the
        /// way of a shot.</summary>
        public int PiecesShown
        {
            get
            {
                var shown = 0;
                foreach (var part in _parts) shown += part.Shown ? 1 : 0;
                return shown;
            }
        }

        public int PiecesMoved
        {
            get
            {
                var moved = 0;
                foreach (var part in _parts) moved += part.Moved ? 1 : 0;
                return moved;
            }
        }

        /// <summary>The leaderboard shown among the pieces.</summary>
        public EventBoardText Board { get; internal set; }

        /// <summary>The origin of the terrain the pieces stand on, and the pin they were laid
        /// out for. The ball is in world space, and these let it be compared with the sites
        /// on the ground.</summary>
        internal void StandsOn(Vector3 terrainOrigin, Vector2 pin)
        {
            _origin = terrainOrigin;
            _pin = pin;
        }

        internal void Add(GameObject piece, float far, EventDressing.Site site = null, Vector2[] rope = null)
        {
            if (piece == null) return;
            var renderers = piece.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;

            // text on a piece is left out of its bounds
            var bounds = default(Bounds);
            var any = false;
            foreach (var renderer in renderers)
                if (renderer.GetComponent<TextMesh>() == null)
                {
                    // The first renderer sets the bounds, because encapsulating into a default
                    // Bounds would also take in the world origin.
                    if (any) bounds.Encapsulate(renderer.bounds); else bounds = renderer.bounds;
                    any = true;
                }
            // A piece that is only text still gets some bounds, for the distance test.
            if (!any) bounds = renderers[0].bounds;

            _parts.Add(new Part { Renderers = renderers, Bounds = bounds, Far = far, Site = site, Rope = rope });
        }

        private bool Ball(out Vector2 ball, out Vector2 pin)
        {
            ball = pin = default;
            // FindFirstObjectByType searches the whole scene, so it runs at most once a second,
            // and not at all once the hole is found.
            if (_hole == null && Time.unscaledTime - _lookedForTheBall >= LookForTheBallEvery)
            {
                _lookedForTheBall = Time.unscaledTime;
                _hole = FindFirstObjectByType<HoleController>();
            }
            // before the first shot or after holing out, no ball can be in the way
            if (_hole == null || _hole.Strokes <= 0 || _hole.IsHoledOut) return false;

            var ballWorld = VectorConversions.ToUnity(_hole.BallPosition);
            var cupWorld = VectorConversions.ToUnity(_hole.CupPosition);
            // World x and z, shifted by the terrain origin, are set in the same ground plane as
            // the sites and the pin.
            ball = new Vector2(ballWorld.x - _origin.x, ballWorld.z - _origin.z);
            pin = new Vector2(cupWorld.x - _origin.x, cupWorld.z - _origin.z);

            // only while the hole being played is the one the pieces were laid out for
            var distance = pin - _pin;
            return distance.sqrMagnitude < 4; // within two metres of that pin
        }

        private void Update()
        {
            // Checked only when the ball has moved. Moved is never cleared, so a piece stays
            // hidden for the rest of the run.
            if (Ball(out var ball, out var pin) && ball != _ballSeen)
            {
                _ballSeen = ball;
                foreach (var part in _parts)
                    if (!part.Moved && (part.Site != null
                        ? EventDressing.InTheWay(part.Site, ball, pin)
                        : EventDressing.InTheWay(part.Rope, ball, pin)))
                        part.Moved = true;
            }

            var camera = Camera.main;
            if (camera == null) return;
            var eye = camera.transform.position;
            var eyeOnGround = new Vector2(eye.x - _origin.x, eye.z - _origin.z);

            foreach (var part in _parts)
            {
                // hidden while the camera is over its site and less than three metres above its top
                var overhead = part.Site != null && eye.y < part.Bounds.max.y + 3 && part.Site.Covers(eyeOnGround, 3);
                // The squared distance to the nearest point of the bounds; zero when the eye is
                // inside them.
                var want = !part.Moved && !overhead && part.Bounds.SqrDistance(eye) < part.Far * part.Far;
                if (want != part.Shown)
                {
                    part.Shown = want;
                    foreach (var renderer in part.Renderers)
                        if (renderer != null) renderer.enabled = want;
                }
            }
        }

        private sealed class Part
        {
            public Renderer[] Renderers;
            public Bounds Bounds;
            public float Far;
            public EventDressing.Site Site;
            public Vector2[] Rope;
            public bool Moved;
            /// <summary>
            /// Starts true, the state the renderers are assumed to be in, so the first Update turns
            /// off the pieces that should be hidden.
            /// </summary>
            public bool Shown = true;
        }
    }
}

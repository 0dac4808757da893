using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Solid things on the course - buildings, fences - answered with by their own colliders,
    /// so the ball bounces off the face it actually met.
    /// </summary>
    public sealed class ColliderObstacleField : IObstacleField
    {
        /// <summary>
        /// Kept for callers of this field; no step of Interact reads it.
        /// </summary>
        private const float NearMargin = 1.5f;

        /// <summary>
        /// The union of every obstacle's reach; a sweep that misses it skips every other check.
        /// Only valid once an entry exists, which is why Interact bails out first on an empty list.
        /// </summary>
        private Bounds _all;
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<Collider, int> _colliderOwners = new Dictionary<Collider, int>();

        // Spare hits for the sweep, so most steps allocate nothing.
        private readonly RaycastHit[] _sweepHits = new RaycastHit[32];

        public ColliderObstacleField(IEnumerable<BallObstacle> obstacles)
        {
            foreach (BallObstacle obstacle in obstacles)
            {
                if (obstacle == null) continue;
                Collider[] colliders = obstacle.GetComponentsInChildren<Collider>(false);
                if (colliders.Length == 0) continue;

                // Seeded from the first collider so the union does not start from the origin; each
                // obstacle's reach then grows 3 m past its colliders.
                Bounds reach = colliders[0].bounds;
                foreach (Collider collider in colliders) reach.Encapsulate(collider.bounds);
                reach.Expand(3f);
                if (_entries.Count == 0) _all = reach;
                else _all.Encapsulate(reach);

                // A collider under two obstacles keeps the first owner; later ones never claim it.
                int index = _entries.Count;
                foreach (Collider collider in colliders)
                    if (collider != null && !_colliderOwners.ContainsKey(collider))
                        _colliderOwners.Add(collider, index);
                _entries.Add(new Entry { Obstacle = obstacle, Reach = reach });
            }
        }

        public int Count => _entries.Count;

        /// <summary>
        /// Answers the ball with the nearest solid its path just crossed into. A sphere sweep
        /// from where it was to where the physics put it finds the colliders on the way; the
        /// bounce uses the point and normal of the face that was met.
        /// </summary>
        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact)
        {
            contact = default(ObstacleContact);
            if (_entries.Count == 0) return false;

            // A golf ball's radius in metres; the sweep runs at the ball's centre, lifted by this
            // much from the tracked position.
            float radius = 0.021335f;
            Vector3 up = Vector3.up * radius;
            Vector3 from = previousPosition.ToUnity() + up;
            Vector3 to = state.Position.ToUnity() + up;
            Vector3 delta = to - from;
            float path = delta.magnitude;
            // A step shorter than a micrometre has no direction to sweep along.
            if (path < 1e-6f) return false;

            // The box around the whole sweep; nothing outside it can be met this step.
            Bounds sweep = new Bounds((from + to) * 0.5f,
                new Vector3(Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z))
                + Vector3.one * radius * 2f);
            if (!_all.Intersects(sweep)) return false;

            Ray ray = new Ray(from, delta / path);
            float best = float.MaxValue;
            RaycastHit bestHit = default(RaycastHit);
            Vector3 bestPoint = default(Vector3), bestNormal = default(Vector3);
            int bestEntry = -1;

            // When the spare array fills up, the sweep is asked again without a limit.
            int found = UnityEngine.Physics.SphereCastNonAlloc(ray, radius, _sweepHits, path, -1, QueryTriggerInteraction.Ignore);
            // 32 hits means the array may have been cut short, so the unlimited query replaces it
            // and its own length is used.
            RaycastHit[] hits = found == _sweepHits.Length
                ? UnityEngine.Physics.SphereCastAll(ray, radius, path, -1, QueryTriggerInteraction.Ignore) : _sweepHits;
            int count = found == _sweepHits.Length ? hits.Length : found;

            for (int i = 0; i < count; i++)
            {
                RaycastHit impact = hits[i];
                if (impact.collider == null
                    || !_colliderOwners.TryGetValue(impact.collider, out int which)) continue;
                Entry entry = _entries[which];
                // The nearest hit wins, so anything at or past the best distance so far is
                // skipped. Obstacles destroyed since building, and disabled or trigger colliders,
                // are ignored.
                if (entry.Obstacle == null || !entry.Reach.Intersects(sweep)
                    || !impact.collider.enabled || impact.collider.isTrigger || impact.distance >= best)
                    continue;

                Vector3 point = impact.point, normal = impact.normal;
                // The collider's own ray along the path gives the face the ball meets, when it
                // lies within a ball's width of where the sweep hit.
                if (impact.collider.Raycast(ray, out RaycastHit careful, path)
                    && careful.distance - impact.distance <= radius * 2f + 0.005f)
                {
                    point = careful.point;
                    normal = careful.normal;
                }
                else if (impact.distance <= radius * 0.1f)
                {
                    // Already touching at the start: pushed out from the nearest point of
                    // the collider's surface.
                    point = impact.collider.ClosestPoint(from);
                    Vector3 away = from - point;
                    // With the start exactly on the surface there is no direction away, so the
                    // normal falls back to facing straight back along the path.
                    normal = away.sqrMagnitude > 1e-10f ? away.normalized : -ray.direction;
                }
                // Only surfaces facing the motion count.
                if (Vector3.Dot(delta, normal) >= 0f) continue;
                // The best distance stays the sweep's distance even when the point and normal come
                // from the collider's own ray.
                best = impact.distance;
                bestHit = impact;
                bestPoint = point;
                bestNormal = normal;
                bestEntry = which;
            }
            if (bestEntry < 0) return false;

            Entry winner = _entries[bestEntry];
            // The speed before the bounce goes into the contact.
            double speed = state.Velocity.Magnitude;
            SolidBounce.Apply(ref state, new Vec3(bestNormal.x, bestNormal.y, bestNormal.z),
                winner.Obstacle.restitution, winner.Obstacle.tangentialKeep);

            // Left slow on top of something: rolled off it, away from the centre of the
            // collider's bounds, so it does not come to rest up there.
            if (bestNormal.y > 0.7f && state.Velocity.Magnitude < 0.6)
            {
                Vector3 slope = Vector3.ProjectOnPlane(bestPoint - bestHit.collider.bounds.center, Vector3.up);
                if (slope.sqrMagnitude < 1e-6f) slope = Vector3.ProjectOnPlane(delta, Vector3.up);
                slope = slope.sqrMagnitude > 1e-6f ? slope.normalized : Vector3.forward;
                // Horizontal speed 0.9 and 0.3 up along the chosen direction, replacing whatever
                // the bounce left.
                state.Velocity = new Vec3(slope.x * 0.9, 0.3, slope.z * 0.9);
            }

            // Placed just clear of the surface, back at the ball's own centre.
            Vector3 resting = bestPoint + bestNormal * (radius + 0.002f) - up;
            state.Position = new Vec3(resting.x, resting.y, resting.z);
            // Reported under the tree kind, with the entry's index in this field.
            contact = new ObstacleContact(ObstacleKind.Trunk, bestEntry, state.Position, speed, false, false);
            return true;
        }

        /// <summary>
        /// The trees' field joined with the solids on the course. No solids on the course
        /// leaves the arrangement exactly as it was.
        /// </summary>
        public static IObstacleField Combine(IObstacleField trees)
        {
            return Combine(trees, Object.FindObjectsByType<BallObstacle>(FindObjectsSortMode.None));
        }

        public static IObstacleField Combine(IObstacleField trees,
            System.Collections.Generic.IReadOnlyCollection<BallObstacle> solids)
        {
            // An empty set, or one whose obstacles have no active colliders, returns the trees'
            // field itself.
            if (solids == null || solids.Count == 0) return trees;
            ColliderObstacleField field = new ColliderObstacleField(solids);
            if (field.Count == 0) return trees;
            // With no trees field the solids stand alone rather than in a composite.
            return trees == null ? (IObstacleField)field
                : new CompositeObstacleField(trees, field);
        }

        private sealed class Entry
        {
            public BallObstacle Obstacle;
            public Bounds Reach;
        }
    }
}

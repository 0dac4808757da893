/*
 * Builds inflatable landing targets (stacked vinyl rings and an arch, one set per target green of
 * the driving range) and keeps their visuals and scoring in step with the physics. The constructor
 * fills parallel per-green arrays and registers each target with an InflatableField. Show then
 * hands that field to the range and swaps the greens' flags for the targets. SetActive publishes
 * the chosen target's stage and dims the others, LandingMiss turns a shot's trajectory events into
 * a miss distance, and Celebrate plus a per-frame Tick drive confetti bursts and a vertical
 * squash-and-stretch. Dispose destroys the root and every mesh and material collected in _owned.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Inflatable vinyl landing rings, arches and confetti bursts for the driving range's target
    /// greens. Ring layout and scoring come from LannoRex.Core; the targets are registered with an
    /// inflatable field so the physics can catch the ball on them.
    /// </summary>
    public sealed class InflatableRangeTargets
    {
        /// <summary>
        /// Every array below is indexed by the target green's position in range.TargetGreens.
        /// </summary>
        private readonly DrivingRange _range;
        private readonly GameObject _root;
        private readonly Transform[] _targets;
        private readonly Transform[] _flags;
        /// <summary>
        /// Celebration level per target: set to 1 by Celebrate and decayed toward 0 by Tick.
        /// </summary>
        private readonly float[] _celebration;
        private readonly ParticleSystem[] _bursts;
        private readonly Vector3[] _centers;
        private readonly float[] _radii;
        /// <summary>
        /// Meshes and materials created here; they are not children of _root, so Dispose destroys
        /// them separately.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Index of the highlighted target; -1 means none.
        /// </summary>
        private int _active = -1;
        /// <summary>
        /// Indexed by ring position in InflatableLayout.Rings, so it has four entries for at most
        /// four rings.
        /// </summary>
        private static readonly string[] RingNames = { "Outer", "Middle", "Inner", "Center" };
        public InflatableField Field { get; }

        public InflatableRangeTargets(DrivingRange range)
        {
            _range = range;
            int count = range.TargetGreens.Count;
            _root = new GameObject("Inflatable Landing Targets");
            _root.transform.SetParent(range.transform, false);
            _targets = new Transform[count]; _flags = new Transform[count]; _celebration = new float[count]; _bursts = new ParticleSystem[count]; _centers = new Vector3[count]; _radii = new float[count];
            // The field asks the range's ground sampler for terrain height at any (x, z).
            Field = new InflatableField((x, z) => range.Ground.Sample(x, z).Height);
            // Four colours are shared by all targets; a ring takes colour (t + p) % 4, so
            // neighbouring rings differ and each target starts one colour further along.
            Material[] vinyl = { Vinyl("Coral Vinyl", new Color(0.95f, 0.18f, 0.16f)), Vinyl("Blue Vinyl", new Color(0.04f, 0.67f, 0.86f)), Vinyl("Yellow Vinyl", new Color(1f, 0.77f, 0.13f)), Vinyl("Pink Vinyl", new Color(0.98f, 0.3f, 0.62f)) };
            Material confetti = ConfettiMaterial();
            Mesh strip = ConfettiStrip();
            // Without a course terrain, Torus keeps each ring flat at the green's height instead
            // of draping it.
            Terrain terrain = range.Course != null ? range.Course.Terrain : null;
            for (int t = 0; t < count; t++)
            {
                var green = range.TargetGreens[t];
                _flags[t] = green.flag;
                float radius = (float)InflatableScoring.Radius(green.radius);
                var target = new GameObject("Inflatable Target " + (t + 1)).transform;
                target.SetParent(_root.transform, false);
                target.position = green.center;
                _targets[t] = target;
                _centers[t] = green.center;
                _radii[t] = radius;
                for (int p = 0; p < InflatableLayout.Rings.Length; p++)
                {
                    var ring = InflatableLayout.Rings[p];
                    Ring(target, terrain, RingNames[p] + " " + ring.Points.ToString(), radius * (float)ring.Share, (float)ring.Tube, vinyl[(t + p) % vinyl.Length]);
                }
                // Forward is the flattened direction from the tee, or the range origin if there is
                // no tee, to the green; the arch stands across it, facing the shooter.
                Vector3 from = range.Tee != null ? range.Tee.position : range.transform.position;
                Vector3 forward = green.center - from; forward.y = 0; forward.Normalize();
                Arch(target, forward, radius, vinyl[t % vinyl.Length]);
                // Targets are added in green order, and LandingMiss compares the id the field
                // finds with a green index.
                Field.AddTarget(green.center.x, green.center.z, green.center.y, radius, forward.x, forward.z);
                _bursts[t] = Burst(target, confetti, strip, vinyl[t % vinyl.Length].GetColor("_BaseColor"));
            }
            // Targets start hidden; Show(true) makes them visible and hands the field to the
            // range.
            _root.SetActive(false);
        }

        /// <summary>
        /// Flags are hidden while the inflatables show and restored when they hide; hiding also
        /// clears the range's field, stage and highlight.
        /// </summary>
        public void Show(bool visible) { _root.SetActive(visible); for (int t = 0; t < _flags.Length; t++) if (_flags[t] != null) _flags[t].gameObject.SetActive(!visible); _range.SetInflatables(visible ? Field : null); if (!visible) { _active=-1; _range.Stage=null; } }

        public void SetActive(int index)
        {
            // The stage is reassigned on every call, even when the highlight is unchanged, and an
            // out-of-range index clears it.
            _range.Stage = index < 0 || index >= _centers.Length ? (InflatableStage?)null : new InflatableStage(_centers[index], _radii[index], null);
            // Because _active starts at -1, a first call with -1 dims nothing.
            if (_active == index) return;
            _active = index;
            for (int t = 0; t < _targets.Length; t++)
            {
                // The chosen target keeps full colour and the others drop to 54%; an index of -1
                // dims all of them.
                float shade = t == index ? 1f : 0.54f;
                foreach (var renderer in _targets[t].GetComponentsInChildren<MeshRenderer>())
                {
                    // The colour comes from the shared material and is overridden per renderer, so
                    // the shared materials are untouched and repeated calls never compound the
                    // dimming.
                    Color color = renderer.sharedMaterial.GetColor("_BaseColor");
                    var block = new MaterialPropertyBlock();
                    block.SetColor("_BaseColor", color * shade);
                    renderer.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>Miss distance from the chosen target: the ring's share of the radius when this target's cushion caught the ball, otherwise the horizontal distance to the catch or carry point.</summary>
        public double LandingMiss(ShotResult result, int targetIndex)
        {
            // Only the centre lookup clamps the index.
            Vector3 center = _centers[Mathf.Clamp(targetIndex, 0, _centers.Length - 1)];
            // Events are scanned in order, and the first decisive one settles the result.
            foreach (var e in result.Events)
            {
                if (e.Type == TrajectoryEventType.Inflatable)
                {
                    // Inflatable contacts that do not resolve to a ring floor (the arch, for
                    // example) are skipped.
                    if (!Field.TryFind(e.Position, out int id, out InflatablePart part, out int ring) || part != InflatablePart.Floor) continue;
                    // A catch on the chosen target scores the ring's share of the radius (a 10 m
                    // radius and a 0.25 share give 2.5); a catch on another target gives the
                    // horizontal distance to that catch point.
                    return id == targetIndex ? _radii[targetIndex] * InflatableLayout.Rings[ring].Share : Across(e.Position.ToUnity(), center);
                }
                // Touching the ground, resting, holing out or leaving bounds before any floor
                // catch ends the scan, and the carry point is used.
                if (e.Type == TrajectoryEventType.Bounce || e.Type == TrajectoryEventType.Rest || e.Type == TrajectoryEventType.CupEntry) break;
                if (e.Type == TrajectoryEventType.OutOfBounds) break;
            }
            return Across(result.CarryPosition.ToUnity(), center);
        }
        /// <summary>
        /// Distance in the XZ plane only; (3, y, 4) against the origin gives 5.
        /// </summary>
        private static double Across(Vector3 a, Vector3 b) { Vector2 l = new Vector2(a.x - b.x, a.z - b.z); return l.magnitude; }

        /// <summary>
        /// Out-of-range indices are ignored; the burst emits 36 pieces at once because its own
        /// emission is off.
        /// </summary>
        public void Celebrate(int index) { if (index >= 0 && index < _celebration.Length) { _celebration[index] = 1f; _bursts[index]?.Emit(36); } }

        public void Tick(float deltaTime, float time)
        {
            // Nothing updates while hidden, so a celebration does not decay until the targets are
            // shown again.
            if (!_root.activeSelf) return;
            for (int i = 0; i < _targets.Length; i++)
            {
                // Decay at 1.25 per second makes a celebration last 0.8 s.
                _celebration[i] = Mathf.Max(0f, _celebration[i] - deltaTime * 1.25f);
                float ripple = i == _active ? 0.05f * Mathf.Sin(time * 3.4f) : 0f;
                // A damped wobble that starts at zero: 0.08 s in, the level is 0.9 and (1 - 0.9) *
                // 19 = 1.9, so cheer ≈ 0.3 * 0.9 * 0.946 ≈ 0.26.
                float cheer = _celebration[i] > 0 ? 0.30f * _celebration[i] * Mathf.Sin((1f - _celebration[i]) * 19f) : 0f;
                // Only the height is scaled, so the ring and arch children stretch and squash
                // vertically around the target's base.
                _targets[i].localScale = new Vector3(1f, 1f + ripple + cheer, 1f);
            }
        }

        /// <summary>
        /// Show(false) runs first so the range lets go of the field and the flags come back before
        /// the objects are destroyed.
        /// </summary>
        public void Dispose() { Show(false); if (_root != null) UnityEngine.Object.Destroy(_root); foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o); _owned.Clear(); }

        /// <summary>
        /// Falls back to the built-in Standard shader when URP Lit is not found.
        /// </summary>
        private Material Vinyl(string name, Color color) { var lit = Shader.Find("Universal Render Pipeline/Lit"); var m = new Material(lit != null ? lit : Shader.Find("Standard")) { name = name, enableInstancing = true }; m.SetColor("_BaseColor", color); m.SetFloat("_Metallic",0); m.SetFloat("_Smoothness",.68f); _owned.Add(m); return m; }
        private Material ConfettiMaterial()
        {
            // Tries URP particle shaders first, then the built-in unlit particle shader.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Lit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            var material = new Material(shader) { name = "Inflatable Celebration Confetti", enableInstancing = true };
            material.SetColor("_BaseColor", Color.white);
            _owned.Add(material);
            return material;
        }
        private Mesh ConfettiStrip()
        {
            var mesh = new Mesh { name = "Inflatable Confetti Strip" };
            mesh.vertices = new[] { new Vector3(-.09f, -.19f, 0), new Vector3(.09f, -.19f, 0), new Vector3(-.09f, .19f, 0), new Vector3(.09f, .19f, 0) };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            // Each triangle appears in both windings, so the strip can be seen from either side as
            // it spins.
            mesh.triangles = new[] { 0,2,1, 1,2,3, 1,2,0, 3,2,1 };
            mesh.RecalculateBounds();
            _owned.Add(mesh);
            return mesh;
        }
        /// <summary>
        /// The burst sits 1.4 m above the target, emits nothing on its own and runs in world space,
        /// so emitted pieces do not follow the target's transform; start colours blend between the
        /// target's vinyl and white.
        /// </summary>
        private static ParticleSystem Burst(Transform target, Material material, Mesh mesh, Color targetColor)
        {
            var burstObject = new GameObject("Landing Confetti");
            burstObject.transform.SetParent(target, false);
            burstObject.transform.localPosition = Vector3.up * 1.4f;
            var system = burstObject.AddComponent<ParticleSystem>();
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3.5f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(targetColor, Color.white);
            main.gravityModifier = 0.85f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            var renderer = burstObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = mesh;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        /// <summary>
        /// The ring mesh is built around the parent's world position, so the parent must already be
        /// placed at the green centre.
        /// </summary>
        private void Ring(Transform parent, Terrain terrain, string name, float radius, float tube, Material vinyl)
        {
            var holder = new GameObject(name); holder.transform.SetParent(parent, false);
            var mesh = Torus(parent.position, terrain, radius, tube); _owned.Add(mesh);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var outer = holder.AddComponent<MeshRenderer>();
            outer.sharedMaterial = vinyl; outer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; outer.receiveShadows = true;
        }
        private void Arch(Transform parent, Vector3 forward, float padRadius, Material vinyl)
        {
            // Arch size, tube thickness and set-back all scale from the target radius through
            // InflatableLayout.
            float centerRadius = (float)InflatableLayout.ArchRadius(padRadius), tube = (float)InflatableLayout.ArchTube(padRadius);
            Vector3 right = new Vector3(forward.z, 0, -forward.x), center = forward * (float)InflatableLayout.ArchSetBack(padRadius);
            // The grid has 65 steps along the half circle and 17 around the tube; the last column
            // repeats the first so UVs can wrap.
            int ring = 17; var vertices = new Vector3[65 * ring]; var normals = new Vector3[vertices.Length]; var uv = new Vector2[vertices.Length]; var triangles = new int[64 * 16 * 6];
            for (int i = 0; i <= 64; i++)
            {
                float angle = i * Mathf.PI / 64f; Vector3 upright = right * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
                // The arch runs from +right to -right across the shot line, raised by one tube
                // radius so its feet rest on the target base.
                Vector3 centerPoint = center + right * (centerRadius * Mathf.Cos(angle)) + Vector3.up * (tube + centerRadius * Mathf.Sin(angle));
                for (int j = 0; j <= 16; j++)
                {
                    // The tube cross-section lies in the plane of the arch's radial direction and
                    // forward.
                    float around = j * Mathf.PI * 2f / 16; Vector3 direction = upright * Mathf.Cos(around) + forward * Mathf.Sin(around);
                    int v = i * ring + j; vertices[v] = centerPoint + direction * tube; normals[v] = direction; uv[v] = new Vector2(i / 64f * 4f, j / 16f);
                    if (i > 0 && j > 0) { int t = ((i - 1) * 16 + j - 1) * 6, a = (i - 1) * ring + j - 1; triangles[t] = a; triangles[t + 1] = a + ring; triangles[t + 2] = a + 1; triangles[t + 3] = a + 1; triangles[t + 4] = a + ring; triangles[t + 5] = a + ring + 1; }
                }
            }
            var mesh = new Mesh { name = "Inflatable Target Arch", vertices = vertices, normals = normals, uv = uv, triangles = triangles }; mesh.RecalculateBounds(); _owned.Add(mesh);
            var holder = new GameObject("Inflatable Arch"); holder.transform.SetParent(parent, false); holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>(); renderer.sharedMaterial = vinyl; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        private static Mesh Torus(Vector3 center, Terrain terrain, float radius, float tube)
        {
            // The grid has 129 × 21 vertices with a duplicated seam in both directions, so UVs
            // wrap cleanly; u repeats the texture 8 times around the ring.
            const int big = 128, small = 20; var vertices = new Vector3[(big + 1) * (small + 1)]; var normals = new Vector3[vertices.Length]; var uv = new Vector2[vertices.Length]; var triangles = new int[big * small * 6];
            for (int i = 0; i <= big; i++)
            {
                float around = i * Mathf.PI * 2f / big; float cos = Mathf.Cos(around), sin = Mathf.Sin(around);
                for (int j = 0; j <= small; j++)
                {
                    // Reach is the distance from the ring centre to this point on the tube; points
                    // on the far side of the tube lie further out.
                    float phi = j * Mathf.PI * 2f / small; float reach = radius + tube * Mathf.Cos(phi); float x = cos * reach, z = sin * reach;
                    // Terrain.SampleHeight is relative to the terrain object, so its Y position is
                    // added back.
                    float floor = terrain != null ? terrain.SampleHeight(center + new Vector3(x, 0, z)) + terrain.transform.position.y : center.y;
                    // With sin(phi) = -1 the bottom of the tube sits exactly on the sampled
                    // ground, so each ring drapes over slopes; Y is stored relative to the centre
                    // because the mesh lives under the target.
                    int o = i * (small + 1) + j; vertices[o] = new Vector3(x, floor - center.y + tube * (1f + Mathf.Sin(phi)), z);
                    normals[o] = new Vector3(cos * Mathf.Cos(phi), Mathf.Sin(phi), sin * Mathf.Cos(phi)); uv[o] = new Vector2(i * 8f / big, j / (float)small);
                    if (i > 0 && j > 0) { int t = ((i - 1) * small + j - 1) * 6, a = (i - 1) * (small + 1) + j - 1; triangles[t] = a; triangles[t + 1] = a + 1; triangles[t + 2] = a + small + 1; triangles[t + 3] = a + 1; triangles[t + 4] = a + small + 2; triangles[t + 5] = a + small + 1; }
                }
            }
            var mesh = new Mesh { name = "Inflatable Vinyl Ring", vertices = vertices, normals = normals, uv = uv, triangles = triangles }; mesh.RecalculateBounds(); return mesh;
        }
    }
}

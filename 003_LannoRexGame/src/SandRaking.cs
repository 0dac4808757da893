using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>The traces a rake leaves, printed where the sand really is — into the ground.</summary>
    ///
    /// <remarks>
    /// A mesh laid over each bunker's sand and no further, so the grooves stop where the sand
    /// stops. Every vertex carries the surface normal, the groove direction and how much sand
    /// lies beneath it.
    /// </remarks>
    [ExecuteAlways]
    public sealed class SandRaking : MonoBehaviour
    {
        public const string ShaderName = "LannoRex/SandRaking";

        /// <summary>Metres between cells.</summary>
        public const float Spacing = 0.5f;

        public const int LinesQueue = 1950;

        /// <summary>Behind the lines.</summary>
        public const int FacesQueue = LinesQueue - 10;

        /// <summary>How far above the terrain the grooves sit.</summary>
        private const float Lift = 0.025f;

        /// <summary>How far past the bunker's rim the raking fades out.</summary>
        private const float PastTheRim = 0.6f;

        static readonly HashSet<SandRaking> s_live = new HashSet<SandRaking>();
        static bool s_shown = true;

        MeshRenderer _renderer;

        /// <summary>Whether the raking is drawn on every bunker.</summary>
        public static bool Shown
        {
            // Every live instance is re-shown on each change, so a renderer only picks up the flag
            // through this setter or through OnEnable.
            get => s_shown;
            set
            {
                s_shown = value;
                foreach (var b in s_live) b.Show();
            }
        }

        /// <summary>
        /// Static state can outlive a play session when domain reload is off; this empties the set
        /// and shows the raking again before each start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetOnStart() { s_live.Clear(); s_shown = true; }

        void OnEnable() { s_live.Add(this); Show(); }
        void OnDisable() => s_live.Remove(this);

        void Show()
        {
            // Looked up lazily, since OnEnable can run before Build has added the renderer; with
            // none yet, the flag is applied once the component is enabled again.
            if (_renderer == null) _renderer = GetComponent<MeshRenderer>();
            if (_renderer != null) _renderer.enabled = s_shown;
        }

        /// <summary>The grooves for every bunker of the hole, or null when there are none or the
        /// shader will not run.</summary>
        public static SandRaking Build(BuiltHole built, float[,,] alphamaps)
        {
            if (built == null || built.Terrain == null || alphamaps == null) return null;

            // A shader kept under Resources comes first; Shader.Find only sees shaders that were
            // included in the build.
            var shader = Resources.Load<Shader>(ShaderName);
            if (shader == null) shader = Shader.Find(ShaderName);
            if (shader == null || !shader.isSupported) return null;

            var terrain = built.Terrain;
            // The mesh is built in terrain-local metres, so heights are looked up in world space
            // and normals by the fraction of the terrain's size.
            var mesh = MakeMesh(built.Layout, alphamaps,
                local => terrain.SampleHeight(terrain.transform.TransformPoint(new Vector3(local.x, 0f, local.y))),
                local => terrain.terrainData.GetInterpolatedNormal(local.x / built.Layout.TerrainSize,
                                                                   local.y / built.Layout.TerrainSize));
            if (mesh == null) return null;

            var material = new Material(shader) { name = "Sand Raking", renderQueue = LinesQueue };
            // The hole takes ownership of the mesh and material created here.
            built.Own(mesh);
            built.Own(material);

            var rakes = new GameObject("Sand Raking");
            rakes.transform.SetParent(built.Root.transform, false);
            // The object sits on the terrain's own transform, so the terrain-local vertices land
            // on the sand.
            rakes.transform.SetPositionAndRotation(terrain.transform.position, terrain.transform.rotation);
            rakes.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renders = rakes.AddComponent<MeshRenderer>();
            renders.sharedMaterial = material;
            // A thin overlay on the terrain: it neither casts nor receives shadows.
            renders.shadowCastingMode = ShadowCastingMode.Off;
            renders.receiveShadows = false;
            return rakes.AddComponent<SandRaking>();
        }

        /// <summary>Grooves through every bunker's own sand, and only through that.</summary>
        /// <remarks>Every vertex carries the surface normal, the groove direction, the sand
        /// beneath it, and the seed of the bunker it is in.</remarks>
        public static Mesh MakeMesh(
            IHoleLayout layout, float[,,] alphamaps,
            Func<Vector2, float> heightAt, Func<Vector2, Vector3> normalAt)
        {
            var faces = layout.BunkerFaces;
            if (faces == null || faces.Count == 0) return null;

            float size = layout.TerrainSize;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var indices = new List<int>();

            for (int face = 0; face < faces.Count; face++)
            {
                var rim = faces[face].Rim;
                if (rim == null || rim.Length < 3) continue;
                // Bunkers reaching the edge of the terrain are left unraked.
                if (Array.Exists(rim, p => p.x < 0.5f || p.y < 0.5f
                                           || p.x > size - 0.5f || p.y > size - 0.5f)) continue;

                // The bunker's own axes: along points towards the green.
                Vector2 middle = Vector2.zero;
                // The rim's bounding box starts from its first point, not from zero, so a rim
                // lying far from the origin still bounds correctly.
                Vector2 low = rim[0];
                Vector2 high = rim[0];
                foreach (var p in rim) { middle += p / rim.Length; low = Vector2.Min(low, p); high = Vector2.Max(high, p); }
                Vector2 along = layout.GreenCenter - middle;
                // A bunker less than a metre from the green centre has no usable direction and
                // falls back to +z.
                along = along.sqrMagnitude > 1f ? along.normalized : Vector2.up;
                Vector2 across = new Vector2(along.y, -along.x);
                // Multiplying by 0.618034 spreads the seeds of consecutive bunkers apart; e.g.
                // faces 0, 1 and 2 of a layout with seed 0 get 0, 0.618 and 0.236.
                float seed = Mathf.Repeat(face * 0.618034f + layout.Seed * 0.1373f, 1f);

                low -= Vector2.one * PastTheRim;
                high += Vector2.one * PastTheRim;
                // One more vertex than the cells it spans; e.g. a box 3.2 m wide gives ceil(6.4) +
                // 1 = 8 columns.
                int columns = Mathf.CeilToInt((high.x - low.x) / Spacing) + 1;
                int rows = Mathf.CeilToInt((high.y - low.y) / Spacing) + 1;

                // Cells with no more sand than this are not sand.
                const float minimumSand = 0.01f;

                // Vertices are shared between neighbouring cells through this index.
                var cover = new float[rows, columns];
                var index = new int[rows, columns];
                for (int z = 0; z < rows; z++)
                    for (int x = 0; x < columns; x++)
                    {
                        index[z, x] = -1;
                        Vector2 place = new Vector2(low.x + x * Spacing, low.y + z * Spacing);
                        // Places within a quarter metre of the terrain's edge stay uncovered, so
                        // their vertices carry zero cover.
                        if (place.x < 0.25f || place.y < 0.25f || place.x > size - 0.25f || place.y > size - 0.25f) continue;
                        float sand = SandAt(alphamaps, size, place);
                        if (sand <= minimumSand) continue;
                        // Sand inside the rim keeps its full cover; outside, cover fades linearly
                        // to zero at PastTheRim, e.g. 0.3 m out keeps half.
                        float beyond = Inside(rim, place) ? 0f : DistanceTo(rim, place);
                        cover[z, x] = sand * Mathf.Clamp01(1f - beyond / PastTheRim);
                    }

                for (int z = 0; z + 1 < rows; z++)
                    for (int x = 0; x + 1 < columns; x++)
                    {
                        // A quad is kept when any corner has sand, so its bare corners still
                        // become vertices with zero alpha for the fade.
                        if (cover[z, x] <= minimumSand && cover[z, x + 1] <= minimumSand
                            && cover[z + 1, x] <= minimumSand && cover[z + 1, x + 1] <= minimumSand) continue;
                        int Vertex(int row, int column)
                        {
                            // Each grid point is added at most once per bunker; the index grid is
                            // rebuilt for every bunker, so bunkers share no vertices.
                            if (index[row, column] >= 0) return index[row, column];
                            Vector2 place = new Vector2(low.x + column * Spacing, low.y + row * Spacing);
                            Vector3 surface = normalAt(place);
                            // The tangent is the across direction projected onto the surface; the
                            // sign says which way the bitangent faces relative to along.
                            var toward = Vector3.ProjectOnPlane(new Vector3(across.x, 0f, across.y), surface).normalized;
                            float flip = Vector3.Dot(Vector3.Cross(surface, toward),
                                                     new Vector3(along.x, 0f, along.y)) >= 0f ? 1f : -1f;
                            // Lifted slightly above the terrain.
                            var height = heightAt(place) + Lift;
                            index[row, column] = vertices.Count;
                            vertices.Add(new Vector3(place.x, height, place.y));
                            normals.Add(surface);
                            tangents.Add(new Vector4(toward.x, toward.y, toward.z, flip));
                            // UVs in the bunker's own axes, relative to its middle.
                            Vector2 from = place - middle;
                            uvs.Add(new Vector2(Vector2.Dot(from, across), Vector2.Dot(from, along)));
                            // Red carries the bunker's seed and alpha the sand cover.
                            colors.Add(new Color(seed, 0f, 0f, cover[row, column]));
                            return index[row, column];
                        }

                        int a = Vertex(z, x), b = Vertex(z + 1, x), c = Vertex(z + 1, x + 1), d = Vertex(z, x + 1);
                        // Both triangles run a, b, c then a, c, d with the same winding.
                        indices.Add(a); indices.Add(b); indices.Add(c);
                        indices.Add(a); indices.Add(c); indices.Add(d);
                    }
            }

            if (indices.Count == 0) return null;

            var mesh = new Mesh { name = "Sand Raking" };
            // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit indices.
            if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Sand cover at a terrain-local place, read bilinearly from the alphamaps.</summary>
        public static float SandAt(float[,,] alphamaps, float size, Vector2 place)
        {
            int rows = alphamaps.GetLength(0), columns = alphamaps.GetLength(1);
            // The half-texel shift samples at texel centres; places past the edges clamp to the
            // border texels.
            float fx = place.x / size * columns - 0.5f;
            float fz = place.y / size * rows - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, columns - 1), x1 = Mathf.Min(x0 + 1, columns - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, rows - 1), z1 = Mathf.Min(z0 + 1, rows - 1);
            float ax = Mathf.Clamp01(fx - x0), az = Mathf.Clamp01(fz - z0);
            const int sand = 8; // sand layer
            float top = Mathf.Lerp(alphamaps[z0, x0, sand], alphamaps[z0, x1, sand], ax);
            float bottom = Mathf.Lerp(alphamaps[z1, x0, sand], alphamaps[z1, x1, sand], ax);
            return Mathf.Lerp(top, bottom, az);
        }

        static bool Inside(Vector2[] ring, Vector2 point)
        {
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                if (ring[i].y > point.y != ring[j].y > point.y
                    && point.x < (ring[j].x - ring[i].x) * (point.y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                    inside = !inside;
            return inside;
        }

        static float DistanceTo(Vector2[] ring, Vector2 point)
        {
            float best = float.MaxValue;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var span = ring[i] - ring[j];
                // Zero-length edges are measured from their point alone.
                var t = span.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(point - ring[j], span) / span.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (ring[j] + span * t - point).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
    }

    /// <summary>Where each hole's pin was played in a round, and the pin sheet day of the round.</summary>
    public sealed class RoundPins
    {
        public RoundPins() : this(LannoRex.Core.PinSheet.DayOf(DateTime.Now)) { }

        public int Day { get; }

        /// <summary>One hole's pin: where it was moved to, if it was.</summary>
        public struct Cut
        {
            public bool Moved;
            public double X, Z;
            public LannoRex.Core.PinChoice With;
        }

        readonly Dictionary<int, Cut> _cuts = new Dictionary<int, Cut>();

        /// <summary>For reopening a round under the day it was saved with.</summary>
        public RoundPins(int day)
        {
            Day = day;
        }

        /// <summary>Remembers a hole's pin; the position and choice are kept only when it moved.</summary>
        public void Remember(int hole, bool moved, double x, double z, LannoRex.Core.PinChoice with)
        {
            // A pin that did not move keeps no position and records Front.
            _cuts[hole] = moved
                ? new Cut { Moved = true, X = x, Z = z, With = with }
                : new Cut { With = LannoRex.Core.PinChoice.Usual };
        }

        public bool TryRecall(int hole, out Cut cut) => _cuts.TryGetValue(hole, out cut);

        /// <summary>The pins of a saved round: its recorded pin day, or the day its play started
        /// for a round saved before the day was recorded.</summary>
        public static RoundPins Of(SavedRound saved)
        {
            if (saved == null) return new RoundPins();

            int day;
            // A positive pinDay counts as recorded; zero or less falls back to the start of play.
            if (saved.pinDay > 0) day = saved.pinDay;
            else
            {
                // The start is read as UTC and turned to local time before the pin day is taken.
                var started = saved.shared != null && saved.shared.startedUtc != default
                    ? DateTime.SpecifyKind(saved.shared.startedUtc, DateTimeKind.Utc).ToLocalTime()
                    : DateTime.Now;
                day = LannoRex.Core.PinSheet.DayOf(started);
            }
            var pins = new RoundPins(day);
            if (saved.holes == null || saved.rounds == null) return pins;

            // In hole order, so the later play of a hole overwrites the earlier one.
            foreach (var line in saved.holes)
            {
                if (line == null) continue;
                bool measured = false;
                double[] pin = null;
                foreach (var submission in saved.rounds)
                {
                    // The first submission holding a valid pin position wins; a hole that is
                    // scored but has no valid position is remembered as not moved.
                    var score = submission != null && submission.holes != null
                        ? submission.holes.Find(h => h != null && h.hole == line.hole)
                        : null;
                    if (score == null) continue;
                    measured = true;
                    if (LannoRex.Cloud.ReplayRules.IsValidPosition(score.pinPosition))
                    {
                        pin = score.pinPosition;
                        break;
                    }
                }
                if (measured)
                    pins.Remember(line.hole - 1,
                                  pin != null,
                                  pin != null ? pin[0] : 0,
                                  pin != null ? pin[2] : 0,
                                  LannoRex.Core.PinChoice.Usual);
            }
            return pins;
        }
    }
}

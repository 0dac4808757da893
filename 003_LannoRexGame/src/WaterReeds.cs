using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The reeds along the water's edge: clumps on the wild ground (rough and native) that meets
    /// a pond or a stream, clear of the lanes, drives and keep-clear bands. Where they stand is
    /// settled once, as a <see cref="ReedBed"/>, on whatever ground is given; the clumps are then
    /// made as one mesh of crossed cards carrying a painted reed texture.
    /// </summary>
    public static class WaterReeds
    {
        /// The most clumps one hole holds.
        public const int MaxClumps = 900;

        /// The texture's side, in pixels.
        public const int Size = 128;

        private const float Step = 2.0f;               // metres between the edge cells looked at
        private const float LineClearance = 6.0f;      // from any lane, drive or keep-clear band
        private const double Chance = 0.55;            // of an edge cell carrying a clump
        private const float Sunk = 0.05f;

        private static readonly object s_painting = new object();
        private static Color32[] s_painted;
        private static Texture2D s_picture;
        private static volatile bool s_made;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnStart() { lock (s_painting) { s_painted = null; } s_made = s_picture != null; }

        /// <summary>Where the clumps stand, in the terrain's own metres, with their size and turn.</summary>
        public sealed class ReedBed
        {
            public Vector3[] Positions;
            public float[] Heights;
            public float[] Yaws;
        }

        /// <summary>
        /// The reeds for a hole's surfaces (rows along z, columns along x) on this ground; null
        /// when no wild ground meets any water.
        /// </summary>
        public static ReedBed Bed(IHoleLayout layout, byte[,] surfaces, IHoleGround ground)
        {
            if (layout == null || surfaces == null || ground == null) return null;
            int rows = surfaces.GetLength(0), columns = surfaces.GetLength(1);
            float size = layout.TerrainSize;
            float cell = size / columns;
            int stride = Mathf.Max(1, Mathf.RoundToInt(Step / cell));
            var clear = new List<Vector2[]>(layout.KeepClear);
            clear.AddRange(layout.CartPaths);
            // Seeded from the layout, so the same course plants the same reeds.
            var random = new System.Random(layout.Seed ^ 0x5eed7a);
            var positions = new List<Vector3>();
            var heights = new List<float>();
            var yaws = new List<float>();

            for (int z = stride; z < rows - stride && positions.Count < MaxClumps; z += stride)
            {
                for (int x = stride; x < columns - stride && positions.Count < MaxClumps; x += stride)
                {
                    var here = (SurfaceType)surfaces[z, x];
                    if (here != SurfaceType.Rough && here != SurfaceType.Native) continue;
                    if (!NextToWater(surfaces, z, x, stride)) continue;
                    // All four draws are taken before the test, so a skipped cell leaves the rest as they were.
                    double odds = random.NextDouble();
                    float jx = (float)random.NextDouble() - 0.5f, jz = (float)random.NextDouble() - 0.5f;
                    float tall = 0.9f + 0.8f * (float)random.NextDouble();
                    if (odds > Chance) continue;

                    float px = (x + 0.5f + jx * stride) * cell, pz = (z + 0.5f + jz * stride) * cell;
                    if (TerrainDressing.DistanceToLines(new Vector2(px, pz), clear) < LineClearance) continue;
                    positions.Add(new Vector3(px, ground.SampleHeight(new Vector2(px, pz)) - Sunk, pz));
                    heights.Add(tall);
                    yaws.Add(360f * (float)random.NextDouble());
                }
            }

            if (positions.Count == 0) return null;
            return new ReedBed { Positions = positions.ToArray(), Heights = heights.ToArray(), Yaws = yaws.ToArray() };
        }

        /// <summary>Reeds worked out on the built terrain itself, for when no plan agrees with it.</summary>
        public static GameObject Build(BuiltHole hole, byte[,] surfaces)
        {
            if (hole == null || hole.Terrain == null) return null;
            return Build(hole, Bed(hole.Layout, surfaces, new TerrainGround(hole.Terrain)));
        }

        /// <summary>Makes the clumps of a bed under the hole, at the terrain's place; null with no bed.</summary>
        public static GameObject Build(BuiltHole hole, ReedBed bed)
        {
            if (hole == null || hole.Root == null || bed == null || bed.Positions == null || bed.Positions.Length == 0) return null;
            var material = ReedMaterial();
            if (material == null) return null;
            hole.Own(material);

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i < bed.Positions.Length; i++)
            {
                // Two cards crossed at right angles, each 1.2 times as wide as it is tall.
                for (int card = 0; card < 2; card++)
                {
                    float yaw = (bed.Yaws[i] + card * 90f) * Mathf.Deg2Rad;
                    var across = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)) * (0.6f * bed.Heights[i]);
                    var up = Vector3.up * bed.Heights[i];
                    int first = vertices.Count;
                    vertices.Add(bed.Positions[i] - across);
                    vertices.Add(bed.Positions[i] + across);
                    vertices.Add(bed.Positions[i] + across + up);
                    vertices.Add(bed.Positions[i] - across + up);
                    uvs.Add(new Vector2(0f, 0f));
                    uvs.Add(new Vector2(1f, 0f));
                    uvs.Add(new Vector2(1f, 1f));
                    uvs.Add(new Vector2(0f, 1f));
                    for (int k = 0; k < 4; k++) normals.Add(Vector3.up);
                    triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                }
            }

            var mesh = new Mesh { name = "Reeds", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // A new Mesh is not freed with its GameObject, so the hole owns it.
            hole.Own(mesh);

            var go = new GameObject("Reeds");
            go.transform.SetParent(hole.Root.transform, false);
            if (hole.Terrain != null) go.transform.position = hole.Terrain.transform.position;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Paints the reed texture's pixels ahead of time, on any thread, so the builder only
        /// has to make the texture. Does nothing once the texture is made.
        /// </summary>
        public static void PaintAhead()
        {
            if (s_made) return;
            lock (s_painting) if (s_painted == null && !s_made) s_painted = PaintPixels();
        }

        private static Material ReedMaterial()
        {
            Shader shader = Shader.Find("LannoRex/Foliage");
            if (shader == null) return null;
            var material = new Material(shader) { name = "Reeds", enableInstancing = true };
            material.SetTexture("_BaseMap", Picture());
            material.SetFloat("_Cutoff", 0.5f);
            return material;
        }

        /// <summary>The one shared reed texture, made on the main thread the first time it is asked for.</summary>
        private static Texture2D Picture()
        {
            if (s_picture != null) return s_picture;
            Color32[] painted;
            lock (s_painting)
            {
                painted = s_painted ?? PaintPixels();
                s_painted = null;
                s_made = true;
            }
            s_picture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Reeds" };
            s_picture.wrapMode = TextureWrapMode.Clamp;
            s_picture.SetPixels32(painted);
            s_picture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            s_picture.hideFlags = HideFlags.DontSave;
            return s_picture;
        }

        /// <summary>Thirty blades rising from the bottom edge, each leaning and tapering, some with a seed head.</summary>
        private static Color32[] PaintPixels()
        {
            var pixels = new Color32[Size * Size];
            var clear = new Color32(96, 110, 60, 0);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;
            var random = new System.Random(7411); // a fixed seed, so every build paints the same reeds
            for (int blade = 0; blade < 30; blade++)
            {
                float foot = 10f + (Size - 20f) * (float)random.NextDouble();
                float lean = ((float)random.NextDouble() - 0.5f) * 0.5f;
                int top = (int)(Size * (0.55f + 0.45f * (float)random.NextDouble()));
                var green = new Color32((byte)(70 + random.Next(40)), (byte)(100 + random.Next(50)), (byte)(40 + random.Next(25)), 255);
                bool head = random.Next(3) == 0;
                for (int y = 0; y < top && y < Size; y++)
                {
                    float share = y / (float)top;
                    float half = 1.6f * (1f - share) + 0.4f;
                    float centre = foot + lean * y;
                    var colour = head && share > 0.8f ? new Color32(110, 78, 44, 255) : green;
                    if (head && share > 0.8f) half += 1.2f;
                    for (int x = (int)(centre - half); x <= (int)(centre + half); x++)
                        if (x >= 0 && x < Size) pixels[y * Size + x] = colour;
                }
            }
            return pixels;
        }

        private static bool NextToWater(byte[,] surfaces, int z, int x, int reach)
        {
            for (int dz = -reach; dz <= reach; dz += reach)
                for (int dx = -reach; dx <= reach; dx += reach)
                    if ((SurfaceType)surfaces[z + dz, x + dx] == SurfaceType.Water) return true;
            return false;
        }
    }
}

/*
 * Adds a ring of low, opaque hills around the scene terrain named "Range Terrain" so the land does
 * not end at a visible edge. Add does nothing if that terrain or the URP Lit shader is missing.
 * Otherwise it parents a mesh from Build under the range and appends the holder, mesh and material
 * to the caller's owned list so the caller can destroy them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Opaque distant hills built around the edges of the range terrain, starting just below
    /// the terrain border and rising outward.
    /// </summary>
    internal static class RangeBackdrop
    {
        /// <summary>
        /// 256 vertices go around the terrain perimeter, 64 per edge, in 4 rings stepping outward.
        /// </summary>
        private const int Segments = 256, Rings = 4;
        public static void Add(Transform range, List<UnityEngine.Object> owned)
        {
            Terrain terrain = null;
            foreach (Terrain found in Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None))
                if (found.name == "Range Terrain") { terrain = found; break; }
            // Missing terrain or terrain data leaves the range without a backdrop and raises no
            // error.
            if (terrain == null || terrain.terrainData == null) return;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) return;

            var mesh = Build(terrain, range);
            var material = new Material(shader) { name = "Range horizon" };
            material.SetColor("_BaseColor", new Color(0.19f, 0.33f, 0.20f));
            material.SetFloat("_Smoothness", 0f);
            var holder = new GameObject("Distant range hills");
            holder.transform.SetParent(range, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            owned.Add(holder); owned.Add(mesh); owned.Add(material);
        }

        private static Mesh Build(Terrain terrain, Transform range)
        {
            Vector3 size = terrain.terrainData.size;
            Vector3 origin = terrain.transform.position;
            var vertices = new Vector3[Rings * Segments];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[(Rings - 1) * Segments * 6];
            for (int x = 0; x < Segments; x++)
            {
                // Maps the segment onto an edge and a position along it; x = 96 gives 1.5, so edge
                // 1 halfway along, at (size.x, 0.5 * size.z).
                float boundary = x / (float)Segments * Rings;
                int edge = Mathf.FloorToInt(boundary);
                float cornerProgress = boundary - edge;
                Vector2 edgeBase;
                if (edge == 0) edgeBase = new Vector2(cornerProgress * size.x, 0f);
                else if (edge == 1) edgeBase = new Vector2(size.x, cornerProgress * size.z);
                else if (edge == 2) edgeBase = new Vector2((1f - cornerProgress) * size.x, size.z);
                else edgeBase = new Vector2(0f, (1f - cornerProgress) * size.z);
                // Outward points from the terrain centre through the edge point, so rings fan out
                // radially and push diagonally at the corners.
                Vector2 outward = (edgeBase - new Vector2(size.x * 0.5f, size.z * 0.5f)).normalized;
                Vector3 world = origin + new Vector3(edgeBase.x, 0f, edgeBase.y);
                float floor = terrain.SampleHeight(world) + origin.y;
                // Both noise values are centred on zero: broad noise gives the large swells and
                // the finer ridge noise adds detail.
                float broadNoise = Mathf.PerlinNoise(edgeBase.x * 0.006f + 17.2f, edgeBase.y * 0.006f + 9.4f) - 0.5f;
                float ridgeNoise = Mathf.PerlinNoise(edgeBase.x * 0.019f + 5.6f, edgeBase.y * 0.019f + 21.1f) - 0.5f;
                for (int ring = 0; ring < Rings; ring++)
                {
                    // Ring 0 tucks 0.8 m inside the border and 6 cm below it to hide the seam;
                    // rings 1 and 2 rise as hills, and ring 3 drops 30 m below the floor 355 m out
                    // so the far edge falls away.
                    float horizontalOffset = ring == 3 ? 355f : ring == 2 ? 260f : ring == 1 ? 75f : -0.8f;
                    float height = ring == 3 ? floor - 30f :
                                   ring == 2 ? floor + 34f + broadNoise * 48f + ridgeNoise * 8f :
                                   ring == 1 ? floor + 11f + broadNoise * 15f + ridgeNoise * 3f : floor - 0.06f;
                    int index = ring * Segments + x;
                    var point = new Vector3(origin.x + edgeBase.x + outward.x * horizontalOffset, height,
                                            origin.z + edgeBase.y + outward.y * horizontalOffset);
                    // Vertices are stored in the range's local space because the holder is
                    // parented to the range with its local transform kept.
                    vertices[index] = range.InverseTransformPoint(point);
                    uvs[index] = new Vector2(x / (float)Segments, ring / (float)(Rings - 1));
                }
            }
            int t = 0;
            for (int ring = 0; ring < Rings - 1; ring++) for (int x = 0; x < Segments; x++)
            {
                // Wrapping to 0 joins the last segment to the first and closes the loop.
                int next = (x + 1) % Segments;
                int a = ring * Segments + x, b = ring * Segments + next;
                int c = (ring + 1) * Segments + x, d = (ring + 1) * Segments + next;
                triangles[t++] = a; triangles[t++] = b; triangles[t++] = c;
                triangles[t++] = b; triangles[t++] = d; triangles[t++] = c;
            }
            var mesh = new Mesh
            {
                name = "Distant range hills",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices,
                uv = uvs,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

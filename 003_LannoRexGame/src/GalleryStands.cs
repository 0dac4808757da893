/*
 * Builds two kinds of hole dressing from an IHoleLayout: roped spectator groups and sand meshes
 * for bunker faces. GalleryStands.For proposes group centres beside the tee and then around the
 * green, using one seeded System.Random. It hands each centre to Group, which either adds a whole
 * group and its rope to the shared Gallery or rejects it. Stands already placed block later ones
 * through Standable, so the order of placement changes the result. BunkerFaceVisual.Build turns
 * each bunker face rim into a mesh draped on the terrain, using MakeMesh and then TurnUp, and all
 * faces share one sand material.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
namespace LannoRex.Game
{
    /// <summary>Places spectator groups and their ropes beside the tee and around the green, reproducibly from a seed.</summary>
    public static class GalleryStands
    {
        /// <summary>
        /// looksAt is the point a spectator faces: either a spot just ahead of the tee or the pin.
        /// </summary>
        public struct Stand { public Vector2 position, looksAt; public bool atGreen; }
        public struct Rope { public Vector2 from, to; }
        public sealed class Gallery { public readonly List<Stand> Stands = new List<Stand>(); public readonly List<Rope> Ropes = new List<Rope>(); }

        /// <summary>
        /// GroupSize caps the spectators per group. Spacing and RowDepth set the gaps across a row
        /// and between rows, and RopeAhead sets how far in front of a group its rope runs.
        /// </summary>
        public const int GroupSize = 4; const float Spacing = 0.95f, RowDepth = 0.9f, RopeAhead = 1.2f;

        /// <summary>
        /// atTee and atGreen are spectator counts split into groups of up to GroupSize. A group
        /// that finds no valid spot is dropped, so fewer spectators may appear. keepOut vetoes any
        /// point for which it returns true. The same seed and inputs give the same gallery, because
        /// every random draw comes from one generator in a fixed order.
        /// </summary>
        public static Gallery For(IHoleLayout layout, TeeSet tees, int atTee, int atGreen, int seed, Func<Vector2, bool> keepOut = null)
        {
            var gallery = new Gallery(); if (layout == null) return gallery;
            // bin returns a uniform value in [-span, span). Rejected candidates still use up
            // draws, so the later sequence depends on which attempts failed.
            var random = new System.Random(seed); float bin(float span) => (float)(random.NextDouble() * 2d - 1d) * span;
            // right is fwd turned a quarter-turn clockwise, and it is the sideways axis for the
            // tee groups.
            Vector2 tee = layout.TeePosition(tees), fwd = layout.TeeForwardOf(tees), right = new Vector2(fwd.y, -fwd.x);
            // Every tee group faces this point, 1.5 units ahead of the tee.
            Vector2 toward = tee + fwd * 1.5f;
            // The loop condition splits the count into full groups: for example, atTee 10 gives
            // groups of 4, 4 and 2.
            for (int take = 0; take * GroupSize < atTee; take++)
            {
                int count = Math.Min(GroupSize, atTee - take * GroupSize); bool placed = false;
                // Even-numbered groups try the right side first and odd ones the left, so groups
                // alternate sides. The inner loop stops once a group is placed, so the second side
                // is tried only if all four tries on the first side failed.
                foreach (float side in take % 2 == 0 ? new[] { 1f, -1f } : new[] { -1f, 1f })
                    for (int step = 0; step < 4 && !placed; step++)
                    {
                        // The sideways distance steps through 8.5, 10, 11.5 and 13. The position
                        // along fwd is 1 unit behind the tee, give or take up to 0.8.
                        var centre = tee + right * (side * (8.5f + step * 1.5f)) + fwd * (-1f + bin(0.8f));
                        placed = Group(layout, gallery, centre, toward, count, false, bin, keepOut);
                    }
            }
            // bearing points the way play travels, so an offset of 0 puts a group beyond the green
            // as seen by a player arriving.
            var green = layout.GreenCenter; var approach = ApproachDirection(layout); float bearing = Mathf.Atan2(approach.y, approach.x);
            // There are at most five green groups, so at most 20 spectators. They sit behind the
            // green, then at ±68 degrees, then at ±34 degrees; the ±34 groups are set 2.5 units
            // farther out.
            var offsets = new[] { 0f, -68f, 68f, -34f, 34f }; var adds = new[] { 0f, 0f, 0f, 2.5f, 2.5f };
            for (int take = 0; take * GroupSize < atGreen && take < offsets.Length; take++)
            {
                int count = Math.Min(GroupSize, atGreen - take * GroupSize); bool placed = false;
                for (int nudge = 0; nudge < 6 && !placed; nudge++)
                {
                    // Successive nudges swing the angle by 0, -6, +12, -18, +24 and -30 degrees,
                    // alternating sides, plus up to 4 degrees of jitter.
                    float outward = nudge % 2 == 0 ? nudge * 6f : -nudge * 6f; float angle = bearing + (offsets[take] + outward + bin(4f)) * Mathf.Deg2Rad;
                    var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); float edge = GreenEdge(layout, green, direction);
                    // The distance is the green's edge on this bearing plus 7, plus 0, 0, 1.5,
                    // 1.5, 3 or 3 for nudges 0 to 5, because nudge / 2 is integer division.
                    var centre = green + direction * (edge + 7f + adds[take] + nudge / 2 * 1.5f);
                    placed = Group(layout, gallery, centre, layout.Pin, count, true, bin, keepOut);
                }
            }
            return gallery;
        }

        /// <summary>
        /// Lays out count members in staggered rows of up to three, all facing looksAt, with a rope
        /// across their front. It is all or nothing: if any member or rope point fails a check,
        /// nothing is added and it returns false.
        /// </summary>
        static bool Group(IHoleLayout layout, Gallery gallery, Vector2 centre, Vector2 looksAt, int count, bool atGreen, Func<float, float> jitter, Func<Vector2, bool> keepOut)
        {
            // A centre within 0.1 units of its target has no usable facing direction.
            Vector2 toward = looksAt - centre; if (toward.sqrMagnitude < 0.01f) return false;
            toward.Normalize(); Vector2 along = new Vector2(toward.y, -toward.x); int rowSize = Math.Min(3, count);
            var members = new List<Vector2>();
            for (int i = 0; i < count; i++)
            {
                // For count 4, rowSize is 3. Members 0 to 2 form row 0 at widths -0.95, 0 and
                // 0.95. Member 3 is alone in row 1, at width 0.475 from the odd-row half step and
                // 0.9 units behind.
                int row = i / rowSize, column = i % rowSize, rowCount = Math.Min(rowSize, count - row * rowSize);
                float width = (column - (rowCount - 1) * 0.5f + (row % 2) * 0.5f) * Spacing + jitter(0.12f), depth = -row * RowDepth + jitter(0.1f);
                var point = centre + along * width + toward * depth;
                // Each member must stand on clear ground, at least 0.8 units from stands already
                // placed and from its own group, and must not be vetoed by keepOut.
                if (!Standable(layout, gallery.Stands, point) || members.Exists(q => (q - point).sqrMagnitude < 0.8f * 0.8f) || (keepOut != null && keepOut(point))) return false;
                members.Add(point);
            }
            // For a row of three the rope's half-length is 0.95 + 0.9 = 1.85, and the rope is
            // centred 1.2 units in front of the group centre.
            float span = (rowSize - 1) * 0.5f * Spacing + RowDepth; Vector2 mid = centre + toward * RopeAhead;
            var rope = new Rope { from = mid - along * span, to = mid + along * span };
            if (!Clear(layout, rope.from) || !Clear(layout, rope.to) || !Clear(layout, mid)) return false;
            if (keepOut != null && (keepOut(rope.from) || keepOut(rope.to) || keepOut(mid))) return false;
            // Stands are only added here, once every check has passed.
            foreach (var p in members) gallery.Stands.Add(new Stand { position = p, looksAt = looksAt, atGreen = atGreen });
            gallery.Ropes.Add(rope); return true;
        }

        /// <summary>Direction from which play arrives at the green: from the last line-of-play point more than 25 units
        /// from the green, else from the back tee, else straight up.</summary>
        public static Vector2 ApproachDirection(IHoleLayout layout)
        {
            var green = layout.GreenCenter; var line = layout.LineOfPlay;
            if (line != null)
                for (int i = line.Length - 1; i >= 0; i--)
                    if ((line[i] - green).sqrMagnitude > 25f * 25f) return (green - line[i]).normalized;

            var tee = layout.TeePosition(TeeSet.Back);
            // The 1-unit check keeps a near-zero vector from being normalised.
            return (green - tee).sqrMagnitude > 1f ? (green - tee).normalized : Vector2.up;
        }

        /// <summary>Distance from the middle of the green, along a bearing, to where the green ends.</summary>
        public static float GreenEdge(IHoleLayout layout, Vector2 green, Vector2 direction)
        {
            float edge = 0f;
            // Samples every 0.5 units out to 44.5. edge holds the farthest green sample, so gaps
            // in the green of up to 3 units are bridged. If no sample is green, the loop stops at
            // 3.5 and the method returns 0.
            for (float r = 0.5f; r < 45f; r += 0.5f)
            {
                var p = green + direction * r;
                if (layout.SurfaceAt(p.x, p.y) == SurfaceType.Green) edge = r;
                else if (r > edge + 3f) break;    // well past the last green sample
            }
            return edge;
        }

        /// <summary>
        /// A point is clear only if it is at least 2 units inside the terrain, on ground other than
        /// native, water, green or bunker, and outside woods and buildings.
        /// </summary>
        static bool Clear(IHoleLayout layout, Vector2 p) { float s = layout.TerrainSize; if (p.x < 2 || p.y < 2 || p.x > s - 2 || p.y > s - 2) return false; var k = layout.SurfaceAt(p.x, p.y); return k != SurfaceType.Native && k != SurfaceType.Water && k != SurfaceType.Green && k != SurfaceType.Bunker && !layout.InWoods(p.x, p.y) && !layout.InBuilding(p.x, p.y); }
        /// <summary>
        /// Adds a minimum spacing of 0.8 units from stands already placed to the Clear test.
        /// </summary>
        static bool Standable(IHoleLayout layout, List<Stand> stands, Vector2 p) { if (!Clear(layout, p)) return false; foreach (var s in stands) if ((s.position - p).sqrMagnitude < 0.8f * 0.8f) return false; return true; }
    }

    /// <summary>Lays a sand-textured mesh along each imported bunker face, draped on the terrain.</summary>
    public static class BunkerFaceVisual
    {
        /// <summary>
        /// Spacing is the target gap between rim samples, Lift is the height above the terrain, and
        /// Rings is the number of vertex rows across a face.
        /// </summary>
        const float Spacing = 0.45f, Lift = 0.018f; const int Rings = 5;

        public static void Build(BuiltHole built)
        {
            var faces = built.Layout.BunkerFaces; var layers = built.Terrain.terrainData.terrainLayers;
            // At least nine terrain layers are needed, because the sand layer is read from index
            // 8.
            if (faces == null || faces.Count == 0 || layers == null || layers.Length <= 8) return;
            var sand = layers[8];                                   // terrain layer 9 is sand
            if (sand == null || sand.diffuseTexture == null) return;

            // The material is created only once a mesh succeeds and is then shared, so no material
            // is made if every face is rejected.
            Material material = null;
            for (int i = 0; i < faces.Count; i++)
            {
                // The sand layer's tile size, floored at 0.1, converts terrain units into UVs, so
                // the face tiles at the same scale as the terrain sand.
                var mesh = MakeMesh(built, faces[i], i + 1, Mathf.Max(0.1f, sand.tileSize.x)); if (mesh == null) continue;
                if (material == null) { material = MakeMaterial(sand); built.Own(material); }
                built.Own(mesh);
                var go = new GameObject("Bunker Sand Face " + (i + 1)); go.transform.SetParent(built.Root.transform, false);
                go.transform.SetPositionAndRotation(built.Terrain.transform.position, built.Terrain.transform.rotation); // vertices are terrain-local
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = true;
            }
        }

        /// <summary>A lit material using the terrain's sand layer textures, tinted by the layer's diffuse remap maximum.</summary>
        static Material MakeMaterial(TerrainLayer sand)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var material = new Material(shader != null ? shader : Shader.Find("Standard")) { name = "Runtime Bunker Face Sand", enableInstancing = true };
            var tint = sand.diffuseRemapMax;
            material.SetColor("_BaseColor", new Color(tint.x, tint.y, tint.z, tint.w));
            material.SetTexture("_BaseMap", sand.diffuseTexture);
            if (sand.normalMapTexture != null) { material.SetTexture("_BumpMap", sand.normalMapTexture); material.SetFloat("_BumpScale", 0.28f); material.EnableKeyword("_NORMALMAP"); }
            // A render queue of 1940 is below Unity's Geometry queue of 2000, so these faces are
            // drawn before ordinary opaque geometry.
            material.SetFloat("_Metallic", 0f); material.SetFloat("_Smoothness", 0.035f); material.renderQueue = 1940;
            return material;
        }

        /// <summary>
        /// Returns null for a rim it cannot use: fewer than three distinct points, a width of zero
        /// or less, a tiny perimeter or area, or a sample near the terrain border. Build skips
        /// those faces.
        /// </summary>
        static Mesh MakeMesh(BuiltHole built, BunkerFaceProfile face, int number, float tile)
        {
            var rim0 = face.Rim; if (rim0 == null || rim0.Length < 3 || face.Width <= 0f) return null;
            // Drop a closing point that repeats the first.
            int n = rim0.Length; if (Vector2.Distance(rim0[0], rim0[n - 1]) < 0.01f) n--; if (n < 3) return null;
            float perimeter = 0f, signedArea = 0f;
            // signedArea accumulates the shoelace sum, which is twice the area. Its sign gives the
            // winding, positive for counter-clockwise.
            for (int i = 0; i < n; i++) { var a = rim0[i]; var b = rim0[(i + 1) % n]; perimeter += Vector2.Distance(a, b); signedArea += a.x * b.y - b.x * a.y; }
            if (perimeter < 3f || Mathf.Abs(signedArea) < 1f) return null;
            // This aims for about one sample per 0.45 units, clamped to 64–512: a 45-unit
            // perimeter gives 100 columns, and a 10-unit one is raised to 64.
            int columns = Mathf.Clamp(Mathf.CeilToInt(perimeter / Spacing), 64, 512);
            var rim = new Vector2[columns]; float walk = 0f; int edge = 0; float edgeStart = 0f;
            for (int i = 0; i < columns; i++)
            {
                walk = perimeter * i / columns;
                // walk only grows, so the edge index only moves forward. It stops at n - 1, the
                // edge that closes back to the first point.
                while (edge < n - 1 && edgeStart + Vector2.Distance(rim0[edge], rim0[(edge + 1) % n]) < walk) { edgeStart += Vector2.Distance(rim0[edge], rim0[(edge + 1) % n]); edge++; }
                var a = rim0[edge]; var b = rim0[(edge + 1) % n]; float length = Vector2.Distance(a, b);
                rim[i] = length > .0001f ? Vector2.Lerp(a, b, (walk - edgeStart) / length) : a;
                // Any sample within 0.02 units of the terrain border rejects the whole face.
                if (rim[i].x < 0.02f || rim[i].y < 0.02f || rim[i].x > built.Layout.TerrainSize - 0.02f || rim[i].y > built.Layout.TerrainSize - 0.02f) return null;
            }
            float sign = signedArea > 0f ? 1f : -1f;
            var outer = new Vector2[columns]; var walk0 = new float[columns + 1];
            for (int i = 0; i < columns; i++)
            {
                // The tangent is taken across the two neighbouring samples, wrapping around the
                // loop.
                var tangent = (rim[(i + 1) % columns] - rim[(i + columns - 1) % columns]).normalized;
                // Binary-search outward for where the sand ends, up to the face width.
                var outward = new Vector2(-tangent.y, tangent.x) * sign;
                // Multiplying by the winding sign makes the normal point to the side the rim
                // encloses, whichever way the rim is wound. Seven halvings find the sand's extent
                // to within Width/128, provided the sand runs unbroken from the rim.
                float low = 0f, high = face.Width;
                for (int step = 0; step < 7; step++) { float middle = (low + high) * .5f; var p = rim[i] + outward * middle; if (built.Layout.SurfaceAt(p.x, p.y) == SurfaceType.Bunker) low = middle; else high = middle; }
                // The outer edge stays at least 0.06 units from the rim, so the strip never
                // collapses. walk0 holds arc length along the resampled rim, and walk0[columns] is
                // the full loop length.
                outer[i] = rim[i] + outward * Mathf.Max(.06f, low); walk0[i + 1] = walk0[i] + Vector2.Distance(rim[i], rim[(i + 1) % columns]);
            }
            // Each ring has columns + 1 vertices. The last repeats the first position but takes
            // the full loop length as its U, so the texture wraps without a jump at the seam.
            int ringCount = columns + 1;
            var vertices = new List<Vector3>(Rings * ringCount); var uv = new List<Vector2>(Rings * ringCount);
            var normals = new List<Vector3>(Rings * ringCount); var triangles = new List<int>((Rings - 1) * columns * 6);
            var distance = new float[ringCount]; var seam = built.Terrain; var data = seam.terrainData;
            for (int k = 0; k < Rings; k++)
            {
                // The rings run from 2% to 98% of the way from the sand edge to the rim.
                float across = k / (float)(Rings - 1); float blend = Mathf.Lerp(0.02f, 0.98f, across);
                for (int i = 0; i <= columns; i++)
                {
                    int column = i % columns;
                    var p = Vector2.Lerp(outer[column], rim[column], blend); var world = RuntimeHoleBuilder.OnTerrain(seam, p, Lift); var local = seam.transform.InverseTransformPoint(world);
                    // V accumulates the 3D distance between rings along each column, so the
                    // texture follows the draped surface rather than flat distance.
                    if (k > 0) distance[i] += Vector3.Distance(local, vertices[(k - 1) * ringCount + i]);
                    vertices.Add(local);
                    // GetInterpolatedNormal takes coordinates normalised to 0–1 across the
                    // terrain's size.
                    normals.Add(data.GetInterpolatedNormal(local.x / data.size.x, local.z / data.size.z));
                    uv.Add(new Vector2(walk0[i] / tile, distance[i] / tile));
                    if (k == 0 || i == 0) continue;
                    // Each step joins columns i - 1 and i of rings k - 1 and k into two triangles.
                    // Their winding depends on the rim's orientation, which TurnUp then settles.
                    int current = k * ringCount + i, previous = current - ringCount;
                    triangles.Add(previous - 1); triangles.Add(previous); triangles.Add(current - 1);
                    triangles.Add(current - 1); triangles.Add(previous); triangles.Add(current);
                }
            }
            TurnUp(vertices, triangles);

            var mesh = new Mesh { name = "Bunker Face " + number };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.SetNormals(normals);
            mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>Flips the winding of every triangle when the mesh as a whole faces down; returns whether it flipped.</summary>
        public static bool TurnUp(IReadOnlyList<Vector3> vertices, List<int> triangles)
        {
            float upward = 0f;
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                var a = vertices[triangles[i]];
                // Each cross product's y is twice the triangle's area projected onto the ground.
                // It is positive when the triangle runs clockwise seen from above, which Unity
                // renders as facing up. An empty list sums to zero and is left unchanged.
                upward += Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a).y;
            }
            if (upward >= 0f) return false;
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                // Swapping the second and third indices reverses that triangle's winding.
                int b = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = b;
            }
            return true;
        }
    }
}

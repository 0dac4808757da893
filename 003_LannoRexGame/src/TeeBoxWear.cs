using System.Collections.Generic;
using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Wear on the teeing grounds: divot scars scattered through the hitting area of every tee,
    /// drawn as small alpha-cut quads with the course's foliage shader and a generated scar
    /// texture, plus a few broken tees lying about and, some of the time, a whole tee left in
    /// the turf.
    /// </summary>
    public static class TeeBoxWear
    {
        /// <summary>
        /// How strongly the lighter core tone is blended into the front scar patterns
        /// (<see cref="Scars"/>); the back patterns use a weaker blend.
        /// </summary>
        private const float ClearOfTheBall = 0.55f;

        /// <summary>
        /// The divot scars' one texture (<see cref="Scars"/>), built once and shared.
        /// </summary>
        private static Texture2D s_scars;

        /// <summary>
        /// Lays the divots and the litter around every tee of <paramref name="built"/>'s hole.
        /// Seeded from the layout's own seed rather than a shared stream, so the result is
        /// repeatable.
        /// </summary>
        public static void Build(BuiltHole built, CourseKit kit)
        {
            IHoleLayout layout = built.Layout;
            Terrain terrain = built.Terrain;
            // Same layout seed, same wear: the stream is private to this hole, so other builders
            // drawing random numbers cannot shift it.
            System.Random random = new System.Random((layout.Seed * 17) + 5);
            List<Vector2> teeSpots = new List<Vector2>();
            // Every tee's own position is collected first, so scars and litter around one tee also
            // stay clear of the other three.
            for (int i = 0; i < 4; i++)
            {
                teeSpots.Add(layout.TeePosition((TeeSet)i));
            }
            Material scarMaterial = ScarMaterial();
            // Without the shader no scars are drawn, but the litter below is still placed.
            if (scarMaterial != null)
            {
                built.Own(scarMaterial);
            }
            for (int i = 0; i < 4; i++)
            {
                TeeSet tees = (TeeSet)i;
                Vector2 spot = layout.TeePosition(tees);
                Vector2 forward = layout.TeeForwardOf(tees);
                // A tee with no usable forward direction gets no wear at all; skipping it draws
                // nothing from the stream for that tee.
                if (forward.sqrMagnitude < 0.5f)
                {
                    continue;
                }
                // Forward turned a quarter turn clockwise, e.g. forward (0,1) gives right (1,0).
                Vector2 right = new Vector2(forward.y, -forward.x);
                Vector3 pivot = RuntimeHoleBuilder.OnTerrain(terrain, spot, 0f);
                GameObject set = new GameObject("Tee Box Wear " + (i + 1));
                set.transform.SetParent(built.Root.transform, false);
                set.transform.SetPositionAndRotation(pivot, Quaternion.identity);
                if (scarMaterial != null)
                {
                    // Between 12 and 19 patches, or 18 to 25 on the medium tees; this is a target,
                    // since rejected spots can leave fewer.
                    int count = random.Next(12, 20) + (tees == TeeSet.Middle ? 6 : 0);
                    Mesh scars = ScarMesh(layout, terrain, pivot, spot, forward, right, teeSpots, count, random);
                    if (scars != null)
                    {
                        built.Own(scars);
                        MeshFilter filter = set.AddComponent<MeshFilter>();
                        filter.sharedMesh = scars;
                        MeshRenderer renderer = set.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = scarMaterial;
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
                Litter(set.transform, kit, layout, terrain, spot, forward, right, teeSpots, random);
            }
        }

        /// <summary>
        /// A random spot in the hitting area: across the tee the mean of three draws, reaching
        /// 2.4 m to either side; along it, from 1.4 m behind to 2.8 m ahead of the tee.
        /// </summary>
        private static Vector2 InTheHittingArea(Vector2 spot, Vector2 forward, Vector2 right, System.Random random)
        {
            // The mean of three uniform draws bunches the scars toward the centre line, while
            // still reaching the full 2.4 m at the edges.
            float side = (float)((random.NextDouble() + random.NextDouble() + random.NextDouble()) / 3.0 * 2.0 - 1.0) * 2.4f;
            // NextDouble is in [0,1), so along spans -1.4 up to just under 2.8.
            float along = (float)((random.NextDouble() * 4.2) - 1.4);
            return spot + (right * side) + (forward * along);
        }

        /// <summary>
        /// A proposed spot is kept only on fairway and more than 0.55 m away from every
        /// tee's own position.
        /// </summary>
        private static bool Clear(Vector2 point, IHoleLayout layout, List<Vector2> spots)
        {
            if (layout.SurfaceAt(point.x, point.y) != LannoRex.Physics.SurfaceType.Fairway)
            {
                return false;
            }
            foreach (Vector2 other in spots)
            {
                // Squared distances avoid a square root; 0.55 * 0.55 = 0.3025.
                if ((point - other).sqrMagnitude < 0.55f * 0.55f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One mesh of small flat quads lying on the terrain, each turned a little off the tee's
        /// forward direction and mapped to one of the scar texture's four quadrants.
        /// </summary>
        private static Mesh ScarMesh(IHoleLayout layout, Terrain terrain, Vector3 pivot, Vector2 spot,
                                     Vector2 forward, Vector2 right, List<Vector2> spots, int count, System.Random random)
        {
            const int variants = 4;
            List<Vector3> vertices = new List<Vector3>(count * 4);
            List<Vector2> uvs = new List<Vector2>(count * 4);
            List<int> triangles = new List<int>(count * 6);
            // Up to three tries per wanted patch; once count patches (count * 4 vertices) are in,
            // the loop stops early.
            for (int i = 0; i < count * 3 && vertices.Count < count * 4; i++)
            {
                Vector2 point = InTheHittingArea(spot, forward, right, random);
                if (!Clear(point, layout, spots))
                {
                    continue;
                }
                // Swing lies within about ±0.35 radians (about ±20 degrees) of the tee's forward
                // direction.
                float swing = (float)((random.NextDouble() - 0.5) * 0.7);
                Vector2 patchForward = forward * Mathf.Cos(swing) + right * Mathf.Sin(swing);
                Vector2 patchRight = new Vector2(patchForward.y, -patchForward.x);
                float length = (float)(0.12 + random.NextDouble() * 0.09);
                // Width is 30 to 40 percent of the length, e.g. a 0.18 m scar is about 0.054 to
                // 0.072 m wide.
                float width = length * (float)(0.3 + random.NextDouble() * 0.1);
                int variant = random.Next(variants);
                // Variant 0..3 picks a texture quadrant: bit 0 chooses the left or right half, bit
                // 1 the lower or upper half.
                float uvOffset = (variant % 2) * 0.5f;
                float vOffset = (variant / 2) * 0.5f;
                int start = vertices.Count;
                for (int c = 0; c < 4; c++)
                {
                    // Corners go (-,-), (+,-), (+,+), (-,+) in along/across, so the four vertices
                    // walk round the quad and the two triangles below share the diagonal 0-2.
                    float along = c % 3 == 0 ? -0.5f : 0.5f;
                    float across = c < 2 ? -0.5f : 0.5f;
                    Vector2 corner = point + (patchForward * (along * length)) + (patchRight * (across * width));
                    // Lifted 4 mm above the terrain so the scars do not flicker against the
                    // ground; positions are stored relative to the parent's pivot.
                    vertices.Add(RuntimeHoleBuilder.OnTerrain(terrain, corner, 0.004f) - pivot);
                    // Along maps to u and across to v inside a half-by-half quadrant, e.g. variant
                    // 3 corner (+0.5,+0.5) gives (1,1).
                    uvs.Add(new Vector2(uvOffset + ((along + 0.5f) * 0.5f), vOffset + ((across + 0.5f) * 0.5f)));
                }
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 1);
                triangles.Add(start); triangles.Add(start + 3); triangles.Add(start + 2);
            }
            // Every spot may be rejected (no fairway near the tee), and the caller then adds no
            // renderer.
            if (vertices.Count == 0)
            {
                return null;
            }
            Vector3[] normals = new Vector3[vertices.Count];
            UnityEngine.Color[] colors = new UnityEngine.Color[vertices.Count];
            for (int i = 0; i < vertices.Count; i++)
            {
                normals[i] = Vector3.up;
                // The vertex colour is read by the shader because _VertexData is switched on in
                // the material.
                colors[i] = new UnityEngine.Color(0.8f, 0f, 0f, 1f);
            }
            Mesh mesh = new Mesh { name = "Tee Box Divots" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The small modelled pieces: two to four broken tees lying on their sides, and, some of
        /// the time, one whole tee pushed into the turf.
        /// </summary>
        private static void Litter(Transform parent, CourseKit kit, IHoleLayout layout, Terrain terrain, Vector2 spot,
                                   Vector2 forward, Vector2 right, List<Vector2> spots, System.Random random)
        {
            if (kit == null)
            {
                return;
            }
            int spares = kit.brokenTee != null ? random.Next(2, 5) : 0;
            // Each broken tee gets about three tries in total; the loop stops as soon as all have
            // been placed.
            for (int i = 0; i < spares * 3 && spares > 0; i++)
            {
                Vector2 point = InTheHittingArea(spot, forward, right, random);
                if (!Clear(point, layout, spots))
                {
                    continue;
                }
                Vector3 surface = RuntimeHoleBuilder.OnTerrain(terrain, point, 0.005f);
                // Turned 88 degrees about z to lie nearly flat, then spun to a random heading.
                Quaternion lying = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f) * Quaternion.Euler(0f, 0f, 88f);
                Place(kit.brokenTee, parent, surface, lying);
                spares--;
            }
            // With a whole-tee prefab present, about 45 percent of tees get one; the draw is
            // skipped when there is none.
            if (kit.tees == null || kit.tees.Length == 0 || random.NextDouble() >= 0.45)
            {
                return;
            }
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector2 point = InTheHittingArea(spot, forward, right, random);
                if (!Clear(point, layout, spots))
                {
                    continue;
                }
                // Sunk 48 mm below the surface so the whole tee reads as pushed into the turf.
                Vector3 surface = RuntimeHoleBuilder.OnTerrain(terrain, point, -0.048f);
                Quaternion lying = Quaternion.Euler((float)(random.NextDouble() - 0.5) * 16f, (float)random.NextDouble() * 360f, (float)(random.NextDouble() - 0.5) * 16f);
                Place(kit.tees[random.Next(kit.tees.Length)], parent, surface, lying);
                return;
            }
        }

        /// <summary>
        /// One instantiated prop, with its colliders removed and its shadows switched off; the
        /// instance is not returned, since the litter never needs to be found again.
        /// </summary>
        private static void Place(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
            {
                // Disabled at once because Destroy only takes effect later in play mode; in the
                // editor DestroyImmediate is needed instead.
                c.enabled = false;
                if (Application.isPlaying) UnityEngine.Object.Destroy(c);
                else UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// The course's foliage shader with the scar texture, and with wind, sheen, translucency
        /// and tone variation switched off and vertex data switched on. Null when the shader is
        /// missing.
        /// </summary>
        private static Material ScarMaterial()
        {
            Shader shader = Shader.Find("LannoRex/Foliage");
            if (shader == null)
            {
                return null;
            }
            Material material = new Material(shader) { name = "Tee Box Divots", enableInstancing = true };
            // Scars() is cached and shared, so this material does not own the texture.
            material.SetTexture("_BaseMap", Scars());
            material.SetColor("_Tint", UnityEngine.Color.white);
            material.SetFloat("_Cutoff", 0.5f);
            material.SetFloat("_Translucency", 0f);
            material.SetFloat("_WindStrength", 0f);
            material.SetFloat("_ColorVariation", 0f);
            material.SetFloat("_LeafSheen", 0f);
            material.SetFloat("_ToneVariation", 0f);
            material.SetFloat("_VertexData", 1f);
            return material;
        }

        /// <summary>
        /// The divot scars' one texture: four 256x128 scar shapes in one 512x256 image, each cut
        /// out by alpha along a ragged, noisy edge. The two upper quadrants are dark scars with a
        /// lighter core; the two lower ones are a pale base with green patches. Built once and
        /// cached.
        /// </summary>
        public static Texture2D Scars()
        {
            if (s_scars != null)
            {
                return s_scars;
            }
            const int width = 256;
            const int height = 128;
            // Clamp keeps each quadrant's edge from bleeding in from the opposite side of the
            // image.
            Texture2D texture = new Texture2D(width * 2, height * 2, TextureFormat.RGBA32, mipChain: true) { name = "Tee Box Divots" };
            texture.wrapMode = TextureWrapMode.Clamp;
            Texture2D t = texture;
            UnityEngine.Color32[] pixels = new UnityEngine.Color32[t.width * t.height];
            // The base tone of the upper quadrants.
            UnityEngine.Color darkGrass = new UnityEngine.Color(0.34f, 0.29f, 0.21f);
            // The lighter tone blended in toward each scar's core.
            UnityEngine.Color ripGrass = new UnityEngine.Color(0.46f, 0.45f, 0.31f);
            // The base tone of the lower quadrants.
            UnityEngine.Color capStone = new UnityEngine.Color(0.5f, 0.51f, 0.36f);
            // The green blended into noisy patches of both.
            UnityEngine.Color rippedGrass = new UnityEngine.Color(0.3f, 0.4f, 0.17f);
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                // Despite the name, quadrants 2 and 3 (the upper row) take the pale base with
                // green patches.
                bool isDark = quadrant >= 2;
                int ox = (quadrant % 2) * width;
                int oy = (quadrant / 2) * height;
                float seed = quadrant * 13.7f;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float u = (x + 0.5f) / width * 2f - 1f;
                        float v = (y + 0.5f) / height * 2f - 1f;
                        // A gentle forward taper.
                        float lean = 1f - 0.22f * u;
                        // A superellipse of power 3.2: the result is a rounded rectangle, with raw
                        // reaching 1 at the cell edge.
                        float raw = Mathf.Pow(
                            Mathf.Pow(Mathf.Abs(u), 3.2f) + Mathf.Pow(Mathf.Abs(v / lean), 3.2f),
                            1f / 3.2f);
                        float angle = Mathf.Atan2(v, u);
                        // A ragged outer boundary from noise around the angle.
                        float boundary = 0.84f
                                         + 0.06f * (Mathf.PerlinNoise(Mathf.Cos(angle) * 2.3f + seed, Mathf.Sin(angle) * 2.3f + seed) - 0.5f) * 2f
                                         + 0.06f * (Mathf.PerlinNoise(angle * 17f + seed, 0.5f) - 0.5f) * 2f;
                        // Alpha fades from 1 to 0 across a 0.03 band inside the boundary, so the
                        // 0.5 cutoff lands mid-band.
                        float alpha = Mathf.Clamp01((boundary - raw) / 0.03f);
                        float low = Mathf.PerlinNoise(x * 0.21f + seed, y * 0.21f + seed);
                        float mid = Mathf.PerlinNoise(x * 0.9f + seed * 2f, y * 0.9f + seed);
                        UnityEngine.Color baseColor;
                        if (isDark)
                        {
                            baseColor = capStone * (0.9f + 0.2f * low);
                            if (mid > 0.58f)
                            {
                                baseColor = UnityEngine.Color.Lerp(baseColor, rippedGrass, 0.7f);
                            }
                        }
                        else
                        {
                            baseColor = darkGrass * (0.82f + 0.3f * low);
                            // Darkens the back end (u below -0.55) by up to 20 percent, reaching
                            // full darkening at u = -1.
                            if (u < -0.55f) baseColor *= 0.8f + 0.2f * Mathf.InverseLerp(-1f, -0.55f, u);
                            if (mid > 0.7f) baseColor = UnityEngine.Color.Lerp(baseColor, rippedGrass, 0.5f);
                        }
                        // How far inside the edge the pixel lies, for the core blend.
                        float core = Mathf.Clamp01(1f - (boundary - raw) / 0.09f);
                        baseColor = UnityEngine.Color.Lerp(baseColor, ripGrass * (0.85f + 0.3f * mid), core * (isDark ? 0.3f : ClearOfTheBall));
                        baseColor.a = alpha;
                        pixels[(oy + y) * t.width + ox + x] = baseColor;
                    }
                }
            }
            t.SetPixels32(pixels);
            // After this the pixels live only on the GPU; the cache is what lets later calls avoid
            // rebuilding.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            s_scars = t;
            return s_scars;
        }
    }
}

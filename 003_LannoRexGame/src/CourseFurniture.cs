using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// The things a grounds crew puts on a course, and where a crew puts them.
    ///
    /// <para>Three kinds of furniture: a rake beside every sand trap, and a ball washer and a
    /// trash can at the tee being played. Nothing is put where it would stand in a player's
    /// way: rakes keep clear of every route, and no piece stands on a tee or on another piece.</para>
    /// </summary>
    public static class CourseFurniture
    {
        public enum Kind { BallWasher, Bin, Rake }

        public struct Piece
        {
            public Kind kind;
            /// <summary>Where it stands (the head of a rake), in course metres.</summary>
            public Vector2 at;
            /// <summary>Which way it points — unit vector.</summary>
            public Vector2 facing;
        }

        /// <summary>How close to a route any part of a rake may come.</summary>
        public const float LineClearance = 6f;
        /// <summary>The length of a rake, from its head to the end of the handle.</summary>
        public const float RakeLength = 1.6f;
        /// <summary>Not on top of a tee: people stand there.</summary>
        public const float ClearOfTees = 3.5f;
        private const float EdgeMargin = 3f;
        private const float RakeGapFrom = 1.5f, RakeGapTo = 2.5f;
        /// <summary>Traps with less area than this (square metres) get no rake.</summary>
        private const float LeastBunker = 4f;
        /// <summary>How far apart two pieces of furniture must stand.</summary>
        private const float Apart = 1.2f;
        /// <summary>The clearance reported when no route is any nearer.</summary>
        private const float Looked = 50f;
        /// <summary>How far over to the side of the tee the washer and the can stand.</summary>
        private const float SignLeft = 7.5f;
        /// <summary>How far back from the tee the washer and the can stand.</summary>
        private const float SignBack = 2f;

        /// <summary>What the tee furniture is called.</summary>
        public const string AtTheTeeName = "Course Furniture At The Tee";

        /// <summary>Palette indices into <see cref="s_colors"/>.</summary>
        private const int Green = 0, Black = 1, Towel = 2, Handle = 3, Steel = 4, Concrete = 5;

        /// <summary>
        /// Everything that wants furnishing on one hole: the washer and the bin for the tee
        /// being played, where there is room for them, and one rake per trap that has room for one.
        /// </summary>
        public static List<Piece> Plan(IHoleLayout layout, TeeSet tees)
        {
            var pieces = new List<Piece>();
            if (layout == null) return pieces;
            var spots = new Vector2[4];
            // Fills one spot per tee set by casting 0 to 3, so every tee is kept clear, not only
            // the one being played.
            for (int t = 0; t < spots.Length; t++) spots[t] = layout.TeePosition((TeeSet)t);

            // ---- the tee, for the tee that is actually being played --------------------
            var at = layout.TeePosition(tees);
            var forward = layout.TeeForwardOf(tees);
            // A forward shorter than 0.5 m gives no usable direction, so the tee gets no washer
            // and no bin.
            if (forward.sqrMagnitude > 0.25f)
            {
                forward.Normalize();
                // Off to the side of the tee and a little behind it.
                var left = new Vector2(forward.y, -forward.x);
                // left is the perpendicular (forward.y, -forward.x). With SignLeft 7.5 and
                // SignBack 2, corner is 7.5 m to that side and 2 m behind the tee.
                var corner = at - left * SignLeft - forward * SignBack;
                var washer = corner - left * 0.8f - forward * 1.1f;
                var bin = corner - left * 0.5f - forward * 2.7f;
                // The washer is added before the bin is tested, so the bin must also stand Apart
                // from it. If the washer is refused, the bin is still tried.
                if (Standable(layout, washer, spots, pieces)) pieces.Add(new Piece { kind = Kind.BallWasher, at = washer, facing = left });
                if (Standable(layout, bin, spots, pieces)) pieces.Add(new Piece { kind = Kind.Bin, at = bin, facing = left });
            }

            // ---- the bunkers ---------------------------------------------------------
            var faces = layout.BunkerFaces;
            if (faces == null) return pieces;
            // Rakes are planned after the tee pieces, so Away keeps every rake clear of them too.
            // Build and BuildAtTee each re-run the whole plan, and both get the same spots because
            // nothing here is random beyond the seed.
            for (int i = 0; i < faces.Count; i++)
            {
                if (faces[i] == null) continue;
                // The product is cast to uint, so a large or negative Seed wraps rather than
                // failing. Each trap index i gets its own hash.
                if (Rake(layout, faces[i].Rim, (uint)(layout.Seed * 131 + i), spots, pieces, out var rake)) pieces.Add(rake);
            }
            return pieces;
        }

        /// <summary>
        /// The best rake for one trap: just outside its rim, on ground a rake may lie on, and
        /// with the widest clearance from anything somebody walks along.
        /// </summary>
        private static bool Rake(IHoleLayout layout, Vector2[] rim, uint hash,
                                 Vector2[] spots, List<Piece> pieces, out Piece rake)
        {
            rake = default;
            // A rim needs at least three points to enclose any sand.
            if (rim == null || rim.Length < 3) return false;
            float size = layout.TerrainSize;
            var lo = rim[0]; var hi = rim[0];
            float perimeter = 0f;
            for (int i = 0; i < rim.Length; i++)
            {
                // A trap with any rim point within EdgeMargin of the terrain edge gets no rake at
                // all.
                if (rim[i].x < EdgeMargin || rim[i].y < EdgeMargin ||
                    rim[i].x > size - EdgeMargin || rim[i].y > size - EdgeMargin) return false;
                lo = Vector2.Min(lo, rim[i]);
                hi = Vector2.Max(hi, rim[i]);
                perimeter += Vector2.Distance(rim[i], rim[(i + 1) % rim.Length]);
            }
            // The sign of the area gives the winding, and the magnitude is the sand's area in
            // square metres.
            float area = PolygonTriangulator.SignedArea(rim);
            if (Mathf.Abs(area) < LeastBunker) return false;
            // The outward normal below is (tangent.y, -tangent.x) times this sign. It points away
            // from the sand whichever way the rim is wound.
            float sign = area > 0f ? 1f : -1f;   // which side of an edge is outside the sand

            var lines = new List<Vector2[]>();
            if (layout.KeepClear != null)
            {
                // 54.1 is Looked (50) plus RakeLength (1.6) plus the largest gap (2.5). A route
                // whose box lies farther out than this cannot come nearer than Looked to any head,
                // middle or tip, so it is left out.
                const float reach = 54.1f;
                foreach (var region in layout.KeepClear)
                {
                    if (region == null || region.Length < 2) continue;
                    var a = region[0]; var b = region[0];
                    foreach (var p in region) { a = Vector2.Min(a, p); b = Vector2.Max(b, p); }
                    // The region's bounding box, tested for overlap with the rim's box grown by
                    // reach.
                    if (a.x <= hi.x + reach && b.x >= lo.x - reach &&
                        a.y <= hi.y + reach && b.y >= lo.y - reach) lines.Add(region);
                }
            }

            // How far out from the edge the head lies, and how far the handle is turned from straight out.
            float gap = Mathf.Lerp(RakeGapFrom, RakeGapTo, Unit(hash, 1u));
            // Unit is in [0, 1), so skew is within about ±0.175 radians of straight out.
            float skew = (Unit(hash, 2u) - 0.5f) * 0.35f;
            // This samples the rim about once per metre. For example, 200 points over a 50 m rim
            // gives skip 4. A rim with fewer points than metres gives skip 1.
            int skip = Mathf.Max(1, Mathf.RoundToInt(rim.Length / Mathf.Max(1f, perimeter)));
            float best = -1f;
            // Stepping by skip ties the sampling to the rim's length rather than to its point
            // count.
            for (int i = 0; i < rim.Length; i += skip)
            {
                // A central difference of the two neighbours. It wraps at both ends because the
                // rim is closed.
                var tangent = (rim[(i + 1) % rim.Length] - rim[(i + rim.Length - 1) % rim.Length]);
                // The two neighbours coincide, so there is no direction to step out along.
                if (tangent.sqrMagnitude < 1e-8f) continue;
                tangent.Normalize();
                var outside = new Vector2(tangent.y, -tangent.x) * sign;
                var along = outside * Mathf.Cos(skew) + tangent * Mathf.Sin(skew);
                var head = rim[i] + outside * gap;
                var tip = head + along * RakeLength;
                var middle = 0.5f * (head + tip);
                float clearance = Mathf.Min(
                    Clearance(lines, head), Mathf.Min(Clearance(lines, middle), Clearance(lines, tip)));
                // Spots under LineClearance are never taken. A later spot must be strictly clearer
                // than the best so far, so a tie keeps the earlier one.
                if (clearance < LineClearance || clearance <= best) continue;
                // The cheaper clearance test runs first. The surface lookups run only for a spot
                // that would improve on the best.
                if (!Lies(layout, head) || !Lies(layout, middle) || !Lies(layout, tip)) continue;
                if (!Away(head, spots, pieces) || !Away(tip, spots, pieces)) continue;
                best = clearance;
                rake = new Piece { kind = Kind.Rake, at = head, facing = along };
            }
            // best starts at -1 and only rises to a clearance of at least LineClearance, so this
            // is true exactly when a rake was chosen.
            return best >= 0f;
        }

        /// <summary>The distance from <paramref name="at"/> to the nearest route, capped at
        /// <see cref="Looked"/>.</summary>
        private static float Clearance(List<Vector2[]> lines, Vector2 at)
        {
            float result = Looked;
            // With no lines the result stays at Looked, so a trap far from every route still
            // scores 50.
            foreach (var line in lines) result = Mathf.Min(result, PathJunctions.Distance(line, at));
            return result;
        }

        /// <summary>Somewhere furniture can stand: inside the course, away from the tees and
        /// the other pieces, off the green, the sand and the water, and out of the buildings.</summary>
        private static bool Standable(IHoleLayout layout, Vector2 at, Vector2[] spots, List<Piece> pieces)
        {
            // The bounds and spacing checks come first, before any surface lookup.
            if (!Within(layout, at) || !Away(at, spots, pieces)) return false;
            var type = layout.SurfaceAt(at.x, at.y);
            return type != SurfaceType.Native && type != SurfaceType.Green &&
                   type != SurfaceType.Bunker && type != SurfaceType.Water &&
                   !layout.InBuilding(at.x, at.y);
        }

        /// <summary>Where a rake may lie: on the grass round a trap, and not in the woods or
        /// a building.</summary>
        private static bool Lies(IHoleLayout layout, Vector2 at)
        {
            if (!Within(layout, at)) return false;
            var type = layout.SurfaceAt(at.x, at.y);
            // Only rough, fairway and fringe are accepted. Every other surface, including any
            // added later, refuses a rake.
            if (type != SurfaceType.Rough && type != SurfaceType.Fairway && type != SurfaceType.Fairway) return false;
            return !layout.InWoods(at.x, at.y) && !layout.InBuilding(at.x, at.y);
        }

        private static bool Within(IHoleLayout layout, Vector2 at)
        {
            float size = layout.TerrainSize;
            // The bounds are strict, so a point exactly EdgeMargin from an edge is outside.
            return at.x > EdgeMargin && at.y > EdgeMargin && at.x < size - EdgeMargin && at.y < size - EdgeMargin;
        }

        private static bool Away(Vector2 at, Vector2[] spots, List<Piece> pieces)
        {
            // Squared distances are compared, so no square root is taken: 3.5 m becomes 12.25 and
            // 1.2 m becomes 1.44.
            const float tee = ClearOfTees * ClearOfTees;
            const float other = Apart * Apart;
            foreach (var spot in spots)
                if ((spot - at).sqrMagnitude < tee) return false;
            // Only pieces already in the list are checked, so the order in which pieces are
            // planned decides who gives way.
            foreach (var piece in pieces)
                if ((piece.at - at).sqrMagnitude < other) return false;
            return true;
        }

        /// <summary>
        /// Make the rakes for a hole: one mesh, one material, both owned by
        /// <paramref name="built"/>. Returns null rather than building an empty object when
        /// there is nothing to put down.
        /// </summary>
        public static GameObject Build(BuiltHole built, TeeSet tees)
        {
            if (built == null || built.Layout == null) return null;
            return Make(built, Plan(built.Layout, tees).FindAll(piece => piece.kind == Kind.Rake),
                        "Course Furniture", built.Root.transform);
        }

        /// <summary>
        /// The ball washer and the bin, built apart from the rakes and parented under
        /// <paramref name="parent"/>.
        /// </summary>
        public static GameObject BuildAtTee(BuiltHole built, TeeSet tees, Transform parent)
        {
            if (built == null || built.Layout == null || parent == null) return null;
            return Make(built, Plan(built.Layout, tees).FindAll(piece => piece.kind != Kind.Rake),
                        AtTheTeeName, parent);
        }

        private static GameObject Make(BuiltHole built, List<Piece> pieces, string name, Transform parent)
        {
            // Also returns null when the filter left nothing, so a hole without traps makes no
            // rake object.
            if (built.Terrain == null || pieces.Count == 0) return null;
            var material = FurnitureMaterial();
            if (material == null) return null;   // no shader on this platform: no furniture, not a crash

            var terrain = built.Terrain;
            var origin = terrain.transform.position;
            var size = terrain.terrainData.size;
            // Points are taken relative to the terrain origin. The object below is placed at that
            // origin, which puts them back on the ground.
            Vector3 Ground(Vector2 at) => RuntimeHoleBuilder.OnTerrain(terrain, at, 0f) - origin;
            // GetInterpolatedNormal takes coordinates normalised to 0..1 across the terrain, so
            // course metres are divided by its size. The course y maps onto the terrain's z.
            Vector3 Normal(Vector2 at) => terrain.terrainData.GetInterpolatedNormal(at.x / size.x, at.y / size.z);

            var parts = new Parts();
            foreach (var piece in pieces)
            {
                var facing = new Vector3(piece.facing.x, 0f, piece.facing.y);
                switch (piece.kind)
                {
                    case Kind.BallWasher:
                        BallWasher(parts, Ground(piece.at), facing);
                        break;
                    case Kind.Bin:
                        Bin(parts, Ground(piece.at), facing);
                        break;
                    default:
                        // The rake follows the ground between its head and the end of its
                        // handle, tilted to the mean terrain normal of the two.
                        var head = piece.at + piece.facing * RakeLength;
                        // Mean of the two normals, renormalised. It stays defined unless the two
                        // normals point in opposite directions.
                        RakeOnTheGround(parts, Ground(piece.at), Ground(head), (Normal(piece.at) + Normal(head)).normalized);
                        break;
                }
            }
            var mesh = parts.ToMesh(name);
            // The mesh and the material are created per call, so each build hands both to built.
            built.Own(mesh);
            built.Own(material);

            var furniture = new GameObject(name);
            furniture.transform.SetParent(parent, false);
            // Ground subtracted origin, so the object takes it back here, along with the terrain's
            // rotation.
            furniture.transform.SetPositionAndRotation(origin, terrain.transform.rotation);
            furniture.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = furniture.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return furniture;
        }

        // ---- the models ------------------------------------------------------------

        /// <summary>A ball washer: a plinth, a post, the housing with its handle on top, and a
        /// towel hanging from it.</summary>
        private static void BallWasher(Parts parts, Vector3 foot, Vector3 facing)
        {
            var up = Vector3.up;
            // facing is flat (y is 0), so left is horizontal and at right angles to it.
            var left = Vector3.Cross(up, facing).normalized;
            parts.Box(Concrete, foot + up * 0.02f, left * 0.22f, up * 0.03f, facing * 0.22f);   // the plinth it stands on
            const float low = 0.04f, high = 0.93f;
            parts.Cylinder(Green, foot + up * low, foot + up * high, 0.03f, 8);
            parts.Box(Green, foot + up * 1.05f, left * 0.1f, up * 0.15f, facing * 0.07f);       // the housing
            parts.Box(Black, foot + up * 1.215f, left * 0.115f, up * 0.02f, facing * 0.085f);   // the rim on top of it
            parts.Cylinder(Steel, foot + up * 1.235f, foot + up * 1.33f, 0.012f, 6);            // the handle
            parts.Box(Black, foot + up * 1.34f, left * 0.06f, up * 0.015f, facing * 0.015f);
            parts.Box(Towel, foot + up * 0.74f + left * 0.04f, left * 0.008f, up * 0.16f, facing * 0.09f);   // ...and the towel over it
        }

        /// <summary>A bin: a green barrel with a steel collar near its foot and a black lid on it.</summary>
        private static void Bin(Parts parts, Vector3 foot, Vector3 facing)
        {
            var up = Vector3.up;
            // The base sits 3 cm below the foot, so a slope does not show a gap under the can.
            parts.Cylinder(Green, foot - up * 0.03f, foot + up * 0.78f, 0.23f, 14);   // the can itself, set a touch into the ground
            parts.Cylinder(Steel, foot + up * 0.14f, foot + up * 0.18f, 0.234f, 14);  // the collar
            parts.Cylinder(Black, foot + up * 0.78f, foot + up * 0.83f, 0.25f, 14);   // and the lid
        }

        /// <summary>
        /// One rake lying on the ground between <paramref name="head"/> and <paramref name="end"/>:
        /// a handle, the bar of the head across it and nine tynes, all laid in the plane given
        /// by <paramref name="normal"/>.
        /// </summary>
        private static void RakeOnTheGround(Parts parts, Vector3 head, Vector3 end, Vector3 normal)
        {
            var along = end - head;
            // Drops the part of along that lies on the normal, so the handle lies in the ground's
            // plane.
            along -= normal * Vector3.Dot(along, normal);
            // Head and end coincide once projected, so no rake is drawn.
            if (along.sqrMagnitude < 1e-6f) return;
            along.Normalize();
            var across = Vector3.Cross(normal, along).normalized;   // across == the head's long axis
            parts.Cylinder(Handle, head + normal * 0.02f + along * 0.02f, end + normal * 0.02f, 0.013f, 6);
            parts.Box(Black, head + normal * 0.022f, across * 0.28f, normal * 0.02f, along * 0.022f);
            for (int k = 0; k < 9; k++)
            {
                // t runs from -0.26 to 0.26 in steps of 0.065, within the bar's half-width of
                // 0.28.
                float t = (k - 4) * 0.065f;
                // The tynes sit 0.047 behind the bar, on the side away from the handle.
                parts.Box(Black, head + across * t + normal * 0.016f - along * 0.047f,
                          across * 0.006f, normal * 0.006f, along * 0.025f);
            }
        }

        // ---- the palette + material ------------------------------------------------

        static readonly Color32[] s_colors =
        {
            new Color32(33, 56, 38, 255),     // 0 green
            new Color32(16, 16, 16, 255),     // 1 black
            new Color32(219, 216, 204, 255),  // 2 the towel over the washer
            new Color32(212, 204, 178, 255),  // 3 a rake handle
            new Color32(133, 135, 138, 255),  // 4 steel
            new Color32(148, 145, 135, 255),  // 5 concrete (the washer's plinth)
            new Color32(128, 128, 128, 255),  // 6 grey
            new Color32(128, 128, 128, 255),  // 7 grey
        };

        static Texture2D s_palette;

        static Texture2D Palette()
        {
            // Built once and shared by every material made afterwards.
            if (s_palette != null) return s_palette;
            var texture = new Texture2D(s_colors.Length, 1, TextureFormat.RGBA32, false)
            {
                name = "Course Furniture Palette",
            };
            // Point filtering keeps each texel a flat colour, so neighbouring entries never blend.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            s_palette = texture;
            // The pixels must be set and applied before the texture is made unreadable. After
            // Apply, the CPU copy is gone.
            s_palette.SetPixels32(s_colors);
            s_palette.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return s_palette;
        }

        /// <summary>
        /// The URP lit shader with the palette as its whole colour story, matte, falling back
        /// to Standard where the pipeline's shader is missing.
        /// </summary>
        static Material FurnitureMaterial()
        {
            // The lit pipeline shader is tried first, then Standard.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) return null;
            var material = new Material(shader) { name = "Course Furniture" };
            material.mainTexture = Palette();
            material.color = Color.white;
            // The property is only set where the shader has it. Standard names its smoothness
            // differently, so there it stays at the shader default.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.3f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            return material;
        }

        /// <summary>Deterministic, and salted so two uses of the same hash do not coincide.</summary>
        private static float Unit(uint hash, uint salt)
        {
            // Mixes hash and salt together. Different salts give unrelated values for the same
            // hash.
            uint mixed = hash * 747796405u + salt * 2891336453u;
            mixed = (mixed ^ (mixed >> 16)) * 2246822519u;
            mixed = (mixed ^ (mixed >> 13)) * 3266489917u;
            // Keeps the low 24 bits and divides by 2^24, which gives a value in [0, 1) that a
            // float holds exactly.
            return ((mixed ^ (mixed >> 16)) & 0xFFFFFFu) / 16777216f;
        }

        /// <summary>The triangle assembler the parts above are written into: every face takes
        /// one of the <see cref="s_colors">palette</see> entries, so one mesh holds every piece.</summary>
        private sealed class Parts
        {
            readonly List<Vector3> _vertices = new List<Vector3>();
            readonly List<Vector3> _normals = new List<Vector3>();
            readonly List<Vector2> _uvs = new List<Vector2>();
            readonly List<int> _triangles = new List<int>();

            /// <summary>A planar four-sided face, wound so that it faces along
            /// <paramref name="facing"/>.</summary>
            void Quad(int color, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing)
            {
                // The centre of the colour's texel. For entry 2 of 8 that is 2.5 / 8 = 0.3125.
                var uv = new Vector2((color + 0.5f) / s_colors.Length, 0.5f);
                var normal = facing.normalized;
                // The winding is chosen from the corners' own cross product, so callers may pass
                // corners in either order.
                bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f;
                int first = _vertices.Count;
                _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
                for (int i = 0; i < 4; i++) { _normals.Add(normal); _uvs.Add(uv); }
                if (flip)
                {
                    _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 1);
                    _triangles.Add(first); _triangles.Add(first + 3); _triangles.Add(first + 2);
                }
                else
                {
                    _triangles.Add(first); _triangles.Add(first + 1); _triangles.Add(first + 2);
                    _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 3);
                }
            }

            /// <summary>A box around <paramref name="center"/> with half-extents
            /// along <paramref name="x"/>/<paramref name="y"/>/<paramref name="z"/>.</summary>
            public void Box(int color, Vector3 center, Vector3 x, Vector3 y, Vector3 z)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    // The half-extent this pair of faces is pushed out along. u and v span the
                    // face.
                    var matrix = axis == 0 ? x : axis == 1 ? y : z;
                    Vector3 u, v;
                    if (axis == 0) { u = y; v = z; }
                    else if (axis == 1) { u = z; v = x; }
                    else { u = x; v = y; }
                    for (int sign = 0; sign < 2; sign++)
                    {
                        float f = sign == 0 ? -1f : 1f;
                        var face = center + matrix * f;
                        // Each face's normal is its own offset from the centre, so faces point
                        // outward for any x, y, z.
                        Quad(color, face - u - v, face + u - v, face + u + v, face - u + v, matrix * f);
                    }
                }
            }

            /// <summary>A tube from <paramref name="from"/> to <paramref name="to"/>
            /// plus a cap at each end, <paramref name="sides"/>-sided.</summary>
            public void Cylinder(int color, Vector3 from, Vector3 to, float radius, int sides)
            {
                var axis = to - from;
                // A zero-length tube has no axis, so nothing is added.
                if (axis.sqrMagnitude < 1e-8f) return;
                var forward = axis.normalized;
                // The helper axis is switched when the tube is near vertical, so the cross product
                // never collapses.
                var across = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                var across2 = Vector3.Cross(forward, across);
                var uv = new Vector2((color + 0.5f) / s_colors.Length, 0.5f);
                int first = _vertices.Count;
                // sides + 1 rings, so the seam vertex is repeated and the last side needs no
                // wraparound.
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * 2f * Mathf.PI / sides;
                    var radial = across * Mathf.Cos(a) + across2 * Mathf.Sin(a);
                    _vertices.Add(from + radial * radius);
                    _vertices.Add(to + radial * radius);
                    _normals.Add(radial); _normals.Add(radial);
                    _uvs.Add(uv); _uvs.Add(uv);
                }
                for (int i = 0; i < sides; i++)
                {
                    int a = first + i * 2, c = a + 2;
                    var mid = (_normals[a] + _normals[c]).normalized;
                    // Wind each side quad so that it faces along the mean normal of its two edges.
                    if (Vector3.Dot(Vector3.Cross(_vertices[a + 1] - _vertices[a], _vertices[c] - _vertices[a]), mid) < 0f)
                    {
                        _triangles.Add(a); _triangles.Add(c); _triangles.Add(a + 1);
                        _triangles.Add(c); _triangles.Add(c + 1); _triangles.Add(a + 1);
                    }
                    else
                    {
                        _triangles.Add(a); _triangles.Add(a + 1); _triangles.Add(c);
                        _triangles.Add(c); _triangles.Add(a + 1); _triangles.Add(c + 1);
                    }
                }
                for (int cap = 0; cap < 2; cap++)
                {
                    bool far = cap == 1;
                    var center = far ? to : from;
                    var outward = far ? forward : -forward;
                    // Each cap gets its own vertices carrying the flat end normal, apart from the
                    // tube's radial ones.
                    int centerIndex = _vertices.Count;
                    _vertices.Add(center); _normals.Add(outward); _uvs.Add(uv);
                    for (int i = 0; i < sides; i++)
                    {
                        float a = i * 2f * Mathf.PI / sides;
                        _vertices.Add(center + (across * Mathf.Cos(a) + across2 * Mathf.Sin(a)) * radius);
                        _normals.Add(outward); _uvs.Add(uv);
                    }
                    for (int i = 0; i < sides; i++)
                    {
                        int a = centerIndex + 1 + i, b = centerIndex + 1 + (i + 1) % sides;
                        bool facing = Vector3.Dot(Vector3.Cross(_vertices[a] - _vertices[centerIndex], _vertices[b] - _vertices[centerIndex]), outward) < 0f;
                        _triangles.Add(centerIndex); _triangles.Add(facing ? b : a); _triangles.Add(facing ? a : b);
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                // Past 65000 vertices, 16-bit indices could no longer reach every vertex, so
                // 32-bit indices are used.
                mesh.indexFormat = _vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}

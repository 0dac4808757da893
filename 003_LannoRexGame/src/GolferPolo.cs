using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// A polo collar, built onto the shirt the model ships with. It has a band
    /// standing round the throat, a fall turned down from it onto the shirt, a
    /// strip of tipping on the fall, and a placket with buttons down the front.
    ///
    /// It is built ONTO the shirt rather than placed over it, because cloth
    /// bends: the collar follows the neckline measured off the mesh and sits a
    /// few millimetres outside the fabric. On a model with no shirt to stand on
    /// it is not worn.
    ///
    /// Everything on it is authored in the rest pose and skinned to the shirt's
    /// own bones, so it moves with the body.
    /// </summary>
    public static class GolferPolo
    {
        /// <summary>How many sectors the neck is measured in.</summary>
        public const int Sectors = 36;

        /// <summary>
        /// How finely the collar runs round the neck. Between two fixed rings the
        /// tipping is a straight chord and reads as a polygon once the camera
        /// is near.
        /// </summary>
        private const int Around = 72;

        /// <summary>Rows across the collar's fall, from the top of the band down
        /// onto the shirt.</summary>
        private const int FallRows = 7;

        /// <summary>Rows up the collar's standing band.</summary>
        private const int StandRows = 5;

        /// <summary>Degrees either side of straight ahead that the collar leaves
        /// open at the front.</summary>
        private const float FrontGap = 8f;

        /// <summary>Degrees past the opening over which the collar's points fade
        /// into the plain band.</summary>
        private const float PointSpan = 28f;

        /// <summary>
        /// Gap kept between the fall and the shirt beneath it, in metres.
        /// </summary>
        private const float OffShirt = 0.0035f;
        /// <summary>
        /// The placket is twice this wide, 25 mm.
        /// </summary>
        private const float PlacketHalfWidth = 0.0125f;

        /// <summary>How far down the shirt's front the placket runs, in
        /// metres.</summary>
        private const float PlacketLength = 0.115f;
        private const float PlacketRaise = 0.0008f;
        /// <summary>
        /// In metres, 9.2 mm across.
        /// </summary>
        private const float ButtonRadius = 0.0046f;

        /// <summary>
        /// Where across the fall the tipping starts, as a fraction of its rows.
        /// </summary>
        private const float TippingFrom = 0.66f;

        /// <summary>
        /// Where across the fall the tipping ends, as a fraction of its rows.
        /// </summary>
        private const float TippingTo = 0.86f;

        /// <summary>How far off the fall the tipping stands.</summary>
        private const float TippingOff = 0.0007f;

        private static Material s_buttons;
        private static Material s_tipping;

        /// <summary>
        /// How far above the neck a vertex may lie and still count toward
        /// picking out the shirt's submesh.
        /// </summary>
        private const float CollarReach = 0.020f;

        /// <summary>
        /// Put a polo collar on the golfer if the chosen top has one. Returns the
        /// collar's object, or null when there is nothing to put it on.
        /// </summary>
        public static GameObject Wear(Animator body, GolferWardrobe wardrobe, GolferOutfit outfit)
        {
            // GetBoneTransform needs a humanoid avatar to measure the neck.
            if (body == null || wardrobe == null || outfit == null || !body.isHuman ||
                body.avatar == null) return null;
            // Only a top marked as having a collar gets one.
            GolferWardrobe.Item top = GolferWardrobe.Pick(wardrobe.tops, outfit.top, outfit.body == "female");
            if (top == null || !top.collar) return null;

            GameObject worn = new GameObject("Polo collar") { layer = body.gameObject.layer };
            // false keeps the identity local transform rather than holding the world position.
            worn.transform.SetParent(body.transform, false);
            SkinnedMeshRenderer fabric = worn.AddComponent<SkinnedMeshRenderer>();
            fabric.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fabric.quality = SkinQuality.Bone4;
            GolferPoloFabric drape = worn.AddComponent<GolferPoloFabric>();
            drape.body = body;

            // Through the same routine a later refit runs.
            if (!Fit(drape)) { Release(worn); return null; }
            return worn;
        }

        /// <summary>
        /// Build the collar onto the shirt of `fabric.body`, replacing any
        /// earlier collar mesh. False, with the renderer switched off, when
        /// there is no shirt to fit it to.
        /// </summary>
        internal static bool Fit(GolferPoloFabric fabric)
        {
            var worn = fabric.GetComponent<SkinnedMeshRenderer>();
            SkinnedMeshRenderer skin = fabric.body != null ? BodyRenderer(fabric.body) : null;
            Shirt shirt = skin != null ? Shirt.Measure(skin, fabric.body) : null;

            // The mesh is rebuilt on every fit, so the old one is freed first.
            if (worn.sharedMesh != null) Release(worn.sharedMesh);
            worn.sharedMesh = null;
            fabric.shirt = skin;
            // The shirt and its mesh are recorded even on failure.
            fabric.source = skin != null ? skin.sharedMesh : null;
            if (shirt == null) { worn.enabled = false; return false; }

            Mesh mesh = Build(shirt);
            // The collar's vertices are in the shirt mesh's space and use the shirt's bones, so
            // its bind poses are the same.
            mesh.bindposes = skin.sharedMesh.bindposes;
            // Left at identity so the collar's rest pose lines up with the shirt's.
            worn.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            worn.bones = skin.bones;
            worn.rootBone = skin.rootBone;
            worn.sharedMesh = mesh;

            // The collar is made from the shirt's own material; the buttons and
            // the tipping get their own.
            worn.sharedMaterials = new[]
            {
                skin.sharedMaterials[shirt.Submesh],
                Buttons(),
                Tipping(),
            };
            // The shirt's bounds are reused, since the collar sits inside them.
            worn.localBounds = skin.localBounds;
            // The collar shows only when the shirt does.
            worn.enabled = skin.enabled;
            fabric.submesh = shirt.Submesh;
            return true;
        }

        /// <summary>Pull the polo collar off and free its mesh, or do nothing
        /// at all.</summary>
        public static void TakeOff(GameObject polo)
        {
            if (polo == null) return;
            var renderer = polo.GetComponent<SkinnedMeshRenderer>();
            if (renderer != null && renderer.sharedMesh != null) Release(renderer.sharedMesh);
            Release(polo);
        }

        private static void Release(Object thing)
        {
            // Destroy is only allowed in play mode, so the editor uses DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(thing); else Object.DestroyImmediate(thing);
        }

        /// <summary>
        /// The renderer to borrow the cloth from: the readable skinned renderer
        /// with the most vertices that is not a collar from an earlier fit.
        /// </summary>
        internal static SkinnedMeshRenderer BodyRenderer(Animator body)
        {
            SkinnedMeshRenderer best = null;
            foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = skin.sharedMesh;
                // The mesh's vertices are read later, so unreadable meshes are passed over.
                if (mesh == null || !mesh.isReadable) continue;
                // Skips a collar from an earlier fit, so the collar is never fitted to itself.
                if (skin.GetComponent<GolferPoloFabric>() != null) continue;
                if (best == null || mesh.vertexCount > best.sharedMesh.vertexCount) best = skin;
            }
            return best;
        }

        private static Material Buttons()
        {
            // Made once and shared by every collar. HideAndDontSave keeps it out of saved scenes
            // and from being unloaded.
            if (s_buttons != null) return s_buttons;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            // Without the URP Lit shader this returns null, and that slot gets no material.
            if (shader == null) return null;
            s_buttons = new Material(shader) { name = "Polo buttons", hideFlags = HideFlags.HideAndDontSave };
            s_buttons.SetColor("_BaseColor", new Color(0.93f, 0.92f, 0.88f));
            s_buttons.SetFloat("_Smoothness", 0.72f);
            return s_buttons;
        }

        /// <summary>
        /// A matte off-white for the tipping.
        /// </summary>
        private static Material Tipping()
        {
            if (s_tipping != null) return s_tipping;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) return null;
            s_tipping = new Material(shader) { name = "Polo tipping", hideFlags = HideFlags.HideAndDontSave };
            s_tipping.SetColor("_BaseColor", new Color(0.93f, 0.93f, 0.91f));
            s_tipping.SetFloat("_Smoothness", 0.08f);
            return s_tipping;
        }
        /// <summary>
        /// The submesh that is the shirt itself: of those that are not skin,
        /// hair, eyes, mouth or lashes, the one with the most vertices close
        /// round the neck and not far above it; -1 if none has at least 30.
        /// </summary>
        public static int ShirtSubmesh(Mesh mesh, Material[] materials, Vector3[] vertices, Vector3 neck, Vector3 up)
        {
            int best = -1;
            int won = 0;
            for (int g = 0; g < mesh.subMeshCount && g < materials.Length; g++)
            {
                // A match anywhere in the material's or shader's name rules the submesh out,
                // whatever its case.
                if (materials[g] == null || Named(materials[g], "skin") || Named(materials[g], "hair") ||
                    Named(materials[g], "eye") || Named(materials[g], "mouth") || Named(materials[g], "lash"))
                    continue;
                if (mesh.GetTopology(g) != MeshTopology.Triangles) continue;
                var near = 0;
                foreach (int i in mesh.GetIndices(g))
                {
                    Vector3 p = vertices[i] - neck;
                    // Counts indices, not distinct vertices. That means within 15 cm of the neck
                    // and no more than 2 cm above it.
                    if (p.sqrMagnitude < 0.15f * 0.15f && Vector3.Dot(p, up) < CollarReach) near++;
                }
                if (near > won) { won = near; best = g; }
            }
            // Fewer than 30 such indices means no submesh is taken as the shirt.
            return won < 30 ? -1 : best;
        }
        /// <summary>
        /// Whether the material's name or its shader's name contains the word.
        /// </summary>
        private static bool Named(Material material, string what) =>
            material.name.IndexOf(what, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            (material.shader != null && material.shader.name.IndexOf(what, System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// The sector a bearing falls in, with sector 0 starting straight behind.
        /// </summary>
        public static int SectorOf(float degrees) =>
            Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(degrees + 180f, 360f) / (360f / Sectors)), 0, 35);

        /// <summary>
        /// What a quantity that is known only in sectors is at a bearing,
        /// blended smoothly between the two nearest sectors' centres.
        /// </summary>
        public static float At(float[] sectors, float degrees)
        {
            // Sector s covers bearings from s×10 to (s+1)×10 degrees measured from behind, and the
            // -0.5 shifts to sector centres. At bearing 0 (straight ahead), along = 18 − 0.5 =
            // 17.5, so sectors 17 and 18 are blended half and half.
            float along = Mathf.Repeat(degrees + 180f, 360f) / (360f / sectors.Length) - 0.5f;
            int from = Mathf.FloorToInt(along);
            float t = along - from;
            // `from` is -1 just past the back centre line, and the double modulo wraps it to the
            // last sector.
            int a = ((from % sectors.Length) + sectors.Length) % sectors.Length;
            int b = (a + 1) % sectors.Length;
            // Smoothstep on t, so the value's slope is zero at each sector centre and the blend
            // shows no kinks.
            return Mathf.Lerp(sectors[a], sectors[b], t * t * (3f - 2f * t));
        }

        /// <summary>Fill the sectors nothing fell in from their neighbours.
        /// False if none had anything at all.</summary>
        public static bool Fill(float[] values, bool[] have)
        {
            int n = values.Length;
            int kept = 0;
            // Counts the measured sectors. With none, the searches below would never end, so the
            // method returns false first.
            for (int i = 0; i < n; i++) kept += have[i] ? 1 : 0;
            if (kept == 0) return false;
            for (int i = 0; i < n; i++)
            {
                if (have[i]) continue;
                // Walks the ring both ways to the nearest measured sectors, wrapping past either
                // end. This ends because at least one sector is known.
                int back = 1, fore = 1;
                while (!have[((i - back) % n + n) % n]) back++;
                while (!have[(i + fore) % n]) fore++;
                // Linear in ring distance. A single gap has back = 1 and fore = 1, so it gets the
                // mean of its two neighbours.
                values[i] = Mathf.Lerp(values[((i - back) % n + n) % n], values[(i + fore) % n],
                    (float)back / (back + fore));
            }
            return true;
        }

        /// <summary>
        /// One pass of a 1-2-1 blur round the ring. Reading from a copy means each sector blends
        /// its neighbours' old values, not values already smoothed in this pass.
        /// </summary>
        private static void Smooth(float[] values)
        {
            int n = values.Length;
            var copy = (float[])values.Clone();
            for (int s = 0; s < n; s++)
                values[s] = 0.25f * copy[(s - 1 + n) % n] + 0.5f * copy[s] + 0.25f * copy[(s + 1) % n];
        }

        /// <summary>
        /// Three vertices' influences combined by their weights, kept to the
        /// four strongest the renderer reads.
        /// </summary>
        public static BoneWeight Blend(BoneWeight a, float wa, BoneWeight b, float wb, BoneWeight c, float wc)
        {
            // Sums each bone's influence over the three vertices, so a bone shared by them adds up
            // instead of taking several slots.
            var total = new Dictionary<int, float>();
            // Zero and negative weights are dropped, so unused slots of a BoneWeight add nothing.
            void Add(int bone, float weight) { if (weight > 0) total[bone] = total.TryGetValue(bone, out float v) ? v + weight : weight; }
            foreach (var (influence, weight) in new[] { (a, wa), (b, wb), (c, wc) })
            {
                Add(influence.boneIndex0, influence.weight0 * weight);
                Add(influence.boneIndex1, influence.weight1 * weight);
                Add(influence.boneIndex2, influence.weight2 * weight);
                Add(influence.boneIndex3, influence.weight3 * weight);
            }
            var ranked = new List<KeyValuePair<int, float>>(total);
            ranked.Sort((x, y) => y.Value.CompareTo(x.Value));
            float sum = 0;
            // Only the four strongest count toward the sum, so the kept weights are renormalised
            // to total 1. For example, 0.5, 0.3, 0.1, 0.05 and a dropped 0.05 become 0.5/0.95 and
            // so on.
            for (int i = 0; i < ranked.Count && i < 4; i++) sum += ranked[i].Value;
            var result = new BoneWeight();
            // With no positive influence at all, every bone index and weight comes back zero.
            if (sum <= 0) return result;
            if (ranked.Count > 0) { result.boneIndex0 = ranked[0].Key; result.weight0 = ranked[0].Value / sum; }
            if (ranked.Count > 1) { result.boneIndex1 = ranked[1].Key; result.weight1 = ranked[1].Value / sum; }
            if (ranked.Count > 2) { result.boneIndex2 = ranked[2].Key; result.weight2 = ranked[2].Value / sum; }
            if (ranked.Count > 3) { result.boneIndex3 = ranked[3].Key; result.weight3 = ranked[3].Value / sum; }
            return result;
        }

        /// <summary>A set of the mesh's triangles held in a hash grid, for
        /// finding the nearest point on them together with its normal, UV and
        /// bone weights.</summary>
        private sealed class Surface
        {
            /// <summary>
            /// Cell size in metres. A query searches outward through these cells.
            /// </summary>
            private const float GridCell = 0.030f;

            private readonly Vector3[] _vertices;
            private readonly Vector3[] _normals;
            private readonly Vector2[] _uvs;
            private readonly BoneWeight[] _weights;
            private readonly List<int> _triangles = new List<int>();
            private readonly Dictionary<Vector3Int, List<int>> _grid =
                new Dictionary<Vector3Int, List<int>>();
            private readonly HashSet<int> _tried = new HashSet<int>();

            public Surface(Vector3[] vertices, Vector3[] normals, Vector2[] uvs, BoneWeight[] weights)
            {
                _vertices = vertices; _normals = normals; _uvs = uvs; _weights = weights;
            }

            public int Count => _triangles.Count / 3;

            /// <summary>
            /// The triangle is entered in every grid cell its bounding box overlaps, so a query
            /// near any part of it can find it.
            /// </summary>
            public void Add(int a, int b, int c)
            {
                // `face` is the triangle's first index in _triangles, a multiple of 3, not its
                // triangle number.
                int face = _triangles.Count;
                _triangles.Add(a); _triangles.Add(b); _triangles.Add(c);
                Vector3 pa = _vertices[a], pb = _vertices[b], pc = _vertices[c];
                var low = Cell(Vector3.Min(pa, Vector3.Min(pb, pc)));
                var high = Cell(Vector3.Max(pa, Vector3.Max(pb, pc)));
                for (int x = low.x; x <= high.x; x++)
                    for (int y = low.y; y <= high.y; y++)
                        for (int z = low.z; z <= high.z; z++)
                        {
                            var key = new Vector3Int(x, y, z);
                            if (!_grid.TryGetValue(key, out var into)) _grid.Add(key, into = new List<int>());
                            into.Add(face);
                        }
            }

            /// <summary>
            /// Floor keeps negative coordinates in the right cell.
            /// </summary>
            private static Vector3Int Cell(Vector3 p) => new Vector3Int(
                Mathf.FloorToInt(p.x / GridCell), Mathf.FloorToInt(p.y / GridCell), Mathf.FloorToInt(p.z / GridCell));

            /// <summary>The nearest point on the surface, with its unit outward.
            /// Cells are searched in shells outward until nothing further out can
            /// be nearer than what was found, up to six cells away.</summary>
            public (Vector3 point, Vector3 normal, Vector2 uv, BoneWeight weight, bool found) Nearest(Vector3 p)
            {
                float bestSq = float.MaxValue;
                int face = -1;
                Vector3 point = p;
                Vector3 weighting = new Vector3(1, 0, 0);
                Vector3Int origin = Cell(p);
                _tried.Clear();
                // Gives up after six shells, about 0.18 m either way. Past that the result comes
                // back with found false.
                for (int radius = 0; radius <= 6; radius++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                        for (int dy = -radius; dy <= radius; dy++)
                            for (int dz = -radius; dz <= radius; dz++)
                            {
                                if (Mathf.Max(Mathf.Abs(dx), Mathf.Max(Mathf.Abs(dy), Mathf.Abs(dz))) != radius) continue;
                                if (!_grid.TryGetValue(new Vector3Int(origin.x + dx, origin.y + dy, origin.z + dz),
                                        out var into)) continue;
                                foreach (int f in into)
                                {
                                    // A triangle is listed in every cell its box touches, so it
                                    // can turn up again in another cell or shell. This keeps each
                                    // triangle tested only once per query.
                                    if (!_tried.Add(f)) continue;
                                    var c = GolferPolo.ClosestPointOnTriangle(
                                        p, _vertices[_triangles[f]], _vertices[_triangles[f + 1]],
                                        _vertices[_triangles[f + 2]], out Vector3 w);
                                    float sq = (c - p).sqrMagnitude;
                                    if (sq >= bestSq) continue;
                                    bestSq = sq;
                                    face = f;
                                    point = c;
                                    weighting = w;
                                }
                            }
                    // Stop once the best hit is no farther than radius × GridCell. The query point
                    // lies inside the origin cell, so anything in a later shell is at least that
                    // far away and cannot be nearer. For example, after shell 2 a hit within 0.06
                    // m is final.
                    if (face >= 0 && Mathf.Sqrt(bestSq) <= radius * GridCell) break;
                }

                // With nothing found, the point itself comes back with an upward normal, zero UV
                // and empty weights. Callers that ignore `found` get those values.
                if (face < 0) return (p, Vector3.up, Vector2.zero, default(BoneWeight), false);
                {
                    int a = _triangles[face], b = _triangles[face + 1], c = _triangles[face + 2];
                    // Normal, UV and weights are blended with the barycentric weights of the
                    // closest point, so they vary smoothly across a triangle.
                    Vector3 normal = (_normals[a] * weighting.x + _normals[b] * weighting.y +
                                      _normals[c] * weighting.z).normalized;
                    Vector2 uv = _uvs[a] * weighting.x + _uvs[b] * weighting.y + _uvs[c] * weighting.z;
                    var weight = Blend(_weights[a], weighting.x, _weights[b], weighting.y, _weights[c], weighting.z);
                    return (point, normal, uv, weight, true);
                }
            }

            /// <summary>Push a point out along the surface's normal until it
            /// stands at least `clear` off it. A point with no surface near it
            /// stays where it is.</summary>
            public Vector3 Clear(Vector3 p, float clear)
            {
                // Pushes outward only. A point already `clear` or more outside stays put, and one
                // inside is moved out to exactly `clear`.
                var (point, normal, _, _, found) = Nearest(p);
                if (!found) return p;
                float signed = Vector3.Dot(p - point, normal);
                return signed < clear ? p + normal * (clear - signed) : p;
            }
        }

        /// <summary>
        /// The shirt measured round the neck in the rest pose: a frame at the
        /// neck bone (O, with U up the neck, F forward and R to the side), the
        /// shirt's and the skin's surfaces near it, and per sector the height
        /// and radius of the shirt's neckline and the radius of the neck above.
        /// </summary>
        private sealed class Shirt
        {
            public Vector3 O, U, F, R;
            public Surface Cloth, Skin;
            /// <summary>
            /// How high the shirt's neckline reaches, per sector, along U.
            /// </summary>
            public readonly float[] Height = new float[Sectors];
            /// <summary>How far out from the neck the shirt's neckline is, per
            /// sector.</summary>
            public readonly float[] Radius = new float[Sectors];
            /// <summary>How far out from the neck bone the neck's skin is, a
            /// little above the neckline, per sector.</summary>
            public readonly float[] Neck = new float[Sectors];
            public int Submesh;
            public Vector2 FabricUv;
            public Vector2 FabricRight;
            public Vector2 FabricUp;

            public static Shirt Measure(SkinnedMeshRenderer skin, Animator body)
            {
                var shirt = skin.sharedMesh;
                var materials = skin.sharedMaterials;
                var binds = shirt.bindposes;
                Vector3? Bind(HumanBodyBones bone)
                {
                    // The bone's position in the shirt's bones, or nothing when that humanoid bone
                    // is not among them.
                    int boneIndex = System.Array.IndexOf(skin.bones, body.GetBoneTransform(bone));
                    return boneIndex < 0 || boneIndex >= binds.Length
                        ? default(Vector3?)
                        : (Vector3)binds[boneIndex].inverse.GetColumn(3);
                }
                // The frame stands at the neck bone, points up toward the head,
                // and faces where the eyes are.
                var neck = Bind(HumanBodyBones.Neck);
                var head = Bind(HumanBodyBones.Head);
                var leftEye = Bind(HumanBodyBones.LeftEye);
                var rightEye = Bind(HumanBodyBones.RightEye);
                if (neck == null || head == null || leftEye == null || rightEye == null) return null;

                var shirtFit = new Shirt { O = neck.Value };
                shirtFit.U = (head.Value - neck.Value).normalized;
                var across = 0.5f * (leftEye.Value + rightEye.Value) - head.Value;
                // Forward is the direction from the head toward the eyes, flattened across the
                // neck.
                shirtFit.F = Vector3.ProjectOnPlane(across, shirtFit.U).normalized;
                shirtFit.R = Vector3.Cross(shirtFit.U, shirtFit.F);
                // With the eyes straight up the neck from the head, forward has no length and no
                // frame can be made.
                if (shirtFit.F.sqrMagnitude < 0.5f) return null;

                Vector3[] vertices = shirt.vertices, normals = shirt.normals;
                Vector2[] uvs = shirt.uv;
                BoneWeight[] weights = shirt.boneWeights;
                if (normals.Length != vertices.Length || uvs.Length != vertices.Length ||
                    weights.Length != vertices.Length) return null;
                shirtFit.Cloth = new Surface(vertices, normals, uvs, weights);
                // The same vertex arrays back both surfaces. Only the triangles added to each
                // differ.
                shirtFit.Skin = new Surface(vertices, normals, uvs, weights);

                int shirtSub = ShirtSubmesh(shirt, materials, vertices, shirtFit.O, shirtFit.U);
                if (shirtSub < 0) return null;

                shirtFit.Submesh = shirtSub;
                var tris = shirt.GetTriangles(shirtSub);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 mid = (vertices[tris[t]] + vertices[tris[t + 1]] + vertices[tris[t + 2]]) / 3f;
                    // Only shirt triangles within 26 cm of the neck bone are searched, so queries
                    // stay local and cheap.
                    if ((mid - shirtFit.O).sqrMagnitude < 0.26f * 0.26f)
                        shirtFit.Cloth.Add(tris[t], tris[t + 1], tris[t + 2]);
                }
                // The skin near the neck, which the collar is kept clear of.
                for (int g = 0; g < shirt.subMeshCount && g < materials.Length; g++)
                {
                    if (materials[g] == null || !Named(materials[g], "skin")) continue;
                    if (shirt.GetTopology(g) != MeshTopology.Triangles) continue;
                    var skinTris = shirt.GetIndices(g);
                    for (int t = 0; t + 2 < skinTris.Length; t += 3)
                    {
                        Vector3 mid = (vertices[skinTris[t]] + vertices[skinTris[t + 1]] + vertices[skinTris[t + 2]]) / 3f;
                        if ((mid - shirtFit.O).sqrMagnitude < 0.20f * 0.20f)
                            shirtFit.Skin.Add(skinTris[t], skinTris[t + 1], skinTris[t + 2]);
                    }
                }
                var byHeight = new List<(float along, float radius)>[Sectors];
                for (int i = 0; i < Sectors; i++) byHeight[i] =
                    new List<(float along, float radius)>();
                // Each vertex is counted once, however many triangles share it.
                foreach (int v in new HashSet<int>(tris))
                {
                    var (along, side, degrees) = shirtFit.Polar(vertices[v]);
                    // Only the shirt close round the neck counts toward its neckline.
                    if (side > 0.16f || along < -0.16f || along > 0.1f) continue;
                    byHeight[GolferPolo.SectorOf(degrees)].Add((along, side));
                }
                var measured = new bool[Sectors];
                for (int s = 0; s < Sectors; s++)
                {
                    if (byHeight[s].Count == 0) continue;
                    // The few highest of a sector, not the single one, so that a
                    // lone stray vertex does not lift the collar.
                    byHeight[s].Sort((x, y) => y.along.CompareTo(x.along));
                    // The mean of up to three highest vertices, so a sector with one or two
                    // vertices still counts.
                    int n = Mathf.Min(3, byHeight[s].Count);
                    float high = 0f, wide = 0f;
                    for (int i = 0; i < n; i++) { high += byHeight[s][i].along; wide += byHeight[s][i].radius; }
                    shirtFit.Height[s] = high / n; shirtFit.Radius[s] = wide / n; measured[s] = true;
                }
                if (!GolferPolo.Fill(shirtFit.Height, measured) || !GolferPolo.Fill(shirtFit.Radius, measured)) return null;
                // Three passes of the ring blur, done after gaps are filled so the blur sees no
                // empty sectors.
                for (int i = 0; i < 3; i++) { GolferPolo.Smooth(shirtFit.Height); GolferPolo.Smooth(shirtFit.Radius); }

                var neckOf = new bool[Sectors];
                for (int g = 0; g < shirt.subMeshCount && g < materials.Length; g++)
                {
                    if (materials[g] == null || !Named(materials[g], "skin")) continue;
                    foreach (int v in shirt.GetIndices(g))
                    {
                        var (o, inside, degrees) = shirtFit.Polar(vertices[v]);
                        int at = GolferPolo.SectorOf(degrees);
                        // Skin a little above the neckline and close to the neck.
                        if (inside > 0.13f) continue;
                        // Skin within 12 mm of a height 3 cm above the neckline, and no more than
                        // 13 cm out.
                        if (Mathf.Abs(o - (shirtFit.Height[at] + 0.03f)) > 0.012f) continue;
                        // The widest of the ring in each sector.
                        if (!neckOf[at] || inside > shirtFit.Neck[at])
                        {
                            shirtFit.Neck[at] = inside;
                            neckOf[at] = true;
                        }
                    }
                }
                if (!GolferPolo.Fill(shirtFit.Neck, neckOf))
                    for (int s = 0; s < Sectors; s++) shirtFit.Neck[s] = shirtFit.Radius[s] - 0.012f;
                for (int i = 0; i < 3; i++) GolferPolo.Smooth(shirtFit.Neck);

                // A patch of the shirt's front below the neckline, whose UVs the
                // collar's cloth is drawn from.
                float am = GolferPolo.At(shirtFit.Height, 0), fm = GolferPolo.At(shirtFit.Radius, 0);
                // 10 cm below the front of the neckline and 5 cm out from it, where the shirt
                // shows plain cloth.
                Vector3 panel = shirtFit.O + shirtFit.U * (am - 0.1f) + shirtFit.F * (fm + 0.05f);
                Vector2 here = shirtFit.Cloth.Nearest(panel).uv;
                shirtFit.FabricUv = here;
                // UV change per metre to the side, from a 15 mm step.
                shirtFit.FabricRight = (shirtFit.Cloth.Nearest(panel + shirtFit.R * 0.015f).uv - here) / 0.015f;
                shirtFit.FabricUp = (shirtFit.Cloth.Nearest(panel + shirtFit.U * 0.015f).uv - here) / 0.015f;
                return shirtFit;
            }

            public (float along, float side, float degrees) Polar(Vector3 p)
            {
                Vector3 o = p - O;
                float along = Vector3.Dot(o, U);
                Vector3 across = o - U * along;
                // Bearing 0 is straight ahead (F), +90 is toward R, and ±180 is straight behind.
                return (along, across.magnitude, Mathf.Atan2(Vector3.Dot(across, R), Vector3.Dot(across, F)) * Mathf.Rad2Deg);
            }

            public Vector2 Fabric(Vector2 metres)
            {
                // The cloth's UVs round that patch of shirt front, folded back
                // and forth so that any distance reads part of the same patch.
                float Fold(float a) => Mathf.PingPong(a + 0.015f, 0.03f) - 0.015f;
                return FabricUv + FabricRight * Fold(metres.x) + FabricUp * Fold(metres.y);
            }

            public Vector3 Direction(float degrees)
            {
                float rad = degrees * Mathf.Deg2Rad;
                // Takes the same bearing Polar returns: 0 gives F and 90 gives R.
                return F * Mathf.Cos(rad) + R * Mathf.Sin(rad);
            }
        }

        /// <summary>
        /// The collar mesh being built: its vertices, and the triangles of its
        /// three submeshes — cloth, buttons and tipping.
        /// </summary>
        private sealed class Builder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<BoneWeight> Weights = new List<BoneWeight>();
            public readonly List<int> Cloth = new List<int>();
            public readonly List<int> Pearl = new List<int>();
            public readonly List<int> Knit = new List<int>();

            public int Add(Vector3 at, Vector2 uv, BoneWeight weight)
            {
                Vertices.Add(at); Uvs.Add(uv); Weights.Add(weight);
                return Vertices.Count - 1;
            }

            /// <summary>A grid of rows as a two-sided sheet, one side wound to
            /// face along `outward` and the other against it.</summary>
            public void Sheet(Vector3[][] rows, Vector2[][] uvs, BoneWeight[][] weights,
                System.Func<Vector3, Vector3> outward, List<int> into)
            {
                // Each side of the sheet gets its own copy of every vertex. Shared vertices would
                // average the two sides' opposing normals to nothing when normals are
                // recalculated.
                for (int flat = 0; flat < 2; flat++)
                {
                    var index = new int[rows.Length][];
                    for (int r = 0; r < rows.Length; r++)
                    {
                        index[r] = new int[rows[r].Length];
                        for (int c = 0; c < rows[r].Length; c++)
                            index[r][c] = Add(rows[r][c], uvs[r][c], weights[r][c]);
                    }
                    for (int r = 0; r + 1 < rows.Length; r++)
                        for (int c = 0; c + 1 < rows[r].Length; c++)
                        {
                            int p00 = index[r][c], p01 = index[r][c + 1], p10 = index[r + 1][c], p11 = index[r + 1][c + 1];
                            var centre = 0.25f * (rows[r][c] + rows[r][c + 1] + rows[r + 1][c] + rows[r + 1][c + 1]);
                            // Whether this cell's natural winding already faces along `outward`.
                            // On pass 0 it is kept that way, and on pass 1 it is reversed, so the
                            // two copies face opposite ways.
                            bool faces = Vector3.Dot(Vector3.Cross(rows[r][c + 1] - rows[r][c],
                                rows[r + 1][c] - rows[r][c]), outward(centre)) >= 0;
                            if (faces == (flat == 0))
                            { into.Add(p00); into.Add(p01); into.Add(p10); into.Add(p01); into.Add(p11); into.Add(p10); }
                            else
                            { into.Add(p00); into.Add(p10); into.Add(p01); into.Add(p01); into.Add(p10); into.Add(p11); }
                        }
                }
            }
        }

        private static readonly float[] ButtonsDown = { 0.024f, 0.056f };

        private static Mesh Build(Shirt shirt)
        {
            var b = new Builder();
            Collar(shirt, b);
            Placket(shirt, b);

            var mesh = new Mesh { name = "Polo collar" };
            mesh.SetVertices(b.Vertices);
            mesh.SetUVs(0, b.Uvs);
            mesh.boneWeights = b.Weights.ToArray();
            // Submesh 0 is cloth, 1 is buttons and 2 is tipping, matching the materials Fit sets.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(b.Cloth, 0);
            mesh.SetTriangles(b.Pearl, 1);
            mesh.SetTriangles(b.Knit, 2);

            // Normals come after all triangles exist. The two sides of each sheet have separate
            // vertices, so they keep opposite normals.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The collar: a band that stands up round the throat from one
        /// side of the front opening to the other, a fall turned down from its
        /// top onto the shirt, the band's two ends closed, and a strip of
        /// tipping across the fall.</summary>
        private static void Collar(Shirt shirt, Builder builder)
        {
            const int lateral = Around + 1;
            var band = new Vector3[StandRows][];
            for (int r = 0; r < StandRows; r++) band[r] = new Vector3[lateral];
            var wrap = new Vector3[FallRows][];
            for (int r = 0; r < FallRows; r++) wrap[r] = new Vector3[lateral];

            // Height of the band's top behind the neck: 3 cm above the neckline there.
            float chest = GolferPolo.At(shirt.Height, 180) + 0.03f;
            // Round the neck, the band rises from the shirt's neckline to just
            // outside the neck's skin; the fall turns down from its top onto the
            // shirt below.
            for (int k = 0; k < lateral; k++)
            {
                // The collar runs from FrontGap round the back to −FrontGap. k = 0 gives 8°, k =
                // 36 gives −180° (straight behind) and k = Around gives −8°, leaving 16° open at
                // the front.
                float across = (360f - 2f * FrontGap) * k / Around;
                float degrees = Mathf.Repeat(FrontGap + across + 180f, 360f) - 180f;
                Vector3 direction = shirt.Direction(degrees);
                float neck = GolferPolo.At(shirt.Height, degrees), width = GolferPolo.At(shirt.Radius, degrees);
                float wide = GolferPolo.At(shirt.Neck, degrees);
                // 1 straight ahead, falling to 0 at 90° either side and staying 0 behind.
                float width2 = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(degrees) / 90f);
                // 1 at the edge of the opening, fading to 0 by FrontGap + PointSpan = 36°. This is
                // what lengthens the fall into points.
                float tip = Mathf.SmoothStep(0f, 1f, 1f - (Mathf.Abs(degrees) - FrontGap) / PointSpan);
                // The band's top follows the height behind the neck, lowered by up to 28 mm at the
                // front. It never comes within 12 mm of the neckline.
                float behind = Mathf.Max(chest - 0.028f * width2 * Mathf.Sqrt(width2), neck + 0.012f);
                float goesOut = wide + 0.008f;
                // The band's foot starts a few millimetres below and inside the neckline, so no
                // gap shows between collar and shirt.
                Vector3 down = shirt.O + shirt.U * (neck - 0.003f) + direction * (width - 0.004f);
                Vector3 up = shirt.O + shirt.U * behind + direction * goesOut;
                // Keeps the band's top at least 3 mm off the neck's skin.
                up = shirt.Skin.Clear(up, 0.003f);

                for (int r = 0; r < StandRows; r++) band[r][k] = Vector3.Lerp(down, up, r / (float)(StandRows - 1));

                // The fall starts just outside the band's top and curves down
                // onto the shirt, reaching further toward the points.
                var inside = up + direction * 0.003f + shirt.U * 0.0015f;
                float through = 0.034f + 0.010f * tip, forward = 0.036f + 0.018f * tip;
                float sideways = Mathf.Sign(degrees);
                var suit = shirt.O + shirt.U * (behind - forward) + direction * (goesOut + through)
                         + shirt.R * (sideways * 0.006f * tip);
                var (rested, faceDown, _, _, stood) = shirt.Cloth.Nearest(suit);
                var tucked = rested + faceDown * OffShirt;
                var hem = inside + direction * (0.30f * through) + shirt.U * 0.002f;
                for (int r = 0; r < FallRows; r++)
                {
                    float gone = r / (FallRows - 1f);
                    // A quadratic Bézier from the top of the band, through `hem` as its control
                    // point, to the point tucked onto the shirt. Row 0 is exactly `inside` and the
                    // last row is exactly `tucked`.
                    wrap[r][k] = (1 - gone) * (1 - gone) * inside + 2 * (1 - gone) * gone * hem + gone * gone * tucked;
                }
            }

            // Smoothed along the ring with the end columns kept, so the edges at the front opening
            // do not move.
            SmoothRows(band, 3);
            SmoothRows(wrap, 3);
            for (int s = 0; s < lateral; s++)
            {
                // Row 0 is left out so the band's foot stays on the neckline. The other rows are
                // kept off the neck's skin again, since smoothing may have moved them.
                for (int r = 1; r < StandRows; r++) band[r][s] = shirt.Skin.Clear(band[r][s], 0.003f);
                for (int r = 0; r < FallRows; r++)
                {
                    wrap[r][s] = shirt.Skin.Clear(wrap[r][s], 0.006f);
                    // Only the lower rows of the fall are held off the shirt. The upper ones sit
                    // near the band, where the shirt would push them out of shape.
                    if (r >= 3) wrap[r][s] = shirt.Cloth.Clear(wrap[r][s], OffShirt);
                }
            }

            // Distance along the collar, from the fall's edge and the band's top
            // together, for laying the cloth's pattern along it.
            float along = 0;
            var arc = new float[lateral];
            for (int s = 1; s < lateral; s++)
                arc[s] = along += (wrap[FallRows - 1][s] - wrap[FallRows - 1][s - 1]).magnitude * 0.6f +
                         (band[StandRows - 1][s] - band[StandRows - 1][s - 1]).magnitude * 0.4f;

            Vector3 Outward(Vector3 p)
            {
                Vector3 onPoint = shirt.O + shirt.U * Vector3.Dot(p - shirt.O, shirt.U);
                // Away from the neck's axis and tilted upward, so faces on the top of the fold
                // count as outside.
                return (p - onPoint).normalized + shirt.U * 0.35f;
            }

            Paint(shirt, band, out var standUv, out var standWeight, (r, c) => new Vector2(arc[c], 0.03f * r / 4f));
            Paint(shirt, wrap, out var hemUv, out var hemWeight, (r, c) => new Vector2(arc[c], 0.03f + 0.035f * r / 6f));
            // The band's outward direction is flattened across the neck so it faces away from the
            // throat, whatever the band's slope.
            builder.Sheet(band, standUv, standWeight, p => Vector3.ProjectOnPlane(Outward(p), shirt.U), builder.Cloth);
            builder.Sheet(wrap, hemUv, hemWeight, Outward, builder.Cloth);

            // The ends at the front opening: the band's edge joined to the
            // fall's edge.
            foreach (int end in new[] { 0, lateral - 1 })
            {
                var hard = new Vector3[StandRows];
                var last = new Vector3[StandRows];
                for (int r = 0; r < StandRows; r++)
                {
                    float lift = r / 4f;
                    hard[r] = band[r][end];
                    // Runs the fall from its edge down to its start as the band rises. At r = 0, f
                    // = 6 and the point is row 6, the fall's edge. At r = 4, f = 0 and the point
                    // is row 0. So the end closes the band's foot to the fall's edge and the
                    // band's top to the fall's start.
                    float f = 6f * (1 - lift);
                    // The Min keeps i + 1 within the fall's rows when f is exactly 6.
                    int i = Mathf.Min(5, Mathf.FloorToInt(f));
                    last[r] = Vector3.Lerp(wrap[i][end], wrap[i + 1][end], f - i);
                }
                var profile = new[] { hard, last };
                Paint(shirt, profile, out var uv, out var weight, (r, k) => new Vector2(
                    arc[end] + 0.03f * k / 4f, 0.03f + 0.012f * r));
                // Each end faces out of the opening.
                var outward = shirt.R * (end == 0 ? -1 : 1);
                builder.Sheet(profile, uv, weight, _ => outward, builder.Cloth);
            }

            // The tipping: three rows laid across the fall between TippingFrom
            // and TippingTo, standing just off its outside.
            var tipping = new Vector3[3][];
            for (int t = 0; t < tipping.Length; t++)
            {
                tipping[t] = new Vector3[lateral];
                // Row positions across the fall: 0.66 × 6 = 3.96, 0.76 × 6 = 4.56 and 0.86 × 6 =
                // 5.16.
                float row = Mathf.Lerp(TippingFrom, TippingTo, (float)t / (tipping.Length - 1)) * (FallRows - 1);
                // Held to at most FallRows − 2 so below + 1 is still a row.
                int below = Mathf.Min(FallRows - 2, Mathf.FloorToInt(row));
                for (int s = 0; s < lateral; s++)
                {
                    Vector3 at = Vector3.Lerp(wrap[below][s], wrap[below + 1][s], row - below);
                    // The fall's own normal here, from the tangents along the row and across it.
                    // Neighbours are clamped at the two ends.
                    Vector3 off = Vector3.Cross(
                        wrap[below][Mathf.Min(lateral - 1, s + 1)] - wrap[below][Mathf.Max(0, s - 1)],
                        wrap[below + 1][s] - wrap[below][s]).normalized;
                    // The cross product's sign follows the winding of the rows, so it is flipped
                    // to point outward and the tipping stands outside the fall.
                    if (Vector3.Dot(off, Outward(at)) < 0f) off = -off;
                    tipping[t][s] = at + off * TippingOff;
                }
            }
            Paint(shirt, tipping, out var tipUv, out var tipWeight);
            builder.Sheet(tipping, tipUv, tipWeight, Outward, builder.Knit);
        }

        /// <summary>Smooth each row along its length, keeping its two ends.</summary>
        private static void SmoothRows(Vector3[][] rows, int passes)
        {
            foreach (var row in rows)
                for (int pass = 0; pass < passes; pass++)
                {
                    var last = (Vector3[])row.Clone();
                    for (int i = 1; i + 1 < row.Length; i++)
                        row[i] = 0.25f * last[i - 1] + 0.5f * last[i] + 0.25f * last[i + 1];
                }
        }

        /// <summary>The placket: a strip laid just off the shirt's front below
        /// the neckline, with its buttons down the middle.</summary>
        private static void Placket(Shirt shirt, Builder builder)
        {
            float rest = GolferPolo.At(shirt.Height, 0), front = GolferPolo.At(shirt.Radius, 0);
            var rows = new Vector3[13][];
            var facings = new Vector3[13][];
            for (int r = 0; r <= 12; r++)
            {
                rows[r] = new Vector3[3]; facings[r] = new Vector3[3];
                float below = PlacketLength * r / 12f;
                for (int k = 0; k < 3; k++)
                {
                    float across = Mathf.Lerp(-PlacketHalfWidth, PlacketHalfWidth, k / 2f);
                    // Starts 3 cm in front of the shirt below the neckline, so the nearest cloth
                    // point is the shirt's front and not the collar or the neck.
                    var start = shirt.O + shirt.U * (rest - 0.004f - below) + shirt.R * across + shirt.F * (front + 0.03f);
                    var (point, face, _, _, _) = shirt.Cloth.Nearest(start);
                    // Lifted 2.55 mm along the shirt's normal so the strip does not sink into the
                    // fabric.
                    rows[r][k] = point + face * 0.00255f;
                    facings[r][k] = face;
                }
            }
            var facing = shirt.F;
            Paint(shirt, rows, out var uvs, out var weights);
            builder.Sheet(rows, uvs, weights, _ => facing, builder.Cloth);

            foreach (float at in ButtonsDown)
            {
                // Button position in rows of the placket. 0.024 / 0.115 × 12 = 2.50 and 0.056 /
                // 0.115 × 12 = 5.84.
                float pace = at / PlacketLength * 12f;
                // Clamped to 11 so row + 1 stays within the 13 rows.
                int row = Mathf.Clamp(Mathf.FloorToInt(pace), 0, 11);
                float t = pace - row;
                Vector3 centre = Vector3.Lerp(rows[row][1], rows[row + 1][1], t);
                Vector3 face = Vector3.Lerp(facings[row][1], facings[row + 1][1], t).normalized;
                // Set a little off the strip so the button's underside is not hidden in it.
                Button(builder, shirt, centre + face * (0.0004f), face);
            }
        }

        /// <summary>A button: a low dome on the placket, a ring of sides
        /// standing up off its edge and a centre raised a little above
        /// them.</summary>
        private static void Button(Builder builder, Shirt shirt, Vector3 centre, Vector3 normal)
        {
            const int sides = 14;
            const float through = 0.0012f, thick = 0.0016f, radius = ButtonRadius;
            // Every vertex of a button takes the bone weights of the nearest shirt point, so the
            // button moves as one piece.
            var u = shirt.Cloth.Nearest(centre);
            var fabric = u.weight;
            // The button's ring is laid out in its own plane, oriented by the neck's up direction.
            var ru = Vector3.ProjectOnPlane(shirt.U, normal).normalized;
            var rv = Vector3.Cross(normal, ru);
            int topIndex = builder.Add(centre + normal * thick, Vector2.zero, fabric);
            var topRing = new int[sides];
            var bottomRing = new int[sides];
            for (int s = 0; s < sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides;
                var out_ = (ru * Mathf.Cos(a) + rv * Mathf.Sin(a)) * radius;
                topRing[s] = builder.Add(centre + out_ + normal * through, Vector2.zero, fabric);
                bottomRing[s] = builder.Add(centre + out_, Vector2.zero, fabric);
            }
            for (int s = 0; s < sides; s++)
            {
                int next = (s + 1) % sides;
                AddFacing(builder, builder.Pearl, topIndex, topRing[s], topRing[next], normal);
                // The sides face out from the centre, with the direction taken from the midpoint
                // of the edge.
                AddFacing(builder, builder.Pearl, topRing[s], bottomRing[s], topRing[next],
                    (builder.Vertices[topRing[s]] + builder.Vertices[topRing[next]]) / 2 - centre);
                AddFacing(builder, builder.Pearl, topRing[next], bottomRing[s], bottomRing[next],
                    (builder.Vertices[topRing[s]] + builder.Vertices[topRing[next]]) / 2 - centre);
            }
        }

        /// <summary>A triangle wound to face `outward`.</summary>
        private static void AddFacing(Builder builder, List<int> into, int a, int b, int c, Vector3 outward)
        {
            var facing = Vector3.Cross(builder.Vertices[b] - builder.Vertices[a], builder.Vertices[c] - builder.Vertices[a]);
            into.Add(a);
            // Keeps or swaps b and c so the triangle's normal points along `outward`.
            if (Vector3.Dot(facing, outward) >= 0) { into.Add(b); into.Add(c); }
            else { into.Add(c); into.Add(b); }
        }

        /// <summary>The closest point on a triangle, with its barycentric
        /// weights.</summary>
        public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0)
            {
                bary = new Vector3(1, 0, 0);
                return a;
            }
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3)
            {
                bary = new Vector3(0, 1, 0);
                return b;
            }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                float v = d1 / (d1 - d3);
                bary = new Vector3(1 - v, v, 0);
                return a + v * ab;
            }
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float cd2 = Vector3.Dot(ac, cp);
            if (cd2 >= 0 && d5 <= cd2)
            {
                bary = new Vector3(0, 0, 1);
                return c;
            }
            float vb = d5 * d2 - d1 * cd2;
            if (vb <= 0 && d2 >= 0 && cd2 <= 0)
            {
                float w = d2 / (d2 - cd2);
                bary = new Vector3(1 - w, 0, w);
                return a + w * ac;
            }
            float va = d3 * cd2 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - cd2 >= 0)
            {
                float w2 = (d4 - d3) / (d4 - d3 + (d5 - cd2));
                bary = new Vector3(0, 1 - w2, w2);
                return b + w2 * (c - b);
            }

            // Face region: va + vb + vc is positive here, proportional to twice the squared area.
            float denom = 1f / (va + vb + vc);
            float v2 = vb * denom;
            float wb = vc * denom;
            bary = new Vector3(1 - v2 - wb, v2, wb);
            return a + ab * v2 + ac * wb;
        }

        /// <summary>The UVs and bone weights of a grid of rows, taken from the
        /// nearest point on the shirt. With a `patch`, the UV is instead the
        /// shirt's fabric at the distance `patch` gives for that row and
        /// column.</summary>
        private static void Paint(Shirt shirt, Vector3[][] rows, out Vector2[][] uvs, out BoneWeight[][] weights,
            System.Func<int, int, Vector2> patch = null)
        {
            uvs = new Vector2[rows.Length][];
            weights = new BoneWeight[rows.Length][];
            for (int r = 0; r < rows.Length; r++)
            {
                uvs[r] = new Vector2[rows[r].Length];
                weights[r] = new BoneWeight[rows[r].Length];
                for (int c = 0; c < rows[r].Length; c++)
                {
                    var (_, _, uv, weight, _) = shirt.Cloth.Nearest(rows[r][c]);
                    uvs[r][c] = patch != null ? shirt.Fabric(patch(r, c)) : uv;
                    weights[r][c] = weight;
                }
            }
        }
    }
}

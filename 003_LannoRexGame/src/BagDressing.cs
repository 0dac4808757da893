using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    ///  - One bag: the colorway the member equips is worn by the premium bag
    ///    model (Apply recolors it, Wear switches the colorway).
    ///  - The club head covers: a sock over the head and the hosel, a stitched
    ///    stripe and a cuff, generated as meshes for the woods and hybrids.
    /// </summary>
    public sealed class BagDressing : MonoBehaviour
    {
        // The stock look, in one place; a selected cosmetic's
        // Color / Color2 / Color3 recolors the bag and its trim.
        private static readonly Color Navy = new Color(0.15f, 0.21f, 0.35f);
        private static readonly Color DeepNavy = new Color(0.06f, 0.09f, 0.17f);
        private static readonly Color Panel = new Color(0.90f, 0.90f, 0.88f);
        private static readonly Color Gold = new Color(0.93f, 0.75f, 0.42f);
        private static readonly Color Leather = new Color(0.93f, 0.92f, 0.89f);

        private enum Part { Body, Panel, Piping, Trim, Leather, Cuff, Stripe }

        private readonly List<Object> _owned = new List<Object>();

        // Which material is which, for the recolor.
        private readonly List<KeyValuePair<Material, Part>> _parts = new List<KeyValuePair<Material, Part>>();

        /// <summary>Add the colorway component to the bag and dress the clubs
        /// on it. Idempotent.</summary>
        public static BagDressing Apply(Transform bag, ClubModel[] clubs)
        {
            if (bag == null) return null;
            BagDressing on = bag.GetComponent<BagDressing>();
            if (on != null) return on;

            // Only a bag that carries the premium model under its body is dressed.
            Transform body = bag.Find("Body");
            if (body == null || body.Find("Premium Bag") == null) return null;
            on = bag.gameObject.AddComponent<BagDressing>();
            on.Recolor(body.Find("Premium Bag"));
            on.Cover(clubs ?? new ClubModel[0]);
            return on;
        }

        /// <summary>How high, in the bag's own axes, the lowest point of the
        /// premium model's LOD0 meshes sits from the bag's origin. Computed from
        /// the authored mesh, not a constant, so it holds for whatever model the
        /// premium bag is.</summary>
        public static float BaseClearance(Transform bag)
        {
            Transform body = bag != null ? bag.Find("Body") : null;
            Transform prem = body != null ? body.Find("Premium Bag") : null;
            if (prem == null) return 0f;
            float low = float.MaxValue;
            foreach (MeshFilter mf in prem.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes named with LOD0 count, so lower LOD levels or unnamed meshes never
                // move the clearance.
                if (mf.sharedMesh == null || mf.name.Contains("LOD0") == false) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Composing the world matrices maps each mesh corner into the bag's own axes, so a
                // scaled or rotated child still measures against the bag's origin.
                Matrix4x4 toBag = bag.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // The eight corners come from the three bits of k: bit 0 picks the x sign, bit 1
                // the y sign, bit 2 the z sign, so k = 5 is (+x, -y, +z).
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    low = Mathf.Min(low, toBag.MultiplyPoint3x4(corner).y);
                }
            }
            // With no LOD0 mesh found, low stays at float.MaxValue and the result is 0; a model
            // reaching below the origin is clamped to 0 rather than going negative.
            return low == float.MaxValue ? 0f : Mathf.Max(0f, low);
        }

        /// <summary>Wear one colorway: the body, the panel and the gold
        /// stripes. Null (or anything that is not a colorway) is the stock
        /// look. Re-applying the colorway already worn is free, so a club pick does
        /// not flicker the bag.</summary>
        public void Wear(Cosmetic colorway)
        {
            // Anything other than a colorway is folded to null first, so the equality check below
            // treats it as the stock look too.
            if (colorway != null && colorway.Kind != CosmeticKind.Bag) colorway = null;   // a club face is not a bag
            // A reference compare: the same Cosmetic object returns at once, but an equal colorway
            // in a new object recolors again.
            if (colorway == _worn) return;
            _worn = colorway;
            Color body = Navy, panel = Panel, gold = Gold, trim = DeepNavy;
            if (colorway != null)
            {
                // A colour that fails to parse falls back to the stock value for that part alone,
                // so one bad field does not reset the others.
                body = CosmeticLook.Parse(colorway.Color) ?? Navy;
                panel = CosmeticLook.Parse(colorway.Color2) ?? Panel;
                gold = CosmeticLook.Parse(colorway.Color3) ?? Gold;
                // With no colorway the trim keeps DeepNavy; only a worn colorway derives it from
                // its body and panel.
                trim = TrimFor(body, panel);
            }
            foreach (KeyValuePair<Material, Part> part in _parts)
            {
                // A material may already be destroyed by OnDestroy or elsewhere; Unity's null
                // check skips it.
                if (part.Key == null) continue;
                switch (part.Value)
                {
                    case Part.Body: part.Key.SetColor("_BaseColor", body); break;
                    case Part.Panel: part.Key.SetColor("_BaseColor", panel); break;
                    case Part.Piping:
                    case Part.Stripe: part.Key.SetColor("_BaseColor", gold); break;
                    case Part.Leather: part.Key.SetColor("_BaseColor", Leather); break;
                    // Trim and Cuff both fall here, so the headcover cuff follows the bag's zip
                    // and webbing.
                    default: part.Key.SetColor("_BaseColor", trim); break;
                }
            }
        }

        private Cosmetic _worn;

        /// <summary>The zip and webbing, taken off the colorway's own colors so
        /// the trim does not vanish into the body: a dark body gives its own
        /// color, a light one the panel's, dimmed so it still reads as trim.</summary>
        public static Color TrimFor(Color body, Color panel)
        {
            // Rec. 709 luma weights. Pure white gives 1.0 and takes the panel at 60%; Navy (0.15,
            // 0.21, 0.35) gives about 0.20 and takes its own colour at 42%.
            float brightness = 0.2126f * body.r + 0.7152f * body.g + 0.0722f * body.b;
            Color basis = brightness > 0.5f ? panel : body;
            float dim = brightness > 0.5f ? 0.60f : 0.42f;
            return new Color(basis.r * dim, basis.g * dim, basis.b * dim, 1f);
        }

        /// <summary>A club's headcover goes on or off with it. While a cover is
        /// on, the renderers it was built over are hidden; they come back when
        /// it is taken off.</summary>
        public void ShowCover(int index, bool on)
        {
            // Also returns when the cover is already in the wanted state, so the head renderers
            // are not re-enabled twice or flipped out of step.
            if (index < 0 || index >= _covers.Length || _covers[index] == null || _covers[index].activeSelf == on) return;
            _covers[index].SetActive(on);
            // Unity's null check skips head or hosel renderers destroyed since the cover was
            // built.
            foreach (Renderer r in _covered[index]) if (r != null) r.enabled = !on;
        }

        /// <summary>
        /// Everything created here is destroyed with the component; the shared assets the bag was
        /// built from are never in the list.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Object o in _owned)
                if (o != null)
                    Destroy(o);
            _owned.Clear();
        }

        // ---- Bag: recolor ----

        /// <summary>One material per look, swapped on the renderer. No texture is
        /// loaded and nothing is written to disk.</summary>
        private void Recolor(Transform bag)
        {
            // Keyed by source material, so renderers sharing one material also share one copy, and
            // a material that is not restyled is remembered as null and not tested again.
            var swapped = new Dictionary<Material, Material>();
            foreach (Renderer r in bag.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    if (src == null) continue;
                    if (!swapped.TryGetValue(src, out Material m)) { m = Restyle(src); swapped[src] = m; }
                    if (m != null) { mats[i] = m; changed = true; }
                }
                // Renderer.sharedMaterials returns a copy, so the edited array has to be assigned
                // back.
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Matches by substring of the authored material name; a name that matches none returns
        /// null and the renderer keeps its original material.
        /// </summary>
        private Material Restyle(Material source)
        {
            string name = source.name;
            Color color;
            float smoothness;
            Part part;
            if (name.Contains("NavyBallistic"))
            {
                color = Navy; smoothness = 0.30f; part = Part.Body;
            }
            else if (name.Contains("SlateCoatedFabric"))
            {
                color = Panel; smoothness = 0.42f; part = Part.Panel;
            }
            else if (name.Contains("IvoryPiping"))
            {
                color = Gold; smoothness = 0.40f; part = Part.Piping;
            }
            else if (name.Contains("CharcoalWelt"))
            {
                color = DeepNavy; smoothness = 0.28f; part = Part.Trim;
            }
            else if (name.Contains("BlackWebbing"))
            {
                color = DeepNavy; smoothness = 0.30f; part = Part.Trim;
            }
            else return null;

            // A copy of the source keeps its textures and shader; only colour and smoothness
            // change, and the copy is tracked for recolor and destruction.
            var mat = new Material(source) { name = source.name + " (Home Nine)" };
            mat.SetColor("_BaseColor", color);
            mat.SetFloat("_Smoothness", smoothness);
            _owned.Add(mat);
            _parts.Add(new KeyValuePair<Material, Part>(mat, part));
            return mat;
        }

        // ---- Clubs: headcover ----

        private GameObject[] _covers = new GameObject[0];
        private Renderer[][] _covered = new Renderer[0][];

        private void Cover(ClubModel[] clubs)
        {
            // Built once and stored, one per club; ShowCover switches it.
            _covers = new GameObject[clubs.Length];
            _covered = new Renderer[clubs.Length][];
            Material leather = null, cuff = null, stripe = null;
            for (int i = 0; i < clubs.Length; i++)
            {
                _covered[i] = new Renderer[0];
                ClubModel model = clubs[i];
                Club club = model != null ? ClubSet.Find(model.code) : null;
                // Only drivers, fairway woods and hybrids get covers; every other slot keeps a
                // null cover and an empty hidden-renderer list, which ShowCover ignores.
                if (club == null || (club.Category != ClubCategory.Driver && club.Category != ClubCategory.Wood && club.Category != ClubCategory.Hybrid))
                    continue;                                                    // irons, wedges, putters: bare steel
                Transform head = model.transform.Find("Head");
                if (head == null)
                    continue;
                if (!HeadBounds(model.transform, head, out Bounds box))
                    continue;
                // The three materials are made on the first club that gets a cover, so a set with
                // no woods or hybrids creates none.
                if (leather == null)                                            // shared by all the clubs
                {
                    leather = Lit("Headcover Leather", Leather, 0.55f, Part.Leather);
                    cuff = Lit("Headcover Cuff", DeepNavy, 0.35f, Part.Cuff);
                    stripe = Lit("Headcover Stripe", Gold, 0.45f, Part.Stripe);
                }
                // A hybrid's sock is 0.10 long, the woods' 0.15.
                _covers[i] = BuildCover(model.transform, box, club.Category == ClubCategory.Hybrid ? 0.10f : 0.15f, leather, cuff, stripe);
                // The head and the hosel are hidden under the cover; the rest of
                // the club stays as built.
                var hiding = new List<Renderer>(head.GetComponentsInChildren<Renderer>(true));
                Transform hosel = model.transform.Find("Hosel");
                if (hosel != null) hiding.AddRange(hosel.GetComponentsInChildren<Renderer>(true));
                _covered[i] = hiding.ToArray();
                // Covers start on, so the head and hosel are hidden right away; ShowCover undoes
                // this per club.
                foreach (Renderer r in _covered[i]) r.enabled = false;
            }
        }

        private Material Lit(string name, Color color, float smoothness, Part part)
        {
            // Falls back to the built-in Standard shader when the URP Lit shader is not found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            var mat = new Material(shader != null ? shader : Shader.Find("Standard"))
            {
                name = name,
                enableInstancing = true,
            };
            mat.SetColor("_BaseColor", color);
            mat.SetFloat("_Smoothness", smoothness);
            mat.SetFloat("_Metallic", 0f);
            _owned.Add(mat);
            _parts.Add(new KeyValuePair<Material, Part>(mat, part));
            return mat;
        }

        /// <summary>The bounds of every mesh under the head (LOD0 or unlodded),
        /// in the club's own axes, all in one box.</summary>
        private static bool HeadBounds(Transform club, Transform head, out Bounds bounds)
        {
            bounds = default;
            bool have = false;
            foreach (MeshFilter mf in head.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                // Skips LOD1 and higher but keeps LOD0 and meshes with no LOD in their name.
                if (mesh == null || (mf.name.Contains("LOD") && !mf.name.Contains("LOD0"))) continue;
                Matrix4x4 toClub = club.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 p = toClub.MultiplyPoint3x4(corner);
                    // The first corner seeds a zero-size box; starting from default would wrongly
                    // include the club's origin.
                    if (!have) { bounds = new Bounds(p, Vector3.zero); have = true; }
                    else bounds.Encapsulate(p);
                }
            }
            // False when the head has no usable mesh, and that club then gets no cover.
            return have;
        }

        /// <summary>The cover as a single loft of generated rings: tapering onto the
        /// head, narrowing into a sock, then the loop up to the cuff. One surface,
        /// normals set by hand so the leather shades as one cloth; a stitched stripe
        /// and the cuff are tubes around the sock.</summary>
        private GameObject BuildCover(Transform club, Bounds head, float sockLength, Material leather, Material cuff, Material stripe)
        {
            var cover = new GameObject("Headcover");
            cover.transform.SetParent(club, false);

            Vector2 c = new Vector2(head.center.x, head.center.z);
            // Each radius stands 0.013 outside the head's extents, and the bottom sits 0.012 below
            // it, so the cloth clears the mesh.
            Vector2 r = new Vector2(head.extents.x + 0.013f, head.extents.z + 0.013f);
            float bottom = head.min.y - 0.012f;
            // The seat sits 42% of the way from the cover bottom to the head top.
            float seat = Mathf.Lerp(bottom, head.max.y, 0.42f);     // the mouth tapers down to meet the head
            float sock = head.max.y + 0.05f;
            float top = sock + sockLength;

            var centers = new List<Vector3>();
            var radii = new List<Vector2>();
            const int around = 36;

            // The bottom: cloth rounding in under the head.
            for (int k = 0; k <= 10; ++k)
            {
                float t = k / 10f;
                float y = Mathf.Lerp(bottom, seat, t);
                // At t = 0 the taper is 0, closing the bottom ring to a point; at t = 1 it is 1,
                // full width at the seat.
                float taper = Mathf.Pow(Mathf.Max(0f, 1f - (1f - t) * (1f - t)), 0.42f);
                centers.Add(new Vector3(c.x, y, c.y));
                radii.Add(r * taper);
            }
            for (int k = 1; k <= 12; ++k)
            {
                float t = Mathf.SmoothStep(0f, 1f, k / 12f);
                float y = Mathf.Lerp(seat, sock, k / 12f);
                // The sock's centre moves from the head's centre to the club's origin axis, where
                // the loop and cuff are built.
                Vector2 centre = Vector2.Lerp(c, Vector2.zero, t);
                centers.Add(new Vector3(centre.x, y, centre.y));
                radii.Add(Vector2.Lerp(r, new Vector2(0.037f, 0.037f), t));
            }
            for (int k = 1; k <= 8; ++k)                            // the loop above the sock
            {
                float t = k / 8f;
                centers.Add(new Vector3(0f, Mathf.Lerp(sock, top, t), 0f));
                float radius = Mathf.Lerp(0.037f, 0.031f, t);
                radii.Add(new Vector2(radius, radius));
            }

            AddPart(cover.transform, "Headcover", Loft("Headcover", centers, radii, around), leather, ShadowCastingMode.On);

            // Stitched stripe: a thin tube just outside the sock.
            float stripeY = sock + 0.018f;
            // The stripe's radius is the loop's at its height plus 0.0012, so it sits just outside
            // the cloth.
            float stripeR = Mathf.Lerp(0.037f, 0.031f, (stripeY - sock) / sockLength) + 0.0012f;
            AddPart(cover.transform, "Headcover Stripe", Tube(
                new Vector3(0f, stripeY - 0.006f, 0f), new Vector3(0f, stripeY + 0.006f, 0f),
                stripeR, stripeR, around, 1),
                stripe, ShadowCastingMode.Off);
            // The cuff at the top of the loop: one tapered tube in two sections.
            AddPart(cover.transform, "Headcover Cuff", Tube(
                new Vector3(0f, top - 0.03f, 0f), new Vector3(0f, top + 0.004f, 0f),
                0.0334f, 0.0328f, around, 2), cuff, ShadowCastingMode.Off);
            return cover;
        }

        private void AddPart(Transform parent, string name, Mesh mesh, Material material, ShadowCastingMode shadows)
        {
            _owned.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows;
        }

        // ---- Meshes: the loft behind the cover ----

        /// <summary>A body of revolution through height-banded rings, with the
        /// normals taken from the neighbouring rings and pointed away from each
        /// ring's centre so it shades as cloth; the bottom ring faces down.</summary>
        private static Mesh Loft(string name, List<Vector3> centers, List<Vector2> radii, int around)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            int rows = centers.Count;

            for (int ring = 0; ring < rows; ++ring)
            {
                // The ring closes with a duplicate vertex at 2π, so the UV u runs to 3 without
                // wrapping back to 0 across the seam.
                for (int i = 0; i <= around; ++i)   // seam ring duplicated
                {
                    float a = i / (float)around * Mathf.PI * 2f;
                    v.Add(centers[ring] + new Vector3(Mathf.Cos(a) * radii[ring].x, 0f, Mathf.Sin(a) * radii[ring].y));
                    // Divides by rows - 1, so it needs at least two rings; BuildCover always
                    // supplies 31.
                    uv.Add(new Vector2(i / (float)around * 3f, ring / (float)(rows - 1) * 4f));
                    if (ring > 0 && i > 0)
                    {
                        int current = ring * (around + 1) + i;
                        int previous = current - (around + 1);
                        t.Add(previous - 1);
                        t.Add(previous);
                        t.Add(current - 1);
                        t.Add(current - 1);
                        t.Add(previous);
                        t.Add(current);
                    }
                }
            }

            // Finite-difference outward normals from the current ribs.
            var n = new List<Vector3>(v.Count);
            for (int ring = 0; ring < rows; ++ring)
            {
                for (int i = 0; i <= around; ++i)
                {
                    // The bottom ring collapses to a point, where a difference normal would be
                    // degenerate, so it faces straight down.
                    if (ring == 0) { n.Add(Vector3.down); continue; }
                    // At the seam the neighbours wrap to around - 1 and 1, skipping the duplicate
                    // vertex, so both seam copies get the same normal.
                    int a = i == 0 ? around - 1 : i - 1, b = i == around ? 1 : i + 1;
                    Vector3 t1 = v[ring * (around + 1) + b] - v[ring * (around + 1) + a];
                    // The top ring has no ring above, so it uses itself and the ring below.
                    Vector3 t2 = Vector3.Cross(v[Mathf.Min(rows - 1, ring + 1) * (around + 1) + i] - v[(ring - 1) * (around + 1) + i], t1).normalized;
                    // The normal is turned to point away from the ring's centre, whatever the
                    // cross product's sign.
                    if (Vector3.Dot(t2, v[ring * (around + 1) + i] - centers[ring]) < 0) t2 = -t2;
                    n.Add(t2);
                }
            }
            return Finish(name, v, n, uv, t);
        }

        /// <summary>A tube along one axis, its radius running from one end's to
        /// the other's over the given number of rows.</summary>
        private static Mesh Tube(Vector3 from, Vector3 to, float fromRadius, float toRadius, int around, int rows)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Vector3 axis = (to - from).normalized;
            // The helper axis switches to right when the tube is near vertical, so the cross
            // product never collapses to zero.
            Vector3 t1 = axis, t2 = Vector3.Cross(t1, Mathf.Abs(t1.y) < 0.9f ? Vector3.up : Vector3.right).normalized, t3 = Vector3.Cross(axis, t2);
            float length = Vector3.Distance(from, to);
            for (int i = 0; i <= rows; i++)
            {
                // The Max keeps rows = 0 from dividing by zero.
                float k = i / (float)Mathf.Max(1, rows);
                float radius = Mathf.Lerp(fromRadius, toRadius, k);
                Vector3 centre = Vector3.Lerp(from, to, k);
                for (int j = 0; j <= around; j++)
                {
                    float a = j / (float)around * Mathf.PI * 2f;
                    Vector3 w = (t2 * Mathf.Cos(a) + t3 * Mathf.Sin(a));
                    v.Add(centre + w * radius);
                    n.Add(w);
                    uv.Add(new Vector2(j / (float)around * 3f, k * length * 8f));
                    if (i > 0 && j > 0)
                    {
                        int cur = i * (around + 1) + j, prev = cur - (around + 1);
                        t.Add(prev - 1);
                        t.Add(cur - 1);
                        t.Add(prev);
                        t.Add(prev);
                        t.Add(cur - 1);
                        t.Add(cur);
                    }
                }
            }
            return Finish("Headcover Tube", v, n, uv, t);
        }

        /// <summary>Smooth (already in the normals) but flip the triangles if
        /// their winding faces against the given normals, so the cloth is never
        /// inside-out, then take tangents, bounds, and the normals.</summary>
        private static Mesh Finish(string name, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Recalculated normals follow the triangle winding; they are compared with the given
            // normals and then replaced.
            mesh.RecalculateNormals();          // only for the winding check
            Vector3[] auto = mesh.normals;
            float sum = 0f;
            // Samples every seventh vertex; a negative total means the winding faces inward, and
            // every triangle is flipped.
            for (int i = 0; i < auto.Length; i += 7) sum += Vector3.Dot(auto[i], normals[i]);
            if (sum < 0f)
            {
                for (int i = 0; i < triangles.Count; i += 3) { int s = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = s; }
                mesh.SetTriangles(triangles, 0);
            }
            mesh.SetNormals(normals);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

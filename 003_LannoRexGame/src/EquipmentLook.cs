/*
 * Dresses up an existing golf bag or club hierarchy by recoloring its parts with cloned materials,
 * swapping some meshes for bevelled boxes, and adding merged detail meshes such as straps,
 * stitching, grip ribs and face lines. ApplyBag and ApplyClub check for the expected child names,
 * then attach this component and run the matching finishing pass. A second call on the same object
 * finds the component and returns. Each pass gathers small generated pieces into CombineInstance
 * lists, and Combine merges each list into one child mesh with a single material. Generated assets
 * that stay in use are tracked in _owned and destroyed together in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    // Adds fine mesh/material detail to golf bags and clubs.
    public sealed class EquipmentLook : MonoBehaviour
    {
        /// <summary>
        /// Holds every generated material, texture and mesh still in use; Combine removes the piece
        /// meshes it merges, and OnDestroy frees the rest.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        private static readonly Color Navy = new Color(0.025f, 0.055f, 0.085f);
        private static readonly Color Brass = new Color(0.72f, 0.49f, 0.2f);
        private static readonly Color Ink = new Color(0.025f, 0.03f, 0.035f);
        private static readonly Color Silver = new Color(0.63f, 0.67f, 0.7f);

        public static void ApplyBag(Transform bag)
        {
            // The component doubles as a marker, so an already finished bag is never decorated
            // twice.
            if (bag == null || bag.GetComponent<EquipmentLook>() != null) return;
            Transform body = bag.Find("Body");
            // Only the Body/Shell layout is handled; any other hierarchy is left untouched.
            if (body == null || body.Find("Shell") == null) return;
            bag.gameObject.AddComponent<EquipmentLook>().FinishBag(body);
        }
        public static void ApplyClub(ClubModel club)
        {
            if (club == null || club.GetComponent<EquipmentLook>() != null) return;
            Transform head = club.transform.Find("Head");
            if (head == null || club.transform.Find("Grip") == null) return;
            club.gameObject.AddComponent<EquipmentLook>().FinishClub(club, head);
        }

        /// <summary>
        /// Returns null when the part, its renderer or its material is missing, and every caller
        /// downstream tolerates that null by skipping its work.
        /// </summary>
        private Material Finish(Transform source, Color color, float smoothness, float metal = 0f)
        {
            Renderer r = source != null ? source.GetComponent<Renderer>() : null;
            if (r == null || r.sharedMaterial == null) return null;
            // The source material is cloned rather than edited, so other renderers sharing it keep
            // their look.
            Material m = new Material(r.sharedMaterial) { name = "Equipment " + source.name, enableInstancing = true };
            m.SetColor("_BaseColor", color);
            // Both property names are written so shaders using either naming pick up the colour
            // and smoothness.
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            m.SetFloat("_Metallic", metal);
            _owned.Add(m);
            r.sharedMaterial = m;
            return m;
        }

        private void FinishBag(Transform body)
        {
            Material fabric = Finish(body.Find("Shell"), Navy, 0.18f);
            Material metal = Finish(body.Find("Trim"), Brass, 0.45f, 0.65f);
            Material pocket = Finish(body.Find("Apparel Pocket"), new Color(0.07f, 0.12f, 0.16f), 0.22f);
            Material leather = Finish(body.Find("Base"), Ink, 0.2f);
            Fabric(fabric, new Vector2(8f, 20f)); Fabric(pocket, new Vector2(5f, 12f));
            Finish(body.Find("Band"), new Color(0.68f, 0.73f, 0.71f), 0.22f);
            // This runs before Combine adds "Pocket piping" under the body; afterwards that name
            // would match "Pocket" and its merged mesh would be replaced by a rounded box.
            foreach (Transform child in body)
            {
                if (child.name.Contains("Pocket")) { RoundExisting(child, 0.018f); child.GetComponent<Renderer>().sharedMaterial = pocket; }
                else if (child.name == "Zip") child.GetComponent<Renderer>().sharedMaterial = metal;
            }
            var hardware = new List<CombineInstance>(); var straps = new List<CombineInstance>(); var stitching = new List<CombineInstance>();
            // Each piece is built twice, mirrored across x by the side sign.
            foreach (float side in new[] { -1f, 1f })
            {
                Segment(stitching, new Vector3(side * 0.078f, 0.205f, 0.174f), new Vector3(side * 0.078f, 0.580f, 0.174f), 0.002f);
                Box(hardware, new Vector3(side * 0.057f, 0.586f, 0.181f), new Vector3(0.009f, 0.024f, 0.004f));
                Box(hardware, new Vector3(side * 0.070f, 0.76f, -0.13f), new Vector3(0.022f, 0.038f, 0.014f));
                // Each shoulder strap runs top to mid to low as two segments meeting at mid, which
                // bows it backwards to z -0.245.
                Vector3 top = new Vector3(side * 0.075f, 0.750f, -0.13f); Vector3 mid = new Vector3(side * 0.095f, 0.48f, -0.245f); Vector3 low = new Vector3(side * 0.065f, 0.22f, -0.14f);
                Strap(straps, top, mid, 0.035f); Strap(straps, mid, low, 0.035f);
                Box(straps, new Vector3(side * 0.133f, 0.72f, 0f), new Vector3(0.018f, 0.12f, 0.05f));
            }
            Box(straps, new Vector3(0f, 0.124f, 0.18f), new Vector3(0.11f, 0.075f, 0.009f));
            // Three bars at x -0.013, 0 and 0.013 with heights 0.025, 0.034 and 0.043.
            for (int i = 0; i < 3; i++) Box(hardware, new Vector3((i - 1) * 0.013f, 0.450f, 0.177f), new Vector3(0.006f, 0.025f + i * 0.009f, 0.003f));
            Combine(body, "Brass hardware", hardware, metal); Combine(body, "Padded harness", straps, leather); Combine(body, "Pocket piping", stitching, fabric);
        }

        private void FinishClub(ClubModel club, Transform head)
        {
            // The head kind comes from which child exists; a head with "Premium Head" keeps its
            // own head parts and skips all head detailing below.
            Transform twist = club.transform; bool wood = head.Find("Crown") != null; bool iron = head.Find("Flange") != null; bool premium = head.Find("Premium Head") != null;
            Material rubber = Finish(twist.Find("Grip"), Ink, 0.16f);
            // Wood shafts get a dark, less metallic finish (0.45 metallic) instead of silver at
            // 0.85.
            Finish(twist.Find("Shaft"), wood ? new Color(0.055f, 0.07f, 0.085f) : Silver, wood ? 0.58f : 0.72f, wood ? 0.45f : 0.85f);
            Finish(twist.Find("Hosel"), Silver, 0.64f, 0.85f); Material brass = Finish(twist.Find("Butt Cap"), Brass, 0.35f, 0.3f);
            var ribs = new List<CombineInstance>();
            // Eighteen thin rings stepping down the grip: y -0.019, -0.032, down to -0.019 - 17 *
            // 0.013 = -0.24.
            for (int i = 0; i < 18; i++) Ring(ribs, new Vector3(0f, -0.019f - i * 0.013f, 0f), 0.0126f, 0.00055f);
            Combine(twist, "Grip traction", ribs, rubber);
            // The brass accent sits just past the last rib at -0.264 and is thicker (0.002).
            var accent = new List<CombineInstance>(); Ring(accent, new Vector3(0f, -0.264f, 0f), 0.0127f, 0.002f); Combine(twist, "Grip accent", accent, brass);
            var milling = new List<CombineInstance>(); var inlays = new List<CombineInstance>();
            if (!premium)
            {
                if (wood)
                {
                    Transform crown = head.Find("Crown"); Finish(crown, Navy, 0.82f, 0.45f);
                    Transform face = head.Find("Face"); Finish(face, Silver, 0.48f, 0.85f);
                    // The face's scale is baked into the new plate mesh, so the scale is reset to
                    // one and the captured p and s keep the old placement and size.
                    Vector3 p = face.localPosition, s = face.localScale; face.GetComponent<MeshFilter>().sharedMesh = FacePlate(s); face.localScale = Vector3.one;
                    Mesh recessed = Object.Instantiate(crown.GetComponent<MeshFilter>().sharedMesh); Vector3[] v = recessed.vertices;
                    // Converts the back of the face (p.z - s.z/2) into the crown's local z. For
                    // example, p.z 0.02, s.z 0.004, crown at z 0 with scale 0.1 gives 0.18.
                    // Clamping crown vertices there stops the crown poking through the face.
                    float maxLocalZ = (p.z - s.z * 0.5f - crown.localPosition.z) / crown.localScale.z;
                    for (int i = 0; i < v.Length; i++) v[i].z = Mathf.Min(v[i].z, maxLocalZ);
                    recessed.vertices = v; recessed.RecalculateNormals(); recessed.RecalculateBounds();
                    crown.GetComponent<MeshFilter>().sharedMesh = recessed; _owned.Add(recessed);
                    // Five lines at y offsets of -0.3 to 0.3 of the face height, set 0.00015 in
                    // front of the face so they do not z-fight with it.
                    for (int i = -2; i <= 2; i++) Box(milling, p + new Vector3(0f, i * s.y * 0.15f, s.z * 0.5f + 0.00015f), new Vector3(s.x * 0.78f, 0.0006f, 0.0003f));
                    Vector3 crownScale = crown.localScale;
                    Box(inlays, crown.localPosition + Vector3.down * (crownScale.y * 0.40f), new Vector3(crownScale.x * 0.62f, 0.006f, crownScale.z * 0.55f));
                    Finish(head.Find("Alignment"), new Color(0.85f, 0.84f, 0.72f), 0.25f);
                }
                else if (iron)
                {
                    // Rounding bakes the current scale into the new mesh, so it must see the
                    // untouched scale.
                    RoundExisting(head.Find("Blade"), 0.004f); RoundExisting(head.Find("Flange"), 0.004f);
                    Finish(head.Find("Blade"), Silver, 0.50f, 0.85f); Finish(head.Find("Flange"), Navy, 0.48f, 0.55f);
                    Box(inlays, new Vector3(0.05f, 0.013f, 0.0025f), new Vector3(0.072f, 0.017f, 0.0015f));
                    for (int i = -2; i <= 2; i++) Box(milling, new Vector3(0.05f, 0.013f + i * 0.0024f, 0.0034f), new Vector3(0.065f, 0.0005f, 0.0003f));
                }
                else
                {
                    Finish(head.Find("Blade"), Silver, 0.56f, 0.85f);
                    Transform pocket = head.Find("Cavity"); RoundExisting(pocket, 0.002f); Finish(pocket, Navy, 0.36f, 0.5f);
                    // Seven lines from y 0.006 to 0.030 in 0.004 steps; the top two (i 5 and 6)
                    // are shorter, 0.051 instead of 0.062.
                    for (int i = 0; i < 7; i++) Box(milling, new Vector3(0.043f, 0.006f + i * 0.004f, 0.00025f), new Vector3(i > 4 ? 0.051f : 0.062f, 0.00065f, 0.0004f));
                    Box(inlays, new Vector3(0.043f, 0.018f, -0.016f), new Vector3(0.027f, 0.006f, 0.002f));
                }
            }
            // The dark rubber material is reused for the milled lines.
            if (!premium) { Combine(head, "Face milling", milling, rubber); Combine(head, "Head inlay", inlays, brass); }
            // These coordinates are in the hosel's local space, so its scale sizes the rings at y
            // 0.62, 0.77 and 0.92.
            var ferrules = new List<CombineInstance>(); for (int i = 0; i < 3; i++) Ring(ferrules, new Vector3(0f, 0.62f + i * 0.15f, 0f), 0.49f, 0.10f);
            Combine(twist.Find("Hosel"), "Ferrule", ferrules, rubber);
        }

        /// <summary>
        /// Builds a small repeating weave texture and tiles it across the material; a null material
        /// leaves nothing created.
        /// </summary>
        private void Fabric(Material material, Vector2 tiling)
        {
            if (material == null) return;
            Texture2D image = new Texture2D(32, 32, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, name = "Woven nylon" };
            Color[] pixels = new Color[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // Two-pixel blocks alternate between 0.94 and 0.77, and odd pixels gain 0.04. For
                // example, (0,0) gives 0.94, (1,0) gives 0.98, and (2,0) gives 0.77.
                float weave = ((x / 2 + y / 2) % 2 == 0 ? 0.94f : 0.77f) + ((x + y) % 2) * 0.04f;
                pixels[y * 32 + x] = new Color(weave, weave, weave);
            }
            // Apply(true, true) builds the mipmaps and then drops the CPU-side pixel copy.
            image.SetPixels(pixels); image.Apply(true, true); _owned.Add(image);
            // _BaseMap is preferred when present, with _MainTex as the fallback.
            string property = material.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
            material.SetTexture(property, image); material.SetTextureScale(property, tiling);
        }

        /// <summary>
        /// Builds a rounded-rectangle slab of the given size: two caps of 33 rim points plus a
        /// centre each, joined by a side band.
        /// </summary>
        private Mesh FacePlate(Vector3 size)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (int faceIndex = 0; faceIndex < 2; faceIndex++)
            {
                int center = vertices.Count; float z = size.z * (faceIndex == 0 ? 0.5f : -0.5f); vertices.Add(new Vector3(0, 0, z));
                for (int i = 0; i <= 32; i++)
                {
                    float angle = i * Mathf.PI * 2f / 32f, x = Mathf.Cos(angle), y = Mathf.Sin(angle);
                    // Raising cos and sin to the 0.65 power pushes points toward the corners. At
                    // 45°, 0.707 becomes about 0.80 of the half-size, which squares off the
                    // circle.
                    vertices.Add(new Vector3(Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), 0.65f) * size.x * 0.5f, Mathf.Sign(y) * Mathf.Pow(Mathf.Abs(y), 0.65f) * size.y * 0.5f, z));
                }
                // The back cap swaps the rim order so its triangles face the opposite way.
                for (int i = 0; i < 32; i++) { triangles.Add(center); triangles.Add(center + i + (faceIndex == 0 ? 1 : 2)); triangles.Add(center + i + (faceIndex == 0 ? 2 : 1)); }
            }
            // Rim vertex a on the front cap pairs with b = a + 34 on the back cap, since each cap
            // takes 34 vertices (centre plus 33 rim points).
            for (int i = 0; i < 32; i++) { int a = i + 1, b = a + 32 + 2; triangles.Add(a); triangles.Add(b); triangles.Add(a + 1); triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1); }
            Mesh mesh = new Mesh { name = "Wood face insert" }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); _owned.Add(mesh); return mesh;
        }

        /// <summary>
        /// Replaces the part's mesh with a rounded box sized by its local scale, then resets the
        /// scale to one so the visible size stays the same.
        /// </summary>
        private void RoundExisting(Transform part, float radius)
        {
            if (part == null || part.GetComponent<MeshFilter>() == null) return;
            Vector3 scale = part.localScale; part.GetComponent<MeshFilter>().sharedMesh = RoundedBox(scale, radius); part.localScale = Vector3.one;
        }

        private Mesh RoundedBox(Vector3 size, float radius)
        {
            // The radius is capped at 90% of the smallest half-extent so the inner core box keeps
            // a positive size.
            Vector3 e = size * 0.5f; radius = Mathf.Min(radius, Mathf.Min(e.x, Mathf.Min(e.y, e.z)) * 0.9f); Vector3 innerMax = e - Vector3.one * radius;
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int face = 0; face < 6; face++)
            {
                int axis = face / 2; Vector3 normal = axes[axis] * (face % 2 == 0 ? 1f : -1f), u = axes[(axis + 1) % 3], v = Vector3.Cross(normal, u); int start = vertices.Count;
                for (int row = 0; row < 5; row++) for (int col = 0; col < 5; col++)
                {
                    // Five samples per axis: the two edges, the two points where rounding starts,
                    // and the centre.
                    float su = col == 0 ? -e[(axis + 1) % 3] : col == 1 ? -e[(axis + 1) % 3] + radius : col == 2 ? 0 : col == 3 ? e[(axis + 1) % 3] - radius : e[(axis + 1) % 3];
                    float sv = row == 0 ? -e[(axis + 2) % 3] : row == 1 ? -e[(axis + 2) % 3] + radius : row == 2 ? 0 : row == 3 ? e[(axis + 2) % 3] - radius : e[(axis + 2) % 3];
                    // Each surface point is clamped into the core box and pushed out by the
                    // radius. A flat-face point moves straight out and stays put, while an edge
                    // point lands on the 45° bevel; its direction becomes the normal.
                    Vector3 raw = normal * e[axis] + u * su + v * sv; Vector3 core = new Vector3(Mathf.Clamp(raw.x, -innerMax.x, innerMax.x), Mathf.Clamp(raw.y, -innerMax.y, innerMax.y), Mathf.Clamp(raw.z, -innerMax.z, innerMax.z));
                    Vector3 delta = (raw - core).normalized; vertices.Add(core + delta * radius); normals.Add(delta); uvs.Add(new Vector2(su / (e[(axis + 1) % 3] * 2f) + 0.5f, sv / (e[(axis + 2) % 3] * 2f) + 0.5f));
                }
                // Each face is a 4 by 4 grid of quads, so 25 vertices and 32 triangles per face.
                for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) { int i = start + row * 5 + col; triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 5); triangles.Add(i + 1); triangles.Add(i + 6); triangles.Add(i + 5); }
            }
            Mesh mesh = new Mesh { name = "Equipment bevel" }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); _owned.Add(mesh); return mesh;
        }

        /// <summary>
        /// Adds an axis-aligned rounded box at center, bevelled by 20% of its smallest side.
        /// </summary>
        private void Box(List<CombineInstance> parts, Vector3 center, Vector3 size)
        {
            parts.Add(new CombineInstance { mesh = RoundedBox(size, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.2f), transform = Matrix4x4.Translate(center) });
        }
        private void Segment(List<CombineInstance> parts, Vector3 a, Vector3 b, float width)
        {
            // Places a square bar of the given width whose length spans a to b, rotating local up
            // onto the a-to-b direction.
            parts.Add(new CombineInstance { mesh = RoundedBox(new Vector3(width, (b - a).magnitude, width), width * 0.3f), transform = Matrix4x4.TRS((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, b - a), Vector3.one) });
        }
        private void Strap(List<CombineInstance> parts, Vector3 a, Vector3 b, float width)
        {
            // Works like Segment, with a flat 0.018 thickness and a fixed 0.006 bevel.
            parts.Add(new CombineInstance { mesh = RoundedBox(new Vector3(width, (b - a).magnitude, 0.018f), 0.006f), transform = Matrix4x4.TRS((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, b - a), Vector3.one) });
        }
        /// <summary>
        /// Builds a ring of 24 steps around y. Its four-point cross-section makes a diamond
        /// profile.
        /// </summary>
        private void Ring(List<CombineInstance> parts, Vector3 center, float radius, float thickness)
        {
            const int nx = 24, ny = 4; Vector3[] v = new Vector3[nx * ny]; int[] tri = new int[nx * ny * 6];
            for (int x = 0; x < nx; x++)
            {
                float angle = x * Mathf.PI * 2f / nx; Vector3 around = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                for (int y = 0; y < ny; y++)
                {
                    // Cross-section points at y 0 to 3 are outer rim, top, inner rim and bottom.
                    // For example, y = 1 gives radius out and thickness up.
                    float angle2 = y * Mathf.PI * 0.5f; v[x * ny + y] = around * (radius + Mathf.Cos(angle2) * thickness) + Vector3.up * (Mathf.Sin(angle2) * thickness);
                    // Both indices wrap with modulo, closing the ring around and the profile loop.
                    int a = x * ny + y, b = ((x + 1) % nx) * ny + y, c = x * ny + (y + 1) % ny, d = ((x + 1) % nx) * ny + (y + 1) % ny, t = (x * ny + y) * 6;
                    tri[t] = a; tri[t + 1] = c; tri[t + 2] = b; tri[t + 3] = b; tri[t + 4] = c; tri[t + 5] = d;
                }
            }
            Mesh mesh = new Mesh { name = "Grip rib", vertices = v, triangles = tri }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); _owned.Add(mesh);
            parts.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.Translate(center) });
        }

        /// <summary>
        /// Skips silently when there is no parent, no pieces or no material, so missing parts leave
        /// the model unchanged.
        /// </summary>
        private void Combine(Transform parent, string label, List<CombineInstance> parts, Material material)
        {
            if (parent == null || parts.Count == 0 || material == null) return;
            Mesh mesh = new Mesh { name = label }; mesh.CombineMeshes(parts.ToArray(), true, true);
            // The pieces' geometry is now copied into the merged mesh, so they are freed;
            // DestroyImmediate is used outside play mode, where Destroy is not allowed.
            foreach (CombineInstance part in parts) { _owned.Remove(part.mesh); if (Application.isPlaying) Destroy(part.mesh); else DestroyImmediate(part.mesh); }
            // Parenting with worldPositionStays false keeps the piece transforms in the parent's
            // local space.
            _owned.Add(mesh); GameObject instance = new GameObject(label); instance.transform.SetParent(parent, false);
            instance.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer renderer = instance.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        private void OnDestroy()
        {
            // The null check covers assets already destroyed elsewhere.
            foreach (Object owned in _owned) if (owned != null) { if (Application.isPlaying) Destroy(owned); else DestroyImmediate(owned); }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>Cuts the hair the cap would have entered down to the rim left outside the hat.</summary>
    public sealed class GolferHatHair : MonoBehaviour
    {
        const MeshUpdateFlags Quietly = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds;

        const float CropReach = 0.0160f;
        const float CropFade  = 0.0080f;
        const float CropLift  = 0.0005f;

        /// <summary>How many hair vertices this instance has lowered onto the rim.</summary>
        public int LoweredCount { get; private set; }
        public int Removed      { get; private set; }

        /// <summary>Hair vertices moved down onto the rim, so they can be put back.</summary>
        readonly List<Lowered> _lowered = new List<Lowered>();

        /// <summary>The folded hair triangles, so they can be put back as they were.</summary>
        readonly List<Trimmed> _trimmed = new List<Trimmed>();
        public int              Cropped { get; private set; }

        /// <summary>Folds away the hair triangles under the hat on every readable hair mesh, lowers hair that rises above the rim, and paints stubble over the scalp where hair was taken away.</summary>
        public static GolferHatHair Trim(Animator body, Transform hat,
            Func<Vector3, Vector3, Vector3, bool> under, Color? crop, Func<Vector3, float> reach,
            Func<Vector3, float> scalp = null, Func<Vector3, float> rim = null)
        {
            var hair = hat.gameObject.AddComponent<GolferHatHair>();

            var head = body.isHuman && body.avatar != null ? body.GetBoneTransform(HumanBodyBones.Head) : null;

            // The scalp the hat sits on, and its normals.
            var skinPoints  = new List<Vector3>();
            var strandRoot  = new List<Vector3>();
            var strandNormal = new List<Vector3>();
            var cells       = new HashSet<Vector3Int>();
            var baked       = new Mesh();
            try
            {
                foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    var mesh = skin.sharedMesh;
                    if (mesh == null || !mesh.isReadable) continue;

                    var materials = skin.sharedMaterials;
                    bool hasHair = false;
                    // Only renderers with at least one hair material are worked on; the loop stops
                    // at whichever of submeshes or materials runs out first.
                    for (int s = 0; s < mesh.subMeshCount && s < materials.Length; s++) hasHair |= Named(materials[s], "hair");
                    if (!hasHair) continue;

                    // Baked with scale taken into account, matching the unscaled transform built
                    // on the next line.
                    skin.BakeMesh(baked, true);
                    var posed   = baked.vertices;
                    var normals = baked.normals;
                    // The hat-space transform leaves out the renderer's scale, since a baked mesh
                    // without scale baking already includes it.
                    var toHat   = hat.worldToLocalMatrix * Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                    var local   = new Vector3[posed.Length];
                    for (int v = 0; v < posed.Length; v++) local[v] = toHat.MultiplyPoint3x4(posed[v]);

                    // Submeshes can share an index range; each range is folded only once.
                    var handled = new HashSet<int>();

                    for (int s = 0; s < mesh.subMeshCount && s < materials.Length; s++)
                    {
                        var sub = mesh.GetSubMesh(s);
                        if (sub.topology != MeshTopology.Triangles || sub.indexCount == 0) continue;

                        if (Named(materials[s], "skin") && crop != null && head != null)
                        {
                            // The scalp is skin weighted almost wholly to the head or its children.
                            var weights = mesh.boneWeights;
                            var bones   = skin.bones;
                            var indices = mesh.GetTriangles(s, true);
                            for (int t = 0; t + 2 < indices.Length; t += 3)
                            {
                                bool one = true;
                                for (int k = 0; k < 3 && one; k++)
                                {
                                    int v = indices[t + k];
                                    // A triangle counts as scalp only if every corner has at least
                                    // 95 percent of its weight on one bone that is the head or a
                                    // child of it; an index out of range also rules it out.
                                    one = v < weights.Length && v < local.Length
                                       && weights[v].weight0 >= 0.95f
                                       && weights[v].boneIndex0 < bones.Length && bones[weights[v].boneIndex0] != null
                                       && bones[weights[v].boneIndex0].IsChildOf(head);
                                }
                                if (!one)
                                {
                                    // Vertices shared with the rest of the skin are marked so the stubble fades out on them.
                                    for (int k = 0; k < 3; k++) if (indices[t + k] < local.Length) cells.Add(Fine(local[indices[t + k]]));
                                    continue;
                                }
                                for (int k = 0; k < 3; k++)
                                {
                                    int v = indices[t + k];
                                    skinPoints.Add(local[v]);
                                    strandNormal.Add(v < normals.Length ? toHat.MultiplyVector(normals[v]).normalized : Vector3.up);
                                }
                            }
                        }
                        else if (Named(materials[s], "hair") && handled.Add(sub.indexStart))
                        {
                            var whole = mesh.GetTriangles(s, false);
                            // If the submesh's triangle count differs from its index count, it is
                            // left untouched, because the folded copy is written back over exactly
                            // that range.
                            if (whole.Length != sub.indexCount) continue;
                            var folded = (int[])whole.Clone();
                            int gone = 0;
                            for (int t = 0; t + 2 < whole.Length; t += 3)
                            {
                                int a = whole[t] + sub.baseVertex, b = whole[t + 1] + sub.baseVertex, c = whole[t + 2] + sub.baseVertex;
                                if (a >= local.Length || b >= local.Length || c >= local.Length || !under(local[a], local[b], local[c])) continue;
                                // A folded triangle repeats its first index three times, so it has
                                // no area and draws nothing while the index count and the other
                                // triangles stay unchanged.
                                folded[t + 1] = folded[t + 2] = whole[t];
                                strandRoot.Add(local[a]); strandRoot.Add(local[b]); strandRoot.Add(local[c]);
                                gone++;
                            }
                            // Nothing is recorded unless at least one triangle was folded and the
                            // write succeeded, so Restore only undoes ranges that really changed.
                            if (gone == 0 || !Write(mesh, sub.indexStart, folded)) continue;
                            hair._trimmed.Add(new Trimmed { mesh = mesh, start = sub.indexStart, whole = whole, folded = folded });
                            hair.Removed += gone;
                        }
                    }

                    // Hair rising above the rim is lowered onto it.
                    if (rim != null && head != null) hair.Lower(skin, mesh, local, toHat, rim, head);
                }
            }
            finally
            {
                // Outside play mode, Destroy cannot be used, so the temporary baked mesh is
                // destroyed immediately.
                if (Application.isPlaying) UnityEngine.Object.Destroy(baked);
                else                       UnityEngine.Object.DestroyImmediate(baked);
            }

            if (crop != null && skinPoints.Count > 0)
            {
                // Stubble is built only if hair was removed or a scalp function decides the cover
                // by itself.
                if (strandRoot.Count > 0 || scalp != null)
                    hair.Paint(strandRoot, skinPoints, strandNormal, crop.Value, reach != null ? EarFade(skinPoints, reach) : null, cells, scalp);
            }

            return hair;
        }

        /// <summary>Builds a stubble mesh over the scalp, faded by distance from the removed hair, and hangs it under the hat.</summary>
        void Paint(List<Vector3> roots, List<Vector3> scalp, List<Vector3> normals, Color hair,
            Func<Vector3, float> fade, HashSet<Vector3Int> bends, Func<Vector3, float> grows)
        {
            var cells = new Dictionary<Vector3Int, List<Vector3>>();
            foreach (var r in roots)
            {
                var key = Cell(r);
                if (!cells.TryGetValue(key, out var list)) cells.Add(key, list = new List<Vector3>());
                list.Add(r);
            }

            float FromRoot(Vector3 at)
            {
                // The search starts at CropReach squared, so anything farther than one cell
                // reports CropReach; checking the 27 neighbouring cells is then enough.
                float best = CropReach * CropReach;
                var c = Cell(at);
                for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    if (!cells.TryGetValue(new Vector3Int(c.x + x, c.y + y, c.z + z), out var list)) continue;
                    foreach (var r in list) best = Mathf.Min(best, (r - at).sqrMagnitude);
                }
                return Mathf.Sqrt(best);
            }

            var points  = new List<Vector3>();
            var shaded  = new List<Vector3>();
            var angles  = new List<Vector2>();
            var colours = new List<Color>();

            // By triangle rather than by vertex, so a shell meeting at a seam cannot step its height between two of them.
            var span    = new float[3];
            for (int t = 0; t + 2 < scalp.Count; t += 3)
            {
                for (int k = 0; k < 3; k++) span[k] = FromRoot(scalp[t + k]);

                var cover = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    // Full cover up to CropFade (8 mm) from the nearest removed root, easing to
                    // none at 16 mm. For example, 12 mm gives 1 - SmoothStep(0.5), which is 0.5.
                    float reach = 1f - Mathf.SmoothStep(0f, 1f, (span[k] - CropFade) / CropFade);
                    // Where given, the scalp function decides the cover instead of the distance to the removed hair.
                    float living = grows != null ? Mathf.Clamp01(grows(scalp[t + k])) : reach;
                    cover[k] = living * (fade != null ? fade(scalp[t + k]) : 1f);
                    // Skin vertices that also belong to non-head triangles get no stubble, so the
                    // shell never shows at the seam with the face or neck.
                    if (bends != null && bends.Contains(Fine(scalp[t + k]))) cover[k] = 0f;
                }
                // Triangles with no visible cover are left out.
                if (cover[0] < 0.01f && cover[1] < 0.01f && cover[2] < 0.01f) continue;

                // Unwound where a triangle straddles the wrap of the angle around the head, so that neither end is taken for the long way round.
                var around = new float[3];
                // Angle around the head's vertical axis is scaled to 14 units per full turn, so a
                // jump of more than 7 between corners means the triangle spans the wrap, and the
                // negative corners get one turn added.
                for (int k = 0; k < 3; k++) around[k] = Mathf.Atan2(scalp[t + k].x, scalp[t + k].z) / (2f * Mathf.PI) * 14f;
                float low = Mathf.Min(around[0], Mathf.Min(around[1], around[2])), high = Mathf.Max(around[0], Mathf.Max(around[1], around[2]));
                for (int k = 0; k < 3; k++) if (high - low > 7f && around[k] < 0f) around[k] += 14f;

                for (int k = 0; k < 3; k++)
                {
                    // Lifted 0.5 mm along the normal so the shell stays in front of the scalp it
                    // covers.
                    points.Add(scalp[t + k] + normals[t + k] * CropLift);
                    shaded.Add(normals[t + k]);
                    // The second texture coordinate is height divided by 0.042, so it does not
                    // depend on where the triangle sits around the head.
                    angles.Add(new Vector2(around[k], scalp[t + k].y / 0.042f));
                    colours.Add(new Color(1, 1, 1, cover[k]));
                }
            }
            if (points.Count == 0) return;

            var indices = new int[points.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;

            var mesh = new Mesh { name = "Hair crop" };
            mesh.SetVertices(points);
            mesh.SetNormals(shaded);
            mesh.SetUVs(0, angles);
            mesh.SetColors(colours);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();

            var rendered = GolferHatCloth.NewStubbleMaterial(hair);
            // Without a stubble material, the mesh is destroyed and no shell is added.
            if (rendered == null) { Destroy(mesh); return; }

            var cropped = new GameObject("Hair crop");
            cropped.transform.SetParent(transform, false);
            cropped.AddComponent<MeshFilter>().sharedMesh = mesh;
            var over = cropped.AddComponent<MeshRenderer>();
            over.sharedMaterial        = rendered;
            // The stubble casts no shadow.
            over.shadowCastingMode     = ShadowCastingMode.Off;
            Cropped = points.Count / 3;
        }

        /// <summary>A fade that keeps the stubble off the face, judged from the extent of the low scalp the reach test places outside the hat.</summary>
        static Func<Vector3, float> EarFade(List<Vector3> skin, Func<Vector3, float> reach)
        {
            float top = float.MinValue, back = float.MaxValue, front = float.MinValue;
            foreach (var p in skin)
            {
                // Only low skin (y below 0 in hat space) that the reach test puts beyond 1.04 is
                // measured; the 0.02 gap to the cutoff of 1.02 below leaves a band that is neither
                // measured nor cut.
                if (p.y >= 0 || reach(p) <= 1.04f) continue;
                top   = Mathf.Max(top, p.y);
                back  = Mathf.Min(back, p.z);
                front = Mathf.Max(front, p.z);
            }
            // With no such skin to measure, the fade never hides anything.
            if (top == float.MinValue) return _ => 1f;
            // Judged from above, from behind and from in front.
            return p =>
            {
                if (p.y < 0 && reach(p) > 1.02f) return 0f;
                float down  = Mathf.SmoothStep(0f, 1f, (p.y - top - 0.003f) / 0.010f);
                float behind = Mathf.SmoothStep(0f, 1f, (back - 0.006f - p.z) / 0.030f);
                // The frontal fade also needs the point to be no lower than 45 mm under the
                // measured top, so it stays off the cheeks.
                float before = Mathf.SmoothStep(0f, 1f, (p.z - front + 0.004f) / 0.010f) * Mathf.SmoothStep(0f, 1f, (p.y - (top - 0.045f)) / 0.015f);
                return Mathf.Max(down, Mathf.Max(behind, before));
            };
        }

        /// <summary>
        /// Fine rounds to tenths of a millimetre, so equal positions from different triangles land
        /// on the same key and a shared seam vertex is matched on every triangle that uses it.
        /// </summary>
        static Vector3Int Fine(Vector3 p) => new Vector3Int(
            Mathf.RoundToInt(p.x * 10000f), Mathf.RoundToInt(p.y * 10000f), Mathf.RoundToInt(p.z * 10000f));
        /// <summary>
        /// Cells are CropReach wide, so every root within CropReach of a point lies in its cell or
        /// one of the 26 around it.
        /// </summary>
        static Vector3Int Cell(Vector3 p)  => new Vector3Int(
            Mathf.FloorToInt(p.x / CropReach), Mathf.FloorToInt(p.y / CropReach), Mathf.FloorToInt(p.z / CropReach));

        struct Lowered { public Mesh mesh; public int[] indices; public Vector3[] were, are; }

        struct Trimmed { public Mesh mesh; public int start; public int[] whole, folded; }

        void Lower(SkinnedMeshRenderer skin, Mesh mesh, Vector3[] local, Matrix4x4 toHat, Func<Vector3, float> rim, Transform head)
        {
            var materials = skin.sharedMaterials;
            var onHair = new bool[mesh.vertexCount];
            bool any = false;
            for (int s = 0; s < mesh.subMeshCount && s < materials.Length; s++)
                if (Named(materials[s], "hair"))
                    foreach (int v in mesh.GetTriangles(s)) onHair[v] = any = true;
            if (!any) return;

            var posed    = mesh.vertices;
            var bindpose = mesh.bindposes;
            var bones    = skin.bones;
            var toWorld  = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
            var toLocal  = toWorld.inverse;
            var worldToHat = toHat.inverse;

            var lowered = new List<int>();
            var were    = new List<Vector3>();
            var are     = new List<Vector3>();

            // Skinning matrices by bone, so each hair is not rebuilt once per weight that reaches it.
            var skinning = new Dictionary<int, Matrix4x4>();
            Matrix4x4 Of(int bone)
            {
                // Each bone matrix is built once, then blended by weight; the blend is a plain
                // weighted sum of matrix entries, which is how linear skinning mixes bones.
                if (!skinning.TryGetValue(bone, out var m)) skinning[bone] = m = toLocal * bones[bone].localToWorldMatrix * bindpose[bone];
                return m;
            }

            var counts = mesh.GetBonesPerVertex();
            var all    = mesh.GetAllBoneWeights();
            // A bone count per vertex is needed to walk the flat weight array; if the counts do
            // not match the vertices, nothing is lowered.
            if (counts.Length != posed.Length) return;
            int start = 0;
            for (int v = 0; v < posed.Length; v++)
            {
                int n = counts[v];
                int first = start;
                // Weights for all vertices sit in one flat array; start walks past each vertex's
                // count, so it has to advance before any skip below.
                start += n;
                if (!onHair[v] || v >= local.Length) continue;
                // Measured in the hat's own space, because that is what the local positions are in.
                float top = rim(local[v]);
                // Vertices at or below the rim, and those where the rim function returns NaN, are
                // left where they are.
                if (float.IsNaN(top) || local[v].y <= top) continue;
                // The blended skinning matrix; a vertex with a missing bone is left alone.
                var matrix = Matrix4x4.zero;
                bool whole = n > 0;
                for (int k = first; k < first + n && whole; k++)
                {
                    var w = all[k];
                    if (w.weight <= 0f) continue;
                    if (w.boneIndex < 0 || w.boneIndex >= bones.Length || w.boneIndex >= bindpose.Length || bones[w.boneIndex] == null) { whole = false; break; }
                    var m = Of(w.boneIndex);
                    for (int i = 0; i < 16; i++) matrix[i] += w.weight * m[i];
                }
                if (!whole) continue;

                // Only moved when the blended matrix reproduces the baked position and can be inverted.
                var was       = worldToHat.MultiplyPoint3x4(local[v]);
                var now   = matrix.MultiplyPoint3x4(posed[v]) - was;
                // A vertex is only moved if re-skinning its bind-pose position lands within one
                // millimetre (squared 1e-6) of the baked one and the matrix can be inverted;
                // otherwise the put-back bind-pose position would not land on the rim.
                if (now.sqrMagnitude > 1e-6f || Mathf.Abs(matrix.determinant) < 1e-9f) continue;

                var there   = worldToHat.MultiplyPoint3x4(new Vector3(local[v].x, top, local[v].z));
                var restore = matrix.inverse;
                // The rim point is taken back through the inverse skinning matrix, so the
                // bind-pose vertex skins onto the rim in the current pose and nowhere else.
                var put     = restore.MultiplyPoint3x4(there);

                lowered.Add(v); were.Add(posed[v]); are.Add(put);
                posed[v] = put;
            }
            if (lowered.Count == 0) return;

            mesh.SetVertices(posed);
            _lowered.Add(new Lowered { mesh = mesh, indices = lowered.ToArray(), were = were.ToArray(), are = are.ToArray() });
            LoweredCount += lowered.Count;
        }

        /// <summary>Puts the meshes back as they were: done when the hat goes, since the index and vertex data belong to the shared asset.</summary>
        public void Restore()
        {
            foreach (var t in _trimmed)
                if (t.mesh != null && Holds(t.mesh, t.start, t.folded)) Write(t.mesh, t.start, t.whole);
            _trimmed.Clear();

            // Lowered vertices are put back only where nothing has moved them since.
            foreach (var l in _lowered)
            {
                // Indices are added in ascending vertex order, so the last one is the largest; a
                // mesh with fewer vertices than that cannot be the one that was lowered.
                if (l.mesh == null || l.mesh.vertexCount <= l.indices[l.indices.Length - 1]) continue;
                var posed = l.mesh.vertices;
                bool intact = true;
                // With a squared tolerance of 1e-10, a vertex counts as untouched only if it is
                // within 1e-5 of where it was lowered to.
                for (int i = 0; i < l.indices.Length && intact; i++) intact = (posed[l.indices[i]] - l.are[i]).sqrMagnitude < 1e-10f;
                if (!intact) continue;
                for (int i = 0; i < l.indices.Length; i++) posed[l.indices[i]] = l.were[i];
                l.mesh.SetVertices(posed);
            }
            _lowered.Clear();

            Removed = 0;
            LoweredCount = 0;
        }

        /// <summary>
        /// Destroying the component, for example with the hat, puts the shared meshes back.
        /// </summary>
        void OnDestroy() => Restore();

        static bool Write(Mesh mesh, int start, int[] indices)
        {
            // A write is refused if it would run past the end of what the submeshes cover.
            if (start < 0 || start + indices.Length > IndexCount(mesh)) return false;
            if (mesh.indexFormat == IndexFormat.UInt16)
            {
                var s = new ushort[indices.Length];
                for (int i = 0; i < indices.Length; i++) s[i] = (ushort)indices[i];
                // Indices are narrowed to 16 bits to match the buffer's format, and validation and
                // bounds are skipped.
                mesh.SetIndexBufferData(s, 0, start, s.Length, Quietly);
            }
            else mesh.SetIndexBufferData(indices, 0, start, indices.Length, Quietly);
            return true;
        }

        /// <summary>Whether the submesh over this range still holds exactly the given indices.</summary>
        static bool Holds(Mesh mesh, int start, int[] indices)
        {
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var sub = mesh.GetSubMesh(s);
                if (sub.indexStart != start || sub.indexCount != indices.Length) continue;
                var current = mesh.GetTriangles(s, false);
                if (current.Length != indices.Length) return false;
                for (int i = 0; i < current.Length; i++) if (current[i] != indices[i]) return false;
                return true;
            }
            return false;
        }

        /// <summary>One past the last index a sub-mesh refers to, which is what the buffer has to hold.</summary>
        static int IndexCount(Mesh mesh)
        {
            int needed = 0;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var sub = mesh.GetSubMesh(s);
                needed = Mathf.Max(needed, sub.indexStart + sub.indexCount);
            }
            return needed;
        }

        static bool Named(Material material, string what)
            => material != null
            && (material.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0
             || (material.shader != null && material.shader.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0));
    }
}

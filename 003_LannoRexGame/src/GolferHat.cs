/*
 * Builds procedural hat meshes (cap, visor, bucket), sizes them to a humanoid avatar's head and
 * attaches them to the head bone. Wear colours the caller's material, picks the wardrobe item and
 * calls PutOn. PutOn puts the avatar in a neutral pose, measures head vertices into a HeadFit
 * through TryFit and Measure, builds the mesh through Make, Build and the Shape helper, trims hair
 * through closures, then parents the hat to the head and restores every bone. CrownPoint,
 * BandPoint and BandDrop are the shared description of the crown and band. The cap panels, the
 * emblem, the cap-fit search and the hair-trimming tests all use them, so they agree on one
 * surface. VisibleHair and its callers decide which hairstyle shows under a hat, and TakeOff
 * destroys what PutOn created.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    public static partial class GolferHat
    {
        /// <summary>
        /// Hat kinds, compared with outfit.hat and with the kind passed to PutOn, Make and Build;
        /// Build returns null for any other string.
        /// </summary>
        public const string Cap = "cap";
        public const string Visor = "visor";
        public const string Bucket = "bucket";

        /// <summary>
        /// Measured head frame. centre is the band's middle point, and rotation looks along the
        /// body's forward with its up. Radii and crownHeight already include HairRoom. The cap*
        /// fields come from CapFit, and zero values make CapSize fall back to the plain radii.
        /// </summary>
        public struct HeadFit
        {
            public Vector3 centre;
            public Quaternion rotation;
            public float sideRadius, frontRadius, crownHeight;
            public float capSide, capFront, capHeight, capFlare;
        }

        public static bool HangsBelow(string hair)
        {
            // Exact, case-sensitive match against HangsBelowAHat; null is never a match.
            return hair != null && Array.IndexOf(HangsBelowAHat, hair) >= 0;
        }

        /// <summary>
        /// Under a cap or bucket, any hair other than "none" that does not hang below the hat is
        /// shown as "buzz". For example, cap plus "short" gives "buzz", cap plus "long" stays
        /// "long", and a visor leaves every hairstyle unchanged.
        /// </summary>
        public static string VisibleHair(GolferOutfit outfit)
        {
            if (outfit == null) return null;
            if ((outfit.hat == Cap || outfit.hat == Bucket) && outfit.hair != "none" && !HangsBelow(outfit.hair))
                return "buzz";
            return outfit.hair;
        }

        public static string VisibleBodyKey(GolferOutfit outfit)
        {
            // Null outfit yields null through the null-conditional call.
            return outfit?.KeyWithoutHatWithHair(VisibleHair(outfit));
        }

        public static GolferOutfit VisibleOutfit(GolferOutfit outfit)
        {
            if (outfit == null) return null;
            string hair = VisibleHair(outfit);
            // Returns the same instance when nothing changes; otherwise the swapped hair is
            // written to the object Clone returns, never to the caller's outfit.
            if (hair == outfit.hair) return outfit;
            var copy = outfit.Clone();
            copy.hair = hair;
            return copy;
        }

        public static GameObject Wear(Animator body, GolferWardrobe wardrobe,
            GolferOutfit outfit, Material material)
        {
            // Returns null when any argument is null, or when the picked item is missing or is
            // "none", so no hat is made.
            if (body == null || wardrobe == null || outfit == null || material == null) return null;
            bool female = outfit.body == "female";
            var item = GolferWardrobe.Pick(wardrobe.hats, outfit.hat, female);
            if (item == null || item.id == "none") return null;

            // The caller's material is recoloured in place, on _BaseColor and, when the shader has
            // it, on _Color as well.
            UmaBody.TryParse(outfit.hatColor, out Color colour);
            material.SetColor("_BaseColor", colour);
            if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
            GolferHatCloth.Dress(material);

            // crop carries the hair colour only when the outfit has hair and its colour string
            // parses; otherwise trimmed hair gets no crop colour.
            Color? crop = null;
            if (outfit.hair != "none" && UmaBody.TryParse(outfit.hairColor, out Color hair))
                crop = hair;
            return PutOn(body, item.RecipeFor(female), material, crop, HangsBelow(outfit.hair));
        }

        /// <summary>
        /// True when <paramref name="hat"/> was fitted against a body the avatar
        /// has since swapped out — the child having outgrown it. Comparing the
        /// renderer's <em>reference</em> rather than its bounds means a genuine
        /// morph change refits and one that happens to leave the bounds alone
        /// cannot hide.
        /// </summary>
        public static bool Outgrown(GameObject hat, Animator body)
        {
            // Returns false when the hat has no GolferHatFit, meaning PutOn did not create it, or
            // when the body currently has no renderer or mesh, so a missing body never triggers a
            // refit.
            if (hat == null || body == null) return false;
            var fit = hat.GetComponent<GolferHatFit>();
            if (fit == null) return false;
            var current = GolferPolo.BodyRenderer(body);
            return current != null && current.sharedMesh != null
                && (current != fit.body || current.sharedMesh != fit.mesh);
        }

        /// <summary>
        /// Remove a cap that has come off. SetActive alone leaves its meshes,
        /// renderer material and Emblem child stranded — the fit is gone but
        /// the hat is still there — which is the bug that made the cap persist.
        /// </summary>
        public static void TakeOff(GameObject hat)
        {
            // Deactivates first, and restores trimmed hair through GolferHatHair before anything
            // is destroyed. Every MeshFilter mesh, including those on inactive children, is
            // destroyed. Only child renderers lose their material: the root renderer's material is
            // the one passed in by the caller, while the Emblem material was created in Make.
            if (hat == null) return;
            hat.SetActive(false);
            var hairs = hat.GetComponent<GolferHatHair>();
            if (hairs != null) hairs.Restore();
            foreach (var filter in hat.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
            foreach (var renderer in hat.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.gameObject != hat && renderer.sharedMaterial != null)
                    UnityEngine.Object.Destroy(renderer.sharedMaterial);
            UnityEngine.Object.Destroy(hat);
        }

        public static Material NewMaterial(Material fallback)
        {
            // Prefers the URP Lit shader, else a copy of fallback, else returns null. Texture
            // slots and the normal, gloss and emission keywords are cleared, so the flat colour
            // Wear sets is all that shows, with low smoothness and no metal.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var material = shader != null ? new Material(shader)
                : fallback != null ? new Material(fallback) : null;
            if (material == null) return null;
            material.name = "Golfer Hat";
            foreach (var property in new[]
                     { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
                if (material.HasProperty(property)) material.SetTexture(property, null);
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_METALLICSPECGLOSSMAP");
            material.DisableKeyword("_EMISSION");
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.15f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            return material;
        }

        // ------------------------------------------------------------- fitting

        private const float HairRoom = 0.012f;
        private const float CapRoom = 0.007f;
        private const float CapLowest = 0.070f;
        private const float CapHighest = 0.115f;
        private const float CapTilt = 0.012f;

        // How far the crown leans back off plumb.
        private const float CapLean = 0.080f;

        /// <summary>
        /// CapBackShape is the crown-profile exponent at the back, against 0.5 at the front. The
        /// Square values are superellipse exponents blended front to back: 2 would be a plain
        /// ellipse, and larger values give squarer outlines.
        /// </summary>
        private const float CapFrontShape = 0.50f;
        private const float CapBackShape = 0.72f;
        private const float CapFrontSquare = 2.6f;
        private const float CapBackSquare = 2.2f;
        /// <summary>
        /// Six panels, each spanning 2π/6 of the angle around the crown.
        /// </summary>
        private const int CapPanels = 6;

        private const float BillReach = 0.072f;
        public const float BillSpan = 64f;
        private const float BillTip = 0.2f;
        public const float BillArch = 0.03f;
        /// <summary>
        /// Upper bound of the flare searched by CapFit and clamped by CapSize.
        /// </summary>
        private const float BillSeamShare = 0.4f;
        private const float BillThickness = 0.0035f;

        /// <summary>
        /// Needs a humanoid Animator with an avatar and a head bone, or returns null. The hat is
        /// made in world space at the neutral-pose fit and then parented with worldPositionStays,
        /// so it keeps that placement relative to the head once the real pose returns.
        /// </summary>
        public static GameObject PutOn(Animator body, string kind, Material material,
            Color? crop = null, bool hairHangs = false)
        {
            Transform head = body != null && body.isHuman && body.avatar != null
                ? body.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head == null) return null;

            // Fit against the neutral pose, then put every bone back where it was.
            var bones = body.GetComponentsInChildren<Transform>(true);
            var positions = new Vector3[bones.Length];
            var rotations = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                bones[i].GetLocalPositionAndRotation(out positions[i], out rotations[i]);
            var poser = new HumanPoseHandler(body.avatar, body.transform);
            var pose = default(HumanPose);
            poser.GetHumanPose(ref pose);
            try
            {
                // Zeroed muscles with identity body rotation, keeping the body position, gives the
                // same reference pose for measuring every time.
                var neutral = new HumanPose
                {
                    bodyPosition = pose.bodyPosition,
                    bodyRotation = Quaternion.identity,
                    muscles = new float[pose.muscles.Length]
                };
                poser.SetHumanPose(ref neutral);
                // The return value is ignored: on failure TryFit fills fit with Guess values,
                // which leave the cap fields zero, so a hat is still built from default sizes.
                TryFit(body, out HeadFit fit);
                var hat = Make(kind, fit, material, hairHangs);
                if (hat != null)
                {
                    // Only caps and buckets trim hair, matching VisibleHair. Trimming runs before
                    // reparenting, while hat and body are both still in the neutral pose.
                    if (kind == Cap || kind == Bucket)
                        TrimHair(body, hat.transform, kind, fit, crop, hairHangs);
                    hat.transform.SetParent(head, true);
                    // Records which body renderer and mesh the hat was fitted to; Outgrown
                    // compares against these.
                    var worn = hat.AddComponent<GolferHatFit>();
                    worn.body = GolferPolo.BodyRenderer(body);
                    worn.mesh = worn.body != null ? worn.body.sharedMesh : null;
                }
                return hat;
            }
            finally
            {
                // The handler is disposed before bones are restored; the null check skips
                // transforms destroyed in the meantime.
                poser.Dispose();
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] != null) bones[i].SetLocalPositionAndRotation(positions[i], rotations[i]);
            }
        }

        /// <summary>
        /// Builds the tests GolferHatHair.Trim receives. The closures treat p in the hat's frame,
        /// with the band at y = 0, z pointing forward and the angle from Atan2(x, z) being 0 at the
        /// front.
        /// </summary>
        private static void TrimHair(Animator body, Transform hat, string kind, HeadFit fit,
            Color? crop, bool hangs = false)
        {
            float side, front, tilt;
            // The cap uses CapSize, which falls back to the hair-inclusive radii when hair hangs,
            // and the same 0.012 tilt that CrownPoint's band uses. The bucket uses the Dome's
            // radii with a flat band.
            if (kind == Cap)
            {
                CapSize(fit, out side, out front, out _, out _, hangs);
                tilt = 0.012f;
            }
            else
            {
                side = fit.sideRadius + 0.004f;
                front = fit.frontRadius + 0.004f;
                tilt = 0f;
            }
            // Always the skull-based cap sizes, because overHair is false here; SkullReach
            // measures against them.
            CapSize(fit, out float skullSide, out float skullFront, out _);
            // The hanging-hair ceiling sits 0.004 above the band for a cap and 0.003 below it for
            // a bucket.
            float ceilingAboveBand = kind == Cap ? 0.004f : -0.003f;

            // Point is above the band by at least "above" and inside the band ellipse grown by
            // "reach". For example, x = 0.5·side and z = 0.5·front give 0.25 + 0.25 = 0.5, below
            // 1.12², so the point counts.
            bool Within(Vector3 p, float above, float reach)
            {
                if (p.y < BandDrop(Mathf.Atan2(p.x, p.z), tilt) + above) return false;
                float x = p.x / side;
                float z = p.z / front;
                return x * x + z * z < reach * reach;
            }

            // Covers a skirt down to 0.075 below the band wherever the normalised z is under 0.6.
            // Behind the centre, where z < −0.15, it reaches 0.13 below, deeper at the back than
            // at the front.
            bool UnderHat(Vector3 p)
            {
                float drop = BandDrop(Mathf.Atan2(p.x, p.z), tilt);
                float z = p.z / front;
                return p.y > drop - 0.075f && z < 0.6f || z < -0.15f && p.y > drop - 0.13f;
            }

            // Superellipse norm against the skull outline: 1 on the outline, below 1 inside. The
            // exponent goes from 2.6 at the front to 2.2 at the back.
            float SkullReach(Vector3 p)
            {
                float square = Mathf.Lerp(CapFrontSquare, CapBackSquare,
                    0.5f * (1f - Mathf.Cos(Mathf.Atan2(p.x, p.z))));
                return Mathf.Pow(Mathf.Pow(Mathf.Abs(p.x / skullSide), square)
                    + Mathf.Pow(Mathf.Abs(p.z / skullFront), square), 1f / square);
            }

            // back runs from 0 at the front to 1 at the back. The line sits 0.02 above the band at
            // the front, eases to 0.08 below over the sides (back 0.15–0.4), then to 0.075 below
            // toward the nape. At the very back it gives −0.075 + BandDrop(π, tilt).
            float HairLine(float theta)
            {
                float back = 0.5f * (1f - Mathf.Cos(theta));
                float sides = Mathf.SmoothStep(0f, 1f, (back - 0.15f) / 0.25f);
                float nape = Mathf.SmoothStep(0f, 1f, (back - 0.5f) / 0.5f);
                return Mathf.Lerp(Mathf.Lerp(0.02f, -0.08f, sides), -0.075f, nape) + BandDrop(theta, tilt);
            }

            float Fade(Vector3 p)
            {
                // 0 at the hairline, rising smoothly to 1 at 0.02 above it.
                float line = HairLine(Mathf.Atan2(p.x, p.z));
                return Mathf.SmoothStep(0f, 1f, (p.y - line) / 0.02f);
            }

            bool Covered(Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 middle = (a + b + c) / 3f;
                // When hair hangs, a triangle is covered only if its lowest corner is 0.006 above
                // the band at its centroid's angle, so hair below the hat is left in place.
                if (hangs)
                    return Mathf.Min(a.y, Mathf.Min(b.y, c.y))
                        > BandDrop(Mathf.Atan2(middle.x, middle.z), tilt) + 0.006f;
                // Otherwise the centroid must be inside 1.12 of the band or in the under-hat
                // skirt, or any corner must be 0.012 above the band within 1.35.
                return Within(middle, 0.002f, 1.12f) || UnderHat(middle)
                    || Within(a, 0.012f, 1.35f) || Within(b, 0.012f, 1.35f) || Within(c, 0.012f, 1.35f);
            }

            float Ceiling(Vector3 p)
            {
                return BandDrop(Mathf.Atan2(p.x, p.z), tilt) + ceilingAboveBand;
            }

            // The ceiling test is passed only when hair hangs; otherwise Trim receives null.
            GolferHatHair.Trim(body, hat, Covered, crop, SkullReach, Fade,
                hangs ? new Func<Vector3, float>(Ceiling) : null);
        }

        /// <summary>
        /// Uses vertices of every readable skinned mesh whose first bone index is the head or one
        /// of its descendants, baked in the current pose and taken relative to the head position.
        /// Material or shader names sort each vertex into hair or skull and flag eye vertices.
        /// Returns false with a Guess fit when Measure rejects the data.
        /// </summary>
        public static bool TryFit(Animator body, out HeadFit fit)
        {
            fit = default(HeadFit);
            Transform head = body != null && body.isHuman ? body.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head == null) return false;

            Vector3 up = body.transform.up;
            Vector3 forward = body.transform.forward;
            var skull = new List<Vector3>();
            var hair = new List<Vector3>();
            var eyeHeights = new List<float>();
            var baked = new Mesh();
            try
            {
                foreach (var skin in body.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    var mesh = skin.sharedMesh;
                    if (mesh == null || !mesh.isReadable) continue;
                    var bones = skin.bones;
                    var onHead = new bool[bones.Length];
                    for (int i = 0; i < bones.Length; i++)
                        onHead[i] = bones[i] != null && bones[i].IsChildOf(head);
                    var isHair = VerticesOf(skin, mesh, IsHair);
                    var isEye = VerticesOf(skin, mesh, IsEye);
                    var weights = mesh.boneWeights;
                    // BakeMesh with useScale already includes scale, so toWorld applies only
                    // position and rotation; putting scale in the matrix as well would apply it
                    // twice.
                    skin.BakeMesh(baked, true);
                    var vertices = baked.vertices;
                    var toWorld = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                    // Guards against a vertex array and a bone-weight array of different lengths.
                    int count = Mathf.Min(vertices.Length, weights.Length);
                    for (int v = 0; v < count; v++)
                    {
                        // Only the first bone index decides head membership; out-of-range indices
                        // are skipped.
                        int bone = weights[v].boneIndex0;
                        if (bone < 0 || bone >= onHead.Length || !onHead[bone]) continue;
                        Vector3 point = toWorld.MultiplyPoint3x4(vertices[v]) - head.position;
                        (isHair[v] ? hair : skull).Add(point);
                        if (isEye[v]) eyeHeights.Add(Vector3.Dot(point, up));
                    }
                }
            }
            finally
            {
                // Destroy is deferred and only allowed in play mode; edit-mode calls need
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(baked);
                else UnityEngine.Object.DestroyImmediate(baked);
            }

            bool hasEyes = Eyes(body, out Vector3 eyes);
            float eyeHeight = hasEyes ? Vector3.Dot(eyes - head.position, up) : float.NaN;
            // With at least 20 eye vertices, their median height replaces the eye-bone estimate;
            // with neither, the height stays NaN.
            if (eyeHeights.Count >= 20)
            {
                eyeHeights.Sort();
                eyeHeight = Percentile(eyeHeights, 0.5f);
            }
            if (Measure(skull, hair, up, forward, eyeHeight, out fit))
            {
                // Measure works on head-relative points, so the head position is added back to get
                // a world centre.
                fit.centre += head.position;
                return true;
            }
            fit = Guess(head, up, forward, hasEyes, eyes);
            return false;
        }

        public static bool Measure(List<Vector3> skull, Vector3 up, Vector3 forward, out HeadFit fit)
        {
            return Measure(skull, null, up, forward, float.NaN, out fit);
        }

        /// <summary>
        /// Needs 100 skull points. Heights use the 0.5% and 99.5% percentiles to ignore stray
        /// vertices, and the span must be 0.12–0.45. Without eyes, the band is 36% of the span
        /// below the top. With eyes, it is 0.045 above eye height, clamped to 0.06–0.12 below the
        /// top. For example, top 0.20 and eye height 0.09 give 0.135, inside [0.08, 0.14].
        /// </summary>
        public static bool Measure(List<Vector3> skull, List<Vector3> hair, Vector3 up, Vector3 forward,
            float eyeHeight, out HeadFit fit)
        {
            fit = default(HeadFit);
            if (skull == null || skull.Count < 100) return false;

            // With Unity's left-handed cross product, up × forward points to the body's right, so
            // left and right are the low and high ends along this axis.
            Vector3 side = Vector3.Cross(up, forward);
            var heights = new List<float>(skull.Count);
            foreach (var point in skull) heights.Add(Vector3.Dot(point, up));
            heights.Sort();
            float top = Percentile(heights, 0.995f);
            float bottom = Percentile(heights, 0.005f);
            float span = top - bottom;
            if (span < 0.12f || span > 0.45f) return false;

            float band = float.IsNaN(eyeHeight)
                ? top - 0.36f * span
                : Mathf.Clamp(eyeHeight + 0.045f, top - 0.12f, top - 0.06f);
            // Crown height is measured from the band, not from the head bone.
            float crown = top - band;
            if (!Slab(skull, up, forward, side, band, 0.02f,
                    out float left, out float right, out float back, out float front))
                return false;

            float halfSide = 0.5f * (right - left);
            float halfFront = 0.5f * (front - back);
            float skullSide = halfSide;
            float skullFront = halfFront;
            // At least 20 hair points may raise the crown by up to 0.05 and widen each half-width
            // by up to 0.025. The half-widths are never narrower than the skull, and a 0.003
            // margin is added to the hair extent.
            if (hair != null && hair.Count >= 20)
            {
                var hairHeights = new List<float>(hair.Count);
                foreach (var point in hair) hairHeights.Add(Vector3.Dot(point, up));
                hairHeights.Sort();
                crown += Mathf.Clamp(Percentile(hairHeights, 0.995f) - top, 0f, 0.05f);
                if (Slab(hair, up, forward, side, band, 0.1f,
                        out float hairLeft, out float hairRight, out float hairBack, out float hairFront))
                {
                    halfSide = Mathf.Clamp(0.5f * (hairRight - hairLeft) + 0.003f, halfSide, halfSide + 0.025f);
                    halfFront = Mathf.Clamp(0.5f * (hairFront - hairBack) + 0.003f, halfFront, halfFront + 0.025f);
                }
            }

            // The centre is the midpoint of the slab extents at band height, expressed back in
            // head-relative vectors.
            fit.centre = side * (0.5f * (left + right)) + up * band + forward * (0.5f * (back + front));
            fit.rotation = Quaternion.LookRotation(forward, up);
            fit.sideRadius = halfSide + HairRoom;
            fit.frontRadius = halfFront + HairRoom;
            fit.crownHeight = crown + HairRoom;
            // Cap sizes come from the skull alone, not the hair, plus CapRoom.
            CapFit(skull, fit.centre, up, forward, side, skullSide + CapRoom, skullFront + CapRoom,
                out fit.capSide, out fit.capFront, out fit.capHeight, out fit.capFlare);
            // Rejects implausibly small heads even when every earlier check passed.
            return fit.sideRadius > 0.04f && fit.frontRadius > 0.05f;
        }

        /// <summary>
        /// Works in the band frame and keeps only skull points more than 0.004 above the band.
        /// Height is the 99.8th percentile plus CapRoom, clamped to 0.070–0.115. With no points
        /// above the band, the height is CapLowest and there is no flare.
        /// </summary>
        private static void CapFit(List<Vector3> skull, Vector3 centre, Vector3 up, Vector3 forward, Vector3 side,
            float bandSide, float bandFront,
            out float capSide, out float capFront, out float capHeight, out float capFlare)
        {
            var crown = new List<Vector3>();
            var heights = new List<float>();
            foreach (var point in skull)
            {
                Vector3 offset = point - centre;
                var local = new Vector3(Vector3.Dot(offset, side), Vector3.Dot(offset, up), Vector3.Dot(offset, forward));
                if (local.y > 0.004f)
                {
                    crown.Add(local);
                    heights.Add(local.y);
                }
            }

            capSide = bandSide;
            capFront = bandFront;
            capFlare = 0f;
            if (crown.Count == 0)
            {
                capHeight = CapLowest;
                return;
            }
            heights.Sort();
            capHeight = Mathf.Clamp(Percentile(heights, 0.998f) + CapRoom, CapLowest, CapHighest);

            // Up to 0.5% of crown points may poke through, so 1000 points allow 5. The margin is
            // 0.002 expressed in normalised radius units.
            int allowed = Mathf.FloorToInt(0.005f * crown.Count);
            float margin = 0.002f / Mathf.Min(bandSide, bandFront);
            // Tries flares from 0 in 0.01 steps and keeps the first one that contains the skull;
            // if none does, the maximum flare is used.
            for (float flare = 0f; flare <= BillSeamShare; flare += 0.01f)
            {
                float top = capHeight;
                int outside = 0;
                foreach (var p in crown)
                {
                    if (p.y >= top) continue;
                    float theta = Mathf.Atan2(p.x, p.z);
                    float drop = BandDrop(theta, 0.012f);
                    // Inverts CrownPoint's height curve, y = drop + (height − drop)·sin(angle), to
                    // find the crown angle at this point's height. It then compares the point's
                    // superellipse reach, shifted by the lean, with the crown's scale there, using
                    // the same shape as CrownPoint without the puff.
                    float rise = Mathf.Asin(Mathf.Clamp01((p.y - drop) / (top - drop)));
                    float back = 0.5f * (1f - Mathf.Cos(theta));
                    float scale = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(rise)), Mathf.Lerp(0.5f, CapBackShape, back))
                        * (1f + flare * Bulge(rise / 1.5707964f));
                    float lean = CapLean * bandFront * Mathf.Sin(rise) * Mathf.Sin(rise);
                    float square = Mathf.Lerp(CapFrontSquare, CapBackSquare, back);
                    float reach = Mathf.Pow(Mathf.Pow(Mathf.Abs(p.x / bandSide), square)
                        + Mathf.Pow(Mathf.Abs((p.z + lean) / bandFront), square), 1f / square);
                    if (reach + margin > scale) outside++;
                }
                if (outside <= allowed)
                {
                    capFlare = flare;
                    return;
                }
            }
            capFlare = BillSeamShare;
        }

        /// <summary>
        /// Sine hump over the up parameter: 0 at the band, 1 at 0.375, back to 0 from 0.75 upward,
        /// so flare widens only the lower crown.
        /// </summary>
        internal static float Bulge(float up)
        {
            return Mathf.Sin(Mathf.PI * Mathf.Clamp01(up / 0.75f));
        }

        /// <summary>
        /// Takes points from 0.01 below to 0.015 above the band height and needs at least 20. The
        /// tail fraction trims each end, for example 2% for skull and 10% for hair. Extents are
        /// absolute projections, not offsets from the band centre.
        /// </summary>
        private static bool Slab(List<Vector3> points, Vector3 up, Vector3 forward, Vector3 side, float band, float tail,
            out float left, out float right, out float back, out float front)
        {
            left = right = back = front = 0f;
            var across = new List<float>();
            var along = new List<float>();
            foreach (var point in points)
            {
                float height = Vector3.Dot(point, up);
                if (height < band - 0.01f || height > band + 0.015f) continue;
                across.Add(Vector3.Dot(point, side));
                along.Add(Vector3.Dot(point, forward));
            }
            if (across.Count < 20) return false;
            across.Sort();
            along.Sort();
            left = Percentile(across, tail);
            right = Percentile(across, 1f - tail);
            back = Percentile(along, tail);
            front = Percentile(along, 1f - tail);
            return true;
        }

        /// <summary>
        /// Fixed sizes placed from the eye midpoint when eye bones exist, else 0.12 above the head
        /// bone. The cap fields stay zero.
        /// </summary>
        private static HeadFit Guess(Transform head, Vector3 up, Vector3 forward, bool hasEyes, Vector3 eyes)
        {
            return new HeadFit
            {
                centre = hasEyes ? eyes + up * 0.05f - forward * 0.09f : head.position + up * 0.12f,
                rotation = Quaternion.LookRotation(forward, up),
                sideRadius = 0.085f,
                frontRadius = 0.105f,
                crownHeight = 0.095f
            };
        }

        private static bool Eyes(Animator body, out Vector3 eyes)
        {
            // Eye bones give the midpoint of both eyes; if either is missing, there is no result.
            var left = body.GetBoneTransform(HumanBodyBones.LeftEye);
            var right = body.GetBoneTransform(HumanBodyBones.RightEye);
            bool found = left != null && right != null;
            eyes = found ? 0.5f * (left.position + right.position) : Vector3.zero;
            return found;
        }

        /// <summary>
        /// Nearest-rank lookup on an already sorted list. For example, 200 values at 0.995 round
        /// 198.005 to index 198.
        /// </summary>
        private static float Percentile(List<float> sorted, float fraction)
        {
            int index = Mathf.Clamp(Mathf.RoundToInt(fraction * (sorted.Count - 1)), 0, sorted.Count - 1);
            return sorted[index];
        }

        /// <summary>
        /// Pairs submesh i with material i, ignoring extra materials or submeshes. Every vertex
        /// referenced by a matching submesh's triangles is marked.
        /// </summary>
        private static bool[] VerticesOf(SkinnedMeshRenderer skin, Mesh mesh, Func<string, bool> what)
        {
            var marked = new bool[mesh.vertexCount];
            var materials = skin.sharedMaterials;
            for (int i = 0; i < mesh.subMeshCount && i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                if (what(material.name) || material.shader != null && what(material.shader.name))
                    foreach (int index in mesh.GetTriangles(i))
                        marked[index] = true;
            }
            return marked;
        }

        private static bool IsHair(string name)
        {
            return name != null && name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsEye(string name)
        {
            // Names containing "eye" qualify unless they also contain "lash" or "brow",
            // case-insensitively.
            return name != null
                && name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("lash", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("brow", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Places the hat at the fit's world centre and rotation. Only caps get an Emblem child,
        /// tinted from the cloth's _BaseColor (white if absent) and sized through the same CapSize
        /// call as Build, so it lies on the panels' surface.
        /// </summary>
        public static GameObject Make(string kind, HeadFit fit, Material material, bool overHair = false)
        {
            var mesh = Build(kind, fit, overHair);
            if (mesh == null) return null;

            var hat = new GameObject("Hat (" + kind + ")");
            hat.transform.SetPositionAndRotation(fit.centre, fit.rotation);
            hat.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = hat.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;

            if (kind == Cap)
            {
                Color cloth = material != null && material.HasProperty("_BaseColor")
                    ? material.GetColor("_BaseColor") : Color.white;
                var emblemMaterial = GolferHatCloth.NewEmblemMaterial(GolferHatCloth.EmblemThread(cloth));
                if (emblemMaterial != null)
                {
                    CapSize(fit, out float side, out float front, out float height, out float flare, overHair);
                    var emblem = new GameObject("Emblem");
                    emblem.transform.SetParent(hat.transform, false);
                    emblem.AddComponent<MeshFilter>().sharedMesh = Emblem(side, front, height, flare);
                    var emblemRenderer = emblem.AddComponent<MeshRenderer>();
                    emblemRenderer.sharedMaterial = emblemMaterial;
                    emblemRenderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            return hat;
        }

        /// <summary>
        /// Radius-only overload: the cap fields stay zero, so a cap is sized from these radii.
        /// </summary>
        public static Mesh Build(string kind, float side, float front, float crown)
        {
            return Build(kind, new HeadFit { sideRadius = side, frontRadius = front, crownHeight = crown }, false);
        }

        /// <summary>
        /// The cap is built from outer panels, an inward lining, a sweatband tilted like
        /// CrownPoint's band, a button just behind the crown top, and a bill. The visor is an
        /// enlarged band plus a bill. The bucket is a flat-topped dome with its height clamped to
        /// 0.070–0.12, plus a brim.
        /// </summary>
        public static Mesh Build(string kind, HeadFit fit, bool overHair = false)
        {
            float side = fit.sideRadius;
            float front = fit.frontRadius;
            float crown = fit.crownHeight;
            var shape = new Shape();
            switch (kind)
            {
                case Cap:
                    CapSize(fit, out float capSide, out float capFront, out float capHeight, out float flare, overHair);
                    shape.Panels(capSide, capFront, capHeight, flare, false);
                    shape.Panels(capSide, capFront, capHeight, flare, true);
                    shape.Sweatband(capSide, capFront, 0.012f);
                    shape.Button(new Vector3(0f, capHeight, -0.08f * capFront));
                    shape.Bill(capSide, capFront, BillReach, true);
                    break;
                case Visor:
                    shape.Band(side + 0.008f, front + 0.012f, 0.038f);
                    shape.Bill(side + 0.008f, front + 0.012f, CapLowest, false);
                    break;
                case Bucket:
                    shape.Dome(side + 0.004f, front + 0.004f, Mathf.Clamp(crown, CapLowest, 0.12f) + 0.01f, CapBackShape);
                    shape.Brim(side + 0.004f, front + 0.004f, 0.055f);
                    break;
                default:
                    return null;
            }
            return shape.ToMesh("Hat (" + kind + ")");
        }

        private static void CapSize(HeadFit fit, out float side, out float front, out float height)
        {
            CapSize(fit, out side, out front, out height, out _, false);
        }

        /// <summary>
        /// Measured cap sizes are used only when all three are positive and the hat is not over
        /// hair. Otherwise the radii and the clamped crown height are used, with no flare.
        /// </summary>
        private static void CapSize(HeadFit fit, out float side, out float front, out float height, out float flare,
            bool overHair = false)
        {
            bool measured = !overHair && fit.capSide > 0f && fit.capFront > 0f && fit.capHeight > 0f;
            side = measured ? fit.capSide : fit.sideRadius;
            front = measured ? fit.capFront : fit.frontRadius;
            height = measured ? fit.capHeight : Mathf.Clamp(fit.crownHeight, CapLowest, CapHighest);
            flare = measured ? Mathf.Clamp(fit.capFlare, 0f, BillSeamShare) : 0f;
        }

        /// <summary>
        /// Zero over the front half, where cos θ ≥ 0, falling to −tilt at the back. With tilt
        /// 0.012: θ = π gives −0.012, and θ = 2π/3 gives −0.012·0.5^1.5 ≈ −0.0042.
        /// </summary>
        internal static float BandDrop(float theta, float tilt)
        {
            return -tilt * Mathf.Pow(Mathf.Max(0f, -Mathf.Cos(theta)), 1.5f);
        }

        /// <summary>
        /// theta runs around from the front, up from band (0) to top (1), across within one panel
        /// (0–1), and fill sets the puff. Height rises along a sine from the band drop. Horizontal
        /// scale shrinks as cos^exponent (0.5 front, 0.72 back) and is widened by flare through
        /// Bulge. At up = 1, scale is 0, so the point sits on the axis, CapLean·front behind
        /// centre.
        /// </summary>
        internal static Vector3 CrownPoint(float side, float front, float height, float flare,
            float theta, float up, float across, float fill)
        {
            float back = 0.5f * (1f - Mathf.Cos(theta));
            float angle = up * 0.5f * Mathf.PI;
            float scale = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle)), Mathf.Lerp(0.5f, CapBackShape, back))
                * (1f + flare * Bulge(up));
            // The puff is zero at panel seams and at the band, and bulges mid-panel, up to 1.2% at
            // the back against 0.3% at the front.
            float puff = 1f + fill * Mathf.Lerp(0.003f, 0.012f, back)
                * Mathf.Sin(Mathf.PI * across) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, up * 1.4f));
            float drop = BandDrop(theta, 0.012f);
            float y = drop + (height - drop) * Mathf.Sin(angle);
            float lean = CapLean * front * Mathf.Sin(angle) * Mathf.Sin(angle);
            Vector3 band = BandPoint(side, front, theta, scale * puff);
            return new Vector3(band.x, y, band.z - lean);
        }

        /// <summary>
        /// Superellipse point: |sin|^(2/n) and |cos|^(2/n) with n blended front to back. θ = 0
        /// gives (0, 0, front·scale), and θ = π/2 gives (side·scale, 0, 0).
        /// </summary>
        internal static Vector3 BandPoint(float side, float front, float theta, float scale)
        {
            float power = 2f / Mathf.Lerp(CapFrontSquare, CapBackSquare, 0.5f * (1f - Mathf.Cos(theta)));
            float sin = Mathf.Sin(theta);
            float cos = Mathf.Cos(theta);
            return new Vector3(
                side * scale * Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), power),
                0f,
                front * scale * Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), power));
        }

        /// <summary>
        /// Walks the front meridian in 200 steps and spans the patch from 0.02 to 0.052 of arc
        /// length above the band. If 0.02 is never reached, the patch covers the whole meridian.
        /// </summary>
        private static Mesh Emblem(float side, float front, float height, float flare)
        {
            float from = 0f;
            float to = 1f;
            float walked = 0f;
            Vector3 previous = CrownPoint(side, front, height, flare, 0f, 0f, 0.5f, 0f);
            bool reachedEnd = false;
            for (int k = 1; k <= 200; k++)
            {
                float up = k / 200f;
                Vector3 point = CrownPoint(side, front, height, flare, 0f, up, 0.5f, 0f);
                walked += Vector3.Distance(point, previous);
                previous = point;
                if (walked >= 0.02f && from == 0f) from = up;
                if (walked >= 0.052f && !reachedEnd)
                {
                    to = up;
                    reachedEnd = true;
                }
            }

            float middle = CrownPoint(side, front, height, flare, 0f, 0.5f * (from + to), 0.5f, 0f).z;
            // Converts a 0.016 half-width into an angle, using the side radius scaled by how far
            // forward the middle sits. The floors of 0.3 and 0.05 keep the angle bounded.
            float halfAngle = 0.016f / Mathf.Max(0.05f, side * Mathf.Max(0.3f, middle / front));
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int row = 0; row <= 10; row++)
            {
                for (int column = 0; column <= 10; column++)
                {
                    float theta = Mathf.Lerp(-halfAngle, halfAngle, column / 10f);
                    float up = Mathf.Lerp(from, to, row / 10f);
                    Vector3 point = CrownPoint(side, front, height, flare, theta, up, 0.5f, 0f);
                    Vector3 across = CrownPoint(side, front, height, flare, theta + 0.01f, up, 0.5f, 0f)
                        - CrownPoint(side, front, height, flare, theta - 0.01f, up, 0.5f, 0f);
                    Vector3 along = CrownPoint(side, front, height, flare, theta, up + 0.01f, 0.5f, 0f)
                        - CrownPoint(side, front, height, flare, theta, up - 0.01f, 0.5f, 0f);
                    Vector3 normal = Vector3.Cross(along, across).normalized;
                    // Flips each normal to face away from the vertical axis, then lifts the vertex
                    // 0.0007 along it, so the patch sits just outside the panel surface instead of
                    // coinciding with it.
                    if (Vector3.Dot(normal, new Vector3(point.x, 0f, point.z)) < 0f) normal = -normal;
                    vertices.Add(point + normal * 0.0007f);
                    uvs.Add(new Vector2(column / 10f, row / 10f));
                }
            }
            for (int row = 0; row < 10; row++)
            {
                for (int column = 0; column < 10; column++)
                {
                    // 11 vertices per row, so corner + 11 is the vertex directly above.
                    int corner = row * 11 + column;
                    int next = corner + 1;
                    int above = corner + 11;
                    int aboveNext = above + 1;
                    triangles.Add(corner);
                    triangles.Add(next);
                    triangles.Add(above);
                    triangles.Add(next);
                    triangles.Add(aboveNext);
                    triangles.Add(above);
                }
            }

            var mesh = new Mesh { name = "Hat emblem" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Hairstyle ids VisibleHair keeps under a cap or bucket and that TrimHair treats as
        /// hanging.
        /// </summary>
        private static readonly string[] HangsBelowAHat = { "long", "long-swept", "curved-bob" };

        private sealed partial class Shape
        {
            /// <summary>
            /// Rings get 49 points, with the first and last coinciding to close the loop. 48
            /// divides into the 6- and 4-piece arcs (8 and 12 segments).
            /// </summary>
            private const int Around = 48;

            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            /// <summary>
            /// Each panel is a 17-row by 13-column grid. The lining skips the puff, shrinks 1.5%
            /// horizontally, drops 0.0015 and faces inward.
            /// </summary>
            public void Panels(float side, float front, float height, float flare, bool lining)
            {
                for (int panel = 0; panel < CapPanels; panel++)
                {
                    float from = panel * 2f * Mathf.PI / CapPanels;
                    float to = (panel + 1) * 2f * Mathf.PI / CapPanels;
                    var rows = new List<Vector3[]>();
                    for (int r = 0; r <= 16; r++)
                    {
                        float up = r / 16f;
                        var row = new Vector3[13];
                        for (int c = 0; c <= 12; c++)
                        {
                            float across = c / 12f;
                            Vector3 point = GolferHat.CrownPoint(side, front, height, flare,
                                Mathf.Lerp(from, to, across), up, across, lining ? 0f : 1f);
                            row[c] = lining ? new Vector3(point.x * 0.985f, point.y - 0.0015f, point.z * 0.985f) : point;
                        }
                        rows.Add(row);
                    }
                    Sheet(rows, !lining, GolferHatCloth.Panel);
                }
            }

            /// <summary>
            /// Six 9-point segments. An inward-facing strip 0.026 tall sits at 97.5% of the band,
            /// joined to the full band by an outward lip.
            /// </summary>
            public void Sweatband(float side, float front, float tilt)
            {
                for (int k = 0; k < 6; k++)
                {
                    var inner = new Vector3[9];
                    var top = new Vector3[9];
                    var outer = new Vector3[9];
                    for (int i = 0; i <= 8; i++)
                    {
                        float theta = (k + i / 8f) * 2f * Mathf.PI / 6f;
                        float drop = GolferHat.BandDrop(theta, tilt);
                        inner[i] = GolferHat.BandPoint(side, front, theta, 0.975f) + Vector3.up * drop;
                        top[i] = inner[i] + Vector3.up * 0.026f;
                        outer[i] = GolferHat.BandPoint(side, front, theta, 1f) + Vector3.up * drop;
                    }
                    Sheet(new List<Vector3[]> { inner, top }, false, GolferHatCloth.Sweatband);
                    Sheet(new List<Vector3[]> { inner, outer }, true, GolferHatCloth.Plain);
                }
            }

            /// <summary>
            /// With flatTop &gt; 0, height rises linearly while width narrows to flatTop at the
            /// top, closed by a flat disc. Otherwise a sine dome is used. The lining is Shrunk,
            /// which scales height too.
            /// </summary>
            public void Dome(float side, float front, float height, float flatTop)
            {
                var rings = new List<Vector3[]>();
                for (int r = 0; r <= 12; r++)
                {
                    float t = r / 12f;
                    float y, scale;
                    if (flatTop > 0f)
                    {
                        y = height * t;
                        scale = Mathf.Lerp(1f, flatTop, t * t);
                    }
                    else
                    {
                        float angle = t * 0.5f * Mathf.PI;
                        y = height * Mathf.Sin(angle);
                        scale = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle)), 0.55f);
                    }
                    rings.Add(Ring(side * scale, front * scale, y));
                }
                for (int k = 0; k < 6; k++)
                {
                    var rows = new List<Vector3[]>();
                    foreach (var ring in rings) rows.Add(Arc(ring, k, 6));
                    Sheet(rows, true, GolferHatCloth.Panel);
                }
                if (flatTop > 0f) Cap(rings[12], true);
                Sheet(Shrunk(rings, 0.992f), false, GolferHatCloth.Plain);
            }

            /// <summary>
            /// The visor band is full height at the front, easing to half height at the back, with
            /// a 3.5% taper at the top. The inside copy is shrunk horizontally only, and a top
            /// strip joins the two.
            /// </summary>
            public void Band(float side, float front, float height)
            {
                Vector3[] bottom = Ring(side, front, 0f);
                var rows = new List<Vector3[]> { bottom };
                for (int r = 1; r <= 4; r++)
                {
                    float t = r / 4f;
                    var row = new Vector3[bottom.Length];
                    for (int i = 0; i < bottom.Length; i++)
                    {
                        float back = 0.5f * (1f - Mathf.Cos(i / (float)Around * 2f * Mathf.PI));
                        float top = height * Mathf.Lerp(1f, 0.5f, Mathf.SmoothStep(0f, 1f, back));
                        float taper = 1f - 0.035f * t * t;
                        row[i] = new Vector3(bottom[i].x * taper, top * t, bottom[i].z * taper);
                    }
                    rows.Add(row);
                }
                for (int k = 0; k < 6; k++)
                {
                    var arcs = new List<Vector3[]>();
                    foreach (var row in rows) arcs.Add(Arc(row, k, 6));
                    Sheet(arcs, true, GolferHatCloth.Plain);
                }
                var inside = Shrunk(rows, 0.985f);
                for (int r = 0; r < inside.Count; r++)
                    for (int i = 0; i < inside[r].Length; i++)
                        inside[r][i].y = rows[r][i].y;
                Sheet(inside, false, GolferHatCloth.Sweatband);
                Sheet(new List<Vector3[]> { rows[4], inside[4] }, true, GolferHatCloth.Plain);
            }

            /// <summary>
            /// A small dome of radius 0.009, running from 0.002 below to 0.003 above the given
            /// point.
            /// </summary>
            public void Button(Vector3 top)
            {
                var rows = new List<Vector3[]>();
                for (int r = 0; r <= 4; r++)
                {
                    float angle = r / 4f * 0.5f * Mathf.PI;
                    Vector3[] ring = Ring(0.009f * Mathf.Cos(angle), 0.009f * Mathf.Cos(angle),
                        -0.002f + 0.005f * Mathf.Sin(angle));
                    rows.Add(Offset(ring, top));
                }
                Sheet(rows, true, GolferHatCloth.Plain);
            }

            /// <summary>
            /// The outer edge sits width out and droop lower. Top and underside sheets are 0.004
            /// apart, and a rim strip closes the edge.
            /// </summary>
            public void Brim(float side, float front, float width)
            {
                float droop = width * Mathf.Tan(0.41887903f);
                Vector3[] inner = Ring(side, front, 0f);
                Vector3[] outer = Ring(side + width, front + width, -droop);
                Vector3 half = Vector3.up * 0.002f;
                for (int k = 0; k < 4; k++)
                {
                    Vector3[] from = Arc(inner, k, 4);
                    Vector3[] to = Arc(outer, k, 4);
                    Sheet(new List<Vector3[]> { Offset(from, half), Offset(to, half) }, false, GolferHatCloth.BillTop);
                    Sheet(new List<Vector3[]> { Offset(from, -half), Offset(to, -half) }, true, GolferHatCloth.BillUnder);
                }
                Sheet(new List<Vector3[]> { Offset(outer, -half), Offset(outer, half) }, true, GolferHatCloth.Plain);
            }

            /// <summary>
            /// Plain ellipse, with angle 0 pointing to +z (front) and π/2 to +x.
            /// </summary>
            private static Vector3[] Ring(float side, float front, float y)
            {
                var ring = new Vector3[Around + 1];
                for (int i = 0; i <= Around; i++)
                {
                    float angle = i / (float)Around * 2f * Mathf.PI;
                    ring[i] = new Vector3(side * Mathf.Sin(angle), y, front * Mathf.Cos(angle));
                }
                return ring;
            }

            /// <summary>
            /// The k-th of pieces equal arcs, sharing endpoint vertices with its neighbours;
            /// ring.Length − 1 must divide by pieces.
            /// </summary>
            private static Vector3[] Arc(Vector3[] ring, int k, int pieces)
            {
                int length = (ring.Length - 1) / pieces;
                var arc = new Vector3[length + 1];
                Array.Copy(ring, k * length, arc, 0, length + 1);
                return arc;
            }

            private static Vector3[] Offset(Vector3[] ring, Vector3 by)
            {
                var moved = new Vector3[ring.Length];
                for (int i = 0; i < ring.Length; i++) moved[i] = ring[i] + by;
                return moved;
            }

            /// <summary>
            /// Scales all three coordinates, so callers that need the original heights reset y
            /// afterwards.
            /// </summary>
            private static List<Vector3[]> Shrunk(List<Vector3[]> rows, float scale)
            {
                var shrunk = new List<Vector3[]>();
                foreach (var row in rows)
                {
                    var smaller = new Vector3[row.Length];
                    for (int i = 0; i < row.Length; i++)
                        smaller[i] = new Vector3(row[i].x * scale, row[i].y * scale, row[i].z * scale);
                    shrunk.Add(smaller);
                }
                return shrunk;
            }

            /// <summary>
            /// Grid of rows by columns, with u across columns and v across rows; needs at least two
            /// columns. outward picks the winding, so the same grid faces either way.
            /// </summary>
            private void Sheet(List<Vector3[]> rows, bool outward, Rect cloth)
            {
                int start = _vertices.Count;
                int width = rows[0].Length;
                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        _vertices.Add(rows[r][c]);
                        _uvs.Add(new Vector2(cloth.x + cloth.width * c / (width - 1),
                            cloth.y + cloth.height * r / Mathf.Max(1, rows.Count - 1)));
                    }
                }
                for (int r = 0; r < rows.Count - 1; r++)
                {
                    for (int c = 0; c < width - 1; c++)
                    {
                        int corner = start + r * width + c;
                        int next = corner + 1;
                        int above = corner + width;
                        int aboveNext = above + 1;
                        if (outward)
                        {
                            _triangles.Add(corner);
                            _triangles.Add(next);
                            _triangles.Add(above);
                            _triangles.Add(next);
                            _triangles.Add(aboveNext);
                            _triangles.Add(above);
                        }
                        else
                        {
                            _triangles.Add(corner);
                            _triangles.Add(above);
                            _triangles.Add(next);
                            _triangles.Add(next);
                            _triangles.Add(above);
                            _triangles.Add(aboveNext);
                        }
                    }
                }
            }

            /// <summary>
            /// Fan from the average of the ring, excluding the duplicate closing point. upward
            /// picks the winding.
            /// </summary>
            private void Cap(Vector3[] ring, bool upward)
            {
                Rect cloth = GolferHatCloth.Plain;
                int start = _vertices.Count;
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < ring.Length - 1; i++) sum += ring[i];
                _vertices.Add(sum / (ring.Length - 1));
                _uvs.Add(cloth.center);
                for (int i = 0; i < ring.Length; i++)
                {
                    _vertices.Add(ring[i]);
                    float angle = i * 2f * Mathf.PI / (ring.Length - 1);
                    _uvs.Add(new Vector2(cloth.center.x + 0.5f * cloth.width * Mathf.Sin(angle),
                        cloth.center.y + 0.5f * cloth.height * Mathf.Cos(angle)));
                }
                for (int i = 0; i < ring.Length - 1; i++)
                {
                    _triangles.Add(start);
                    _triangles.Add(upward ? start + 1 + i : start + 2 + i);
                    _triangles.Add(upward ? start + 2 + i : start + 1 + i);
                }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}

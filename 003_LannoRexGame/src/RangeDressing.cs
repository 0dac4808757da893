using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Dresses a driving range after its markers have been built. Each target gets its
    /// own colour on its flag and frame, and a turf green with a paler collar beneath it.
    /// The distance lines are cut where they would cross those greens. A practice bay
    /// with a hitting strip and a bucket of range balls stands at the tee.
    /// </summary>
    public static class RangeDressing
    {
        const string LogCategory = "Range";

        const string MarkersName = "Distance Markers";
        const string LinePrefix = "Line ";

        // Points around the rim of a target green.
        const int GreenSegments = 64;

        // How far the paler collar reaches past a green's edge.
        const float CollarWidth = 1.5f;

        // Overlays have to clear the terrain they sit over so it does not flicker
        // through them.
        const float SurfaceLift = 0.005f;

        /// <summary>Least distance, in metres, kept between a green's rim and the point
        /// where the ground stops its collar.</summary>
        const float CollarMinimum = 0.2f;

        const string GroupName = "Target Green Surfaces";

        // The collar reaches at least this far past a green's radius.
        const float PaintCover = 0.9f;
        // Clearance kept between a green's collar and a distance line.
        const float LineClearance = 0.5f;
        // A line shorter than this is left out rather than split into stubs.
        const float ShortestLine = 0.5f;

        // Largest share of the view's field a line's nearness may take before the line
        // counts as too near.
        const float LineMaxShare = 0.0019f;

        // Brightest channel of a frame's colour.
        const float FrameCeiling = 1.5f;

        // Keep the painted guide scale near the slim strokes of a reference
        // driving range while the physical number boards stay proportional.
        public const float FrameWidthScale = 1.12f;
        public const float FrameHeightScale = 1.24f;

        // --- Hitting area --------------------------------------------------------------
        const float MatLip = 0.03f;
        const float MatSize = 1.6f;

        // ------------------------------------------------------------------ //
        //  The practice bay - a strip to hit off and somewhere to stand        //
        // ------------------------------------------------------------------ //

        // Holds everything the practice bay adds to the range.
        const string BayName = "Practice Bay";

        const float StripWidth = 0.42f;

        // The practice bucket: bottom radius, top radius and height, in metres.
        const float BucketBottomRadius = 0.13f;
        const float BucketTopRadius = 0.17f;
        const float BucketHeight = 0.25f;

        // Radius of one practice ball.
        const float RangeBallRadius = 0.02135f;

        // Where the bucket stands relative to the tee.
        static readonly Vector3 BucketOffset = new Vector3(1.9f, 0f, 0.15f);

        static readonly Color BucketColor = new Color(0.10f, 0.26f, 0.16f);

        static readonly Color RangeBallColor = new Color(0.93f, 0.92f, 0.86f);
        static readonly Color StripeColor = new Color(0.72f, 0.12f, 0.10f);

        /// <summary>The distinguishing colour of one target, repeating after five.</summary>
        public static Color TargetColor(int index) =>
            s_targetColors[Mathf.Abs(index) % s_targetColors.Length];

        static readonly Vector3 MarkerBallPosition = new Vector3(0f, 0.058f, 0f);
        static readonly Vector3 MarkerBallScale = new Vector3(0.15f, 0.13f, 0.15f);

        // The tints of a target's green disc and of its collar, over turf.
        static readonly Color DiscTint = new Color(1.06f, 1.12f, 1.02f);
        static readonly Color CollarTint = new Color(0.72f, 0.78f, 0.66f);

        // For a range whose terrain has no green turf layer.
        static readonly Color PlainDisc = new Color(0.46f, 0.70f, 0.29f);
        static readonly Color PlainCollar = new Color(0.30f, 0.46f, 0.18f);

        // Five colours that read apart at a glance.
        static readonly Color[] s_targetColors =
        {
            new Color(0.84f, 0.09f, 0.09f),
            new Color(0.98f, 0.52f, 0.12f),
            new Color(0.12f, 0.30f, 0.78f),
            new Color(0.96f, 0.78f, 0.15f),
            new Color(0.10f, 0.55f, 0.25f),
        };

        // Signs that stand too close together to read; they are hidden.
        static readonly string[] HiddenSigns = { "Sign 250 R", "Sign 300 L", "Sign 350 R" };

        /// <summary>Dresses markers that have already been built. Safe to call more than
        /// once on the same environment - it checks for what it adds before adding it.
        /// Returns the objects it created.</summary>
        public static List<Object> Apply(DrivingRange range)
        {
            var made = new List<Object>();
            Transform environment = range != null && range.Tee != null ? range.Tee.parent : null;
            if (environment == null) return made;

            DressTeeMarkers(environment);
            TrimMat(environment);
            // BuildBay hides the tee markers that DressTeeMarkers has just dressed, but only on
            // the call that first makes the bay.
            BuildBay(range, environment, made);
            HideCrowdedSigns(environment);
            WidenFrames(environment);
            ColorTargets(range, environment);
            // The greens are built before the lines are split, and both take the distance line's
            // material. LineMaterial reads a line whichever way it was cut.
            BuildTargetGreens(range, environment, made);
            SplitLinesAtGreens(range, environment, made);
            RangeBackdrop.Add(environment, made);
            return made;
        }

        /// <summary>The range's distance lines, whichever pieces they were split into -
        /// each has its own renderer and its own material, so each fades on its own.</summary>
        public static List<Renderer> DistanceLines(DrivingRange range)
        {
            var lines = new List<Renderer>();
            Transform environment = range != null && range.Tee != null ? range.Tee.parent : null;
            Transform markers = environment != null ? environment.Find(MarkersName) : null;
            if (markers == null) return lines;
            foreach (Transform child in markers)
            {
                if (child.name.StartsWith(LinePrefix) && child.TryGetComponent(out Renderer renderer))
                    lines.Add(renderer);
            }
            return lines;
        }

        /// <summary>Whether a line, seen from a perspective view above it, comes near enough
        /// to take more than a small share of the view's field.</summary>
        public static bool LineTooNear(Transform line, Camera view)
        {
            if (line == null || view == null || view.orthographic) return false;

            Vector3 toLine = view.transform.position - line.position;
            float depth = toLine.y;
            // A view level with or below the line never counts as too near. This also keeps the
            // division below away from zero.
            if (depth <= 0f) return false;

            // How far along the line the view sits, against its height above it.
            float along = Vector3.Dot(toLine, line.forward);
            float square = along * along + depth * depth;
            // Nearness grows with the line's length along z and falls off with the square of
            // distance. For example, a length of 2 seen from 10 m up and 0 m along gives 2 * 10 /
            // 100 = 0.2.
            float nearness = line.lossyScale.z * depth / square;

            // This is the height of the view's field at unit distance. At a 60 degree field it is
            // 2 * tan(30°) ≈ 1.155, so the limit is about 0.0019 * 1.155 ≈ 0.0022.
            float span = 2f * Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad);
            return nearness > LineMaxShare * span;
        }

        /// <summary>Turns each tee marker's block into a small ball that glows in its own
        /// colour, and hides the marker's base.</summary>
        static void DressTeeMarkers(Transform environment)
        {
            Mesh ball = null;
            MaterialPropertyBlock block = null;
            foreach (Transform child in environment)
            {
                if (child.name != "Tee Marker") continue;

                Transform blockMarker = child.Find("Block");
                if (blockMarker != null && blockMarker.TryGetComponent(out MeshFilter filter))
                {
                    if (ball == null) ball = BuiltinSphere();
                    if (ball != null)
                    {
                        filter.sharedMesh = ball;
                        blockMarker.localPosition = MarkerBallPosition;
                        blockMarker.localScale = MarkerBallScale;
                    }
                }

                if (blockMarker != null && blockMarker.TryGetComponent(out Renderer sphere)
                    && sphere.sharedMaterial != null && sphere.sharedMaterial.HasProperty("_BaseColor"))
                {
                    // The tee marker is the place the player aims from, so its colour
                    // also glows and reads at every light.
                    block ??= new MaterialPropertyBlock();
                    // The existing block is read first so that values already set on this renderer
                    // are kept, and only the emission is added.
                    sphere.GetPropertyBlock(block);
                    block.SetColor("_EmissionColor", sphere.sharedMaterial.GetColor("_BaseColor") * 0.55f);
                    sphere.SetPropertyBlock(block);
                }

                Transform pedestal = child.Find("Base");
                if (pedestal != null && pedestal.TryGetComponent(out MeshRenderer cylinder))
                    cylinder.enabled = false;
            }
        }

        /// <summary>
        /// The primitive is destroyed, but its mesh is the engine's shared sphere, so the returned
        /// mesh stays usable after the destroy.
        /// </summary>
        static Mesh BuiltinSphere()
        {
            // The unit sphere the engine itself uses - read off an engine primitive,
            // so it is the same mesh the scenes were authored against. Inactive, so
            // nothing it adds Updates or Renders.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            primitive.SetActive(false);
            Mesh sphere = primitive.GetComponent<MeshFilter>().sharedMesh;
            // Destroy is deferred to the end of the frame. The object is inactive in the meantime.
            Object.Destroy(primitive);
            return sphere;
        }

        // ------------------------------------------------------------------ //
        //  Practice bay                                                       //
        // ------------------------------------------------------------------ //

        /// <summary>Builds the practice bay once: hides the tee markers, lays a pale hitting
        /// strip down the mat and stands a bucket of striped range balls beside the tee.</summary>
        static void BuildBay(DrivingRange range, Transform environment, List<Object> made)
        {
            // The bay is built once. Its presence is the only guard, so deleting it lets a later
            // call rebuild it.
            if (environment.Find(BayName) != null) return;

            foreach (Transform child in environment)
            {
                if (child.name == "Tee Marker") child.gameObject.SetActive(false);
            }

            Transform hittingMat = environment.Find("Hitting Mat");
            Material lineMaterial = LineMaterial(environment);
            if (hittingMat == null || lineMaterial == null ||
                !hittingMat.TryGetComponent(out Renderer matRenderer) ||
                matRenderer.sharedMaterial == null)
                return;

            var bay = new GameObject(BayName).transform;
            bay.SetParent(environment, false);
            made.Add(bay.gameObject);

            Vector3 placed = range.Tee.position;

            // The hitting strip: a pale copy of the mat's material laid along the
            // mat's length, just below its top.
            var lineMaterialClone = new Material(matRenderer.sharedMaterial) { name = "Hitting Strip" };
            if (lineMaterialClone.HasProperty("_BaseColor"))
                lineMaterialClone.SetColor("_BaseColor", new Color(1.22f, 1.26f, 1.12f));
            if (lineMaterialClone.HasProperty("_BaseMap"))
                lineMaterialClone.SetTextureScale("_BaseMap", new Vector2(1f, 4f));
            made.Add(lineMaterialClone);

            GameObject strip = Piece(PrimitiveType.Cube, "Hitting Strip", bay, lineMaterialClone);
            float matTop = hittingMat.position.y + hittingMat.lossyScale.y * 0.5f;
            // The strip is 3 mm thick and 6 cm shorter than the mat, 3 cm at each end.
            strip.transform.localScale = new Vector3(StripWidth, 0.003f, hittingMat.lossyScale.z - 0.06f);
            // The strip's centre sits 0.3 mm under the mat's top, so its 3 mm thickness stands
            // about 1.2 mm above the mat.
            strip.transform.position = new Vector3(placed.x, matTop - 0.0003f, hittingMat.position.z);

            // The practice bucket and its balls. Painted rather than glowing: this is
            // a static prop, and an emissive material would keep shining at night.
            Material bucketMaterial = Tinted(lineMaterial, "Range Bucket", BucketColor, smoothness: 0.35f, made);
            Material ballMaterial = Tinted(lineMaterial, "Range Ball", RangeBallColor, smoothness: 0.55f, made);
            Material ballStripeMaterial = Tinted(lineMaterial, "Range Ball Stripe", StripeColor, smoothness: 0.4f, made);

            Vector3 bucketPosition = placed + BucketOffset;
            IGround ground = range.Ground;
            if (ground != null)
                bucketPosition.y = (float)ground.Sample(bucketPosition.x, bucketPosition.z).Height;
            var bucket = new GameObject("Range Bucket");
            bucket.transform.SetParent(bay, false);
            bucket.transform.position = bucketPosition;
            bucket.transform.rotation = Quaternion.Euler(0f, 23f, 0f);

            Mesh pail = Pail(BucketBottomRadius, BucketTopRadius, BucketHeight, 28);
            made.Add(pail);
            bucket.AddComponent<MeshFilter>().sharedMesh = pail;
            bucket.AddComponent<MeshRenderer>().sharedMaterial = bucketMaterial;

            // Four layers of balls, each laid in rings inside the bucket. A fixed seed
            // keeps the pile the same every time.
            Mesh rangeBall = BuiltinSphere();
            if (rangeBall == null) return;
            // The pile depends on the order and number of NextDouble calls. Any change to the
            // loops reshuffles every ball.
            var variation = new System.Random(921);
            for (int layer = 0; layer < 4; layer++)
            {
                // The layers are spaced 1.55 ball radii apart, about 3.3 cm, starting 22 cm up,
                // near the rim of the 25 cm bucket.
                float height = 0.22f + layer * RangeBallRadius * 1.55f;
                float bucketRadius = Mathf.Lerp(BucketBottomRadius, BucketTopRadius,
                    Mathf.Clamp01(height / BucketHeight)) - RangeBallRadius * 1.1f;
                // Each higher layer is 24% narrower, so the balls pile into a mound.
                float layerRadius = bucketRadius * (1f - 0.24f * layer);
                for (float ring = 0f; ring <= layerRadius + 0.0001f; ring += RangeBallRadius * 1.9f)
                {
                    // The centre ring holds a single ball. Other rings fit as many balls as the
                    // circumference allows at just over one diameter apart. For example, a ring at
                    // 0.041 m holds floor(0.255 / 0.0438) = 5 balls.
                    int count = ring < 0.001f ? 1 : Mathf.FloorToInt(Mathf.PI * 2f * ring / (RangeBallRadius * 2.05f));
                    float offset = (float)variation.NextDouble() * Mathf.PI * 2f;
                    for (int slot = 0; slot < count; slot++)
                    {
                        float angle = offset + slot * Mathf.PI * 2f / count;
                        Vector3 local = new Vector3(Mathf.Cos(angle) * ring,
                            height + (float)variation.NextDouble() * 0.006f,
                            Mathf.Sin(angle) * ring);
                        var item = new GameObject("Range Ball");
                        item.transform.SetParent(bucket.transform, false);
                        item.transform.localPosition = local;
                        item.transform.localRotation = Quaternion.Euler(
                            (float)variation.NextDouble() * 360f,
                            (float)variation.NextDouble() * 360f, 0f);
                        float diameter = RangeBallRadius * 2f;
                        item.transform.localScale = Vector3.one * diameter;
                        item.AddComponent<MeshFilter>().sharedMesh = rangeBall;
                        var r = item.AddComponent<MeshRenderer>();
                        r.sharedMaterial = ballMaterial;
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        // The stripe is a child of its ball, so it turns with it.
                        var stripAround = new GameObject("Stripe");
                        stripAround.transform.SetParent(item.transform, false);
                        // The stripe is a squashed sphere a hair wider than the ball, so it shows
                        // as a band around the equator.
                        stripAround.transform.localScale = new Vector3(1.012f, 0.22f, 1.012f);
                        stripAround.AddComponent<MeshFilter>().sharedMesh = rangeBall;
                        var stripeRenderer = stripAround.AddComponent<MeshRenderer>();
                        stripeRenderer.sharedMaterial = ballStripeMaterial;
                        stripeRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
            }
        }

        /// <summary>A primitive without its collider, parented and given a material.</summary>
        static GameObject Piece(PrimitiveType type, string name, Transform parent, Material material)
        {
            GameObject piece = GameObject.CreatePrimitive(type);
            piece.name = name;
            Object.Destroy(piece.GetComponent<Collider>());
            piece.transform.SetParent(parent, false);
            piece.GetComponent<Renderer>().sharedMaterial = material;
            return piece;
        }

        /// <summary>A copy of the template in a flat colour, without its texture and with
        /// the given smoothness. The copy is recorded as made.</summary>
        static Material Tinted(Material template, string name, Color color, float smoothness,
                               List<Object> made)
        {
            var material = new Material(template) { name = name };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            made.Add(material);
            return material;
        }

        /// <summary>A pail wider at the rim than at the floor, opening upward: an outer
        /// wall, an inner wall, a rim and a floor seen from both sides.</summary>
        static Mesh Pail(float bottom, float top, float height, int sides)
        {
            List<Vector3> vertices = new(), normals = new();
            List<int> triangles = new();
            // This is the wall's outward slope per metre of height. It tilts the wall normals
            // downward. For example, (0.17 - 0.13) / 0.25 = 0.16.
            float lean = (top - bottom) / height;

            // The outer wall, an inner wall a few millimetres in, the rim's outer band
            // and its flat top.
            AddWall(bottom, 0f, top, height, outward: true);
            AddWall(bottom - 0.006f, 0.010f, top - 0.006f, height, outward: false);
            AddWall(top + 0.006f, height - 0.012f, top + 0.006f, height + 0.002f, outward: true);
            AddWall(top + 0.006f, height + 0.002f, top - 0.006f, height + 0.002f, outward: true, Vector3.up);

            // The floor: an upper face slightly raised inside the inner wall and a lower
            // face on the ground.
            foreach (bool upward in new[] { true, false })
            {
                int start = vertices.Count;
                vertices.Add(Vector3.up * (upward ? 0.010f : 0f));
                normals.Add(upward ? Vector3.up : Vector3.down);
                for (int i = 0; i <= sides; i++)
                {
                    float angle = i * Mathf.PI * 2f / sides;
                    vertices.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (bottom - (upward ? 0.006f : 0f)) + Vector3.up * (upward ? 0.010f : 0f));
                    normals.Add(upward ? Vector3.up : Vector3.down);
                }
                for (int i = 0; i < sides; i++)
                {
                    // The two faces use opposite winding, so each one is seen from its own side.
                    if (upward) { triangles.Add(start); triangles.Add(start + i + 2); triangles.Add(start + i + 1); }
                    else { triangles.Add(start); triangles.Add(start + i + 1); triangles.Add(start + i + 2); }
                }
            }

            var mesh = new Mesh { name = "Range Bucket" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;

            // An open round shell between two rings, whose normals follow the pail's own
            // lean unless a flat normal is given.
            void AddWall(float r0, float y0, float r1, float y1, bool outward, Vector3? flat = null)
            {
                int start = vertices.Count;
                for (int i = 0; i <= sides; i++)
                {
                    float angle = i * Mathf.PI * 2f / sides;
                    Vector3 around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // The normal falls back to flat only when a flat normal is given, as for the
                    // rim's top.
                    Vector3 normal = flat ?? (around + Vector3.down * lean).normalized * (outward ? 1f : -1f);
                    vertices.Add(around * r0 + Vector3.up * y0);
                    vertices.Add(around * r1 + Vector3.up * y1);
                    normals.Add(normal);
                    normals.Add(normal);
                }
                for (int i = 0; i < sides; i++)
                {
                    int a = start + i * 2;
                    int b = a + 1;
                    int c = a + 2;
                    int d = a + 3;
                    // The inner wall is wound the other way, so it faces into the pail.
                    if (outward)
                    {
                        triangles.Add(a); triangles.Add(b); triangles.Add(c);
                        triangles.Add(c); triangles.Add(b); triangles.Add(d);
                    }
                    else
                    {
                        triangles.Add(a); triangles.Add(c); triangles.Add(b);
                        triangles.Add(c); triangles.Add(d); triangles.Add(b);
                    }
                }
            }
        }

        /// <summary>Gives the hitting mat's base a fixed square footprint.</summary>
        static void TrimMat(Transform environment)
        {
            Transform matBase = environment.Find("Hitting Mat Base");
            if (matBase == null) return;
            // This value is set outright rather than multiplied, so repeated calls leave the same
            // size.
            float scale = 1.66f;
            matBase.localScale = new Vector3(scale, matBase.localScale.y, scale);
        }

        static void HideCrowdedSigns(Transform environment)
        {
            Transform markers = environment.Find(MarkersName);
            if (markers == null) return;
            foreach (string childName in HiddenSigns)
            {
                Transform child = markers.Find(childName);
                if (child != null) child.gameObject.SetActive(false);
            }
        }

        /// <summary>Scales each marker's frame from its board, wider and taller than the
        /// board itself. Only the frame is changed.</summary>
        static void WidenFrames(Transform environment)
        {
            Transform markers = environment.Find(MarkersName);
            if (markers == null) return;
            foreach (Transform marker in markers)
            {
                Transform frame = marker.Find("Frame");
                Transform stand = marker.Find("Board");
                if (frame == null || stand == null) continue;
                Vector3 baseScale = stand.localScale;
                // The frame is scaled from the board, not from itself, so repeat calls do not grow
                // it. Its depth is kept.
                frame.localScale = new Vector3(
                    baseScale.x * FrameWidthScale, baseScale.y * FrameHeightScale,
                    frame.localScale.z);
            }
        }

        /// <summary>Tints each target's flag in the target's own colour, and the frames of
        /// its visible signs in a brightened version of it, so every target reads apart
        /// from the others.</summary>
        static void ColorTargets(DrivingRange range, Transform environment)
        {
            Transform targets = environment.Find("Targets");
            if (targets == null || range.TargetGreens.Count == 0) return;

            Transform markers = environment.Find(MarkersName);
            var instance = new MaterialPropertyBlock();
            var frameBlock = new MaterialPropertyBlock();
            foreach (Transform target in targets)
            {
                // A target takes the colour of the green it stands on, by index, not by its order
                // under "Targets".
                int index = NearestGreen(range, target.position);
                if (index < 0) continue;

                instance.SetColor("_BaseColor", TargetColor(index));
                Transform flag = target.Find("Flagstick/Flag");
                if (flag != null && flag.TryGetComponent(out Renderer flagRenderer))
                    flagRenderer.SetPropertyBlock(instance);

                // Signs are found only through a "Target N" name. Any other target gets its flag
                // coloured but no frames.
                if (markers == null || !target.name.StartsWith("Target ")) continue;

                // A target's number names its signs, one at each side.
                frameBlock.SetColor("_BaseColor", FrameColor(index));
                string number = target.name.Substring("Target ".Length);
                foreach (string side in new[] { " L", " R" })
                {
                    Transform frame = markers.Find("Sign " + number + side + "/Frame");
                    // Only frames still shown are tinted. This is why HideCrowdedSigns must run
                    // first in Apply.
                    if (frame != null && frame.gameObject.activeInHierarchy &&
                        frame.TryGetComponent(out Renderer frameRenderer))
                        frameRenderer.SetPropertyBlock(frameBlock);
                }
            }
        }

        static Color FrameColor(int index)
        {
            Color color = TargetColor(index);
            // The brightest channel is raised to FrameCeiling. For example, red (0.84, 0.09, 0.09)
            // is boosted by 1.5 / 0.84 ≈ 1.79 to about (1.5, 0.16, 0.16). The 0.01 floor keeps a
            // black colour from dividing by zero.
            float boost = FrameCeiling / Mathf.Max(0.01f, color.maxColorComponent);
            return new Color(color.r * boost, color.g * boost, color.b * boost, 1f);
        }

        /// <summary>Which green a target object belongs to - the nearest one across the
        /// ground, if it lies within two metres.</summary>
        static int NearestGreen(DrivingRange range, Vector3 position)
        {
            int nearest = -1;
            float nearestDistanceSquared = float.MaxValue;
            for (int i = 0; i < range.TargetGreens.Count; i++)
            {
                Vector3 offset = range.TargetGreens[i].center - position;
                float distanceSquared = offset.x * offset.x + offset.z * offset.z;
                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearest = i;
                }
            }
            // 4.0 is two metres squared. Only horizontal distance counts, so a target's height
            // over its green does not matter.
            return nearestDistanceSquared < 4.0f ? nearest : -1;
        }

        /// <summary>One turf disc under each target, with a paler collar around it. It
        /// has no collider, so a ball landing on it is not affected.</summary>
        static void BuildTargetGreens(DrivingRange range, Transform environment, List<Object> made)
        {
            if (environment.Find(GroupName) != null || range.TargetGreens.Count == 0) return;

            Material lineMaterial = LineMaterial(environment);
            if (lineMaterial == null)
            {
                GolfLog.Warn(LogCategory, "No distance line to take a material from: the target greens are not drawn.");
                return;
            }

            // When no course is set, the active terrain is used. With no terrain at all, the UVs
            // are taken from the world origin over a 1 m tile.
            Terrain terrain = range.Course != null ? range.Course.Terrain : Terrain.activeTerrain;
            TerrainLayer turf = GreenLayer(terrain);
            Vector3 terrainOrigin = terrain != null ? terrain.transform.position : Vector3.zero;
            Vector2 tile = turf != null ? turf.tileSize : Vector2.one;

            Material disc = SurfaceMaterial(lineMaterial, turf, turf != null ? DiscTint : PlainDisc, "Target Green");
            Material collar = SurfaceMaterial(lineMaterial, turf, turf != null ? CollarTint : PlainCollar, "Target Green Collar");
            made.Add(disc);
            made.Add(collar);

            var group = new GameObject(GroupName).transform;
            group.SetParent(environment, false);
            made.Add(group.gameObject);

            IGround ground = range.Ground;
            for (int i = 0; i < range.TargetGreens.Count; i++)
            {
                DrivingRange.TargetGreen green = range.TargetGreens[i];
                // Greens with no radius get no disc or collar, but they keep their index. This
                // means the colours and the later greens still line up with the target order.
                if (green.radius <= 0f) continue;
                Vector3 centre = green.center;
                // The surface rides SurfaceLift above the sampled ground so the terrain does not
                // show through.
                centre.y = (float)ground.Sample(centre.x, centre.z).Height + SurfaceLift;

                // The collar is measured against the ground's own height, without the lift added
                // to the centre.
                float[] collarEdge = CollarEdge(ground, green.center, green.radius, centre.y - SurfaceLift);
                float[] discEdge = DiscEdge(green.radius, i, collarEdge);
                float[] outerEdge = CollarOuterEdge(green.radius, discEdge, collarEdge);
                Mesh discMesh = DiscMesh(centre, discEdge, terrainOrigin, tile);
                Mesh collarMesh = CollarMesh(centre, discEdge, outerEdge, terrainOrigin, tile);
                made.Add(discMesh);
                made.Add(collarMesh);

                made.Add(SurfaceObject("Green " + i, group, centre, discMesh, disc));
                made.Add(SurfaceObject("Collar " + i, group, centre, collarMesh, collar));
            }
        }

        /// <summary>Splits every distance line where it would cross a green and its collar,
        /// keeping a clearance either side. Pieces shorter than ShortestLine are dropped;
        /// a line with no piece left is hidden. A line already split - one with a
        /// " (2)" sibling, or a piece itself - is never split again.</summary>
        static void SplitLinesAtGreens(DrivingRange range, Transform environment, List<Object> made)
        {
            Transform markers = environment.Find(MarkersName);
            if (markers == null || range.TargetGreens.Count == 0) return;

            var lines = new List<Transform>();
            foreach (Transform child in markers)
            {
                if (!child.name.StartsWith(LinePrefix)) continue;
                // Pieces made by an earlier split end in ")" and are never split themselves.
                if (child.name.EndsWith(")")) continue;
                // A line that already has a " (2)" piece was split before. Skipping it is what
                // makes Apply safe to repeat.
                if (markers.Find(child.name + " (2)") != null) continue;
                lines.Add(child);
            }

            var covered = new List<Vector2>();
            var pieces = new List<Vector2>();
            foreach (Transform line in lines)
            {
                // A line runs along its own right axis; greens are measured across and
                // along it.
                Vector3 centre = line.position;
                Vector3 across = line.right;
                Vector3 along = line.forward;
                // The line's x scale is its full length, so half is the distance from the centre
                // to each end.
                float half = line.localScale.x * 0.5f;

                covered.Clear();
                foreach (DrivingRange.TargetGreen green in range.TargetGreens)
                {
                    if (green.radius <= 0f) continue;
                    Vector3 offset = green.center - centre;
                    // Only greens whose centre lies within one radius of the line, measured along
                    // the line's forward axis, can cut it. A green farther off is skipped, even if
                    // its collar would reach.
                    if (Mathf.Abs(Vector3.Dot(offset, along)) >= green.radius) continue;

                    float lateral = Vector3.Dot(offset, across);
                    // Each cut spans the green, its collar and the clearance. For a 10 m green
                    // that is 10 + 1.5 + 0.5 = 12 m either side of the centre, clamped to the
                    // line's ends.
                    float reach = green.radius + CollarWidth + LineClearance;
                    float from = Mathf.Max(-half, lateral - reach);
                    float to = Mathf.Min(half, lateral + reach);
                    if (to > from) covered.Add(new Vector2(from, to));
                }
                if (covered.Count == 0) continue;

                // Cuts must be in order from the left end for the cursor walk below. Cuts that
                // overlap are merged because the cursor only moves forward.
                covered.Sort((a, b) => a.x.CompareTo(b.x));
                pieces.Clear();
                float cursor = -half;
                foreach (Vector2 interval in covered)
                {
                    // The gap before this cut becomes a piece only if it is at least ShortestLine
                    // long. For example, gaps of 0.4 m are dropped and 0.5 m is kept.
                    if (interval.x - cursor >= ShortestLine) pieces.Add(new Vector2(cursor, interval.x));
                    // Max rather than assignment, so a cut that lies inside an earlier, wider one
                    // cannot pull the cursor back.
                    cursor = Mathf.Max(cursor, interval.y);
                }
                if (half - cursor >= ShortestLine) pieces.Add(new Vector2(cursor, half));

                if (pieces.Count == 0)
                {
                    line.gameObject.SetActive(false);
                    continue;
                }

                string baseName = line.name;
                GameObject source = line.gameObject;
                // Pieces are walked from last to first so that the original line, reused as piece
                // 0, is still unscaled while the copies are made from it. Every copy therefore
                // clones the original size and material.
                for (int i = pieces.Count - 1; i >= 0; i--)
                {
                    Transform piece = i == 0 ? line : Object.Instantiate(source, markers).transform;
                    if (i > 0)
                    {
                        // Pieces are numbered from 2. The " (2)" sibling and the trailing ")" are
                        // what stop a later call from splitting this line again.
                        piece.name = baseName + " (" + (i + 1) + ")";
                        made.Add(piece.gameObject);
                    }
                    Vector2 interval = pieces[i];
                    // Each piece is centred on its interval. For example, an interval of -6 to -2
                    // puts the piece 4 m long at 4 m to the left of the original centre.
                    piece.position = centre + across * ((interval.x + interval.y) * 0.5f);
                    Vector3 scale = line.localScale;
                    scale.x = interval.y - interval.x;
                    piece.localScale = scale;
                }
            }
        }

        static Material LineMaterial(Transform environment)
        {
            Transform markers = environment.Find(MarkersName);
            if (markers == null) return null;
            foreach (Transform child in markers)
            {
                if (child.name.StartsWith(LinePrefix) &&
                    child.TryGetComponent(out MeshRenderer renderer) &&
                    renderer.sharedMaterial != null)
                    return renderer.sharedMaterial;
            }
            return null;
        }

        /// <summary>The terrain's green turf layer - a layer with a texture whose name says
        /// it is a green - or nothing, when the terrain has none.</summary>
        static TerrainLayer GreenLayer(Terrain terrain)
        {
            TerrainLayer[] layers = terrain != null && terrain.terrainData != null
                ? terrain.terrainData.terrainLayers : null;
            if (layers == null) return null;

            TerrainLayer found = null;
            foreach (TerrainLayer layer in layers)
            {
                if (layer == null || layer.diffuseTexture == null) continue;
                // "GreenLight" wins outright; otherwise the first layer whose name
                // starts with "Green".
                if (layer.name == "GreenLight") return layer;
                if (found == null && layer.name.StartsWith("Green")) found = layer;
            }
            return found;
        }

        /// <summary>One surface's material - a copy of the template carrying the turf's
        /// texture, if any, at an untiled scale, under the given tint.</summary>
        static Material SurfaceMaterial(Material template, TerrainLayer turf, Color tint, string name)
        {
            var material = new Material(template) { name = name };
            // The material is given no texture when there is no turf layer, so the plain tint
            // alone shows.
            material.SetTexture("_BaseMap", turf != null ? turf.diffuseTexture : null);
            material.SetTextureScale("_BaseMap", Vector2.one);
            material.SetTextureOffset("_BaseMap", Vector2.zero);
            material.SetColor("_BaseColor", tint);
            return material;
        }

        /// <summary>A fan from the centre to the rim. The UV is taken from the world
        /// position over the turf's tile - the same mapping the terrain uses - so the
        /// disc's texture lines up with the turf around it.</summary>
        static Mesh DiscMesh(Vector3 center, float[] edge, Vector3 terrainOrigin, Vector2 tile)
        {
            var vertices = new Vector3[GreenSegments + 1];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[GreenSegments * 3];

            uvs[0] = TurfUv(center, terrainOrigin, tile);
            for (int i = 0; i < GreenSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / GreenSegments;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * edge[i];
                uvs[i + 1] = TurfUv(center + vertices[i + 1], terrainOrigin, tile);

                triangles[i * 3] = 0;
                // The last triangle wraps back to the first rim vertex, closing the fan. The order
                // is chosen so that the faces point up.
                triangles[i * 3 + 1] = (i + 1) % GreenSegments + 1;
                triangles[i * 3 + 2] = i + 1;
            }

            return FlatMesh("Target Green", vertices, uvs, triangles);
        }

        /// <summary>A ring from the disc's edge to the collar's outer edge, with its UVs
        /// taken from world position like the disc's.</summary>
        static Mesh CollarMesh(Vector3 center, float[] disc, float[] outer, Vector3 terrainOrigin, Vector2 tile)
        {
            var vertices = new Vector3[GreenSegments * 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[GreenSegments * 6];
            for (int i = 0; i < GreenSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / GreenSegments;
                var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[i * 2] = around * disc[i];
                vertices[i * 2 + 1] = around * outer[i];
                uvs[i * 2] = TurfUv(center + vertices[i * 2], terrainOrigin, tile);
                uvs[i * 2 + 1] = TurfUv(center + vertices[i * 2 + 1], terrainOrigin, tile);

                int inner = i * 2;
                int outward = i * 2 + 1;
                // The last segment joins back to the first pair, closing the ring.
                int next = (i + 1) % GreenSegments * 2;
                int nextOutward = next + 1;
                int t = i * 6;
                triangles[t] = inner; triangles[t + 1] = nextOutward; triangles[t + 2] = outward;
                triangles[t + 3] = inner; triangles[t + 4] = next; triangles[t + 5] = nextOutward;
            }

            return FlatMesh("Target Green Collar", vertices, uvs, triangles);
        }

        /// <summary>Where a world point sits on the turf's tile - world units being what
        /// a terrain layer's tileSize counts, measured from the terrain's origin.</summary>
        static Vector2 TurfUv(Vector3 world, Vector3 terrainOrigin, Vector2 tile) =>
            new Vector2((world.x - terrainOrigin.x) / tile.x, (world.z - terrainOrigin.z) / tile.y);

        /// <summary>How far the collar may reach at each heading: out to its full width,
        /// or short of where the ground drops below the green or leaves the course.</summary>
        static float[] CollarEdge(IGround ground, Vector3 center, float radius, float level)
        {
            var reach = new float[GreenSegments];
            for (int i = 0; i < GreenSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / GreenSegments;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float max = radius + CollarWidth;
                // Samples are taken every 0.1 m from just past the rim out to the full collar
                // width. The 0.001 lets the last step at radius + 1.5 survive float drift.
                for (float d = radius + 0.1f; d <= radius + CollarWidth + 0.001f; d += 0.1f)
                {
                    Vector3 point = center + outward * d;
                    GroundSample here = ground.Sample(point.x, point.z);
                    // Down below the green's level, or off the course: either way the
                    // turf ends here, a little short of where it stopped.
                    if (here.Surface == SurfaceType.Native || here.Surface == SurfaceType.Native ||
                        here.Height < level - 0.004)
                    {
                        // The collar stops 0.3 m short of the first failing sample, but never
                        // closer than 0.1 m past the rim. For example, with a 10 m radius, a
                        // failure at 10.2 m gives max(10.1, 9.9) = 10.1.
                        max = Mathf.Max(radius + 0.1f, d - 0.3f);
                        break;
                    }
                }
                reach[i] = max;
            }
            // Each segment takes the least reach of itself and its neighbours, then the
            // mean of the three, so the edge comes out smooth rather than stepped.
            var widened = new float[GreenSegments];
            // Each segment first takes the least reach of itself and its two neighbours. This way,
            // one short heading also pulls in the headings beside it.
            for (int i = 0; i < GreenSegments; i++)
                widened[i] = Mathf.Min(reach[i], Mathf.Min(reach[(i + 1) % GreenSegments], reach[(i + GreenSegments - 1) % GreenSegments]));
            // The mean of three neighbours then smooths the steps. Both passes wrap around, so
            // segment 0 and segment 63 are neighbours.
            for (int i = 0; i < GreenSegments; i++)
                reach[i] = (widened[i] + widened[(i + 1) % GreenSegments] + widened[(i + GreenSegments - 1) % GreenSegments]) / 3f;
            return reach;
        }

        /// <summary>A green's gently wobbling rim, different for each target, held back
        /// from wherever the collar's edge comes close.</summary>
        static float[] DiscEdge(float radius, int index, float[] collarEdge)
        {
            float road = 1.7f * index;
            float cart = 2.9f * index;
            var edge = new float[GreenSegments];
            for (int i = 0; i < GreenSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / GreenSegments;
                // The wobble stays between 0.86 and 1. Each term is 0 to 0.09 and 0 to 0.05, so a
                // green is never drawn larger than its radius. The phases scale with the index, so
                // each target differs.
                float wobble = 1f
                    - 0.045f * (1f + Mathf.Sin(3f * angle + road))
                    - 0.025f * (1f + Mathf.Sin(5f * angle + cart));
                // The rim is held at least CollarMinimum inside where the ground stops the collar,
                // so the collar never has a negative width.
                edge[i] = Mathf.Min(radius * wobble, collarEdge[i] - CollarMinimum);
            }
            return edge;
        }

        /// <summary>The collar's outer edge: CollarWidth past the disc, at least PaintCover
        /// past the green's radius, and never past where the ground stops it.</summary>
        static float[] CollarOuterEdge(float radius, float[] disc, float[] collarEdge)
        {
            var edge = new float[GreenSegments];
            for (int i = 0; i < GreenSegments; i++)
                edge[i] = Mathf.Min(Mathf.Max(disc[i] + CollarWidth, radius + PaintCover), collarEdge[i]);
            return edge;
        }

        static GameObject SurfaceObject(string name, Transform parent, Vector3 position,
                                        Mesh mesh, Material material)
        {
            var surface = new GameObject(name);
            surface.transform.SetParent(parent, false);
            // The mesh is laid out about the green's centre with world-space UVs, so
            // the object stands there unrotated.
            surface.transform.SetPositionAndRotation(position, Quaternion.identity);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Lying flat on the ground, it has nothing to cast a shadow on.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return surface;
        }

        static Mesh FlatMesh(string name, Vector3[] vertices, Vector2[] uvs, int[] triangles)
        {
            // Every normal points straight up, so the flat surface is lit like level
            // ground.
            var normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;

            var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
            mesh.RecalculateBounds();
            // This frees the CPU copy. After it, the mesh's data can no longer be read from
            // script.
            mesh.UploadMeshData(markNoLongerReadable: true);
            return mesh;
        }
    }
}

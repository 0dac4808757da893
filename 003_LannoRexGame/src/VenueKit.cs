/*
 * Builds a carnival island's scenery at runtime from Unity's built-in primitives, procedurally
 * generated meshes and, when present, prefabs and a water material loaded from Resources. Small
 * helpers make cached flat or glowing materials (Paint, Glow) and named mesh renderers (Part), and
 * scale the cube, cylinder and sphere primitives into boxes, posts, balls and rods. The larger
 * builders (sea, lawn, deck, rails, skee lane, tents, booths, Ferris wheel, lights, balloons,
 * fences) are composed from those helpers. Terrain-following pieces sample the supplied VenueSite.
 * Each material, texture and generated mesh is recorded in one owned list, which Dispose tears
 * down through Gone.
 */
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// The venue's set builder. It puts the carnival island together from flat
    /// coloured primitives, generated meshes and, where present, imported models.
    /// Every mesh, material and texture it creates is owned here and destroyed
    /// on Dispose.
    /// </summary>
    internal sealed class VenueKit
    {
        /// <summary>
        /// Lazily filled by Cube, CylinderMesh and SphereMesh with Unity's shared built-in
        /// primitive meshes; these are never added to _owned, so Dispose leaves them alone.
        /// </summary>
        Mesh _cube;
        Mesh _cylinder;
        Mesh _sphere;
        /// <summary>
        /// Every generated material, texture and mesh is appended here as it is created, and
        /// Dispose passes each one to Gone.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Material cache for Paint, keyed by the name followed by the colour's RGBA hex string, so
        /// equal name and colour always resolve to one shared material.
        /// </summary>
        readonly Dictionary<string, Material> _paints = new Dictionary<string, Material>();

        /// <summary>
        /// True when the imported model pack is present under Resources; without
        /// it the venue falls back to primitive massing.
        /// </summary>
        public static bool Licensed =>
            Resources.Load<GameObject>("LannoRex/BlockBlast/Island/Palm") != null;

        /// <summary>
        /// Destroys everything in _owned, then empties both collections. After this, any cached
        /// material handed out earlier is a destroyed object, and later Paint calls build fresh
        /// ones.
        /// </summary>
        public void Dispose()
        {
            foreach (var thing in _owned)
            {
                Gone(thing);
            }

            _owned.Clear();
            // Clearing the cache matters: without it Paint would keep returning materials that
            // Gone has just destroyed.
            _paints.Clear();
        }

        // Paint — flat colour, no texture maps:

        public Material Paint(string name, Color color, float smoothness = 0.18f)
        {
            // Smoothness is not part of the key, so a second call with the same name and colour
            // returns the material made by the first call, with the first call's smoothness.
            var key = name + ColorUtility.ToHtmlStringRGBA(color);

            if (_paints.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // Prefers the URP Lit shader and falls back to the built-in Standard shader when URP's
            // shader cannot be found.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var material = new Material(shader != null ? shader : Shader.Find("Standard"))
            {
                name = "Venue " + name
            };
            // _BaseColor is the URP property and material.color drives the main colour of the
            // fallback shader, so both are set and either shader shows the colour.
            material.SetColor("_BaseColor", color);
            material.color = color;

            // Smoothness and metallic are set only where the shader exposes them; metallic is
            // forced to zero for a flat painted look.
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            // The material is both owned, so it is destroyed on Dispose, and cached, so later
            // identical requests reuse it.
            _owned.Add(material);
            _paints[key] = material;
            return material;
        }

        public Material Glow(string name, Color color, float strength = 3f)
        {
            // Glow goes through Paint under a "Glow " prefix, so it shares the cache, and a later
            // Glow with the same name and colour re-applies emission to that same material using
            // its own strength.
            var material = Paint("Glow " + name, color, 0.3f);

            // Emission is enabled only on shaders with an _EmissionColor property; without it the
            // material stays a plain paint.
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                // Emission is the colour scaled by strength. For example, a mid-grey 0.5 at the
                // default strength of 3 gives an HDR value of 1.5 in each channel.
                material.SetColor("_EmissionColor", color * strength);
            }

            return material;
        }

        // Pieces:

        public Transform Box(
            Transform parent,
            string name,
            Vector3 center,
            Vector3 size,
            Quaternion rotation,
            Material material)
        {
            // The built-in cube is one unit on each side, so size passes straight through as the
            // scale.
            return Part(parent, name, Cube(), material, center, rotation, size);
        }

        public Transform Cylinder(
            Transform parent,
            string name,
            Vector3 bottom,
            float radius,
            float height,
            Material material)
        {
            // The built-in cylinder is one unit wide and two units tall, centred on its origin.
            // The centre is therefore lifted half the height above bottom, the y scale is height *
            // 0.5 and the x and z scales are the diameter. For example, radius 0.5 and height 4
            // give scale (1, 2, 1) centred 2 m above bottom.
            return Part(
                parent,
                name,
                CylinderMesh(),
                material,
                bottom + Vector3.up * height * 0.5f,
                Quaternion.identity,
                new Vector3(radius * 2f, height * 0.5f, radius * 2f));
        }

        public Transform Ball(
            Transform parent,
            string name,
            Vector3 center,
            float radius,
            Material material)
        {
            // The built-in sphere has a diameter of one unit, so the scale is the diameter on
            // every axis.
            return Part(
                parent,
                name,
                SphereMesh(),
                material,
                center,
                Quaternion.identity,
                Vector3.one * radius * 2f);
        }

        /// <summary>A thin rod between two points — wires, cords, rails, frames.</summary>
        public Transform Rod(
            Transform parent,
            string name,
            Vector3 from,
            Vector3 to,
            float radius,
            Material material)
        {
            // The rod is a cylinder stood on the segment's midpoint and turned from local up onto
            // the segment's direction. For example, from (0,0,0) to (0,2,0) gives length 2, centre
            // (0,1,0) and a y scale of 1, which is a cylinder 2 m tall.
            var span = to - from;
            var length = span.magnitude;

            // Near-coincident points have no usable direction, so nothing is built and null is
            // returned; callers either ignore the result or check for null, as LocalRod does.
            if (length < 0.0001f)
            {
                return null;
            }

            return Part(
                parent,
                name,
                CylinderMesh(),
                material,
                (from + to) * 0.5f,
                Quaternion.FromToRotation(Vector3.up, span / length),
                new Vector3(radius * 2f, length * 0.5f, radius * 2f));
        }

        /// <summary>
        /// Creates a named GameObject carrying a MeshFilter and a MeshRenderer, using the shared
        /// mesh and material so neither is copied per piece.
        /// </summary>
        public Transform Part(
            Transform parent,
            string name,
            Mesh mesh,
            Material material,
            Vector3 position,
            Quaternion rotation,
            Vector3 scale)
        {
            var holder = new GameObject(name);
            // It is parented before placement, with worldPositionStays false. Position and
            // rotation are then applied in world space, while scale is local and so is multiplied
            // by any scale the parent has.
            holder.transform.SetParent(parent, false);
            holder.transform.SetPositionAndRotation(position, rotation);
            holder.transform.localScale = scale;
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = material;

            return holder.transform;
        }

        /// <summary>
        /// One of the imported models, stood on a point and scaled to a target
        /// height, cleaned of its own colliders so it can never catch a ball.
        /// The footprint is the union of the renderers' bounds after the model is
        /// placed at the origin with its yaw.
        /// </summary>
        public Transform Model(
            Transform parent,
            string name,
            Vector3 bottom,
            float height,
            float yaw = 0f)
        {
            // The name picks a prefab from the island model folder; when that prefab is absent,
            // null is returned and nothing is instantiated.
            var prefab = Resources.Load<GameObject>("LannoRex/BlockBlast/Island/" + name);

            if (prefab == null)
            {
                return null;
            }

            var model = UnityEngine.Object.Instantiate(prefab);
            // The model is measured at the origin with only its yaw applied, so the renderer
            // bounds describe its own footprint in that orientation.
            model.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0f, yaw, 0f));
            var renderers = model.GetComponentsInChildren<Renderer>();

            // A model with no renderers cannot be measured, so the fresh instance is destroyed
            // before null is returned.
            if (renderers.Length == 0)
            {
                Gone(model);
                return null;
            }

            // The union of every renderer's bounds, grown one renderer at a time from the first.
            var footprint = renderers[0].bounds;

            for (var r = 1; r < renderers.Length; r++)
            {
                footprint.Encapsulate(renderers[r].bounds);
            }

            // Removes every collider in the instance through Gone; in play mode that removal is
            // deferred to the end of the frame.
            foreach (var collider in model.GetComponentsInChildren<Collider>())
            {
                Gone(collider);
            }

            // The scale maps the footprint's height onto the requested height, and the 0.01 floor
            // guards against flat models. For example, a 3 m tall model asked for 6 m is scaled by
            // 2.
            var scale = height / Mathf.Max(0.01f, footprint.size.y);
            var holder = new GameObject("Venue " + name).transform;
            holder.SetParent(parent, false);
            holder.position = bottom;
            holder.localScale = Vector3.one * scale;
            model.transform.SetParent(holder, false);
            // Offsetting the model by its footprint's centre x/z and its lowest y puts the middle
            // of its base on the holder origin, so after scaling it stands exactly on bottom.
            model.transform.localPosition =
                -new Vector3(footprint.center.x, footprint.min.y, footprint.center.z);

            return holder;
        }

        // Ocean, lawn and the parking lot:

        /// <summary>
        /// The open sea — one large quad at sea level. It uses the imported water
        /// material re-tinted to the venue's colours when present, else the ocean
        /// shader, else a flat paint.
        /// </summary>
        public Transform Sea(
            Transform parent,
            Vector3 center,
            float level,
            Color deep,
            Color shallow)
        {
            // A single 3000 m square, centred under the given point.
            const float size = 3000f;
            var mesh = new Mesh { name = "Venue sea" };
            mesh.vertices = new[]
            {
                new Vector3(-size * 0.5f, 0f, -size * 0.5f),
                new Vector3(-size * 0.5f, 0f, size * 0.5f),
                new Vector3(size * 0.5f, 0f, size * 0.5f),
                new Vector3(size * 0.5f, 0f, -size * 0.5f)
            };
            // The UVs run 0 to 1 across the whole quad, one copy of the texture over the full 3000
            // m.
            mesh.uv = new[] { Vector2.zero, new Vector2(0f, 1f), Vector2.one, new Vector2(1f, 0f) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // The mesh is built in local space at height zero; the holder created by Part supplies
            // the sea level and the horizontal centre.
            _owned.Add(mesh);

            Material material;
            var purchased = Resources.Load<Material>("LannoRex/BlockBlast/Island/Water");
            if (purchased != null)
            {
                // Copying the loaded material before tinting keeps the Resources asset itself
                // unchanged. The Fresnel colour is set halfway between deep and shallow.
                material = new Material(purchased) { name = "Venue sea" };

                if (material.HasProperty("_DeepColor"))
                {
                    material.SetColor("_DeepColor", deep);
                }

                if (material.HasProperty("_ShallowColor"))
                {
                    material.SetColor("_ShallowColor", shallow);
                }

                if (material.HasProperty("_FresnelColor"))
                {
                    material.SetColor("_FresnelColor", Color.Lerp(deep, shallow, 0.5f));
                }
            }
            else
            {
                var shader = Shader.Find("LannoRex/BlastOcean");
                // The flat fallback is a copy of the cached "Sea" paint, so the copy can be owned
                // and destroyed separately without touching the cached material.
                material = shader != null
                    ? new Material(shader) { name = "Venue sea" }
                    : new Material(Paint("Sea", deep)); // flat fallback if the shader is missing
                if (material.HasProperty("_Island"))
                {
                    material.SetVector("_Island", new Vector4(0.01f, 0.01f, 0f, 0f));
                }
            }
            // Whichever branch ran, the sea material is a new instance and is added to the owned
            // list.
            _owned.Add(material);

            var sea = Part(parent, "Venue sea", mesh, material,
                new Vector3(center.x, level, center.z), Quaternion.identity, Vector3.one);
            // A quad this size would throw shadows across the whole scene, so shadow casting is
            // turned off.
            sea.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            return sea;
        }

        /// <summary>
        /// The island's turf: a ground patch laid over the site's survey, plus a
        /// wide flat cap beneath it around the tee.
        /// </summary>
        public void Lawn(
            Transform parent,
            VenueSite site,
            float fromAlong,
            float toAlong,
            float halfWidth,
            Color grass)
        {
            // Low smoothness gives the turf a matte look; the one material is shared by the patch
            // and the cap.
            var lawn = Paint("Lawn", grass, 0.05f);
            // The turf patch samples the survey every 5 m, with no lift.
            var ground = GroundPatch(parent, "Venue lawn", site, fromAlong, toAlong, halfWidth, 5f, 0f, lawn);
            ground.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;

            // A flat cap just below the field height, so the ground never runs out
            // past the sloped site mesh.
            var cap = Cylinder(parent, "Venue far lawn", new Vector3(
                site.Tee.x, site.FieldHeight - 0.25f, site.Tee.z), 1500f, 0.2f, lawn);
            // The cap is 3000 m across, the sea's size, with its top 0.05 m under the field height
            // (0.25 down, 0.2 tall), so the sloped patch stays visible above it.
            cap.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// A grid laid over the site — points from the site's own survey, `step`
        /// metres apart, `lift` metres above it.
        /// </summary>
        public Transform GroundPatch(
            Transform parent,
            string name,
            VenueSite site,
            float fromAlong,
            float toAlong,
            float halfWidth,
            float step,
            float lift,
            Material material)
        {
            // The strip is split into whole cells no larger than step, and there is always at
            // least one. For example, 0 to 23 m at a step of 5 gives 5 rows of 4.6 m, and a half
            // width of 12 gives ceil(24 / 5) = 5 columns of 4.8 m.
            var rows = Mathf.Max(1, Mathf.CeilToInt((toAlong - fromAlong) / step));
            var columns = Mathf.Max(1, Mathf.CeilToInt(halfWidth * 2f / step));
            // The vertex grid is (rows + 1) by (columns + 1), stored row by row, so vertex (i, j)
            // sits at index i * (columns + 1) + j.
            var vertices = new List<Vector3>((rows + 1) * (columns + 1));
            var uv = new List<Vector2>(vertices.Capacity);

            for (var i = 0; i <= rows; i++)
            {
                for (var j = 0; j <= columns; j++)
                {
                    var along = Mathf.Lerp(fromAlong, toAlong, (float)i / rows);
                    var across = Mathf.Lerp(-halfWidth, halfWidth, (float)j / columns);
                    // Each point comes from site.At in along/across coordinates, so the patch
                    // follows the surveyed ground at the given lift.
                    vertices.Add(site.At(along, across, lift));
                    // The UVs are 0.1 per metre, so a texture repeats every 10 m.
                    uv.Add(new Vector2(across, along) * 0.1f);
                }
            }

            var triangles = new List<int>(rows * columns * 6);

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    // a is the cell's near-left corner, b the same column one row further along,
                    // and a + 1 and b + 1 are their neighbours across, giving two triangles per
                    // cell.
                    int a = i * (columns + 1) + j;
                    int b = a + columns + 1;

                    // Wind each triangle so it faces up.
                    FacingUp(vertices, triangles, a, b, a + 1);
                    FacingUp(vertices, triangles, a + 1, b, b + 1);
                }
            }

            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // stop at 65535.
            var mesh = new Mesh
            {
                name = name,
                indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _owned.Add(mesh);

            // The vertices are used as given, with the holder at the world origin and unrotated,
            // so they are not offset a second time.
            return Part(parent, name, mesh, material, Vector3.zero, Quaternion.identity, Vector3.one);
        }

        static void FacingUp(List<Vector3> vertices, List<int> triangles, int a, int b, int c)
        {
            // The cross product of the two edges gives the triangle's normal for the order a, b,
            // c; when its y is negative, b and c are swapped so the face points up.
            var through = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            var up = through.y >= 0f;
            triangles.Add(a);
            triangles.Add(up ? b : c);
            triangles.Add(up ? c : b);
        }

        /// <summary>A dock cut from planks, over pilings planted in the sea.</summary>
        public void Deck(
            Transform parent,
            VenueSite site,
            float fromAlong,
            float toAlong,
            float width,
            float seaLevel,
            Material planks,
            Material piling)
        {
            // Planks in four-metre lengths along the dock, with a seam every 1.2 m.
            var seam = Paint("Deck seam", new Color(0.33f, 0.21f, 0.12f), 0.18f);

            // The dock is laid in 4 m segments, with the last one shortened to end at toAlong; the
            // 0.01 margin stops a near-zero sliver from being started.
            for (var at = fromAlong; at < toAlong - 0.01f; at += 4f)
            {
                var next = Mathf.Min(toAlong, at + 4f);
                var from = site.At(at, 0f, 0f);
                var to = site.At(next, 0f, 0f);
                var run = to - from;
                var length = run.magnitude;

                // Segments under 5 cm are skipped because they have no reliable direction for
                // LookRotation.
                if (length < 0.05f)
                {
                    continue;
                }

                // Each plank box is aligned with its segment, so the deck tilts with the surveyed
                // slope.
                var rotation = Quaternion.LookRotation(run / length, Vector3.up);
                var up = rotation * Vector3.up;
                // The 0.16 m plank is centred 0.08 m below the surface so its top lies on the
                // surveyed line, and the extra 0.04 m of length overlaps the next segment to hide
                // joins.
                Box(
                    parent,
                    "Deck",
                    (from + to) * 0.5f - up * 0.08f,
                    new Vector3(width, 0.16f, length + 0.04f),
                    rotation,
                    planks);

                // Seams sit at 0.6, 1.8, 3.0 m and so on within each segment, 3 mm above the plank
                // top so they do not z-fight with it.
                for (var groove = 0.6f; groove < length; groove += 1.2f)
                {
                    Box(
                        parent,
                        "Deck seam",
                        from + run / length * groove + up * 0.003f,
                        new Vector3(width, 0.006f, 0.04f),
                        rotation,
                        seam);
                }
            }

            // Pilings stand every 4 m, including one at the far end because the test is <= toAlong
            // plus a margin. There are two per station, each 0.15 m in from the deck edge.
            for (var at = fromAlong; at <= toAlong + 0.01f; at += 4f)
            {
                foreach (var across in new[] { -1f, 1f })
                {
                    var deck = site.At(at, across * (width * 0.5f - 0.15f), 0f);
                    var deep = seaLevel - 1.5f;
                    // Each piling runs from 1.5 m below sea level to 0.45 m above the deck
                    // surface. For example, with the deck at y 2 and the sea at 0, it starts at
                    // -1.5 and is 3.95 m tall.
                    Cylinder(
                        parent,
                        "Piling",
                        new Vector3(deck.x, deep, deck.z),
                        0.16f,
                        deck.y + 0.45f - deep,
                        piling);
                }
            }
        }

        /// <summary>A low guard rail along one side of a deck.</summary>
        public void Rail(
            Transform parent,
            VenueSite site,
            float fromAlong,
            float toAlong,
            float across,
            float height,
            Material wood)
        {
            // The rail is split into runs of at most 8 m that follow the surveyed ground;
            // neighbouring runs each place a post at the shared point.
            for (var at = fromAlong; at < toAlong - 0.01f; at += 8f)
            {
                Rail(
                    parent,
                    site.At(at, across, 0f),
                    site.At(Mathf.Min(toAlong, at + 8f), across, 0f),
                    height,
                    wood);
            }
        }

        /// <summary>A low guard rail between two points: posts and two rails.</summary>
        public void Rail(Transform parent, Vector3 from, Vector3 to, float height, Material wood)
        {
            var length = Vector3.Distance(from, to);
            // Posts are spaced no more than 2.5 m apart, with at least one at each end. For
            // example, an 8 m run gives ceil(3.2) + 1 = 5 posts, 2 m apart.
            var posts = Mathf.Max(2, Mathf.CeilToInt(length / 2.5f) + 1);

            for (var i = 0; i < posts; i++)
            {
                // Posts are spread evenly from the first point to the second and stand on the
                // points, centred half their height above them.
                var post = Vector3.Lerp(from, to, (float)i / (posts - 1));
                Box(
                    parent,
                    "Rail post",
                    post + Vector3.up * height * 0.5f,
                    new Vector3(0.12f, height, 0.12f),
                    Quaternion.identity,
                    wood);
            }

            // There are two rails, one along the post tops and a thinner one at half height; with
            // coincident end points Rod returns null and no rail is drawn.
            Rod(parent, "Rail", from + Vector3.up * height, to + Vector3.up * height, 0.05f, wood);
            Rod(
                parent,
                "Rail",
                from + Vector3.up * height * 0.5f,
                to + Vector3.up * height * 0.5f,
                0.04f,
                wood);
        }

        /// <summary>
        /// A white-based material carrying a generated wood grain texture in the
        /// timber colour, with seams when asked.
        /// </summary>
        public Material Wood(string name, Color timber, float smoothness, bool seams)
        {
            // A white base makes the grain texture show in its own colours. Because the cache key
            // is the name plus white, every call with the same name gets the same material.
            var material = Paint("Wood " + name, Color.white, smoothness);

            // The grain is generated only for a material whose _BaseMap is still empty, so later
            // calls with the same name keep the first timber colour and seam setting. A shader
            // without _BaseMap, such as Standard, stays plain white.
            if (material.HasProperty("_BaseMap")
                && material.GetTexture("_BaseMap") == null)
            {
                // The generated texture is owned here, so it is destroyed on Dispose along with
                // the material.
                var grain = WoodGrain.Make("Venue " + name + " Grain", timber, seams);
                _owned.Add(grain);
                material.SetTexture("_BaseMap", grain);
            }

            return material;
        }

        /// <summary>
        /// The skee-ball lane: a maple lane rising along the site per LaneRise,
        /// gutters either side, side walls, an exit lip and bulbs along both edges.
        /// </summary>
        public void SkeeLane(
            Transform parent,
            VenueSite site,
            float fromAlong,
            float toAlong,
            float halfWidth,
            Material maple,
            Material gutter,
            Material side,
            Color[] bulbs)
        {
            var length = toAlong - fromAlong;

            // This samples the survey on the lane centreline only, so the lane's height never
            // varies across its width.
            float Ground(float at)
            {
                return site.At(fromAlong + at, 0f, 0f).y;
            }

            // The lane surface is the ground plus the lane rise profile at this distance, plus 1
            // cm to keep it clear of the ground.
            float Top(float at)
            {
                return Ground(at) + (float)VenueGround.LaneRise(at, length) + 0.01f;
            }

            // Horizontal placement comes from the site's tee and axes, while height is supplied by
            // the caller, so surfaces can follow Top or Ground independently.
            Vector3 Point(float at, float across, float height)
            {
                var point = site.Tee + site.Forward * (fromAlong + at) + site.Right * across;
                return new Vector3(point.x, height, point.z);
            }

            // Lanes shorter than a metre are not built.
            if (length < 1f)
            {
                return;
            }

            // Coarse rows along the ramp, fine rows over the last 0.9 m.
            var rampEnds = Mathf.Max(0f, length - 0.9f);
            // The row distances shared by every sheet: every 0.5 m up to rampEnds, then every 0.07
            // m, then the exact end. For example, a 10 m lane has coarse rows 0 to 9.0, fine rows
            // from 9.1, and a final row at 10.
            var rows = new List<float>();

            for (var at = 0f; at < rampEnds - 0.01f; at += 0.5f)
            {
                rows.Add(at);
            }

            for (var at = rampEnds; at < length - 0.01f; at += 0.07f)
            {
                rows.Add(at);
            }

            // The end row is added explicitly so the surfaces always reach the full length
            // whatever the step sizes leave over.
            rows.Add(length);
            // The maple playing surface stops 0.16 m inside each edge, and the outer 0.16 m strips
            // on both sides become gutters.
            var lane = halfWidth - 0.16f;

            // Three strips share the same rows and the same Top height: the maple centre and a
            // gutter on each side.
            foreach (var (from, to, material) in new[]
            {
                (-lane, lane, maple),
                (-halfWidth, -lane, gutter),
                (lane, halfWidth, gutter)
            })
            {
                // Each strip is divided across into columns no wider than 1 m; a gutter 0.16 m
                // wide gets a single column.
                var across = Mathf.Max(
                    1,
                    Mathf.CeilToInt((to - from) / 1f));
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();

                foreach (var along in rows)
                {
                    for (var j = 0; j <= across; j++)
                    {
                        var sideways = Mathf.Lerp(from, to, (float)j / across);
                        vertices.Add(Point(along, sideways, Top(along)));
                        // The UVs repeat every 0.3 m across and every 2.4 m along.
                        uv.Add(new Vector2(sideways / 0.3f, along / 2.4f));
                    }
                }

                // Rows of vertices were written along first and across second, which is the
                // row-major layout Sheet expects, with across + 1 points per row.
                Sheet(
                    parent,
                    material == maple ? "Skee lane" : "Skee lane gutter",
                    vertices,
                    uv,
                    rows.Count,
                    across + 1,
                    Vector3.up,
                    material);
            }

            // The side walls, one sheet a side.
            foreach (var across in new[] { -1f, 1f })
            {
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();

                foreach (var along in rows)
                {
                    // Each wall row holds two points: one at the lane top and one 0.1 m below the
                    // ground, so the wall reaches down past the surveyed surface.
                    vertices.Add(Point(along, across * halfWidth, Top(along)));
                    vertices.Add(Point(along, across * halfWidth, Ground(along) - 0.1f));
                    uv.Add(new Vector2(0f, along / 2.4f));
                    // The V coordinate follows the wall's actual height at that row, measured in
                    // 0.3 m units, so the texture is not stretched where the wall is taller.
                    uv.Add(new Vector2((Top(along) - Ground(along) + 0.1f) / 0.3f, along / 2.4f));
                }

                // Each wall is wound to face away from the lane centre, along Right times the side
                // sign.
                Sheet(parent, "Skee lane side", vertices, uv, rows.Count, 2,
                    site.Right * across, side);
            }

            // The exit lip at full width.
            var lip = new List<Vector3>
            {
                Point(length, -halfWidth, Top(length)),
                Point(length, halfWidth, Top(length)),
                Point(length, -halfWidth, Ground(length) - 0.1f),
                Point(length, halfWidth, Ground(length) - 0.1f)
            };
            var lipUv = new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(halfWidth * 2f / 0.3f, 0f),
                new Vector2(0f, 1f),
                new Vector2(halfWidth * 2f / 0.3f, 1f)
            };
            // The lip is a single quad across the full width at the far end, wound to face along
            // the lane's forward direction.
            Sheet(parent, "Skee lane lip", lip, lipUv, 2, 2, site.Forward, side);

            // Bulbs are optional; a null or empty colour list ends the build here.
            if (bulbs == null || bulbs.Length == 0)
            {
                return;
            }

            var bulb = 0;

            // Bulbs start 0.4 m in, spaced 1.2 m on the ramp and 0.35 m past rampEnds, and stop 5
            // cm short of the end.
            for (var at = 0.4f; at < length - 0.05f; at += at < rampEnds ? 1.2f : 0.35f)
            {
                // Colours cycle through the array; the material name carries the colour slot, so
                // bulbs in the same slot share one glow material.
                var lit = Glow(
                    "Lane bulb " + (bulb % bulbs.Length),
                    bulbs[bulb % bulbs.Length],
                    4f);

                foreach (var across in new[] { -1f, 1f })
                {
                    // A bulb goes on each side, 2.5 cm outside the wall and 4.5 cm below the lane
                    // top, which puts it on the wall's face.
                    Ball(
                        parent,
                        "Lane bulb",
                        Point(at, across * (halfWidth + 0.025f), Top(at) - 0.045f),
                        0.035f,
                        lit);
                }

                bulb++;
            }
        }

        /// <summary>One sheet over a row-by-column grid of points, wound to `facing`.</summary>
        void Sheet(
            Transform parent,
            string name,
            List<Vector3> vertices,
            List<Vector2> uv,
            int rows,
            int columns,
            Vector3 facing,
            Material material)
        {
            // Expects vertices laid out as rows by columns in row-major order. With fewer than two
            // rows or two columns there are no cells and the mesh has no triangles.
            var triangles = new List<int>((rows - 1) * (columns - 1) * 6);

            for (var i = 0; i < rows - 1; i++)
            {
                for (var j = 0; j < columns - 1; j++)
                {
                    // Each cell uses corner a, the point one row on (a + columns) and their
                    // neighbours across, giving two triangles wound by Facing.
                    int a = i * columns + j;
                    Facing(vertices, triangles, a, a + columns, a + 1, facing);
                    Facing(vertices, triangles, a + 1, a + columns, a + columns + 1, facing);
                }
            }

            // The same index-format rule as GroundPatch applies: 32-bit indices once the vertex
            // count passes 65000.
            var mesh = new Mesh
            {
                name = name,
                indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _owned.Add(mesh);
            // The holder sits at the origin, unrotated, because the vertices were computed at
            // their final positions.
            Part(parent, name, mesh, material, Vector3.zero, Quaternion.identity, Vector3.one);
        }

        static void Facing(
            List<Vector3> vertices,
            List<int> triangles,
            int a,
            int b,
            int c,
            Vector3 facing)
        {
            var through = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            // The triangle keeps its order when its normal has a non-negative component along
            // facing; otherwise b and c are swapped so the face points that way.
            var up = Vector3.Dot(through, facing) >= 0f;
            triangles.Add(a);
            triangles.Add(up ? b : c);
            triangles.Add(up ? c : b);
        }

        /// <summary>String lights between two anchors: slack wire with bulbs along it.</summary>
        public void StringLights(
            Transform parent,
            Vector3 a,
            Vector3 b,
            float sag,
            int bulbs,
            Color[] colors)
        {
            // The wire is a chain of 12 straight rods that follows the sagging curve from Hang.
            var wire = Paint("Wire", new Color(0.08f, 0.08f, 0.08f), 0.18f);
            var previous = a;

            for (var i = 1; i <= 12; i++)
            {
                var here = Hang(a, b, sag, i / 12f);
                Rod(parent, "Light wire", previous, here, 0.012f, wire);
                previous = here;
            }

            // Bulbs sit at t = i / bulbs for i from 1 to bulbs - 1, so neither anchor gets one.
            // For example, bulbs = 5 gives 4 bulbs at 0.2, 0.4, 0.6 and 0.8. colors must be
            // non-empty whenever bulbs is above 1.
            for (var i = 1; i < bulbs; i++)
            {
                var t = (float)i / bulbs;
                // Each bulb hangs 8 cm below the wire.
                var at = Hang(a, b, sag, t) - Vector3.up * 0.08f;
                Ball(
                    parent,
                    "Bulb",
                    at,
                    0.07f,
                    Glow("Bulb " + (i % colors.Length), colors[i % colors.Length], 4f));
            }
        }

        /// <summary>Triangular flags strung between two anchors.</summary>
        public void Bunting(
            Transform parent,
            Vector3 a,
            Vector3 b,
            float sag,
            int flags,
            Color[] colors)
        {
            // The cord hangs on the same 12-segment sag curve as the light wire.
            var cord = Paint("Cord", new Color(0.9f, 0.88f, 0.8f), 0.18f);
            var previous = a;

            for (var i = 1; i <= 12; i++)
            {
                var here = Hang(a, b, sag, i / 12f);
                Rod(parent, "Bunting cord", previous, here, 0.01f, cord);
                previous = here;
            }

            // Flag edges run along the straight line between the anchors, not along the curve, so
            // every flag has the same orientation.
            var direction = (b - a).normalized;

            for (var i = 0; i < flags; i++)
            {
                // Flags are centred in equal slots, at (i + 0.5) / flags. For example, 4 flags
                // hang at t = 0.125, 0.375, 0.625 and 0.875.
                var t = (i + 0.5f) / flags;
                var at = Hang(a, b, sag, t);
                var flag = new Mesh { name = "Flag" };
                // This is a half width: each flag spans 76% of its slot and hangs down 1.6 times
                // the half width.
                var width = Vector3.Distance(a, b) / flags * 0.38f;
                // The second triangle repeats the first with its first two points swapped, giving
                // a back face so the flag shows from both sides.
                flag.vertices = new[]
                {
                    at - direction * width,
                    at + direction * width,
                    at - Vector3.up * width * 1.6f,
                    at + direction * width,
                    at - direction * width,
                    at - Vector3.up * width * 1.6f
                };
                flag.triangles = new[] { 0, 1, 2, 3, 4, 5 };
                flag.RecalculateNormals();
                flag.RecalculateBounds();
                _owned.Add(flag);

                // Flag vertices are already in world positions, so the holder sits at the origin;
                // colours cycle through colors, and each slot shares one cached paint.
                Part(
                    parent,
                    "Bunting flag",
                    flag,
                    Paint("Flag " + (i % colors.Length), colors[i % colors.Length], 0.18f),
                    Vector3.zero,
                    Quaternion.identity,
                    Vector3.one);
            }
        }

        static Vector3 Hang(Vector3 a, Vector3 b, float sag, float t)
        {
            // A parabola whose dip is 4t(1 - t) times sag, which is zero at the anchors and
            // exactly sag at t = 0.5. For example, sag 0.6 at t 0.25 dips 0.45.
            return Vector3.Lerp(a, b, t) - Vector3.up * (sag * 4f * t * (1f - t));
        }

        /// <summary>A carnival tent: striped walls and a pointed striped roof.</summary>
        public void Tent(
            Transform parent,
            Vector3 bottom,
            float radius,
            float height,
            Color a,
            Color b)
        {
            // The walls are 45% of the total height; the roof runs from their top to the apex.
            var wall = height * 0.45f;

            for (var i = 0; i < 12; i++)
            {
                // Panels are centred at half-step angles, every 30 degrees around the circle.
                var angle = (i + 0.5f) * Mathf.PI * 2f / 12f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Each panel is 2% wider than its share of the circumference so neighbouring
                // panels overlap at the corners.
                var span = 2f * Mathf.PI * radius / 12f * 1.02f;

                // LookRotation turns each thin panel's face outward, and panels alternate between
                // the two stripe colours.
                Box(
                    parent,
                    "Tent wall",
                    bottom + outward * radius + Vector3.up * wall * 0.5f,
                    new Vector3(span, wall, 0.05f),
                    Quaternion.LookRotation(outward, Vector3.up),
                    Paint("Tent " + (i % 2 == 0 ? "A" : "B"), i % 2 == 0 ? a : b, 0.18f));
            }

            var roof = new Mesh { name = "Tent roof" };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var colors = new List<Color>();

            // Roof panels alternate colour around the circle; each is then wound to
            // face outward.
            for (var i = 0; i < 24; i++)
            {
                // There are 24 roof triangles, each covering 15 degrees, from the wall top at 1.08
                // times the radius, so the roof overhangs, up to the apex at full height.
                var t0 = i * Mathf.PI / 12f;
                var t1 = (i + 1) * Mathf.PI / 12f;
                var first = vertices.Count;
                vertices.Add(new Vector3(
                    Mathf.Cos(t0) * radius * 1.08f,
                    wall,
                    Mathf.Sin(t0) * radius * 1.08f));
                vertices.Add(new Vector3(0f, height, 0f));
                vertices.Add(new Vector3(
                    Mathf.Cos(t1) * radius * 1.08f,
                    wall,
                    Mathf.Sin(t1) * radius * 1.08f));
                // Each triangle has three vertices of its own, so the stripe colours never blend
                // across shared vertices.
                triangles.AddRange(new[] { first, first + 1, first + 2 });
                var panel = i % 2 == 0 ? a : b;
                colors.Add(panel);
                colors.Add(panel);
                colors.Add(panel);
            }

            // The roof is built relative to the tent's base; SplitByColor later places it at
            // bottom.
            roof.SetVertices(vertices);
            roof.SetTriangles(triangles, 0);
            roof.SetColors(colors);
            FaceOutward(roof);
            // The combined roof mesh is owned, so it is destroyed on Dispose; only the two split
            // meshes are rendered.
            _owned.Add(roof);
            SplitByColor(parent, "Tent roof", roof, bottom, a, b);

            // The pole starts at the apex and rises 1.2 m.
            Cylinder(
                parent,
                "Tent pole",
                bottom + Vector3.up * height,
                0.05f,
                1.2f,
                Paint("Pole", new Color(0.9f, 0.86f, 0.75f), 0.18f));

            // The pennant is offset along world right, not along the tent's orientation, and sits
            // 1 m above the apex.
            Box(
                parent,
                "Tent pennant",
                bottom + Vector3.up * (height + 1f) + Vector3.right * 0.35f,
                new Vector3(0.7f, 0.35f, 0.02f),
                Quaternion.identity,
                Paint("Pennant", a, 0.18f));
        }

        /// <summary>
        /// The roof mesh, partitioned by the colour it was modelled in, one
        /// renderer per stripe colour, all at the same position.
        /// </summary>
        void SplitByColor(
            Transform parent,
            string name,
            Mesh source,
            Vector3 position,
            Color a,
            Color b)
        {
            // Mesh.vertices, triangles and colors return array copies, so they are read once here
            // instead of inside the loop.
            var vertices = source.vertices;
            var triangles = source.triangles;
            var colors = source.colors;

            // One pass runs for each stripe colour; if a and b are equal, both passes keep every
            // triangle.
            foreach (var (half, suffix) in new[] { (a, " A"), (b, " B") })
            {
                var kept = new List<Vector3>();
                var indices = new List<int>();

                for (var i = 0; i < triangles.Length; i += 3)
                {
                    // A triangle's colour is taken from its first vertex, which is enough because
                    // Tent gives all three vertices the same colour.
                    if (colors[triangles[i]] != half)
                    {
                        continue;
                    }

                    // The kept triangles are copied out unshared, with fresh sequential indices,
                    // so each panel is lit flat.
                    var first = kept.Count;
                    kept.Add(vertices[triangles[i]]);
                    kept.Add(vertices[triangles[i + 1]]);
                    kept.Add(vertices[triangles[i + 2]]);
                    indices.AddRange(new[] { first, first + 1, first + 2 });
                }

                var mesh = new Mesh { name = name + suffix };
                mesh.SetVertices(kept);
                mesh.SetTriangles(indices, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _owned.Add(mesh);
                // The material name becomes "Tent A" or "Tent B" with the same colour as the wall
                // panels, so it resolves to the same cached material the walls use.
                Part(parent, name + suffix, mesh, Paint("Tent" + suffix, half, 0.18f),
                    position, Quaternion.identity, Vector3.one);
            }
        }

        /// <summary>
        /// This works on meshes centred on a vertical axis through the local origin, as the tent
        /// roof is built.
        /// </summary>
        static void FaceOutward(Mesh mesh)
        {
            var vertices = mesh.vertices;
            var triangles = mesh.triangles;

            for (var i = 0; i < triangles.Length; i += 3)
            {
                var p = vertices[triangles[i]];
                var q = vertices[triangles[i + 1]];
                var r = vertices[triangles[i + 2]];
                var centroid = (p + q + r) / 3f;
                // The reference direction is the horizontal offset of the triangle's centroid plus
                // a little upward tilt, which points out and up from a conical roof.
                var outward = new Vector3(centroid.x, 0f, centroid.z) + Vector3.up * 0.3f;

                // A triangle whose normal points against that direction has its last two indices
                // swapped to flip it.
                if (Vector3.Dot(Vector3.Cross(q - p, r - p), outward) < 0f)
                {
                    (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
                }
            }

            // The edited copy has to be written back, because changing the array alone does not
            // change the mesh.
            mesh.triangles = triangles;
        }

        /// <summary>A game booth: striped awning on posts over a counter.</summary>
        public void Booth(
            Transform parent,
            Vector3 bottom,
            Quaternion facing,
            float width,
            Color stripeA,
            Color stripeB,
            Color wood)
        {
            var timber = Paint("Booth timber", wood, 0.18f);
            var right = facing * Vector3.right;
            // forward is the facing's back direction, so positive offsets go behind the counter
            // toward the back wall.
            var forward = facing * Vector3.back;

            // The counter is 1 m tall and stands on bottom.
            Box(
                parent,
                "Booth counter",
                bottom + Vector3.up * 0.5f,
                new Vector3(width, 1f, 0.7f),
                facing,
                timber);

            // The back wall stands 1.6 m behind the counter, 2.8 m tall, painted in the second
            // stripe colour.
            Box(
                parent,
                "Booth back",
                bottom + forward * 1.6f + Vector3.up * 1.4f,
                new Vector3(width, 2.8f, 0.12f),
                facing,
                Paint("Booth back", stripeB, 0.18f));

            // The two awning posts stand at the counter's ends, 0.3 m behind it, 3 m tall.
            foreach (var side in new[] { -0.5f, 0.5f })
            {
                Box(
                    parent,
                    "Booth post",
                    bottom + right * width * side + forward * 0.3f + Vector3.up * 1.5f,
                    new Vector3(0.12f, 3f, 0.12f),
                    facing,
                    timber);
            }

            for (var i = 0; i < 8; i++)
            {
                // The awning is made of eight equal strips; the offset runs from -0.4375 to 0.4375
                // of the width, centring each strip in its slot.
                var offset = (i + 0.5f) / 8f - 0.5f;
                // Each strip is tilted 14 degrees about the booth's local x axis and alternates
                // between the two stripe colours.
                Box(
                    parent,
                    "Booth awning",
                    bottom + right * width * offset + forward * 0.6f + Vector3.up * 3.05f,
                    new Vector3(width / 8f, 0.06f, 2.2f),
                    facing * Quaternion.Euler(-14f, 0f, 0f),
                    Paint($"Awning {(i % 2 == 0 ? "A" : "B")}", i % 2 == 0 ? stripeA : stripeB, 0.18f));
            }

            // Prizes lined up on the back.
            var prize = new[]
            {
                new Color(1f, 0.45f, 0.6f), new Color(0.4f, 0.75f, 1f),
                new Color(1f, 0.85f, 0.3f), new Color(0.55f, 0.9f, 0.45f)
            };

            // Five prizes take four colours in turn, so the fifth repeats the first; they sit 1.45
            // m back and 2.1 m up, in front of the back wall.
            for (var i = 0; i < 5; i++)
            {
                Ball(
                    parent,
                    "Prize",
                    bottom + right * width * ((i + 0.5f) / 5f - 0.5f) + forward * 1.45f +
                    Vector3.up * 2.1f,
                    0.22f,
                    Paint($"Prize {i % prize.Length}", prize[i % prize.Length]));
            }
        }

        /// <summary>A Ferris wheel: legs, hub frame with two rims, spokes, cars and bulbs, spinning with its cars kept upright.</summary>
        public void FerrisWheel(
            Transform parent,
            Vector3 bottom,
            Quaternion facing,
            float radius,
            Color frame,
            Color[] cars)
        {
            var metal = Paint("Wheel frame", frame, 0.4f);
            // The hub is 1.2 m above the wheel's radius, so the rim clears the ground by 1.2 m.
            var hub = bottom + Vector3.up * (radius + 1.2f);
            var right = facing * Vector3.right;
            var forward = facing * Vector3.forward;

            // A-frame legs.
            foreach (var side in new[] { -1f, 1f })
            {
                // Each side gets two legs, splayed a half-radius left and right and 1.2 m out
                // along forward, converging on the hub 0.9 m either side of the wheel plane.
                Rod(parent, "Wheel leg", bottom + right * radius * 0.5f + forward * side * 1.2f,
                    hub + forward * side * 0.9f, 0.18f, metal);
                Rod(parent, "Wheel leg", bottom - right * radius * 0.5f + forward * side * 1.2f,
                    hub + forward * side * 0.9f, 0.18f, metal);
            }

            // Everything that turns is parented to this transform, which sits at the hub; the legs
            // are not, so they stay still.
            var wheel = new GameObject("Ferris wheel").transform;
            wheel.SetParent(parent, false);
            wheel.SetPositionAndRotation(hub, facing);

            // Two rims.
            foreach (var side in new[] { -1f, 1f })
            {
                // Each rim is 32 straight rods. i runs up to steps inclusive, so the last point
                // returns to angle 2π and closes the loop. The rims sit 0.7 m either side of the
                // wheel plane.
                var steps = 32;
                var previous = Vector3.zero;

                for (var i = 0; i <= steps; i++)
                {
                    var angle = i * Mathf.PI / (steps / 2);
                    var rim = new Vector3(
                        Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius,
                        side * 0.7f);

                    if (i > 0)
                    {
                        LocalRod(wheel, "Wheel rim", previous, rim, 0.09f, metal);
                    }

                    previous = rim;
                }
            }

            // Spokes, and a car at every other spoke end.
            for (var i = 0; i < 16; i++)
            {
                // There are 16 spokes, one every 22.5 degrees, in the wheel's local plane.
                var angle = i * Mathf.PI * 2f / 16;
                var end = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
                LocalRod(wheel, "Wheel spoke", Vector3.zero, end, 0.05f, metal);

                // Only even spokes get a car, which gives 8 cars, coloured by cycling through
                // cars.
                if (i % 2 == 0)
                {
                    // The box is created at the world origin and then moved into the wheel's local
                    // frame, which places each car at its spoke end.
                    var car = Box(wheel, "Wheel car", Vector3.zero,
                        new Vector3(1.4f, 1.2f, 1.2f), Quaternion.identity,
                        Paint($"Car {i / 2 % cars.Length}", cars[i / 2 % cars.Length], 0.18f));
                    car.localPosition = end;
                    car.localRotation = Quaternion.identity;
                }
            }

            // Bulbs on the rim between the spokes.
            for (var i = 0; i < 16; i++)
            {
                // Bulbs sit between spokes at half-step angles, 0.8 m off the wheel plane, just
                // outside the 0.7 m rims. Each colour is its car colour lightened 40% toward
                // white.
                var light = Ball(
                    wheel,
                    "Wheel bulb",
                    Vector3.zero,
                    0.12f,
                    Glow($"Wheel bulb {i % cars.Length}", Color.Lerp(cars[i % cars.Length], Color.white, 0.4f), 4f));
                light.localPosition = new Vector3(
                    Mathf.Cos((i + 0.5f) * Mathf.PI * 2f / 16) * radius,
                    Mathf.Sin((i + 0.5f) * Mathf.PI * 2f / 16) * radius,
                    0.8f);
            }

            // The spin component and its speed are attached to the wheel holder.
            var spin = wheel.gameObject.AddComponent<VenueSpin>();
            spin.DegreesPerSecond = 4f;

            // The cars stay upright while the wheel turns.
            foreach (Transform car in wheel)
            {
                // Only direct children of the wheel are visited, which is where Box put the cars;
                // they are picked out by the name "Wheel car".
                if (car.name == "Wheel car")
                {
                    spin.Upright.Add(car);
                }
            }
        }

        void LocalRod(
            Transform parent,
            string name,
            Vector3 from,
            Vector3 to,
            float radius,
            Material material)
        {
            var span = to - from;
            // Rod positions and rotates in world space, so here it is given only the span for the
            // length and scale, and then local position and rotation are overwritten to place the
            // rod in the parent's frame.
            var rod = Rod(parent, name, Vector3.zero, span, radius, material);

            // A zero-length span yields no rod.
            if (rod == null)
            {
                return;
            }

            rod.localPosition = (from + to) * 0.5f;
            rod.localRotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
        }

        /// <summary>Balloons tied to a post, each on its own string.</summary>
        public void Balloons(
            Transform parent,
            Vector3 tie,
            int count,
            Color[] colors,
            System.Random random)
        {
            // One cached white string material is shared by every balloon.
            var cordMaterial = Paint(
                "Balloon string",
                new Color(0.95f, 0.95f, 0.95f),
                0.18f);

            for (var i = 0; i < count; i++)
            {
                // String ends scatter within ±0.6 m horizontally and 2.2 to 3.4 m above the tie.
                // The random source is passed in, so the same seed gives the same bunch.
                var end = tie + new Vector3(
                    (float)(random.NextDouble() - 0.5) * 1.2f,
                    2.2f + (float)random.NextDouble() * 1.2f,
                    (float)(random.NextDouble() - 0.5) * 1.2f);

                Rod(parent, "Balloon string", tie, end, 0.008f, cordMaterial);
                // The radius of 0.32 is immediately replaced by an explicit scale, giving an egg
                // shape 0.62 m wide and 0.75 m tall, centred 0.3 m above the string end.
                Ball(
                    parent,
                    "Balloon",
                    end + Vector3.up * 0.3f,
                    0.32f,
                    Paint(
                        "Balloon " + (i % colors.Length),
                        colors[i % colors.Length],
                        0.6f)).localScale = new Vector3(0.62f, 0.75f, 0.62f);
            }
        }

        /// <summary>A picnic table with benches for the crowd.</summary>
        public void PicnicTable(
            Transform parent,
            Vector3 bottom,
            Quaternion facing,
            Material wood)
        {
            var forward = facing * Vector3.forward;

            // The tabletop surface sits at about 0.76 m, the usual table height.
            Box(
                parent,
                "Table top",
                bottom + Vector3.up * 0.76f,
                new Vector3(1.9f, 0.07f, 0.8f),
                facing,
                wood);

            // Each side gets a bench 0.7 m out at seat height and a single leg 0.25 m out, centred
            // on the table's length.
            foreach (var side in new[] { -1f, 1f })
            {
                Box(
                    parent,
                    "Bench",
                    bottom + forward * side * 0.7f + Vector3.up * 0.45f,
                    new Vector3(1.9f, 0.06f, 0.3f),
                    facing,
                    wood);

                Box(
                    parent,
                    "Table leg",
                    bottom + forward * side * 0.25f + Vector3.up * 0.38f,
                    new Vector3(0.08f, 0.76f, 0.08f),
                    facing,
                    wood);
            }
        }

        /// <summary>A carnival lamp post: metal post topped by a lit lantern.</summary>
        public void LampPost(
            Transform parent,
            Vector3 bottom,
            float height,
            Color post,
            Color light)
        {
            // The post, base and cap share one metal paint; only the lantern glows.
            var metal = Paint("Lamp post", post, 0.4f);
            Cylinder(parent, "Lamp post", bottom, 0.07f, height, metal);
            Box(
                parent,
                "Lantern base",
                bottom + Vector3.up * (height + 0.02f),
                new Vector3(0.3f, 0.05f, 0.3f),
                Quaternion.identity,
                metal);
            // The lantern's glow strength of 0.9 keeps its emission slightly below the plain
            // colour.
            Box(
                parent,
                "Lantern",
                bottom + Vector3.up * (height + 0.2f),
                new Vector3(0.24f, 0.32f, 0.24f),
                Quaternion.identity,
                Glow("Lantern", light, 0.9f));
            Box(
                parent,
                "Lantern cap",
                bottom + Vector3.up * (height + 0.4f),
                new Vector3(0.36f, 0.08f, 0.36f),
                Quaternion.identity,
                metal);
        }

        /// <summary>
        /// A ring of pickets around a centre, with a gap facing `gap` where
        /// spectators walk in.
        /// </summary>
        public void Fence(
            Transform parent,
            Vector3 center,
            float radius,
            Vector3 gap,
            float gapDegrees,
            Material paint)
        {
            // The count keeps pickets about 0.35 m apart around the circle. For example, radius 5
            // gives ceil(31.4 / 0.35) = 90 pickets.
            var pickets = Mathf.CeilToInt(2f * Mathf.PI * radius / 0.35f);

            for (var i = 0; i < pickets; i++)
            {
                var angle = i * Mathf.PI * 2f / pickets;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                // Pickets whose outward direction lies within half of gapDegrees of gap are left
                // out, which opens a gap of gapDegrees in total.
                if (Vector3.Angle(outward, gap) < gapDegrees * 0.5f)
                {
                    continue;
                }

                // Each picket faces outward from the centre and stands 0.9 m tall on the ring's
                // height.
                Box(
                    parent,
                    "Picket",
                    center + outward * radius + Vector3.up * 0.45f,
                    new Vector3(0.1f, 0.9f, 0.03f),
                    Quaternion.LookRotation(outward, Vector3.up),
                    paint);
            }
        }

        /// <summary>
        /// The primitive meshes are fetched once each and then reused for every box, cylinder or
        /// sphere.
        /// </summary>
        Mesh Cube() => _cube != null ? _cube : _cube = Primitive(PrimitiveType.Cube);
        Mesh CylinderMesh() => _cylinder != null ? _cylinder : _cylinder = Primitive(PrimitiveType.Cylinder);
        Mesh SphereMesh() => _sphere != null ? _sphere : _sphere = Primitive(PrimitiveType.Sphere);

        static Mesh Primitive(PrimitiveType type)
        {
            // A throwaway primitive GameObject is created just to read its built-in mesh; the
            // object is destroyed and the shared mesh asset is kept.
            var maquette = GameObject.CreatePrimitive(type);
            var mesh = maquette.GetComponent<MeshFilter>().sharedMesh;
            Gone(maquette);

            return mesh;
        }

        /// <summary>
        /// Destroys any Unity object in a way that works both in play mode and outside it.
        /// </summary>
        public static void Gone(UnityEngine.Object thing)
        {
            // Unity's overloaded null check also treats already-destroyed objects as null, so they
            // are skipped.
            if (thing == null)
            {
                return;
            }

            // Destroy is deferred until the end of the frame in play mode; outside play mode only
            // DestroyImmediate removes the object.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(thing);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(thing);
            }
        }
    }
}

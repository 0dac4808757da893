/*
 * Replaces a small patch of a Unity Terrain with a modelled golf cup. It cuts a rectangle of holes
 * into a copy of the terrain data and lays a turf ring over the cut that samples the terrain's
 * height and normals. It also adds a cylindrical wall with a painted band and a bottom disc.
 * Install creates the object, and Build runs everything in order: materials, meshes, the holed
 * terrain copy, turf dressing, then hiding nearby renderers named "Cup". Release or OnDestroy puts
 * the original terrain data back, re-enables the hidden renderers and destroys every mesh,
 * material and terrain copy the component created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace LannoRex.Game
{
public sealed class PlayableCupVisual : MonoBehaviour
{
    public static readonly Color PaintColor = new Color(0.86f, 0.86f, 0.84f);
    /// <summary>
    /// Angular segments shared by both meshes. Each ring has Sides + 1 vertices, and the last one
    /// repeats the first at angle 2π so the U coordinate can run to its end value without wrapping.
    /// </summary>
    const int Sides = 96;
    public const string TurfName = "Green around cup";
    public const string WallName = "Cut earth and liner";
    /// <summary>
    /// Depths below the lip, in metres, used as ring heights in WallAndBottom, so the paint band
    /// runs from 4 mm to 27 mm down.
    /// </summary>
    public const float PaintTop = 0.004f;
    public const float PaintBottom = 0.027f;
    /// <summary>
    /// One control texture weights four layers, so the pass count is the layer count divided by
    /// four, rounded up. For example, 6 layers give (6 + 3) / 4 = 2 passes.
    /// </summary>
    const int LayersToAPass = 4;
    const string CupShader = "LannoRex/CupInterior";


    Terrain _terrain;
    /// <summary>
    /// The original data is kept so it can be put back. The instance is the holed copy that this
    /// component owns and destroys.
    /// </summary>
    TerrainData _originalData, _instanceData;
    MeshRenderer _turf;
    /// <summary>
    /// True only when the turf reuses the terrain's own shader passes. DressTurf does nothing while
    /// it is false.
    /// </summary>
    bool _turfIsTheTerrains;
    /// <summary>
    /// Starts at -1 so that LateUpdate dresses the turf whenever the ground version differs from
    /// the last one handled.
    /// </summary>
    int _groundSeen = -1;
    /// <summary>
    /// Meshes and materials created here are collected so OnDestroy can destroy them. The disc list
    /// holds the renderers Build disabled.
    /// </summary>
    readonly List<Mesh> _meshes = new List<Mesh>(3);
    readonly List<Material> _materials = new List<Material>(6);
    readonly List<Renderer> _oldDiscs = new List<Renderer>(2);

    public static PlayableCupVisual Install(Terrain terrain, Vector3 cup, Transform parent)
    {
        // Returns null without creating anything when the terrain, its data or the parent is
        // missing.
        if (terrain == null || terrain.terrainData == null || parent == null) return null;
        var root = new GameObject("Playable Cup");
        // The root sits at the cup's world position, and both meshes are built in coordinates
        // relative to it.
        root.transform.SetParent(parent, true);
        root.transform.position = cup;
        var visual = root.AddComponent<PlayableCupVisual>();
        // Build can return early and leave an empty component, which is still returned.
        visual.Build(terrain, cup);
        return visual;
    }

    void Build(Terrain terrain, Vector3 cup)
    {
        _terrain = terrain;
        _originalData = terrain.terrainData;
        var data = _originalData;
        var origin = terrain.transform.position;
        var local = cup - origin;
        int res = data.holesResolution;
        // Stops with the terrain untouched when the holes resolution is under 4 or the cup is not
        // strictly inside the terrain footprint.
        if (res < 4 || local.x <= 0 || local.z <= 0 || local.x >= data.size.x
            || local.z >= data.size.z) return;

        // Size of one hole texel. A 100 m terrain with resolution 1024 gives about 0.0977 m.
        float texelX = data.size.x / res, texelZ = data.size.z / res;
        // Lip radius 54 mm.
        float lipRadius = 0.054f;
        // The texel range covering the lip's bounding square. With local.x = 50 and a texel of
        // 0.0977, (50 - 0.054) / 0.0977 floors to 511 and (50 + 0.054) / 0.0977 floors to 512, so
        // two columns are cut.
        int i0 = Mathf.Clamp(Mathf.FloorToInt((local.x - lipRadius) / texelX), 0, res - 1);
        int i1 = Mathf.Clamp(Mathf.FloorToInt((local.x + lipRadius) / texelX), 0, res - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt((local.z - lipRadius) / texelZ), 0, res - 1);
        int j1 = Mathf.Clamp(Mathf.FloorToInt((local.z + lipRadius) / texelZ), 0, res - 1);
        // Largest distance from the cup to either side of the cut rectangle, here 50 - 511 ×
        // 0.0977 ≈ 0.0977.
        var half = Mathf.Max(local.x - i0 * texelX, (i1 + 1) * texelX - local.x);
        // The outer ring radius is the distance to the cut's corner plus 10 mm plus 0.4 of a
        // texel, so the ring covers the whole hole. With both halves at 0.0977 that gives 0.138 +
        // 0.010 + 0.039 ≈ 0.187 m.
        var halfZ = Mathf.Max(local.z - j0 * texelZ, (j1 + 1) * texelZ - local.z);
        // The outer ring is interpolated from genuine terrain: no Y edge, turf edge,
        // or texture mode remains. Source points are about one full turf texel apart.
        float outer = Mathf.Sqrt(half * half + halfZ * halfZ) + 0.010f
                    + Mathf.Max(texelX, texelZ) * 0.4f;
        // Must run before DressTurf, because it sets _turfIsTheTerrains.
        var turfMaterials = TurfMaterials(terrain, data, local);
        var clayMaterial = CupMaterial("Cup earth", new Color(0.09f, 0.075f, 0.055f));
        var linerMaterial = CupMaterial("Cup liner", new Color(0.58f, 0.60f, 0.57f));
        var bottomMaterial = CupMaterial("Cup bottom", new Color(0.018f, 0.025f, 0.023f));
        var paintMaterial = CupMaterial("Cup paint", PaintColor);
        // Every material is recorded here so that OnDestroy releases it.
        _materials.AddRange(turfMaterials);
        _materials.Add(clayMaterial); _materials.Add(linerMaterial);
        _materials.Add(bottomMaterial); _materials.Add(paintMaterial);

        // Probe usage and rendering layers are copied from the terrain so the ring is lit like the
        // surrounding turf.
        _turf = AddMesh(TurfName, GreenAnnulus(terrain, cup, outer, data, local), turfMaterials);
        _turf.lightProbeUsage = LightProbeUsage.Off;
        _turf.reflectionProbeUsage = terrain.reflectionProbeUsage;
        _turf.renderingLayerMask = terrain.renderingLayerMask;
        // The material order (clay, liner, bottom, paint) matches submesh indices 0 to 3 in
        // WallAndBottom.
        AddMesh(WallName, WallAndBottom(), new[]
        { clayMaterial, linerMaterial, bottomMaterial, paintMaterial });
        // The hole is cut in a copy so the shared terrain asset stays unchanged. The all-false
        // array is indexed [z, x] and marks every texel in i0..i1 by j0..j1 as a hole.
        _instanceData = Object.Instantiate(data);
        _instanceData.name = data.name + " (playable cup)";
        var hole = new bool[j1 - j0 + 1, i1 - i0 + 1];
        _instanceData.SetHoles(i0, j0, hole);
        // Renderer and collider both get the copy, so the ball can fall through where the turf is
        // cut away.
        terrain.terrainData = _instanceData;
        var collider = terrain.GetComponent<TerrainCollider>();
        if (collider != null) collider.terrainData = _instanceData;
        terrain.Flush();

        // Runs after the swap, so it reads the copy's layers and alphamaps.
        DressTurf();

        // The cut disc remains and would fight the ring; Release restores it.
        var allRenderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include,
                                                                  FindObjectsSortMode.None);
        // Hides renderers named "Cup", including inactive ones, within 0.15 m of the cup
        // horizontally, and remembers them so RestoreTerrainAndDiscs can re-enable them.
        foreach (var renderer in allRenderers)
        {
            if (renderer == null || renderer.gameObject.name != "Cup") continue;
            var offset = renderer.transform.position - cup;
            if (new Vector2(offset.x, offset.z).magnitude > 0.15f) continue;
            _oldDiscs.Add(renderer);
            renderer.enabled = false;
        }
    }

    /// <summary>Restores the terrain and removes the cup.</summary>
    public void Release()
    {
        RestoreTerrainAndDiscs();
        // OnDestroy calls the restore again afterwards. That second call does nothing because the
        // disc list is cleared and the terrain no longer holds the copy.
        if (Application.isPlaying) Destroy(gameObject);
        else DestroyImmediate(gameObject);
    }

    void LateUpdate()
    {
        // Re-dresses the turf only when WeatherLook.GroundVersion has changed since the last
        // dressing.
        if (_groundSeen != WeatherLook.GroundVersion) DressTurf();
    }

    /// <summary>The annulus samples the source Terrain directly. Exact turf height and
    /// normal remove terrain-sparse corner artifacts; 19 concentric rings step out
    /// from the lip to the outer radius.</summary>
    Mesh GreenAnnulus(Terrain terrain, Vector3 cup, float outer, TerrainData data, Vector3 localCup)
    {
        // Same 54 mm lip radius as the wall mesh, so the ring meets the wall's top edge.
        var inner = 0.054f;
        int rings = 19;
        var vertices = new Vector3[(rings + 1) * (Sides + 1)];
        var uv = new Vector2[vertices.Length];
        var normals = new Vector3[vertices.Length];
        var triangles = new int[rings * Sides * 6];
        for (int ring = 0; ring <= rings; ring++)
        {
            float normalized = ring / (float)rings;
            // Quadratic spacing packs the rings near the lip. With outer 0.187, ring 1 lies at
            // 0.0544 m and ring 10 at 0.054 + 0.133 × 0.277 ≈ 0.091 m.
            float radius = inner + (outer - inner) * normalized * normalized;
            for (int step = 0; step <= Sides; step++)
            {
                float angle = step * Mathf.PI * 2f / Sides;
                float dx = Mathf.Cos(angle) * radius, dz = Mathf.Sin(angle) * radius;
                var p = cup + new Vector3(dx, 0, dz);
                // SampleHeight is relative to the terrain, so the terrain's world Y is added.
                float terrainY = terrain.SampleHeight(p) + terrain.transform.position.y;
                // Keep the hole-facing inner bevel more together; outer turf is exact.
                float outerness = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.08f, 0.28f, radius));
                // Height blends from the cup's Y to the terrain's height as radius goes from 0.08
                // m to 0.28 m. A lift rising from -1 mm at the lip to +2 mm at the outer ring is
                // added on top.
                float y = Mathf.Lerp(cup.y, terrainY, outerness)
                          + Mathf.Lerp(-0.001f, 0.002f, normalized);
                int i = ring * (Sides + 1) + step;
                // Vertices are relative to the cup because the root object sits at the cup.
                vertices[i] = new Vector3(dx, y - cup.y, dz);
                // UVs are terrain-normalised positions, so the splat shader's _Control texture and
                // the interpolated normal sample the same terrain spot.
                uv[i] = new Vector2((localCup.x + dx) / data.size.x,
                                    (localCup.z + dz) / data.size.z);
                normals[i] = data.GetInterpolatedNormal(uv[i].x, uv[i].y);
                // The first ring and first step have no previous neighbours, so they add vertices
                // but no quads.
                if (ring == 0 || step == 0) continue;
                int quad = ((ring - 1) * Sides + step - 1) * 6;
                // a is the previous ring at step - 1 (i - (Sides + 1) - 1), b is the previous ring
                // at this step, and c is this ring at step - 1.
                int a = i - Sides - 2, b = a + 1, c = i - 1;
                triangles[quad] = a; triangles[quad + 1] = b; triangles[quad + 2] = c;
                triangles[quad + 3] = b; triangles[quad + 4] = i; triangles[quad + 5] = c;
            }
        }
        var mesh = new Mesh { name = "Cup green annulus" };
        mesh.vertices = vertices; mesh.uv = uv; mesh.normals = normals; mesh.triangles = triangles;
        mesh.RecalculateTangents(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Reads the single alphamap texel under the cup and returns the layer with the largest weight.
    /// Ties keep the lower index, and it returns null when no layers exist.
    /// </summary>
    static TerrainLayer DominantLayer(TerrainData data, Vector3 local)
    {
        if (data.alphamapLayers == 0 || data.terrainLayers == null || data.terrainLayers.Length == 0)
            return null;
        var x = Mathf.Clamp(Mathf.FloorToInt(local.x / data.size.x * data.alphamapWidth), 0,
                            data.alphamapWidth - 1);
        var z = Mathf.Clamp(Mathf.FloorToInt(local.z / data.size.z * data.alphamapHeight), 0,
                            data.alphamapHeight - 1);
        var alpha = data.GetAlphamaps(x, z, 1, 1);
        int best = 0;
        for (int layer = 1; layer < Mathf.Min(data.alphamapLayers, data.terrainLayers.Length); layer++)
            if (alpha[0, 0, layer] > alpha[0, 0, best]) best = layer;
        return data.terrainLayers[best];
    }

    /// <summary>The paint band, 4-27 mm below the edge; clay and liner below.</summary>
    Mesh WallAndBottom()
    {
        // bottomRadius is reused as the depth of the bottom. The wall rings sit at -1, -4, -27,
        // -29, -96 and -102 mm.
        const float lip = 0.054f;
        const float bottomRadius = 0.102f;
        var rings = new[]
        {
            -0.001f, -PaintTop, -PaintBottom, -0.029f,
            -(bottomRadius - 0.006f), -bottomRadius,
        };
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        // clay, liner, bottom annulus, paint. Separate submeshes preserve their
        // different surface responses while sharing the same continuous geometry.
        var triangles = new List<int>[4];
        for (int i = 0; i < 4; i++) triangles[i] = new List<int>();
        for (int ring = 0; ring < rings.Length; ring++)
        for (int step = 0; step <= Sides; step++)
        {
            float angle = step * Mathf.PI * 2f / Sides;
            var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            vertices.Add(direction * lip + Vector3.up * rings[ring]);
            normals.Add(-direction);
            // U wraps twice around the wall, and V is the depth scaled by 16.
            uvs.Add(new Vector2((float)step / Sides * 2f, -rings[ring] * 16f));
        }

        // The top band is clay, the next one paint, the rest liner.
        for (int ring = 0; ring < rings.Length - 1; ring++)
        for (int step = 0; step < Sides; step++)
        {
            int top = ring * (Sides + 1) + step;
            int below = top + Sides + 1;
            // Ring 0 (from -1 to -4 mm) is clay, submesh 0. Ring 1 (from -4 to -27 mm) is paint,
            // submesh 3. Every deeper band is liner, submesh 1.
            int submesh = ring == 0 ? 0 : ring == 1 ? 3 : 1;
            triangles[submesh].Add(top);
            triangles[submesh].Add(below);
            triangles[submesh].Add(top + 1);
            triangles[submesh].Add(top + 1);
            triangles[submesh].Add(below);
            triangles[submesh].Add(below + 1);
        }

        // The bottom is a triangle fan around a centre vertex. Its rim vertices are separate from
        // the wall's and use upward normals, so the crease stays hard.
        int bottomCenter = vertices.Count;
        vertices.Add(Vector3.up * -bottomRadius);
        normals.Add(Vector3.up); uvs.Add(new Vector2(0.5f, 0.5f));
        for (int step = 0; step <= Sides; step++)
        {
            float angle = step * Mathf.PI * 2f / Sides;
            var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            vertices.Add(direction * lip + Vector3.up * -bottomRadius);
            normals.Add(Vector3.up);
            uvs.Add(new Vector2(0.5f + direction.x * 0.5f, 0.5f + direction.z * 0.5f));
            if (step > 0)
            {
                triangles[2].Add(bottomCenter);
                triangles[2].Add(bottomCenter + step + 1);
                triangles[2].Add(bottomCenter + step);
            }
        }

        var mesh = new Mesh { name = "Cup liner and bottom" };
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
        // Four submeshes line up with the four materials given in Build.
        mesh.subMeshCount = triangles.Length;
        for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
        mesh.RecalculateTangents(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Same terrain material, mask maps and per-layer diffuse/normal tiles as
    /// the current turf. Additional splat passes reconstruct blended grass without
    /// tiled albedo or flat normal transitions.</summary>
    Material[] TurfMaterials(Terrain terrain, TerrainData data, Vector3 local)
    {
        var template = terrain.materialTemplate;
        // Without a terrain material, falls back to the render pipeline's default terrain
        // material.
        if (template == null && GraphicsSettings.currentRenderPipeline != null)
            template = GraphicsSettings.currentRenderPipeline.defaultTerrainMaterial;
        int layers = data.terrainLayers != null ? data.terrainLayers.Length : 0;
        // Capped by the alphamap textures that actually exist. For example, 6 layers with only 1
        // alphamap texture give 1 pass.
        int neededCombos = Mathf.Min(data.alphamapTextureCount, (layers + LayersToAPass - 1) / LayersToAPass);
        var shader = template != null ? template.shader : null;
        var addPass = shader != null ? shader.GetDependency("AddPassShader") : null;
        // Multiple passes need the shader's add-pass dependency. Otherwise a single plain material
        // is returned.
        _turfIsTheTerrains = shader != null && neededCombos > 0 && template.HasProperty("_Control")
                             && (neededCombos == 1 || addPass != null);
        if (!_turfIsTheTerrains) return new[] { PlainTurf(data, local) };

        var materials = new Material[neededCombos];
        for (int pass = 0; pass < neededCombos; pass++)
        {
            // Pass 0 copies the terrain material, and later passes use the add-pass shader.
            materials[pass] = pass == 0 ? new Material(template) : new Material(addPass);
            materials[pass].name = "Cup turf " + (pass + 1);
            materials[pass].enableInstancing = false;
        }
        return materials;
    }

    public void DressTurf()
    {
        // The version is recorded before the early return, so an undressable turf is not retried
        // every frame.
        _groundSeen = WeatherLook.GroundVersion;
        if (_turf == null || !_turfIsTheTerrains || _terrain == null
            || _terrain.terrainData == null) return;
        var data = _terrain.terrainData;
        var layers = data.terrainLayers;
        var alphamaps = data.alphamapTextures;
        // A keyword is enabled on every pass if any layer anywhere has a normal or mask map.
        bool anyNormal = false, anyMask = false;
        foreach (var layer in layers)
        {
            anyNormal |= layer != null && layer.normalMapTexture != null;
            anyMask |= layer != null && layer.maskMapTexture != null;
        }
        var materials = _turf.sharedMaterials;
        var block = new MaterialPropertyBlock();
        // Material index equals pass, and each pass reads its own control texture. The loop stops
        // at whichever count is smaller.
        for (int pass = 0; pass < materials.Length && pass < alphamaps.Length; pass++)
        {
            SetKeyword(materials[pass], "_NORMALMAP", anyNormal);
            SetKeyword(materials[pass], "_MASKMAP", anyMask);
            SetKeyword(materials[pass], "_ALPHATEST_ON", false);
            var control = alphamaps[pass];
            // Cleared so slot textures from the previous pass do not carry over.
            block.Clear();
            block.SetTexture("_Control", control);
            // Identity scale and offset, because the mesh UVs are already terrain-normalised.
            block.SetVector("_Control_ST", new Vector4(1, 1, 0, 0));
            block.SetVector("_Control_TexelSize",
                            new Vector4(1f / control.width, 1f / control.height,
                                        control.width, control.height));
            block.SetFloat("_NumLayersCount", layers.Length);
            for (int slot = 0; slot < LayersToAPass; slot++)
            {
                // Pass 1, slot 2 maps to layer 6.
                int layerIndex = pass * LayersToAPass + slot;
                var layer = layerIndex < layers.Length ? layers[layerIndex] : null;
                if (layer == null) continue;
                var diffuse = layer.diffuseTexture;
                if (diffuse != null) block.SetTexture("_Splat" + slot, diffuse);
                if (layer.normalMapTexture != null)
                    block.SetTexture("_Normal" + slot, layer.normalMapTexture);
                if (layer.maskMapTexture != null)
                    block.SetTexture("_Mask" + slot, layer.maskMapTexture);
                // Tiling is terrain size over tile size. A 100 m terrain with 2 m tiles gives 50
                // repeats across UV 0 to 1, and the 0.01 floor avoids dividing by zero.
                block.SetVector("_Splat" + slot + "_ST", new Vector4(
                    data.size.x / Mathf.Max(0.01f, layer.tileSize.x),
                    data.size.z / Mathf.Max(0.01f, layer.tileSize.y),
                    layer.tileOffset.x / Mathf.Max(0.01f, layer.tileSize.x),
                    layer.tileOffset.y / Mathf.Max(0.01f, layer.tileSize.y)));
                block.SetFloat("_NormalScale" + slot, layer.normalScale);
                block.SetFloat("_Metallic" + slot, layer.metallic);
                bool diffuseAlpha = diffuse != null
                                    && GraphicsFormatUtility.HasAlphaChannel(diffuse.graphicsFormat);
                block.SetFloat("_DiffuseHasAlpha" + slot, diffuseAlpha ? 1f : 0f);
                // Smoothness is sent as 1 when the diffuse texture has an alpha channel, otherwise
                // the layer's own value.
                block.SetFloat("_Smoothness" + slot, diffuseAlpha ? 1f : layer.smoothness);
                block.SetVector("_DiffuseRemapScale" + slot,
                                layer.diffuseRemapMax - layer.diffuseRemapMin);
                block.SetVector("_MaskMapRemapOffset" + slot, layer.maskMapRemapMin);
                block.SetVector("_MaskMapRemapScale" + slot, layer.maskMapRemapMax - layer.maskMapRemapMin);
                block.SetFloat("_LayerHasMask" + slot,
                               layer.maskMapTexture != null ? 1f : 0f);
            }
            // Each pass's values go to the material at the same index on the turf renderer.
            _turf.SetPropertyBlock(block, pass);
        }
    }

    static void SetKeyword(Material material, string keyword, bool on)
    {
        if (on) material.EnableKeyword(keyword);
        else material.DisableKeyword(keyword);
    }

    static Material PlainTurf(TerrainData data, Vector3 local)
    {
        var lit = Shader.Find("Universal Render Pipeline/Lit");
        // Uses URP Lit if found, otherwise the built-in Standard shader.
        var shader = lit != null ? lit : Shader.Find("Standard");
        var material = new Material(shader) { name = "Cup turf" };
        material.SetColor("_BaseColor", new Color(0.24f, 0.40f, 0.16f));
        material.SetFloat("_Smoothness", 0.13f);
        var dominant = DominantLayer(data, local);
        if (dominant != null && dominant.diffuseTexture != null)
        {
            var tiling = new Vector2(data.size.x / Mathf.Max(0.01f, dominant.tileSize.x),
                                     data.size.z / Mathf.Max(0.01f, dominant.tileSize.y));
            material.SetTexture("_BaseMap", dominant.diffuseTexture);
            material.SetTextureScale("_BaseMap", tiling);
            material.SetTextureOffset("_BaseMap", new Vector2(
                dominant.tileOffset.x / Mathf.Max(0.01f, dominant.tileSize.x),
                dominant.tileOffset.y / Mathf.Max(0.01f, dominant.tileSize.y)));
            var remap = dominant.diffuseRemapMax - dominant.diffuseRemapMin;
            // The diffuse remap range becomes the tint, converted with .gamma.
            material.SetColor("_BaseColor", new Color(remap.x, remap.y, remap.z, 1f).gamma);
            material.SetFloat("_Smoothness", dominant.smoothness);
        }
        return material;
    }

    static Material CupMaterial(string name, Color color)
    {
        var shader = Resources.Load<Shader>(CupShader);
        // Tries Resources, then Shader.Find for the cup shader, then URP Unlit.
        if (shader == null) shader = Shader.Find(CupShader) ?? Shader.Find("Universal Render Pipeline/Unlit");
        var material = new Material(shader) { name = name };
        material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        // _Color and _CupRadius are set only when the shader defines them.
        if (material.HasProperty("_CupRadius")) material.SetFloat("_CupRadius", 0.054f);
        return material;
    }

    MeshRenderer AddMesh(string name, Mesh mesh, Material[] materials)
    {
        // The mesh is registered here so OnDestroy destroys it. Both children cast no shadows.
        _meshes.Add(mesh);
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = true;
        return renderer;
    }

    void OnDestroy()
    {
        // Restores first, then destroys the owned meshes, materials and terrain copy.
        RestoreTerrainAndDiscs();
        foreach (var mesh in _meshes) if (mesh != null) DestroyOwned(mesh);
        foreach (var material in _materials) if (material != null) DestroyOwned(material);
        if (_instanceData != null) DestroyOwned(_instanceData);
    }

    void RestoreTerrainAndDiscs()
    {
        // Swaps back only if the terrain still holds this copy, so data assigned by others
        // afterwards is not replaced.
        if (_terrain != null && _terrain.terrainData == _instanceData)
        {
            _terrain.terrainData = _originalData;
            var collider = _terrain.GetComponent<TerrainCollider>();
            if (collider != null) collider.terrainData = _originalData;
        }
        foreach (var renderer in _oldDiscs) if (renderer != null) renderer.enabled = true;
        _oldDiscs.Clear();
    }

    static void DestroyOwned(Object asset)
    {
        // Destroy in play mode and DestroyImmediate in edit mode, where deferred destruction is
        // not available.
        if (Application.isPlaying) Destroy(asset);
        else DestroyImmediate(asset);
    }
}

}

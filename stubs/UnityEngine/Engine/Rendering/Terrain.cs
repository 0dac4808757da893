// Part of the stand-in for the Unity engine: terrain. Heights, splat maps, holes, details and trees are held for real
// and heights are sampled as the engine does; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector4 maskMapRemapMin { get; set; } = Vector4.zero;
        public Vector4 maskMapRemapMax { get; set; } = Vector4.one;
        public float metallic { get; set; }
        public float normalScale { get; set; } = 1f;
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public float smoothness { get; set; }
        public Vector4 diffuseRemapMin { get; set; } = Vector4.zero;
        public Vector4 diffuseRemapMax { get; set; } = Vector4.one;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public sealed class DetailPrototype
    {
        public Texture2D prototypeTexture { get; set; }
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
        public Color healthyColor { get; set; } = Color.white;
        public Color dryColor { get; set; } = Color.white;
    }

    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale, heightScale, rotation;
        public Color32 color, lightmapColor;
        public int prototypeIndex;
    }

    public sealed class TerrainData : Object
    {
        int _heightRes = 33, _alphaRes = 16, _detailRes, _detailPatch;
        float[,] _heights = new float[33, 33];
        float[,,] _alphas = new float[16, 16, 0];
        bool[,] _holes = new bool[32, 32];
        TerrainLayer[] _layers = new TerrainLayer[0];
        readonly Dictionary<int, int[,]> _detailLayers = new Dictionary<int, int[,]>();

        internal override void AfterClone()
        {
            base.AfterClone();
            _heights = (float[,])_heights.Clone();
            _alphas = (float[,,])_alphas.Clone();
            _holes = (bool[,])_holes.Clone();
        }

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int baseMapResolution { get; set; } = 1024;
        public float wavingGrassAmount { get; set; }
        public float wavingGrassSpeed { get; set; }
        public float wavingGrassStrength { get; set; }
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];
        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];

        // A power of two plus one, between 33 and 4097, as the engine keeps it.
        public int heightmapResolution
        {
            get => _heightRes;
            set
            {
                int res = 33;
                while (res - 1 < Mathf.Clamp(value, 33, 4097) - 1) res = (res - 1) * 2 + 1;
                _heightRes = res;
                _heights = new float[res, res];
                _holes = new bool[res - 1, res - 1];
            }
        }

        public int holesResolution => _heightRes - 1;

        public int alphamapResolution
        {
            get => _alphaRes;
            set { _alphaRes = Mathf.Clamp(value, 16, 4096); _alphas = new float[_alphaRes, _alphaRes, _layers.Length]; }
        }

        public int alphamapWidth => _alphaRes;
        public int alphamapHeight => _alphaRes;
        public int alphamapLayers => _layers.Length;
        public int alphamapTextureCount => (_layers.Length + 3) / 4;

        // The splat maps as textures, four layers to each (RGBA).
        public Texture2D[] alphamapTextures
        {
            get
            {
                // Each read builds new textures from the held layer weights, so writing into them
                // never changes the splat maps here; Unity returns the terrain's own splat map
                // textures.
                var textures = new Texture2D[alphamapTextureCount];
                for (int t = 0; t < textures.Length; t++)
                {
                    var tex = new Texture2D(_alphaRes, _alphaRes, TextureFormat.RGBA32, false);
                    var pixels = new Color[_alphaRes * _alphaRes];
                    for (int y = 0; y < _alphaRes; y++)
                        for (int x = 0; x < _alphaRes; x++)
                        {
                            var c = new Color(0f, 0f, 0f, 0f);
                            for (int k = 0; k < 4 && t * 4 + k < _layers.Length; k++) c[k] = _alphas[y, x, t * 4 + k];
                            pixels[y * _alphaRes + x] = c;
                        }
                    tex.SetPixels(pixels);
                    textures[t] = tex;
                }
                return textures;
            }
        }

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = (TerrainLayer[])(value ?? new TerrainLayer[0]).Clone();
                if (_alphas.GetLength(2) != _layers.Length) _alphas = new float[_alphaRes, _alphaRes, _layers.Length];
            }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) result[y, x] = _heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    if (yBase + y < _heightRes && xBase + x < _heightRes) _heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }

        // Bilinear between the height samples, in world units above the terrain's base.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (_heightRes - 1), fy = Mathf.Clamp01(y) * (_heightRes - 1);
            int x0 = Math.Min((int)fx, _heightRes - 2), y0 = Math.Min((int)fy, _heightRes - 2);
            float tx = fx - x0, ty = fy - y0;
            float bottom = Mathf.LerpUnclamped(_heights[y0, x0], _heights[y0, x0 + 1], tx);
            float top = Mathf.LerpUnclamped(_heights[y0 + 1, x0], _heights[y0 + 1, x0 + 1], tx);
            return Mathf.LerpUnclamped(bottom, top, ty) * size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float du = 1f / (_heightRes - 1);
            float dx = (GetInterpolatedHeight(x + du, y) - GetInterpolatedHeight(x - du, y)) / (2f * du * size.x);
            float dz = (GetInterpolatedHeight(x, y + du) - GetInterpolatedHeight(x, y - du)) / (2f * du * size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = _alphas.GetLength(2);
            var result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++) result[j, i, l] = _alphas[y + j, x + i, l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int layers = Math.Min(map.GetLength(2), _alphas.GetLength(2));
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < layers; l++)
                        if (y + j < _alphaRes && x + i < _alphaRes) _alphas[y + j, x + i, l] = map[j, i, l];
        }

        public void SetHoles(int xBase, int yBase, bool[,] holes)
        {
            for (int y = 0; y < holes.GetLength(0); y++)
                for (int x = 0; x < holes.GetLength(1); x++)
                    if (yBase + y < _holes.GetLength(0) && xBase + x < _holes.GetLength(1)) _holes[yBase + y, xBase + x] = holes[y, x];
        }

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            _detailRes = detailResolution;
            _detailPatch = resolutionPerPatch;
            _detailLayers.Clear();
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            if (!_detailLayers.TryGetValue(layer, out int[,] held)) _detailLayers[layer] = held = new int[_detailRes, _detailRes];
            for (int y = 0; y < details.GetLength(0); y++)
                for (int x = 0; x < details.GetLength(1); x++)
                    if (yBase + y < _detailRes && xBase + x < _detailRes) held[yBase + y, xBase + x] = details[y, x];
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public bool drawInstanced { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public float detailObjectDensity { get; set; } = 1f;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float treeCrossFadeLength { get; set; } = 5f;
        public int treeMaximumFullLODCount { get; set; } = 50;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.TwoSided;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;

        public static Terrain[] activeTerrains
        {
            get
            {
                var found = new List<Terrain>();
                foreach (Terrain t in FindObjectsByType<Terrain>(FindObjectsSortMode.None)) if (t.isActiveAndEnabled) found.Add(t);
                return found.ToArray();
            }
        }

        public static Terrain activeTerrain
        {
            get
            {
                Terrain[] all = activeTerrains;
                return all.Length > 0 ? all[0] : null;
            }
        }

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }

        // The height at a world point's x and z, relative to the terrain's own position.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }

        /// <summary>
        /// Does nothing here, as nothing is drawn; in Unity, Flush applies pending terrain changes
        /// so they take effect.
        /// </summary>
        public void Flush() { }
    }
}

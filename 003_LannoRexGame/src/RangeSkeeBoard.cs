using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game;

/// <summary>A Skee-Ball board on a range target: felt bands around a red cup,
/// wooden ring walls carrying their points, a curved backboard and a lit
/// SKEE-BALL marquee behind it. The rings and the backboard are handed to the
/// range as obstacles, a stage is raised beside the board, and while the board
/// stands the ball in play is dressed as a wooden Skee-Ball.</summary>
internal sealed class RangeSkeeBoard
{
    /// <summary>
    /// This is the number of steps around each ring wall. The loops build Segments + 1 columns so
    /// the last column closes the seam.
    /// </summary>
    private const int Segments = 128;

    // Upper bound on a band number's height, in metres.
    private const float NumberHeight = 0.18f;

    private static readonly Color CupRed = new Color(0.78f, 0.12f, 0.10f);
    private static readonly Color[] BandFelt =
    {
        new Color(0.86f, 0.80f, 0.64f),
        new Color(0.16f, 0.32f, 0.58f),
        new Color(0.86f, 0.80f, 0.64f)
    };

    private static readonly Color Timber = new Color(0.72f, 0.50f, 0.30f);
    private static readonly Color TopEdge = new Color(0.86f, 0.68f, 0.45f);
    private static readonly Color BallTimber = new Color(0.76f, 0.45f, 0.20f);
    private static readonly Color BackNavy = new Color(0.10f, 0.17f, 0.42f);
    private static readonly Color BackGold = new Color(0.98f, 0.74f, 0.20f);

    private static readonly Color[] BulbColors =
    {
        new Color(1.00f, 0.82f, 0.40f), new Color(1.00f, 0.30f, 0.30f),
        new Color(1.00f, 0.90f, 0.30f), new Color(0.35f, 0.65f, 1.00f)
    };

    private Material _backPaint;
    private Material _backTrim;
    private Material _signText;
    private Material[] _bulbs;

    private readonly DrivingRange _range;
    private readonly GameObject _root;
    private RangePaint _paint;

    private Material _wood, _top;

    // True while the board stands on the range.
    private bool _standing;

    // The ball currently dressed as a Skee-Ball.
    private BallPlayback _dressed;

    // Meshes, materials and textures this board created; destroyed with it.
    private readonly List<Object> _owned = new List<Object>();

    // The golf ball's own renderers, hidden while it is dressed, with their
    // earlier forceRenderingOff state.
    private readonly List<(Renderer Renderer, bool Off)> _golfBall = new();

    /// <summary>
    /// _found is reused on every dress, so gathering the renderers allocates no new list.
    /// </summary>
    private readonly List<Renderer> _found = new();
    private Material _ballWood;
    private GameObject _skeeBall;

    public RangeSkeeBoard(DrivingRange range)
    {
        _range = range;
        _root = new GameObject("Skee-Ball Board");
        _root.transform.SetParent(range.transform, worldPositionStays: false);
        _root.SetActive(false);
        Field = new SkeeRingField(
            (x, z) => range.Ground.Sample(x, z).Height);
    }

    /// <summary>The rings and the backboard as physics obstacles.</summary>
    public SkeeRingField Field { get; }

    /// <summary>Raise the Skee-Ball stage at a range target, lowering any earlier one.</summary>
    public void Show(int rangeTarget)
    {
        // Clear restores the ball, lifts the obstacles and stage, and destroys the previous
        // board's children before the new board is built. An out-of-range target therefore leaves
        // nothing standing.
        Clear();
        if (rangeTarget < 0 || rangeTarget >= _range.TargetGreens.Count)
        {
            return;
        }

        DrivingRange.TargetGreen green = _range.TargetGreens[rangeTarget];
        // A green without a positive radius gets a 9 m board.
        float radius = green.radius > 0f ? green.radius : 9f;

        _paint = new RangePaint(_range.Ground);
        // The cup, then the felt bands around it.
        _paint.Disc(_root.transform, "Cup", green.center, radius * (float)SkeeBoardLayout.Walls[0].Share, _paint.Paint("Cup Felt", CupRed));
        for (int b = 1; b < SkeeBoardLayout.Walls.Length; b++)
        {
            // Each band fills the space between the previous wall and this one. With a radius of 9
            // and shares of 0.2 and 0.4, the band runs from 1.8 to 3.6 m, so the ring is centred
            // at 2.7 m and is 1.8 m wide.
            float inner = radius * (float)SkeeBoardLayout.Walls[b - 1].Share, outer = radius * (float)SkeeBoardLayout.Walls[b].Share;
            // The felt colours cycle through BandFelt, so any number of walls can be painted.
            _paint.Ring(_root.transform, "Felt " + SkeeBoardLayout.Walls[b].Points, green.center, (inner + outer) * 0.5f, outer - inner, _paint.Paint("Felt " + SkeeBoardLayout.Walls[b].Points, BandFelt[(b - 1) % BandFelt.Length]));
        }

        // Materials are created once and reused on later Show calls. They live in _owned until
        // Dispose, while Clear destroys only the scene objects.
        if (_wood == null)
        {
            _wood = Wood();
        }

        if (_top == null)
        {
            _top = Lit("Skee Wood Top", TopEdge, 0.30f);
        }

        Material wood = _wood, top = _top;

        // This vector points from the green toward the tee. Without a tee, a point 50 m behind the
        // green along world forward stands in for it.
        Vector3 awayFromTee = (_range.Tee != null ? _range.Tee.position : green.center - Vector3.forward * 50f) - green.center;
        awayFromTee.y = 0f;
        // If the tee sits on the green's centre, the direction cannot be normalised, so
        // Vector3.back is used instead.
        awayFromTee = awayFromTee.sqrMagnitude > 1e-4f ? awayFromTee.normalized : Vector3.back;

        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // The hole's depth is used twice, by the outer wall's faces and by the obstacle field, so
        // the visible wall and the physics board reach the same depth.
        float hole = (float)(SkeeBoardLayout.BoardRise(1.5) + 0.05);

        // The ring walls, each with its band's number; the outermost reaches
        // down to the hole's depth.
        float inner2 = 0f;
        foreach (SkeeWall wall in SkeeBoardLayout.Walls)
        {
            float outer = radius * (float)wall.Share;
            BuildWall(green.center, outer, (float)wall.Height, 0.05f, wood, top,
                below: wall.Share >= 1.0 ? hole : 0f);
            // Because inner2 starts at 0, the cup's number goes at the centre and each later
            // number goes in its own band.
            Number(green.center, inner2, outer, awayFromTee, wall.Points, font);
            inner2 = outer;
        }

        // The backboard and the marquee, on the far side from the tee.
        Vector3 away = -awayFromTee;
        if (_backPaint == null)
        {
            _backPaint = Lit("Skee Backboard", BackNavy, 0.35f);
        }

        if (_backTrim == null)
        {
            _backTrim = Glow("Skee Backboard Trim", BackGold, 0.60f);
        }

        if (_signText == null)
        {
            _signText = Glow("Skee Sign Letters", BackGold, 2.20f);
        }

        if (_bulbs == null)
        {
            _bulbs = new Material[BulbColors.Length];
            for (int b = 0; b < BulbColors.Length; b++)
            {
                _bulbs[b] = Glow("Skee Bulb " + b, BulbColors[b], 3.50f);
            }
        }

        BuildBackboard(green.center, away, _backPaint, _backTrim, _bulbs);
        BuildMarquee(green.center, away, _backPaint, _backTrim, _signText, _bulbs, font);

        // The rings and the backboard as obstacles for the ball.
        Field.Clear();
        Field.AddBoard(green.center.x, green.center.z, radius, hole);
        Field.AddBackboard(green.center.x, green.center.z, away.x, away.z);
        // PutAway lifts the obstacles by passing this same Field, so the instance must not be
        // replaced.
        _range.SetGameObstacles(Field);

        // The stage stands beside the board, on the tee's side.
        Vector3 stage = green.center - away * (radius + 4.8f);
        stage.y = (float)_range.Ground.Sample(stage.x, stage.z).Height + 2.3f;
        _range.Stage = new InflatableStage(green.center, radius, stage);
        // _standing is set last. PutAway relies on it to decide whether there are obstacles and a
        // stage to remove.
        _standing = true;
        _root.SetActive(true);
    }

    /// <summary>Undress the ball and, if the board stands, take its obstacles
    /// and its stage off the range.</summary>
    private void PutAway()
    {
        Undress();
        // When the board is not standing, only the ball is restored. The range's obstacles and
        // stage are left alone.
        if (!_standing)
        {
            return;
        }

        _range.ClearGameObstacles(Field);
        _standing = false;
        _range.Stage = null;
    }

    /// <summary>While the board stands, dress the ball in play as a Skee-Ball
    /// and keep the golf ball's own renderers hidden; otherwise undress it.</summary>
    public void Tick(BallPlayback ball)
    {
        if (!_standing || ball == null)
        {
            Undress();
            return;
        }

        // A new ball, or a dress that was lost, is dressed afresh.
        if (ball != _dressed || _skeeBall == null)
        {
            Undress();
            Dress(ball);
        }

        // The renderers are hidden again on every tick, not only when the ball is dressed, so they
        // stay off for as long as the dress lasts.
        foreach ((Renderer Renderer, bool Off) saved in _golfBall)
        {
            Renderer r = saved.Renderer;
            if (r != null)
            {
                r.forceRenderingOff = true;
            }
        }
    }

    /// <summary>Remove the board and lower the stage (to the range).</summary>
    public void Hide()
    {
        _root.SetActive(false);
        PutAway();
    }

    public void Dispose()
    {
        // Clear runs first so the ball is restored and the obstacles are lifted before the
        // materials they use are destroyed.
        Clear();
        foreach (Object o in _owned)
        {
            if (o != null)
            {
                Object.Destroy(o);
            }
        }

        _owned.Clear();
        if (_root != null)
        {
            Object.Destroy(_root);
        }
    }

    private void Clear()
    {
        PutAway();
        _root.SetActive(false);
        // Destroy is deferred, so the child count does not change during the loop. Walking
        // backwards keeps the indices valid either way.
        for (int i = _root.transform.childCount - 1; i >= 0; i--)
        {
            Object.Destroy(_root.transform.GetChild(i).gameObject);
        }

        // The felt painted for this board is released here, and a new RangePaint is made on the
        // next Show.
        _paint?.Dispose();
        _paint = null;
    }

    // ----------------------------------------------------------------------
    // The dress.

    private void Dress(BallPlayback ball)
    {
        // The golf ball's renderers are taken from its "Premium Ball Visual" child if there is
        // one, and otherwise only from a renderer on the ball itself. If neither exists, nothing
        // is hidden and the dress is simply added.
        Transform visual = ball.transform.Find("Premium Ball Visual");
        _found.Clear();
        if (visual != null)
        {
            visual.GetComponentsInChildren(true, _found);
        }
        else if (ball.TryGetComponent(out Renderer own))
        {
            _found.Add(own);
        }

        foreach (Renderer r in _found)
        {
            // Each renderer's forceRenderingOff is saved before anything is hidden, so Undress can
            // return it to exactly what it was, not just to false.
            _golfBall.Add((r, r.forceRenderingOff));
        }

        Transform parent = visual != null ? visual : ball.transform;
        // The dress is parented under the visual, so the diameter is divided by the visual's x
        // scale to cancel it. For example, a diameter of 0.0427 under a scale of 2 gives a local
        // scale of 0.02135, which comes back to 0.0427 after the parent's scale. The Max keeps a
        // zero scale from dividing by zero.
        float worldSize = ball.VisualMeshDiameter / (visual != null ? Mathf.Max(1e-6f, visual.localScale.x) : 1f);
        _skeeBall = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _skeeBall.name = "Skee Ball";
        // The ball's own body does the physics; the dress needs no collider.
        Object.DestroyImmediate(_skeeBall.GetComponent<Collider>());
        _skeeBall.transform.SetParent(parent, false);
        _skeeBall.transform.localScale = Vector3.one * worldSize;
        if (_ballWood == null)
        {
            _ballWood = BallWood();
        }

        MeshRenderer skee = _skeeBall.GetComponent<MeshRenderer>();
        skee.sharedMaterial = _ballWood;
        skee.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        // Undress puts this back to 1, so only a dressed ball ever carries this scale.
        ball.SizeScale = 3.5153503f;
        _dressed = ball;
    }

    private void Undress()
    {
        // Each renderer gets back its saved state. Renderers destroyed in the meantime are
        // skipped.
        foreach ((Renderer Renderer, bool Off) saved in _golfBall)
        {
            Renderer r = saved.Renderer;
            if (r != null)
            {
                r.forceRenderingOff = saved.Off;
            }
        }

        _golfBall.Clear();
        if (_dressed != null)
        {
            _dressed.SizeScale = 1f;
        }

        if (_skeeBall != null)
        {
            Object.Destroy(_skeeBall);
        }

        _skeeBall = null;
        _dressed = null;
    }

    private Material BallWood()
    {
        Material m = Lit("Skee Ball Wood", Color.white, 0.62f);
        Texture2D grain = WoodGrain.Make("Skee Ball Grain", BallTimber, false);
        _owned.Add(grain);
        m.SetTexture("_BaseMap", grain);
        return m;
    }

    // ----------------------------------------------------------------------
    // Geometry.

    /// <summary>A ring wall of the given height and thickness standing on the
    /// ground, its faces reaching <paramref name="below"/> under the ground,
    /// with a cap on top.</summary>
    private void BuildWall(Vector3 center, float radius, float height, float thickness, Material wood, Material top, float below = 0f)
    {
        float half = thickness * 0.5f;
        List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        List<Vector3> capV = new List<Vector3>(), capN = new List<Vector3>();
        List<Vector2> capUv = new List<Vector2>();
        List<int> capTriangles = new List<int>();

        float circumference = 2f * Mathf.PI * radius;
        // The first and last columns lie at the same angle but carry different u values, so the
        // grain runs round the wall without wrapping back at the seam.
        for (int i = 0; i <= Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 point = center + dir * radius;
            // The faces start 0.03 m under the ground so no gap shows at the foot. The extra 0.03
            // m at the top puts the cap height above the actual ground.
            float ground = (float)_range.Ground.Sample(point.x, point.z).Height - 0.03f;
            float bottom = ground - below;
            // The grain repeats every 0.6 m, so a wall of radius 1 carries about 10.5 repeats
            // around its length.
            float u = circumference * i / Segments / 0.6f;

            foreach (float side in new[] { 1f, -1f })
            {
                // Each column adds four vertices in order: outer bottom, outer top, inner bottom,
                // inner top. The triangle indices below rely on this order.
                Vector3 p = center + dir * (radius + half * side);
                vertices.Add(new Vector3(p.x, bottom, p.z));
                vertices.Add(new Vector3(p.x, ground + height + 0.03f, p.z));
                normals.Add(dir * side);
                normals.Add(dir * side);
                // The v coordinate goes negative below the ground, so the grain carries on under
                // it instead of stretching.
                uv.Add(new Vector2(u, -below / 0.6f));
                uv.Add(new Vector2(u, (height + 0.03f) / 0.6f));
            }

            Vector3 outer = center + dir * (radius + half), inner = center + dir * (radius - half);
            capV.Add(new Vector3(outer.x, ground + height + 0.03f, outer.z));
            capV.Add(new Vector3(inner.x, ground + height + 0.03f, inner.z));
            capN.Add(Vector3.up);
            capN.Add(Vector3.up);
            capUv.Add(new Vector2(u, 0f));
            capUv.Add(new Vector2(u, 1f));
        }

        for (int i = 0; i < Segments; i++)
        {
            int a = i * 4, b = (i + 1) * 4;
            triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
            triangles.AddRange(new[] { a + 2, b + 2, a + 3, a + 3, b + 2, b + 3 });
            int c = i * 2, d = (i + 1) * 2;
            capTriangles.AddRange(new[] { c, d, c + 1, c + 1, d, d + 1 });
        }

        AddMesh("Wall Faces " + radius.ToString("0.0"), vertices, normals, uv, triangles, wood);
        AddMesh("Wall Top " + radius.ToString("0.0"), capV, capN, capUv, capTriangles, top);
    }

    private void AddMesh(string name, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles, Material material)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        // Wind every facet to face along its own normal.
        for (int i = 0; i < triangles.Count; i += 3)
        {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            Vector3 n = normals[triangles[i]] + normals[triangles[i + 1]] + normals[triangles[i + 2]];
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f)
            {
                (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
            }
        }

        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        _owned.Add(mesh);

        GameObject g = new GameObject(name);
        g.transform.SetParent(_root.transform, worldPositionStays: false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = g.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    }

    /// <summary>A band's number, lying on its own felt and turned so that it
    /// reads from the tee.</summary>
    private void Number(Vector3 center, float inner, float outer, Vector3 toTee, int points, Font font)
    {
        if (font == null)
        {
            return;
        }

        Vector3 awayFromTee = -toTee;
        // When inner is zero, the number goes at the centre. Otherwise it goes at the middle of
        // its band, on the side away from the tee.
        Vector3 position = center + awayFromTee * (inner <= 0f ? 0f : (inner + outer) * 0.5f);
        GroundSample sample = _range.Ground.Sample(position.x, position.z);
        Vector3 normal = sample.Normal.ToUnity();
        // The number is raised 6 mm so it does not flicker against the felt beneath it.
        position.y = (float)sample.Height + 0.006f;

        GameObject number = new GameObject("Points " + points);
        number.transform.SetParent(_root.transform, worldPositionStays: false);
        number.transform.SetPositionAndRotation(position,
            Quaternion.LookRotation(-normal, Vector3.ProjectOnPlane(awayFromTee, normal)));
        TextMesh text = number.AddComponent<TextMesh>();
        text.text = points.ToString();
        text.font = font;
        text.fontSize = 96;
        // No taller than NumberHeight, and small enough to fit its band (the cup
        // holds its number at the centre).
        text.characterSize = Mathf.Min(NumberHeight, (outer - inner) * (inner <= 0f ? 0.45f : 0.6f)) / 9.6f;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.color = new Color(0.98f, 0.96f, 0.90f);
        MeshRenderer renderer = number.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = font.material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>A lit material with a wood grain texture drawn from noise.</summary>
    private Material Wood()
    {
        Material m = Lit("Skee Wood", Color.white, 0.25f);
        Texture2D grain = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "Skee Wood Grain" };
        grain.wrapMode = TextureWrapMode.Repeat;
        Color32[] pixels = new Color32[256 * 256];
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float u = x / 256f;
                float v = y / 256f;
                // The v coordinate is scaled far more than u, so the streaks change quickly across
                // v and the grain lines run along u.
                float noise = Mathf.PerlinNoise(u * 3f, v * 40f) * 0.6f + Mathf.Sin((v * 38f + Mathf.PerlinNoise(u * 2f, v * 6f) * 4f) * Mathf.PI) * 0.2f;
                // A darker line along both edges of each board.
                float edge = Mathf.Abs(u - 0.5f) > 0.485f ? 0.55f : 1f;
                float shade = Mathf.Lerp(0.82f, 1.08f, noise) * edge;
                Color c = Timber * shade;
                // A shade up to 1.08 can push a channel past 1, so each channel is clamped.
                pixels[y * 256 + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
            }
        }

        grain.SetPixels32(pixels);
        // Passing true here builds mipmaps for the texture.
        grain.Apply(true);
        _owned.Add(grain);
        m.SetTexture("_BaseMap", grain);
        return m;
    }

    // ----------------------------------------------------------------------
    // The backboard and its sign.

    /// <summary>A thin, upright backboard curving round behind the board,
    /// capped on top, with a row of bulbs just under its top edge.</summary>
    private void BuildBackboard(Vector3 center, Vector3 away, Material paint, Material trim, Material[] bulbs)
    {
        float radius = (float)SkeeBoardLayout.BackRadius;
        float height = 1.1f;
        float half = 0.05f;
        float arc = 1.8325957f;   // half the backboard's sweep, in radians
        float bearing = Mathf.Atan2(away.z, away.x);

        List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        List<Vector3> capV = new List<Vector3>(), capN = new List<Vector3>();
        List<Vector2> capUv = new List<Vector2>();
        List<int> capTriangles = new List<int>();

        float width = 2f * arc * radius, last = 0f;
        for (int i = 0; i <= 72; i++)
        {
            // The sweep is centred on the direction away from the tee and runs arc radians to
            // either side of it.
            float angle = bearing - arc + 2f * arc * i / 72f;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 p = center + dir * radius;
            float ground = (float)_range.Ground.Sample(p.x, p.z).Height - 0.05f;
            // The top sits 1.1 m above the actual ground, because the 0.05 m sink is added back.
            last = ground + height + 0.05f;

            float u = width * i / 72f / 0.8f;
            foreach (float side in new[] { 1f, -1f })
            {
                Vector3 face = center + dir * (radius + half * side);
                vertices.Add(new Vector3(face.x, ground, face.z));
                vertices.Add(new Vector3(face.x, last, face.z));
                normals.Add(dir * side);
                normals.Add(dir * side);
                uv.Add(new Vector2(u, 0f));
                uv.Add(new Vector2(u, 1f));
            }

            Vector3 outer = center + dir * (radius + half), inner = center + dir * (radius - half);
            capV.Add(new Vector3(outer.x, last, outer.z));
            capV.Add(new Vector3(inner.x, last, inner.z));
            capN.Add(Vector3.up);
            capN.Add(Vector3.up);
            capUv.Add(new Vector2(u, 0f));
            capUv.Add(new Vector2(u, 1f));

            // This places bulbs at columns 2, 6, and so on up to 70, which gives 18 bulbs, with
            // the colour changing from one bulb to the next.
            if (i % 4 == 2)
            {
                // A bulb on the front face, just under the top.
                Vector3 bulb = center + dir * (radius - half - 0.02f);
                Primitive(PrimitiveType.Sphere, "Backboard Bulb", new Vector3(bulb.x, last - 0.08f, bulb.z),
                    Quaternion.identity, Vector3.one * 0.07f, bulbs[(i / 4) % bulbs.Length]);
            }
        }

        for (int i = 0; i < 72; i++)
        {
            int a = i * 4, b = (i + 1) * 4;
            triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
            triangles.AddRange(new[] { a + 2, b + 2, a + 3, a + 3, b + 2, b + 3 });
            int c = i * 2, d = (i + 1) * 2;
            capTriangles.AddRange(new[] { c, d, c + 1, c + 1, d, d + 1 });
        }

        AddMesh("Backboard", vertices, normals, uv, triangles, paint);
        AddMesh("Backboard Top", capV, capN, capUv, capTriangles, trim);
    }

    /// <summary>The SKEE-BALL sign above the backboard: its panel, a frame,
    /// two posts, bulbs around the panel's edge and the lettering.</summary>
    private void BuildMarquee(Vector3 center, Vector3 away, Material panel, Material trim, Material letters, Material[] bulbs, Font font)
    {
        Vector3 at = center + away * ((float)SkeeBoardLayout.BackRadius + 0.05f);
        float ground = (float)_range.Ground.Sample(at.x, at.z).Height;
        // The panel's centre is at 1.7 m: the 1.1 m backboard, a 0.15 m gap, and half of the 0.9 m
        // panel.
        Vector3 centre = new Vector3(at.x, ground + 1.1f + 0.15f + 0.45f, at.z);

        Quaternion facing = Quaternion.LookRotation(away, Vector3.up);
        Vector3 across = facing * Vector3.right;
        Primitive(PrimitiveType.Cube, "Marquee", centre, facing, new Vector3(3.4f, 0.9f, 0.1f), panel);

        // The frame stands a little proud of the panel's face.
        Vector3 proud = -away * 0.055f;
        Primitive(PrimitiveType.Cube, "Marquee Frame Top", centre + Vector3.up * 0.45f + proud, facing, new Vector3(3.46f, 0.06f, 0.06f), trim);
        Primitive(PrimitiveType.Cube, "Marquee Frame Bottom", centre - Vector3.up * 0.45f + proud, facing, new Vector3(3.46f, 0.06f, 0.06f), trim);
        Primitive(PrimitiveType.Cube, "Marquee Frame Left", centre - across * 1.7f + proud, facing, new Vector3(0.06f, 0.96f, 0.06f), trim);
        Primitive(PrimitiveType.Cube, "Marquee Frame Right", centre + across * 1.7f + proud, facing, new Vector3(0.06f, 0.96f, 0.06f), trim);

        // The posts stand from the backboard's top up to the panel's centre.
        foreach (float side in new[] { -1f, 1f })
        {
            // The posts stand at 38% of the panel's width on each side of its centre, which is
            // ±1.292 m.
            Vector3 foot = centre + across * (side * 3.4f * 0.38f);
            float topOfBoard = ground + 1.1f;
            Primitive(PrimitiveType.Cube, "Marquee Post", new Vector3(foot.x, (topOfBoard + centre.y) * 0.5f, foot.z), facing, new Vector3(0.08f, centre.y - topOfBoard, 0.08f), trim);
        }

        // The bulbs, around the panel's edge.
        int horizontal = 13, vertical = 3, colour = 0;
        // The top and bottom rows each hold 14 bulbs, including the corners. The side columns
        // start at 1 so the corner bulbs are not placed twice, giving 32 bulbs in all. The colour
        // counter continues across all of them.
        for (int i = 0; i <= horizontal; i++)
        {
            float x = -1.7f + 3.4f * i / horizontal;
            foreach (float side in new[] { -0.45f, 0.45f })
            {
                Primitive(PrimitiveType.Sphere, "Marquee Bulb", centre + across * x + Vector3.up * side + proud * 3f, Quaternion.identity, Vector3.one * 0.075f, bulbs[colour++ % bulbs.Length]);
            }
        }

        for (int i = 1; i < vertical; i++)
        {
            float y = -0.45f + 0.9f * i / vertical;
            foreach (float side in new[] { -1.7f, 1.7f })
            {
                Primitive(PrimitiveType.Sphere, "Marquee Bulb", centre + across * side + Vector3.up * y + proud * 3f, Quaternion.identity, Vector3.one * 0.075f, bulbs[colour++ % bulbs.Length]);
            }
        }

        // The words, in front of the panel's face.
        if (font == null)
        {
            return;
        }

        GameObject words = new GameObject("Marquee Letters");
        words.transform.SetParent(_root.transform, worldPositionStays: false);
        words.transform.SetPositionAndRotation(centre + proud * 2f, facing);
        TextMesh text = words.AddComponent<TextMesh>();
        text.text = "SKEE-BALL";
        text.font = font;
        text.fontSize = 96;
        text.fontStyle = FontStyle.Bold;
        text.characterSize = 0.058125f;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.color = BackGold;
        MeshRenderer renderer = words.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = font.material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private Transform Primitive(PrimitiveType type, string name, Vector3 position, Quaternion rotation, Vector3 scale, Material material)
    {
        GameObject g = GameObject.CreatePrimitive(type);
        g.name = name;
        // Decoration only: the ball meets the board through the obstacle field.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(_root.transform, worldPositionStays: false);
        g.transform.SetPositionAndRotation(position, rotation);
        g.transform.localScale = scale;
        MeshRenderer renderer = g.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return g.transform;
    }

    // ----------------------------------------------------------------------
    // Paint.

    /// <summary>A lit material that also glows in its own colour, through
    /// URP's emission.</summary>
    private Material Glow(string name, Color color, float strength)
    {
        Material m = Lit(name, color, 0.30f);
        // These guards cover the fallback Standard shader, which may lack the URP properties.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
            m.SetColor("_EmissionColor", color * strength);
        }

        return m;
    }

    private Material Lit(string name, Color color, float smoothness)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        Material m = new Material(shader != null ? shader : Shader.Find("Standard")) { name = name };
        // The colour is set both through _BaseColor and through color, so whichever shader was
        // found picks it up.
        m.SetColor("_BaseColor", color);
        m.color = color;
        if (m.HasProperty("_Smoothness"))
        {
            m.SetFloat("_Smoothness", smoothness);
        }

        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", 0f);
        }

        // Every material made here is destroyed in Dispose.
        _owned.Add(m);
        return m;
    }
}

using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;
namespace LannoRex.Game
{
    // A driving-range target drawn as a dartboard. It lies flat on the ground where the green sits,
    // and the range gets its area as a game obstacle and a stage beside it. While a ball is in play
    // its own renderers are hidden and a lawn dart stands in for it. The dart points the way the
    // ball travels and is scaled up while the ball moves or lies over the board.
    internal sealed class RangeDartboard
    {
        private static readonly Color Black = new Color(0.10f, 0.10f, 0.10f);
        private static readonly Color Cream = new Color(0.93f, 0.88f, 0.74f);
        private static readonly Color Red = new Color(0.78f, 0.12f, 0.10f);
        private static readonly Color Green = new Color(0.10f, 0.46f, 0.22f);

        // The dart's fins carry the colour of the throw.
        private static readonly Color[] FinColors = new[]
        {
            new Color(0.92f, 0.2f, 0.15f),
            new Color(0.2f, 0.45f, 0.95f),
            new Color(1f, 0.78f, 0.15f),
            new Color(0.2f, 0.75f, 0.35f),
            new Color(0.72f, 0.3f, 0.88f),
        };

        private const int StepsPerWedge = 6;
        public const float SurroundShare = 1.25f;
        private const float NumberShare = 1.155f, DartScale = 1.3f, ThrownScale = 4.5f;

        private readonly DrivingRange _range;
        private readonly GameObject _root;
        private readonly List<Object> _owned = new List<Object>();

        private Material _black, _cream, _red, _green, _spike, _shaft;
        private readonly Material[] _fins = new Material[FinColors.Length];

        private bool _lying;
        private Vector3 _center, _far;
        private float _faceRadius;

        // The ball being dressed, and its renderers with the forceRenderingOff each had before,
        // so they can be put back when its turn ends.
        private BallPlayback _dressed;
        private readonly List<(Renderer renderer, bool wasActive)> _golfBall = new List<(Renderer, bool)>();
        private GameObject _dart;
        private int _dartColour;
        private Vector3 _lastAt;       // where it was, last frame, for the way it is travelling
        private Vector3 _heading;      // and toward which it is thrown
        private bool _wasMoving;
        private bool _leftHere;        // came to rest over the board with its dart, which stays as it landed
        private int _thrown;           // darts thrown under this circle, which names the colour it is

        public RangeDartboard(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Dartboard");
            _root.transform.SetParent(range.transform, false);
            _root.SetActive(false);
            // The field reads its height from the range's ground.
            Field = new StickyMatField((x, z) => range.Ground.Sample(x, z).Height);
        }

        public StickyMatField Field { get; }

        public void Show(int rangeTarget)
        {
            // Clear removes the previous board's meshes and numbers and gives back its obstacle
            // and stage before a new board is laid.
            Clear();
            // An unknown target leaves the board hidden.
            if (rangeTarget < 0 || rangeTarget >= _range.TargetGreens.Count) return;
            var target = _range.TargetGreens[rangeTarget];
            // A target without a positive radius still gets a board 9 units across.
            var radius = target.radius > 0 ? target.radius : 9f;

            // The wedge axes follow where the player is standing.
            var tee = _range.Tee != null ? _range.Tee.position : target.center - Vector3.forward * 50f;
            var far = target.center - tee; far.y = 0;
            // When the tee is directly above the target, there is no horizontal direction, so +Z
            // is used.
            far = far.sqrMagnitude > 1e-4f ? far.normalized : Vector3.forward;
            // This is far turned 90 degrees clockwise seen from above. Angles in Sector run from
            // far toward right.
            var right = new Vector3(far.z, 0, -far.x);

            // Materials persist across Show calls and are destroyed only in Dispose.
            _black ??= Lit("Dart Black", Black);
            _cream ??= Lit("Dart Cream", Cream);
            _red ??= Lit("Dart Red", Red);
            _green ??= Lit("Dart Green", Green);

            var firstBlack = new Builder();
            var firstCream = new Builder();
            var secondBlack = new Builder();
            var secondCream = new Builder();

            // Every band of a wedge is its own fan of quads, so each follows the ground beneath it.
            for (var i = 0; i < Dartboard.Numbers.Length; i++)
            {
                var middle = (float)Dartboard.WedgeMiddleDegrees(i);
                // Each wedge spans 18 degrees, 9 either side of its middle. For example, 20 wedges
                // times 18 degrees make the full 360.
                float from = middle - 9f, to = middle + 9f;
                // Even wedges take black beds with red rings; odd wedges take cream beds with
                // green rings. The builders are named by their position in that pairing, not by
                // the colour they get.
                var black = i % 2 == 0;
                var bed = black ? firstBlack : firstCream;
                var gap = black ? secondBlack : secondCream;

                // Inner single, treble, outer single, double, and the black surround.
                Sector(bed, target.center, far, right, radius * 0.14f, radius * 0.50f, from, to);
                Sector(gap, target.center, far, right, radius * 0.50f, radius * 0.58f, from, to);
                Sector(bed, target.center, far, right, radius * 0.58f, radius * 0.90f, from, to);
                Sector(gap, target.center, far, right, radius * 0.90f, radius, from, to);
                // The surround runs out to 1.25 times the radius, so the numbers at 1.155 times
                // the radius lie on it.
                Sector(firstBlack, target.center, far, right, radius, radius * SurroundShare, from, to);
            }

            // Bull's-eye: green outer bull around the red centre.
            Sector(secondCream, target.center, far, right, radius * 0.06f, radius * 0.14f, 0f, 360f, 48);
            // The centre goes into the same builder as the red rings, and the outer bull into the
            // green one.
            Sector(secondBlack, target.center, far, right, 0f, radius * 0.06f, 0f, 360f, 32);

            firstBlack.Into(_root.transform, "Board Black", _black, _owned);
            firstCream.Into(_root.transform, "Board Cream", _cream, _owned);
            secondBlack.Into(_root.transform, "Board Red", _red, _owned);
            secondCream.Into(_root.transform, "Board Green", _green, _owned);

            // The numbers the wedges are worth.
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Without the builtin font, the board is drawn with no numbers.
            for (var i = 0; i < Dartboard.Numbers.Length && font != null; i++)
                Number(target.center, far, right, radius, i, font);

            _center = target.center;
            _far = far;
            // The circle counted as over the board is the surround, not just the ruled face.
            _faceRadius = radius * SurroundShare;
            _thrown = 0;
            _leftHere = false;

            // The board's area is handed to the range as its game obstacle.
            Field.Clear();
            Field.Add(target.center.x, target.center.z, radius);
            _range.SetGameObstacles(Field);

            // And the stage stands off in front of it, raised above the ground.
            var floor = OnGround(target.center);
            // The stage is three radii toward the tee, half a radius to the right, and 1.9 radii
            // above the ground.
            var front = floor - far * (radius * 3f) + right * (radius * 0.5f) + Vector3.up * (radius * 1.9f);
            _range.Stage = new InflatableStage(floor, radius, front);

            // This is set only after the obstacle and stage are in place, so PutAway gives back
            // only what Show handed over.
            _lying = true;
            _root.SetActive(true);
        }

        // Keeps the dart on the ball: hides the ball, points the dart the way the ball travels,
        // and leaves a dart in place when the ball comes to rest over the board.
        public void Tick(BallPlayback ball, bool moving, int player, int players)
        {
            // Without a laid board or a ball, the last ball is put back to normal every tick.
            if (!_lying || ball == null) { Undress(); return; }
            // A new ball restores the previous ball's renderers and removes its dart before hiding
            // the new one. _wasMoving is reset so a ball that arrives already at rest does not
            // count as a landing.
            if (ball != _dressed)
            {
                Undress();
                Dress(ball);
                _wasMoving = moving;
            }

            // The ball's renderers are kept off every tick, so the dart is all that is drawn for it.
            foreach (var (rend, _) in _golfBall) if (rend != null) rend.forceRenderingOff = true;

            var ballAt = ball.transform.position;
            var offset = ballAt - _center; offset.y = 0;
            var overFace = offset.magnitude <= _faceRadius;

            // Which way the shot is going: the displacement it made since last frame while it
            // moves, else, at rest off the board, the way at the board.
            if (moving)
            {
                var delta = ballAt - _lastAt;
                // A step longer than 10 units in one frame (squared length 100) is treated as a
                // jump, not travel. A step under a millimetre (squared length 1e-6) has no
                // reliable direction. In both cases the previous heading is kept.
                if (delta.sqrMagnitude > 1e-6f && delta.sqrMagnitude < 100f) _heading = delta.normalized;
                _leftHere = false;
            }
            else if (!overFace)
            {
                _heading = _far;
                _leftHere = false;
            }
            _lastAt = ballAt;

            if (_wasMoving && !moving)
            {
                // Only the moving-to-resting edge counts a throw. A ball that stays at rest adds
                // nothing, so _thrown counts completed throws since Show.
                if (overFace && _dart != null) _leftHere = true;   // came to rest on the board: the dart stays
                else if (_dart != null) VenueKit.Gone(_dart);      // came to rest off it
                _dart = null;
                _thrown++;
            }
            _wasMoving = moving;

            // From here on, nothing touches a landed dart until the ball moves again, so a colour
            // change for the next player cannot replace it.
            if (_leftHere) return;   // the landed dart stays as it is

            var wanted = Dartboard.DartColour(player, players, _thrown, FinColors.Length);
            // The colour is swapped only while at rest. A dart in flight keeps its colour until it
            // lands, even if the player or throw count changes under it.
            if (_dart != null && !moving && _dartColour != wanted) { VenueKit.Gone(_dart); _dart = null; }
            if (_dart == null) { _dart = LawnDart(wanted); _dartColour = wanted; }

            // Pointed the way it is going, nose first, and big while it is being thrown.
            var sending = _heading.sqrMagnitude > 0.5f ? _heading : _far;
            // LookRotation needs an up vector that is not parallel to forward. When the heading is
            // within about 11 degrees of vertical (dot product 0.98), the board's far axis is used
            // as up instead.
            var up = Mathf.Abs(Vector3.Dot(sending, Vector3.up)) > 0.98f ? _far : Vector3.up;
            var flying = moving || overFace;   // in flight, or over the board
            _dart.transform.localScale = Vector3.one * (flying ? ThrownScale : DartScale);
            // A resting dart off the board is lifted 0.065 so it stands above the ball. A thrown
            // dart, or one over the board, sits exactly at the ball.
            _dart.transform.SetPositionAndRotation(ballAt + (flying ? Vector3.zero : Vector3.up * 0.065f),
                Quaternion.LookRotation(sending, up));
        }

        public void Hide()
        {
            _root.SetActive(false);
            // The board's children stay alive, so Show rebuilds them while Dispose destroys them.
            PutAway();
        }

        public void Dispose()
        {
            Clear();
            // Meshes and materials are not children of the root, so they must be destroyed here.
            foreach (var o in _owned) if (o != null) Object.Destroy(o);
            _owned.Clear();
            if (_root != null) Object.Destroy(_root);
        }

        // Restores the ball and, if the board was laid, takes back its obstacles and stage.
        private void PutAway()
        {
            Undress();
            if (!_lying) return;
            _lying = false;
            _range.ClearGameObstacles(Field);
            _range.Stage = null;
        }

        private void Clear()
        {
            PutAway();
            _root.SetActive(false);
            // Destroy is deferred, so iterating from the last child avoids depending on the child
            // count shrinking during the loop.
            for (var i = _root.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(_root.transform.GetChild(i).gameObject);
        }

        private void Dress(BallPlayback ball)
        {
            // The ball's visual renderers, remembered with their state so they can be restored.
            var renderers = new List<Renderer>();
            // A ball with a visual child has that whole subtree hidden, including inactive
            // renderers. Otherwise only its own renderer is hidden.
            var prefab = ball.transform.Find("Premium Ball Visual");
            if (prefab != null) prefab.GetComponentsInChildren(true, renderers);
            else if (ball.TryGetComponent<Renderer>(out var own)) renderers.Add(own);
            foreach (var rend in renderers) _golfBall.Add((rend, rend.forceRenderingOff));
            _dressed = ball;
            _lastAt = ball.transform.position;
            // Until the ball moves, the dart points away from the tee.
            _heading = _far;
        }

        private void Undress()
        {
            foreach (var (rend, was) in _golfBall) if (rend != null) rend.forceRenderingOff = was;
            _golfBall.Clear();
            _dressed = null;
            if (_dart != null) VenueKit.Gone(_dart);
            _dart = null;
        }

        // A lawn dart: a steel spike, a head and three tail fins in the throw's colour, and a cream shaft.
        private GameObject LawnDart(int colour)
        {
            _spike ??= Lit("Dart Spike", new Color(0.62f, 0.64f, 0.68f));
            _shaft ??= Lit("Dart Shaft", new Color(0.95f, 0.93f, 0.88f));
            // One fin material is made per colour index, on first use. The colour must lie in 0 to
            // FinColors.Length minus 1.
            _fins[colour] ??= Lit("Dart Fins " + colour, FinColors[colour]);

            var fin = _fins[colour];
            var dart = new GameObject("Lawn Dart");
            dart.transform.SetParent(_root.transform, false);
            dart.transform.localScale = Vector3.one * DartScale;
            // Primitive cylinders run along Y. A 90-degree turn about X lays them along Z, with
            // the parts placed on -Z behind the nose.
            var pitch = Quaternion.Euler(90f, 0f, 0f);   // lie the primitive along the dart's own forward axis

            DartPart(dart.transform, PrimitiveType.Cylinder, "Spike", new Vector3(0f, 0f, -0.05f), pitch, new Vector3(0.022f, 0.05f, 0.022f), _spike);
            DartPart(dart.transform, PrimitiveType.Sphere, "Head", new Vector3(0f, 0f, -0.16f), Quaternion.identity, new Vector3(0.075f, 0.075f, 0.17f), fin);
            DartPart(dart.transform, PrimitiveType.Cylinder, "Shaft", new Vector3(0f, 0f, -0.37f), pitch, new Vector3(0.03f, 0.15f, 0.03f), _shaft);
            for (var i = 0; i < 3; i++)
            {
                var spin = Quaternion.Euler(0f, 0f, i * 120f);
                // Each fin is offset outward along its own rotated Y, so the three fins stand 120
                // degrees apart around the shaft.
                DartPart(dart.transform, PrimitiveType.Cube, "Fin", spin * new Vector3(0f, 0.055f, 0f) + new Vector3(0f, 0f, -0.46f), spin, new Vector3(0.006f, 0.1f, 0.15f), fin);
            }
            return dart;
        }

        private static void DartPart(Transform dart, PrimitiveType shape, string name, Vector3 at, Quaternion rotation, Vector3 size, Material material)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = name;
            VenueKit.Gone(part.GetComponent<Collider>());   // decoration only; nothing collides with it
            part.transform.SetParent(dart, false);
            part.transform.SetLocalPositionAndRotation(at, rotation);
            part.transform.localScale = size;
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<int> _triangles = new List<int>();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                var i = _vertices.Count;
                _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
                AddFacingUp(i, i + 1, i + 2);
                AddFacingUp(i, i + 2, i + 3);
            }

            // Wound so every triangle faces up, whichever order its corners come in.
            private void AddFacingUp(int i, int j, int k)
            {
                var through = Vector3.Cross(_vertices[j] - _vertices[i], _vertices[k] - _vertices[i]);
                // A winding that gives an upward normal keeps the face visible from above.
                // Otherwise back-face culling would hide quads whose corners came in the other
                // order.
                if (through.y >= 0) { _triangles.AddRange(new[] { i, j, k }); }
                else _triangles.AddRange(new[] { i, k, j });
            }

            public void Into(Transform parent, string name, Material material, List<Object> owned)
            {
                // An empty builder makes no mesh or object.
                if (_vertices.Count == 0) return;
                var mesh = new Mesh
                {
                    name = name,
                    // 32-bit indices, so a large board is not limited to 65,535 vertices.
                    indexFormat = IndexFormat.UInt32
                };
                mesh.SetVertices(_vertices);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                owned.Add(mesh);
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = material;
                rend.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        // A fan of quads between two radii and two angles, laid on the ground.
        private void Sector(Builder into, Vector3 center, Vector3 far, Vector3 right, float inner, float outer, float fromDegrees, float toDegrees, int steps = StepsPerWedge)
        {
            for (var s = 0; s < steps; s++)
            {
                // Each step covers an equal slice of the angle. The bull's 360 degrees in 48 steps
                // make 7.5-degree slices.
                var a = Mathf.Lerp(fromDegrees, toDegrees, s / (float)steps) * Mathf.Deg2Rad;
                var b = Mathf.Lerp(fromDegrees, toDegrees, (s + 1) / (float)steps) * Mathf.Deg2Rad;
                var da = far * Mathf.Cos(a) + right * Mathf.Sin(a);
                var db = far * Mathf.Cos(b) + right * Mathf.Sin(b);
                into.Quad(OnGround(center + da * inner), OnGround(center + db * inner),
                    OnGround(center + db * outer), OnGround(center + da * outer));
            }
        }

        // A wedge's number, lying on the ground beyond the double, printed in the legacy builtin font.
        private void Number(Vector3 center, Vector3 far, Vector3 right, float radius, int wedge, Font font)
        {
            var a = (float)Dartboard.WedgeMiddleDegrees(wedge) * Mathf.Deg2Rad;
            // The number's position is rotated by the board's far and right axes, so the numbers
            // turn with it.
            var spot = OnGround(center + (far * Mathf.Cos(a) + right * Mathf.Sin(a)) * radius * NumberShare);
            var normal = _range.Ground.Sample(spot.x, spot.z).Normal.ToUnity();
            var go = new GameObject("Number " + Dartboard.Numbers[wedge]);
            go.transform.SetParent(_root.transform, false);
            // The text is raised 0.01 along the ground normal to clear the board, which is itself
            // 0.015 above the ground. It faces up, with its top toward the far side.
            go.transform.SetPositionAndRotation(spot + normal * 0.01f,
                Quaternion.LookRotation(-normal, Vector3.ProjectOnPlane(far, normal)));
            var number = go.AddComponent<TextMesh>();
            number.text = Dartboard.Numbers[wedge].ToString();
            number.font = font;
            number.fontSize = 96;
            // The glyph height is 10% of the radius, clamped to between 0.35 and 1.4. Dividing by
            // 9.6 offsets fontSize 96; for example, radius 9 gives 0.9 / 9.6.
            number.characterSize = Mathf.Clamp(radius * 0.1f, 0.35f, 1.4f) / 9.6f;
            number.anchor = TextAnchor.MiddleCenter;
            number.alignment = TextAlignment.Center;
            number.color = new Color(0.98f, 0.96f, 0.9f);
            var rend = go.GetComponent<MeshRenderer>();
            rend.sharedMaterial = font.material;   // the font's own atlas, which is the glyphs
            rend.shadowCastingMode = ShadowCastingMode.Off;
        }

        // The range's ground height under a point, lifted a little so the board sits just above it.
        private Vector3 OnGround(Vector3 at)
        {
            // The 0.015 lift keeps the board from z-fighting with the ground.
            at.y = (float)_range.Ground.Sample(at.x, at.z).Height + 0.015f;
            return at;
        }

        private Material Lit(string name, Color color)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var material = new Material(shader) { name = name };
            material.SetColor("_BaseColor", color);
            // _BaseColor is the URP colour property. material.color covers the Standard shader
            // fallback.
            material.color = color;
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            _owned.Add(material);
            return material;
        }
    }
}

using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// What an event puts up around a hole while one is on: a grandstand behind the green filled
    /// with spectators, the leaderboard beside it, gallery ropes around the back of the green,
    /// and a sign at the tee. Where each piece stands is decided once, as a <see cref="Placement"/>
    /// in terrain-local ground metres, clear of the trees, the water and the green; the pieces are
    /// then made from the painted atlas (<see cref="EventDressingArt"/>) and shown through an
    /// <see cref="EventDressingView"/>, which hides a piece that stands in the way of a shot.
    /// </summary>
    public static class EventDressing
    {
        /// How far the pieces are drawn from.
        private const float DrawnFrom = 450f;

        /// Ground kept between a piece and a tree, at the least.
        private const float TreeClearance = 2.5f;

        /// <summary>One piece's footprint on the ground: a rectangle turned by its yaw.</summary>
        public sealed class Site
        {
            public Vector2 Center;
            public Vector2 HalfSize;
            /// <summary>Radians, from +x toward +z.</summary>
            public float Yaw;

            /// <summary>Whether a ground point lies on the footprint, or within the margin of it.</summary>
            public bool Covers(Vector2 point, float margin)
            {
                Vector2 d = point - Center;
                float c = Mathf.Cos(Yaw), s = Mathf.Sin(Yaw);
                float along = d.x * c + d.y * s, across = -d.x * s + d.y * c;
                return Mathf.Abs(along) <= HalfSize.x + margin && Mathf.Abs(across) <= HalfSize.y + margin;
            }
        }

        /// <summary>Where an event's pieces stand on one hole.</summary>
        public sealed class Placement
        {
            public Site Grandstand;
            public Site Leaderboard;
            public readonly List<Vector2[]> Ropes = new List<Vector2[]>();

            /// <summary>Whether a ground point is on a piece or a rope, or within the metres of one.</summary>
            public bool Blocks(Vector2 point, float meters)
            {
                if (Grandstand != null && Grandstand.Covers(point, meters)) return true;
                if (Leaderboard != null && Leaderboard.Covers(point, meters)) return true;
                return TerrainDressing.DistanceToLines(point, Ropes) <= meters;
            }
        }

        /// <summary>
        /// The event's pieces for a hole, planned around the trees already standing (terrain
        /// instances, normalised) and the kinds they are.
        /// </summary>
        public static Placement Plan(IHoleLayout layout, TreeInstance[] trees, HolePlanKit.Trees kinds)
        {
            var placement = new Placement();
            if (layout == null) return placement;
            float size = layout.TerrainSize;
            // Each tree keeps its crown clear: x and y on the ground, z the crown's reach.
            var trunks = new List<Vector3>();
            if (trees != null)
                foreach (var tree in trees)
                {
                    float crown = kinds != null && tree.prototypeIndex >= 0 && tree.prototypeIndex < kinds.Crowns.Length
                        ? kinds.Crowns[tree.prototypeIndex] * tree.widthScale : TreeClearance;
                    trunks.Add(new Vector3(tree.position.x * size, tree.position.z * size, Mathf.Max(TreeClearance, crown)));
                }

            Vector2 green = layout.GreenCenter;
            Vector2 approach = Approach(layout);
            Vector2 side = new Vector2(approach.y, -approach.x);
            float reach = GreenReach(layout, green);

            // The stand faces the green from behind it, pulled in or pushed out until it stands clear.
            foreach (float beyond in new[] { 16f, 22f, 28f, 36f })
            {
                var stand = new Site { Center = green + approach * (reach + beyond), HalfSize = new Vector2(9f, 3f), Yaw = Yaw(side) };
                if (Clear(layout, stand, trunks)) { placement.Grandstand = stand; break; }
            }
            // The board stands off to one side of the green, turned toward the approach.
            foreach (float sign in new[] { 1f, -1f })
            {
                var board = new Site { Center = green + side * sign * (reach + 18f) + approach * 6f, HalfSize = new Vector2(4f, 0.6f), Yaw = Yaw(side) };
                if (Clear(layout, board, trunks) && (placement.Grandstand == null || !placement.Grandstand.Covers(board.Center, 6f)))
                {
                    placement.Leaderboard = board;
                    break;
                }
            }
            // Ropes in an arc around the back of the green, broken wherever they would cross
            // water, sand or a tree.
            var rope = new List<Vector2>();
            for (int step = -8; step <= 8; step++)
            {
                float angle = step * 12f * Mathf.Deg2Rad;
                Vector2 toward = approach * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                Vector2 point = green + toward * (reach + 8f);
                bool open = Standable(layout, point) && !NearTrunk(point, trunks);
                if (open) rope.Add(point);
                if ((!open || step == 8) && rope.Count >= 2) placement.Ropes.Add(rope.ToArray());
                if (!open || step == 8) rope.Clear();
            }
            return placement;
        }

        /// <summary>Puts up a hole's planned pieces and hands them to a view; nothing without a placement.</summary>
        public static void Build(BuiltHole built, CourseKit kit, Placement placement)
        {
            if (built == null || built.Root == null || built.Terrain == null || placement == null) return;
            var material = AtlasMaterial(built);
            if (material == null) return;
            Vector3 origin = built.Terrain.transform.position;
            var root = new GameObject("Event Dressing");
            root.transform.SetParent(built.Root.transform, false);
            var view = root.AddComponent<EventDressingView>();
            view.StandsOn(origin, built.Layout.Pin);

            if (placement.Grandstand != null)
                view.Add(Grandstand(built, root.transform, material, placement.Grandstand), DrawnFrom, placement.Grandstand);
            if (placement.Leaderboard != null)
            {
                var board = Board(built, root.transform, material, placement.Leaderboard, out var text);
                view.Add(board, DrawnFrom, placement.Leaderboard);
                view.Board = text;
            }
            foreach (var rope in placement.Ropes)
                view.Add(Rope(built, root.transform, material, rope), DrawnFrom * 0.5f, null, rope);

            built.Event = placement;
            built.EventView = view;
        }

        /// <summary>The event's sign beside the tee: its name, the hole, the par and the length.</summary>
        public static void BuildTeeSign(BuiltHole built, CourseKit kit, int holeNumber, DistanceUnit unit, TeeSet tees, Transform parent)
        {
            var occasion = EventOccasion.Current;
            if (occasion == null || built == null || built.Terrain == null || built.Layout == null || parent == null) return;
            var material = AtlasMaterial(built);
            if (material == null) return;
            var layout = built.Layout;
            Vector2 tee = layout.TeePosition(tees), forward = layout.TeeForwardOf(tees);
            Vector2 left = new Vector2(-forward.y, forward.x);
            var site = new Site { Center = tee + left * 7f - forward * 2f, HalfSize = new Vector2(1.2f, 0.3f), Yaw = Yaw(forward) };

            var parts = new Parts();
            parts.Box(Vector3.up * 1.1f, new Vector3(2.4f, 1.8f, 0.12f), EventDressingArt.Panel);
            parts.Box(new Vector3(-1f, 0.1f, 0f), new Vector3(0.12f, 0.2f, 0.4f), EventDressingArt.Steel);
            parts.Box(new Vector3(1f, 0.1f, 0f), new Vector3(0.12f, 0.2f, 0.4f), EventDressingArt.Steel);
            var sign = parts.Make(built, "Event Tee Sign", parent, material);
            Stand(sign, built, site.Center, -forward);

            double length = layout.LengthFrom(tees);
            string shown = (unit == DistanceUnit.Yards ? UnitConversion.MetersToYards(length) : length)
                .ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + (unit == DistanceUnit.Yards ? " YARDS" : " METRES");
            Label(sign.transform, new Vector3(0f, 1.55f, -0.08f), occasion.Name.ToUpperInvariant(), 0.09f, new Color(0.13f, 0.22f, 0.15f));
            Label(sign.transform, new Vector3(0f, 1.05f, -0.08f), "HOLE " + holeNumber + "   PAR " + layout.Par + "\n" + shown, 0.12f, Color.black);
            built.EventSign = site;
        }

        /// <summary>Whether a piece stands on the line from the ball to the pin.</summary>
        public static bool InTheWay(Site site, Vector2 ball, Vector2 pin)
        {
            if (site == null) return false;
            float length = Vector2.Distance(ball, pin);
            for (float along = 0f; along <= length; along += 1f)
                if (site.Covers(Vector2.Lerp(ball, pin, length > 0f ? along / length : 0f), 1.5f)) return true;
            return false;
        }

        /// <summary>Whether a rope crosses the line from the ball to the pin, or runs within a metre of the ball.</summary>
        public static bool InTheWay(Vector2[] rope, Vector2 ball, Vector2 pin)
        {
            if (rope == null || rope.Length < 2) return false;
            if (TerrainDressing.DistanceToLines(ball, new[] { rope }) < 1f) return true;
            for (int i = 0; i + 1 < rope.Length; i++)
                if (Cross(ball, pin, rope[i], rope[i + 1])) return true;
            return false;
        }

        /// <summary>
        /// What the gallery must keep off on an event hole: the event's pieces and ropes and the
        /// tee sign, in terrain-local ground metres; null with no event on the hole.
        /// </summary>
        public static Func<Vector2, bool> KeepOut(BuiltHole hole, TeeSet tees)
        {
            if (hole == null || (hole.Event == null && hole.EventSign == null)) return null;
            var placement = hole.Event;
            var sign = hole.EventSign;
            return point => (placement != null && placement.Blocks(point, 1.5f)) || (sign != null && sign.Covers(point, 1.5f));
        }

        private static GameObject Grandstand(BuiltHole built, Transform parent, Material material, Site site)
        {
            var parts = new Parts();
            float width = site.HalfSize.x * 2f, depth = site.HalfSize.y * 2f;
            // Four steps rising away from the green, each with a bench and a row of spectators.
            for (int row = 0; row < 4; row++)
            {
                float z = -depth * 0.5f + (row + 0.5f) * depth / 4f, rise = 0.5f * (row + 1);
                parts.Box(new Vector3(0f, rise * 0.5f, z), new Vector3(width, rise, depth / 4f), EventDressingArt.Deck);
                parts.Box(new Vector3(0f, rise + 0.2f, z + 0.2f), new Vector3(width - 0.4f, 0.1f, 0.35f), EventDressingArt.Bench);
                for (int seat = 0; seat < 12; seat++)
                    parts.Figure(new Vector3(-width * 0.5f + 0.7f + seat * (width - 1.4f) / 11f, rise, z - 0.1f), row * 12 + seat);
            }
            parts.Box(new Vector3(0f, 1.6f, depth * 0.5f + 0.05f), new Vector3(width, 3.2f, 0.1f), EventDressingArt.Paint);
            var stand = parts.Make(built, "Grandstand", parent, material);
            Stand(stand, built, site.Center, Facing(site));
            return stand;
        }

        private static GameObject Board(BuiltHole built, Transform parent, Material material, Site site, out EventBoardText text)
        {
            var parts = new Parts();
            parts.Box(new Vector3(0f, 2.6f, 0f), new Vector3(8f, 4.2f, 0.3f), EventDressingArt.Paint);
            parts.Box(new Vector3(0f, 4.9f, 0f), new Vector3(8.2f, 0.4f, 0.4f), EventDressingArt.Gold);
            parts.Box(new Vector3(-3.6f, 0.25f, 0f), new Vector3(0.25f, 0.5f, 1.2f), EventDressingArt.Steel);
            parts.Box(new Vector3(3.6f, 0.25f, 0f), new Vector3(0.25f, 0.5f, 1.2f), EventDressingArt.Steel);
            var board = parts.Make(built, "Leaderboard", parent, material);
            Stand(board, built, site.Center, Facing(site));
            var white = new Color(0.95f, 0.95f, 0.9f);
            text = new EventBoardText
            {
                Title = Label(board.transform, new Vector3(0f, 4.4f, -0.2f), string.Empty, 0.16f, white),
                Positions = Label(board.transform, new Vector3(-3.3f, 3.9f, -0.2f), string.Empty, 0.11f, white, TextAnchor.UpperLeft),
                Names = Label(board.transform, new Vector3(-2.6f, 3.9f, -0.2f), string.Empty, 0.11f, white, TextAnchor.UpperLeft),
                Scores = Label(board.transform, new Vector3(1.9f, 3.9f, -0.2f), string.Empty, 0.11f, white, TextAnchor.UpperLeft),
                Thru = Label(board.transform, new Vector3(2.9f, 3.9f, -0.2f), string.Empty, 0.11f, white, TextAnchor.UpperLeft),
            };
            return board;
        }

        private static GameObject Rope(BuiltHole built, Transform parent, Material material, Vector2[] rope)
        {
            var parts = new Parts();
            Vector3 first = RuntimeHoleBuilder.OnTerrain(built.Terrain, rope[0]);
            for (int i = 0; i < rope.Length; i++)
            {
                Vector3 at = RuntimeHoleBuilder.OnTerrain(built.Terrain, rope[i]) - first;
                parts.Box(at + Vector3.up * 0.45f, new Vector3(0.05f, 0.9f, 0.05f), EventDressingArt.Stake);
                if (i + 1 < rope.Length)
                {
                    Vector3 next = RuntimeHoleBuilder.OnTerrain(built.Terrain, rope[i + 1]) - first;
                    parts.Strip(at + Vector3.up * 0.85f, next + Vector3.up * 0.85f, 0.03f, EventDressingArt.Rope);
                }
            }
            var go = parts.Make(built, "Gallery Rope", parent, material);
            go.transform.position = first;
            return go;
        }

        private static TextMesh Label(Transform parent, Vector3 local, string text, float size, Color color, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var mesh = go.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            mesh.font = font;
            mesh.fontSize = 64;
            mesh.characterSize = size / 6.4f;
            mesh.anchor = anchor;
            mesh.richText = true;
            mesh.color = color;
            mesh.text = text;
            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null && font != null) renderer.sharedMaterial = font.material;
            return mesh;
        }

        /// <summary>Sets a piece on the ground at a site's centre, its front (-z) toward the given direction.</summary>
        private static void Stand(GameObject piece, BuiltHole built, Vector2 center, Vector2 facing)
        {
            piece.transform.position = RuntimeHoleBuilder.OnTerrain(built.Terrain, center);
            piece.transform.rotation = Quaternion.LookRotation(new Vector3(-facing.x, 0f, -facing.y), Vector3.up);
        }

        /// <summary>Toward the green, from a piece placed around it.</summary>
        private static Vector2 Facing(Site site) => new Vector2(Mathf.Sin(site.Yaw), -Mathf.Cos(site.Yaw));

        private static float Yaw(Vector2 along) => Mathf.Atan2(along.y, along.x);

        private static Vector2 Approach(IHoleLayout layout)
        {
            var line = layout.LineOfPlay;
            Vector2 from = line != null && line.Length >= 2 ? line[line.Length - 2] : layout.TeePosition(TeeSet.Middle);
            Vector2 d = layout.GreenCenter - from;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector2.up;
        }

        /// <summary>How far the green runs from its centre, at the most, in eight directions.</summary>
        private static float GreenReach(IHoleLayout layout, Vector2 green)
        {
            float reach = 8f;
            for (int i = 0; i < 8; i++)
            {
                Vector2 d = new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f));
                float r = 1f;
                while (r < 45f && layout.SurfaceAt(green.x + d.x * r, green.y + d.y * r) == SurfaceType.Green) r += 1f;
                reach = Mathf.Max(reach, r);
            }
            return reach;
        }

        private static bool Clear(IHoleLayout layout, Site site, List<Vector3> trunks)
        {
            float c = Mathf.Cos(site.Yaw), s = Mathf.Sin(site.Yaw);
            for (float a = -1f; a <= 1f; a += 0.5f)
                for (float b = -1f; b <= 1f; b += 1f)
                {
                    float x = a * site.HalfSize.x, y = b * site.HalfSize.y;
                    if (!Standable(layout, site.Center + new Vector2(x * c - y * s, x * s + y * c))) return false;
                }
            foreach (var trunk in trunks)
                if (site.Covers(new Vector2(trunk.x, trunk.y), trunk.z)) return false;
            return true;
        }

        private static bool Standable(IHoleLayout layout, Vector2 point)
        {
            float size = layout.TerrainSize;
            if (point.x < 2f || point.y < 2f || point.x > size - 2f || point.y > size - 2f) return false;
            var surface = layout.SurfaceAt(point.x, point.y);
            return surface != SurfaceType.Water && surface != SurfaceType.Bunker && surface != SurfaceType.Green
                && !layout.InBuilding(point.x, point.y);
        }

        private static bool NearTrunk(Vector2 point, List<Vector3> trunks)
        {
            foreach (var trunk in trunks)
                if ((new Vector2(trunk.x, trunk.y) - point).sqrMagnitude < trunk.z * trunk.z) return true;
            return false;
        }

        private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        private static Material AtlasMaterial(BuiltHole built)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) return null;
            var material = new Material(shader) { name = "Event Dressing" };
            material.mainTexture = EventDressingArt.Picture();
            if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.5f);
            built.Own(material);
            return material;
        }

        /// <summary>One mesh of boxes, strips and figure cards, each coloured from the atlas.</summary>
        private sealed class Parts
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            public void Box(Vector3 center, Vector3 size, int cell)
            {
                Vector3 h = size * 0.5f;
                Vector2 uv = EventDressingArt.Cell(cell);
                Vector3[] corners =
                {
                    center + new Vector3(-h.x, -h.y, -h.z), center + new Vector3(h.x, -h.y, -h.z),
                    center + new Vector3(h.x, h.y, -h.z), center + new Vector3(-h.x, h.y, -h.z),
                    center + new Vector3(-h.x, -h.y, h.z), center + new Vector3(h.x, -h.y, h.z),
                    center + new Vector3(h.x, h.y, h.z), center + new Vector3(-h.x, h.y, h.z),
                };
                int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 5, 6, 7, 4 }, new[] { 4, 7, 3, 0 }, new[] { 1, 2, 6, 5 }, new[] { 3, 7, 6, 2 }, new[] { 4, 0, 1, 5 } };
                foreach (var face in faces) Quad(corners[face[0]], corners[face[1]], corners[face[2]], corners[face[3]], uv, uv, uv, uv);
            }

            public void Strip(Vector3 from, Vector3 to, float thickness, int cell)
            {
                Vector2 uv = EventDressingArt.Cell(cell);
                Vector3 up = Vector3.up * thickness;
                Quad(from - up, from + up, to + up, to - up, uv, uv, uv, uv);
                Quad(to - up, to + up, from + up, from - up, uv, uv, uv, uv);
            }

            /// <summary>A spectator card standing at a foot point, facing -z.</summary>
            public void Figure(Vector3 foot, int figure)
            {
                Rect r = EventDressingArt.Figure(figure);
                float w = EventDressingArt.CardWidth * 0.5f, h = EventDressingArt.CardHeight;
                Quad(foot + new Vector3(-w, 0f, 0f), foot + new Vector3(-w, h, 0f), foot + new Vector3(w, h, 0f), foot + new Vector3(w, 0f, 0f),
                    new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin));
            }

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                int first = _vertices.Count;
                _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
                _uvs.Add(ua); _uvs.Add(ub); _uvs.Add(uc); _uvs.Add(ud);
                _triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }

            public GameObject Make(BuiltHole built, string name, Transform parent, Material material)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // A new Mesh is not freed with its GameObject, so the hole owns it.
                built.Own(mesh);
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                return go;
            }
        }
    }
}

/*
 * Draws a top-down map of the ground around the cup into a HUD element, and turns clicks on it
 * into practice placements or pin moves. Redraw samples the ground once into a texture, shaded by
 * surface and slope with darker edges between surfaces, then works out fall-line arrows and ring
 * labels. Draw repaints the vector overlay on top of that texture whenever it is marked dirty.
 * Redraw sets _center, _up, _right, _side and _size, which FromView and ToView share, so drawing
 * and pointer handling only act once a texture exists. The owner must call Tick regularly: it
 * builds lazily, notices cup moves and pending rebuilds, and keeps repainting while the ball
 * rolls.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The short game’s map, read from the ground itself: shaded by surface, with
    /// fall-line arrows from the same grade the ball follows, distance rings around the
    /// cup and the ball's recent stops. Click plays from a spot, shift- or right-click
    /// moves the hole, and the wheel zooms.
    /// </summary>
    public sealed class ShortGameGreenMap : IDisposable
    {
        /// <summary>
        /// The texture holds 1.25 samples per view pixel, and the arrows sit on a 22-pixel grid.
        /// </summary>
        const float TextureScale = 1.25f, ArrowSpacingPixels = 22f;
        /// <summary>
        /// A rise of 0.004 per meter is the least slope that gets an arrow.
        /// </summary>
        const double FlatGrade = 0.004;
        /// <summary>
        /// This is how many rest marks are shown, and also the divisor for their fading.
        /// </summary>
        const int RecentRests = 8;
        /// <summary>
        /// Each wheel notch multiplies or divides _zoom by ZoomStep. A larger _zoom widens _side,
        /// which means looking further out.
        /// </summary>
        const float ZoomStep = 1.25f, MostZoomOut = 4f;

        readonly ShortGameRunner _runner;
        readonly CoursePlayer _course;
        readonly HoleController _hole;
        readonly ShotController _controller;
        VisualElement _root;
        VisualElement _view;
        Label _title, _hint, _pointer;
        Texture2D _texture;
        float _rebuildAt;
        /// <summary>
        /// _center is the world point at the middle of the view, which is the cup at y = 0 after
        /// Redraw. _up and _right are unit horizontal axes for the page's up and right.
        /// </summary>
        Vector3 _center, _up = Vector3.forward, _right = Vector3.right;
        Vector2 _size;
        /// <summary>
        /// This is the width of the view in world meters. The height spans _side * height / width,
        /// so meters per pixel are the same both ways.
        /// </summary>
        float _side = 40f;
        float _zoom = 1f;
        /// <summary>
        /// This is the cup position the texture was drawn for. Tick compares it with the live cup.
        /// </summary>
        Vec3 _cupShown;
        /// <summary>
        /// This is the world point under the pointer, or null once the pointer has left.
        /// </summary>
        Vector3? _hover;
        /// <summary>
        /// _wasMoving lets Tick repaint once more on the tick after the ball stops. _dirty starts
        /// true so the first Tick draws.
        /// </summary>
        bool _wasMoving, _dirty = true;
        readonly List<Label> _ringLabels = new List<Label>();
        /// <summary>
        /// Start and direction are in view pixels, with y growing downward. The grade is scaled to
        /// 0..1.
        /// </summary>
        readonly List<(Vector2 start, Vector2 direction, float grade)> _arrows = new List<(Vector2, Vector2, float)>();

        public ShortGameGreenMap(ShortGameRunner runner, CoursePlayer course, HoleController hole, ShotController controller)
        {
            _runner = runner;
            _course = course;
            _hole = hole;
            _controller = controller;
            // This does nothing if no HUD exists yet; Tick retries.
            Build();

            // A runner change, such as a new rest, needs only a repaint, not a new texture.
            if (runner != null) runner.Changed += Repaint;
        }

        /// <summary>
        /// Shown is true only when the root is attached to a panel and laid out as Flex.
        /// </summary>
        public bool Shown => _root != null && _root.panel != null && _root.resolvedStyle.display == DisplayStyle.Flex;

        public VisualElement Element => _root;

        /// <summary>
        /// Unhooks everything Build registered. It destroys the texture explicitly, because
        /// HideAndDontSave keeps it from being unloaded with scenes.
        /// </summary>
        public void Dispose()
        {
            if (_runner != null) _runner.Changed -= Repaint;
            if (_view != null)
            {
                _view.generateVisualContent -= Draw;
                _view.UnregisterCallback<PointerDownEvent>(HandlePointerDown);
                _view.UnregisterCallback<PointerMoveEvent>(HandlePointerMove);
                _view.UnregisterCallback<PointerLeaveEvent>(HandlePointerLeave);
                _view.UnregisterCallback<GeometryChangedEvent>(HandleGeometry);
                _view.UnregisterCallback<WheelEvent>(HandleWheel);
            }
            _root?.RemoveFromHierarchy();
            _root = null;
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }

        /// <summary>Asks for the picture to be redrawn on the next tick.</summary>
        public void Rebuilt()
        {
            _dirty = true;
            // Setting _rebuildAt to zero cancels any pending debounce, so the next Tick redraws at
            // once.
            _rebuildAt = 0f;
        }

        /// <summary>Builds the map once the HUD is there, steps it aside during cinematics, and redraws it when the cup moves or the view changes.</summary>
        public void Tick()
        {
            // This also rebuilds when the root has been detached from its panel, for example if
            // the HUD document was rebuilt.
            if (_root == null || _root.panel == null)
            {
                // Built lazily, once the HUD is there to hold it.
                Build();
            }
            if (_root == null) return;

            // Only a class is toggled here; how the map steps aside is left to the stylesheet.
            bool away = GameInput.CinematicActive || HighlightReel.IsPlaying;
            _root.EnableInClassList("sg-map--away", away);

            if (_hole != null && !_cupShown.Equals(_hole.CupPosition)) _dirty = true;
            // _rebuildAt delays this for the resize and zoom debounces.
            if (_dirty && Time.unscaledTime >= _rebuildAt) Redraw();

            bool moving = _controller != null && _controller.IsBallMoving;
            // Repaints every tick while the ball moves, plus one tick after it stops, so the final
            // rest is drawn.
            if (moving || _wasMoving) Repaint();
            _wasMoving = moving;
        }

        void Build()
        {
            var hud = HudRoot();
            if (hud == null) return;

            // The root ignores the pointer; only _view, with Position picking, receives clicks,
            // moves and the wheel.
            _root = new VisualElement { name = "short-game-map", pickingMode = PickingMode.Ignore };
            _root.AddToClassList("sg-map");

            _title = new Label { pickingMode = PickingMode.Ignore };
            _title.AddToClassList("sg-map-title");

            _view = new VisualElement { name = "short-game-map-view", pickingMode = PickingMode.Position };
            _view.AddToClassList("sg-map-view");

            _pointer = new Label { pickingMode = PickingMode.Ignore };
            _pointer.AddToClassList("sg-map-pointer");
            // The hover readout stays hidden until the first pointer move.
            _pointer.style.display = DisplayStyle.None;
            _view.Add(_pointer);

            _hint = new Label("CLICK: PLAY FROM HERE   ·   SHIFT-CLICK: MOVE THE HOLE   ·   SCROLL: ZOOM")
            { pickingMode = PickingMode.Ignore };
            _hint.AddToClassList("sg-map-hint");

            _root.Add(_title);
            _root.Add(_view);
            _root.Add(_hint);

            // Just before the shot summary, or else the scorecard, when either sits
            // directly in the HUD; otherwise at its end.
            var anchor = hud.Q<VisualElement>("shot-summary") ?? hud.Q<VisualElement>("scorecard");
            // The anchor is used only when it is a direct child of the HUD, because IndexOf and
            // Insert work on the HUD's own children.
            if (anchor != null && anchor.parent == hud) hud.Insert(hud.IndexOf(anchor), _root);
            else hud.Add(_root);

            _view.generateVisualContent += Draw;
            _view.RegisterCallback<PointerDownEvent>(HandlePointerDown);
            _view.RegisterCallback<PointerMoveEvent>(HandlePointerMove);
            _view.RegisterCallback<PointerLeaveEvent>(HandlePointerLeave);
            _view.RegisterCallback<GeometryChangedEvent>(HandleGeometry);
            _view.RegisterCallback<WheelEvent>(HandleWheel);
            _dirty = true;
        }

        static VisualElement HudRoot()
        {
            // FindObjectsSortMode.None gives no set order, so with several matching documents any
            // one of them may win.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = document != null && document.isActiveAndEnabled ? document.rootVisualElement : null;
                var hud = root?.Q<VisualElement>("hud-root");
                if (hud != null) return hud;
            }
            return null;
        }

        void HandleGeometry(GeometryChangedEvent evt)
        {
            // Ignores layout changes under one pixel, so the texture is not remade for jitter.
            if ((evt.newRect.size - _size).sqrMagnitude < 1f) return;
            _dirty = true;
            // The first picture is drawn immediately. Later resizes wait 0.3 s, so a continuous
            // resize rebuilds only once it settles.
            _rebuildAt = _texture == null ? 0f : Time.unscaledTime + 0.3f;
        }

        void Repaint() => _view?.MarkDirtyRepaint();

        void Redraw()
        {
            // The flag is cleared first. If there is no view, hole or ground, the map stays clean
            // until a cup move, resize, zoom or Rebuilt call.
            _dirty = false;
            if (_view == null || _hole == null || _hole.Ground == null) return;

            float width = _view.resolvedStyle.width, height = _view.resolvedStyle.height;
            // resolvedStyle gives NaN before the first layout.
            if (float.IsNaN(width) || float.IsNaN(height) || width < 16f || height < 16f)
            {
                _dirty = true; // laid out later; redo then
                return;
            }
            _size = new Vector2(width, height);

            var cup = _hole.CupPosition;
            _cupShown = cup;
            var ground = _hole.Ground;

            // Up the page is the direction of approach along the line of play.
            IHoleLayout layout = _course != null ? _course.Layout : null;
            // Without a layout, world +Z is up the page.
            Vector2 approach = layout != null
                ? DrillDrops.ApproachDirection(layout.LineOfPlay, layout.Pin)
                : Vector2.up;
            _up = new Vector3(approach.x, 0f, approach.y).normalized;
            // For example, _up = (0,0,1) gives _right = (1,0,0).
            _right = Vector3.Cross(Vector3.up, _up);

            // Fit the green, no wider than the drill's longest distance, then apply the zoom.
            float reach = 0f;
            // This casts 24 rays, 15 degrees apart, stepping 0.5 m until the surface is no longer
            // green or 60 m is reached. Reach is the farthest fringe found.
            for (int bearing = 0; bearing < 24; bearing++)
            {
                double angle = bearing * System.Math.PI / 12.0;
                float distanceToFringe = 0f;

                // The walk outwards stops where the putting surface ends.
                while (distanceToFringe < 60f
                    && ground.Sample(cup.X + System.Math.Cos(angle) * (distanceToFringe + 0.5),
                        cup.Z + System.Math.Sin(angle) * (distanceToFringe + 0.5)).Surface == SurfaceType.Green)
                    distanceToFringe += 0.5f;
                reach = Mathf.Max(reach, distanceToFringe);
            }
            double maxMeters = _runner != null ? _runner.Setup.MaxMeters : 10.0;
            float ceiling = 2f * Mathf.Max((float)maxMeters + 3f, 7f);
            // Example: MaxMeters 10 gives a ceiling of 2 × max(13, 7) = 26. A reach of 8 gives 2 ×
            // 14 = 28. The smaller, 26 m, times a zoom of 1 is the side, clamped to 12..160.
            _side = Mathf.Clamp(Mathf.Min(ceiling, 2f * (reach + 6f)) * _zoom, 12f, 160f);
            // The projection is purely horizontal, so heights are dropped.
            _center = new Vector3((float)cup.X, 0f, (float)cup.Z);

            if (_title != null) _title.text = (_runner != null ? _runner.HoleName(_course.HoleIndex) : "THE GREEN") + "   ·   " + Scale();

            // Sampled once into a picture, rather than every frame.
            int w = Mathf.Clamp(Mathf.RoundToInt(width * TextureScale), 16, 768);
            int h = Mathf.Clamp(Mathf.RoundToInt(height * TextureScale), 16, 768);
            var pixels = new Color32[w * h];
            var surfaces = new byte[w * h];
            var heightfield = ground as HeightfieldGround;
            Vector3 lightUp = (_up - _right).normalized; // up and to the left
            for (int row = 0; row < h; row++)
            {
                // Texture rows start at the bottom while view y grows downward. So row 0 samples
                // near y = height, the bottom of the view.
                float t = 1f - (row + 0.5f) / h; // up the page
                for (int column = 0; column < w; column++)
                {
                    Vector3 worldSpot = FromView(new Vector2((column + 0.5f) / w * width, t * height));
                    int index = row * w + column;

                    // A value of 255 marks "no surface", so the edge pass below leaves these
                    // pixels alone.
                    if (heightfield != null && !heightfield.Contains(worldSpot.x, worldSpot.z, 0d))
                    {
                        // Off the heightfield, which would otherwise read as turf.
                        pixels[index] = new Color32(13, 20, 17, 255);
                        surfaces[index] = 255;
                        continue;
                    }
                    var sample = ground.Sample(worldSpot.x, worldSpot.z);
                    // This is hillshade from the horizontal part of the normal towards the light.
                    // Flat ground gives 0.94. A normal tipped 0.05 towards the light gives 0.94 +
                    // 0.11 = 1.05. The result is clamped to 0.7..1.2.
                    float shade = Mathf.Clamp(0.94f + 2.2f * (float)(sample.Normal.X * lightUp.x + sample.Normal.Z * lightUp.z), 0.7f, 1.2f);
                    var colour = HoleMapRenderer.ColorOf(sample.Surface) * shade;
                    pixels[index] = new Color(colour.r, colour.g, colour.b, 1f);
                    surfaces[index] = (byte)sample.Surface;
                }
            }

            // Where one surface meets another, a thin darker pen marks the edge.
            for (int row = 1; row < h - 1; row++)
            {
                for (int column = 1; column < w - 1; column++)
                {
                    int index = row * w + column;
                    byte held = surfaces[index];
                    if (held == 255) continue;
                    if (surfaces[index - 1] == held && surfaces[index + 1] == held
                        && surfaces[index - w] == held && surfaces[index + w] == held) continue;
                    var edge = pixels[index];
                    pixels[index] = new Color32((byte)(edge.r * 0.78f), (byte)(edge.g * 0.78f), (byte)(edge.b * 0.78f), 255);
                }
            }

            // Each redraw makes a new texture sized to the view, so the old one is destroyed
            // first.
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "ShortGameGreenMap" };
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.filterMode = FilterMode.Bilinear;
            _texture.hideFlags = HideFlags.HideAndDontSave;
            _texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released because the pixels are never read
            // back.
            _texture.Apply(false, true);
            _view.style.backgroundImage = new StyleBackground(_texture);

            // These use the _size, _side and axes just set above, so they must follow the texture
            // pass.
            FindArrows(ground);
            PlaceRingLabels();
            Repaint();
        }

        // Scroll to look closer or further out, without trading away the whole map.
        void HandleWheel(WheelEvent evt)
        {
            float before = _zoom;
            // Scrolling down (positive delta) zooms out. The lower bound, 0.512, is three notches
            // in from 1 (1/1.25³).
            _zoom = Mathf.Clamp(evt.delta.y > 0f ? _zoom * ZoomStep : _zoom / ZoomStep, 0.512f, MostZoomOut);
            // Stops the wheel from reaching scroll views behind the map.
            evt.StopPropagation();
            if (Mathf.Approximately(before, _zoom)) return;

            _dirty = true;
            // The debounce is 0.08 s.
            _rebuildAt = Time.unscaledTime + 0.08f; // a spin of the wheel mustn't remake the picture for every notch
        }

        string Scale() => "RINGS " + RingName(RingStep());

        /// <summary>The spacing of the ring guides, which goes with the scale and the unit: closer means finer steps, further out coarser ones.</summary>
        double RingStep()
        {
            // Putting uses feet or meters; chipping uses yards or meters. Each switches to the
            // coarser step once _side passes 48 or 110.
            var units = _runner != null ? _runner.Units : DistanceUnit.Yards;
            if (_runner == null || _runner.Kind == ShortGameKind.Putting)
            {
                // Here _side in meters is compared with the 22 of ArrowSpacingPixels.
                if (_side <= ArrowSpacingPixels) return units == DistanceUnit.Yards ? UnitConversion.FeetToMeters(5.0) : 1.5;
                // Example: a putting side of 26 in yards gives 10 ft, about 3.05 m.
                if (units == DistanceUnit.Yards) return UnitConversion.FeetToMeters(_side > 48f ? 20.0 : 10.0);
                return _side <= 48f ? 3.0 : 6.0;
            }
            if (units == DistanceUnit.Yards) return UnitConversion.YardsToMeters(_side > 110f ? 20.0 : 10.0);
            return _side <= 110f ? 10.0 : 20.0;
        }

        string RingName(double meters)
        {
            var units = _runner != null ? _runner.Units : DistanceUnit.Yards;
            // Any kind other than putting is labelled as chipping.
            var kind = _runner == null || _runner.Kind == ShortGameKind.Putting ? ShortGameKind.Putting : ShortGameKind.Chipping;
            return ShortGameText.Step(meters, kind, units);
        }

        void FindArrows(IGround ground)
        {
            _arrows.Clear();
            // Grid points start half a spacing in from the top-left and are measured in view
            // pixels.
            for (float y = ArrowSpacingPixels * 0.5f; y < _size.y; y += ArrowSpacingPixels)
                for (float x = ArrowSpacingPixels * 0.5f; x < _size.x; x += ArrowSpacingPixels)
                {
                    var world = FromView(new Vector2(x, y));
                    if (ground.Sample(world.x, world.z).Surface != SurfaceType.Green) continue;

                    const double meters = 0.6;
                    // These are central differences over 1.2 m, giving the height change per meter
                    // along world x and z. Example: 1.2 cm of rise across 1.2 m is a grade of
                    // 0.01.
                    double dx = (ground.Sample(world.x + meters, world.z).Height
                               - ground.Sample(world.x - meters, world.z).Height) / (2 * meters);
                    double dz = (ground.Sample(world.x, world.z + meters).Height
                               - ground.Sample(world.x, world.z - meters).Height) / (2 * meters);
                    double grade = Math.Sqrt(dx * dx + dz * dz);
                    if (grade < FlatGrade) continue;

                    // The downhill direction is the negative of the gradient.
                    var downhill = new Vector3((float)-dx, 0f, (float)-dz);
                    // This projects onto the page axes. The up component is negated because view y
                    // grows downward.
                    var pointing = new Vector2(Vector3.Dot(downhill, _right), -Vector3.Dot(downhill, _up)).normalized;
                    // A grade of 0.04 and steeper gets the full length and colour.
                    _arrows.Add((new Vector2(x, y), pointing, Mathf.Clamp01((float)(grade / 0.04))));
                }
        }

        void PlaceRingLabels()
        {
            // Labels are plain children of _view, so the old set is removed before new ones are
            // placed.
            foreach (var old in _ringLabels) old.RemoveFromHierarchy();
            _ringLabels.Clear();

            double step = RingStep();
            float pixelsPerMeter = _size.x / _side;
            var cupAt = ToView(_center);
            // Labels run along a 45-degree line up and to the right of the cup.
            var lineOut = new Vector2(0.7071f, -0.7071f); // up and to the right of the cup
            for (int n = 1; n <= 8; n++)
            {
                float pixels = (float)(step * n) * pixelsPerMeter;
                // This uses the same 0.75-width cutoff as DrawRings, so each label has a matching
                // ring.
                if (pixels > _size.x * 0.75f) break;
                var at = cupAt + lineOut * pixels;
                // Labels that would sit too close to an edge for their text are skipped, though
                // farther rings may still fit.
                if (at.y < 4f || at.x > _size.x - 34f || at.y > _size.y - 12f) continue;

                var name = new Label(RingName(step * n)) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("sg-map-ring");
                name.style.left = at.x + 2f;
                name.style.top = at.y - 12f;
                // Inserting at index 0 keeps the labels ahead of the pointer readout in the child
                // order, so the readout draws over them.
                _view.Insert(0, name);
                _ringLabels.Add(name);
            }
        }

        /// <summary>
        /// The view middle maps to _center. x runs over _side meters, and y over the matching
        /// height span.
        /// </summary>
        Vector3 FromView(Vector2 at)
        {
            // View rows grow downward, so the up axis is negated.
            return _center + _right * ((at.x / _size.x - 0.5f) * _side)
                + _up * ((0.5f - at.y / _size.y) * _side * _size.y / _size.x);
        }

        /// <summary>
        /// This inverts FromView and ignores the world height.
        /// </summary>
        Vector2 ToView(Vector3 world)
        {
            var delta = world - _center;
            delta.y = 0f;
            float across = Vector3.Dot(delta, _right) / _side;
            float along = Vector3.Dot(delta, _up) / (_side * _size.y / _size.x);
            return new Vector2((across + 0.5f) * _size.x, (0.5f - along) * _size.y);
        }

        Vector2 ToView(Vec3 world) => ToView(VectorConversions.ToUnity(world));

        void Draw(MeshGenerationContext context)
        {
            // Nothing is drawn until Redraw has produced a texture and a size.
            if (_texture == null || _size.x <= 0f || _hole == null) return;
            var painter = context.painter2D;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            // Drawing order sets the layering: arrows, then rings, then rests, then the ball, then
            // the flag, then the hover marker on top.
            DrawArrows(painter);
            DrawRings(painter);
            DrawRests(painter);

            var cupAt = ToView(_hole.CupPosition);
            bool moving = _controller != null && _controller.IsBallMoving;
            if (!_hole.IsHoledOut && _controller != null && _controller.Ball != null)
            {
                // In flight the ball's live contact point is used; at rest the hole's recorded
                // ball position is used.
                var ballAt = ToView(moving ? _controller.Ball.ContactPoint : VectorConversions.ToUnity(_hole.BallPosition));
                // The ball-to-cup line only appears while the ball is at rest.
                if (!moving)
                {
                    painter.strokeColor = new Color(1f, 1f, 1f, 0.55f);
                    painter.lineWidth = 1.2f;
                    painter.BeginPath();
                    painter.MoveTo(ballAt);
                    painter.LineTo(cupAt);
                    painter.Stroke();
                }
                Dot(painter, ballAt, 4.2f, Color.white, new Color(0f, 0f, 0f, 0.75f));
            }

            DrawFlag(painter, cupAt);
            DrawHover(painter);
        }

        void DrawArrows(Painter2D painter)
        {
            foreach (var arrow in _arrows)
            {
                // Arrow length runs from 5 to 10 pixels, and colour from faint white to orange, as
                // grade goes from 0 to 1.
                float length = Mathf.Lerp(5f, 10f, arrow.grade);
                var colour = Color.Lerp(new Color(1f, 1f, 1f, 0.55f), new Color(1f, 0.45f, 0.25f, 0.9f), arrow.grade);
                // The segment is centred on the grid point. The head is drawn at tail, the end
                // reached by moving along direction, so it points downhill.
                var tip = arrow.start - arrow.direction * length * 0.5f;
                var tail = arrow.start + arrow.direction * length * 0.5f;
                var across = new Vector2(-arrow.direction.y, arrow.direction.x);

                painter.strokeColor = colour;
                painter.lineWidth = 1.3f;
                painter.BeginPath();
                painter.MoveTo(tip);
                painter.LineTo(tail);
                painter.MoveTo(tail);
                // The barbs reach 3.2 px back and 2.4 px to each side.
                painter.LineTo(tail - arrow.direction * 3.2f + across * 2.4f);
                painter.MoveTo(tail);
                painter.LineTo(tail - arrow.direction * 3.2f - across * 2.4f);
                painter.Stroke();
            }
        }

        void DrawRings(Painter2D painter)
        {
            double step = RingStep();
            float pixelsPerMeter = _size.x / _side;
            var cupAt = ToView(_hole.CupPosition);

            painter.strokeColor = new Color(1f, 1f, 1f, 0.32f);
            painter.lineWidth = 1f;
            for (int n = 1; n <= 8; n++)
            {
                float pixels = (float)(step * n) * pixelsPerMeter;
                if (pixels > _size.x * 0.75f) break;
                painter.BeginPath();
                // Rings are full circles around the cup, up to eight of them, stopping at 0.75 of
                // the view width.
                painter.Arc(cupAt, pixels, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                painter.Stroke();
            }
        }

        /// <summary>The last few places the ball came to rest, fading as they grow older.</summary>
        void DrawRests(Painter2D painter)
        {
            if (_runner == null) return;
            var rests = _runner.Rests;
            // Only the last eight rests are drawn. The newest has age 0 and alpha 0.95. The oldest
            // shown has age 7/8, giving alpha about 0.43.
            int first = Math.Max(0, rests.Count - RecentRests);
            for (int i = first; i < rests.Count; i++)
            {
                float age = (rests.Count - 1 - i) / (float)RecentRests;
                Dot(painter, ToView(rests[i]), 2.4f, new Color(1f, 0.85f, 0.45f, Mathf.Lerp(0.95f, 0.35f, age)), new Color(0f, 0f, 0f, 0.4f));
            }
        }

        static void DrawFlag(Painter2D painter, Vector2 cup)
        {
            // The cup is a dark dot with a light rim. A 16-pixel pin rises from it, with a red
            // pennant pointing right near the top.
            Dot(painter, cup, 3.2f, new Color(0.05f, 0.05f, 0.05f, 1f), new Color(1f, 1f, 1f, 0.9f));
            painter.strokeColor = Color.white;
            painter.lineWidth = 1.6f;
            painter.BeginPath();
            painter.MoveTo(cup);
            painter.LineTo(cup + new Vector2(0f, -16f));
            painter.Stroke();
            painter.fillColor = new Color(0.86f, 0.18f, 0.16f, 1f);
            painter.BeginPath();
            painter.MoveTo(cup + new Vector2(0f, -16f));
            painter.LineTo(cup + new Vector2(9f, -13f));
            painter.LineTo(cup + new Vector2(0f, -10f));
            painter.ClosePath();
            painter.Fill();
        }

        void DrawHover(Painter2D painter)
        {
            if (_hover == null) return;
            var at = ToView(_hover.Value);
            var colour = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f);
            // A wider dark stroke under the gold ring keeps it visible on any surface colour.
            painter.strokeColor = new Color(0f, 0f, 0f, 0.6f);
            painter.lineWidth = 3.5f;
            painter.BeginPath();
            painter.Arc(at, 6f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.Stroke();
            painter.strokeColor = colour;
            painter.lineWidth = 1.8f;
            painter.BeginPath();
            painter.Arc(at, 6f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.Stroke();
        }

        static void Dot(Painter2D painter, Vector2 at, float radius, Color fill, Color edge)
        {
            // The edge colour fills a circle 1.2 px larger, and the fill is then painted over it,
            // leaving a rim.
            painter.fillColor = edge;
            painter.BeginPath();
            painter.Arc(at, radius + 1.2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.Fill();
            painter.fillColor = fill;
            painter.BeginPath();
            painter.Arc(at, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.Fill();
        }

        void HandlePointerDown(PointerDownEvent evt)
        {
            // Clicks are ignored before the first picture exists, or while a menu is open or the
            // curtain is closed.
            if (_texture == null || GameInput.MenuOpen || GameInput.CurtainClosed) return;
            var world = FromView(evt.localPosition);

            // Shift-click (and right-click) moves the hole here instead, through the runner.
            if (evt.button == 1 || (evt.button == 0 && evt.shiftKey))
            {
                evt.StopPropagation();
                _runner?.MovePin(world);
                return;
            }
            // Other buttons are not consumed and pass on.
            if (evt.button != 0) return;

            // A plain click plays the next shot from here, through the course's practice.
            evt.StopPropagation();
            var practice = _course != null ? _course.Practice : null;
            if (practice != null) practice.PlaceAt(world);
        }

        void HandlePointerMove(PointerMoveEvent evt)
        {
            if (_texture == null || _hole == null) return;

            _hover = FromView(evt.localPosition);
            // The distance is horizontal only, since the hover point has y = 0.
            double meters = (_hole.CupPosition - new Vec3(_hover.Value.x, 0, _hover.Value.z)).HorizontalMagnitude;
            SurfaceType surface = _hole.Ground.Sample(_hover.Value.x, _hover.Value.z).Surface;
            bool onGreen = surface == SurfaceType.Green;
            // Off the green, the distance uses chipping units and the surface name is appended.
            _pointer.text = ShortGameText.Distance(meters, onGreen ? ShortGameKind.Putting : ShortGameKind.Chipping, _runner != null ? _runner.Units : DistanceUnit.Yards) + (onGreen ? string.Empty : "   " + HudText.Surface(surface));
            // The readout is kept 90 px clear of the right edge, and sits 22 px above the pointer
            // but no higher than the top.
            _pointer.style.left = Mathf.Min(evt.localPosition.x + 10f, _size.x - 90f);
            _pointer.style.top = Mathf.Max(0f, evt.localPosition.y - ArrowSpacingPixels);
            _pointer.style.display = DisplayStyle.Flex;
            Repaint();
        }

        void HandlePointerLeave(PointerLeaveEvent evt)
        {
            // Clearing the hover removes the gold ring on the next repaint.
            _hover = null;
            if (_pointer != null) _pointer.style.display = DisplayStyle.None;
            Repaint();
        }
    }
}

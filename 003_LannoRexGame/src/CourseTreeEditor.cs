/*
 * Show opens the panel and passes the designer's current hole to ShowHole, which builds a
 * SurveyedHoleLayout and its surface grid into Shown and redraws. A click on the map is turned
 * from panel pixels into ground metres and sent on by _mode, either to EditTreesAt, which rewrites
 * the survey's felled list of x,y pairs, or to EditFinishAt, which grows _outline and keeps
 * whole-outline snapshots in _undo and _redo. CompleteOutline turns the corners into survey map
 * coordinates and appends a SurveyArea. RedrawTrees stacks the layer, the boundaries, the trees
 * and the outline into one reused texture. Bind must run first, because the other methods do
 * nothing while the elements it finds are null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The finishing workspace of a surveyed course, one hole at a time: its map drawn with one of
    // the inspection layers (or the aerial photo) under its trees, where a click fells the mapped
    // trees under the brush or puts them back, or adds a corner to a fairway or green being
    // outlined, with undo and redo. The edits go into the course's survey and are kept when the
    // course is saved.
    internal sealed partial class CourseTreeEditor
    {
        /// <summary>
        /// The side of both the square texture and the surface grid. RedrawTrees converts metres to
        /// pixels with MapPixels / TerrainSize, so on ground 512 m across one metre is 2 pixels.
        /// </summary>
        private const int MapPixels = 1024;
        /// <summary>
        /// The radius of a click in Fell or PutBack mode. Within compares squared distances, so a
        /// tree counts when dx² + dz² is 36 or less.
        /// </summary>
        private const float BrushMeters = 6f;

        private readonly CourseMenuContext _ui;
        private readonly CourseDesigner _designer;
        private readonly CourseImportScreen _import;

        private VisualElement _panel;
        private VisualElement _map;
        private Label _status;
        private Label _legend;
        private Label _title;
        private VisualElement _treesRow;
        private Label _treesCount;
        private Texture2D _texture;
        /// <summary>
        /// Bind casts the mode group's button index straight to Mode, so the order of this enum
        /// must match the order of those buttons.
        /// </summary>
        private Mode _mode = Mode.Fell;
        /// <summary>
        /// ShowHole clamps this, so pressing earlier on hole 0 shows hole 0 again.
        /// </summary>
        private int _hole;
        /// <summary>
        /// Corners are kept in the hole's local ground metres, as Clicked produces them. They are
        /// turned into survey map coordinates only in CompleteOutline.
        /// </summary>
        private readonly List<Vector2> _outline = new List<Vector2>();
        /// <summary>
        /// Each entry is a full copy of the outline before one change. The mode buttons, Hide and
        /// CompleteOutline empty both lists together with the outline.
        /// </summary>
        private readonly List<Vector2[]> _undo = new List<Vector2[]>();
        private readonly List<Vector2[]> _redo = new List<Vector2[]>();

        private enum Mode { Fell, PutBack, Fairway, Green }

        /// <summary>The hole the editor shows, and what its map is drawn from.</summary>
        public sealed class TreeMapWork
        {
            public SurveyedHoleLayout Layout;
            /// <summary>
            /// This grid is built at MapPixels resolution by ShowHole and handed to TreeMap.Render.
            /// </summary>
            public byte[,] Surfaces;
            public int Hole;
        }

        public CourseTreeEditor(CourseMenuContext ui, CourseDesigner designer, CourseImportScreen import)
        {
            _ui = ui;
            _designer = designer;
            _import = import;
            Aerial = new AerialImagery(ui, this);
        }

        /// <summary>The aerial photo laid under the map on the aerial layer.</summary>
        public AerialImagery Aerial { get; }

        /// <summary>The hole shown, or null while nothing is.</summary>
        public TreeMapWork Shown { get; private set; }

        /// <summary>The layer the map is drawn with.</summary>
        public CourseInspectionLayer FinishLayer { get; private set; } = CourseInspectionLayer.Surfaces;

        /// <summary>
        /// Show sets the panel to Flex, and Bind and Hide set it to None.
        /// </summary>
        public bool IsShowing => _panel != null && _panel.style.display == DisplayStyle.Flex;

        /// <summary>Showing, with a hole drawn onto the map.</summary>
        public bool IsReady => IsShowing && Shown != null && _texture != null;

        /// <summary>
        /// Each element is looked up by name, and a missing one leaves its field null, which the
        /// other methods check. Without the map no click handler is registered.
        /// </summary>
        public void Bind(VisualElement root)
        {
            _panel = root.Q<VisualElement>("course-trees");
            _map = root.Q<VisualElement>("course-trees-map");
            _status = root.Q<Label>("course-trees-status");
            _legend = root.Q<Label>("course-trees-legend");
            _title = root.Q<Label>("course-trees-title");
            _treesRow = root.Q<VisualElement>("course-trees-row");
            _treesCount = root.Q<Label>("course-trees-count");
            _ui.Click(root, "course-trees-edit", Show);
            _ui.Click(root, "course-trees-done", Hide);
            _ui.Click(root, "course-trees-earlier", () => ShowHole(_hole - 1));
            _ui.Click(root, "course-trees-later", () => ShowHole(_hole + 1));
            _ui.Click(root, "course-trees-undo", () => FinishHistory(false));
            _ui.Click(root, "course-trees-redo", () => FinishHistory(true));
            _ui.Click(root, "course-trees-complete", CompleteOutline);
            _ui.Click(root, "course-trees-retry-aerial", () => Aerial.Load(true));
            _ui.Group(root, "trees-mode", new[] { "course-trees-fell", "course-trees-put-back", "course-trees-fairway", "course-trees-green" },
                index => { _mode = (Mode)index; _outline.Clear(); _undo.Clear(); _redo.Clear(); RedrawTrees(); });
            // The layer index is cast straight to CourseInspectionLayer, so this button order has
            // to line up with that enum's values.
            _ui.Group(root, "trees-layer", new[]
                {
                    "course-trees-surfaces", "course-trees-contours", "course-trees-slope",
                    "course-trees-coverage", "course-trees-corrections", "course-trees-aerial",
                },
                index => { FinishLayer = (CourseInspectionLayer)index; FinishLegend(); RedrawTrees(); Aerial.Load(); });
            _map?.RegisterCallback<PointerDownEvent>(Clicked);
            if (_panel != null) _panel.style.display = DisplayStyle.None;
        }

        public void Update() { }

        /// <summary>
        /// The texture is a Unity object, so it is destroyed explicitly here rather than left to
        /// the garbage collector.
        /// </summary>
        public void Dispose()
        {
            Aerial.Reset();
            Aerial.ClearCache();
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            Shown = null;
        }

        /// <summary>Shows the trees row under a surveyed course, with how many trees are felled.</summary>
        public void RefreshTreesRow()
        {
            if (_treesRow == null) return;
            var course = _designer.Course;
            bool surveyed = course != null && course.IsSurveyed;
            _treesRow.style.display = surveyed ? DisplayStyle.Flex : DisplayStyle.None;
            if (surveyed && _treesCount != null)
            {
                int removed = SurveyPoints.Count(course.survey.treesRemoved);
                // A count of zero gets its own wording, and exactly one takes the singular.
                _treesCount.text = removed == 0 ? "ALL MAPPED TREES STAND"
                    : removed.ToString(CultureInfo.InvariantCulture) + (removed == 1 ? " TREE FELLED" : " TREES FELLED");
            }
        }

        /// <summary>
        /// Courses not imported from a map are refused with a note. Selecting the mode and layer
        /// buttons makes them match the state kept from the last time the panel was open.
        /// </summary>
        public void Show()
        {
            var course = _designer.Course;
            if (_panel == null || course == null || !course.IsSurveyed)
            {
                _designer.SetNote("Only a course imported from a map has trees and outlines to finish.");
                return;
            }
            _panel.style.display = DisplayStyle.Flex;
            _ui.Select("trees-mode", (int)_mode);
            _ui.Select("trees-layer", (int)FinishLayer);
            ShowHole(_designer.Hole);
            FinishLegend();
        }

        /// <summary>
        /// The outline in progress is discarded. The trees row, the refine button and the
        /// designer's hole are refreshed so that they reflect any tree edits.
        /// </summary>
        public void Hide()
        {
            if (_panel == null) return;
            _panel.style.display = DisplayStyle.None;
            Aerial.Reset();
            _outline.Clear();
            _undo.Clear();
            _redo.Clear();
            RefreshTreesRow();
            _import.RefreshRefineButton();
            _designer.RefreshHole(loadControls: false);
        }

        /// <summary>How many mapped trees the course has, and how many of them are felled.</summary>
        public void TreeEditorCounts(out int trees, out int removed)
        {
            var survey = _designer.Course?.survey;
            trees = survey != null ? SurveyPoints.Count(survey.trees) : 0;
            removed = survey != null ? SurveyPoints.Count(survey.treesRemoved) : 0;
        }

        /// <summary>
        /// Fells the mapped trees within the radius of a point on the shown hole (metres on its
        /// ground), or puts back the felled ones there. Returns how many changed.
        /// </summary>
        public int EditTreesAt(float x, float z, float radius, bool putBack)
        {
            var work = Shown;
            if (work == null) return 0;
            var survey = work.Layout.SurveyData;
            // The felled list is a flat run of x,y pairs in survey map coordinates, copied into a
            // list that can be changed.
            var removed = new List<double>(SurveyPoints.Parse(survey.treesRemoved));
            int changed = 0;
            if (putBack)
            {
                // The loop walks backwards in pairs so that removing one pair does not shift pairs
                // still to be visited. With six values it visits i = 4, 2 and 0.
                for (int i = removed.Count - 2; i >= 0; i -= 2)
                {
                    if (!Within(work, removed[i], removed[i + 1], x, z, radius)) continue;
                    removed.RemoveRange(i, 2);
                    changed++;
                }
            }
            else
            {
                double[] mapped = SurveyPoints.Parse(survey.trees);
                for (int i = 0; i + 1 < mapped.Length; i += 2)
                {
                    // removed grows inside this loop, so IsFelled also sees pairs added earlier in
                    // the same loop, and no tree is listed twice.
                    if (!Within(work, mapped[i], mapped[i + 1], x, z, radius) || IsFelled(removed, mapped[i], mapped[i + 1])) continue;
                    removed.Add(mapped[i]);
                    removed.Add(mapped[i + 1]);
                    changed++;
                }
            }
            // When nothing is within the brush, the survey string, the status and the map are all
            // left as they were.
            if (changed == 0) return 0;
            survey.treesRemoved = SurveyPoints.Format(removed);
            RefreshTreesRow();
            SetTreeStatus((putBack ? "Put back " : "Felled ") + changed.ToString(CultureInfo.InvariantCulture)
                + (changed == 1 ? " tree." : " trees.") + " SAVE the course to keep it.");
            // The whole layout is rebuilt and redrawn, so the map shows the new felled state.
            ShowHole(work.Hole);
            return changed;
        }

        /// <summary>Adds one corner, in the map's own metres, to the fairway or green being outlined.</summary>
        public void EditFinishAt(Vector2 framePosition)
        {
            if (Shown == null) return;
            // The snapshot is taken before the corner is added, so one undo removes exactly this
            // corner. A fresh corner invalidates the redo history.
            _undo.Add(_outline.ToArray());
            _redo.Clear();
            _outline.Add(framePosition);
            SetTreeStatus(_outline.Count < 3
                ? "Add corners around the " + OutlinedName() + "; three at the least."
                : _outline.Count.ToString(CultureInfo.InvariantCulture) + " corners. COMPLETE when the outline is done.");
            RedrawTrees();
        }

        /// <summary>Takes the outline back one step, or forward again after an undo.</summary>
        public void FinishHistory(bool redo)
        {
            // The current outline is pushed onto the opposite list, and the newest entry of the
            // source list replaces it. With corners A, B and C, an undo stores [A,B,C] for redo
            // and restores [A,B]; a redo then stores [A,B] and restores [A,B,C].
            var from = redo ? _redo : _undo;
            var to = redo ? _undo : _redo;
            if (from.Count == 0) return;
            to.Add(_outline.ToArray());
            _outline.Clear();
            _outline.AddRange(from[from.Count - 1]);
            from.RemoveAt(from.Count - 1);
            RedrawTrees();
        }

        /// <summary>Adds the outline to the course as a fairway or a green of the shown hole.</summary>
        public void CompleteOutline()
        {
            var work = Shown;
            if (work == null || _outline.Count < 3)
            {
                SetTreeStatus("An outline needs three corners at the least.");
                return;
            }
            var points = new List<double>();
            foreach (var corner in _outline)
            {
                // ToMap turns local metres into the same survey map coordinates the trees are
                // stored in, the reverse of ToLocal in Trees.
                work.Layout.Frame.ToMap(corner.x, corner.y, out double mapX, out double mapY);
                points.Add(mapX);
                points.Add(mapY);
            }
            work.Layout.SurveyData.areas.Add(new SurveyArea
            {
                kind = _mode == Mode.Green ? SurveyAreaKind.Green : SurveyAreaKind.Fairway,
                hole = work.Layout.SurveyData.holes[work.Hole].number,
                outline = SurveyPoints.Format(points),
            });
            SetTreeStatus("The " + OutlinedName() + " is added to hole " + (work.Hole + 1).ToString(CultureInfo.InvariantCulture)
                + ". SAVE the course to keep it.");
            _outline.Clear();
            _undo.Clear();
            _redo.Clear();
            // The layout is rebuilt from the course, redrawing the hole now that the outline is
            // cleared.
            ShowHole(work.Hole);
        }

        public void SetTreeStatus(string text)
        {
            // A null text clears the status line.
            if (_status != null) _status.text = text ?? string.Empty;
        }

        /// <summary>Says what the colours of the chosen layer mean.</summary>
        public void FinishLegend()
        {
            if (_legend == null) return;
            switch (FinishLayer)
            {
                case CourseInspectionLayer.Contours: _legend.text = "Lines every metre of height."; break;
                case CourseInspectionLayer.Slope: _legend.text = "Flat is pale; the steeper, the redder."; break;
                case CourseInspectionLayer.Coverage: _legend.text = "How finely the ground was surveyed: green fine, red coarse."; break;
                case CourseInspectionLayer.Corrections: _legend.text = "Heights raised (blue) or lowered (red) by hand."; break;
                case CourseInspectionLayer.Aerial:
                    // A load error takes precedence. Otherwise the text reads as loading until
                    // pixels arrive.
                    _legend.text = Aerial.Error ?? (Aerial.Pixels == null ? "Loading the aerial photo." : "The aerial photo under the trees.");
                    break;
                default: _legend.text = "Fairway, rough, green, sand, water and paths as the survey maps them."; break;
            }
        }

        /// <summary>Draws the shown hole's map: its layer, its trees, and the outline being made.</summary>
        public void RedrawTrees()
        {
            var work = Shown;
            if (work == null || _map == null) return;
            // The aerial pixels are cloned so that drawing trees and the outline does not mark the
            // cached photo. Until those pixels exist, the aerial layer shows the rendered surfaces
            // instead.
            Color32[] canvas = FinishLayer == CourseInspectionLayer.Aerial && Aerial.Pixels != null
                ? (Color32[])Aerial.Pixels.Clone()
                : TreeMap.Render(work.Layout, work.Surfaces, MapPixels);
            // Surfaces and Aerial are drawn as they come. Every other layer paints its colours
            // over the rendered surface map.
            if (FinishLayer != CourseInspectionLayer.Surfaces && FinishLayer != CourseInspectionLayer.Aerial)
                new CourseInspectionMap(work.Layout).Paint(canvas, MapPixels, FinishLayer);
            CourseInspectionMap.Boundaries(canvas, MapPixels, work.Layout, false);
            TreeMap.DrawTrees(canvas, MapPixels, work.Layout.TerrainSize, Trees(work));
            // Outline corners are in metres, so scaling them puts them in pixels. On ground 512 m
            // across, a corner at (100, 50) lands at pixel (200, 100).
            float scale = MapPixels / work.Layout.TerrainSize;
            var ink = new Color32(255, 230, 60, 255);
            // Each corner gets a dot and a line to the one before it. The last corner is not
            // joined back to the first.
            for (int i = 0; i < _outline.Count; i++)
            {
                CourseInspectionMap.Dot(canvas, MapPixels, _outline[i] * scale, ink, 3);
                if (i > 0) CourseInspectionMap.Line(canvas, MapPixels, _outline[i - 1] * scale, _outline[i] * scale, ink);
            }
            // The texture is created once and reused by every later redraw.
            if (_texture == null) _texture = new Texture2D(MapPixels, MapPixels, TextureFormat.RGBA32, false) { name = "Course Trees Map" };
            _texture.SetPixels32(canvas);
            _texture.Apply(false);
            _map.style.backgroundImage = new StyleBackground(_texture);
        }

        private void ShowHole(int hole)
        {
            var course = _designer.Course;
            if (course == null || course.holes.Count == 0) return;
            // Out-of-range requests from the earlier and later buttons are clamped to the first or
            // last hole.
            _hole = Mathf.Clamp(hole, 0, course.holes.Count - 1);
            var layout = new SurveyedHoleLayout(course, _hole);
            // The surface grid is rebuilt on every call, so each tree edit pays for a full layout
            // rebuild.
            Shown = new TreeMapWork { Layout = layout, Surfaces = layout.BuildSurfaces(MapPixels), Hole = _hole };
            if (_title != null) _title.text = "HOLE " + (_hole + 1).ToString(CultureInfo.InvariantCulture);
            RedrawTrees();
            Aerial.Load();
        }

        private void Clicked(PointerDownEvent evt)
        {
            var work = Shown;
            // A map that is not laid out yet has no size to scale the click by, so the click is
            // ignored.
            if (work == null || _map.layout.width <= 0f || _map.layout.height <= 0f) return;
            // The map is drawn north up: its top row is the far edge of the ground.
            float size = work.Layout.TerrainSize;
            // On a map 512 px wide and ground 400 m across, a click at (256, 128) becomes x = 200
            // and z = (1 − 0.25) × 400 = 300.
            var at = new Vector2(evt.localPosition.x / _map.layout.width * size, (1f - evt.localPosition.y / _map.layout.height) * size);
            if (_mode == Mode.Fell || _mode == Mode.PutBack) EditTreesAt(at.x, at.y, BrushMeters, _mode == Mode.PutBack);
            else EditFinishAt(at);
        }

        /// <summary>The hole's mapped trees, standing or felled, where they stand on its ground.</summary>
        private static List<PlannedTree> Trees(TreeMapWork work)
        {
            var survey = work.Layout.SurveyData;
            var removed = new List<double>(SurveyPoints.Parse(survey.treesRemoved));
            double[] mapped = SurveyPoints.Parse(survey.trees);
            var trees = new List<PlannedTree>();
            for (int i = 0; i + 1 < mapped.Length; i += 2)
            {
                // ToLocal turns survey map coordinates into metres on the hole's own ground.
                work.Layout.Frame.ToLocal(mapped[i], mapped[i + 1], out double x, out double z);
                // Felled trees stay in the list with Removed set, and DrawTrees is given both
                // kinds.
                trees.Add(new PlannedTree { X = (float)x, Z = (float)z, WidthScale = 1f, HeightScale = 1f, Removed = IsFelled(removed, mapped[i], mapped[i + 1]) });
            }
            return trees;
        }

        private static bool Within(TreeMapWork work, double mapX, double mapY, float x, float z, float radius)
        {
            // The distance is measured in the hole's local metres, and a tree exactly on the
            // radius counts as within.
            work.Layout.Frame.ToLocal(mapX, mapY, out double localX, out double localZ);
            double dx = localX - x, dz = localZ - z;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>Whether a mapped tree is on the felled list (the list keeps one decimal).</summary>
        private static bool IsFelled(List<double> removed, double mapX, double mapY)
        {
            // A pair matches when both axes differ by less than 0.06. A stored 123.4 matches a
            // mapped 123.43, but not 123.47.
            for (int i = 0; i + 1 < removed.Count; i += 2)
                if (Math.Abs(removed[i] - mapX) < 0.06 && Math.Abs(removed[i + 1] - mapY) < 0.06) return true;
            return false;
        }

        /// <summary>
        /// Every mode other than Green is named fairway, including Fell and PutBack.
        /// </summary>
        private string OutlinedName() => _mode == Mode.Green ? "green" : "fairway";
    }
}

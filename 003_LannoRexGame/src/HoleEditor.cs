/*
 * Edits one hole of a designed course through UI Toolkit controls and keeps a map preview and a
 * stat card in step with it. Bind looks up named elements and routes every control into EditHole,
 * which changes the current HoleSpec, sanitizes it, tells the designer and calls Refresh(false).
 * Refresh writes hole values back into the controls while the shared Loading flag is raised, so
 * callbacks fired by those writes are dropped, and it schedules a preview redraw. Update performs
 * that redraw once the scheduled time passes. Dispose destroys the preview texture.
 */
using System;
using System.Globalization;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Edits the current hole of a designed course: par, water, length, dogleg, bunkers,
    /// trees and hills, with a map preview and, for surveyed courses, a stat card.
    /// </summary>
    internal sealed class HoleEditor
    {
        /// <summary>
        /// Placeholder for card tiles without data, such as a surveyed hole whose handicap is zero
        /// or absent.
        /// </summary>
        const string NoValue = "--";

        readonly CourseMenuContext _ui;
        readonly CourseDesigner _designer;
        Label _holeTitle;
        Label _holeSummary;
        VisualElement _preview;
        Slider _length;
        Slider _dogleg;
        SliderInt _fairwayBunkers;
        SliderInt _greenBunkers;
        Slider _trees;
        Slider _hills;
        Label _lengthValue;
        Label _doglegValue;
        VisualElement _card;
        Label _cardPar;
        Label _cardIndex;
        Label _cardLength;
        Label _cardBunkers;
        Label _cardElevation;
        Label _cardGreen;
        Texture2D _previewTexture;
        /// <summary>
        /// Set by edits, size changes and Refresh; Update clears it and redraws once
        /// Time.unscaledTime reaches _previewAt.
        /// </summary>
        bool _previewDirty;
        float _previewAt;

        public HoleEditor(CourseMenuContext ui, CourseDesigner designer)
        {
            _ui = ui;
            _designer = designer;
        }

        CourseSpec Course => _designer.Course;
        int Hole => _designer.Hole;

        public void Bind(VisualElement root)
        {
            _holeTitle = root.Q<Label>("hole-edit-title");
            _holeSummary = root.Q<Label>("hole-edit-summary");
            _preview = root.Q<VisualElement>("hole-preview");
            if (_preview != null)
            {
                _preview.RegisterCallback<GeometryChangedEvent>(evt =>
                {
                    // Only a real size change to a usable width of at least 8 points asks for a
                    // redraw; _previewAt is left as it is, so the redraw comes on the next due
                    // Update.
                    if (evt.oldRect.size != evt.newRect.size && evt.newRect.width >= 8f)
                        _previewDirty = true;
                });
                // The card is built only when a preview exists, because it is inserted right after
                // the preview in the same parent.
                BuildCard();
            }

            _length = root.Q<Slider>("hole-length");
            _dogleg = root.Q<Slider>("hole-dogleg");
            _fairwayBunkers = root.Q<SliderInt>("hole-fairway-bunkers");
            _greenBunkers = root.Q<SliderInt>("hole-green-bunkers");
            _trees = root.Q<Slider>("hole-trees");
            _hills = root.Q<Slider>("hole-hills");
            _lengthValue = root.Q<Label>("hole-length-value");
            _doglegValue = root.Q<Label>("hole-dogleg-value");

            // Button index i becomes par 3 + i, so the names must stay in par order; SetPar also
            // resets the length.
            _ui.Group(root, "par", new[] { "hole-par-3", "hole-par-4", "hole-par-5" },
                i => EditHole(h => SetPar(h, 3 + i)));
            // The index is cast straight to WaterKind, so these names must follow the enum's
            // order.
            _ui.Group(root, "water", new[] { "hole-water-none", "hole-water-left",
                "hole-water-right", "hole-water-front" },
                i => EditHole(h => h.water = (WaterKind)i));
            // Unity's int Range excludes its upper bound, so the seed falls between 1 and
            // int.MaxValue - 1.
            _ui.Click(root, "hole-reroll", () => EditHole(h =>
                h.seed = UnityEngine.Random.Range(1, int.MaxValue)));
            _ui.Bind(_length, value => EditHole(h => h.lengthMeters = value));
            // Angles under 6 degrees either way snap to 0, the same threshold Refresh uses for the
            // STRAIGHT label.
            _ui.Bind(_dogleg, value => EditHole(
                h => h.doglegDeg = Math.Abs(value) < 6f ? 0 : value));
            _ui.Bind(_trees, value => EditHole(h => h.treeDensity = value));
            _ui.Bind(_hills, value => EditHole(h => h.hilliness = value));

            // These sliders are wired directly rather than through _ui.Bind, so they check
            // _ui.Loading themselves.
            if (_fairwayBunkers != null) _fairwayBunkers.RegisterValueChangedCallback(change =>
            {
                if (_ui.Loading) return;
                EditHole(h => h.fairwayBunkers = change.newValue);
            });
            if (_greenBunkers != null) _greenBunkers.RegisterValueChangedCallback(change =>
            {
                if (_ui.Loading) return;
                EditHole(h => h.greensideBunkers = change.newValue);
            });
        }

        /// <summary>Redraws the preview once it is dirty and its delay has passed.</summary>
        public void Update()
        {
            if (_previewDirty && Time.unscaledTime >= _previewAt)
            {
                _previewDirty = false;
                DrawPreview();
            }
        }

        /// <summary>Marks the preview for a redraw.</summary>
        public void InvalidatePreview()
        {
            _previewDirty = true;
        }

        /// <summary>Marks the preview for a redraw that waits until <paramref name="at"/>.</summary>
        public void InvalidatePreview(float at)
        {
            _previewDirty = true;
            _previewAt = at;
        }

        public void Dispose()
        {
            if (_previewTexture != null) UnityEngine.Object.Destroy(_previewTexture);
            _previewTexture = null;
        }

        /// <summary>One edit of the current hole, ignored while loading or for a surveyed course.</summary>
        void EditHole(Action<HoleSpec> change)
        {
            // Surveyed courses cannot be edited here, and a hole index past the end of the list is
            // ignored instead of throwing.
            if (_ui.Loading || Course == null || Course.IsSurveyed || Hole >= Course.holes.Count) return;
            HoleSpec hole = Course.holes[Hole];
            change(hole);
            // Sanitize runs after every change; Refresh(false) then pushes the sanitized length
            // range and dogleg back into the sliders.
            hole.Sanitize();
            _designer.RefreshHoles();
            Refresh(false);
        }

        static void SetPar(HoleSpec hole, int par)
        {
            if (hole.par == par) return;
            hole.par = par;
            // Each default lies inside that par's slider range (155 in 90-230, 355 in 230-450, 480
            // in 410-580); any par other than 3 or 4 gets 480.
            hole.lengthMeters = par == 3 ? 155 : par == 4 ? 355 : 480;
        }

        public void Refresh(bool loadControls)
        {
            if (Course == null || Course.holes.Count == 0) return;
            HoleSpec hole = Course.holes[Hole];
            // Hole is 0-based and shown 1-based, so index 0 reads "HOLE 1".
            if (_holeTitle != null) _holeTitle.text = "HOLE " + (Hole + 1);
            RefreshCard(hole, loadControls);
            if (loadControls)
            {
                // Loading stays raised around the writes so any change callback they trigger is
                // dropped by EditHole.
                _ui.Loading = true;
                ConfigureLengthSlider(hole);
                _dogleg?.SetValueWithoutNotify((float)hole.doglegDeg);
                _fairwayBunkers?.SetValueWithoutNotify(hole.fairwayBunkers);
                _greenBunkers?.SetValueWithoutNotify(hole.greensideBunkers);
                _trees?.SetValueWithoutNotify((float)hole.treeDensity);
                _hills?.SetValueWithoutNotify((float)hole.hilliness);
                _ui.Loading = false;
            }
            else
            {
                // Only the length range and the sanitized dogleg are pushed back.
                _ui.Loading = true;
                ConfigureLengthSlider(hole);
                _dogleg?.SetValueWithoutNotify((float)hole.doglegDeg);
                _ui.Loading = false;
            }
            // Inverse of the par mapping in Bind: par 4 selects button 1.
            _ui.Select("par", hole.par - 3);
            _ui.Select("water", (int)hole.water);
            // On a par 3 the dogleg and fairway bunker controls are disabled.
            if (_dogleg != null) _dogleg.SetEnabled(hole.par > 3);
            if (_fairwayBunkers != null) _fairwayBunkers.SetEnabled(hole.par > 3);
            if (_lengthValue != null)
                _lengthValue.text = UnitFormat.Distance(hole.lengthMeters, _ui.Units, 0).ToUpperInvariant();
            if (_doglegValue != null)
                _doglegValue.text = Math.Abs(hole.doglegDeg) < 6
                    ? "STRAIGHT"
                    : Math.Abs(hole.doglegDeg).ToString("F0", CultureInfo.InvariantCulture) + "° "
                      + (hole.doglegDeg > 0 ? "RIGHT" : "LEFT");
            _previewDirty = true;
            // A full load redraws on the next Update; an edit waits 0.18 s, and since every edit
            // pushes this time forward, a dragged slider redraws once it settles.
            _previewAt = Time.unscaledTime + (loadControls ? 0f : 0.18f);
        }

        /// <summary>Length slider range by par (90-230, 230-450, 410-580), set to the hole's length.</summary>
        void ConfigureLengthSlider(HoleSpec hole)
        {
            if (_length == null) return;
            // Par 4 with 355 m gives a 230-450 slider set to 355; any par other than 3 or 4 gets
            // the par 5 range.
            _length.lowValue = hole.par == 3 ? 90 : hole.par == 4 ? 230 : 410;
            _length.highValue = hole.par == 3 ? 230 : hole.par == 4 ? 450 : 580;
            _length.SetValueWithoutNotify((float)hole.lengthMeters);
        }

        void DrawPreview()
        {
            if (_preview == null || Course == null || Hole >= Course.holes.Count) return;
            IHoleLayout layout = HoleLayouts.Create(Course, Hole);
            // scaledPixelsPerPoint turns the element's points into texture pixels, falling back to
            // 1 while the element has no panel.
            float ppp = _preview.panel != null ? _preview.panel.scaledPixelsPerPoint : 1f;
            float width = _preview.resolvedStyle.width;
            float height = _preview.resolvedStyle.height;
            // resolvedStyle is NaN before the first layout pass: a nominal size covers that
            // case, and the GeometryChangedEvent redraws once the real size exists.
            int pixelWidth = float.IsNaN(width) || width < 8f ? 220 : Mathf.RoundToInt(width * ppp);
            int pixelHeight = float.IsNaN(height) || height < 8f ? 450 : Mathf.RoundToInt(height * ppp);
            // The previous texture is passed to the renderer and whatever it returns becomes the
            // field and the background image.
            _previewTexture = HoleMapRenderer.Render(layout, pixelWidth, pixelHeight, _previewTexture);
            _preview.style.backgroundImage = new StyleBackground(_previewTexture);
            if (layout is SurveyedHoleLayout surveyed)
            {
                string name = SurveyedHoleName();
                if (_holeSummary != null)
                {
                    // A published name is shown quoted and upper-cased, and the label is hidden
                    // when there is none.
                    _holeSummary.text = name.Length > 0 ? "\"" + name.ToUpperInvariant() + "\"" : string.Empty;
                    _holeSummary.style.display = name.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }
                FillCardFromMap(surveyed);
            }
            else
            {
                if (_holeSummary != null)
                {
                    _holeSummary.text = layout.Describe(_ui.Units).ToUpperInvariant();
                    _holeSummary.style.display = DisplayStyle.Flex;
                }
            }
        }

        /// <summary>Course's own published hole name, or empty.</summary>
        string SurveyedHoleName()
        {
            var holes = Course.survey?.holes;
            if (holes == null || holes.Count == 0) return string.Empty;
            // The index is clamped, so when the survey lists fewer holes, later holes take the
            // last entry's name.
            string name = holes[Mathf.Clamp(Hole, 0, holes.Count - 1)]?.name;
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        }

        // ---------------------------------------------------------------- surveyed card

        void BuildCard()
        {
            VisualElement parent = _preview.parent;
            if (parent == null) return;
            // Removes a card left by an earlier Bind so rebinding does not stack cards under the
            // preview.
            VisualElement old = parent.Q<VisualElement>(null, "hole-card");
            old?.RemoveFromHierarchy();
            // Ignore picking keeps the card from taking pointer input meant for what lies beneath
            // it.
            _card = new VisualElement { pickingMode = PickingMode.Ignore };
            _card.AddToClassList("hole-card");
            _card.style.display = DisplayStyle.None;
            _cardPar = AddStat("PAR");
            _cardIndex = AddStat("INDEX");
            _cardLength = AddStat("LENGTH");
            _cardBunkers = AddStat("BUNKERS");
            _cardElevation = AddStat("ELEVATION");
            _cardGreen = AddStat("GREEN");
            parent.Insert(parent.IndexOf(_preview) + 1, _card);
        }

        Label AddStat(string name)
        {
            var tile = new VisualElement { pickingMode = PickingMode.Ignore };
            tile.AddToClassList("hole-stat");
            var label = new Label(name) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("tile-label");
            var value = new Label(NoValue) { pickingMode = PickingMode.Ignore };
            // Rich text is off so values are shown literally.
            value.enableRichText = false;
            value.AddToClassList("tile-value");
            tile.Add(label);
            tile.Add(value);
            _card.Add(tile);
            return value;
        }

        void RefreshCard(HoleSpec hole, bool reset)
        {
            if (_card == null) return;
            bool show = Course.IsSurveyed;
            _card.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // hdr is null when the survey lists no entry for this hole, and the index tile then
            // shows the placeholder.
            SurveyHole hdr = Course.survey.holes != null && Hole < Course.survey.holes.Count
                ? Course.survey.holes[Hole] : null;
            _cardPar.text = hole.par.ToString(CultureInfo.InvariantCulture);
            _cardIndex.text = hdr != null && hdr.handicap > 0
                ? hdr.handicap.ToString(CultureInfo.InvariantCulture) : NoValue;
            _cardLength.text = UnitFormat.Distance(hole.lengthMeters, _ui.Units, 0).ToUpperInvariant();
            if (reset)
            {
                // Bunkers, elevation and green come from the map layout and are filled only by
                // DrawPreview, so a reset shows placeholders until the next redraw.
                _cardBunkers.text = _cardElevation.text = _cardGreen.text = NoValue;
            }
        }

        void FillCardFromMap(SurveyedHoleLayout layout)
        {
            if (_card == null) return;
            float drop = layout.ElevationDrop;
            _cardBunkers.text = layout.BunkerCount.ToString(CultureInfo.InvariantCulture);
            // Drops under 0.5 in magnitude read LEVEL; otherwise the magnitude is formatted and
            // the sign picks the word, so -3 formats 3 and appends UP.
            _cardElevation.text = Mathf.Abs(drop) < 0.5f
                ? "LEVEL"
                : UnitFormat.Height(Mathf.Abs(drop), _ui.Units).ToUpperInvariant() + (drop > 0 ? " DOWN" : " UP");
            _cardGreen.text = layout.GreenIsSurveyed ? "LIDAR" : "MAPPED";
        }
    }
}

/*
 * Builds a screen-alignment editor inside a settings menu. A button opens an overlay with a
 * front-view preview, sliders and a toggle, and these write straight into the draft settings
 * object returned by the supplied function. Edits stay in that draft until the save callback runs.
 * The sliders show feet and percentages, while the settings store meters and fractions. A windowed
 * preview and a full-screen guide read the same draft, let the user drag the hitting point, and
 * repaint when a slider or a drag changes it. Bind must run before Open, Close, Back or ShowDraft,
 * because those use the elements it creates.
 */
using UnityEngine;
using UnityEngine.UIElements;
using LannoRex.Core;

namespace LannoRex.Game
{
internal sealed class ScreenAlignmentPanel
{
    /// <summary>
    /// The draft is fetched again on every use rather than cached, so the panel always edits
    /// whatever object the function currently returns, and each handler stops early when it returns
    /// null.
    /// </summary>
    private readonly System.Func<LannoRexSettings> _draft;
    private UnityEngine.UIElements.VisualElement _overlay, _background, _window;
    private AlignmentPreview _preview, _fullPreview;
    private VisualElement _fullGuide;
    private Toggle _enabled; private Slider _distance, _width, _x, _y;
    private Label _notice; private Button _configure;
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Set to Time.frameCount when the panel closes or the full-screen guide is dismissed; -1 until
    /// the first close.
    /// </summary>
    public int ClosedAtFrame { get; private set; } = -1;
    public ScreenAlignmentPanel(System.Func<LannoRexSettings> draft) => _draft = draft;

    /// <summary>
    /// The element named "menu-panel" is disabled while the panel is open, and the overlay goes
    /// under "hud-root", or under root when that name is not found. save and saveNotice are used
    /// only by the Save button.
    /// </summary>
    public void Bind(VisualElement root, VisualElement displayPage, System.Action save, System.Func<string> saveNotice)
    {
        _background = root.Q("menu-panel");
        _configure = new Button(Open) { name = "screen-alignment-configure", text = "CONFIGURE SCREEN ALIGNMENT" };
        _configure.AddToClassList("menu-button");
        // Inserting at index 0 makes the configure button the first child of the display page.
        displayPage.Insert(0, _configure);
        _overlay = new VisualElement { name = "screen-alignment-overlay" };
        _overlay.style.display = DisplayStyle.None;
        (root.Q("hud-root") ?? root).Add(_overlay);
        var window = new VisualElement(); window.AddToClassList("screen-alignment-window"); _window = window; _overlay.Add(window);
        var title = new Label("SCREEN ALIGNMENT"); title.AddToClassList("settings-group-title"); window.Add(title);
        var body = new VisualElement { name = "screen-alignment-body" }; window.Add(body);
        var visual = new VisualElement { name = "screen-alignment-visual" }; body.Add(visual);
        AddNote(visual, "PROJECTED IMAGE · FRONT VIEW");
        _preview = new AlignmentPreview(_draft, ShowDraft) { name = "screen-alignment-preview" };
        visual.Add(_preview);
        AddNote(visual, "Drag the gold cross to the point directly ahead of your ball, at ball height. The dotted line marks image center. Blue circles show −10°, 0° and +10° launch directions at 10° elevation; they are guides, not measured shots.");
        // Also repaints the full preview, disables the window so its controls ignore input behind
        // the guide, and moves focus to the guide's back button.
        var fullscreen = new Button(() => { _fullGuide.style.display = DisplayStyle.Flex; _fullGuide.BringToFront(); _fullPreview.MarkDirtyRepaint(); _window.SetEnabled(false); _fullGuide.Q<Button>("screen-alignment-guide-back").Focus(); })
            { name = "screen-alignment-fullscreen", text = "SHOW FULL-SCREEN GUIDE" };
        fullscreen.AddToClassList("menu-button");
        visual.Add(fullscreen);
        var controls = new ScrollView(ScrollViewMode.Vertical) { name = "screen-alignment-controls", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
        body.Add(controls);
        _enabled = new Toggle("USE ALIGNED LAUNCH VIEW") { name = "screen-alignment-enabled" }; controls.Add(_enabled);
        _enabled.RegisterValueChangedCallback(evt => { if (_draft() != null) _draft().screenAlignmentEnabled = evt.newValue; });
        // Shown in feet and stored in meters. For example, 10 ft × 0.3048 = 3.048 m, which is the
        // reset default.
        _distance = Slider(controls, "BALL TO SCREEN · FEET", "screen-alignment-distance", 4, 20, (s, v) => s.screenBallDistanceMeters = v * 0.3048);
        // 12 ft × 0.3048 = 3.6576 m, the width the reset button restores.
        _width = Slider(controls, "PROJECTED IMAGE WIDTH · FEET", "screen-alignment-width", 6, 24, (s, v) => s.screenImageWidthMeters = v * 0.3048);
        AddNote(controls, "Start with an estimated width (12 ft by default). Increase width to bring left/right guides closer together; decrease it to spread them apart. Height follows the game's image proportions.");
        // 50% becomes 0.5. The 5–95 range matches the 0.05–0.95 clamp used when dragging the
        // cross.
        _x = Slider(controls, "HITTING POSITION X · LEFT / RIGHT %", "screen-alignment-x", 5, 95, (s, v) => s.screenHittingX = v / 100.0);
        // The 0–40% range matches the 0–0.4 clamp that Move applies to drags.
        _y = Slider(controls, "HITTING POSITION Y · FROM BOTTOM %", "screen-alignment-y", 0, 40, (s, v) => s.screenHittingY = v / 100.0);
        AddNote(controls, "Slightly left of center? Start just below 50% X. Use X to shift all three guides together and width to change their spacing. Compare real left, center and right shots after saving.");

        AddNote(controls, "Applies to Auto and Tee launch views, then blends into the normal camera. Putting, replays and Block Blast keep their own views. Shot measurements, distances and stats stay unchanged.");
        // Writes the defaults in stored units (10 ft, 12 ft, 50% X, 4% Y, disabled), then calls
        // ShowDraft so the controls show them without firing their change callbacks.
        var reset = new Button(() => { var s = _draft(); if (s == null) return; s.screenAlignmentEnabled = false; s.screenBallDistanceMeters = 3.048; s.screenImageWidthMeters = 3.6576; s.screenHittingX = .5; s.screenHittingY = .04; ShowDraft(); }) { name = "screen-alignment-reset", text = "RESET ALIGNMENT" };
        reset.AddToClassList("menu-button"); controls.Add(reset);
        // Kept so the Save button can replace this text with the message from saveNotice.
        _notice = AddNote(window, "Save applies the launch view and remembers it on this PC. Back keeps edits in Settings until saved.");
        var actions = new VisualElement(); actions.AddToClassList("setting-actions"); window.Add(actions);
        // Save runs the callback first, then shows its notice, then calls ShowDraft so the
        // controls show the draft as it stands after saving.
        foreach (var button in new Button[] { new Button(Close) { name="screen-alignment-back", text="BACK TO SETTINGS" },
            new Button(() => { save(); _notice.text = saveNotice(); ShowDraft(); }) { name="screen-alignment-save", text="SAVE SETTINGS" } })
        { button.AddToClassList("menu-button"); button.AddToClassList("setting-action"); actions.Add(button); }

        _fullGuide = new VisualElement { name = "screen-alignment-full-guide" }; _fullGuide.style.display = DisplayStyle.None; _overlay.Add(_fullGuide);
        // fullBleed removes the 24px margin, so the image fills as much of the guide as the aspect
        // allows.
        _fullPreview = new AlignmentPreview(_draft, ShowDraft, true) { name = "screen-alignment-full-preview" };
        _fullGuide.Add(_fullPreview);
        var hint = new VisualElement { name = "screen-alignment-guide-header" }; _fullGuide.Add(hint);
        AddNote(hint, "Drag the gold cross directly ahead of your ball, at ball height. Blue circles: sample left / center / right shots. Gold circles at an edge are outside the image.");
        var back = new Button(Back) { name = "screen-alignment-guide-back", text = "BACK TO CONTROLS" }; back.AddToClassList("menu-button");
        hint.Add(back);
        // A cancel action first closes the full-screen guide, or otherwise closes the whole panel.
        // StopPropagation keeps the event from going further up the tree.
        _overlay.RegisterCallback<NavigationCancelEvent>(_ => { if (!IsOpen) return; Back(); _.StopPropagation(); });
    }

    /// <summary>
    /// Adds a label and a slider with an input field. A typed value that is NaN or infinite becomes
    /// min; any other value is clamped, stored through set, and written back without notification.
    /// For example, typing 30 into distance shows 20 and stores 6.096 m.
    /// </summary>
    private UnityEngine.UIElements.Slider Slider(VisualElement parent, string label, string name, float min, float max, System.Action<LannoRexSettings, float> set)
    {
        var title = new Label(label); title.AddToClassList("alignment-slider-label"); parent.Add(title);
        var slider = new Slider(min, max) { name = name, showInputField = true }; parent.Add(slider);
        // The null-conditional covers the stretch of Bind before the full preview exists.
        slider.RegisterValueChangedCallback(evt => { if (_draft() == null) return; float value = float.IsNaN(evt.newValue) || float.IsInfinity(evt.newValue) ? min : Mathf.Clamp(evt.newValue, min, max); set(_draft(), value); slider.SetValueWithoutNotify(value); _preview.MarkDirtyRepaint(); _fullPreview?.MarkDirtyRepaint(); });
        return slider;
    }

    /// <summary>
    /// Returns the label so a caller can change its text later, as the save notice does.
    /// </summary>
    private static Label AddNote(VisualElement parent, string text) { var note = new Label(text); note.AddToClassList("setting-note"); parent.Add(note); return note; }

    /// <summary>
    /// Does nothing without a draft. ShowDraft runs before the overlay becomes visible so that the
    /// controls already match the draft.
    /// </summary>
    public void Open()
    {
        if (_draft() == null) return;
        ShowDraft(); IsOpen = true; _overlay.style.display = DisplayStyle.Flex; _overlay.BringToFront(); _background?.SetEnabled(false); _enabled.Focus();
    }
    public void Close()
    {
        // A second call is a no-op. Hiding the guide and re-enabling the window means the next
        // Open starts on the controls view.
        if (!IsOpen) return; IsOpen = false; ClosedAtFrame = Time.frameCount; _overlay.style.display = DisplayStyle.None;
        _fullGuide.style.display = DisplayStyle.None; _window.SetEnabled(true); _background?.SetEnabled(true); _configure.Focus();
    }
    public void Back()
    {
        // The guide's display is set to Flex only by the fullscreen button, so this check tells
        // which view is current.
        if (_fullGuide.style.display == DisplayStyle.Flex)
        { _fullGuide.style.display = DisplayStyle.None; _window.SetEnabled(true); ClosedAtFrame = Time.frameCount; _window.Q<Button>("screen-alignment-fullscreen").Focus(); }
        else Close();
    }

    /// <summary>
    /// Converts stored meters and fractions back into slider units, for example 0.04 → 4%. Drags
    /// call this method through the preview's change callback, which keeps the X and Y sliders in
    /// step with the cross. The null check on _enabled covers calls made before Bind.
    /// </summary>
    public void ShowDraft()
    {
        var settings = _draft();
        if (settings == null || _enabled == null) return;
        _enabled.SetValueWithoutNotify(settings.screenAlignmentEnabled);
        _distance.SetValueWithoutNotify((float)(settings.screenBallDistanceMeters / 0.3048));
        _width.SetValueWithoutNotify((float)(settings.screenImageWidthMeters / 0.3048));
        _x.SetValueWithoutNotify((float)settings.screenHittingX * 100);
        _y.SetValueWithoutNotify((float)settings.screenHittingY * 100);
        _preview.MarkDirtyRepaint();
        _fullPreview?.MarkDirtyRepaint();
    }

    private sealed class AlignmentPreview : VisualElement
    {
        private readonly System.Func<LannoRexSettings> _draft; private readonly System.Action _changed;
        private readonly bool _fullBleed;
        /// <summary>
        /// Holds the id of the pointer that started a drag, so only that pointer moves the cross;
        /// -1 means no drag is in progress.
        /// </summary>
        private int _pointer = -1;
        public AlignmentPreview(System.Func<LannoRexSettings> draft, System.Action changed, bool fullBleed = false)
        {
            _draft = draft; _changed = changed; _fullBleed = fullBleed;
            generateVisualContent += Draw;
            // Only the primary button inside the image rectangle starts a drag. Capturing the
            // pointer keeps move events coming when it leaves the element.
            RegisterCallback<PointerDownEvent>(evt => { if (evt.button != 0 || !ImageRect().Contains(evt.localPosition)) return; _pointer = evt.pointerId; this.CapturePointer(evt.pointerId); Move(evt.localPosition); evt.StopPropagation(); });
            RegisterCallback<PointerMoveEvent>(evt => { if (_pointer == evt.pointerId) { Move(evt.localPosition); evt.StopPropagation(); } });
            RegisterCallback<PointerUpEvent>(evt => { if (_pointer == evt.pointerId) { this.ReleasePointer(evt.pointerId); _pointer = -1; evt.StopPropagation(); } });
            // Losing capture for any reason ends the drag.
            RegisterCallback<PointerCaptureOutEvent>(_ => _pointer = -1);
        }
        /// <summary>
        /// Uses Mathf.Max to keep the height at least 1, so the screen fallback never divides by
        /// zero.
        /// </summary>
        private float Aspect => Camera.main != null ? Camera.main.aspect : (float)Screen.width / Mathf.Max(1, Screen.height);
        private Rect ImageRect()
        {
            float outer = _fullBleed ? 0f : 24f;
            // Fits a rectangle of ratio Aspect inside the content area less the margin, then
            // centers it. For example, with 624×400 content and 16:9, the width is 600 and the
            // height 337.5, which fits under 376, so the rectangle sits at (12, 31.25).
            float width = Mathf.Max(1f, contentRect.width - outer), height = width / Aspect;
            // When the width-first height would overflow, the height is limited instead and the
            // width is recomputed from it.
            if (height > contentRect.height - outer) { height = Mathf.Max(1f, contentRect.height - outer); width = height * Aspect; }
            return new Rect((contentRect.width - width) / 2f, (contentRect.height - height) / 2f, width, height);
        }
        private void Move(Vector2 point)
        {
            var settings = _draft(); if (settings == null) return;
            // X is the fraction across from the left edge.
            Rect r = ImageRect(); settings.screenHittingX = Mathf.Clamp((point.x - r.x) / r.width, .05f, .95f);
            // UI y grows downward, so Y is flipped into a fraction measured from the bottom. A
            // point three quarters down gives 1 − 0.75 = 0.25.
            settings.screenHittingY = Mathf.Clamp(1f - (point.y - r.y) / r.height, 0f, .4f); _changed();
        }
        private void Draw(MeshGenerationContext context)
        {
            var settings = _draft(); if (settings == null) return;
            Rect r = ImageRect(); var p = context.painter2D;
            Color grid = new Color(.22f, .32f, .39f), gold = new Color(1f, .75f, .3f), cyan = new Color(.35f, .82f, 1f);
            // Maps normalized image coordinates, with (0,0) at the bottom-left, to element pixels.
            Vector2 P(Vector2 v) => new Vector2(r.x + v.x * r.width, r.yMax - v.y * r.height);
            void Line(Vector2 a, Vector2 b, Color color, float width = 1f) { p.strokeColor = color; p.lineWidth = width; p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke(); }
            // Draws five lines each way, at quarters of the image.
            for (int i = 0; i <= 4; i++) { Line(P(new Vector2(i/4f,0)), P(new Vector2(i/4f,1)), grid); Line(P(new Vector2(0,i/4f)), P(new Vector2(1,i/4f)), grid); }
            // Dashes 0.03 tall every 0.06 along the vertical center line.
            for (float y = 0; y < 1f; y += .06f) Line(P(new Vector2(.5f,y)), P(new Vector2(.5f,y+.03f)), Color.white);
            var hit = P(new Vector2((float)settings.screenHittingX, (float)settings.screenHittingY));
            foreach (float azimuth in new[] { -10f, 0f, 10f })
            {
                // The result is treated as a normalized image position for a launch at this
                // azimuth and 10° elevation.
                var raw = ScreenAlignment.ScreenPoint(settings, Aspect, azimuth, 10f);
                // A point beyond the image is clamped onto its edge and its circle is drawn gold
                // instead of cyan.
                bool outside = raw.x < 0 || raw.x > 1 || raw.y < 0 || raw.y > 1;
                var endpoint = P(new Vector2(Mathf.Clamp01(raw.x), Mathf.Clamp01(raw.y)));
                Line(hit, endpoint, cyan);
                p.strokeColor = outside ? gold : cyan; p.lineWidth = 3f; p.BeginPath(); p.Arc(endpoint, 7f, 0f, 360f); p.ClosePath(); p.Stroke();
            }
            // The cross is drawn last so it sits on top of the guide lines that start at it.
            Line(hit - Vector2.right * 11f, hit + Vector2.right * 11f, gold, 3f);
            Line(hit - Vector2.up * 11f, hit + Vector2.up * 11f, gold, 3f);
        }
    }
}
}

/*
 * Builds and runs the Mevo configuration dialog: tee and mat height fields, live tilt/roll
 * readings, a camera preview with digital zoom and brightness, and a draggable hitting-area guide.
 * Every control reads and writes the draft settings returned by the first constructor delegate.
 * Camera and link decisions use the saved settings instead. Bind builds the controls into one
 * panel in order, then BuildWindow splits them into a camera column and SETUP / VIEW & GUIDE pages
 * inside an overlay. The host must call Tick each frame; it refreshes readings, decodes camera
 * frames and re-lays the guide. Heights are stored in meters and shown as inches when units are
 * yards, otherwise centimeters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Connectors.Mevo;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal sealed class MevoSetupPanel
    {
        /// <summary>
        /// Preset tee heights in inches. A dropdown choice at index i + 1 maps to entry i, because
        /// index 0 is CUSTOM.
        /// </summary>
        static readonly double[] TeePresetInches = { 0, .25, .5, .75, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5 };
        /// <summary>
        /// Draft settings being edited. It may return null, and every handler then does nothing.
        /// </summary>
        readonly Func<LannoRexSettings> _draft;
        /// <summary>
        /// Last saved settings. Opening the camera depends on these, so it uses the stored Mevo
        /// address and link choice rather than unsaved edits.
        /// </summary>
        readonly Func<LannoRexSettings> _saved;
        VisualElement _panel, _preview, _box, _centerLine, _guideControls;
        Image _image;
        Label _tilt, _roll, _status, _placeholder, _teeUnit, _surfaceUnit, _previewAngles;
        FloatField _tee, _surface;
        DropdownField _teePreset;
        Slider _x, _y, _width, _height, _zoom, _brightness;
        Material _brightnessMaterial;
        RenderTexture _adjustedImage;
        Button _open;
        MevoCameraPreview _camera;
        Texture2D _texture;
        /// <summary>
        /// Where the scaled camera image sits, in the preview's local coordinates. Pointer hits and
        /// guide fractions are measured against it.
        /// </summary>
        Rect _imageRect;
        /// <summary>
        /// True only while a camera frame is decoded and shown. It gates dragging and the drawing
        /// of the guide and center line.
        /// </summary>
        bool _fresh;
        /// <summary>
        /// Unscaled time at which tilt and roll are next refreshed.
        /// </summary>
        float _nextReadings;
        VisualElement _dialog, _background, _setupPage, _viewPage;
        Button _configure, _setupTab, _viewTab;
        Label _notice;

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Value of Time.frameCount when the dialog last closed; -1 until it first closes.
        /// </summary>
        public int ClosedAtFrame { get; private set; } = -1;
        public VisualElement SetupPage => _setupPage;

        public MevoSetupPanel(Func<LannoRexSettings> draft, Func<LannoRexSettings> saved)
        {
            _draft = draft;
            _saved = saved;
        }

        /// <summary>
        /// Closes any open dialog and camera before rebuilding. It does nothing when the anchor
        /// element is not attached to a parent, since the configure button is inserted beside it.
        /// </summary>
        public void Bind(VisualElement root, VisualElement after, Action save)
        {
            CloseDialog();
            if (after?.parent == null)
                return;
            // Removes the overlay and button from an earlier Bind so repeated binding does not
            // stack duplicates.
            root.Q("mevo-config-overlay")?.RemoveFromHierarchy();
            root.Q("mevo-configure")?.RemoveFromHierarchy();
            _panel = new VisualElement { name = "mevo-setup" };
            var title = new Label("MEVO ALIGNMENT & SETUP");
            title.AddToClassList("settings-group-title");
            _panel.Add(title);
            // Row and Note append to _panel in call order. BuildWindow depends on that order when
            // it sorts elements onto pages.
            _tilt = Reading("TILT · FRONT / BACK", "mevo-tilt");
            _roll = Reading("ROLL · SIDE / SIDE", "mevo-roll");
            Note("Readings come from the monitor. Adjust its stand to change the angles. Target direction is aligned visually; a heading angle is not reported.");
            var choices = new List<string> { "CUSTOM" };
            // Builds labels such as "0.5 in / 1.27 cm". The zero entry gets a NO TEE prefix.
            foreach (double inches in TeePresetInches)
                choices.Add((inches == 0 ? "NO TEE · " : "") + inches.ToString("0.##", CultureInfo.InvariantCulture)
                    + " in / " + (inches * 2.54).ToString("0.###", CultureInfo.InvariantCulture) + " cm");
            _teePreset = new DropdownField(choices, 0) { name = "setting-mevo-tee-preset" };
            _teePreset.AddToClassList("setting-dropdown");
            _teePreset.style.flexGrow = 1;
            Row("TEE HEIGHT PRESET").Add(_teePreset);
            _tee = Number("DRIVER TEE ABOVE MAT", "setting-mevo-tee-height", out _teeUnit);
            _surface = Number("MAT ABOVE MONITOR BASE", "setting-mevo-surface-height", out _surfaceUnit);
            // Picking a preset writes inches when units are yards, otherwise centimeters. 1.5 in
            // becomes 3.81 in metric. Setting _tee.value fires _tee's callback, which re-selects
            // the matching preset.
            _teePreset.RegisterValueChangedCallback(evt =>
            {
                var settings = _draft();
                // Subtracting 1 skips CUSTOM, so choosing CUSTOM gives -1 and leaves the height
                // unchanged.
                int choice = _teePreset.choices.IndexOf(evt.newValue) - 1;
                if (settings == null || choice < 0 || choice >= TeePresetInches.Length) return;
                _tee.value = (float)(TeePresetInches[choice] * (settings.units == DistanceUnit.Yards ? 1 : 2.54));
            });
            _tee.RegisterValueChangedCallback(_ => RefreshTeePreset());
            Note("Use the exposed tee height above the mat, not its full packaged length. Choose a preset or type a custom height.");
            Note("Each player can set their own tee heights for the driver, woods and irons on PLAYERS. The Mevo is told the right one as they change clubs.");
            Note("Mat height is the difference between the hitting surface and the surface supporting the monitor. If both are level, enter 0. SAVE sends tee and mat heights separately; do not add them together.");
            _open = new Button(ToggleCamera) { name = "mevo-camera-open" };
            _open.text = "OPEN ALIGNMENT CAMERA";
            _open.AddToClassList("menu-button");
            _panel.Add(_open);
            _status = Note("Live camera over the Mevo’s Wi-Fi. Close FS Golf before opening. No camera images are recorded.");
            _status.name = "mevo-camera-status";
            _preview = new VisualElement { name = "mevo-camera-view" };
            _preview.style.height = 240;
            _preview.style.flexShrink = 0;
            _preview.style.backgroundColor = new Color(0.025f, 0.035f, 0.04f);
            _preview.style.overflow = Overflow.Hidden;
            _panel.Add(_preview);
            _image = new Image { name = "mevo-camera-image", scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            Fill(_image);
            _preview.Add(_image);
            _placeholder = new Label("Open the camera to see the hitting area.") { name = "mevo-camera-placeholder", pickingMode = PickingMode.Ignore };
            Fill(_placeholder);
            _placeholder.style.unityTextAlign = TextAnchor.MiddleCenter;
            _placeholder.style.whiteSpace = WhiteSpace.Normal;
            _preview.Add(_placeholder);
            _centerLine = new VisualElement { name = "mevo-image-center", pickingMode = PickingMode.Ignore };
            _centerLine.style.position = Position.Absolute;
            _centerLine.style.width = 2;
            _centerLine.style.backgroundColor = new Color(1, .78f, .25f);
            _preview.Add(_centerLine);
            _box = new VisualElement { name = "mevo-hitting-guide", pickingMode = PickingMode.Ignore };
            _box.style.position = Position.Absolute;
            _box.style.borderTopWidth = _box.style.borderLeftWidth = _box.style.borderBottomWidth = _box.style.borderRightWidth = 2;
            _box.style.borderTopColor = _box.style.borderLeftColor = _box.style.borderBottomColor = _box.style.borderRightColor = new Color(.2f, .95f, .8f);
            _box.style.backgroundColor = new Color(.15f, .8f, .65f, .12f);
            _preview.Add(_box);
            _previewAngles = new Label("TILT —    ROLL —") { name = "mevo-preview-angles", pickingMode = PickingMode.Ignore };
            _previewAngles.style.position = Position.Absolute;
            _previewAngles.style.top = 4;
            _previewAngles.style.left = 8;
            _previewAngles.style.backgroundColor = new Color(.025f, .035f, .04f, .85f);
            _preview.Add(_previewAngles);
            // Re-lays the image and guide whenever the preview is resized.
            _preview.RegisterCallback<GeometryChangedEvent>(_ => LayoutGuide());
            // Starts a drag only for the primary button, only while a live frame is shown, and
            // only inside the image rectangle. Capturing the pointer keeps move and up events
            // arriving here even outside the preview.
            _preview.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (!_fresh || evt.button != 0 || !_imageRect.Contains(evt.localPosition))
                    return;
                _dragPointer = evt.pointerId;
                _preview.CapturePointer(evt.pointerId);
                MoveGuide(evt.localPosition);
                evt.StopPropagation();
            });
            _preview.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // Ignores moves from other pointers or after capture was lost.
                if (_dragPointer != evt.pointerId || !_preview.HasPointerCapture(evt.pointerId)) return;
                MoveGuide(evt.localPosition);
                evt.StopPropagation();
            });
            _preview.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_dragPointer != evt.pointerId) return;
                _preview.ReleasePointer(evt.pointerId);
                _dragPointer = -1;
                evt.StopPropagation();
            });
            // Losing capture by any route ends the drag.
            _preview.RegisterCallback<PointerCaptureOutEvent>(_ => _dragPointer = -1);
            _zoom = PreviewSlider("CAMERA ZOOM · ×", "mevo-preview-zoom", 1, 3, (s, v) => s.mevoPreviewZoom = v);
            // The slider shows percent while the setting stores a factor: 150 becomes 1.5.
            _brightness = PreviewSlider("BRIGHTNESS · %", "mevo-preview-brightness", 25, 300, (s, v) => s.mevoPreviewBrightness = v / 100);
            var reset = new Button(() =>
            {
                var s = _draft();
                if (s == null) return;
                // Zoom 1 and brightness 1 mean the original fit-to-view image.
                s.mevoPreviewZoom = s.mevoPreviewBrightness = 1;
                RefreshPreviewFields();
            })
            { name = "mevo-preview-reset" };
            reset.text = "RESET CAMERA VIEW";
            reset.AddToClassList("menu-button");
            _panel.Add(reset);
            Note("Digital zoom magnifies the image center. Brightness 100% is the original image. SAVE remembers both on this PC. These display controls do not change camera exposure, radar alignment or shot readings.");
            Note("Gold line: image center, not a calibrated target line. Green box: your hitting-area guide. Drag it over the ball or use the X/Y sliders below. Dragging updates both sliders.");
            _guideControls = new VisualElement();
            _guideControls.style.flexDirection = FlexDirection.Row;
            _guideControls.style.flexWrap = Wrap.Wrap;
            _panel.Add(_guideControls);
            // Guide sliders show percent of the image and store fractions. Width and height range
            // from 5 to 80 percent.
            _x = GuideSlider("X · LEFT / RIGHT", "mevo-guide-x", 0, 100, (s, v) => s.mevoGuideX = v);
            _y = GuideSlider("Y · UP / DOWN", "mevo-guide-y", 0, 100, (s, v) => s.mevoGuideY = v);
            _width = GuideSlider("BOX WIDTH", "mevo-guide-width", 5, 80, (s, v) => s.mevoGuideWidth = v);
            _height = GuideSlider("BOX HEIGHT", "mevo-guide-height", 5, 80, (s, v) => s.mevoGuideHeight = v);
            var guideReset = new Button(() =>
            {
                var s = _draft();
                if (s == null) return;
                // Defaults: box centered horizontally at 70 percent down, 20 percent wide and 15
                // percent tall.
                s.mevoGuideX = .5;
                s.mevoGuideY = .7;
                s.mevoGuideWidth = .2;
                s.mevoGuideHeight = .15;
                RefreshGuideFields();
            });
            guideReset.text = "RESET VISUAL GUIDE";
            guideReset.name = "mevo-guide-reset";
            guideReset.AddToClassList("menu-button");
            _panel.Add(guideReset);
            Note("SAVE remembers this guide on this PC. Moving it does not move or enlarge the radar's detection area. Physically align the monitor with the ball and target.");
            BuildWindow(root, after, save);
            LayoutGuide();
        }

        /// <summary>
        /// Id of the pointer dragging the guide; -1 when no drag is active.
        /// </summary>
        int _dragPointer = -1;

        /// <summary>
        /// The Mevo controls live in a hidden overlay added to hud-root, or to root if that is
        /// absent. A configure button is inserted just after the anchor element to open it. The
        /// menu-panel element is disabled while the overlay is open.
        /// </summary>
        void BuildWindow(VisualElement root, VisualElement after, Action save)
        {
            _background = root.Q("menu-panel");
            _configure = new Button(OpenDialog) { name = "mevo-configure" };
            _configure.text = "CONFIGURE MEVO · CAMERA & SETUP";
            _configure.AddToClassList("menu-button");
            after.parent.Insert(after.parent.IndexOf(after) + 1, _configure);
            _dialog = new VisualElement { name = "mevo-config-overlay" };
            _dialog.style.display = DisplayStyle.None;
            (root.Q("hud-root") ?? root).Add(_dialog);
            _panel.AddToClassList("mevo-config-window");
            _dialog.Add(_panel);
            // Snapshot of the panel's children in creation order. The first is the title and stays
            // in place.
            var children = _panel.Children().ToList();
            var body = new VisualElement { name = "mevo-config-body" };
            var camera = new VisualElement { name = "mevo-config-camera" };
            var controls = new VisualElement { name = "mevo-config-controls" };
            var tabs = new VisualElement();
            tabs.AddToClassList("mevo-config-tabs");
            _setupTab = new Button(() => SelectPage(false)) { name = "mevo-tab-setup" };
            _setupTab.text = "SETUP";
            _viewTab = new Button(() => SelectPage(true)) { name = "mevo-tab-view" };
            _viewTab.text = "VIEW & GUIDE";
            foreach (var tab in new[] { _setupTab, _viewTab })
            {
                tab.AddToClassList("type-button");
                tabs.Add(tab);
            }
            controls.Add(tabs);
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "mevo-config-scroll", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            controls.Add(scroll);
            _setupPage = new VisualElement { name = "mevo-config-setup" };
            _viewPage = new VisualElement { name = "mevo-config-view" };
            scroll.Add(_setupPage);
            scroll.Add(_viewPage);
            bool afterBrightness = false;
            // Camera controls go to the camera column. All else before the zoom row goes to SETUP,
            // and the zoom row and everything after it go to VIEW & GUIDE.
            foreach (var element in children.Skip(1))
            {
                if (element != _open && element != _status && element != _preview)
                {
                    // _zoom.parent is the row created for the zoom slider by PreviewSlider.
                    if (element == _zoom.parent)
                        afterBrightness = true;
                    (afterBrightness ? _viewPage : _setupPage).Add(element);
                }
            }
            // Re-adding each direct Label child moves it to the end in order. The help notes end
            // up below the sliders and buttons on the view page, since rows, buttons and the guide
            // container are not Labels.
            foreach (var helpText in _viewPage.Children().OfType<Label>().ToList())
                _viewPage.Add(helpText);
            camera.Add(_preview);
            camera.Add(_open);
            camera.Add(_status);
            // In the dialog the preview stretches to fill the camera column instead of keeping the
            // fixed 240 px height set in Bind.
            _preview.style.height = StyleKeyword.Auto;
            _preview.style.flexGrow = 1;
            _preview.style.minHeight = 160;
            _preview.style.flexShrink = 1;
            body.Add(camera);
            body.Add(controls);
            _panel.Add(body);
            _notice = new Label("Save applies these settings. Back keeps your edits in Settings until you save or leave.") { name = "mevo-config-notice" };
            _notice.AddToClassList("setting-note");
            _panel.Add(_notice);
            var actions = new VisualElement();
            actions.AddToClassList("setting-actions");
            // Back copies the typed heights into the draft before closing, so edits survive
            // without saving.
            var back = new Button(() => { ReadFields(); CloseDialog(); }) { name = "mevo-config-back" };
            back.text = "BACK TO SETTINGS";
            var saveButton = new Button(save) { name = "mevo-config-save" };
            saveButton.text = "SAVE SETTINGS";
            foreach (var button in new[] { back, saveButton })
            {
                button.AddToClassList("menu-button");
                button.AddToClassList("setting-action");
                actions.Add(button);
            }
            saveButton.AddToClassList("menu-button--primary");
            _panel.Add(actions);
            // The cancel navigation event, such as Escape, acts like Back while the dialog is
            // open. Stopping propagation keeps it from also reaching outer menus.
            _dialog.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (!IsOpen) return;
                ReadFields();
                CloseDialog();
                evt.StopPropagation();
            });
            SelectPage(false);
        }

        void SelectPage(bool view)
        {
            _setupPage.style.display = view ? DisplayStyle.None : DisplayStyle.Flex;
            _viewPage.style.display = view ? DisplayStyle.Flex : DisplayStyle.None;
            _setupTab.EnableInClassList("type-button--selected", !view);
            _viewTab.EnableInClassList("type-button--selected", view);
            // Scrolls to the top so a newly shown page does not open at the previous page's
            // offset.
            _dialog.Q<ScrollView>("mevo-config-scroll").scrollOffset = Vector2.zero;
        }

        public void OpenDialog()
        {
            var settings = _draft();
            // Opens only when the draft selects the Mevo monitor and BuildWindow has run.
            if (settings == null || settings.directMonitor != DirectMonitor.Mevo || _dialog == null) return;
            IsOpen = true;
            _dialog.style.display = DisplayStyle.Flex;
            _dialog.BringToFront();
            _background?.SetEnabled(false);
            ShowDraft();
            SelectPage(false);
            SetNotice("Save applies these settings. Back keeps your edits in Settings until you save or leave.");
            _open.Focus();
            var saved = _saved();
            // Starts the camera automatically when the saved settings and the active link are both
            // Mevo and no preview is running yet.
            if (saved != null && saved.directMonitor == DirectMonitor.Mevo && DirectLink.Kind == DirectMonitor.Mevo && _camera == null)
                ToggleCamera();
        }

        public void CloseDialog()
        {
            // The camera is closed on every call, even when the dialog is already shut. Bind and
            // Tick rely on this to stop a preview.
            CloseCamera();
            if (!IsOpen) return;
            IsOpen = false;
            ClosedAtFrame = Time.frameCount;
            _dialog.style.display = DisplayStyle.None;
            _background?.SetEnabled(true);
            _configure?.Focus();
        }

        public void SetNotice(string message)
        {
            if (_notice != null) _notice.text = message;
        }

        /// <summary>
        /// Pushes draft values into the widgets without firing their change callbacks. When Mevo is
        /// not selected it also hides the configure button and closes the dialog.
        /// </summary>
        public void ShowDraft()
        {
            var s = _draft();
            if (_panel == null || s == null) return;
            bool enabled = s.directMonitor == DirectMonitor.Mevo;
            _configure.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None;
            if (!enabled) CloseDialog();
            bool imperial = s.units == DistanceUnit.Yards;
            // Factor from meters to display units: 39.37007874015748 inches or 100 centimeters per
            // meter. A 0.0381 m tee shows as 1.5 in or 3.81 cm.
            double oneMeter = imperial ? 39.37007874015748 : 100;
            _tee.SetValueWithoutNotify((float)Math.Round(s.mevoTeeHeightMeters * oneMeter, 3));
            _surface.SetValueWithoutNotify((float)Math.Round(s.mevoSurfaceHeightMeters * oneMeter, 2));
            _teeUnit.text = _surfaceUnit.text = imperial ? "IN" : "CM";
            RefreshTeePreset();
            RefreshGuideFields();
            RefreshPreviewFields();
        }

        /// <summary>
        /// Selects the preset whose height equals the tee field within 0.000005 m, or CUSTOM when
        /// none does. For example, 3.81 cm is 0.0381 m, which matches 1.5 in at index 6, so choice
        /// 7 is selected.
        /// </summary>
        void RefreshTeePreset()
        {
            var s = _draft();
            if (_teePreset == null || s == null) return;
            double meters = _tee.value * (s.units == DistanceUnit.Yards ? .0254 : .01);
            int choice = 0;
            for (int i = 0; i < TeePresetInches.Length; i++)
                if (Math.Abs(meters - TeePresetInches[i] * .0254) < .000005)
                {
                    choice = i + 1;
                    break;
                }
            _teePreset.SetValueWithoutNotify(_teePreset.choices[choice]);
        }

        /// <summary>
        /// Converts the displayed heights back to meters in the draft: 1.5 in × 0.0254 = 0.0381 m.
        /// It skips when the draft is not Mevo.
        /// </summary>
        public void ReadFields()
        {
            var s = _draft();
            if (s == null || _tee == null || s.directMonitor != DirectMonitor.Mevo) return;
            double scale = s.units == DistanceUnit.Yards ? .0254 : .01;
            s.mevoTeeHeightMeters = _tee.value * scale;
            s.mevoSurfaceHeightMeters = _surface.value * scale;
        }

        /// <summary>
        /// Called by the host each frame. When the panel is not visible it closes the dialog and
        /// camera, so a preview never runs unseen.
        /// </summary>
        public void Tick(bool visible)
        {
            if (!visible)
            {
                CloseDialog();
                return;
            }
            if (!IsOpen) return;
            if (_panel == null) return;
            // Throttles tilt and roll text to five updates per second of unscaled time, so it
            // still runs when time scale is zero.
            if (Time.unscaledTime >= _nextReadings)
            {
                _nextReadings = Time.unscaledTime + .2f;
                _tilt.text = Angle(DirectLink.TiltDegrees);
                _roll.text = Angle(DirectLink.RollDegrees);
                _previewAngles.text = "TILT " + _tilt.text + "    ROLL " + _roll.text;
            }
            if (_camera == null) return;
            // Stops the preview if the active link switches away from Mevo while it is open.
            if (DirectLink.Kind != DirectMonitor.Mevo) { CloseCamera(); return; }
            var data = _camera.TakeFrame();
            if (data != null)
            {
                // LoadImage resizes the texture to the decoded frame, so the 2×2 size is only a
                // starting value.
                if (_texture == null) _texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (_texture.LoadImage(data, false)) UpdatePreviewImage(); else _image.image = null;
            }
            // A fresh frame that failed to decode leaves the image empty. That case hides the
            // image and shows the placeholder and a status message telling the user to use FS
            // Golf.
            _fresh = _camera.HasFreshFrame && _image.image != null;
            _image.style.visibility = _fresh ? Visibility.Visible : Visibility.Hidden;
            _placeholder.style.display = _fresh ? DisplayStyle.None : DisplayStyle.Flex;
            _placeholder.text = "Waiting for a live camera image…\nNo alignment image available yet.";
            _status.text = _camera.HasFreshFrame && _image.image == null ? "Camera images could not be displayed. Close the preview and use FS Golf for alignment." : _camera.Status;
            LayoutGuide();
        }

        /// <summary>
        /// Frees the camera connection, the decoded texture, the brightness render target and its
        /// material. It also ends any guide drag and restores the closed-state texts. It is safe to
        /// call repeatedly because each resource is checked first.
        /// </summary>
        public void CloseCamera()
        {
            if (_camera != null)
            {
                _camera.Dispose();
                _camera = null;
                // Tells the direct link that alignment preview has ended. The status text notes
                // that shots pause while the camera is open.
                DirectLink.SetMevoAlignmentPreview(false);
            }
            if (_dragPointer >= 0) _preview?.ReleasePointer(_dragPointer);
            _dragPointer = -1;
            _fresh = false;
            if (_image != null) _image.image = null;
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            ReleaseAdjustedImage();
            if (_brightnessMaterial != null) UnityEngine.Object.Destroy(_brightnessMaterial);
            _brightnessMaterial = null;
            if (_open != null) _open.text = "OPEN ALIGNMENT CAMERA";
            if (_status != null) _status.text = "Camera closed. Open it to align the monitor; shots are paused while the camera is open.";
            if (_placeholder != null)
            {
                _placeholder.text = "Open the camera to see the hitting area.";
                _placeholder.style.display = DisplayStyle.Flex;
            }
            LayoutGuide();
        }

        /// <summary>
        /// Either closes the running preview or opens one at the saved Mevo host on port 8080. A
        /// malformed saved address raises ArgumentException or UriFormatException, which is
        /// reported in the status line.
        /// </summary>
        void ToggleCamera()
        {
            if (_camera != null)
            {
                CloseCamera();
                _status.text = "Camera closed. Tracking mode is restored before play resumes.";
                return;
            }
            var s = _saved();
            if (s == null || s.directMonitor != DirectMonitor.Mevo || DirectLink.Kind != DirectMonitor.Mevo)
            {
                _status.text = "Select DIRECT LINK: MEVO before opening its camera.";
                return;
            }
            var options = MevoSessionOptions.FromSettings(s);
            try
            {
                _camera = new MevoCameraPreview(options.Host, 8080);
                DirectLink.SetMevoAlignmentPreview(true);
                _open.text = "CLOSE CAMERA & RETURN TO TRACKING";
            }
            catch (ArgumentException) { _status.text = "The saved Mevo address is invalid. Correct it before opening the camera."; }
            catch (UriFormatException) { _status.text = "The saved Mevo address is invalid. Correct it before opening the camera."; }
        }

        /// <summary>
        /// Turns a pointer position into the box center as a fraction of the image rectangle.
        /// Positions outside the image are clamped by RefreshGuideFields.
        /// </summary>
        void MoveGuide(Vector2 position)
        {
            if (!_fresh || _imageRect.width <= 0 || _imageRect.height <= 0) return;
            var settings = _draft();
            if (settings == null) return;
            settings.mevoGuideX = (position.x - _imageRect.x) / _imageRect.width;
            settings.mevoGuideY = (position.y - _imageRect.y) / _imageRect.height;
            RefreshGuideFields();
        }

        /// <summary>
        /// Clamps the center so the box stays inside the image. With width 0.2, X is limited to
        /// [0.1, 0.9], so a drag past the right edge gives 0.9. It then mirrors the values onto the
        /// sliders as percent.
        /// </summary>
        void RefreshGuideFields()
        {
            var s = _draft();
            if (s == null) return;
            s.mevoGuideX = Math.Max(s.mevoGuideWidth / 2, Math.Min(1 - s.mevoGuideWidth / 2, s.mevoGuideX));
            s.mevoGuideY = Math.Max(s.mevoGuideHeight / 2, Math.Min(1 - s.mevoGuideHeight / 2, s.mevoGuideY));
            _x?.SetValueWithoutNotify((float)s.mevoGuideX * 100);
            _y?.SetValueWithoutNotify((float)s.mevoGuideY * 100);
            _width?.SetValueWithoutNotify((float)s.mevoGuideWidth * 100);
            _height?.SetValueWithoutNotify((float)s.mevoGuideHeight * 100);
            LayoutGuide();
        }

        /// <summary>
        /// Fits the texture inside the preview, multiplies by zoom and centers it. With a 400×240
        /// preview, a 640×480 frame and zoom 2, the scale is min(0.625, 0.5) × 2 = 1. The rectangle
        /// becomes 640×480 at (-120, -120), and overflow hidden crops it to the magnified center. A
        /// guide at X 0.5 and width 0.2 then starts at -120 + 0.4 × 640 = 136.
        /// </summary>
        void LayoutGuide()
        {
            if (_box == null || _centerLine == null) return;
            // The guide and center line are hidden until a live frame is shown. The rectangle is
            // also not recomputed then, so drags use the last laid-out frame.
            bool ready = _fresh && _texture != null;
            _box.style.display = _centerLine.style.display = ready ? DisplayStyle.Flex : DisplayStyle.None;
            if (!ready) return;
            float availableWidth = _preview.contentRect.width, availableHeight = _preview.contentRect.height;
            var settings = _draft();
            if (settings == null) return;
            float scale = Mathf.Min(availableWidth / _texture.width, availableHeight / _texture.height) * (float)settings.mevoPreviewZoom;
            _imageRect = new Rect((availableWidth - _texture.width * scale) / 2, (availableHeight - _texture.height * scale) / 2, _texture.width * scale, _texture.height * scale);
            _image.style.left = _imageRect.x;
            _image.style.top = _imageRect.y;
            _image.style.right = _image.style.bottom = StyleKeyword.Auto;
            _image.style.width = _imageRect.width;
            _image.style.height = _imageRect.height;
            _box.style.left = _imageRect.x + (float)(settings.mevoGuideX - settings.mevoGuideWidth / 2) * _imageRect.width;
            _box.style.top = _imageRect.y + (float)(settings.mevoGuideY - settings.mevoGuideHeight / 2) * _imageRect.height;
            _box.style.width = (float)settings.mevoGuideWidth * _imageRect.width;
            _box.style.height = (float)settings.mevoGuideHeight * _imageRect.height;
            // The line is 2 px wide, so shifting left by 1 centers it on the image's midline.
            _centerLine.style.left = _imageRect.center.x - 1;
            _centerLine.style.top = _imageRect.y;
            _centerLine.style.height = _imageRect.height;
        }

        Slider PreviewSlider(string caption, string name, float min, float max, Action<LannoRexSettings, double> apply)
        {
            var slider = new Slider(min, max) { name = name, showInputField = true };
            slider.style.flexGrow = 1;
            slider.style.minWidth = 140;
            Row(caption).Add(slider);
            slider.RegisterValueChangedCallback(evt =>
            {
                var settings = _draft();
                if (settings == null) return;
                // Typed NaN becomes the minimum. Other values are clamped to the slider range
                // before the setter runs.
                apply(settings, Mathf.Clamp(float.IsNaN(evt.newValue) ? min : evt.newValue, min, max));
                RefreshPreviewFields();
            });
            return slider;
        }

        void RefreshPreviewFields()
        {
            var settings = _draft();
            if (settings == null) return;
            _zoom?.SetValueWithoutNotify((float)settings.mevoPreviewZoom);
            _brightness?.SetValueWithoutNotify((float)settings.mevoPreviewBrightness * 100);
            // Rebuilds the shown image so a brightness change applies to the current frame without
            // waiting for the next one.
            if (_texture != null) UpdatePreviewImage();
            LayoutGuide();
        }

        /// <summary>
        /// At brightness 1 the decoded texture is shown directly. Otherwise the texture is blitted
        /// through the LannoRex/MevoPreview shader with its _Brightness value. If the shader is
        /// missing or unsupported, the unadjusted texture is shown instead.
        /// </summary>
        void UpdatePreviewImage()
        {
            float brightness = (float)(_draft()?.mevoPreviewBrightness ?? 1);
            if (Mathf.Approximately(brightness, 1))
            {
                _image.image = _texture;
                return;
            }
            if (_brightnessMaterial == null)
            {
                var shader = Resources.Load<Shader>("LannoRex/MevoPreview");
                if (shader == null || !shader.isSupported)
                {
                    _image.image = _texture;
                    return;
                }
                _brightnessMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            // The render target is recreated only when the frame size changes, so a steady stream
            // reuses one target.
            if (_adjustedImage == null || _adjustedImage.width != _texture.width || _adjustedImage.height != _texture.height)
            {
                ReleaseAdjustedImage();
                _adjustedImage = new RenderTexture(_texture.width, _texture.height, 0, RenderTextureFormat.ARGB32)
                { name = "Mevo adjusted preview", hideFlags = HideFlags.HideAndDontSave };
                _adjustedImage.Create();
            }
            _brightnessMaterial.SetFloat("_Brightness", brightness);
            // Blit changes the active render texture. The previous one is restored even if the
            // blit throws.
            var previous = RenderTexture.active;
            try { Graphics.Blit(_texture, _adjustedImage, _brightnessMaterial); }
            finally { RenderTexture.active = previous; }
            _image.image = _adjustedImage;
        }

        void ReleaseAdjustedImage()
        {
            // The GPU surface is released before the object is destroyed.
            if (_adjustedImage == null) return;
            _adjustedImage.Release();
            UnityEngine.Object.Destroy(_adjustedImage);
            _adjustedImage = null;
        }

        Label Reading(string caption, string name)
        {
            var row = Row(caption);
            var value = new Label("NOT AVAILABLE") { name = name };
            value.AddToClassList("setting-unit");
            value.style.flexGrow = 1;
            row.Add(value);
            return value;
        }

        /// <summary>
        /// The unit label starts as IN; ShowDraft sets it to IN or CM from the draft's units.
        /// </summary>
        FloatField Number(string caption, string name, out Label unit)
        {
            var row = Row(caption);
            row.AddToClassList("setting-row--number");
            var field = new FloatField { name = name };
            field.AddToClassList("setting-field");
            row.Add(field);
            unit = new Label("IN");
            unit.AddToClassList("setting-unit");
            row.Add(unit);
            return field;
        }

        /// <summary>
        /// Unlike Row, this adds the row to _guideControls, so _guideControls must exist before any
        /// guide slider is made. A typed NaN becomes the range midpoint before the value is divided
        /// by 100.
        /// </summary>
        Slider GuideSlider(string caption, string name, float min, float max, Action<LannoRexSettings, double> apply)
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            row.style.width = Length.Percent(100);
            row.style.paddingRight = 12;
            var label = new Label(caption);
            label.style.width = 130;
            label.style.flexShrink = 0;
            row.Add(label);
            _guideControls.Add(row);
            var slider = new Slider(min, max) { name = name, showInputField = true };
            slider.style.flexGrow = 1;
            slider.style.minWidth = 140;
            row.Add(slider);
            slider.RegisterValueChangedCallback(evt =>
            {
                var settings = _draft();
                if (settings == null) return;
                apply(settings, Mathf.Clamp(float.IsNaN(evt.newValue) ? (min + max) / 2 : evt.newValue, min, max) / 100.0);
                RefreshGuideFields();
            });
            return slider;
        }

        /// <summary>
        /// Adds a captioned row to the end of _panel and returns it for the caller to add a
        /// control.
        /// </summary>
        VisualElement Row(string caption)
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            var label = new Label(caption);
            label.AddToClassList("setting-label");
            row.Add(label);
            _panel.Add(row);
            return row;
        }

        Label Note(string text)
        {
            var note = new Label(text);
            note.AddToClassList("setting-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.marginBottom = 10;
            _panel.Add(note);
            return note;
        }

        /// <summary>
        /// Non-finite readings show NOT AVAILABLE. Others show one decimal with a period separator:
        /// 2.345 becomes "2.3°".
        /// </summary>
        static string Angle(double angle) => double.IsNaN(angle) || double.IsInfinity(angle) ? "NOT AVAILABLE" : angle.ToString("F1", CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// Pins the element to all four edges of its parent so it covers the preview.
        /// </summary>
        static void Fill(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.top = element.style.bottom = element.style.left = element.style.right = 0;
        }
    }
}

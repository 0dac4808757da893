/*
 * Runs the HUD's manual shot drawer. On enable it looks up the named controls in the UIDocument
 * tree, wires the button clicks, pairs each slider with its number field, and hooks focus and key
 * handlers on the panel; Start then picks the first shot type. Every type change or value edit
 * calls UpdatePreview, which builds the same request that Hit fires, prepares it through the play
 * area and simulates it to show carry and total or the roll. Speed is held in MPH or km/h to match
 * the settings and is only turned into metres per second when the request is built. Focus inside
 * the panel is reported to GameInput through TextEntryActive, so typing in a field does not also
 * drive gameplay keys.
 */
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Drives the HUD's Manual shot drawer: the type pill group, speed /
    /// direction / launch rows, the predicted-shot line, and PLAY or Enter.
    /// Class names stay free of the UI Toolkit word "disabled"; an absent
    /// row is a Toolkit "not rendered" style, not a second control disable.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ManualShotPanel : MonoBehaviour
    {
        /// <summary>
        /// SelectType turns this class on for the button whose index equals the chosen type and off
        /// for the rest, so at most one button carries it.
        /// </summary>
        const string SelectedClass = "type-button--selected";

        [SerializeField] ShotController controller;
        [Tooltip("Show the panel when the scene starts.")]
        [SerializeField] bool openAtStart;

        VisualElement _panel;
        Button _toggle;
        Button _hit;
        /// <summary>
        /// Indexed by (int)ManualShotType, both when buttons are stored in OnEnable and when
        /// SelectType marks the selection, so slot order follows the enum and not the document
        /// layout.
        /// </summary>
        readonly Button[] _typeButtons = new Button[4];
        Slider _speedSlider;
        FloatField _speedField;
        Label _speedUnit;
        Slider _directionSlider;
        FloatField _directionField;
        Label _directionUnit;
        VisualElement _launchRow;
        Slider _launchSlider;
        FloatField _launchField;
        Label _preview;

        ManualShotType _type;
        /// <summary>
        /// Set only after OnEnable has found the required controls and subscribed. Start, Update,
        /// OnDisable and UpdatePreview do nothing while it is false, so a document without the
        /// panel leaves nothing half-wired.
        /// </summary>
        bool _bound;
        bool _open;
        /// <summary>
        /// While focus is inside the panel, Update leaves Enter to OnKeyDown so a focused field
        /// does not handle the same key twice.
        /// </summary>
        bool _panelHasFocus;
        /// <summary>
        /// Starts ten seconds in the past, so the first Hit always clears the 0.3 s guard.
        /// </summary>
        float _lastHitTime = -10f;

        public bool IsOpen => _panel != null && _open;

        LannoRexApp App => controller != null ? controller.App : null;
        /// <summary>
        /// Falls back to yards, and so to an MPH display, when there is no app or no settings.
        /// </summary>
        DistanceUnit Units => App != null && App.Settings != null ? App.Settings.units : DistanceUnit.Yards;

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;
            _panel = root.Q<VisualElement>("manual-panel");
            _toggle = root.Q<Button>("manual-toggle");
            _hit = root.Q<Button>("manual-hit");
            _typeButtons[(int)ManualShotType.Putt] = root.Q<Button>("type-putt");
            _typeButtons[(int)ManualShotType.Chip] = root.Q<Button>("type-chip");
            _typeButtons[(int)ManualShotType.Pitch] = root.Q<Button>("type-pitch");
            _typeButtons[(int)ManualShotType.Flop] = root.Q<Button>("type-flop");
            _speedSlider = root.Q<Slider>("speed-slider");
            _speedField = root.Q<FloatField>("speed-field");
            _speedUnit = root.Q<Label>("speed-unit");
            _directionSlider = root.Q<Slider>("direction-slider");
            _directionField = root.Q<FloatField>("direction-field");
            _directionUnit = root.Q<Label>("direction-unit");
            _launchRow = root.Q<VisualElement>("launch-row");
            _launchSlider = root.Q<Slider>("launch-slider");
            _launchField = root.Q<FloatField>("launch-field");
            _preview = root.Q<Label>("manual-preview");
            // Only the panel, the PLAY button and the speed slider and field are required; the
            // other controls are null-checked wherever they are used.
            if (_panel == null || _hit == null || _speedSlider == null || _speedField == null)
            {
                Debug.LogError("[LannoRex:UI] ManualShotPanel: the HUD document has no manual shot panel.", this);
                return;
            }

            if (_toggle != null) _toggle.clicked += Toggle;
            _hit.clicked += Hit;
            for (int i = 0; i < _typeButtons.Length; i++)
            {
                // Copied into a local on each pass so every lambda captures its own type. A lambda
                // that captured the shared loop variable i would see 4 by the time it ran.
                var type = (ManualShotType)i;
                if (_typeButtons[i] != null) _typeButtons[i].clicked += () => SelectType(type);
            }
            Link(_speedSlider, _speedField);
            Link(_directionSlider, _directionField);
            Link(_launchSlider, _launchField);
            _panel.RegisterCallback<FocusInEvent>(OnFocusIn);
            _panel.RegisterCallback<FocusOutEvent>(OnFocusOut);
            _panel.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            // Subscribes only if the app exists at enable time; OnDisable unsubscribes under the
            // same check.
            if (App != null) App.SettingsChanged += HandleSettingsChanged;
            _bound = true;
            SetOpen(openAtStart);
        }

        void HandleSettingsChanged()
        {
            if (_speedUnit != null)
                _speedUnit.text = Units == DistanceUnit.Yards ? "MPH" : "KM/H";
            // SelectType also resets speed and launch to the type defaults, so changing the unit
            // discards any values the player has edited.
            SelectType(_type); // refit the speed range to the new unit
        }

        void OnDisable()
        {
            // Cleared before the _bound check, so disabling the panel while a field has focus
            // still releases the gameplay keys.
            GameInput.TextEntryActive = false;
            if (!_bound) return;
            if (App != null) App.SettingsChanged -= HandleSettingsChanged;
            if (_toggle != null) _toggle.clicked -= Toggle;
            _hit.clicked -= Hit;
            _panel.UnregisterCallback<FocusInEvent>(OnFocusIn);
            _panel.UnregisterCallback<FocusOutEvent>(OnFocusOut);
            _panel.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _bound = false;
        }

        void Start()
        {
            if (!_bound) return;
            // The speed suffix follows the Settings unit preference.
            if (_speedUnit != null)
                _speedUnit.text = Units == DistanceUnit.Yards ? "MPH" : "KM/H";
            // The driving range defaults to a knocked-down wedge — the shot
            // a range session is for — everywhere else to a putt.
            SelectType(controller != null && controller.PlayArea is DrivingRange
                ? ManualShotType.Pitch
                : ManualShotType.Putt);
        }

        void Update()
        {
            if (!_bound) return;
            // While GameInput reports gameplay keys blocked, neither the ManualShot toggle nor
            // Confirm is read.
            if (GameInput.GameplayKeysBlocked) return;
            if (GameControls.Pressed(GameAction.ManualShot))
            {
                Toggle();
                return;
            }
            // The panel's own focus object (text field, slider) handles its
            // keys through the trickle-down KeyDown handler below.
            if (IsOpen && !_panelHasFocus && GameControls.PressedHere(GameAction.Confirm))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                Hit();
            }
        }

        public void Toggle()
        {
            SetOpen(!IsOpen);
        }

        public void SetOpen(bool open)
        {
            if (_panel == null) return;
            // Kept apart from the style so IsOpen reports the requested state without reading back
            // the layout.
            _open = open;
            _panel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            // Opening also opens the HUD details area when a HudLayout sits on the same
            // GameObject; closing leaves that area as it is.
            if (open) GetComponent<HudLayout>()?.SetDetailsOpen(true);
            if (open)
            {
                // Drawer content can grow after first layout (units, chosen
                // type, preview). Retry for a few frames so the close button
                // remains visible on constrained window heights.
                _panel.schedule.Execute(() => ScrollIntoDrawer(3));
            }
            if (!open)
            {
                // Blurs only an element inside the panel, so focus elsewhere in the HUD is left
                // alone when the drawer closes.
                if (_panel.focusController?.focusedElement is VisualElement focused && _panel.Contains(focused))
                    focused.Blur();
                _panelHasFocus = false;
                GameInput.TextEntryActive = false;
            }
            else
            {
                // Recomputed on opening so the preview reflects any setup changes made while the
                // drawer was closed.
                UpdatePreview();
            }
        }

        public void SelectType(ManualShotType type)
        {
            _type = type;
            for (int i = 0; i < _typeButtons.Length; i++)
            {
                if (_typeButtons[i] != null)
                    _typeButtons[i].EnableInClassList(SelectedClass, i == (int)type);
            }
            bool putt = type == ManualShotType.Putt;
            if (_launchRow != null) _launchRow.style.display = putt ? DisplayStyle.None : DisplayStyle.Flex;

            // For example, in km/h a putt's range becomes 1.61 to 32.19 (20 × 1.609344), and its 6
            // MPH default shows as 9.66.
            float unit = Units == DistanceUnit.Yards ? 1f : 1.609344f; // MPH <-> kph
            // Putts top out at 20 MPH and every other type at 70 MPH, both scaled into the display
            // unit.
            SetRange(_speedSlider, 1f * unit, (putt ? 20f : 70f) * unit);
            SetValue(_speedSlider, _speedField, DefaultSpeedMph(type) * unit);
            // Putts keep the last launch value, because the row is hidden and BuildRequest sends
            // no launch angle for them.
            if (!putt) SetValue(_launchSlider, _launchField, (float)ManualShotSource.DefaultLaunchAngleDeg(type));
            UpdatePreview();
        }

        static float DefaultSpeedMph(ManualShotType type)
        {
            switch (type)
            {
                case ManualShotType.Chip: return 25f;
                case ManualShotType.Pitch: return 46f;
                case ManualShotType.Flop: return 38f;
                // The default branch covers Putt and any other value.
                default: return 6f; // putt
            }
        }

        public void Hit()
        {
            var app = App;
            if (app == null || app.ManualSource == null) return;
            // Refuses a shot while the ball is moving, unless a replay is running or the
            // controller takes shots during play.
            if (controller.IsBallMoving && !controller.IsReplaying && !controller.AcceptsShotsWhilePlaying) return;
            // Enter from focus and Confirm in GameInput fire the same frame;
            // one shot per action.
            if (Time.unscaledTime - _lastHitTime < 0.3f) return;
            // Uses unscaled time so the 0.3 s guard still holds when the time scale is slowed or
            // paused.
            _lastHitTime = Time.unscaledTime;
            // Built by the same BuildRequest that UpdatePreview simulates, so the fired shot
            // matches the prediction on screen.
            app.ManualSource.Fire(BuildRequest());
        }

        void ScrollIntoDrawer(int tries)
        {
            // Stops once the drawer has closed, since scheduled retries can still arrive after
            // SetOpen(false).
            if (!_open) return;
            var scroll = _panel.GetFirstAncestorOfType<ScrollView>();
            if (scroll == null) return;
            var content = scroll.contentContainer;
            float viewportHeight = scroll.contentViewport.layout.height;
            float drawerHeight = _panel.layout.height;
            // A zero height means layout has not resolved yet. The call reschedules itself with
            // one try fewer, so SetOpen's value of 3 allows at most four attempts.
            if (viewportHeight <= 0f || drawerHeight <= 0f)
            {
                if (tries > 0) _panel.schedule.Execute(() => ScrollIntoDrawer(tries - 1));
                return;
            }

            // ScrollTo runs first; the offset is then overwritten with the target computed below.
            scroll.ScrollTo(_panel);
            // The drawer's top, in the coordinate space of the scroll content.
            float drawerY = _panel.ChangeCoordinatesTo(content, Vector2.zero).y;
            float maxScroll = Mathf.Max(0f, content.layout.height - viewportHeight);
            // Caps the target at the furthest possible scroll. For example, with 900 of content in
            // a 600 viewport the maximum is 300, so a drawer at 400 gets a target of 300.
            float target = Mathf.Min(drawerY, maxScroll);

            // A drawer taller than the viewport should reveal its local
            // header first; prefer the next visible section on overflow.
            if (drawerY > maxScroll)
            {
                // Finds the first visible section that straddles maxScroll. If that section's top
                // plus one viewport still reaches the drawer's bottom, the view scrolls to the
                // section's top; otherwise it keeps the capped target. For example, a section at
                // 250–350 with a 600 viewport and a drawer at 400 that is 150 tall gives 850 ≥
                // 550, so the target becomes 250.
                foreach (var child in content.Children())
                {
                    var rect = child.layout;
                    if (child.resolvedStyle.display == DisplayStyle.None) continue;
                    if (rect.yMax <= maxScroll || rect.yMin >= maxScroll) continue;
                    if (rect.yMin + viewportHeight < drawerY + drawerHeight) break;
                    target = rect.yMin;
                    break;
                }
            }

            scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, target);
        }

        ManualShotRequest BuildRequest()
        {
            float shown = _speedField.value;
            // In yards mode the field holds MPH; otherwise it holds km/h and is divided by 3.6, so
            // 36 km/h becomes 10 m/s.
            double mps = Units == DistanceUnit.Yards
                ? UnitConversion.MphToMps(shown)
                : shown / 3.6;
            return new ManualShotRequest
            {
                Type = _type,
                SpeedMps = mps,
                DirectionDeg = _directionField != null ? _directionField.value : 0f,
                LaunchAngleDeg = _type == ManualShotType.Putt || _launchField == null ? (double?)null : _launchField.value
            };
        }

        void UpdatePreview()
        {
            // Skipped until OnEnable has bound the controls.
            if (_preview == null || !_bound) return;
            if (_directionUnit != null && _directionField != null)
            {
                float d = _directionField.value;
                // Values within ±0.05° read as straight; positive values are right and negative
                // values are left, so 0.03 shows a bare "°".
                _directionUnit.text = d > 0.05f ? "° R" : d < -0.05f ? "° L" : "°";
            }
            var app = App;
            if (app == null || app.Settings == null || controller.PlayArea == null)
            {
                _preview.text = string.Empty;
                return;
            }
            var shot = controller.PlayArea.PrepareShot(ManualShotSource.BuildShot(BuildRequest()));
            if (shot == null)
            {
                _preview.text = "THAT IS TOO FAST FOR A PUTT.";
                return;
            }
            // The preview runs a full simulation on every value change using the live setup,
            // ground and obstacles, and the spin the shot is flown with for the club in hand, so
            // it matches what a real shot would do.
            shot = ShotEstimates.WithSpin(shot, controller.ClubInHand, out _);
            // A new simulator is built for each preview and fed the live setup, environment,
            // ground and obstacles.
            var simulator = new LannoRex.Physics.BallSimulator(null, app.Surfaces);
            var result = simulator.Simulate(
                shot,
                controller.PlayArea.GetShotSetup(),
                app.Environment,
                controller.PlayArea.Ground,
                controller.PlayArea.Obstacles);
            var unit = Units;
            // Putts report the roll, in feet in yards mode and metres otherwise, plus the surface
            // where the ball stops; other shots report carry and total.
            if (shot.Kind == ShotKind.Putt)
            {
                string rolls = unit == DistanceUnit.Yards
                    ? UnitConversion.MetersToFeet(result.TotalDistance).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " FT"
                    : result.TotalDistance.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " M";
                _preview.text = "ROLLS " + rolls + "   ·   " + HudText.Surface(result.RestSurface);
            }
            else
            {
                _preview.text = "CARRY " + UnitFormat.Distance(result.CarryDistance, unit, 1)
                              + "   ·   TOTAL " + UnitFormat.Distance(result.TotalDistance, unit, 1);
            }
        }

        // --- field <-> control plumbing --------------------------------------

        void Link(Slider slider, FloatField field)
        {
            if (slider == null || field == null) return;
            // Both controls show one decimal.
            field.formatString = "0.0";
            slider.RegisterValueChangedCallback(change =>
            {
                // Rounded to one decimal for display. SetValueWithoutNotify keeps the field's own
                // callback from firing back into the slider and looping.
                field.SetValueWithoutNotify(Mathf.Round(change.newValue * 10f) / 10f);
                UpdatePreview();
            });
            field.RegisterValueChangedCallback(change =>
            {
                // Typed values are clamped to the slider's range and written back to the field
                // only when clamping changed them. For example, 25 typed for a putt becomes 20.
                float clamped = Mathf.Clamp(change.newValue, slider.lowValue, slider.highValue);
                slider.SetValueWithoutNotify(clamped);
                if (!Mathf.Approximately(clamped, change.newValue)) field.SetValueWithoutNotify(clamped);
                UpdatePreview();
            });
        }

        static void SetRange(Slider slider, float low, float high)
        {
            if (slider == null) return;
            slider.lowValue = low;
            slider.highValue = high;
        }

        static void SetValue(Slider slider, FloatField field, float value)
        {
            if (slider != null)
            {
                // Clamped to the slider's current range first, so the field also shows the clamped
                // value, rounded to one decimal.
                value = Mathf.Clamp(value, slider.lowValue, slider.highValue);
                slider.SetValueWithoutNotify(value);
            }
            if (field != null) field.SetValueWithoutNotify(Mathf.Round(value * 10f) / 10f);
        }

        void OnFocusIn(FocusInEvent evt)
        {
            _panelHasFocus = true;
            // Counts as text entry only for non-button text elements, FloatFields and their
            // children, so focusing a type button or the PLAY button leaves gameplay keys active.
            GameInput.TextEntryActive = (evt.target is TextElement && !(evt.target is Button))
                                        || evt.target is FloatField
                                        || ((evt.target as VisualElement)?.GetFirstAncestorOfType<FloatField>() != null);
        }

        void OnFocusOut(FocusOutEvent evt)
        {
            _panelHasFocus = false;
            GameInput.TextEntryActive = false;
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            // Registered on the trickle-down phase, so Enter is caught on the panel before the
            // focused child sees it; StopPropagation then keeps it from going further. Hit's 0.3 s
            // guard absorbs a Confirm read in the same frame.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                Hit();
                evt.StopPropagation();
            }
        }
    }
}

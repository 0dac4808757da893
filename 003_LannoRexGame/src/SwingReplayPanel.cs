/*
 * Plays back the swing camera rig's latest clip in two forms. A small corner copy starts on its
 * own when the rig reports a clip ready. A full-size one opens on the swing video control and
 * shows the rig's last clip. Each Update either runs the big one (input, playback, layout,
 * picture) or checks for that control, and otherwise advances the corner copy. Both share one
 * clip, one position in clip seconds and one layout cache, and their elements are built lazily
 * under the HUD's "hud-root" element. The static flags, together with GameInput's flags, tell
 * other code when the pop-up is up and on which frame it closed.
 */
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The replay of the shot just hit. When the swing camera has a clip ready,
    /// a copy plays in the corner at <see cref="CornerSpeed"/>, holds on its last
    /// frame for <see cref="CornerHold"/> seconds, then goes.
    /// <br/>
    /// The big one opens on the swing video control and loops by default. It steps
    /// frame by frame, pauses and plays, and closes on back, menu or the swing video
    /// control. While it is up it marks a choice as open.
    /// <br/>
    /// The skeleton is drawn over each picture with paths: the bones whose ends are
    /// sure, and the joints whose score is high enough.
    /// </summary>
    [DefaultExecutionOrder(-60), DisallowMultipleComponent]
    public sealed class SwingReplayPanel : MonoBehaviour
    {
        /// <summary>The corner copy's speed.</summary>
        public const float CornerSpeed = 0.25f;
        /// <summary>How long the corner copy holds on its last frame before it goes.</summary>
        public const float CornerHold = 1.5f;

        /// <summary>The speeds the big one cycles through.</summary>
        public static readonly float[] Speeds = { 0.25f, 0.5f, 1f };

        /// <summary>
        /// Colours shared by the corner card, the big one and every picture; Line also borders each
        /// picture, and Accent and Text draw the skeleton.
        /// </summary>
        private static readonly Color Card = new Color32(15, 25, 35, 255);
        private static readonly Color Line = new Color32(40, 54, 67, 255);
        private static readonly Color Text = new Color32(239, 244, 248, 255);
        private static readonly Color TextDim = new Color32(177, 194, 207, 255);
        private static readonly Color Accent = new Color32(239, 200, 119, 255);
        private static readonly Color Scrim = new Color(0.02f, 0.04f, 0.07f, 0.94f);

        /// <summary>
        /// The frame the pop-up last closed on, so that the key which closed it
        /// can be told apart from a fresh press.
        /// </summary>
        public static int ClosedAtFrame { get; private set; } = -1;

        /// <summary>True while the big one is open, so two copies are never built.</summary>
        public static bool FullOpen { get; private set; }

        /// <summary>
        /// One picture per camera view for each copy. Fill only adds to these lists and hides the
        /// extras, and OnDisable disposes every one.
        /// </summary>
        private readonly List<SwingPicture> _cornerPictures = new List<SwingPicture>();
        private readonly List<SwingPicture> _fullPictures = new List<SwingPicture>();

        /// <summary>
        /// Taken from SwingCameraRig.Current in OnEnable; Update tries again each frame while it is
        /// still null.
        /// </summary>
        private SwingCameraRig _rig;
        /// <summary>
        /// Found by FindHud; the flag lets FindHud skip the search while this root is still on a
        /// panel.
        /// </summary>
        private VisualElement _hudRoot;
        private bool _hudLookedUp;

        private VisualElement _corner;
        private Label _cornerTitle;
        private VisualElement _cornerRow;
        /// <summary>
        /// Unscaled time at which the corner copy's hold on its last frame ends; below zero means
        /// the hold has not begun.
        /// </summary>
        private float _holdUntil = -1f;

        private VisualElement _full;
        private Label _fullNumbers;
        private Label _fullNote;
        private Label _fullPosition;
        private VisualElement _fullRow;
        private SliderInt _scrub;
        private Button _playButton;
        private Button _loopButton;
        private Button _speedButton;

        private SwingClip _clip;
        private bool _cornerPlaying;
        /// <summary>
        /// Seconds from the clip's start. The corner copy and the big one both advance it, and
        /// FrameAt turns it into a frame for each view.
        /// </summary>
        private double _position;
        private bool _playing;
        /// <summary>
        /// Index into Speeds for the big one; OpenFull resets it to 0, which is 0.25x.
        /// </summary>
        private int _speed;
        private bool _loop = true;
        /// <summary>
        /// The layout in place: the camera count for the corner, 100 plus it for the big one, or -1
        /// to force a new one. With two cameras that is 2 or 102, so switching copies always lays
        /// out again.
        /// </summary>
        private int _layoutFor = -1;
        private Vector2 _layoutSize;

        /// <summary>
        /// Subscribes only once the rig exists; after that _rig is set and Update stops calling
        /// this again.
        /// </summary>
        private void OnEnable()
        {
            _rig = SwingCameraRig.Current;
            if (_rig != null)
            {
                _rig.ClipReady += OnClipReady;
                _rig.ClipTracked += OnClipTracked;
            }
        }

        /// <summary>
        /// Unsubscribes, closes the big one, drops both elements and disposes every picture's
        /// texture.
        /// </summary>
        private void OnDisable()
        {
            if (_rig != null)
            {
                _rig.ClipReady -= OnClipReady;
                _rig.ClipTracked -= OnClipTracked;
            }

            // FullOpen and GameInput.ChoiceOpen are static, so they are cleared here before the
            // elements go.
            if (FullOpen)
                CloseFull();

            // Nulled so the Build methods make fresh elements on the next use.
            _corner?.RemoveFromHierarchy();
            _full?.RemoveFromHierarchy();
            _corner = null;
            _full = null;

            foreach (SwingPicture picture in _cornerPictures)
                picture.Dispose();
            foreach (SwingPicture picture in _fullPictures)
                picture.Dispose();
            _cornerPictures.Clear();
            _fullPictures.Clear();
        }

        /// <summary>
        /// Starts the corner copy at the top of a new clip. It is ignored while the big one is
        /// open, so the clip being studied is not swapped out. Resetting _holdUntil restarts the
        /// end hold, and _layoutFor = -1 forces a layout for the new clip's camera count.
        /// </summary>
        private void OnClipReady(SwingClip clip)
        {
            if (clip == null || FullOpen)
                return;

            _clip = clip;
            _position = 0;
            _cornerPlaying = true;
            _holdUntil = -1f;
            _layoutFor = -1;
        }

        /// <summary>
        /// Tracking reports after the clip is ready, so the note and numbers are redrawn when the
        /// tracked clip is the one on show.
        /// </summary>
        private void OnClipTracked(SwingClip clip)
        {
            if (FullOpen && clip == _clip)
                ShowFullText();
        }

        private void Update()
        {
            if (_rig == null && SwingCameraRig.Current != null)
                OnEnable();

            // While the big one is open it takes all the input, and the corner copy does not
            // advance.
            if (FullOpen)
            {
                UpdateFull();
                return;
            }

            // The control is ignored while gameplay keys are blocked.
            if (GameControls.Pressed(GameAction.SwingVideo) && !GameInput.GameplayKeysBlocked)
            {
                OpenFull();
                return;
            }

            UpdateCorner();
        }

        /// <summary>The corner copy: plays at <see cref="CornerSpeed"/>, holds on the last frame for <see cref="CornerHold"/>, then goes.</summary>
        private void UpdateCorner()
        {
            // Nothing to play: the corner stays hidden, and it is never built.
            if (!_cornerPlaying || _clip == null)
            {
                SetShown(_corner, false);
                return;
            }

            // Unscaled time keeps the copy moving whatever the game's time scale is. At 0.25
            // speed, a 2-second clip takes 8 seconds.
            _position += Time.unscaledDeltaTime * CornerSpeed;
            // The first frame past the end clamps the position and starts the hold. A later frame
            // ends the copy once the hold is over: reaching the end at 10.0 s hides it at 11.5 s.
            if (_position >= _clip.Seconds)
            {
                _position = _clip.Seconds;
                if (_holdUntil < 0)
                    _holdUntil = Time.unscaledTime + CornerHold;
                else if (Time.unscaledTime >= _holdUntil)
                {
                    _cornerPlaying = false;
                    SetShown(_corner, false);
                    return;
                }
            }

            // When the HUD is missing or something covers the corner, the copy is hidden but its
            // clock keeps running, so it can end while unseen.
            if (!FindHud() || CornerHidden())
            {
                SetShown(_corner, false);
                return;
            }

            // Each view picks its own frame for the same position, so cameras with different frame
            // counts stay in time.
            BuildCorner();
            LayOutCorner();
            for (int i = 0; i < _cornerPictures.Count && i < _clip.Views.Count; i++)
                _cornerPictures[i].Show(_clip, _clip.Views[i], _clip.FrameAt(_clip.Views[i], _position));
            SetShown(_corner, true);
        }

        /// <summary>The corner copy stays hidden behind menus, the curtain, cinematics, choices and the right dock.</summary>
        private bool CornerHidden()
        {
            if (GameInput.MenuOpen || GameInput.CurtainClosed || GameInput.CinematicActive || GameInput.ChoiceOpen)
                return true;
            // The dock counts as open whenever its resolved display is anything but None.
            VisualElement rightDock = _hudRoot.Q("right-dock");
            return rightDock != null && rightDock.resolvedStyle.display != DisplayStyle.None;
        }

        private void BuildCorner()
        {
            // Built once. FindHud nulls _corner when the HUD root changes, which makes this build
            // again.
            if (_corner != null)
                return;

            // Ignoring picks lets clicks pass through the card to the HUD below.
            _corner = new VisualElement { name = "swing-replay", pickingMode = PickingMode.Ignore };
            _corner.AddToClassList("card");
            _corner.style.position = Position.Absolute;
            _corner.style.backgroundColor = new StyleColor(Card);
            SetBorder(_corner, Line, 1f, 8f);
            _corner.style.paddingLeft = _corner.style.paddingRight = _corner.style.paddingTop = _corner.style.paddingBottom = 6f;

            _cornerTitle = new Label("YOUR SWING   ·   0.25X") { pickingMode = PickingMode.Ignore };
            StyleCaption(_cornerTitle, Accent, 11);
            _cornerTitle.style.height = 22f;
            _corner.Add(_cornerTitle);

            _cornerRow = new VisualElement { pickingMode = PickingMode.Ignore };
            _cornerRow.style.flexDirection = FlexDirection.Row;
            _corner.Add(_cornerRow);

            _hudRoot.Add(_corner);
        }

        private void LayOutCorner()
        {
            // Layout is NaN or zero before the first layout pass, so placement waits for a later
            // frame.
            float width = _hudRoot.layout.width;
            float height = _hudRoot.layout.height;
            if (float.IsNaN(width) || width <= 0f)
                return;

            int cameras = _clip.Views.Count;
            // Only a change of camera count or screen size moves and resizes the card.
            if (_layoutFor == cameras && _layoutSize == new Vector2(width, height))
                return;
            _layoutFor = cameras;
            _layoutSize = new Vector2(width, height);

            // The card's place and each picture's size come from SwingReplayLayout.Corner for this
            // screen and camera count.
            HudRect rect = SwingReplayLayout.Corner(width, height, cameras, out float frameWidth, out float frameHeight);
            _corner.style.left = rect.X;
            _corner.style.top = rect.Y;
            Fill(_cornerRow, _cornerPictures, cameras, frameWidth, frameHeight, false);
        }

        /// <summary>Opens the big one on the last clip, or says why there is none yet.</summary>
        private void OpenFull()
        {
            // Uses the rig's LastClip, not _clip, so it still opens after the corner copy has
            // ended.
            SwingClip kept = _rig != null ? _rig.LastClip : null;
            if (kept == null)
            {
                HudToast toast = Object.FindFirstObjectByType<HudToast>();
                if (toast != null)
                {
                    // The hint depends on whether any camera is set up: if one is, it asks for a
                    // shot; if not, it points to the camera settings.
                    bool rolling = _rig != null && _rig.Session != null && _rig.Session.Settings.AnyCamera;
                    toast.Show("NO SWING CLIP YET", rolling ? "Hit a shot, and its swing clip will be here." : "Set up a camera in SETTINGS > SWING CAMERA to film your swing.", 3.5f, false, null);
                }
                return;
            }
            if (!FindHud())
                return;

            // Taking the clip stops the corner copy, and it does not come back when the big one
            // closes.
            _clip = kept;
            _cornerPlaying = false;
            SetShown(_corner, false);

            BuildFull();
            // From here on, OnClipReady ignores new clips and other code sees a choice open.
            FullOpen = true;
            GameInput.ChoiceOpen = true;
            // Each opening starts over at the slowest speed, looping and playing from the start.
            _speed = 0;
            _loop = true;
            _playing = true;
            _position = 0;

            int frames = Frames();
            _scrub.lowValue = 0;
            // The bar counts frames of the longest view. For 60 frames it runs 0 to 59, and for
            // none it is 0 to 0.
            _scrub.highValue = Mathf.Max(0, frames - 1);
            // A zero size makes and shows one picture per view but leaves the sizing to
            // LayOutFull.
            Fill(_fullRow, _fullPictures, _clip.Views.Count, 0f, 0f, true);
            LayOutFull();
            ShowFullText();
            SetShown(_full, true);
            ShowFullFrame();

            GolfLog.Info("SwingCamera", $"The swing clip {_clip.Name} is open full size.");
        }

        /// <summary>
        /// Stamps the frame so the key that closed the pop-up can be told apart from a fresh press;
        /// GameInput.KeysTakenAtFrame gets the same frame.
        /// </summary>
        private void CloseFull()
        {
            FullOpen = false;
            GameInput.ChoiceOpen = false;
            ClosedAtFrame = Time.frameCount;
            GameInput.KeysTakenAtFrame = Time.frameCount;
            SetShown(_full, false);
        }

        private void UpdateFull()
        {
            // Closes itself when the clip or its elements are gone, for instance after FindHud
            // rebuilt them.
            if (_clip == null || _full == null)
            {
                CloseFull();
                return;
            }

            // Back, menu and the swing video control all close it, and that frame does nothing
            // else.
            if (GameControls.Pressed(GameAction.Back) || GameControls.Pressed(GameAction.Menu) || GameControls.Pressed(GameAction.SwingVideo))
            {
                CloseFull();
                return;
            }

            // Each step pauses playback, so pressing both aims in one frame moves back one and
            // then on one.
            if (GameControls.Pressed(GameAction.AimLeft))
                Step(-1);
            if (GameControls.Pressed(GameAction.AimRight))
                Step(1);
            if (GameControls.Pressed(GameAction.GoOn) || GameControls.Pressed(GameAction.Confirm))
                TogglePlay();

            if (_playing)
            {
                // At 1x, a 2-second clip ends after 2 seconds. Then it wraps to 0 when looping, or
                // stops on its last frame.
                _position += Time.unscaledDeltaTime * Speeds[_speed];
                if (_position >= _clip.Seconds)
                {
                    if (_loop)
                        _position = 0;
                    else
                    {
                        _position = _clip.Seconds;
                        _playing = false;
                    }
                }
            }

            // Runs every frame so a resized screen is picked up; the layout cache makes unchanged
            // frames cheap.
            LayOutFull();
            ShowFullFrame();
        }

        private void BuildFull()
        {
            if (_full != null)
                return;

            // A full-screen scrim over the HUD. Unlike the corner card it keeps picking, so it
            // takes the pointer.
            _full = new VisualElement { name = "swing-replay-full" };
            _full.style.position = Position.Absolute;
            _full.style.left = _full.style.top = _full.style.right = _full.style.bottom = 0f;
            _full.style.backgroundColor = new StyleColor(Scrim);
            _full.style.alignItems = Align.Center;
            _full.style.justifyContent = Justify.Center;

            Label title = new Label("YOUR SWING");
            StyleCaption(title, Accent, 22);
            _full.Add(title);

            _fullNumbers = new Label(string.Empty);
            StyleCaption(_fullNumbers, Text, 16);
            _fullNumbers.style.marginTop = 6f;
            _full.Add(_fullNumbers);

            _fullRow = new VisualElement();
            _fullRow.style.flexDirection = FlexDirection.Row;
            _fullRow.style.marginTop = 14f;
            _fullRow.style.marginBottom = 14f;
            _full.Add(_fullRow);

            // The 0 to 1 range is replaced in OpenFull. A drag pauses playback and jumps to that
            // frame. ShowFullFrame sets the value without notifying, so playback does not trigger
            // this callback.
            _scrub = new SliderInt(0, 1) { name = "swing-replay-scrub" };
            _scrub.style.width = Length.Percent(70);
            _scrub.RegisterValueChangedCallback(changed =>
            {
                _playing = false;
                _position = TimeOfFrame(changed.newValue);
                ShowPlay();
                ShowFullFrame();
            });
            _full.Add(_scrub);

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 8f;
            row.Add(MakeButton("FRAME BACK", () => Step(-1)));
            _playButton = MakeButton("PAUSE", TogglePlay);
            row.Add(_playButton);
            row.Add(MakeButton("FRAME ON", () => Step(1)));
            // Cycles 0.25x, 0.5x, 1x, then back to 0.25x.
            _speedButton = MakeButton("0.25X", () =>
            {
                _speed = (_speed + 1) % Speeds.Length;
                ShowPlay();
            });
            row.Add(_speedButton);
            _loopButton = MakeButton("LOOP ON", () =>
            {
                _loop = !_loop;
                ShowPlay();
            });
            row.Add(_loopButton);
            row.Add(MakeButton("CLOSE", CloseFull));
            _full.Add(row);

            _fullPosition = new Label(string.Empty);
            StyleCaption(_fullPosition, TextDim, 12);
            _fullPosition.style.marginTop = 8f;
            _full.Add(_fullPosition);
            _fullNote = new Label(string.Empty);
            StyleCaption(_fullNote, TextDim, 12);
            _fullNote.style.marginTop = 4f;
            _full.Add(_fullNote);

            _hudRoot.Add(_full);
        }

        /// <summary>
        /// All buttons share the menu style, a 4-pixel side margin and a 112-pixel minimum width.
        /// </summary>
        private Button MakeButton(string text, System.Action clicked)
        {
            Button button = new Button(clicked) { text = text };
            button.AddToClassList("menu-button");
            button.style.marginLeft = button.style.marginRight = 4f;
            button.style.minWidth = 112f;
            return button;
        }

        /// <summary>The pictures side by side, as big as there is room for between the scrub bar and the captions.</summary>
        private void LayOutFull()
        {
            float screenWidth = _hudRoot.layout.width;
            float screenHeight = _hudRoot.layout.height;
            if (float.IsNaN(screenWidth) || screenWidth <= 0f || (_layoutSize == new Vector2(screenWidth, screenHeight) && _layoutFor == 100 + _clip.Views.Count))
                return;
            _layoutFor = 100 + _clip.Views.Count;
            _layoutSize = new Vector2(screenWidth, screenHeight);

            // At least 1, so a clip with no views does not divide by zero.
            int cameras = Mathf.Max(1, _clip.Views.Count);
            // Width is the smaller of 92% of the screen shared out after 12-pixel gaps and what
            // 16:9 allows in the height left after 300 pixels. For a 1920x1080 screen with two
            // cameras: min(877.2, 1386.7) floors to 877, and the height is 493.
            float width = Mathf.Floor(Mathf.Min((screenWidth * 0.92f - 12f * (cameras - 1)) / cameras, (screenHeight - 300f) * 16f / 9f));
            // Never narrower than 160 pixels, even on a small screen.
            width = Mathf.Max(160f, width);
            Fill(_fullRow, _fullPictures, cameras, width, Mathf.Floor(width * 9f / 16f), true);
        }

        private void ShowFullFrame()
        {
            if (_clip == null)
                return;
            // Each view shows its own frame for the shared position.
            for (int i = 0; i < _fullPictures.Count && i < _clip.Views.Count; i++)
                _fullPictures[i].Show(_clip, _clip.Views[i], _clip.FrameAt(_clip.Views[i], _position));

            SwingClipView longest = _clip.Longest;
            // The bar follows the longest view, and a negative frame is shown as 0.
            int frame = longest != null ? _clip.FrameAt(longest, _position) : 0;
            _scrub.SetValueWithoutNotify(Mathf.Max(0, frame));
            // The hints read the live key names, so they follow the player's bindings.
            _fullPosition.text = SwingClipText.Position(frame, Frames(), Speeds[_speed], _loop) + $"   ·   {ControlNames.Key(GameAction.AimLeft, KeyStyle.Upper)} / {ControlNames.Key(GameAction.AimRight, KeyStyle.Upper)} FRAME   ·   {ControlNames.Key(GameAction.GoOn, KeyStyle.Upper)} PLAY   ·   {ControlNames.Key(GameAction.Back, KeyStyle.Upper)} CLOSE";
        }

        private void ShowFullText()
        {
            if (_clip == null || _full == null)
                return;

            // Distance units come from the app settings when they are found, otherwise meters;
            // they are only looked up when a rig exists.
            DistanceUnit units = _rig != null && FindFirstObjectByType<LannoRexApp>() is LannoRexApp app && app.Settings != null ? app.Settings.units : DistanceUnit.Meters;
            _fullNumbers.text = SwingClipText.Numbers(_clip.Numbers, units);

            string note;
            // The first case that holds wins: numbers, no pose model, not yet tracked, tracking
            // turned off (no note), then nobody found.
            if (_clip.Numbers != null)
                note = $"From address to impact, on the {SwingAngles.Title(_clip.NumbersFrom)} camera. The lengths are a guide, scaled from a typical body.";
            else if (_rig != null && _rig.NoPoseModel)
                note = "Body tracking is not installed, so the clip plays without the overlay.";
            else if (!_clip.Tracked)
                note = "Finding your body in the clip…";
            else if (_rig != null && _rig.Session != null && !_rig.Session.Settings.bodyTracking)
                note = string.Empty;
            else
                note = "Body tracking found nobody in this clip, so it plays without the overlay.";
            // Added after any note, with a space only when there is already text.
            if (!_clip.ImpactSeen)
                note = (note.Length > 0 ? note + " " : string.Empty) + "The strike was not seen in the pictures, so CLIP TIMING in SETTINGS may need a nudge.";
            _fullNote.text = note;
            ShowPlay();
        }

        private void ShowPlay()
        {
            // Before BuildFull there are no buttons to update.
            if (_playButton == null)
                return;
            _playButton.text = _playing ? "PAUSE" : "PLAY";
            // The invariant culture with "0.##" gives "0.25X", "0.5X" and "1X" whatever the
            // locale's decimal mark.
            _speedButton.text = Speeds[_speed].ToString("0.##", CultureInfo.InvariantCulture) + "X";
            _loopButton.text = _loop ? "LOOP ON" : "LOOP OFF";
        }

        private void TogglePlay()
        {
            // Pressing play on the last frame restarts from the top; the tiny tolerance absorbs
            // rounding in double seconds.
            if (!_playing && _position >= _clip.Seconds - 0.000001)
                _position = 0;
            _playing = !_playing;
            ShowPlay();
        }

        /// <summary>
        /// Pauses, reads the longest view's current frame, adds the step and clamps it to the bar's
        /// range. It then moves the position to that frame's time, so every view follows. At frame
        /// 0, Step(-1) stays at 0.
        /// </summary>
        private void Step(int frames)
        {
            _playing = false;
            SwingClipView longest = _clip.Longest;
            int frame = Mathf.Clamp((longest != null ? _clip.FrameAt(longest, _position) : 0) + frames, 0, Mathf.Max(0, Frames() - 1));
            _position = TimeOfFrame(frame);
            ShowPlay();
            ShowFullFrame();
        }

        /// <summary>
        /// The frame count of the longest view, which sets the bar's range; 0 when there is no clip
        /// or view.
        /// </summary>
        private int Frames()
        {
            return _clip == null || _clip.Longest == null ? 0 : _clip.Longest.Frames.Count;
        }

        /// <summary>
        /// Turns a frame of the longest view into clip seconds by taking away the clip's StartTime,
        /// the same measure as _position. Out-of-range frames are clamped, and an empty view gives
        /// 0.
        /// </summary>
        private double TimeOfFrame(int frame)
        {
            SwingClipView longest = _clip?.Longest;
            if (longest == null || longest.Frames.Count == 0)
                return 0;
            frame = Mathf.Clamp(frame, 0, longest.Frames.Count - 1);
            return longest.Frames[frame].Time - _clip.StartTime;
        }

        /// <summary>
        /// Makes pictures until there is one per camera, then shows the first `cameras` of them and
        /// hides the rest.
        /// </summary>
        private static void Fill(VisualElement row, List<SwingPicture> pictures, int cameras, float width, float height, bool large)
        {
            while (pictures.Count < cameras)
            {
                SwingPicture picture = new SwingPicture(large);
                pictures.Add(picture);
                row.Add(picture.Root);
            }
            for (int i = 0; i < pictures.Count; i++)
            {
                bool visible = i < cameras;
                pictures[i].Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                // A width of zero or less only sets which pictures show and leaves their size
                // alone.
                if (!visible || width <= 0f)
                    continue;
                pictures[i].Root.style.width = width;
                pictures[i].Root.style.height = height;
                // The first picture has no left margin; later ones get 12 pixels in the big one
                // and 8 in the corner.
                pictures[i].Root.style.marginLeft = i == 0 ? 0f : (large ? 12f : 8f);
            }
        }

        // ---- The rest of the screen ------------------------------------------------

        private bool FindHud()
        {
            // A cached root still attached to a panel is reused. Otherwise every UIDocument is
            // searched for "hud-root", and a failed search is tried again on the next call.
            if (_hudLookedUp && _hudRoot != null && _hudRoot.panel != null)
                return true;
            _hudLookedUp = true;
            _hudRoot = null;

            UIDocument[] documents = Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            foreach (UIDocument document in documents)
            {
                VisualElement root = document.rootVisualElement?.Q<VisualElement>("hud-root");
                if (root != null)
                {
                    _hudRoot = root;
                    break;
                }
            }
            if (_hudRoot == null)
                return false;

            // A new root means both copies must be rebuilt under it, so the old references and
            // lists are dropped and the layout is forced.
            _corner = null;
            _full = null;
            _cornerPictures.Clear();
            _fullPictures.Clear();
            _layoutFor = -1;
            return true;
        }

        // ---- Drawing helpers -------------------------------------------------------

        private static void SetShown(VisualElement element, bool shown)
        {
            // Null elements are skipped, and the style is only written when it changes, because
            // this runs every frame.
            if (element == null)
                return;
            DisplayStyle display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (element.style.display != display)
                element.style.display = display;
        }

        /// <summary>
        /// Centred caption text with letter spacing and no margins or padding; callers add their
        /// own margins afterwards.
        /// </summary>
        private static void StyleCaption(Label label, Color color, int size)
        {
            label.style.color = color;
            label.style.fontSize = size;
            label.style.letterSpacing = 0.6f;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0f;
            label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0f;
        }

        /// <summary>A border all round, which UI Toolkit has no shorthand for.</summary>
        internal static void SetBorder(VisualElement element, Color color, float width, float radius)
        {
            // All four sides get the same colour, width and corner radius.
            element.style.borderTopColor = element.style.borderBottomColor = element.style.borderRightColor = element.style.borderLeftColor = new StyleColor(color);
            element.style.borderTopWidth = element.style.borderBottomWidth = element.style.borderRightWidth = element.style.borderLeftWidth = width;
            element.style.borderTopLeftRadius = element.style.borderTopRightRadius = element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// One picture and its skeleton. A frame is decoded only when the view or
        /// the frame shown changes.
        /// </summary>
        private sealed class SwingPicture
        {
            private readonly Image _image;
            private readonly VisualElement _overlay;
            private readonly Label _label;
            private Texture2D _texture;
            private SwingClipView _view;
            /// <summary>
            /// -1 and a null view make the first Show always decode.
            /// </summary>
            private int _frame = -1;
            private BodyPose _pose;

            /// <summary>
            /// The image, skeleton overlay and camera label are stacked on the Root, each with
            /// absolute placement; the Root clips them to its rounded box.
            /// </summary>
            public SwingPicture(bool large)
            {
                Root = new VisualElement { pickingMode = PickingMode.Ignore };
                Root.style.overflow = Overflow.Hidden;
                Root.style.backgroundColor = new StyleColor(Color.black);
                SetBorder(Root, Line, 1f, large ? 6f : 4f);

                // Stretching the frame to the box keeps it lined up with the skeleton, whose
                // points are scaled by the same box.
                _image = new Image { scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
                _image.style.position = Position.Absolute;
                _image.style.left = _image.style.top = _image.style.right = _image.style.bottom = 0f;
                Root.Add(_image);

                _overlay = new VisualElement { pickingMode = PickingMode.Ignore };
                _overlay.style.position = Position.Absolute;
                _overlay.style.left = _overlay.style.top = _overlay.style.right = _overlay.style.bottom = 0f;
                // The overlay draws through generateVisualContent, which runs again whenever
                // MarkDirtyRepaint is called.
                _overlay.generateVisualContent += DrawSkeleton;
                Root.Add(_overlay);

                _label = new Label(string.Empty) { pickingMode = PickingMode.Ignore };
                _label.style.position = Position.Absolute;
                _label.style.left = 6f;
                _label.style.bottom = 4f;
                _label.style.fontSize = large ? 13 : 10;
                _label.style.color = Text;
                _label.style.backgroundColor = new StyleColor(new Color(0.02f, 0.04f, 0.07f, 0.92f));
                _label.style.paddingLeft = _label.style.paddingRight = 4f;
                Root.Add(_label);
            }

            public VisualElement Root { get; }

            public void Show(SwingClip clip, SwingClipView view, int frame)
            {
                _label.text = SwingAngles.Title(view.Angle);
                // Same view and frame: nothing is decoded. A pose can still arrive later, once
                // tracking fills Poses, so the overlay is redrawn when the pose changes.
                if (view == _view && frame == _frame)
                {
                    BodyPose pose = frame >= 0 && frame < view.Poses.Length ? view.Poses[frame] : null;
                    if (pose != _pose)
                    {
                        _pose = pose;
                        _overlay.MarkDirtyRepaint();
                    }
                    return;
                }

                _view = view;
                _frame = frame;
                // An out-of-range frame is remembered but not decoded, so the last picture stays
                // up.
                if (frame < 0 || frame >= view.Frames.Count)
                    return;

                // One texture is reused for every frame; LoadImage resizes it from its 2x2 start
                // to the JPEG's size.
                if (_texture == null)
                    _texture = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "Swing clip frame" };
                // The image is only swapped in when the JPEG decodes.
                if (ImageConversion.LoadImage(_texture, view.Frames[frame].Jpeg, false))
                    _image.image = _texture;

                // A frame beyond the pose list has no pose, so the skeleton is cleared.
                _pose = frame < view.Poses.Length ? view.Poses[frame] : null;
                _overlay.MarkDirtyRepaint();
            }

            private void DrawSkeleton(MeshGenerationContext context)
            {
                BodyPose pose = _pose;
                if (pose == null || !pose.Found)
                    return;

                // The pose points are fractions of the box, scaled by its width and height; an
                // empty box draws nothing.
                Rect box = _overlay.contentRect;
                if (box.width <= 0 || box.height <= 0)
                    return;

                Painter2D painter = context.painter2D;
                painter.strokeColor = Accent;
                // The line thickens with the box: 880 pixels wide gives 4, and anything under 330
                // gives 1.5.
                painter.lineWidth = Mathf.Max(1.5f, box.width / 220f);
                painter.lineCap = LineCap.Round;

                foreach (BodyPoint[] bone in BodyPose.Bones)
                {
                    // A bone is drawn only when both of its ends are sure.
                    if (!pose.Sure(bone[0]) || !pose.Sure(bone[1]))
                        continue;
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(pose[bone[0]].X * box.width, pose[bone[0]].Y * box.height));
                    painter.LineTo(new Vector2(pose[bone[1]].X * box.width, pose[bone[1]].Y * box.height));
                    painter.Stroke();
                }

                painter.fillColor = Text;
                // Dot radius also scales: 877 pixels wide gives about 5.5, never below 2.
                float dot = Mathf.Max(2f, box.width / 160f);
                // Joints scoring under 0.3 get no dot.
                for (int i = 0; i < 17; i++)
                {
                    if (pose.Points[i].Score < 0.3f)
                        continue;
                    painter.BeginPath();
                    painter.Arc(new Vector2(pose.Points[i].X * box.width, pose.Points[i].Y * box.height), dot, Angle.Degrees(0), Angle.Degrees(360));
                    painter.Fill();
                }
            }

            /// <summary>
            /// The texture goes through the rig's DestroyThing; nulling it makes a later Show
            /// create a fresh one.
            /// </summary>
            public void Dispose()
            {
                SwingCameraRig.DestroyThing(_texture);
                _texture = null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>The cameras section of the SWING section: which webcam films the
    /// driver face-on, which films it down the target line, how long a clip runs, how
    /// much of the swing is kept, and body tracking. Below them, the cameras the
    /// simulator can use right now running live, with what each one frames.</summary>
    internal sealed class SwingCameraRows
    {
        public const string Off = "OFF";
        /// <summary>Appended to a chosen camera that is no longer plugged in.</summary>
        public const string NotConnected = " (NOT CONNECTED)";
        /// <summary>Width of one preview picture. Each box is 16:9, so a fixed width
        /// gives a fixed height and the panel does not grow as pictures finish
        /// arriving.</summary>
        public const float PreviewWidth = 300f;

        private readonly Func<LannoRexSettings> _draft;
        private readonly Action _showDraft;
        private DropdownField _faceOn;
        private DropdownField _downTheLine;
        private Button _low;
        private Button _high;
        private FloatField _timing;
        private Button _trackingOn;
        private Button _trackingOff;
        private Button[] _keepButtons = new Button[0];
        private Button _preview;
        private VisualElement _pictures;
        private Label _note;
        private VisualElement[] _cameraRows = new VisualElement[0];
        private readonly List<string> _faceOnDevices = new List<string>();
        private readonly List<string> _downTheLineDevices = new List<string>();
        private readonly Dictionary<SwingAngle, Image> _previewImages = new Dictionary<SwingAngle, Image>();
        private bool _previewing;
        /// <summary>The last enumeration, and when it was taken.</summary>
        private List<string> _connected;
        private float _connectedAt = -100f;
        /// <summary>Re-read the pictures a few times a second rather than every frame:
        /// a label that rewrites its text each frame still draws each frame.</summary>
        private float _nextRefresh;

        public SwingCameraRows(Func<LannoRexSettings> draft, Action showDraft)
        {
            _draft = draft;
            _showDraft = showDraft;
        }

        public bool Previewing => _previewing;

        public void Bind(VisualElement root)
        {
            _faceOn = root.Q<DropdownField>("swing-camera-face-on");
            _downTheLine = root.Q<DropdownField>("swing-camera-down-the-line");
            _low = root.Q<Button>("swing-camera-360");
            _high = root.Q<Button>("swing-camera-720");
            _timing = root.Q<FloatField>("swing-camera-timing");
            _trackingOn = root.Q<Button>("swing-tracking-on");
            _trackingOff = root.Q<Button>("swing-tracking-off");
            _keepButtons = new[]
            {
                root.Q<Button>("swing-keep-50"),
                root.Q<Button>("swing-keep-all"),
                root.Q<Button>("swing-keep-off"),
            };
            _preview = root.Q<Button>("swing-preview");
            _pictures = root.Q<VisualElement>("swing-preview-pictures");
            _note = root.Q<Label>("swing-camera-note");
            _cameraRows = new[]
            {
                root.Q<VisualElement>("swing-camera-resolution-row"),
                root.Q<VisualElement>("swing-camera-timing-row"),
                root.Q<VisualElement>("swing-camera-tracking-row"),
                root.Q<VisualElement>("swing-camera-keep-row"),
                root.Q<VisualElement>("swing-camera-preview-row"),
            };

            // The dropdown index lines up with the device lists that ShowDevices rebuilds, where
            // index 0 is always the empty OFF entry.
            _faceOn?.RegisterValueChangedCallback(_ => Choose(SwingAngle.FaceOn, _faceOn.index));
            _downTheLine?.RegisterValueChangedCallback(_ => Choose(SwingAngle.DownTheLine, _downTheLine.index));
            MenuPart.Bind(_low, () => Change(s => s.resolution = SwingClipResolution.Low));
            MenuPart.Bind(_high, () => Change(s => s.resolution = SwingClipResolution.High));
            MenuPart.Bind(_trackingOn, () => Change(s => s.bodyTracking = true));
            MenuPart.Bind(_trackingOff, () => Change(s => s.bodyTracking = false));
            for (var i = 0; i < _keepButtons.Length; i++)
            {
                // The keep buttons are in enum order: the button at index i sets SwingClipKeep
                // value i, so reordering one list means reordering the other.
                var keep = (SwingClipKeep)i;
                MenuPart.Bind(_keepButtons[i], () => Change(s => s.keepClips = keep));
            }
            MenuPart.Bind(_preview, () =>
            {
                if (_previewing) StopPreview(); else StartPreview();
                ShowDraft();
            });
        }

        private SwingCameraSettings Draft
        {
            get
            {
                var settings = _draft();
                if (settings == null) return null;
                // An old settings object with no camera section gets a fresh one here, so callers
                // only have to check the outer draft for null.
                if (settings.swingCamera == null) settings.swingCamera = new SwingCameraSettings();
                return settings.swingCamera;
            }
        }

        private void Change(Action<SwingCameraSettings> change)
        {
            // If the settings draft is missing, nothing changes and nothing is redrawn.
            var settings = Draft;
            if (settings == null) return;
            // The timing field is read first, so a button press doesn't throw away a clip length
            // that was typed but not yet read.
            ReadFields();
            change(settings);
            // Sanitize runs after every change, so the rig and the screen only see the cleaned
            // values.
            settings.Sanitize();
            // While the previews run, the rig is re-aimed at once, so the pictures follow the new
            // choice.
            if (_previewing)
            {
                var rig = SwingCameraRig.Current;
                if (rig != null) rig.Try(settings);
            }
            _showDraft();
        }

        private void Choose(SwingAngle angle, int index)
        {
            var devices = angle == SwingAngle.FaceOn ? _faceOnDevices : _downTheLineDevices;
            // Index 0 is OFF, and an index outside the list also becomes the empty string, which
            // turns that angle off.
            var device = index > 0 && index < devices.Count ? devices[index] : string.Empty;
            Change(s =>
            {
                if (angle == SwingAngle.FaceOn)
                {
                    s.faceOnDevice = device;
                    if (device.Length > 0 && s.downTheLineDevice == device) s.downTheLineDevice = string.Empty;
                    return;
                }
                s.downTheLineDevice = device;
                // Two angles need two cameras: a camera cannot frame the driver from
                // the front and down the line at the same moment.
                if (device.Length > 0 && s.faceOnDevice == device) s.faceOnDevice = string.Empty;
            });
        }

        /// <summary>Show the draft on the screen.</summary>
        public void ShowDraft()
        {
            var settings = Draft;
            if (settings == null || _faceOn == null) return;
            var connected = Connected(true);
            ShowDevices(_faceOn, _faceOnDevices, connected, settings.faceOnDevice);
            ShowDevices(_downTheLine, _downTheLineDevices, connected, settings.downTheLineDevice);
            MenuPart.Select(_low, settings.resolution == SwingClipResolution.Low);
            MenuPart.Select(_high, settings.resolution == SwingClipResolution.High);
            MenuPart.Select(_trackingOn, settings.bodyTracking);
            MenuPart.Select(_trackingOff, !settings.bodyTracking);
            for (var i = 0; i < _keepButtons.Length; i++)
                MenuPart.Select(_keepButtons[i], (int)settings.keepClips == i);
            _timing?.SetValueWithoutNotify((float)Math.Round(settings.clipTimingSeconds, 2));
            foreach (var row in _cameraRows) row?.SetEnabled(settings.AnyCamera);
            // Index 2 is the tracking row. It also needs the pose models installed, which
            // overrides the general enable in the loop above.
            _cameraRows[2]?.SetEnabled(settings.AnyCamera && SwingPoseModels.Installed);
            if (_preview != null) _preview.text = _previewing ? "STOP" : "SHOW CAMERAS";
            // Turning both cameras OFF ends a running preview, since there is nothing left to
            // show.
            if (!settings.AnyCamera && _previewing) StopPreview();
            ShowNote(connected);
        }

        private static void ShowDevices(DropdownField field, List<string> devices, List<string> connected, string chosen)
        {
            devices.Clear();
            // Slot 0 is always the empty OFF entry, so the dropdown index and the device index
            // match.
            devices.Add(string.Empty);
            devices.AddRange(connected);
            // Never forget the chosen camera: if it is down, the row still shows it and
            // says so, which is the whole point of the notice.
            if (!string.IsNullOrEmpty(chosen) && !devices.Contains(chosen)) devices.Add(chosen);
            var labels = new List<string>(devices.Count);
            foreach (var device in devices)
                labels.Add(device.Length == 0 ? Off
                    : connected.Contains(device) ? device.ToUpperInvariant()
                    : device.ToUpperInvariant() + NotConnected);
            field.choices = labels;
            // An empty or null choice matches slot 0 (OFF). A value that isn't in the list gives
            // -1, which is clamped to 0.
            var index = Math.Max(0, devices.IndexOf(chosen ?? string.Empty));
            field.SetValueWithoutNotify(labels[index]);
        }

        private void ShowNote(List<string> connected)
        {
            if (_note == null) return;
            var settings = Draft;
            string text;
            if (connected.Count == 0) text = "No webcam is connected to this computer. Plug one in, and it shows up here.";
            else if (!settings.AnyCamera) text = "Pick a webcam for FACE ON, DOWN THE LINE or both.";
            else text = Problem(SwingAngle.FaceOn) ?? Problem(SwingAngle.DownTheLine) ?? string.Empty;
            if (text.Length == 0 && !SwingPoseModels.Installed) text = "Body tracking is not installed, so clips play without the overlay.";
            // The text is only assigned when it differs, because Update calls this four times a
            // second.
            if (_note.text != text) _note.text = text;
        }

        private string Problem(SwingAngle angle)
        {
            var rig = SwingCameraRig.Current;
            var problem = rig != null ? rig.ProblemOf(angle) : string.Empty;
            return string.IsNullOrEmpty(problem) ? null : problem;
        }

        /// <summary>Pull the timing field into the draft before saving the draft.</summary>
        public void ReadFields()
        {
            var settings = Draft;
            if (settings == null || _timing == null) return;
            settings.clipTimingSeconds = _timing.value;
            settings.Sanitize();
        }

        /// <summary>Called every frame the panel is in use: picks up cameras plugged
        /// in after the panel opened and keeps the pictures moving.</summary>
        public void Update(bool showing)
        {
            // Leaving the panel stops the pictures and puts the camera back.
            if (!showing)
            {
                if (_previewing) StopPreview();
                return;
            }
            // Time.unscaledTime is used so the refresh still runs while the game is paused or
            // time-scaled.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            if (_previewing)
            {
                var rig = SwingCameraRig.Current;
                foreach (var entry in _previewImages)
                {
                    var texture = rig != null ? rig.PreviewOf(entry.Key) : null;
                    if (entry.Value.image != texture) entry.Value.image = texture;
                }
            }
            ShowNote(Connected(false));
        }

        /// <summary>Which webcams the computer has: read again when asked to, or when
        /// the last reading is more than two seconds old.</summary>
        private List<string> Connected(bool now)
        {
            // This non-short-circuit | still gives the right answer, because both operands are
            // plain bools.
            if (_connected == null | now || UnityEngine.Time.unscaledTime - _connectedAt > 2f)
            {
                // Listing devices is done at most every two seconds unless forced, because it is
                // slower than reading a cached list.
                _connected = WebCamSwingSource.Devices();
                _connectedAt = UnityEngine.Time.unscaledTime;
            }
            return _connected;
        }

        private void StartPreview()
        {
            var settings = Draft;
            var rig = SwingCameraRig.Current;
            if (settings == null || rig == null || _pictures == null || !settings.AnyCamera) return;
            ReadFields();
            // The flag is set before Try, so changes made while the rig is starting still go to
            // the rig.
            _previewing = true;
            rig.Try(settings);
            _pictures.Clear();
            _previewImages.Clear();
            _pictures.style.flexDirection = FlexDirection.Row;
            _pictures.style.marginTop = 6;
            _pictures.style.marginBottom = 6;
            foreach (var angle in SwingAngles.All)
            {
                // Angles set to OFF get no box. Only the angles that have a box go into
                // _previewImages for Update to fill.
                if (string.IsNullOrEmpty(settings.DeviceFor(angle))) continue;
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                // A 16:9 box at a fixed width, so it is the same size before the first
                // picture arrives and when a re-aim changes the picture's shape.
                box.style.width = PreviewWidth;
                // For example, 300 × 9 / 16 = 168.75, which floors to 168 px.
                box.style.height = Mathf.Floor(PreviewWidth * 9f / 16f);
                box.style.marginRight = 12;
                box.style.backgroundColor = Color.black;
                SwingReplayPanel.SetBorder(box, new Color32(40, 54, 67, 255), 1f, 6f);
                var image = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                image.style.flexGrow = 1f;
                box.Add(image);
                // The rectangle the golfer is asked to put the ball inside.
                var gold = new VisualElement { pickingMode = PickingMode.Ignore };
                gold.style.position = Position.Absolute;
                gold.style.left = Length.Percent(30f);
                gold.style.width = Length.Percent(40f);
                gold.style.top = Length.Percent(50f);
                gold.style.height = Length.Percent(45f);
                SwingReplayPanel.SetBorder(gold, new Color32(239, 200, 119, 255), 1f, 2f);
                box.Add(gold);
                var caption = new Label(SwingAngles.Title(angle)) { pickingMode = PickingMode.Ignore };
                caption.style.position = Position.Absolute;
                caption.style.left = 6;
                caption.style.top = 4;
                caption.style.fontSize = 11f;
                caption.style.color = (Color)new Color32(239, 244, 248, 255);
                box.Add(caption);
                _pictures.Add(box);
                _previewImages[angle] = image;
            }
            _pictures.Add(new Label("Put the ball inside the gold box.") { pickingMode = PickingMode.Ignore });
            // Setting this to zero makes the next Update fill the pictures at once instead of
            // waiting up to 0.25 s.
            _nextRefresh = 0f;
        }

        public void StopPreview()
        {
            // The flag is cleared first, so Change stops sending settings to the rig while it is
            // being stopped.
            _previewing = false;
            _previewImages.Clear();
            _pictures?.Clear();
            var rig = SwingCameraRig.Current;
            if (rig != null) rig.StopTrying();
            if (_preview != null) _preview.text = "SHOW CAMERAS";
        }
    }
}

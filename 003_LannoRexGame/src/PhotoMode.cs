using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace LannoRex.Game;

/// <summary>
/// A free-flying camera for taking pictures of the game. Entering it pauses the game, hides every
/// interface and suspends the shot camera director. The main camera then flies where the player steers
/// it, and the view can be saved to the Pictures folder. Leaving puts the camera, the time scale and
/// the interfaces back the way they were.
/// </summary>
[RequireComponent(typeof(Camera))]
public sealed class PhotoMode : MonoBehaviour
{
    private const float WalkSpeed = 6.0f;
    private const float ClimbSpeed = 3.0f;
    private const float FastFactor = 4.0f;
    /// <summary>Degrees of turn per pixel of mouse, with the right button held.</summary>
    private const float LookDegreesPerPixel = 0.15f;
    /// <summary>Turning with the arrow keys rather than the mouse.</summary>
    private const float KeyTurnDegreesPerSecond = 70.0f;
    /// <summary>The farthest the camera may fly from where photo mode began.</summary>
    private const float MaxWander = 400.0f;
    /// <summary>Never nearer the ground than this, or the camera flies inside the green.</summary>
    private const float MinHeightAboveGround = 0.25f;
    /// <summary>The range of the wheel zoom, in degrees of field of view.</summary>
    private const float MinFieldOfView = 12.0f;
    private const float MaxFieldOfView = 75.0f;

    private Camera _camera;
    private ShotCameraDirector _director;
    private ShotController _controller;

    private bool _on;
    private bool _capturing;
    private float _timeScaleBefore;
    private Vector3 _positionBefore;
    private Quaternion _rotationBefore;
    private float _fieldOfViewBefore;
    private Vector3 _anchor;
    private float _yaw;
    private float _pitch;
    private string _message;
    private float _messageUntil;

    /// <summary>The controls line, rebuilt only when the prompts change.</summary>
    private string _hint;
    private int _hintVersion = -1;

    /// <summary>Every interface is switched off while we are in here, and put back the way we found them.</summary>
    private readonly List<(UIDocument Document, StyleEnum<DisplayStyle> Display)> _hidden = new();

    public bool IsOn => _on;

    /// <summary>Where pictures are saved to. <see cref="Environment.SpecialFolder.MyPictures"/>.</summary>
    public static string PhotoFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Home Nine");

    /// <summary>
    /// `Home Nine 2026-06-12 19-34-05.png`: named, and sorted, by when the photo was taken. (The
    /// colons are not allowed in a file name on Windows.)
    /// </summary>
    public static string PhotoName(DateTime when) =>
        "Home Nine " + when.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".png";

    private void Awake()
    {
        _camera = GetComponent<Camera>();
        _director = GetComponent<ShotCameraDirector>();
    }

    private void Start()
    {
        _controller = Object.FindFirstObjectByType<ShotController>();
        if (_controller != null) _controller.ShotStarted += HandleShot;
    }

    private void OnDestroy()
    {
        if (_controller != null) _controller.ShotStarted -= HandleShot;
    }

    private void OnDisable()
    {
        // Disabling the component mid-photo would otherwise leave the game paused with its
        // interfaces hidden.
        if (_on) Leave();
    }

    /// <summary>A new shot ends photo mode.</summary>
    private void HandleShot(LannoRex.Core.Shot shot, LannoRex.Physics.ShotResult result)
    {
        // The saved position and time scale are restored first, so the shot plays on the camera it
        // had before.
        if (_on) Leave();
    }

    private void Update()
    {
        if (!_on)
        {
            // Not while the director is suspended: something else holds the game's camera then.
            if (GameControls.Pressed(GameAction.PhotoMode) && !GameInput.GameplayKeysBlocked)
            {
                // Entering while something else has the director suspended would, on leaving,
                // unsuspend it under that other owner.
                if (_director == null || !_director.Suspended) Enter();
            }
            return;
        }

        if (GameControls.Pressed(GameAction.PhotoMode) || GameControls.Pressed(GameAction.Back))
        {
            Leave();
            return;
        }

        if (GameControls.Pressed(GameAction.PhotoTake) && !_capturing) StartCoroutine(Save());

        // Unscaled time, because the time scale is zero in here and the scaled delta would freeze
        // the camera.
        Fly(Mouse.current, Time.unscaledDeltaTime);
    }

    private void Enter()
    {
        _on = true;
        GameInput.CinematicActive = true;
        if (_director != null) _director.Suspended = true;

        // The time scale is remembered before it is zeroed, so leaving restores any slow motion
        // that was running, not simply one.
        _timeScaleBefore = Time.timeScale;
        Time.timeScale = 0.0f;
        _positionBefore = transform.position;
        _rotationBefore = transform.rotation;
        _fieldOfViewBefore = _camera.fieldOfView;
        _anchor = transform.position;
        var angles = transform.rotation.eulerAngles;
        _yaw = angles.y;
        // Euler angles come back in 0 to 360; DeltaAngle turns a pitch such as 350 into -10, so
        // the ±85 clamp works on it.
        _pitch = Mathf.DeltaAngle(0.0f, angles.x);

        // Everything else is switched off, or the screenshot would have text and rings in it.
        _hidden.Clear();
        foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            if (document.rootVisualElement == null) continue;
            _hidden.Add((document, document.rootVisualElement.style.display));
            document.rootVisualElement.style.display = DisplayStyle.None;
        }

        Say(null, 0.0f);
    }

    private void Leave()
    {
        _on = false;
        // Stopping a save part-way through keeps it from clearing _capturing or posting a message
        // after photo mode is gone.
        StopAllCoroutines();
        _capturing = false;

        foreach (var (document, display) in _hidden)
        {
            if (document != null && document.rootVisualElement != null) document.rootVisualElement.style.display = display;
        }
        _hidden.Clear();

        transform.SetPositionAndRotation(_positionBefore, _rotationBefore);
        _camera.fieldOfView = _fieldOfViewBefore;
        Time.timeScale = _timeScaleBefore;

        GameInput.CinematicActive = false;
        if (_director != null) _director.Suspended = false;
    }

    private void Fly(Mouse mouse, float deltaTime)
    {
        var speed = GameControls.Held(GameAction.PhotoFast) ? FastFactor : 1.0f;

        // The mouse looks with the right button held, like every other fly camera.
        if (mouse != null && mouse.rightButton.isPressed)
        {
            var look = mouse.delta.ReadValue();
            _yaw += look.x * LookDegreesPerPixel;
            _pitch -= look.y * LookDegreesPerPixel;
        }
        // and the arrows look with nothing held: the only way to look on a gamepad.
        var turn = GameControls.Direction(GameAction.PhotoTurn);
        _yaw += turn.x * KeyTurnDegreesPerSecond * deltaTime;
        // Up and down turn slower than left and right.
        _pitch -= turn.y * KeyTurnDegreesPerSecond * 0.6f * deltaTime;
        _pitch = Mathf.Clamp(_pitch, -85.0f, 85.0f);
        var rotation = Quaternion.Euler(_pitch, _yaw, 0.0f);

        var ahead = Quaternion.Euler(0.0f, _yaw, 0.0f) * Vector3.forward;
        var right = Quaternion.Euler(0.0f, _yaw, 0.0f) * Vector3.right;
        var moveInput = GameControls.Direction(GameAction.PhotoMove);
        // Clamped to one, so a diagonal is no faster than a straight move.
        var move = Vector3.ClampMagnitude(ahead * moveInput.y + right * moveInput.x, 1.0f);
        var position = transform.position + move * (WalkSpeed * speed * deltaTime);
        if (GameControls.Held(GameAction.PhotoRise)) position.y += ClimbSpeed * speed * deltaTime;
        if (GameControls.Held(GameAction.PhotoSink)) position.y -= ClimbSpeed * speed * deltaTime;

        // Kept within reach of where photo mode began.
        var wander = position - _anchor;
        // Pulled back onto the sphere of MaxWander around the starting spot rather than stopped,
        // so the camera can still slide along its edge.
        if (wander.magnitude > MaxWander) position = _anchor + wander.normalized * MaxWander;
        if (_controller != null && _controller.PlayArea != null)
        {
            // and never below the ground.
            position.y = Mathf.Max(position.y, (float)_controller.PlayArea.Ground.Sample(position.x, position.z).Height + MinHeightAboveGround);
        }

        // The wheel zooms, three degrees a notch.
        if (mouse != null)
        {
            var scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Sign makes each wheel event one 3° step however large its reported scroll, held
                // between 12 and 75.
                _camera.fieldOfView = Mathf.Clamp(_camera.fieldOfView - Mathf.Sign(scroll) * 3.0f, MinFieldOfView, MaxFieldOfView);
            }
        }
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Saves what the camera sees to Pictures/Home Nine, and says so at the bottom of the screen. The
    /// controls line is hidden while the picture is taken, so it is not in the file.
    /// </summary>
    private IEnumerator Save()
    {
        _capturing = true;
        // Yielding once before capturing lets OnGUI see _capturing and drop the controls line from
        // the frame that is saved.
        yield return null;                    // let this frame's picture be completed

        var path = Path.Combine(PhotoFolder, PhotoName(DateTime.Now));
        try
        {
            Directory.CreateDirectory(PhotoFolder);
            ScreenCapture.CaptureScreenshot(path);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            path = null;
        }

        // A second frame passes before _capturing clears, so the controls line does not come back
        // into the frame being written.
        yield return null;                    // and not to get caught in its writing
        _capturing = false;

        Say(path != null ? "Photo saved to " + path : "The photo could not be saved.", 4.0f);
    }

    private void Say(string message, float seconds)
    {
        _message = message;
        _messageUntil = Time.unscaledTime + seconds;
    }

    private void OnGUI()
    {
        if (!_on || _capturing) return;

        // Font size follows the screen height: 1080 pixels gives 18-point text in a 39.6-pixel
        // box.
        var style = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(Screen.height / 60.0f), alignment = TextAnchor.MiddleCenter };
        style.normal.textColor = new Color(0.94f, 0.78f, 0.47f);

        string Hint()
        {
            string Keys(GameAction action) =>
                string.Join(" ", ControlNames.All(ControlSet.Current.Of(action), ControlDevice.Keyboard, KeyStyle.Title, PadStyle.Xbox));

            // The controls line, for the device the player used last.
            if (_hint != null && _hintVersion == GameControls.PromptVersion) return _hint;   // most frames
            _hintVersion = GameControls.PromptVersion;
            if (GameControls.Device == ControlDevice.Gamepad)
            {
                var pad = GameControls.PadStyle;
                string Button(GameAction action) => ControlNames.Pad(action, KeyStyle.Upper, pad);
                _hint = "PHOTO MODE    "
                    + $"{Button(GameAction.PhotoMove)} move   {Button(GameAction.PhotoSink)} / {Button(GameAction.PhotoRise)} down, up   "
                    + $"{Button(GameAction.PhotoTurn)} look   {Button(GameAction.PhotoFast)} faster   {Button(GameAction.PhotoTake)} save   {Button(GameAction.Back)} back";
                return _hint;
            }

            // The four arrow keys are shown as the one word "arrows" rather than as four symbols.
            var arrows = Keys(GameAction.PhotoTurn) == "↑ ← ↓ →";
            _hint = "PHOTO MODE    "
                + $"{Keys(GameAction.PhotoMove)} move   {KeyName(GameAction.PhotoSink)} / {KeyName(GameAction.PhotoRise)} down, up   "
                + $"right mouse or {(arrows ? "arrows" : Keys(GameAction.PhotoTurn))} look   wheel zoom   {KeyName(GameAction.PhotoFast)} faster   {KeyName(GameAction.PhotoTake)} save   {KeyName(GameAction.PhotoMode)} or {KeyName(GameAction.Back)} back";
            return _hint;
        }
        var message = string.IsNullOrEmpty(_message) || Time.unscaledTime >= _messageUntil ? Hint() : _message;
        var height = style.fontSize * 2.2f;
        GUI.Box(new Rect(Screen.width * 0.08f, Screen.height - height - style.fontSize, Screen.width * 0.84f, height), message, style);
    }

    /// <summary>The name of an action's key, in title case.</summary>
    internal static string KeyName(GameAction action) => ControlNames.Key(action, KeyStyle.Title);
}

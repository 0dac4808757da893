/*
 * Opens a Unity webcam for one angle and turns its pictures into raw RGBA frames. Start checks the
 * device listing and opens a WebCamTexture, recording Problem when it cannot. Poll, called once a
 * game frame, first hands out frames finished since the last poll, then copies a fresh picture
 * into a reused render texture and asks for an asynchronous GPU readback. The readback callback
 * lowers the in-flight count and queues the bytes stamped with the time of the poll that asked for
 * them, so every frame reaches the caller on a later poll. Dispose stops the camera and frees both
 * textures.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>
    /// One camera, as Unity sees it.
    ///
    /// Each camera belongs to one angle. Frames are copied to a render texture, flipped when
    /// the camera delivers them upside down, and read back asynchronously, with at most
    /// <see cref="MostInFlight"/> reads outstanding; finished reads are handed out on the
    /// next poll.
    /// </summary>
    public sealed class WebCamSwingSource : ISwingFrameSource
    {
        public const int RequestedFramesPerSecond = 30;
        public const int MostInFlight = 3;

        private readonly int _width;
        private readonly int _height;

        private WebCamTexture _camera;
        private RenderTexture _target;
        private int _inFlight;
        private bool _started;
        private readonly Queue<SwingRawFrame> _ready = new Queue<SwingRawFrame>();
        private double _startedAt = double.NaN;

        public string Problem { get; private set; } = string.Empty;

        public WebCamSwingSource(SwingAngle angle, string device, int width, int height)
        {
            Angle = angle; Device = device ?? string.Empty; _width = width; _height = height;
        }

        public SwingAngle Angle { get; }
        public string Device { get; }

        /// <summary>
        /// A width of 16 or less is treated as no picture yet.
        /// </summary>
        public bool IsRunning => _camera != null && _camera.isPlaying && _camera.width > 16;

        public Texture Preview => IsRunning ? (Texture)_camera : null;

        /// <summary>The names the player can choose between.</summary>
        public static List<string> Devices()
        {
            var names = new List<string>();
            try
            {
                // Empty and repeated names are skipped; if listing throws, the names gathered so
                // far are returned.
                foreach (var device in WebCamTexture.devices)
                    if (!string.IsNullOrEmpty(device.name) && !names.Contains(device.name)) names.Add(device.name);
            }
            catch (Exception e) { GolfLog.Warn("SwingCamera", "The webcams could not be listed: " + e.Message); }
            return names;
        }

        public void Start()
        {
            // A second Start does nothing even when the first one failed, so opening the camera
            // again needs a new source.
            if (_started) return;
            _started = true;

            // The camera is opened by name only if the listing has named it.
            if (!Devices().Contains(Device))
            {
                Problem = $"The {SwingAngles.Title(Angle)} camera is not connected.";

                GolfLog.Warn("SwingCamera", $"The {SwingAngles.Title(Angle).ToLowerInvariant()} camera \"{Device}\" is not connected.");
                return;
            }

            try
            {
                _camera = new WebCamTexture(Device, _width, _height, RequestedFramesPerSecond);
                _camera.Play();
                _startedAt = Time.realtimeSinceStartupAsDouble;
                GolfLog.Info("SwingCamera", $"Opening the {SwingAngles.Title(Angle).ToLowerInvariant()} camera \"{Device}\" at {_width}x{_height}.");
            }
            catch (Exception e)
            {
                Problem = $"The {SwingAngles.Title(Angle)} camera could not be opened.";
                GolfLog.Warn("SwingCamera", $"The camera \"{Device}\" could not be opened: {e.Message}");
                _camera = null;
            }
        }

        public void Poll(double now, Action<SwingRawFrame> deliver)
        {
            while (_ready.Count > 0) deliver(_ready.Dequeue());
            if (_camera == null) return;

            if (!_camera.isPlaying)
            {
                // A camera that does not start playing is reported once it has had a moment.
                if (string.IsNullOrEmpty(Problem) && now - _startedAt > 5.0)
                    Problem = $"The {SwingAngles.Title(Angle)} camera is in use by another program, or was unplugged.";
                return;
            }

            // A playing camera clears any earlier problem.
            Problem = string.Empty;
            // Nothing is read when there is no new picture, no real picture yet, three reads are
            // already outstanding, or the platform cannot read back asynchronously.
            if (!_camera.didUpdateThisFrame || _camera.width <= 16 || _inFlight >= MostInFlight
                || !SystemInfo.supportsAsyncGPUReadback) return;

            if (_target == null)
            {
                _target = new RenderTexture(_width, _height, 0, GraphicsFormat.R8G8B8A8_SRGB)
                {
                    name = $"Swing camera {SwingAngles.Title(Angle)}",
                };
                _target.Create();
            }

            // A scale of (1, -1) with an offset of (0, 1) maps each vertical coordinate v to 1 -
            // v, turning the picture right way up.
            var flip = _camera.videoVerticallyMirrored ? new Vector2(1f, -1f) : Vector2.one;
            var offset = _camera.videoVerticallyMirrored ? new Vector2(0f, 1f) : Vector2.zero;
            // Blit scales the picture to the requested size, so every frame has _width by _height
            // pixels whatever size the camera actually delivers.
            Graphics.Blit(_camera, _target, flip, offset);

            // The frame is stamped with the poll time, not with the time its readback finishes.
            var taken = now;
            var width = _width;
            var height = _height;
            _inFlight++;

            AsyncGPUReadback.Request(_target, 0, TextureFormat.RGBA32, request =>
            {
                _inFlight--;
                // Once Dispose has set _camera to null, readbacks that finish late are thrown
                // away.
                if (request.hasError || _camera == null) return;
                NativeArray<byte> pixels = request.GetData<byte>();
                // The bytes are copied into a managed array because the readback's native buffer
                // is only valid inside this callback.
                var bytes = pixels.ToArray();
                _ready.Enqueue(new SwingRawFrame { Rgba = bytes, Width = width, Height = height, Time = taken });
            });
        }

        public void Dispose()
        {
            if (_camera != null)
            {
                if (_camera.isPlaying) _camera.Stop();
                SwingCameraRig.DestroyThing(_camera);
                _camera = null;
            }
            if (_target != null)
            {
                _target.Release();
                SwingCameraRig.DestroyThing(_target);
                _target = null;
            }
            // Frames finished but not yet polled are discarded.
            _ready.Clear();
        }
    }
}

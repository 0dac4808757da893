using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// The lens of a broadcast camera.
    ///
    /// The camera gets a depth-of-field volume of its own, weighted only while this camera is drawn. Its setting is one of
    /// three levels: off, gaussian, or bokeh. A hold is asked for each frame. It takes effect only once the ball's trace has
    /// faded, and it eases in and out through a FocusTracker.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(Camera))]
    public sealed class CameraFocus : MonoBehaviour
    {
        /// <summary>The volume's priority, above the cameras' own volumes.</summary>
        const float VolumePriority = 4f;

        /// <summary>The gaussian blur's largest radius.</summary>
        const float GaussianRadius = 1f;

        Camera _camera;
        ShotController _controller;
        readonly FocusTracker _tracker = new FocusTracker();
        Volume _volume;
        VolumeProfile _profile;
        DepthOfField _depthOfField;
        float _weight;
        BallTracer _tracer;
        bool _tracerLookedUp;
        float _wantNear;
        float _wantFar;
        float _wantShallowest;
        bool _wantFarOnly;
        bool _cut;

        // The frame the region was last asked to be held.
        int _heldFrame = -1;

        /// <summary>The lens in use this frame: the eased strength of the change, through the same curve as the framing.</summary>
        public float Strength { get { return _tracker.Strength; } }

        /// <summary>Gives the lens the controller whose settings decide the blur.</summary>
        public void Watch(ShotController controller)
        {
            _controller = controller;
        }

        /// <summary>The blur the settings grant; the medium preset's when there are no settings.</summary>
        public static LensBlur BlurFor(LannoRexSettings settings)
        {
            if (settings == null) return GraphicsPresets.For(GraphicsQuality.Medium).LensBlur;
            return settings.broadcastFocus ? GraphicsPresets.For(settings.graphicsQuality).LensBlur : LensBlur.None;
        }

        /// <summary>Whether the blur holds: it was asked for this frame and the latest trace has faded.</summary>
        public static bool Holds(bool asked, float latestTraceAlpha)
        {
            // Written as !(alpha > 0) rather than alpha <= 0 so that a NaN alpha also lets the
            // hold count.
            return asked && !(latestTraceAlpha > 0f);
        }

        /// <summary>The weight a camera's volume is drawn with: its own weight for this camera, none for any other.</summary>
        public static float WeightFor(bool thisCamera, float weight)
        {
            // Every camera's volume is global, so each one must weigh zero while another camera
            // draws, or one camera's blur would show in all of them.
            return thisCamera ? weight : 0f;
        }

        void Awake() { _camera = GetComponent<Camera>(); }

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += WeighForCamera;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= WeighForCamera;
            _tracker.Clear();
            _cut = false;
            Apply(LensBlur.None, 0f);
        }

        /// <summary>Weights the volume only while its own camera is the one being drawn.</summary>
        void WeighForCamera(ScriptableRenderContext context, Camera drawn)
        {
            if (_volume == null) return;
            float want = WeightFor(drawn == _camera, _weight);
            // Writes only on a change, because this runs once for every camera drawn each frame.
            if (_volume.weight != want) _volume.weight = want;
        }

        BallTracer Tracer
        {
            get
            {
                // The lookup runs once; a null result is kept, so a tracer made later is never
                // found.
                if (!_tracerLookedUp)
                {
                    _tracerLookedUp = true;
                    _tracer = FindFirstObjectByType<BallTracer>();
                }
                return _tracer;
            }
        }

        void OnDestroy()
        {
            // The volume object, the profile and its depth of field are all made in code, so
            // nothing else frees them.
            if (_volume != null) Destroy(_volume.gameObject);
            if (_depthOfField != null) Destroy(_depthOfField);
            if (_profile != null) Destroy(_profile);
            _volume = null; _profile = null; _depthOfField = null;
        }

        /// <summary>Asks to hold the region this frame.
        ///
        /// Several holds in one frame merge: the nearest near, the furthest far and the shallowest depth.</summary>
        public void Hold(float near, float far, float shallowest, bool farOnly = false)
        {
            // The negated tests also turn away NaN; a zone must start past the lens and have some
            // depth.
            if (!(near > 0f) || !(far > near)) return;
            // The first hold in a frame replaces last frame's values, and later holds widen them.
            // For example, 5..20 and then 8..30 merge to 5..30.
            if (_heldFrame == Time.frameCount)
            {
                _wantNear = Mathf.Min(_wantNear, near);
                _wantFar = Mathf.Max(_wantFar, far);
                _wantShallowest = Mathf.Min(_wantShallowest, shallowest);
                _wantFarOnly |= farOnly;
            }
            else
            {
                _wantNear = near; _wantFar = far; _wantShallowest = shallowest; _wantFarOnly = farOnly;
            }
            // LateUpdate compares this with the current frame, so a hold has to be asked for again
            // every frame or it lapses.
            _heldFrame = Time.frameCount;
        }

        /// <summary>Asks to hold the span from this camera's lens between the two points given this frame, each to its margin.</summary>
        public void HoldOn(Vector3 first, Vector3 second, float nearMargin, float farMargin, float shallowest, bool farOnly = false)
        {
            // Starts inverted, so a point that Reach skips leaves furthest at 0, and HoldReach
            // then drops the hold.
            float nearest = float.MaxValue, furthest = 0f;
            Reach(first, ref nearest, ref furthest);
            Reach(second, ref nearest, ref furthest);
            HoldReach(nearest, furthest, nearMargin, farMargin, shallowest, farOnly);
        }

        /// <summary>Asks to hold the span from this camera's lens over the three given, each to its margin.</summary>
        public void HoldOn(Vector3 first, Vector3 second, Vector3 third, float nearMargin, float farMargin, float shallowest, bool farOnly = false)
        {
            float nearest = float.MaxValue, furthest = 0f;
            Reach(first, ref nearest, ref furthest);
            Reach(second, ref nearest, ref furthest);
            Reach(third, ref nearest, ref furthest);
            HoldReach(nearest, furthest, nearMargin, farMargin, shallowest, farOnly);
        }

        void Reach(Vector3 place, ref float nearest, ref float furthest)
        {
            float depth = Vector3.Dot(place - transform.position, transform.forward);
            // Points behind the lens or almost at it are left out, so near stays above zero.
            if (depth < 0.1f) return;
            nearest = Mathf.Min(nearest, depth);
            furthest = Mathf.Max(furthest, depth);
        }

        void HoldReach(float nearest, float furthest, float nearMargin, float farMargin, float shallowest, bool farOnly)
        {
            if (furthest <= 0f) return;
            BroadcastLens.Zone(nearest, furthest, nearMargin, farMargin, out float near, out float far);
            Hold(near, far, shallowest, farOnly);
        }

        /// <summary>Takes the region now rather than easing to it.</summary>
        public void Cut() { _cut = true; }

        void LateUpdate()
        {
            // Without a controller or app, the settings count as null and the medium preset's blur
            // is used.
            LensBlur blur = BlurFor(_controller != null && _controller.App != null ? _controller.App.Settings : null);
            if (blur == LensBlur.None || _camera == null)
            {
                _tracker.Clear();
                _cut = false;
                Apply(LensBlur.None, 0f);
                return;
            }

            BallTracer tracer = Tracer;
            // A hold counts only in the frame it was asked for, and not while the ball's trace is still showing.
            bool held = Holds(_heldFrame == Time.frameCount, tracer != null ? tracer.LatestTraceAlpha : 0f);
            // The step is capped at 0.1 s so a long stall does not jump the ease. Unscaled time
            // keeps the ease running while the game is paused or slowed.
            _tracker.Step(held, _wantNear, _wantFar, _wantShallowest, _wantFarOnly, _cut, Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            // A cut lasts one step only.
            _cut = false;

            // When only the far field should blur, bokeh would also blur the near field, so the
            // gaussian is used instead.
            Apply(blur == LensBlur.Bokeh && _tracker.FarOnly ? LensBlur.Gaussian : blur, _tracker.Strength);
        }

        /// <summary>Pushes the lens into the volume's depth of field.
        ///
        /// Off drops the volume's weight and switches its depth of field off.</summary>
        void Apply(LensBlur blur, float strength)
        {
            if (blur == LensBlur.None || strength <= 0f)
            {
                // Runs only while a weight is still set, so repeated Off frames make no writes.
                // The volume is never made just to be switched off.
                if (_volume != null && _weight != 0f) { _weight = 0f; _volume.weight = 0f; _depthOfField.mode.value = DepthOfFieldMode.Off; }
                return;
            }

            MakeVolume();
            _weight = 1f;
            _volume.weight = 1f;

            if (blur == LensBlur.Bokeh)
            {
                BroadcastLens.Bokeh(_tracker.Near, _tracker.Far, _tracker.Shallowest, out float distance, out float blurFormed);
                _depthOfField.mode.value = DepthOfFieldMode.Bokeh;
                _depthOfField.focusDistance.value = distance;
                _depthOfField.aperture.value = 1f;
                // The aperture is held at 1 and the blur is set through the focal length, scaled
                // by strength so it grows as the hold eases in.
                _depthOfField.focalLength.value = BroadcastLens.FocalLength(blurFormed * strength, distance, 1f);
                return;
            }

            // The gaussian has no near field of its own, so it only blurs beyond the far edge of the held zone.
            BroadcastLens.Gaussian(_tracker.Far, strength, out float start, out float end);
            _depthOfField.mode.value = DepthOfFieldMode.Gaussian;
            _depthOfField.gaussianStart.value = start;
            _depthOfField.gaussianEnd.value = end;
        }

        void MakeVolume()
        {
            if (_volume != null) return;

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "Broadcast Focus";
            // The true argument overrides every parameter, so the values set here are the ones
            // used.
            _depthOfField = _profile.Add<DepthOfField>(true);
            _depthOfField.mode.value = DepthOfFieldMode.Off;
            _depthOfField.gaussianMaxRadius.value = GaussianRadius;
            _depthOfField.highQualitySampling.value = true;

            GameObject gameObject = new GameObject("Broadcast Focus") { layer = VolumeLayer() };
            // It is parented to the camera so it is removed along with the camera object.
            gameObject.transform.SetParent(transform, false);
            _volume = gameObject.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = VolumePriority;
            _volume.weight = 0f;
            _volume.sharedProfile = _profile;
        }

        int VolumeLayer()
        {
            // Uses the lowest layer in the camera's volume mask so that this camera picks the
            // volume up; with no URP camera data or no mask bits, layer 0 is used.
            if (_camera == null || !_camera.TryGetComponent(out UniversalAdditionalCameraData data)) return 0;
            int mask = data.volumeLayerMask.value;
            for (int layer = 0; layer < 32; layer++) if ((mask & (1 << layer)) != 0) return layer;
            return 0;
        }
    }
}

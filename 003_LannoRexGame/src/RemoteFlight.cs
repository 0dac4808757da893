using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Watching another player hit.
    ///
    /// <para>The shot arrives as its flight already computed - the same records the Replays folder holds, over the
    /// wire as a <see cref="CloudShot"/> - and this plays it back, drawing the path behind the ball. Once the
    /// ball stops, the trace fades out.</para>
    /// </summary>
    public sealed class RemoteFlight : MonoBehaviour
    {
        /// <summary>
        /// Sample times are seconds from the start of the shot and are read in order; Sample relies
        /// on them rising.
        /// </summary>
        private readonly List<(double at, Vec3 position, LannoRex.Physics.BallPhase phase)> _samples =
            new List<(double, Vec3, LannoRex.Physics.BallPhase)>();

        /// <summary>Every point passed so far, in world space.</summary>
        private readonly List<Vector3> _drawn = new List<Vector3>();

        private float _startedAt = -1f;
        private float _stoppedAt = -1f;

        private Transform    _ball;
        private LineRenderer _line;
        private Material     _ballMaterial;

        /// <summary>The local viewer's trace, looked up once: its line material and width are reused.</summary>
        private BallTracer _tracer;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>The colour of another player's trace.</summary>
        private static readonly Color TraceColor = new Color(0.82f, 0.88f, 0.95f, 0.8f);

        /// <summary>A ball's own diameter, in metres.</summary>
        private const float BallDiameter = 0.04267f;

        /// <summary>The smallest angle, in degrees, the ball is drawn to span, so it does not shrink to nothing
        /// at a distance.</summary>
        private const float NearAngularSizeDeg = 0.4f;

        /// <summary>How long the trace takes to dim out after the ball stops.</summary>
        private const float FadeSeconds = 4f;

        /// <summary>Whether a flight is currently playing.</summary>
        public bool Flying => _startedAt >= 0f && _stoppedAt < 0f;

        /// <summary>
        /// Play the flight recorded in another player's shot.
        ///
        /// <para>False when the shot carries no recorded path, or too few points to fly.</para>
        /// </summary>
        public bool Play(CloudShot shot)
        {
            Stop();
            if (shot == null || shot.path == null) return false;

            _samples.Clear();
            _samples.AddRange(ReplayCodec.Samples(shot.path));
            // At least two points are needed to interpolate a segment.
            if (_samples.Count < 2) return false;

            Ensure();

            _drawn.Clear();

            // Drawn at full strength from the first frame: the dimming belongs to the fade after
            // landing.
            _line.startColor = _line.endColor = TraceColor;
            // The trace fills in point by point from LateUpdate.
            _line.positionCount = 0;
            _line.enabled = true;

            _ball.gameObject.SetActive(true);
            _startedAt = Time.time;
            _stoppedAt = -1f;
            return true;
        }

        /// <summary>Drop the ball immediately, without playing the rest out.</summary>
        public void Stop()
        {
            _startedAt = -1f;
            _stoppedAt = -1f;

            if (_ball != null) _ball.gameObject.SetActive(false);
            if (_line != null)
            {
                _line.positionCount = 0;
                _line.enabled = false;
            }
        }

        /// <summary>
        /// Build the ball and its trace on first use.
        ///
        /// <para>The ball is a white lit sphere. The trace uses the viewer's own <see cref="BallTracer"/> line
        /// material, and both take their size from where the camera stands.</para>
        /// </summary>
        private void Ensure()
        {
            if (_ball != null) return;

            _tracer = FindFirstObjectByType<BallTracer>();

            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.name = "Another player's ball";
            // The collider is removed so the replayed ball cannot hit or be hit by the local
            // game's physics.
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(transform, false);

            var lit = Shader.Find("Universal Render Pipeline/Lit");
            var renderer = body.GetComponent<Renderer>();
            if (lit != null)
            {
                _ballMaterial = new Material(lit) { name = "Another player's ball" };
                _ballMaterial.SetColor(BaseColorId, Color.white);
                renderer.sharedMaterial = _ballMaterial;
            }

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ball = body.transform;

            var traceObject = new GameObject("Another player's trace").AddComponent<LineRenderer>();
            traceObject.transform.SetParent(transform, false);
            traceObject.useWorldSpace = true;
            traceObject.numCapVertices = 2;
            traceObject.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            traceObject.receiveShadows = false;
            // Without a local BallTracer the line has no material.
            traceObject.sharedMaterial = _tracer != null ? _tracer.QuietLineMaterial : null;
            traceObject.startColor = traceObject.endColor = TraceColor;

            _line = traceObject;
        }

        private void LateUpdate()
        {
            if (_startedAt < 0f || _ball == null) return;

            var view = Camera.main;

            if (_stoppedAt >= 0f)
            {
                // The fraction of the four-second fade done: at 2 s the alpha is 0.8 × 0.5 = 0.4.
                float fade = (Time.time - _stoppedAt) / FadeSeconds;
                if (fade >= 1f)
                {
                    Stop();
                    return;
                }

                var dimmed = _line.startColor;
                dimmed.a = TraceColor.a * (1f - fade);
                _line.startColor = _line.endColor = dimmed;
                Size(view);
                return;
            }

            double elapsed = Time.time - _startedAt;
            var position = Sample(elapsed, out int passed);

            // The whole trace is rebuilt each frame: every passed sample, then the interpolated
            // point, so the line ends exactly at the ball.
            _drawn.Clear();
            for (int i = 0; i <= passed && i < _samples.Count; i++)
                _drawn.Add(_samples[i].position.ToUnity() + Vector3.up * (BallDiameter / 2f));
            _drawn.Add(position + Vector3.up * (BallDiameter / 2f));

            _line.positionCount = _drawn.Count;
            _line.SetPositions(_drawn.ToArray());

            // Lifted a ball's radius off the recorded path, so the ball sits on the ground rather than in it.
            _ball.position = position + Vector3.up * (BallDiameter / 2f);
            Size(view);

            // The flight ends when elapsed time reaches the last sample's time, and the fade
            // starts from that frame.
            if (elapsed >= _samples[_samples.Count - 1].at) _stoppedAt = Time.time;
        }

        /// <summary>Where the ball is after this many seconds of its flight, interpolating linearly between the
        /// recorded points; <paramref name="passed"/> is the last recorded point already behind it.</summary>
        private Vector3 Sample(double seconds, out int passed)
        {
            for (int i = 1; i < _samples.Count; i++)
            {
                if (_samples[i].at <= seconds) continue;

                var (startAt, start, _) = _samples[i - 1];
                var (endAt,   end,   _) = _samples[i];

                // Two samples at the same time give fraction 1, avoiding a division by zero.
                float fraction = endAt > startAt ? (float)((seconds - startAt) / (endAt - startAt)) : 1f;
                passed = i - 1;
                return Vector3.Lerp(start.ToUnity(), end.ToUnity(), Mathf.Clamp01(fraction));
            }

            // Past the last sample, the ball rests on the final point.
            passed = _samples.Count - 1;
            return _samples[_samples.Count - 1].position.ToUnity();
        }

        /// <summary>The ball AND its trace, both sized for their distance from the eye.
        ///
        /// <para>The ball is never smaller than its own diameter, and grows at a distance to keep spanning the
        /// angular floor. The line uses the local flight's width where the viewer's trace is there.</para>
        /// </summary>
        private void Size(Camera view)
        {
            if (view == null) return;

            float distance = Vector3.Distance(view.transform.position, _ball.position);
            // Size subtending 0.4 degrees: at 100 m about 0.70 m, so beyond roughly 6 m it
            // outgrows the real 42.67 mm.
            float wanted = 2f * distance * Mathf.Tan(NearAngularSizeDeg * Mathf.Deg2Rad / 2f);
            _ball.localScale = Vector3.one * Mathf.Max(BallDiameter, wanted);

            float width = _tracer != null
                ? _tracer.WidthAt(distance)
                : Mathf.Max(0.012f, distance * 0.004f);

            _line.startWidth = _line.endWidth = width;
        }

        private void OnDestroy()
        {
            if (_ballMaterial != null) Destroy(_ballMaterial);
        }
    }
}

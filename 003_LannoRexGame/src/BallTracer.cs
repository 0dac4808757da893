using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Draws the ball's flight as a line that is revealed as playback advances, up to the ball's
    /// current position. A new shot retires the active line into a limited, dimmer history; when the
    /// ball comes to rest, earlier lines near it are removed and the others fade out.
    /// </summary>
    public sealed class BallTracer : MonoBehaviour
    {
        /// <summary>Metres from the resting ball within which an earlier line is removed at once
        /// when the ball settles; lines further away fade out instead.</summary>
        private const float SettleClearance = 20f;

        /// <summary>Seconds a settled line holds at full strength before it starts to fade.</summary>
        private const float SettledHold = 2.5f;

        /// <summary>Seconds the settled line takes to fade out entirely.</summary>
        private const float SettledFade = 2f;

        /// <summary>Flight apex, metres, where a line stops being invisible.</summary>
        private const float TracedFrom = 1.5f;

        /// <summary>Apex (metres) at which a line is full strength.</summary>
        private const float TracedInFull = 4f;

        /// <summary>Faintest trace that is still drawn rather than dropped.</summary>
        public const float FaintestTrace = 0.05f;

        [SerializeField] private BallPlayback ball;
        [SerializeField] private Color activeColor = new Color(1f, 0.88f, 0.42f);
        [SerializeField] private Color historyColor = new Color(0.82f, 0.88f, 0.95f);
        [Tooltip("Material of the shot in progress (LannoRex/Tracer with an HDR color, so it blooms).")]
        [SerializeField] private Material lineMaterial;
        [Tooltip("Material for earlier shots: same shader, dimmer and without glow. Falls back to the active material.")]
        [SerializeField] private Material historyMaterial;
        [Tooltip("How many earlier shots stay visible.")]
        [SerializeField] private int historyCount = 4;
        [Tooltip("Apparent thickness of the line, as a fraction of its distance from the camera (0.004 is about 5 px at 1080p; the soft edges take up half of that).")]
        [SerializeField] private float widthPerMeterOfDistance = 0.004f;
        [Tooltip("Thinnest the line gets right next to the camera, meters.")]
        [SerializeField] private float minWidth = 0.012f;
        [Tooltip("Camera the line thickness is computed for. Defaults to Camera.main.")]
        [SerializeField] private Camera viewCamera;

        private readonly List<LineRenderer> _history = new List<LineRenderer>();
        private readonly Dictionary<LineRenderer, float> _settledAt = new Dictionary<LineRenderer, float>();
        /// <summary>Each line's own strength, from the apex of its shot.</summary>
        private readonly Dictionary<LineRenderer, float> _strength = new Dictionary<LineRenderer, float>();
        /// <summary>One tinted copy of the line material per club hue the player has used.</summary>
        private readonly Dictionary<Color32, Material> _tinted = new Dictionary<Color32, Material>();
        private LineRenderer _active;
        private LineRenderer _latest;
        private Vector3[] _path;
        private double[] _times;
        private int _shown;

        /// <summary>The material of an earlier shot: <see cref="historyMaterial"/> when the scene set
        /// one, otherwise the active material.</summary>
        public Material QuietLineMaterial
            => historyMaterial != null ? historyMaterial : lineMaterial;

        /// <summary>Line width at a given distance from the view camera, in metres.</summary>
        public float WidthAt(float distance) => Mathf.Max(minWidth, distance * widthPerMeterOfDistance);

        /// <summary>Alpha of the most recent shot's line: zero when there is none or lines are hidden,
        /// full while it is the active line, then its settled fade.</summary>
        public float LatestTraceAlpha
        {
            get
            {
                if (_latest == null || Hidden)
                {
                    return 0f;
                }
                if (_latest == _active)
                {
                    return 1f;
                }
                // A retired line with no settle time yet is still drawn at full alpha.
                return _settledAt.TryGetValue(_latest, out float at) ? SettledAlpha(Time.time - at) : 1f;
            }
        }

        /// <summary>Club color for the next shot's line; null keeps the default line material.</summary>
        public Color? Tint { get; set; }

        /// <summary>Turns the rendering of every line off without clearing them.</summary>
        public bool Hidden { get; set; }

        /// <summary>How strongly a line is drawn, 0 to 1, from the shot's apex: a smoothstep from
        /// TracedFrom to TracedInFull so the line grows in rather than switching on.</summary>
        public static float TraceStrength(double apexMeters)
        {
            // t maps 1.5..4 m to 0..1; an apex at or below 1.5 m gives 0, which Begin rejects as
            // below FaintestTrace.
            float t = Mathf.Clamp01(((float)apexMeters - TracedFrom) / (TracedInFull - TracedFrom));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Width factor for a line of the given strength: a faint line is thinner.</summary>
        public static float TraceWidth(float strength) => Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(strength));

        /// <summary>Starts the active line for a shot, retiring any previous active one. A shot that
        /// does not start in flight, or whose apex is too low to trace, draws no line.</summary>
        public void Begin(ShotResult result)
        {
            RetireActive();
            _latest = null;
            if (result == null || result.Points.Count == 0 || result.Points[0].Phase != BallPhase.Flight || result.FlightTime <= 0)
            {
                _path = null;
                return;
            }

            float strength = TraceStrength(result.ApexHeight);
            if (strength < FaintestTrace)
            {
                _path = null;
                return;
            }

            var points = result.Points;
            var path = new List<Vector3>(points.Count);
            var times = new List<double>(points.Count);
            // Lifts every point by this constant so the line does not sit exactly on the ground at
            // launch and landing.
            const float clearance = 0.021335f;
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].Phase != BallPhase.Flight)
                {
                    break;
                }
                // Samples at or after FlightTime are skipped because the carry position is
                // appended below with exactly FlightTime, keeping times strictly at the landing
                // end.
                if (points[i].Time >= result.FlightTime)
                {
                    break;
                }
                path.Add(VectorConversions.ToUnity(points[i].Position) + Vector3.up * clearance);
                times.Add(points[i].Time);
            }
            path.Add(VectorConversions.ToUnity(result.CarryPosition) + Vector3.up * clearance);
            times.Add(result.FlightTime);
            // Needs at least the start point plus the carry point; a single point cannot form a
            // segment.
            if (path.Count < 2)
            {
                _path = null;
                return;
            }

            _path = path.ToArray();
            _times = times.ToArray();
            _shown = 0;
            _active = CreateLine("Tracer");
            _latest = _active;
            _strength[_active] = strength;
            // Without a line material no tinted copy exists, so the tint is ignored and the
            // default material and activeColor are used.
            var activeMaterial = Tint.HasValue ? TintedMaterial(Tint.Value) : null;
            if (activeMaterial != null)
            {
                _active.sharedMaterial = activeMaterial;
            }
            // The tinted material carries the club hue itself, so vertex color is white to avoid
            // multiplying it by activeColor.
            Color staticColor = activeMaterial != null ? Color.white : activeColor;
            // Alpha scales with strength; e.g. apex 2.75 m gives t=0.5, strength 0.5, so the line
            // is drawn at half alpha.
            staticColor.a *= strength;
            SetColor(_active, staticColor);
            _active.positionCount = 1;
            _active.SetPosition(0, _path[0]);
        }

        /// <summary>The play ended with the ball at <paramref name="ballPosition"/>: retires the active
        /// line, removes at once every earlier line that passes within <see cref="SettleClearance"/>
        /// of the ball (and any destroyed one), and starts the fade of the others.</summary>
        public void Settle(Vector3 ballPosition)
        {
            RetireActive();
            // Walks backward so RemoveAt does not skip the following entry.
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                var line = _history[i];
                // A line already fading keeps its first settle time, so a second Settle does not
                // restart its fade.
                if (line != null && !PassesNear(line, ballPosition, SettleClearance))
                {
                    if (!_settledAt.ContainsKey(line))
                    {
                        _settledAt[line] = Time.time;
                    }
                    continue;
                }
                if (line != null)
                {
                    _settledAt.Remove(line);
                    _strength.Remove(line);
                    Destroy(line.gameObject);
                }
                // Also clears _latest for a null entry, since a destroyed line compares equal to
                // null in Unity.
                if (line == _latest)
                {
                    _latest = null;
                }
                _history.RemoveAt(i);
            }
        }

        /// <summary>Alpha of a settled line after the given seconds: full for SettledHold, then
        /// fading out over SettledFade.</summary>
        public static float SettledAlpha(float seconds)
            => 1f - Mathf.Clamp01((seconds - SettledHold) / SettledFade);

        /// <summary>Steps the settled lines' alphas down and removes those that have faded out.
        /// Lines missing from the time table are skipped.</summary>
        private void FadeSettled()
        {
            if (_settledAt.Count == 0)
            {
                return;
            }
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                var line = _history[i];
                // Lines not yet settled keep the color set when they were retired.
                if (line == null || !_settledAt.TryGetValue(line, out float at))
                {
                    continue;
                }
                float alpha = SettledAlpha(Time.time - at);
                if (alpha <= 0f)
                {
                    _settledAt.Remove(line);
                    _strength.Remove(line);
                    Destroy(line.gameObject);
                    _history.RemoveAt(i);
                    if (line == _latest)
                    {
                        _latest = null;
                    }
                    continue;
                }
                var color = historyColor;
                // Settled fade and shot strength multiply; a strength 0.5 line halfway through its
                // fade is at 0.25 of historyColor alpha.
                color.a *= alpha * StrengthOf(line);
                SetColor(line, color);
            }
        }

        /// <summary>Strength a line was drawn with, 1 when none was recorded.</summary>
        private float StrengthOf(LineRenderer line)
            => _strength.TryGetValue(line, out float strength) ? strength : 1f;

        /// <summary>Removes every line immediately, for example on reset.</summary>
        public void Clear()
        {
            RetireActive();
            foreach (var line in _history)
            {
                if (line != null)
                {
                    Destroy(line.gameObject);
                }
            }
            _history.Clear();
            _settledAt.Clear();
            _strength.Clear();
            _latest = null;
        }

        private void LateUpdate()
        {
            RevealActiveLine();
            FadeSettled();
            // Hidden is reapplied every frame so lines created after Hidden was set obey it too.
            if (_active != null)
            {
                _active.forceRenderingOff = Hidden;
            }
            foreach (var line in _history)
            {
                if (line != null)
                {
                    line.forceRenderingOff = Hidden;
                }
            }

            // Without a camera, widths keep their last curve rather than being recomputed.
            var camera = viewCamera != null ? viewCamera : Camera.main;
            if (camera == null)
            {
                return;
            }
            var eye = camera.transform.position;
            if (_active != null)
            {
                ApplyViewWidth(_active, eye);
            }
            foreach (var line in _history)
            {
                if (line != null)
                {
                    ApplyViewWidth(line, eye);
                }
            }
        }

        /// <summary>Rebuilds the line's width curve from its distance to the eye at a few samples
        /// along it, thinned by the line's strength (TraceWidth).</summary>
        private void ApplyViewWidth(LineRenderer line, Vector3 eye)
        {
            int count = line.positionCount;
            if (count < 2)
            {
                return;
            }
            float thin = TraceWidth(StrengthOf(line));
            var keys = new Keyframe[s_widthSamples.Length];
            for (int s = 0; s < keys.Length; s++)
            {
                float t = s_widthSamples[s];
                // Width is sampled at five fixed fractions of the line, not per vertex; e.g. with
                // 9 points, t=0.25 reads point round(0.25*8)=2. Long lines get coarse width steps
                // between samples.
                var position = line.GetPosition(Mathf.Clamp(Mathf.RoundToInt(t * (count - 1)), 0, count - 1));
                float width = Mathf.Max(minWidth, Vector3.Distance(eye, position) * widthPerMeterOfDistance) * thin;
                keys[s] = new Keyframe(t, width);
            }
            line.widthCurve = new AnimationCurve(keys);
        }

        /// <summary>Extends the active line as the ball travels, ending at the ball's center; the whole
        /// path is drawn once playback passes its end, and revealing stops when playback stops.</summary>
        private void RevealActiveLine()
        {
            if (_active == null || _path == null || ball == null)
            {
                return;
            }
            double now = ball.PlaybackTime;
            int shown = _shown;
            // Advances only over points whose timestamp has passed; _shown never moves backward,
            // so a playback that rewinds keeps the already revealed part.
            while (shown + 1 < _path.Length && _times[shown + 1] <= now)
            {
                shown++;
            }
            // Once playback reaches the final time, the full path (ending at the carry position)
            // replaces the partial line and _path is dropped, so revealing stops for this shot.
            if (shown >= _path.Length - 1)
            {
                _active.positionCount = _path.Length;
                _active.SetPositions(_path);
                _path = null;
                return;
            }
            // A stopped playback freezes the line where it is; clearing _path also stops later
            // frames from extending it if playback resumes.
            if (!ball.IsPlaying)
            {
                _path = null;
                return;
            }
            _active.positionCount = shown + 2;
            // Rewrites from the previous _shown, not from 0, because that index held the moving
            // ball-center vertex last frame and must now become a real path point.
            for (int i = _shown; i <= shown; i++)
            {
                _active.SetPosition(i, _path[i]);
            }
            // The last vertex follows the ball itself, so the line ends at the ball between
            // recorded samples instead of snapping from point to point.
            _active.SetPosition(shown + 1, ball.Center);
            _shown = shown;
        }

        /// <summary>Moves the active line into the history in the dimmer history look, and drops the
        /// oldest lines beyond <see cref="historyCount"/>.</summary>
        private void RetireActive()
        {
            if (_active == null)
            {
                return;
            }
            _path = null;
            var color = historyColor;
            color.a *= StrengthOf(_active);
            SetColor(_active, color);
            if (historyMaterial != null)
            {
                _active.sharedMaterial = historyMaterial;
            }
            // Drops below the active line's sorting order of 1 so the current shot draws over
            // earlier ones.
            _active.sortingOrder = 0;
            _history.Add(_active);
            _active = null;
            // Max(0, …) makes a negative historyCount behave as zero: the retired line is
            // destroyed at once.
            while (_history.Count > Mathf.Max(0, historyCount))
            {
                var oldest = _history[0];
                if (oldest != null)
                {
                    _settledAt.Remove(oldest);
                    _strength.Remove(oldest);
                    Destroy(oldest.gameObject);
                }
                if (oldest == _latest)
                {
                    _latest = null;
                }
                _history.RemoveAt(0);
            }
        }

        /// <summary>True when the line comes within <paramref name="meters"/> of
        /// <paramref name="point"/> in the ground plane, segments between points included.</summary>
        private static bool PassesNear(LineRenderer line, Vector3 point, float meters)
        {
            Vector2 p = new Vector2(point.x, point.z);
            float limit = meters * meters;
            int count = line.positionCount;
            // Starting previous at point 0 makes the first segment zero-length, so the first point
            // is tested on its own.
            Vector3 previous = count > 0 ? line.GetPosition(0) : default;
            for (int i = 0; i < count; i++)
            {
                Vector3 current = line.GetPosition(i);
                Vector2 a = new Vector2(previous.x, previous.z);
                Vector2 segment = new Vector2(current.x, current.z) - a;
                // A near-zero segment would divide by almost zero; t=0 tests its start point
                // instead.
                float t = segment.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude)
                    : 0f;
                // Compares squared distances so no square root is needed; height is ignored
                // because only x and z are used.
                if ((a + segment * t - p).sqrMagnitude < limit)
                {
                    return true;
                }
                previous = current;
            }
            return false;
        }

        /// <summary>The line material painted in a club's hue, cached per hue; null without a line
        /// material.</summary>
        private Material TintedMaterial(Color hue)
        {
            if (lineMaterial == null)
            {
                return null;
            }
            // Keys by Color32, so hues that differ only below 8-bit precision share one material.
            Color32 key = hue;
            // A cached material that has been destroyed is rebuilt rather than returned.
            if (_tinted.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }
            var material = new Material(lineMaterial)
            {
                name = lineMaterial.name + " (" + ColorUtility.ToHtmlStringRGB(hue) + ")"
            };
            Color line = CosmeticLook.TracerGlow(hue);
            material.SetVector(ColorId, new Vector4(line.r, line.g, line.b, 1f));
            // Only shaders exposing _CoreBoost get it; other line shaders still get the tinted
            // color.
            if (material.HasProperty(CoreBoostId))
            {
                material.SetFloat(CoreBoostId, 0.6f);
            }
            _tinted[key] = material;
            return material;
        }

        private void OnDestroy()
        {
            // Tinted materials are created at runtime with new Material and are destroyed here
            // along with this component.
            foreach (var material in _tinted.Values)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            _tinted.Clear();
        }

        private static readonly float[] s_widthSamples = { 0f, 0.25f, 0.5f, 0.75f, 1f };

        /// <summary>Shader properties set on tinted materials (TintedMaterial).</summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int CoreBoostId = Shader.PropertyToID("_CoreBoost");

        private LineRenderer CreateLine(string objectName)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = lineMaterial;
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sortingOrder = 1;
            return line;
        }

        private static void SetColor(LineRenderer line, Color color)
        {
            line.startColor = color;
            line.endColor = color;
        }
    }
}

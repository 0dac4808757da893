using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// A line from the ball along the aim, drawn when LannoRex.Core.AimLineShowing wants it or
    /// for a moment after the aim turns. On the green an optional putt-line read is drawn over
    /// it, with an aim stick and ring where the putt should be aimed.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public sealed class AimIndicator : MonoBehaviour
    {
        [SerializeField] private HoleController hole;
        [SerializeField] private ShotController controller;

        [Tooltip("Longest the line gets, meters (it stops at the pin when that is closer).")]
        [SerializeField] private float maxLength = 45f;

        [SerializeField] private float spacing = 1f;
        [SerializeField] private float heightAboveGround = 0.03f;

        [Tooltip("Gap between the ball and the start of the line, meters.")]
        [SerializeField] private float startOffset = 0.6f;

        [SerializeField] private float fullShotWidth = 0.04f;
        [SerializeField] private float puttWidth = 0.022f;

        // How finely the read putt line is re-stepped into arc-length steps.
        private const float ReadStep = 0.25f;

        // Height of the aim stick, and the aim ring drawn around its foot.
        private const float StickHeight = 0.45f;
        private const float RingRadius = 0.05f;
        private const int RingPoints = 24;

        private LineRenderer _line;
        private bool _hidden;
        private bool _dirty = true;

        // Whether the line is drawn this frame: on when the settings say so or when the aim just
        // moved, so an aim move can be inspected with the line kept off.
        private bool _showAimLine = true;
        private float _aimTurnedAt = float.NegativeInfinity;

        // The ball and heading the shot would be played from, for spotting an aim move.
        private Vector3? _aimedFrom;
        private double _aimHeading;

        // The optional putt-line read, drawn over the aim line. It is recomputed on a worker
        // thread when the ball, the cup or the green changes, and hidden off the green.
        private LineRenderer _puttLine;
        private LineRenderer _aimStick;
        private LineRenderer _aimRing;
        private readonly List<Vector3> _points = new List<Vector3>();
        private Task<PuttRead> _reading;
        private string _readingKey;
        private string _readKey;
        private PuttRead _read;

        // The putt guide the putt line was last drawn with, to see it change.
        private PuttGuide _guide;

        // Hides the line; setting it redraws.
        public bool Hidden
        {
            get => _hidden;
            set
            {
                _hidden = value;
                _dirty = true;
            }
        }

        private static readonly Color s_stickColor = new Color(0.94f, 0.78f, 0.47f);

        private void Awake()
        {
            _line = GetComponent<LineRenderer>();
            _line.useWorldSpace = true;

            // Without a material the extra lines are not created.
            if (_line.sharedMaterial == null)
            {
                return;
            }

            // The putt line fades from its start to its end.
            _puttLine = CreateLine("Putt Line", 0.012f);
            var whiteFade = new Gradient();
            whiteFade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.28f, 0f), new GradientAlphaKey(0.08f, 1f) });
            _puttLine.colorGradient = whiteFade;

            // The aim stick - a pole standing where the putt should be aimed - and the ring
            // around its foot.
            _aimStick = CreateLine("Aim Stick", 0.015f);
            _aimStick.positionCount = 2;
            _aimRing = CreateLine("Aim Ring", 0.012f);
            _aimRing.loop = true;
            _aimRing.positionCount = RingPoints;
            _aimStick.startColor = _aimStick.endColor = s_stickColor;
            _aimRing.startColor = _aimRing.endColor = s_stickColor;
        }

        // An extra line sharing the aim line's material, so it draws where the aim line does.
        private LineRenderer CreateLine(string objectName, float width)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _line.sharedMaterial;
            line.useWorldSpace = true;
            line.numCapVertices = _line.numCapVertices;
            line.shadowCastingMode = _line.shadowCastingMode;
            line.receiveShadows = _line.receiveShadows;
            line.widthMultiplier = width;
            line.enabled = false;
            return line;
        }

        private void OnEnable()
        {
            if (hole != null)
            {
                hole.StateChanged += MarkDirty;
            }

            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.BallReady += MarkDirty;
            }
        }

        private void OnDisable()
        {
            if (hole != null)
            {
                hole.StateChanged -= MarkDirty;
            }

            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.BallReady -= MarkDirty;
            }
        }

        private void MarkDirty() => _dirty = true;

        // The ball is off; hide until it settles and we refresh.
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            _line.enabled = false;
            HideRead();
        }

        private void LateUpdate()
        {
            // Without a hole there is no ball to anchor a line at.
            if (hole == null)
            {
                return;
            }

            // Pick up a finished putt-line read.
            if (_reading != null && _reading.IsCompleted)
            {
                TakeRead();
            }

            // Note an aim move with the ball in place.
            FollowAim();

            // Whether the line is drawn is the aim-line setting, or a recent aim move that
            // shows it for a moment.
            var settings = controller != null && controller.App != null ? controller.App.Settings : null;
            bool onTop = hole.Lie == SurfaceType.Green
                         || (controller != null && controller.ClubInHand != null && controller.ClubInHand.IsPutter);
            bool wantLine = AimLineShowing.Drawn(
                AimLineShowing.Wanted(settings, onTop),
                Time.unscaledTime - _aimTurnedAt);
            if (_showAimLine != wantLine)
            {
                _showAimLine = wantLine;
                _dirty = true;
            }

            // A change of putt guide redraws.
            var guide = ShortGameSession.Guide(settings);
            if (guide != _guide)
            {
                _guide = guide;
                _dirty = true;
            }

            if (!_dirty)
            {
                return;
            }

            _dirty = false;

            bool visible = !_hidden
                           && !hole.IsHoledOut
                           && (controller == null || !controller.IsBallMoving);
            _line.enabled = visible && _showAimLine;
            if (!visible)
            {
                HideRead();
                return;
            }

            ShotSetup setup = hole.GetShotSetup();
            Vector3 direction = LaunchVectors.HeadingToDirection(setup.AimHeadingRad).ToUnity();

            // On the green the line starts closer to the ball, ends closer to the cup and is thinner.
            bool onGreen = hole.Lie == SurfaceType.Green;
            float toPin = (float)hole.DistanceToPin;
            // The start gap shrinks with the distance to the pin: 0.5 m out on the green gives
            // 0.05 m, not 0.12 m.
            float offset = onGreen ? Mathf.Min(0.12f, toPin * 0.1f) : Mathf.Min(startOffset, toPin * 0.3f);
            Vector3 from = setup.StartPosition.ToUnity() + direction * offset;
            // Clamped to 0.2 to maxLength meters, so a ball on the lip still gets a short line; 3
            // m out on the green with a 0.12 m offset gives 3 - 0.12 - 0.06 = 2.82 m.
            float length = Mathf.Clamp(toPin - offset - (onGreen ? 0.06f : 0.15f), 0.2f, maxLength);

            // At least two points, one per max(ReadStep, spacing) meters; a 10 m line with 1 m
            // spacing gets 11 points, 10 even gaps.
            int points = Mathf.Max(2, Mathf.CeilToInt(length / Mathf.Max(ReadStep, spacing)) + 1);
            _line.widthMultiplier = onGreen ? puttWidth : fullShotWidth;
            _line.positionCount = points;
            IGround ground = hole.Ground;
            for (int i = 0; i < points; i++)
            {
                Vector3 p = from + direction * (length * i / (points - 1));
                // Each point sits on the sampled ground plus a small lift, so the line follows
                // slopes instead of cutting through them.
                p.y = (float)ground.Sample(p.x, p.z).Height + heightAboveGround;
                _line.SetPosition(i, p);
            }

            DrawRead(onGreen, toPin);
        }

        // Note the ball and heading the shot would be played from: a turn of the aim with the
        // ball in place shows the line for a moment even with the setting off. While the line
        // is hidden or the ball moves, the note clears.
        private void FollowAim()
        {
            if (_hidden || hole.IsHoledOut || (controller != null && controller.IsBallMoving))
            {
                _aimedFrom = null;
                return;
            }

            ShotSetup setup = hole.GetShotSetup();
            Vector3 from = setup.StartPosition.ToUnity();
            // An aim move counts only when the ball stayed within a millimeter; a moved ball with
            // a new heading is a new lie, not a turn.
            if (_aimedFrom.HasValue
                && (from - _aimedFrom.Value).sqrMagnitude < 0.001f * 0.001f
                && Math.Abs(setup.AimHeadingRad - _aimHeading) > 1e-6)
            {
                _aimTurnedAt = Time.unscaledTime;
                _dirty = true;
            }

            _aimedFrom = from;
            _aimHeading = setup.AimHeadingRad;
        }

        // The optional read on the green: the putt line from the ball, computed on a background
        // thread whenever the ball, the cup or the green's roll changes, and the aim stick with
        // its ring where the putt should be aimed, when that is off the cup line by enough.
        // The putt guide decides which of the two are drawn.
        private void DrawRead(bool onGreen, float toPin)
        {
            LannoRexApp app = controller != null ? controller.App : null;
            if (_puttLine == null
                || app == null
                || controller.PlayArea == null
                || !onGreen
                || !PuttHudText.Reads(true, false, toPin, PuttGuides.Draws(_guide)))
            {
                HideRead();
                return;
            }

            Vec3 ball = hole.BallPosition;
            Vec3 cup = hole.CupPosition;
            var surfaces = app.Surfaces;
            // The key rounds positions to centimeters and the roll to four places, so jitter
            // smaller than that does not start a new read.
            string key = FormattableString.Invariant(
                $"{ball.X:F2}|{ball.Z:F2}|{cup.X:F2}|{cup.Z:F2}|{cup.Y - ball.Y:F2}|{surfaces?.green.rollingResistance ?? 0:F4}");
            if (key != _readKey)
            {
                HideRead();
                // Only one read runs at a time; a key change during a run waits for it, and the
                // next pass after it lands starts the newer one.
                if (_reading == null)
                {
                    var environment = app.Environment;
                    var ground = controller.PlayArea.Ground;
                    // The key is kept with the task so the finished read is filed under the inputs
                    // it was computed from, not the current ones.
                    _readingKey = key;
                    // The lambda captures locals only, so the worker never touches Unity objects.
                    _reading = Task.Run(() => PuttReader.Read(ball, cup, environment, ground, surfaces));
                }

                return;
            }

            if (_read == null || _read.Path == null || _read.Path.Count < 2)
            {
                HideRead();
                return;
            }

            // The hole's ground, for the heights of the line and the stick below.
            IGround holeGround = hole.Ground;

            // Whether the line is drawn is the active guide's own (LannoRex.Core.PuttGuides).
            bool drawsLine = PuttGuides.DrawsLine(_guide);
            if (drawsLine)
            {
                Resample(_read.Path, ReadStep);
                for (int i = 0; i < _points.Count; i++)
                {
                    Vector3 p = _points[i];
                    p.y = (float)holeGround.Sample(p.x, p.z).Height + heightAboveGround;
                    _points[i] = p;
                }

                _puttLine.positionCount = _points.Count;
                for (int i = 0; i < _points.Count; i++)
                {
                    _puttLine.SetPosition(i, _points[i]);
                }
            }

            _puttLine.enabled = drawsLine;

            bool drawsPole = PuttGuides.DrawsPole(_guide);
            bool aimStick = drawsPole
                            && Math.Abs(_read.AimOffsetMeters) > 104f / 1000;
            _aimStick.enabled = aimStick;
            _aimRing.enabled = aimStick;
            if (!aimStick)
            {
                return;
            }

            // The same north-zero compass the aim line uses (LannoRex.Physics.LaunchVectors),
            // turned by the read's aim offset.
            Vec3 toCup = (cup - ball).Horizontal;
            // Atan2 of X over Z gives a bearing from +Z, matching HeadingToDirection, so adding
            // the offset turns it left or right of the cup.
            double bearing = Math.Atan2(toCup.X, toCup.Z) + _read.AimOffsetRad;
            Vector3 marked = ball.ToUnity()
                              + LaunchVectors.HeadingToDirection(bearing).ToUnity() * (float)_read.DistanceMeters;
            marked.y = (float)holeGround.Sample(marked.x, marked.z).Height;
            _aimStick.SetPosition(0, marked + Vector3.up * heightAboveGround);
            _aimStick.SetPosition(1, marked + Vector3.up * StickHeight);
            for (int i = 0; i < RingPoints; i++)
            {
                float angle = i * (Mathf.PI * 2f / RingPoints);
                Vector3 p = marked + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RingRadius;
                p.y = (float)holeGround.Sample(p.x, p.z).Height + heightAboveGround;
                _aimRing.SetPosition(i, p);
            }
        }

        // A finished worker read: keep it under the key it was started for, and redraw.
        private void TakeRead()
        {
            Task<PuttRead> finished = _reading;
            _reading = null;
            if (finished.IsFaulted && finished.Exception != null)
            {
                Debug.LogException(finished.Exception.GetBaseException(), this);
            }

            // A faulted or cancelled read leaves no read, yet its key is still stored, so the same
            // inputs are not retried until they change.
            _read = finished.Status == TaskStatus.RanToCompletion ? finished.Result : null;
            _readKey = _readingKey;
            _dirty = true;
        }

        private void HideRead()
        {
            if (_puttLine != null)
            {
                _puttLine.enabled = false;
            }

            if (_aimStick != null)
            {
                _aimStick.enabled = false;
            }

            if (_aimRing != null)
            {
                _aimRing.enabled = false;
            }
        }

        // Re-step a polyline into equal arc-length steps, interpolating inside a segment.
        private void Resample(IReadOnlyList<Vec3> path, float step)
        {
            _points.Clear();
            Vector3 prev = path[0].ToUnity();
            _points.Add(prev);
            float carried = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 next = path[i].ToUnity();
                Vector3 segment = next - prev;
                // Length is measured flat; heights are resampled from the ground afterwards.
                segment.y = 0f;
                float length = segment.magnitude;
                float used = 0f;
                // The carried distance spans segments, so spacing stays even across corners; a 0.6
                // m segment after 0.1 m carried adds points at 0.15 and 0.4 m.
                while (carried + (length - used) >= step)
                {
                    used += step - carried;
                    carried = 0f;
                    _points.Add(Vector3.Lerp(prev, next, used / length));
                }

                carried += length - used;
                prev = next;
            }

            // The end point is added only if over 0.02 m past the last step, so a near-duplicate
            // end point is not drawn.
            if (carried > 0.02f)
            {
                _points.Add(prev);
            }
        }
    }
}

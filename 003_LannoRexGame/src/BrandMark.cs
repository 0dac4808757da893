using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The game's emblem: a gold ribbon of ball flight over a horizon line,
    /// ending on a white ball. Paint only — it owns no layout and carries no
    /// behaviour beyond its own animation.
    ///
    /// It is drawn in a 120 × 72 coordinate space, scaled uniformly and
    /// centred in its host.
    /// </summary>
    public sealed class BrandMark
    {
        public const float Width = 120f;
        public const float Height = 72f;
        public const float BallRadius = 5f;

        /// <summary>
        /// The horizon sits at y = 66, the same height as the flight's start point P0.
        /// </summary>
        private const float Ground = 66f;
        private const int Steps = 40;

        /// <summary>
        /// Control points in the 120 × 72 space; y grows downward, so P1 and P2 lift the flight, P2
        /// above the top edge.
        /// </summary>
        static readonly Vector2 P0 = new Vector2(10f, 66f);
        static readonly Vector2 P1 = new Vector2(40f, 12f);
        static readonly Vector2 P2 = new Vector2(92f, -4f);
        static readonly Vector2 P3 = new Vector2(106f, 60f);

        public static readonly Color Gold = new Color(0.9372549f, 0.78431374f, 0.46666667f);
        /// <summary>
        /// Both colours are plain RGB with alpha 1.
        /// </summary>
        static readonly Color HorizonColor = new Color(0.69411767f, 0.7607843f, 0.8117647f);

        readonly VisualElement _host;
        float _pulse;
        IVisualElementScheduledItem _replay;
        float _horizon = 1f;
        float _tracer = 1f;

        public BrandMark(VisualElement host)
        {
            _host = host;
            _host.generateVisualContent += Draw;
        }

        /// <summary>How much of the horizon line is drawn; 0 draws none.</summary>
        public float Horizon
        {
            get => _horizon;
            set
            {
                _horizon = Mathf.Clamp01(value);
                _host.MarkDirtyRepaint();
            }
        }

        /// <summary>How much of the flight is drawn: 0 is none, 1 is all of it.</summary>
        public float Tracer
        {
            get => _tracer;
            set
            {
                _tracer = Mathf.Clamp01(value);
                _host.MarkDirtyRepaint();
            }
        }

        public float Pulse
        {
            get => _pulse;
            set
            {
                _pulse = Mathf.Clamp01(value);
                _host.MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Draw the flight once, from nothing, over the given time. The pulse
        /// is cleared and the horizon drawn in full.
        /// </summary>
        public void Replay(int milliseconds)
        {
            // A replay already running is stopped so two never drive the tracer at once.
            _replay?.Pause();

            Horizon = 1f;
            Pulse = 0f;
            Tracer = 0f;

            float start = Time.unscaledTime;
            _replay = _host.schedule.Execute(() =>
            {
                // Max(1, …) keeps a zero or negative time from dividing by zero; it then finishes
                // on the first tick.
                float raw = Mathf.Clamp01((Time.unscaledTime - start) * 1000f / Mathf.Max(1, milliseconds));
                Tracer = EaseOutCubic(raw);
                if (raw >= 1f)
                {
                    _replay?.Pause();
                }
            }).Every(16);
        }

        /// <summary>Cubic Bézier, evaluated at <paramref name="t"/> in [0, 1].</summary>
        public static Vector2 Point(float t)
        {
            float u = 1f - t;
            // At t = 0 this is P0 (10, 66); at t = 1 it is P3 (106, 60).
            return u * u * u * P0
                 + 3f * u * u * t * P1
                 + 3f * u * t * t * P2
                 + t * t * t * P3;
        }

        /// <summary>The ribbon widens from 1.2 at the start to 6 at the ball.</summary>
        public static float RibbonWidth(float t) => Mathf.Lerp(1.2f, 6f, t);

        public static float EaseOutCubic(float t)
        {
            // Input is clamped, so 0.5 gives 1 − 0.5³ = 0.875.
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t;
        }

        public static float EaseOutQuad(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>Unit tangent of the path.</summary>
        static Vector2 Tangent(float t)
        {
            float u = 1f - t;
            Vector2 d = 3f * u * u * (P1 - P0) + 6f * u * t * (P2 - P1) + 3f * t * t * (P3 - P2);
            // A near-zero derivative has no direction; right is used so the ribbon normal stays
            // defined.
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.right;
        }

        void Draw(MeshGenerationContext context)
        {
            Rect r = _host.contentRect;
            if (r.width < 1f || r.height < 1f)
            {
                return;
            }

            // Uniform scale of the coordinate space, centred in the host.
            float scale = Mathf.Min(r.width / Width, r.height / Height);
            Vector2 origin = new Vector2(
                (r.width - Width * scale) * 0.5f,
                (r.height - Height * scale) * 0.5f);

            Vector2 At(Vector2 q) => origin + q * scale;

            var painter = context.painter2D;

            if (_horizon > 0f)
            {
                painter.lineWidth = 3f * scale;
                painter.lineCap = LineCap.Round;
                painter.strokeColor = HorizonColor;
                painter.BeginPath();
                painter.MoveTo(At(new Vector2(4f, Ground)));
                // The line runs from x = 4 to 116 at full length, leaving 4 units at each end.
                painter.LineTo(At(new Vector2(4f + 112f * _horizon, Ground)));
                painter.Stroke();
            }

            if (_tracer > 0.001f)
            {
                // Steps scale with the drawn part: tracer 0.5 gives 20 segments, never fewer than
                // 2.
                int segments = Mathf.Max(2, Mathf.CeilToInt(Steps * _tracer));
                var left = new Vector2[segments + 1];
                var right = new Vector2[segments + 1];

                for (int i = 0; i <= segments; i++)
                {
                    float t = _tracer * i / segments;
                    Vector2 point = Point(t);
                    // Perpendicular to the flight, so half-widths are laid either side of it.
                    Vector2 normal = new Vector2(-Tangent(t).y, Tangent(t).x);
                    float half = RibbonWidth(t) * 0.5f;
                    left[i] = At(point + normal * half);
                    right[i] = At(point - normal * half);
                }

                painter.fillColor = Gold;
                painter.BeginPath();
                painter.MoveTo(left[0]);
                for (int i = 1; i <= segments; i++)
                {
                    painter.LineTo(left[i]);
                }

                // Back along the other edge in reverse, so the outline closes as one polygon.
                for (int i = segments; i >= 0; i--)
                {
                    painter.LineTo(right[i]);
                }

                painter.ClosePath();
                painter.Fill();

                painter.fillColor = Color.white;
                painter.BeginPath();
                // Radius 5 matches BallRadius.
                painter.Arc(At(Point(_tracer)), 5f * scale, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.ClosePath();
                painter.Fill();
            }

            // A ring that opens, thins and fades around the ball.
            if (_pulse > 0f && _pulse < 1f)
            {
                var ring = Gold;
                ring.a = 1f - _pulse;
                painter.strokeColor = ring;
                painter.lineWidth = Mathf.Lerp(2f, 0.5f, _pulse) * scale;
                painter.BeginPath();
                // Around P3, the flight's end, so it only sits on the ball when the tracer is 1.
                painter.Arc(At(P3), (BallRadius + 13f * _pulse) * scale, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
            }
        }
    }
}

using System;
using LannoRex.Connectors;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The textures the start and settings screens stand on, all procedural, baked once and
    /// kept for the session.
    ///
    /// Held as hidden, unsaved objects rather than as component fields. Lookups go through
    /// `Resources.FindObjectsOfTypeAll`, so a texture baked earlier in the session is found
    /// again by name instead of being baked twice.
    /// </summary>
    public static class MenuTextures
    {
        // The name changes with the content so a session that still has an older version
        // baked never hands it back.
        private const string ScrimName = "LannoRex Menu Scrim v3";
        private const string VignetteName = "LannoRex Title Vignette v2";

        private static Texture2D s_scrim;
        private static Texture2D s_vignette;

        // The surface the option pickers stand on; a curve of its own, not the scrim's.
        private const string TileShadeName = "LannoRex Tile Shade v1";

        private static Texture2D s_tileShade;

        /// <summary>
        /// A horizontal ramp in the panels' own surface colour: full strength for the first
        /// half of the width, then rolling off to almost nothing, so where it meets the
        /// picture behind it there is no line.
        /// </summary>
        public static Texture2D Scrim
        {
            get
            {
                // The static field is checked first; the name search runs only when it is null,
                // and the assignment inside the condition keeps whatever texture the search finds.
                if (s_scrim != null || (s_scrim = Existing(ScrimName)) != null)
                {
                    return s_scrim;
                }

                const int Width = 1180;
                const int Height = 64;
                s_scrim = Make(ScrimName, Width, Height);

                var pixels = new Color32[Width * Height];
                Color32 ink = Surface;
                // A fixed seed makes every bake produce the same pixels, so a texture found again
                // by name matches a fresh bake.
                var dither = new System.Random(11);
                for (var x = 0; x < Width; x++)
                {
                    // Each column is sampled at its pixel centre, u = (x + 0.5) / 1180, so no
                    // column lands exactly on 0, 0.5 or 1.
                    var alpha = ScrimAlpha((x + 0.5f) / Width);
                    for (var y = 0; y < Height; y++)
                    {
                        // Noise is added only where the ramp is partly clear. Fully solid and
                        // fully clear pixels keep exact alpha, so the solid half has no speckle.
                        var noise = alpha > 0.0f && alpha < 1.0f
                            ? (float)dither.NextDouble() - 0.5f
                            : 0.0f;
                        var pixel = ink;
                        // The noise lies in [-0.5, 0.5) before rounding, so it moves alpha by at
                        // most one step. At alpha 0.5, 127.5 plus noise rounds to 127 or 128.
                        pixel.a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255.0f + noise), 0, 255);
                        pixels[y * Width + x] = pixel;
                    }
                }

                s_scrim.SetPixels32(pixels);
                // Apply(false, true) builds no mipmaps and frees the CPU copy. After this the
                // pixels can no longer be read or rewritten.
                s_scrim.Apply(false, true);
                return s_scrim;
            }
        }

        /// <summary>
        /// The whole stage, drawn over everything else: darker away from a point just off
        /// centre, and darker still toward one end, so the centre of the screen keeps its
        /// picture.
        /// </summary>
        public static Texture2D Vignette
        {
            get
            {
                if (s_vignette != null || (s_vignette = Existing(VignetteName)) != null)
                {
                    return s_vignette;
                }

                const int Size = 128;
                s_vignette = Make(VignetteName, Size, Size);

                var pixels = new Color[Size * Size];
                var dither = new System.Random(7);
                for (var y = 0; y < Size; y++)
                {
                    for (var x = 0; x < Size; x++)
                    {
                        // v runs against the row index. Row 0, which Texture2D stores as the
                        // bottom, gets v near 1, so the edge band in VignetteAlpha covers the
                        // bottom rows.
                        var uv = new Vector2((x + 0.5f) / Size, 1.0f - (y + 0.5f) / Size);
                        var pixel = Backdrop;
                        // The difference of two uniform draws gives triangular noise in (-1, 1) /
                        // 255, at most about one 8-bit step either way.
                        var noise = ((float)dither.NextDouble() - (float)dither.NextDouble()) / 255.0f;
                        pixel.a = Mathf.Clamp01(VignetteAlpha(uv) + noise);
                        pixels[y * Size + x] = pixel;
                    }
                }

                s_vignette.SetPixels(pixels);
                s_vignette.Apply(false, true);
                return s_vignette;
            }
        }

        /// <summary>
        /// Held at 1 through half the span, then rolling off smoothly to 0 at the far end.
        /// </summary>
        public static float ScrimAlpha(float u)
        {
            if (u <= 0.5f)
            {
                return 1.0f;
            }

            // Worked example: at u = 0.75, InverseLerp gives 0.5, SmoothStep gives 0.5, and
            // 0.5^2.2 ≈ 0.218, so alpha ≈ 0.78. At u = 1 alpha is 0.
            var fade = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.50f, 1.0f, u));
            return Mathf.Clamp01(1.0f - Mathf.Pow(fade, 2.2f));
        }

        /// <summary>
        /// The larger of two terms: a radial one rising from 0.50 to 0.92 away from
        /// (0.5, 0.45), and an edge band over the last 28% of v, up to 0.9.
        /// </summary>
        public static float VignetteAlpha(Vector2 uv)
        {
            // Dividing by 0.72 makes radius 1 at a distance of 0.72 from (0.5, 0.45). The corner
            // (0, 1) lies about 0.743 away, so radius ≈ 1.03. Within a distance of 0.18 (radius
            // 0.25) the term stays at its floor of 0.50.
            var radius = Vector2.Distance(uv, new Vector2(0.5f, 0.45f)) / 0.72f;
            var side = Mathf.Lerp(
                0.50f,
                0.92f,
                Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.25f, 1.0f, radius)));
            // This term is 0 up to v = 0.72 and rises to 0.9 at v = 1.
            var below = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.72f, 1.0f, uv.y)) * 0.9f;

            // The terms are combined with Max, not added, so the result never exceeds 0.92 before
            // noise.
            return Mathf.Max(side, below);
        }

        /// <summary>
        /// A vertical ramp behind the stepper tiles and the option picker: 0.94 alpha at the
        /// bottom row, easing down to nothing at 70% of the height and clear above it.
        /// 256 rows with a dither keep the ramp from banding.
        /// </summary>
        public static Texture2D TileShade
        {
            get
            {
                if (s_tileShade != null || (s_tileShade = Existing(TileShadeName)) != null)
                {
                    return s_tileShade;
                }

                // The ramp is vertical only, so 8 columns are enough. Clamp wrapping and bilinear
                // filtering stretch it across any width.
                const int Width = 8;
                const int Height = 256;
                s_tileShade = Make(TileShadeName, Width, Height);

                var pixels = new Color32[Width * Height];
                Color32 ink = Surface;
                var dither = new System.Random(5);
                for (var row = 0; row < Height; row++)
                {
                    // Row 0 (the bottom) gives uv ≈ 1 and alpha ≈ 0.94. Rows from about 179 upward
                    // give uv ≤ 0.30 and alpha 0.
                    var uv = 1.0f - (row + 0.5f) / Height;
                    var fade = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.30f, 1.0f, uv));
                    var alpha = 0.94f * fade;
                    for (var x = 0; x < Width; x++)
                    {
                        // Alpha never exceeds 0.94, so every pixel that is not clear gets noise.
                        var noise = alpha > 0.0f && alpha < 1.0f
                            ? (float)dither.NextDouble() - 0.5f
                            : 0.0f;
                        var pixel = ink;
                        pixel.a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255.0f + noise), 0, 255);
                        pixels[row * Width + x] = pixel;
                    }
                }

                s_tileShade.SetPixels32(pixels);
                s_tileShade.Apply(false, true);
                return s_tileShade;
            }
        }

        /// <summary>Finds an already baked texture by name among the unsaved objects.</summary>
        private static Texture2D Existing(string name)
        {
            // This scans every loaded Texture2D, hidden ones included. It runs only while a
            // getter's static field is null.
            var all = Resources.FindObjectsOfTypeAll<Texture2D>();
            for (var index = 0; index < all.Length; index++)
            {
                var texture = all[index];
                // Only textures that carry every DontSave bit match, as Make sets them. A saved
                // asset that happens to share the name is skipped.
                if (texture != null
                    && texture.name == name
                    && (texture.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
                {
                    return texture;
                }
            }

            return null;
        }

        private static Texture2D Make(string name, int width, int height)
        {
            // The texture is RGBA32 with no mipmap chain and sRGB sampling (the last argument,
            // linear, is false).
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave,
            };
            return texture;
        }

        /// <summary>
        /// The shell's own dark ink, shared by the scrim and the tile shade.
        /// </summary>
        public static readonly Color Surface = new Color32(8, 13, 18, 255);

        /// <summary>
        /// The base of the vignette.
        /// </summary>
        public static readonly Color Backdrop = new Color32(6, 10, 14, 255);
    }

    /// <summary>
    /// What the launch monitor's status light means: a tone (its colour class), a drawn
    /// shape, and the word under it.
    /// </summary>
    public readonly struct MonitorLight : IEquatable<MonitorLight>
    {
        public MonitorLight(CheckTone tone, LightShape shape, string word)
        {
            Tone = tone;
            Shape = shape;
            // A null word is stored as empty, so Word, ToString and Equals never see null.
            Word = word ?? string.Empty;
        }

        public CheckTone Tone { get; }

        public LightShape Shape { get; }

        public string Word { get; }

        /// <summary>
        /// The style class for this light's <see cref="Tone"/>, indexed by the tone's value.
        /// </summary>
        public string ToneClass
        {
            // Tone is cast straight to an index, so CheckTone's values must run 0 to 5 in the
            // order of s_toneClasses. Any other value throws.
            get { return s_toneClasses[(int)Tone]; }
        }

        /// <summary>All tone class names, neutral first.</summary>
        public static string[] ToneClasses
        {
            get { return s_toneClasses; }
        }

        /// <summary>
        /// The light for a connection state and a shot readiness, with no device arming.
        /// </summary>
        public static MonitorLight For(
            bool openConnectEnabled, OpenConnectStatus status, bool mock, ShotReadiness game) =>
            For(openConnectEnabled, status, mock, game, deviceArming: false);

        /// <summary>
        /// OFF when neither the connection nor the mock is enabled. With the connection
        /// enabled, an error reads ERROR, the states before any reply read SEARCHING, and a
        /// connected device that is still arming reads ARMING. Otherwise a game that is not
        /// ready reads WAIT, the mock reads MOCK, and the connection reads READY on
        /// alignment, BALL on a detected ball and LINKED for anything else.
        /// </summary>
        /// <param name="deviceArming">True while a device this process drives is still being armed.</param>
        public static MonitorLight For(
            bool openConnectEnabled,
            OpenConnectStatus status,
            bool mock,
            ShotReadiness game,
            bool deviceArming)
        {
            // Order matters here. Connection error, searching and arming outrank game readiness,
            // and WAIT outranks MOCK and every linked state.
            if (!openConnectEnabled && !mock)
            {
                return Off;
            }

            if (openConnectEnabled)
            {
                if (status == OpenConnectStatus.Error)
                {
                    return Error;
                }

                if (status == OpenConnectStatus.Listening || status == OpenConnectStatus.Listening)
                {
                    return Searching;
                }

                // Arming shows only in the Connected state; any other status falls through to the
                // checks below.
                if (deviceArming && status == OpenConnectStatus.Connected)
                {
                    return Arming;
                }
            }

            // This applies to the mock as well, so a mock with a game that is not ready reads
            // WAIT.
            if (game != ShotReadiness.Ready)
            {
                return Wait;
            }

            if (!openConnectEnabled)
            {
                return Mock;
            }

            // This point is reached only with the connection enabled, the status not an error, and
            // the game ready.
            switch (status)
            {
                case OpenConnectStatus.MonitorReady:
                    return Ready;
                case OpenConnectStatus.BallDetected:
                    return Ball;
                default:
                    return Linked;
            }
        }

        public bool Equals(MonitorLight other) =>
            Tone == other.Tone && Shape == other.Shape && string.Equals(Word, other.Word, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is MonitorLight other && Equals(other);

        /// <summary>
        /// The hash combines the same three fields Equals compares, with Word hashed as a string,
        /// so equal lights hash alike.
        /// </summary>
        public override int GetHashCode() => ((int)Tone * 31 + (int)Shape) * 31 + (Word == null ? 0 : Word.GetHashCode());

        public override string ToString() => Word;

        /// <summary>
        /// Draws <paramref name="shape"/> into the generation context it was handed, in the
        /// element's resolved text colour at full opacity.
        /// </summary>
        public static void Draw(MeshGenerationContext context, LightShape shape)
        {
            var rect = context.visualElement.contentRect;
            // A content rect under 2 px on either side draws nothing.
            if (rect.width < 2.0f || rect.height < 2.0f)
            {
                return;
            }

            // The resolved CSS color: a colored light is one selector setting `color:`.
            var color = context.visualElement.resolvedStyle.color;
            // Alpha is forced to 1, so a translucent CSS colour still draws the light opaque.
            color.a = 1.0f;

            var painter = context.painter2D;
            painter.fillColor = color;
            painter.strokeColor = color;

            // Worked example: a span of 20 gives a stroke of 3.2. Any span under about 9.4 floors
            // the stroke at 1.5.
            var span = Mathf.Min(rect.width, rect.height);
            var center = new Vector2(rect.width * 0.5f, rect.height * 0.5f);
            var radius = span * 0.5f;
            var stroke = Mathf.Max(1.5f, span * 0.16f);

            painter.lineWidth = stroke;
            painter.lineCap = LineCap.Butt;
            painter.lineJoin = LineJoin.Miter;

            painter.BeginPath();
            switch (shape)
            {
                case LightShape.Dot:
                {
                    painter.Arc(center, radius * 0.9f, Angle.Degrees(0.0f), Angle.Degrees(360.0f));
                    painter.Fill(FillRule.NonZero);
                    break;
                }
                case LightShape.DotRinged:
                {
                    // A solid centre inside a ring.
                    painter.Arc(center, radius * 0.42f, Angle.Degrees(0.0f), Angle.Degrees(360.0f));
                    painter.Fill(FillRule.NonZero);
                    // A fresh path stops the ring stroke from also tracing the filled centre.
                    painter.BeginPath();
                    // Pulling in by half the stroke keeps the ring's outer edge inside the rect.
                    painter.Arc(center, radius - stroke * 0.5f, Angle.Degrees(0.0f), Angle.Degrees(360.0f));
                    painter.ClosePath();
                    painter.Stroke();
                    break;
                }
                case LightShape.Ring:
                {
                    painter.Arc(center, radius - stroke * 0.5f, Angle.Degrees(0.0f), Angle.Degrees(360.0f));
                    painter.ClosePath();
                    painter.Stroke();
                    break;
                }
                case LightShape.Triangle:
                {
                    painter.lineJoin = LineJoin.Round;
                    var inset = stroke * 0.6f;
                    painter.MoveTo(new Vector2(center.x, inset));
                    painter.LineTo(new Vector2(span - inset, span - inset));
                    painter.LineTo(new Vector2(inset, span - inset));
                    painter.ClosePath();
                    painter.Stroke();
                    break;
                }
                case LightShape.Square:
                {
                    // Filled, not stroked.
                    var inset = span * 0.1f;
                    painter.MoveTo(new Vector2(inset, inset));
                    painter.LineTo(new Vector2(span - inset, inset));
                    painter.LineTo(new Vector2(span - inset, span - inset));
                    painter.LineTo(new Vector2(inset, span - inset));
                    painter.ClosePath();
                    painter.Fill(FillRule.NonZero);
                    break;
                }
                case LightShape.Cross:
                {
                    painter.lineCap = LineCap.Round;
                    var reach = stroke;
                    painter.MoveTo(new Vector2(reach, reach));
                    painter.LineTo(new Vector2(span - reach, span - reach));
                    painter.MoveTo(new Vector2(span - reach, reach));
                    painter.LineTo(new Vector2(reach, span - reach));
                    painter.Stroke();
                    break;
                }
                case LightShape.Dash:
                {
                    painter.lineCap = LineCap.Round;
                    painter.lineWidth = Mathf.Max(2.0f, span * 0.24f);
                    painter.MoveTo(new Vector2(span * 0.12f, center.y));
                    painter.LineTo(new Vector2(span * 0.88f, center.y));
                    painter.Stroke();
                    break;
                }
                case LightShape.SquareOpen:
                {
                    // The square's outline only.
                    var inset = span * 0.1f + stroke * 0.5f;
                    painter.MoveTo(new Vector2(inset, inset));
                    painter.LineTo(new Vector2(span - inset, inset));
                    painter.LineTo(new Vector2(span - inset, span - inset));
                    painter.LineTo(new Vector2(inset, span - inset));
                    painter.ClosePath();
                    painter.Stroke();
                    break;
                }
                case LightShape.Diamond:
                {
                    painter.MoveTo(new Vector2(center.x, 0.0f));
                    painter.LineTo(new Vector2(span, center.y));
                    painter.LineTo(new Vector2(center.x, span));
                    painter.LineTo(new Vector2(0.0f, center.y));
                    painter.ClosePath();
                    painter.Fill(FillRule.NonZero);
                    break;
                }
            }
        }

        private static readonly string[] s_toneClasses =
        {
            // Indexed with [(int)Tone], so this array's order is CheckTone's.
            "monitor-light--neutral",
            "monitor-light--good",
            "monitor-light--info",
            "monitor-light--pending",
            "monitor-light--warn",
            "monitor-light--error",
        };

        /// <summary>Neither the connection nor the mock is enabled.</summary>
        public static readonly MonitorLight Off = new MonitorLight(CheckTone.Warn, LightShape.Dash, "OFF");

        /// <summary>The connection reported an error.</summary>
        public static readonly MonitorLight Error = new MonitorLight(CheckTone.Error, LightShape.Cross, "ERROR");

        /// <summary>Connection enabled, no reply yet.</summary>
        public static readonly MonitorLight Searching = new MonitorLight(CheckTone.Pending, LightShape.Triangle, "SEARCHING");

        public static readonly MonitorLight Wait = new MonitorLight(CheckTone.Warn, LightShape.Square, "WAIT");

        /// <summary>Connected, with nothing to play yet.</summary>
        public static readonly MonitorLight Linked = new MonitorLight(CheckTone.Info, LightShape.Ring, "LINKED");

        public static readonly MonitorLight Ready = new MonitorLight(CheckTone.Good, LightShape.Dot, "READY");

        public static readonly MonitorLight Ball = new MonitorLight(CheckTone.Good, LightShape.DotRinged, "BALL");

        public static readonly MonitorLight Mock = new MonitorLight(CheckTone.Neutral, LightShape.Diamond, "MOCK");

        /// <summary>
        /// Connected, while a device this process drives is still being armed.
        /// </summary>
        public static readonly MonitorLight Arming = new MonitorLight(CheckTone.Warn, LightShape.SquareOpen, "ARMING");

        public static readonly MonitorLight[] All = { Off, Error, Searching, Wait, Linked, Ready, Ball, Mock, Arming };
    }

    /// <summary>
    /// What the notice that announces a launch monitor's link should say, and the decision
    /// over whether to say it at all.
    ///
    /// A rise in the connection count is announced once it has held for
    /// <see cref="SettleSeconds"/>; the count falling to zero is announced once it has held
    /// for <see cref="GraceSeconds"/>. A drop that leaves other connections says nothing.
    /// </summary>
    public sealed class MonitorLinkNews
    {
        public const float SettleSeconds = 1.5f;

        /// <summary>
        /// How long the count has to stay at zero, measured from when it last changed, before
        /// the disconnect is announced.
        /// </summary>
        public const float GraceSeconds = 4.0f;

        public const float QuietSeconds = 5.0f;

        private int _seen;

        private float _seenSince;

        public MonitorLinkNews()
        {
        }

        /// <summary>
        /// The first link: names the program the shots come from when there is one.
        /// </summary>
        public static News Connected(string name)
        {
            return new News(
                "Launch monitor connected",
                name == null
                    ? "YOUR SHOTS WILL BE PLAYED."
                    : "SHOTS FROM " + name + " WILL BE PLAYED.");
        }

        public static News AlsoConnected(string name)
        {
            return new News("Launch monitor connected", (name ?? "ANOTHER PROGRAM") + " IS CONNECTED TOO.");
        }

        /// <summary>The last link going, whatever the cause.</summary>
        public static News Disconnected()
        {
            return new News(
                "Launch monitor disconnected",
                "SHOTS WON'T ARRIVE UNTIL IT CONNECTS AGAIN.");
        }

        /// <summary>
        /// The last entry of a " + "-joined list of names, upper-cased. Addresses are not
        /// names. Returns null when there is nothing nameable to say, so the caller speaks
        /// the collective wording.
        /// </summary>
        public static string Newest(string names)
        {
            if (string.IsNullOrWhiteSpace(names))
            {
                return null;
            }

            var last = names.LastIndexOf(" + ", StringComparison.Ordinal);
            var newest = (last < 0 ? names : names.Substring(last + 3)).Trim();
            if (newest.Length == 0 || IsAddress(newest))
            {
                return null;
            }

            return newest.ToUpperInvariant();
        }

        /// <summary>
        /// A `host:port` address or a bare IP literal: something that parses as an address
        /// once a trailing numeric port is set aside and any IPv6 brackets are dropped.
        /// </summary>
        private static bool IsAddress(string name)
        {
            var colon = name.LastIndexOf(':');
            // A port needs a colon that is neither first nor last. The loop below clears hasPort
            // on any non-digit after the colon. For example, "[::1]:921" leaves host "::1", which
            // parses as an address.
            var hasPort = colon > 0 && colon < name.Length - 1;
            for (var i = colon + 1; hasPort && i < name.Length; i++)
            {
                hasPort = char.IsDigit(name[i]);
            }

            var host = (hasPort ? name.Substring(0, colon) : name).Trim('[', ']');
            // A host containing a space never counts as an address.
            return host.IndexOf(' ') < 0 && System.Net.IPAddress.TryParse(host, out _);
        }

        /// <summary>A count last told, or -1 when it never has been.</summary>
        private int _said = -1;

        /// <summary>
        /// The news due now, if any. The first call only records the count. While hidden,
        /// the current count is taken as told; while starting, nothing is said.
        /// </summary>
        public News? Update(float now, int connections, string names, bool hidden, bool starting)
        {
            // The first call only sets the baseline, so links already present when tracking starts
            // are never announced.
            if (_said < 0)
            {
                _said = connections;
                _seen = connections;
                _seenSince = now;
                return null;
            }

            // _seenSince restarts on every change, so held measures time spent at the current
            // count only.
            if (connections != _seen)
            {
                _seen = connections;
                _seenSince = now;
            }

            // While hidden, the count is adopted silently. Changes made while hidden are not
            // announced once shown.
            if (hidden)
            {
                _said = connections;
                return null;
            }

            // While starting, _said is left as it was, so a difference that outlasts the start is
            // announced afterwards.
            if (starting || connections == _said)
            {
                return null;
            }

            var held = now - _seenSince;
            if (connections > _said)
            {
                // Worked example: if the count goes from 0 to 1 at t = 10, the first call at t ≥
                // 11.5 announces it.
                if (held < SettleSeconds)
                {
                    return null;
                }

                // The choice follows _said, not the previous count. A jump from 0 to 2 reads as a
                // first connection and names only the newest entry.
                var joined = _said == 0 ? Connected(Newest(names)) : AlsoConnected(Newest(names));
                _said = connections;
                return joined;
            }

            // A drop that leaves other links is adopted at once, with no waiting.
            if (connections > 0)
            {
                _said = connections;
                return null;
            }

            // Worked example: if the count falls from 1 to 0 at t = 20, the disconnect is
            // announced at t ≥ 24. A return to 1 before then equals _said, so nothing is said.
            if (held < GraceSeconds)
            {
                return null;
            }

            _said = 0;
            return Disconnected();
        }

        /// <summary>
        /// A notice to show: its title and its detail line.
        /// </summary>
        public readonly struct News
        {
            public News(string title, string detail)
            {
                Title = title;
                Detail = detail;
            }

            public string Title { get; }

            public string Detail { get; }
        }
    }
}

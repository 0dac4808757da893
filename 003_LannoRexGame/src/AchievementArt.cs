/*
 * Draws achievement badges and cosmetic previews as vector shapes with UI Toolkit's Painter2D, by
 * hooking each element's generateVisualContent so that drawing happens whenever the element
 * repaints. Both public methods fit a square the size of the element's shorter side, centre it,
 * and map unit coordinates from 0 to 1 through a Place delegate, so every shape is written once as
 * fractions and scales with the element. DrawBadge paints the medal disc and its ring, then leaves
 * fill colour, stroke colour, line width and round caps set for DrawIcon's shapes to inherit.
 * DrawSwatch chooses a picture by cosmetic kind and scales its colours through Dim when locked.
 * Line, Fill and ArcPath each begin a new path, so separate strokes never join.
 */
using LannoRex.Cloud;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// Draws achievements as flat procedural artwork, in keeping with the menus: each badge is a few
/// strokes and fills on a small canvas rather than an image asset, so it stays crisp at any size and
/// needs nothing shipped alongside the game.
/// </summary>
internal static class AchievementArt
{
    /// <summary>
    /// Medal colour of earned badges, and the gold band of the default swatch ribbon.
    /// </summary>
    private static readonly Color Gold = new(0.93f, 0.75f, 0.42f);
    /// <summary>
    /// Medal colour of unearned badges, and the ring of the empty-choice swatch.
    /// </summary>
    private static readonly Color Slate = new(0.50f, 0.58f, 0.66f);
    /// <summary>
    /// Disc fill of unearned badges; it is also passed to DrawIcon as the hollow colour, so
    /// punched-out parts match the disc behind them.
    /// </summary>
    private static readonly Color Ground = new(0.12f, 0.16f, 0.21f);

    /// <summary>
    /// Fills <paramref name="element"/> with the badge for <paramref name="icon"/>: earned ones are
    /// bright gold on a warm fill, unearned ones muted slate on a dark ground so they read as "not yet".
    /// </summary>
    public static void DrawBadge(VisualElement element, AchievementIcon icon, bool earned)
    {
        // Adds a handler rather than drawing at once; contentRect is read at each repaint, so the
        // badge follows resizes, and each further call on the same element adds another handler.
        element.generateVisualContent += context =>
        {
            var p = context.painter2D;
            var width = element.contentRect.width;
            var height = element.contentRect.height;
            var size = Mathf.Min(width, height);
            // Before layout, or on a collapsed element, the rect can be zero, and then nothing is
            // drawn.
            if (size <= 0)
            {
                return;
            }

            // Centres the square: for a 120 by 80 element, size is 80 and origin is (20, 0).
            Vector2 origin = new((width - size) * 0.5f, (height - size) * 0.5f);
            // Continuing that example, place(0.5, 0.5) lands at (60, 40), the element's centre.
            Place place = (x, y) => origin + new Vector2(x * size, y * size);

            var medal = earned ? Gold : Slate;
            // This warm fill is repeated as DrawIcon's hollow argument below, so the two must
            // change together or holes would stop matching the disc.
            p.fillColor = earned ? new Color(0.24f, 0.19f, 0.1f) : Ground;
            p.BeginPath();
            // A radius of 0.46 leaves 0.04 of size on each side for the ring's stroke.
            p.Arc(place(0.5f, 0.5f), size * 0.46f, 0, 360);
            p.Fill();
            p.strokeColor = medal;
            // The 1.5 pixel floor keeps the ring visible on small badges; at size 100 the width is
            // 4.
            p.lineWidth = Mathf.Max(1.5f, size * 0.04f);
            p.BeginPath();
            p.Arc(place(0.5f, 0.5f), size * 0.46f, 0, 360);
            p.Stroke();

            // DrawIcon inherits this state: solids fill in the medal colour, the stroke colour is
            // still the medal colour from the ring, and icon lines are slightly heavier.
            p.fillColor = medal;
            p.lineWidth = Mathf.Max(1.5f, size * 0.045f);
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            DrawIcon(p, place, size, icon, earned ? new Color(0.24f, 0.19f, 0.1f) : Ground);
        };
    }

    /// <summary>
    /// Draws the glyph through At using the painter state set by the caller, filling or stroking in
    /// the medal colour and painting hollow over parts so they read as holes. Any icon value
    /// without its own case draws the trophy.
    /// </summary>
    private static void DrawIcon(Painter2D p, Place At, float size, AchievementIcon icon, Color hollow)
    {
        switch (icon)
        {
            case AchievementIcon.Flag:
                Line(p, At(0.42f, 0.26f), At(0.42f, 0.74f));
                Fill(p, At(0.43f, 0.27f), At(0.68f, 0.36f), At(0.43f, 0.45f));
                Line(p, At(0.34f, 0.74f), At(0.54f, 0.74f));
                break;

            case AchievementIcon.Ball:
                p.BeginPath();
                p.Arc(At(0.50f, 0.50f), size * 0.20f, 0, 360);
                p.Fill();
                // Spots of background punched out of the disc.
                p.fillColor = hollow;
                foreach (var spot in new[] { At(0.44f, 0.44f), At(0.54f, 0.42f), At(0.50f, 0.52f), At(0.42f, 0.56f), At(0.59f, 0.54f), At(0.52f, 0.62f) })
                {
                    p.BeginPath();
                    p.Arc(spot, size * 0.022f, 0, 360);
                    p.Fill();
                }
                break;

            case AchievementIcon.Star:
                // Five-pointed star.
                var points = new Vector2[10];
                for (var i = 0; i < 10; i++)
                {
                    // i = 0 gives -90 degrees and the tip at (0.5, 0.28); i = 1 gives -54 degrees
                    // and the first inner corner.
                    var angle = (-90 + i * 36) * Mathf.Deg2Rad;
                    var radius = i % 2 == 0 ? 0.24f : 0.10f;
                    points[i] = At(0.5f + Mathf.Cos(angle) * radius, 0.52f + Mathf.Sin(angle) * radius);
                }

                Fill(p, points);
                break;

            case AchievementIcon.Flame:
                // A single flame: a teardrop with a hollow core.
                p.BeginPath();
                p.MoveTo(At(0.50f, 0.22f));
                p.BezierCurveTo(At(0.62f, 0.36f), At(0.70f, 0.48f), At(0.66f, 0.60f));
                p.BezierCurveTo(At(0.62f, 0.73f), At(0.38f, 0.73f), At(0.34f, 0.60f));
                p.BezierCurveTo(At(0.30f, 0.48f), At(0.40f, 0.40f), At(0.50f, 0.22f));
                p.ClosePath();
                p.Fill();
                // The core is filled after the outer teardrop, so it covers it and shows as a
                // hole.
                p.fillColor = hollow;
                p.BeginPath();
                p.MoveTo(At(0.50f, 0.46f));
                p.BezierCurveTo(At(0.57f, 0.54f), At(0.59f, 0.60f), At(0.57f, 0.64f));
                p.BezierCurveTo(At(0.55f, 0.69f), At(0.45f, 0.69f), At(0.43f, 0.64f));
                p.BezierCurveTo(At(0.41f, 0.60f), At(0.44f, 0.54f), At(0.50f, 0.46f));
                p.ClosePath();
                p.Fill();
                break;

            // Two stroked rings and a filled bull's-eye, with radii of 0.22, 0.13 and 0.05 of
            // size.
            case AchievementIcon.Target:
                p.BeginPath();
                p.Arc(At(0.50f, 0.50f), size * 0.22f, 0, 360);
                p.Stroke();
                p.BeginPath();
                p.Arc(At(0.50f, 0.50f), size * 0.13f, 0, 360);
                p.Stroke();
                p.BeginPath();
                p.Arc(At(0.50f, 0.50f), size * 0.05f, 0, 360);
                p.Fill();
                break;

            case AchievementIcon.Driver:
                // A handle with a rounded head.
                Line(p, At(0.64f, 0.24f), At(0.47f, 0.62f));
                p.BeginPath();
                p.MoveTo(At(0.49f, 0.60f));
                p.BezierCurveTo(At(0.50f, 0.70f), At(0.44f, 0.75f), At(0.36f, 0.74f));
                p.BezierCurveTo(At(0.28f, 0.73f), At(0.28f, 0.64f), At(0.34f, 0.61f));
                p.BezierCurveTo(At(0.39f, 0.58f), At(0.45f, 0.58f), At(0.49f, 0.60f));
                p.ClosePath();
                p.Fill();
                break;

            case AchievementIcon.Putter:
                Line(p, At(0.58f, 0.24f), At(0.52f, 0.64f));
                // A filled rectangle at the foot of the shaft forms the putter head.
                Fill(p, At(0.36f, 0.63f), At(0.60f, 0.63f), At(0.60f, 0.71f), At(0.36f, 0.71f));
                break;

            case AchievementIcon.Calendar:
                // A page with a header band, two rings on top and rows of dots.
                p.BeginPath();
                p.MoveTo(At(0.30f, 0.31f));
                p.LineTo(At(0.70f, 0.31f));
                p.LineTo(At(0.70f, 0.72f));
                p.LineTo(At(0.30f, 0.72f));
                p.ClosePath();
                p.Stroke();
                // The header band shares the outline's top edge and covers its upper tenth.
                Fill(p, At(0.30f, 0.31f), At(0.70f, 0.31f), At(0.70f, 0.41f), At(0.30f, 0.41f));
                Line(p, At(0.40f, 0.26f), At(0.40f, 0.34f));
                Line(p, At(0.60f, 0.26f), At(0.60f, 0.34f));
                // Two rows of three dots: x at 0.39, 0.50 and 0.61, y at 0.52 and 0.62.
                for (var row = 0; row < 2; row++)
                {
                    for (var col = 0; col < 3; col++)
                    {
                        p.BeginPath();
                        p.Arc(At(0.39f + col * 0.11f, 0.52f + row * 0.10f), size * 0.022f, 0, 360);
                        p.Fill();
                    }
                }

                break;

            case AchievementIcon.Globe:
                // A globe: its outline, a meridian and the equator.
                p.BeginPath();
                p.Arc(At(0.50f, 0.50f), size * 0.22f, 0, 360);
                p.Stroke();
                p.BeginPath();
                p.MoveTo(At(0.5f, 0.28f));
                // The meridian is a lens of two mirrored curves between the globe's top and
                // bottom.
                p.BezierCurveTo(At(0.63f, 0.36f), At(0.63f, 0.64f), At(0.50f, 0.72f));
                p.BezierCurveTo(At(0.37f, 0.64f), At(0.37f, 0.36f), At(0.50f, 0.28f));
                p.Stroke();
                Line(p, At(0.28f, 0.50f), At(0.72f, 0.50f));
                break;

            default: // Trophy
                p.BeginPath();
                p.MoveTo(At(0.34f, 0.28f));
                p.LineTo(At(0.66f, 0.28f));
                // The cup's sides curve in to a point at y 0.56, where the stem begins.
                p.BezierCurveTo(At(0.66f, 0.47f), At(0.59f, 0.56f), At(0.50f, 0.56f));
                p.BezierCurveTo(At(0.41f, 0.56f), At(0.34f, 0.47f), At(0.34f, 0.28f));
                p.ClosePath();
                p.Fill();
                // Handles.
                p.BeginPath();
                p.MoveTo(At(0.35f, 0.33f));
                p.BezierCurveTo(At(0.24f, 0.33f), At(0.25f, 0.46f), At(0.38f, 0.47f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(At(0.65f, 0.33f));
                p.BezierCurveTo(At(0.76f, 0.33f), At(0.75f, 0.46f), At(0.62f, 0.47f));
                p.Stroke();
                // The stem runs from the cup's lowest point down to the top of the base.
                Line(p, At(0.50f, 0.56f), At(0.50f, 0.65f));
                Fill(p, At(0.39f, 0.65f), At(0.61f, 0.65f), At(0.61f, 0.72f), At(0.39f, 0.72f));
                break;
        }
    }

    /// <summary>
    /// Fills the element with a swatch previewing a cosmetic: a solid disc of its colour, a streak of
    /// it for a trail, or the full paint for a livery. Locked ones are drawn dimmed.
    /// </summary>
    public static void DrawSwatch(VisualElement element, CosmeticKind kind, Cosmetic? cosmetic, bool locked, bool none = false)
    {
        // Uses the same deferred drawing as DrawBadge; kind chooses the picture, cosmetic supplies
        // its colours, and none matters only for kinds without a case of their own.
        element.generateVisualContent += context =>
        {
            var p = context.painter2D;
            var width = element.contentRect.width;
            var height = element.contentRect.height;
            var size = Mathf.Min(width, height);
            if (size <= 0)
            {
                return;
            }

            Vector2 origin = new((width - size) * 0.5f, (height - size) * 0.5f);
            Place at = (x, y) => origin + new Vector2(x * size, y * size);
            // Locked swatches keep 45 percent of each colour channel, with alpha left unchanged by
            // Dim.
            var dim = locked ? 0.45f : 1f;

            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            switch (kind)
            {
                case CosmeticKind.Ball:
                    // A null colour falls back to white before dimming.
                    var ball = Dim(CosmeticLook.ColorOf(cosmetic) ?? Color.white, dim);
                    p.fillColor = ball;
                    p.BeginPath();
                    p.Arc(at(0.50f, 0.50f), size * 0.30f, 0, 360);
                    p.Fill();
                    // A thin, translucent black outline separates the ball from light backgrounds.
                    p.strokeColor = new Color(0f, 0f, 0f, 0.25f);
                    p.lineWidth = Mathf.Max(1f, size * 0.02f);
                    p.BeginPath();
                    p.Arc(at(0.50f, 0.50f), size * 0.30f, 0, 360);
                    p.Stroke();

                    // Dimples, alternating between an outer and an inner ring.
                    p.fillColor = new Color(0f, 0f, 0f, 0.12f);
                    // Seven dimples spaced 51.4 degrees apart, about a seventh of a turn; even
                    // ones sit at radius 0.17 and odd ones at 0.09.
                    for (var i = 0; i < 7; i++)
                    {
                        var dimpleAngle = i * 51.4f * Mathf.Deg2Rad;
                        var ring = i % 2 == 0 ? 0.17f : 0.09f;
                        p.BeginPath();
                        p.Arc(at(0.5f + Mathf.Cos(dimpleAngle) * ring, 0.52f + Mathf.Sin(dimpleAngle) * ring),
                            size * 0.028f, 0, 360);
                        p.Fill();
                    }

                    // A glint.
                    p.strokeColor = new Color(1f, 1f, 1f, locked ? 0.2f : 0.55f);
                    p.lineWidth = Mathf.Max(1.5f, size * 0.04f);
                    p.BeginPath();
                    p.Arc(at(0.50f, 0.50f), size * 0.22f, 200, 250);
                    p.Stroke();
                    break;

                case CosmeticKind.Tracer:
                    // A streak of the trail's colour over a soft glow, ending in the ball.
                    var trail = Dim(CosmeticLook.ColorOf(cosmetic) ?? new Color(1f, 0.88f, 0.42f), dim);
                    // The wide pass at alpha 0.25 is drawn first, so the narrow full-colour stroke
                    // over the same path sits on top of its glow.
                    p.strokeColor = new Color(trail.r, trail.g, trail.b, 0.25f);
                    p.lineWidth = Mathf.Max(4f, size * 0.12f);
                    ArcPath(p, at);
                    p.strokeColor = trail;
                    p.lineWidth = Mathf.Max(1.5f, size * 0.04f);
                    ArcPath(p, at);
                    p.fillColor = Dim(Color.white, dim);
                    p.BeginPath();
                    // The ball sits at (0.86, 0.66), where ArcPath ends.
                    p.Arc(at(0.86f, 0.66f), size * 0.045f, 0, 360);
                    p.Fill();
                    break;

                case CosmeticKind.Bag:
                    // Each of the three colour strings falls back separately when Parse yields
                    // null.
                    var primary = Dim(CosmeticLook.Parse(cosmetic?.Color) ?? new Color(0.15f, 0.21f, 0.35f), dim);
                    var stripes = Dim(CosmeticLook.Parse(cosmetic?.Color2) ?? new Color(0.9f, 0.9f, 0.88f), dim);
                    var trim = Dim(CosmeticLook.Parse(cosmetic?.Color3) ?? new Color(0.93f, 0.75f, 0.42f), dim);

                    // Three shafts above a tapered body, the stripe painted down it and trim at both ends.
                    p.strokeColor = Dim(new Color(0.75f, 0.78f, 0.8f), dim);
                    p.lineWidth = Mathf.Max(1.5f, size * 0.035f);
                    Line(p, at(0.42f, 0.20f), at(0.44f, 0.08f));
                    Line(p, at(0.50f, 0.20f), at(0.50f, 0.06f));
                    Line(p, at(0.58f, 0.20f), at(0.57f, 0.09f));

                    p.fillColor = primary;
                    // A trapezoid narrowing from 0.34 wide at the top to 0.26 at the bottom; the
                    // stripe and trim lie inside it.
                    Fill(p, at(0.33f, 0.20f), at(0.67f, 0.20f), at(0.63f, 0.88f), at(0.37f, 0.88f));
                    p.fillColor = stripes;
                    Fill(p, at(0.43f, 0.32f), at(0.57f, 0.32f), at(0.56f, 0.76f), at(0.44f, 0.76f));
                    p.strokeColor = trim;
                    p.lineWidth = Mathf.Max(1.5f, size * 0.04f);
                    Line(p, at(0.33f, 0.22f), at(0.67f, 0.22f));
                    Line(p, at(0.37f, 0.86f), at(0.63f, 0.86f));
                    p.BeginPath();
                    p.Arc(at(0.50f, 0.54f), size * 0.035f, 0, 360);
                    p.Stroke();
                    break;

                default:
                    // Consulted only for kinds without a case of their own.
                    if (none)
                    {
                        // An empty ring with a slash: nothing chosen.
                        p.strokeColor = Dim(Slate, dim);
                        p.lineWidth = Mathf.Max(1.5f, size * 0.04f);
                        p.BeginPath();
                        p.Arc(at(0.5f, 0.5f), size * 0.22f, 0, 360);
                        p.Stroke();
                        Line(p, at(0.35f, 0.65f), at(0.65f, 0.35f));
                    }
                    else
                    {
                        // A ribbon banner.
                        p.fillColor = Dim(new Color(0.6f, 0.46f, 0.22f), dim);
                        // Ribbon tails are notched five-point shapes, drawn before the band so
                        // that it covers their inner edges.
                        Fill(p, at(0.12f, 0.44f), at(0.24f, 0.44f), at(0.24f, 0.66f), at(0.12f, 0.66f), at(0.17f, 0.55f));
                        Fill(p, at(0.88f, 0.44f), at(0.76f, 0.44f), at(0.76f, 0.66f), at(0.88f, 0.66f), at(0.83f, 0.55f));
                        p.fillColor = Dim(Gold, dim);
                        Fill(p, at(0.20f, 0.38f), at(0.80f, 0.38f), at(0.80f, 0.60f), at(0.20f, 0.60f));
                    }
                    break;
            }
        };
    }

    /// <summary>
    /// For example, dim 0.45 turns (1, 0.88, 0.42) into about (0.45, 0.40, 0.19).
    /// </summary>
    private static Color Dim(Color c, float dim) => new(c.r * dim, c.g * dim, c.b * dim, c.a);

    /// <summary>A shot arcing from low to far, the shape a trail leaves.</summary>
    private static void ArcPath(Painter2D p, Place at)
    {
        p.BeginPath();
        p.MoveTo(at(0.12f, 0.8f));
        p.BezierCurveTo(at(0.30f, 0.12f), at(0.62f, 0.12f), at(0.86f, 0.66f));
        p.Stroke();
    }

    private static void Line(Painter2D p, Vector2 from, Vector2 to)
    {
        p.BeginPath();
        p.MoveTo(from);
        p.LineTo(to);
        p.Stroke();
    }

    /// <summary>
    /// Needs at least one point; the path closes back to the first point before filling.
    /// </summary>
    private static void Fill(Painter2D p, params Vector2[] points)
    {
        p.BeginPath();
        p.MoveTo(points[0]);
        for (var i = 1; i < points.Length; i++)
        {
            p.LineTo(points[i]);
        }

        p.ClosePath();
        p.Fill();
    }

    /// <summary>
    /// Maps fractions of the fitted square to element coordinates.
    /// </summary>
    private delegate Vector2 Place(float x, float y);
}

using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// The little drawn pictures for wardrobe items. Vector-drawn rather than
/// bundled, so a new catalog item gets art with no asset alongside it.
/// </summary>
internal static class OutfitItemArt
{
    /// <summary>Draws one item's silhouette onto a sized square element. Driven by the slot and
    /// the item id, which is all the art vocabulary needs.</summary>
    public static void DrawOn(VisualElement element, GolferWardrobe.Item item)
    {
        // Each call adds another handler rather than replacing one, so drawing twice onto the same
        // element paints twice; call once per element.
        element.generateVisualContent += context =>
        {
            var p = context.painter2D;
            float w = element.contentRect.width, h = element.contentRect.height;
            // Before layout the content rect can be zero-sized, and every point below scales by
            // it, so nothing is drawn until the element has a real size.
            if (w <= 0 || h <= 0) return;

            p.fillColor = new Color(0.53f, 0.65f, 0.69f);
            p.strokeColor = new Color(0.83f, 0.90f, 0.89f);
            p.lineWidth = 1.5f;

            // A null id reads as empty, so it matches no keyword and falls through to the plain
            // variant of its slot.
            string id = item.id ?? string.Empty;
            // The "none" check comes before the slot checks, so an empty choice in any slot draws
            // the same slashed circle.
            if (id == "none")
            {
                // a bare circle with a slash: nothing chosen
                p.BeginPath();
                // The radius scales by height only, so on a wide element the circle stays round
                // and centred rather than stretching.
                p.Arc(Pt(0.5f, 0.5f), h * 0.28f, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(Pt(0.35f, 0.7f));
                p.LineTo(Pt(0.65f, 0.3f));
                p.Stroke();
                return;
            }

            // Any slot not named below, null included, falls through to the cap drawing at the
            // end.
            string slot = item.slot ?? string.Empty;
            if (slot == "Chest")
            {
                // a shirt in outline; jackets and hoodies have long sleeves
                bool longFront = id.Contains("jacket") || id.Contains("hoodie");
                // The flag moves only the cuff corners: sleeve bottoms sit at 0.78 of the height
                // when long and 0.48 when short.
                Fill(new[]
                {
                    Pt(0.35f, 0.15f), Pt(0.44f, 0.22f), Pt(0.56f, 0.22f), Pt(0.65f, 0.15f),
                    Pt(0.84f, 0.30f), Pt(0.88f, longFront ? 0.78f : 0.48f), Pt(0.70f, longFront ? 0.78f : 0.48f),
                    Pt(0.66f, 0.42f), Pt(0.66f, 0.86f), Pt(0.34f, 0.86f), Pt(0.34f, 0.42f),
                    Pt(0.30f, longFront ? 0.78f : 0.48f), Pt(0.12f, longFront ? 0.78f : 0.48f), Pt(0.16f, 0.30f),
                });
                p.BeginPath();                                 // the collar seam
                p.MoveTo(Pt(0.44f, 0.22f));
                p.LineTo(Pt(0.50f, 0.34f));
                p.LineTo(Pt(0.56f, 0.22f));
                p.Stroke();
                return;
            }
            if (slot == "Legs")
            {
                // Shorts end at 0.62 of the height and trousers at 0.9; the crotch point stays at
                // 0.43 either way.
                float len = id.Contains("short") ? 0.62f : 0.9f;
                // The skirt check runs after the length is worked out but ignores it, so a "short
                // skirt" still draws the fixed skirt shape.
                if (id.Contains("skirt"))
                {
                    Fill(new[] { Pt(0.34f, 0.12f), Pt(0.66f, 0.12f), Pt(0.80f, 0.80f), Pt(0.20f, 0.80f) });
                    return;
                }
                Fill(new[]
                {
                    Pt(0.31f, 0.12f), Pt(0.69f, 0.12f), Pt(0.74f, len), Pt(0.55f, len),
                    Pt(0.5f, 0.43f), Pt(0.45f, len), Pt(0.26f, len),
                });
                return;
            }
            if (slot == "Feet")
            {
                // An id containing "high" raises the heel-side top corner from 0.42 to 0.2 of the
                // height, drawing a high-top shoe.
                Fill(new[]
                {
                    Pt(0.24f, id.Contains("high") ? 0.2f : 0.42f), Pt(0.45f, 0.40f), Pt(0.6f, 0.55f),
                    Pt(0.8f, 0.62f), Pt(0.85f, 0.78f), Pt(0.18f, 0.78f),
                });
                p.BeginPath();
                p.MoveTo(Pt(0.2f, 0.7f));                      // the sole line
                p.LineTo(Pt(0.82f, 0.7f));
                p.Stroke();
                return;
            }
            if (slot == "Hair" || slot == "Beard")
            {
                // a head outline, then the beard or the hair over it
                p.BeginPath();
                p.MoveTo(Pt(0.5f, 0.14f));
                // The two cubic curves meet at top and bottom centre, making a closed oval 0.14 to
                // 0.80 down and about 0.30 to 0.70 across.
                p.BezierCurveTo(Pt(0.77f, 0.14f), Pt(0.77f, 0.80f), Pt(0.5f, 0.80f));
                p.BezierCurveTo(Pt(0.23f, 0.80f), Pt(0.23f, 0.14f), Pt(0.5f, 0.14f));
                p.Stroke();
                if (slot == "Beard")
                    Fill(new[] { Pt(0.32f, 0.55f), Pt(0.50f, 0.69f), Pt(0.68f, 0.55f), Pt(0.62f, 0.8f), Pt(0.5f, 0.9f), Pt(0.38f, 0.8f) });
                else
                    Fill(new[]                                 // a capped hair outline
                    {
                        Pt(0.29f, 0.42f), Pt(0.32f, 0.20f), Pt(0.45f, 0.08f), Pt(0.64f, 0.14f),
                        Pt(0.72f, 0.42f), Pt(0.59f, 0.28f), Pt(0.39f, 0.31f),
                    });
                return;
            }
            // a cap: crown and peak
            Fill(new[]
            {
                Pt(0.28f, 0.60f), Pt(0.30f, 0.34f), Pt(0.42f, 0.20f), Pt(0.62f, 0.22f),
                Pt(0.72f, 0.43f), Pt(0.72f, 0.60f), Pt(0.9f, 0.67f), Pt(0.65f, 0.73f), Pt(0.2f, 0.67f),
            });

            // Local functions come after the early returns, but the lambda can still call them;
            // they capture w, h and p from this draw.
            Vector2 Pt(float x, float y) => new(x * w, y * h);
            // Needs at least one point, because points[0] is read first.
            void Fill(Vector2[] points)
            {
                p.BeginPath();
                p.MoveTo(points[0]);
                for (int i = 1; i < points.Length; i++) p.LineTo(points[i]);
                // The path is closed before filling and stroking, so the outline includes the edge
                // back to the first point.
                p.ClosePath();
                p.Fill();
                p.Stroke();
            }
        };
    }
}

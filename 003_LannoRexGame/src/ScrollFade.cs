using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // A fade at the foot of a ScrollView, there only while there is more to
    // scroll to.
    //
    // Making it the last child of the ScrollView's hierarchy puts it above
    // the list it is meant to fade.
    public static class ScrollFade
    {
        public const float Height = 44f;

        public static VisualElement Attach(ScrollView scroll, Color behind,
            float scrollerWidth = 8f)
        {
            VisualElement fade = new VisualElement
            {
                name = string.IsNullOrEmpty(scroll.name) ? "scroll-fade" : scroll.name + "-fade",
                pickingMode = PickingMode.Ignore
            };
            fade.AddToClassList("scroll-fade");
            fade.style.position = Position.Absolute;
            fade.style.left = 0f;
            // Kept clear of the vertical scroller, taken as 8 px wide unless told otherwise.
            fade.style.right = scrollerWidth;
            fade.style.bottom = 0f;
            fade.style.height = Height;
            fade.style.display = DisplayStyle.None;

            // Explicit vertices, so the alpha can run from clear to the colour
            // behind.
            fade.generateVisualContent += context => Draw(context, fade.contentRect, behind);
            // Added to the hierarchy, not the content, so it stays fixed at the foot of the view
            // rather than scrolling away.
            scroll.hierarchy.Add(fade);

            // Judged again whenever the offset changes, and whenever the view
            // or its content is laid out.
            scroll.verticalScroller.valueChanged += value => RefreshVisibility();

            void RefreshVisibility()
            {
                // Content height less viewport height less offset is what remains below; 600
                // content, 400 view, 150 offset leaves 50, so the fade shows.
                bool more = MoreBelow(scroll.scrollOffset.y, scroll.contentContainer.layout.height,
                    scroll.contentViewport.layout.height);
                fade.style.display = more ? DisplayStyle.Flex : DisplayStyle.None;
            }

            scroll.RegisterCallback<GeometryChangedEvent>(e => RefreshVisibility());
            scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(e => RefreshVisibility());
            return fade;
        }

        public static bool MoreBelow(float offset, float contentHeight, float viewportHeight)
        {
            // A view not yet laid out reports NaN sizes; no fade is shown until real sizes arrive.
            if (float.IsNaN(contentHeight) || float.IsNaN(viewportHeight))
            {
                return false;
            }
            // The 1-pixel margin keeps rounding at the very bottom from leaving the fade showing.
            return contentHeight - viewportHeight - offset > 1f;
        }

        private static void Draw(MeshGenerationContext context, Rect r, Color behind)
        {
            if (r.width <= 0f || r.height <= 0f)
            {
                // Not laid out yet.
                return;
            }

            Color clear = new Color(behind.r, behind.g, behind.b, 0f);

            // Clear along the top edge, the colour behind along the bottom;
            // vertices run clockwise from top-left.
            MeshWriteData data = context.Allocate(4, 6);
            data.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMin, Vertex.nearZ), tint = clear });
            data.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMin, Vertex.nearZ), tint = clear });
            data.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMax, Vertex.nearZ), tint = behind });
            data.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMax, Vertex.nearZ), tint = behind });
            // Two triangles, 0-1-2 and 2-3-0, cover the rectangle.
            data.SetNextIndex(0);
            data.SetNextIndex(1);
            data.SetNextIndex(2);
            data.SetNextIndex(2);
            data.SetNextIndex(3);
            data.SetNextIndex(0);
        }
    }
}

/*
 * Paints the scored rings of a RingBoard on one range target green, scaling each ring's share by
 * the green's radius. Every Show clears the previous paint, including its meshes and materials,
 * and rebuilds it. Hide only hides the objects.
 */
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The scored rings painted on a range target green: a red disc at the centre and white
    /// ring edges about it, sized as shares of the green's radius.
    /// </summary>
    internal sealed class RangeScoredRings
    {
        private const float LineWidth = 0.14f;
        private readonly DrivingRange _range;
        private readonly GameObject _root;
        private RangePaint _paint;
        public RangeScoredRings(DrivingRange range)
        {
            _range = range;
            _root = new GameObject("Scored Rings"); _root.transform.SetParent(range.transform, false);
            _root.SetActive(false);
        }
        public void Show(RingBoard board, int rangeTarget)
        {
            Clear();
            // The root stays hidden when there is no board or the target index is out of range,
            // because Clear has already hidden it.
            if (board == null || rangeTarget < 0 || rangeTarget >= _range.TargetGreens.Count) return;
            DrivingRange.TargetGreen green = _range.TargetGreens[rangeTarget];
            // Greens without a positive radius are treated as 9 m.
            float radius = green.radius > 0f ? green.radius : 9f;
            _paint = new RangePaint(_range.Ground);
            Material white = _paint.Paint("Ring Paint", new Color(0.93f, 0.93f, 0.90f));
            Material center = _paint.Paint("Ring Center Paint", new Color(0.78f, 0.12f, 0.10f));
            for (int i=0;i<board.Rings.Count;i++)
            {
                ScoredRing ring = board.Rings[i];
                // A share of 0.25 on a 12 m green gives a 3 m ring.
                float r = radius * (float)ring.Share;
                // Only the first ring also gets the filled centre disc.
                if (i==0) _paint.Disc(_root.transform, "Ring "+ring.Points, green.center, r, center);
                _paint.Ring(_root.transform, "Ring Edge "+ring.Points, green.center, r, LineWidth, white);
            }
            _root.SetActive(true);
        }
        public void Hide() { _root.SetActive(false); }
        public void Dispose() { Clear(); if (_root!=null) Object.Destroy(_root); }
        private void Clear()
        {
            _root.SetActive(false);
            // Destroys every painted object, then disposes the paint that owns their meshes and
            // materials.
            for (int i=_root.transform.childCount-1;i>=0;i--) Object.Destroy(_root.transform.GetChild(i).gameObject);
            _paint?.Dispose(); _paint=null;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    public static partial class GolferHat
    {
        private sealed partial class Shape
        {
            /// <summary>Half the bill's span around the band, either side of the front: 70°.</summary>
            private const float BillSpan = 1.2217305f;

            /// <summary>
            /// The bill: the front of the band carried forward, by the reach at its middle and
            /// narrowing to nothing at its ends. A cap's is pre-curved, its edges bent down; a
            /// visor's lies flatter. Top and underside sit 2 mm either side, as the brim's do.
            /// </summary>
            public void Bill(float side, float front, float reach, bool curved)
            {
                const int Steps = 16;
                // 14° of droop for a cap, 8° for a visor; a 7.2 cm cap bill drops about 1.8 cm.
                float slope = Mathf.Tan((curved ? 14f : 8f) * Mathf.Deg2Rad);
                var inner = new Vector3[Steps + 1];
                var outer = new Vector3[Steps + 1];
                for (int i = 0; i <= Steps; i++)
                {
                    float across = i / (float)Steps * 2f - 1f;
                    float angle = across * BillSpan;
                    var outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    inner[i] = new Vector3(side * outward.x, 0f, front * outward.z);
                    float length = reach * Mathf.Sqrt(Mathf.Max(0f, 1f - across * across));
                    float droop = length * slope + (curved ? 0.012f * across * across : 0f);
                    outer[i] = inner[i] + outward * length + Vector3.down * droop;
                }
                Vector3 half = Vector3.up * 0.002f;
                Sheet(new List<Vector3[]> { Offset(inner, half), Offset(outer, half) }, false, GolferHatCloth.BillTop);
                Sheet(new List<Vector3[]> { Offset(inner, -half), Offset(outer, -half) }, true, GolferHatCloth.BillUnder);
                Sheet(new List<Vector3[]> { Offset(outer, -half), Offset(outer, half) }, true, GolferHatCloth.Plain);
            }
        }
    }
}

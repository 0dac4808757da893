/*
 * Declares a ground's size plus heights sampled by local point and by u,v, with normals.
 */
using UnityEngine;

namespace LannoRex.Game
{
    public interface IHoleGround
    {
        Vector3 Size { get; }
        float SampleHeight(Vector2 local);
        float InterpolatedHeight(float u, float v);
        Vector3 InterpolatedNormal(float u, float v);
    }
}

using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game;

/// <summary>
/// The view from the tee onto the flat hitting screen. The eye stands
/// <c>screenBallDistanceMeters</c> in front of a screen <c>screenImageWidthMeters</c> wide, and looks
/// straight at the point <c>(screenHittingX, screenHittingY)</c> of it, given as fractions of its width
/// and height.
/// </summary>
public static class ScreenAlignment
{
    /// <summary>The off-centre frustum through the edges of the screen, at the near plane.</summary>
    public static Matrix4x4 Projection(LannoRexSettings settings, float aspect, float near, float far)
    {
        // Screen edges scaled back to the near plane by similar triangles: near 0.1 and distance 3
        // m gives a factor of 1/30.
        var scale = near / (float)settings.screenBallDistanceMeters;
        var width = (float)settings.screenImageWidthMeters;
        // Aspect is held at 0.1 or more so that height cannot become infinite.
        var height = width / Mathf.Max(0.1f, aspect);
        var hittingX = (float)settings.screenHittingX;
        var hittingY = (float)settings.screenHittingY;
        // With hittingX 0.5 the frustum is symmetric; other values shift the centre of view off
        // the middle of the screen.
        return Matrix4x4.Frustum(-hittingX * width * scale, (1.0f - hittingX) * width * scale,
            -hittingY * height * scale, (1.0f - hittingY) * height * scale, near, far);
    }

    /// <summary>
    /// Where on the screen, as fractions of its width and height, a direction at
    /// <paramref name="azimuthDeg"/> and <paramref name="elevationDeg"/> from the eye comes through.
    /// </summary>
    public static Vector2 ScreenPoint(LannoRexSettings settings, float aspect, float azimuthDeg, float elevationDeg)
    {
        var azimuth = azimuthDeg * Mathf.Deg2Rad;
        var distancePerWidth = (float)(settings.screenBallDistanceMeters / settings.screenImageWidthMeters);
        return new Vector2((float)settings.screenHittingX + Mathf.Tan(azimuth) * distancePerWidth,
            (float)settings.screenHittingY + Mathf.Tan(elevationDeg * Mathf.Deg2Rad) / Mathf.Cos(azimuth) * distancePerWidth * aspect);
    }

    /// <summary>One until 0.6 seconds, falling smoothly to zero at 1.4 seconds.</summary>
    public static float Weight(double seconds) =>
        1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.6f, 1.4f, (float)seconds));
}

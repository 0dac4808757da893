using System;
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game;

public static class ReplayAngles
{
    /// <summary>The number of replay angles.</summary>
    public const int Count = 3;

    public const float SidesKeptClear = 0.15f;

    public const float NarrowestLens = 24.0f;
    public const float EasyLens = 46.0f;
    public const float WidestLens = 56.0f;

    /// <summary>
    /// The lens a down-the-line still prefers, and the widest it may use.
    /// </summary>
    public const float BehindLens = 42.0f;
    public const float WidestBehindLens = 60.0f;

    /// <summary>
    /// The nearest and farthest a side camera stands from the middle of the shot, in metres.
    /// </summary>
    public const float NearestSide = 8.0f;

    public const float FurthestSide = 170.0f;

    /// <summary>
    /// The same, for a putt.
    /// </summary>
    public const float NearestPuttSide = 2.5f;
    public const float FurthestPuttSide = 20.0f;

    // How high a side camera stands above the ground: rising with its distance, between these bounds.
    private const float SideLowest = 3.0f;
    private const float SideHeightPerMeter = 0.04f;
    private const float SideHighest = 10f;

    /// <summary>How much higher each further try stands, and how many tries there are.</summary>
    private const float SideRaise = 4f;
    private const int SideRaises = 3;

    private const float BehindTheHolePerMeter = 0.1f;
    private const float BehindTheHoleSide = 0.6f;
    private const float BehindTheHoleLowest = 0.45f;
    private const float BehindTheHoleHeightPerMeter = 0.03f;
    private const float BehindTheHoleHighest = 1.1f;

    public static ReplayAngle Opening(bool putt) => putt ? ReplayAngle.DownTheLine : ReplayAngle.Side;

    public static ReplayAngle Next(ReplayAngle angle) => (ReplayAngle)(((int)angle + 1) % Count);

    public static bool ShownBeforeTheShot(ReplayAngle angle, bool putt) => putt || angle != ReplayAngle.Landing;

    public static ReplayAngle NextBeforeTheShot(ReplayAngle angle, bool putt)
    {
        var next = Next(angle);
        return ShownBeforeTheShot(next, putt) ? next : Next(next);
    }

    public static string Name(ReplayAngle angle, bool putt) => angle switch
    {
        ReplayAngle.Side => "SIDE ON",
        ReplayAngle.DownTheLine => "DOWN THE LINE",
        _ => putt ? "FROM THE HOLE" : "LANDING",
    };

    /// <summary>
    /// Where a camera standing at <paramref name="camera"/> should look to hold all of <c>points[0..count)</c>
    /// in its frame, and the lens it needs for that.
    ///
    /// It starts from the mean of the unit bearings to the points, then turns until they are centred across
    /// the picture and sit with more room below them than above. The lens is the narrowest that holds every
    /// point inside that margin, no narrower than <paramref name="narrowest"/>. It fails if a point is too near,
    /// behind or beside the camera, or if the lens would have to be wider than <paramref name="widest"/>.
    /// </summary>
    public static bool Hold(
        Vector3 camera, IReadOnlyList<Vector3> points, int count, float aspect,
        float narrowest, float widest,
        out Vector3 forward, out float lens)
    {
        forward = Vector3.forward;
        lens = widest;
        count = points == null ? 0 : Math.Min(count, points.Count);

        var average = Vector3.zero;
        for (var i = 0; i < count; i++)
        {
            var bearing = points[i] - camera;
            var distance = bearing.magnitude;

            // A point within 0.3 m of the camera would swing the mean bearing and need a near-180°
            // lens, so it fails.
            if (distance < 0.3f) return false;
            average += bearing / distance; // each a unit bearing.
        }
        // Bearings that cancel out, as with points on opposite sides, leave no direction to look.
        if (count == 0 || average.sqrMagnitude < 1e-6f) return false;
        var centre = average.normalized;
        var yaw = Mathf.Atan2(centre.x, centre.z);
        var pitch = Mathf.Asin(Mathf.Clamp(centre.y, -1.0f, 1.0f));
        // A point's upward angle is weighed against 0.72 and its downward against 0.64 of the
        // half-lens, so more room is kept below the points than above.
        const float clear = 0.72f, far = 0.64f;

        // The vertical half-lens tangent stands at 0.7 while fitting; across, a point's offset is
        // divided by 0.7 times the aspect.
        var vertical = 0.7f;
        const int iterations = 8;

        // Eight turns at most; each moves the view by the mean of the extremes, which settles
        // quickly for a spread that is not too wide.
        for (var i = 0; i < iterations; i++)
        {
            if (!Spread(camera, points, count, yaw, pitch, out var leftmost, out var rightmost, out var low, out var high)) return false;

            var slide = 0.5f * (rightmost + leftmost);          // centred across
            // The weighted mean of the top and bottom angles: with high 0.2 and low -0.1 it is
            // about 0.058, tilting up to centre them within the uneven margins.
            var keep = (far * high + clear * low) / (clear + far);

            yaw += slide;
            pitch = Mathf.Clamp(pitch + keep, -1.4f, 1.4f);
            if (Mathf.Abs(slide) < 0.0001f && Mathf.Abs(keep) < 0.0001f) break;
        }
        forward = Direction(yaw, pitch);

        Basis(yaw, pitch, out var across, out var up);
        var reach = 0.0f;
        for (var i = 0; i < count; i++)
            {
                var bearing = points[i] - camera;
                var ahead = Vector3.Dot(bearing, forward);
                if (ahead <= 0.05f * bearing.magnitude) return false;           // behind or beside the camera

                var horizontal = Mathf.Abs(Vector3.Dot(bearing, across)) / ahead / (vertical * aspect);
                var height = Vector3.Dot(bearing, up) / ahead;
                reach = Mathf.Max(reach, Mathf.Max(horizontal, height >= 0.0f ? height / clear : -height / far));
            }
        // Reach is the tangent of the half-lens: reach 0.5 gives 2·atan(0.5) ≈ 53°.
        lens = 2.0f * Mathf.Atan(reach) * Mathf.Rad2Deg;
        if (lens > widest + 0.001f) return false;
        // A narrower lens only widens the margins, so the narrowest bound is applied after the
        // widest check.
        lens = Mathf.Max(lens, narrowest);
            return true;
    }

    /// <summary>How far off the middle of the view the points are, across and up, once it has been turned to <c>(<paramref name="yaw"/>, <paramref name="pitch"/>)</c>.</summary>
    private static bool Spread(
        Vector3 camera, IReadOnlyList<Vector3> points, int count, float yaw, float pitch,
        out float leftmost, out float rightmost, out float low, out float high)
    {
        rightmost = high = float.MinValue;
        leftmost = low = float.MaxValue;

        var ahead = Direction(yaw, pitch);
        Basis(yaw, pitch, out var across, out var up);
        for (var i = 0; i < count; i++)
        {
            var bearing = points[i] - camera;
            var distance = Vector3.Dot(bearing, ahead);
            // Points within about 87° of the side give tangents too large to use.
            if (distance <= 0.05f * bearing.magnitude) return false;
            var right = Mathf.Atan(Vector3.Dot(bearing, across) / distance);
            var top = Mathf.Atan(Vector3.Dot(bearing, up) / distance);

            high = Mathf.Max(high, top);
            leftmost = Mathf.Min(leftmost, right);
            low = Mathf.Min(low, top);
            rightmost = Mathf.Max(rightmost, right);
        }
        return true;
    }

    /// <summary>
    /// The direction a camera looks at <c>(yaw, pitch)</c>, in radians. Forwards when
    /// <c>yaw = <paramref name="pitch"/> = 0.</c>
    /// </summary>
    public static Vector3 Direction(float yaw, float pitch)
    {
        var a = Mathf.Cos(pitch);
        return new Vector3(a * Mathf.Sin(yaw), Mathf.Sin(pitch), a * Mathf.Cos(yaw));
    }

    /// <summary>
    /// The way screen-right lies, and the way screen-up lies, for a camera looking in
    /// <c><paramref name="yaw"/>, <paramref name="pitch"/></c>.
    /// </summary>

    private static void Basis(float yaw, float pitch, out Vector3 right, out Vector3 up)
    {
        right = new Vector3(Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
        up = new Vector3(-Mathf.Sin(pitch) * Mathf.Sin(yaw), Mathf.Cos(pitch), -Mathf.Sin(pitch) * Mathf.Cos(yaw));
    }

    /// <summary>
    /// A still from the side of the shot. Each azimuth is tried on both sides, the side chosen by the drift
    /// first, with the easier lens before the wider, at growing distances from the middle of the shot. For a
    /// full shot the camera is raised a few times before a distance is given up. The first camera that holds
    /// the whole path and can see every key point is taken.
    /// </summary>

    public static bool Side(
        IReadOnlyList<Vector3> path, int count, IReadOnlyList<Vector3> keys,
        float drift,
        bool putt, float aspect,
        Func<Vector3, float> groundAt, Func<Vector3, bool> canStand, Func<Vector3, Vector3, bool> canSee,
        out ReplayStill still)
    {
        still = default;
        if (!Line(path, count, out var position, out var ahead, out var length)) return false;
        if (length < (putt ? 0.8f : 3.0f) || groundAt == null) return false;
        var across = new Vector3(ahead.z, 0, -ahead.x);     // looking down its trail, so this is its right
        var anchor = position + ahead * (0.5f * length);

        var azimuths = putt ? PuttAzimuths : Azimuths;
        var near = putt ? NearestPuttSide : NearestSide;
        var far = putt ? FurthestPuttSide : FurthestSide;
        // The first side tried faces against the drift.
        var offset = drift > 0 ? -1.0f : 1.0f;
        foreach (var angle in azimuths)
        {
            var azimuth = angle * Mathf.Deg2Rad;
            for (var which = 0; which < 2; which++)
            {
                var side = which == 0 ? offset : -offset;
                var outward = ahead * Mathf.Cos(azimuth) + across * (side * Mathf.Sin(azimuth));
                foreach (var lens in new[] { EasyLens, WidestLens })           // the easier lens first
                {
                    float lastDistance = -1.0f;
                    foreach (var metres in Distances)
                    {
                        var distance = Mathf.Clamp(metres * length, near, far);
                        // Clamped distances that repeat, as when many multiples fall below the
                        // nearest, are tried once only.
                        if (distance <= lastDistance + 0.01f) continue;
                        lastDistance = distance;

                        var spot = anchor + outward * distance;
                        var height = putt ? PuttHeight(length) : Mathf.Clamp(SideLowest + SideHeightPerMeter * distance, SideLowest, SideHighest);
                        spot.y = groundAt(spot) + height;
                        if (canStand != null && !canStand(spot)) continue;

                        for (var raise = 0; raise <= (putt ? 0 : SideRaises); raise++)
                        {
                            var camera = spot + Vector3.up * (raise * SideRaise);
                            if (!Hold(camera, path, count, aspect, NarrowestLens, lens, out var forward, out var fitted))
                                break;                 // raising it won't make the ball fit
                            // A blocked key point is retried one raise higher, which may clear it.
                            if (!SeesAll(camera, keys, canSee)) continue;
                            still = new ReplayStill(camera, forward, fitted);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    private static readonly float[] Azimuths = { 90.0f, 105.0f, 120.0f, 135.0f, 150.0f };
    private static readonly float[] PuttAzimuths = { 90.0f, 110.0f };
    private static readonly float[] Distances = { 0.30f, 0.40f, 0.50f, 0.62f, 0.75f, 0.9f, 1.05f, 1.2f };

    /// <summary>
    /// Behind the start of the shot, looking down its line. Of the cameras that hold the whole path, the one
    /// whose lens comes nearest <see cref="BehindLens"/> is taken.
    /// </summary>
    public static bool DownTheLine(IReadOnlyList<Vector3> path, int count, float aspect, Func<Vector3, float> groundAt, Func<Vector3, bool> canStand, out ReplayStill still)
    {
        still = default;
        if (!Line(path, count, out var position, out var ahead, out var length)) return false;
        if (length < 3.0f || groundAt == null) return false;

        var found = false;
        foreach (var back in Behind)
        {
            foreach (var height in BehindHeights)
            {
                var camera = position - ahead * back;
                // Standing on whichever is higher, the ground there or the start, keeps the camera
                // above a tee set on a rise.
                camera.y = Mathf.Max(groundAt(camera), position.y) + height;
                if (!Hold(camera, path, count, aspect, NarrowestLens, WidestBehindLens, out var forward, out var lens)) continue;
                // Kept only when its lens is strictly nearer BehindLens; on a tie the earlier,
                // closer and lower camera stays.
                if (found && Mathf.Abs(lens - BehindLens) >= Mathf.Abs(still.Lens - BehindLens)) continue;
                if (canStand != null && !canStand(camera)) continue;
                still = new ReplayStill(camera, forward, lens);
                found = true;
            }
        }
        return found;
    }

    /// <summary>How far behind the start, and how high above it, a down-the-line camera is tried.</summary>
    private static readonly float[] Behind = { 7f, 10f, 14f, 20f };
    private static readonly float[] BehindHeights = { 2.6f, 3.6f, 5f };

    /// <summary>
    /// Behind the hole and off to one side, low down, looking back at where the ball comes from.
    /// </summary>
    public static bool BehindTheHole(
        Vector3 start, Vector3 cup,
        IReadOnlyList<Vector3> path, int count,
        float drift, float aspect,
        Func<Vector3, float> groundAt, Func<Vector3, bool> canStand, out ReplayStill still)
    {
        still = default;
        var away = Flat(cup - start);
        var length = away.magnitude;
        if (length < 0.5f || groundAt == null) return false;

        var ahead = away / length;
        var across = new Vector3(ahead.z, 0, -ahead.x);
        var side = drift > 0 ? -1.0f : 1.0f;
        // A 20 m shot stands the camera 1.05 m up; the height runs between 0.45 and 1.1 m.
        var height = Mathf.Clamp(BehindTheHoleLowest + BehindTheHoleHeightPerMeter * length, BehindTheHoleLowest, BehindTheHoleHighest);

        foreach (var back in BehindTheHoleDistances)
        {
            // The camera stands farther back on longer shots: 2.2 m behind plus 0.1 m for each
            // metre, so 20 m puts it 4.2 m back, and 0.6 m to the side.
            var camera = cup + ahead * (back + BehindTheHolePerMeter * length) + across * (side * BehindTheHoleSide);
            camera.y = groundAt(camera) + height;
            if (!Hold(camera, path, count, aspect, NarrowestLens, WidestLens, out var forward, out var lens)) continue;
            if (canStand != null && !canStand(camera)) continue;
            still = new ReplayStill(camera, forward, lens);
            return true;
        }
        return false;
    }

    /// <summary>How far behind the hole a camera is tried.</summary>
    private static readonly float[] BehindTheHoleDistances = { 2.2f, 3.2f, 4.5f };

    private static float PuttHeight(float length) => Mathf.Clamp(0.8f + 0.06f * length, 0.8f, 1.6f);

    /// <summary>
    /// The line the shot flies along, from where it starts to the farthest it gets from there, in the ground
    /// plane.
    /// </summary>
    private static bool Line(IReadOnlyList<Vector3> path, int count, out Vector3 start, out Vector3 along, out float length)
    {
        start = default;
        along = Vector3.forward;
        length = 0.0f;
        // Count never goes past the list, and a null path counts as empty.
        count = path == null ? 0 : Math.Min(count, path.Count);
        if (count < 2) return false;

        start = path[0];
        var farthest = 0.0f;
        var end = start;
        for (var i = 1; i < count; i++)
        {
            // Squared lengths are compared, so the root is taken only once, for the farthest
            // point.
            var metres = Flat(path[i] - start).sqrMagnitude;
            if (metres <= farthest) continue;
            farthest = metres;
            end = path[i];
        }
        length = Mathf.Sqrt(farthest);
        if (length < 0.001f) return false;
        along = Flat(end - start) / length;
        return true;
    }

    private static bool SeesAll(Vector3 camera, IReadOnlyList<Vector3> keys, Func<Vector3, Vector3, bool> canSee)
    {
        // With no key points or no visibility check, every camera is taken to see all.
        if (keys == null || canSee == null) return true;
        for (var i = 0; i < keys.Count; i++) if (!canSee(camera, keys[i])) return false;
        return true;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);
}

/// <summary>
/// One camera still: where it stands and where it points, with the lens it would need.
/// </summary>
public readonly struct ReplayStill
{
    public ReplayStill(Vector3 position, Vector3 forward, float lens)
    {
        Position = position;
        Forward = forward;
        Lens = lens;
    }

    public Vector3 Position { get; }
    public Vector3 Forward { get; }
    public float Lens { get; }
}

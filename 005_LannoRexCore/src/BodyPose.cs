using System;

namespace LannoRex.Core
{
    // One joint's place in a frame, 0..1 each way, and how sure the network is of it.
    public struct BodyPointAt
    {
        public float X;
        public float Y;
        public float Score;

        public BodyPointAt(float x, float y, float score)
        {
            X = x;
            Y = y;
            Score = score;
        }
    }

    // One person's body in one frame: a point for each joint MoveNet finds, in the
    // FRAME's own square - 0..1 left to right, 0..1 top to bottom - never pixels,
    // so a picture at another size still draws on it.
    //
    // Each point carries its own certainty, because MoveNet reports one per joint:
    // a joint behind a hand, or cut off by the edge of the frame, is still placed
    // somewhere.
    public sealed class BodyPose
    {
        public const int Count = 17;
        public const float SureEnough = 0.3f; // Above this a joint is worth using.

        public BodyPose(BodyPointAt[] points)
        {
            // An array of the wrong length is replaced by all-zero points, which every Sure test
            // fails.
            Points = points != null && points.Length == Count ? points : new BodyPointAt[Count];
        }

        public BodyPointAt[] Points { get; }

        public BodyPointAt this[BodyPoint point] => Points[(int)point];

        /// <summary>
        /// The threshold is inclusive: a score of exactly 0.3 counts.
        /// </summary>
        public bool Sure(BodyPoint point) => Points[(int)point].Score >= SureEnough;

        // Whether there is a body here at all: both shoulders AND both hips, surely.
        public bool Found => Sure(BodyPoint.LeftShoulder) && Sure(BodyPoint.RightShoulder)
                          && Sure(BodyPoint.LeftHip) && Sure(BodyPoint.RightHip);

        // The middle of a pair of joints, in frame space, whatever their scores.
        public void Middle(BodyPoint a, BodyPoint b, out float x, out float y)
        {
            // The scores are not looked at, so unsure joints still move the middle.
            x = (Points[(int)a].X + Points[(int)b].X) / 2f;
            y = (Points[(int)a].Y + Points[(int)b].Y) / 2f;
        }

        // The pairs of joints a skeleton joins with a line - the same table, kept here
        // so a drawing and a measuring do not each write their own.
        public static readonly BodyPoint[][] Bones =
        {
            new[] {BodyPoint.LeftEar, BodyPoint.LeftEye},       new[] {BodyPoint.LeftEye, BodyPoint.Nose},
            new[] {BodyPoint.Nose, BodyPoint.RightEye},         new[] {BodyPoint.RightEye, BodyPoint.RightEar},
            new[] {BodyPoint.LeftShoulder, BodyPoint.RightShoulder},
            new[] {BodyPoint.LeftShoulder, BodyPoint.LeftElbow},  new[] {BodyPoint.LeftElbow, BodyPoint.LeftWrist},
            new[] {BodyPoint.RightShoulder, BodyPoint.RightElbow}, new[] {BodyPoint.RightElbow, BodyPoint.RightWrist},
            new[] {BodyPoint.LeftShoulder, BodyPoint.LeftHip},   new[] {BodyPoint.RightShoulder, BodyPoint.RightHip},
            new[] {BodyPoint.LeftHip, BodyPoint.RightHip},
            new[] {BodyPoint.LeftHip, BodyPoint.LeftKnee},       new[] {BodyPoint.LeftKnee, BodyPoint.LeftAnkle},
            new[] {BodyPoint.RightHip, BodyPoint.RightKnee},     new[] {BodyPoint.RightKnee, BodyPoint.RightAnkle}
        };
    }

    // Turns the body-tracking network's raw answer into a BodyPose.
    //
    // Pure, so it can be tested without the model or a camera: hand it the 51
    // numbers of MoveNet's output and the frame it was made from.
    public static class PoseDecoder
    {
        // The centred square of a wide frame, as its left edge and width in 0..1 of
        // the frame's width. 0 and 1 for a frame no wider than it is tall.
        public static void SquareCrop(int width, int height, out float left, out float size)
        {
            if (width <= 0 || height <= 0) { left = 0f; size = 1f; return; }
            // A 1920x1080 frame gives size 0.5625 and left 0.21875; a frame no wider than it is
            // tall gives 1 and 0.
            size = Math.Min(1f, (float)height / width);
            left = (1f - size) / 2f;
        }

        // Maps MoveNet's 17x3 output back into the FRAME's own square, so the points
        // line up with what was streamed rather than with the square the model saw.
        // A joint the network could not place - a NaN - is left with score 0
        // rather than given a made-up place.
        public static BodyPose MoveNet(float[] output, int frameWidth, int frameHeight)
        {
            var points = new BodyPointAt[BodyPose.Count];
            // A short or null output gives a pose of all-zero points, which reports Found false.
            if (output == null || output.Length < BodyPose.Count * 3) return new BodyPose(points);

            float left, scale;
            SquareCrop(frameWidth, frameHeight, out left, out scale);
            // The network's own coordinates are in 0..1 of the centred SQUARE it was fed.
            var aspect = frameWidth > 0 && frameHeight > 0 ? Math.Min(1f, (float)frameWidth / frameHeight) : 1f;
            var top = (1f - aspect) / 2f;
            for (var i = 0; i < BodyPose.Count; i++)
            {
                // MoveNet gives y before x for each joint.
                var y = output[i * 3];
                var x = output[i * 3 + 1];
                var score = output[i * 3 + 2];
                // The point stays zeroed with score 0 and is left unplaced.
                if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(score)) continue;
                // Out-of-range values are clamped to the square, so a point never lands outside
                // the crop that was fed in.
                points[i] = new BodyPointAt(left + Clamp01(x) * scale,
                                            top + Clamp01(y) * aspect,
                                            Clamp01(score));
            }
            return new BodyPose(points);
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}

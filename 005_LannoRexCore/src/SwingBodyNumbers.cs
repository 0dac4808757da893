using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// The numbers under a body-tracked swing: how far the head moved between address and impact,
    /// how much the spine tilted, how far the hips slid. Distances are in metres.
    /// </summary>
    public sealed class SwingBodyNumbers
    {
        /// <summary>An average golfer's shoulder-to-ankle, the yardstick for metres per pixel.</summary>
        public const double ShoulderToAnkleMeters = 1.3;

        /// <summary>How far the head moved from address to impact, in metres.</summary>
        public double HeadMoveMeters;

        /// <summary>How much the spine's lean off vertical changed, in degrees.</summary>
        public double SpineTiltChangeDegrees;

        /// <summary>How far the hips slid, in metres.</summary>
        public double HipSlideMeters;

        /// <summary>The frames the two poses came from, so the caller can show its working.</summary>
        public int AddressFrame;
        public int ImpactFrame;

        /// <summary>
        /// What a body-tracked pose pair is worth at address and at impact, or null when either
        /// pose is missing or the golfer's scale cannot be measured.
        /// </summary>
        public static SwingBodyNumbers Between(BodyPose address, BodyPose impact,
                                               int frameWidth, int frameHeight)
        {
            // A pose that was not found, or a frame of zero size, gives no numbers rather than
            // zeros, so callers can tell "not measured" from "did not move".
            if (address == null || impact == null || !address.Found || !impact.Found
                || frameWidth <= 0 || frameHeight <= 0)
            {
                return null;
            }

            double metresPerPixel = MetersPerPixel(address, frameWidth, frameHeight);
            // NaN means the yardstick span was under 8 pixels; any distance scaled by it would be
            // meaningless.
            if (double.IsNaN(metresPerPixel)) return null;

            var numbers = new SwingBodyNumbers();

            // The nose when both poses see it, otherwise an ear both poses see.
            BodyPoint head = address.Sure(BodyPoint.Nose) && impact.Sure(BodyPoint.Nose)
                                 ? BodyPoint.Nose
                                 : address.Sure(BodyPoint.LeftEar) && impact.Sure(BodyPoint.LeftEar)
                                       ? BodyPoint.LeftEar
                                       : address.Sure(BodyPoint.RightEar) && impact.Sure(BodyPoint.RightEar)
                                             ? BodyPoint.RightEar : BodyPoint.Nose;
            // Point coordinates are fractions of the frame, so each axis is scaled by its own
            // frame size before taking the distance; otherwise a 16:9 frame would stretch sideways
            // moves.
            double dx = (impact[head].X - address[head].X) * frameWidth;
            double dy = (impact[head].Y - address[head].Y) * frameHeight;
            // Example: a move of 0.02 of a 1920-wide frame is 38.4 pixels; at 0.005 metres per
            // pixel that is about 0.19 m.
            numbers.HeadMoveMeters = Math.Sqrt(dx * dx + dy * dy) * metresPerPixel;

            // Positive when the golfer leans further off vertical at impact than at address.
            numbers.SpineTiltChangeDegrees = SpineTilt(impact, frameWidth, frameHeight)
                                           - SpineTilt(address, frameWidth, frameHeight);

            // Only the hips' X is used, so the Y outputs are thrown away.
            float hipAddress, hipImpact, unused;
            address.Middle(BodyPoint.LeftHip, BodyPoint.RightHip, out hipAddress, out unused);
            impact.Middle(BodyPoint.LeftHip, BodyPoint.RightHip, out hipImpact, out unused);
            // Signed: it keeps the direction of the slide along the frame's width, so callers can
            // tell one way from the other.
            numbers.HipSlideMeters = (hipImpact - hipAddress) * frameWidth * metresPerPixel;

            return numbers;
        }

        /// <summary>The spine's lean off vertical, in degrees, from the hips to the shoulders.</summary>
        public static double SpineTilt(BodyPose pose, int frameWidth, int frameHeight)
        {
            float hipX, hipY, shoulderX, shoulderY;
            pose.Middle(BodyPoint.LeftHip, BodyPoint.RightHip, out hipX, out hipY);
            pose.Middle(BodyPoint.LeftShoulder, BodyPoint.RightShoulder, out shoulderX, out shoulderY);
            double dx = (shoulderX - hipX) * frameWidth;
            // Image Y grows downwards, so hip minus shoulder gives a positive height for an
            // upright golfer.
            double dy = (hipY - shoulderY) * frameHeight;   // up the clip is down on the golfer
            // Atan2(dx, dy) measures from vertical, not horizontal; Abs makes a lean to either
            // side count the same.
            return Math.Abs(Math.Atan2(dx, dy) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Metres per pixel at this golfer and this camera. The yardstick is his shoulders to his
        /// ankles, or his shoulders to his hips when an ankle is not sure. NaN when the span is
        /// under 8 pixels.
        /// </summary>
        public static double MetersPerPixel(BodyPose pose, int frameWidth, int frameHeight)
        {
            float sx, sy;
            pose.Middle(BodyPoint.LeftShoulder, BodyPoint.RightShoulder, out sx, out sy);
            // Both yardsticks use the same scale taken at this one pose, so a caller passing the
            // address pose measures everything against the address scale.
            double metres = ShoulderToAnkleMeters;

            float ax, ay;
            if (pose.Sure(BodyPoint.LeftAnkle) && pose.Sure(BodyPoint.RightAnkle))
            {
                pose.Middle(BodyPoint.LeftAnkle, BodyPoint.RightAnkle, out ax, out ay);
            }
            else
            {
                pose.Middle(BodyPoint.LeftHip, BodyPoint.RightHip, out ax, out ay);
                // Example: 1.3 × 0.4 = 0.52 m spread over the shoulder-to-hip pixels.
                metres = ShoulderToAnkleMeters * 0.4;   // hip-to-shoulder is about 0.4 of him
            }

            double dx = (ax - sx) * frameWidth;
            double dy = (ay - sy) * frameHeight;
            double pixels = Math.Sqrt(dx * dx + dy * dy);
            // Example: 1.3 m over 260 pixels gives 0.005 metres per pixel.
            return pixels < 8 ? double.NaN : metres / pixels;
        }

        /// <summary>
        /// Which pose is set up ready to go: the one whose wrists moved least since the pose before
        /// it, at or before the latest one. -1 when there is none.
        /// </summary>
        public static int FindAddress(IReadOnlyList<BodyPose> poses, int latest)
        {
            if (poses == null || poses.Count == 0) return -1;
            // A latest beyond the list is clamped to the last pose; a negative latest leaves the
            // loop empty and gives -1.
            int last = Math.Min(latest, poses.Count - 1);

            int best = -1;
            double bestMove = double.MaxValue;
            for (int i = 0; i <= last; i++)
            {
                BodyPose pose = poses[i];
                if (pose == null || !pose.Found) continue;

                BodyPose before = i > 0 ? poses[i - 1] : null;
                // A pose with no tracked pose before it scores 1.0, the same as a pose with no
                // sure wrist, so any measured stillness below a whole frame beats it.
                double move = before != null && before.Found ? WristMove(before, pose) : 1.0;
                // Strictly less, so on a tie the earliest pose wins.
                if (move < bestMove)
                {
                    bestMove = move;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// The tracked pose nearest the impact frame, within a few frames of it, or -1 when none
        /// of them was tracked.
        /// </summary>
        public static int FindImpact(IReadOnlyList<BodyPose> poses, int impact, int within = 3)
        {
            if (poses == null || impact < 0) return -1;
            for (int step = 0; step <= within; step++)
            {
                // At step 0 both candidates are the same frame, checked twice; earlier frames are
                // tried before later ones at each distance.
                foreach (int i in new[] { impact - step, impact + step })
                {
                    if (i >= 0 && i < poses.Count && poses[i] != null && poses[i].Found) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// What a clip's own pose track is worth, or null when the address or impact pose cannot
        /// be found or measured.
        /// </summary>
        public static SwingBodyNumbers OfClip(IReadOnlyList<BodyPose> poses, int impactFrame,
                                              double framesPerSecond, int frameWidth, int frameHeight)
        {
            if (poses == null || poses.Count == 0 || impactFrame < 0) return null;

            // Address is looked for at least half a second before impact, so the still moment at
            // the top or through impact is not taken for address. Example: at 60 fps the search
            // ends 30 frames before impact.
            int search = impactFrame - (int)Math.Round(Math.Max(1.0, framesPerSecond) * 0.5);
            int address = FindAddress(poses, search);
            // An impact frame past the end of the track is pulled back to the last pose before
            // searching.
            int impact = FindImpact(poses, Math.Min(impactFrame, poses.Count - 1), 3);
            if (address < 0 || impact < 0) return null;

            SwingBodyNumbers numbers = Between(poses[address], poses[impact], frameWidth, frameHeight);
            if (numbers == null) return null;

            numbers.AddressFrame = address;
            numbers.ImpactFrame = impact;
            return numbers;
        }

        /// <summary>Average wrist movement between two poses, in fractions of the frame; 1 when no wrist is sure in both.</summary>
        private static double WristMove(BodyPose a, BodyPose b)
        {
            double total = 0.0;
            int counted = 0;
            foreach (BodyPoint wrist in new[] { BodyPoint.LeftWrist, BodyPoint.RightWrist })
            {
                if (!a.Sure(wrist) || !b.Sure(wrist)) continue;
                double dx = b[wrist].X - a[wrist].X;
                double dy = b[wrist].Y - a[wrist].Y;
                total += Math.Sqrt(dx * dx + dy * dy);
                counted++;
            }
            return counted > 0 ? total / counted : 1.0;
        }
    }
}

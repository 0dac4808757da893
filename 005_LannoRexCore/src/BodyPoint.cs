namespace LannoRex.Core
{
    // The joints MoveNet finds, in the order of its output, so a joint's value is
    // its index in BodyPose.Points.
    public enum BodyPoint
    {
        Nose, LeftEye, RightEye, LeftEar, RightEar,
        LeftShoulder, RightShoulder, LeftElbow, RightElbow, LeftWrist, RightWrist,
        LeftHip, RightHip, LeftKnee, RightKnee, LeftAnkle, RightAnkle
    }
}

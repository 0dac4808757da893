using System;

namespace LannoRex.Core {
    // The webcams that film the swing, and what is kept of their clips.
    [System.Serializable]
    public sealed class SwingCameraSettings {
        public string faceOnDevice = string.Empty;      // empty: no camera at this angle
        public string downTheLineDevice = string.Empty;
        public SwingClipResolution resolution = SwingClipResolution.Low;
        public bool bodyTracking = false;
        public SwingClipKeep keepClips = SwingClipKeep.Last50;
        // Moves the expected impact, held to a second either way by SwingClipTiming.
        public double clipTimingSeconds = 0.0;

        public bool AnyCamera => !string.IsNullOrEmpty(faceOnDevice) || !string.IsNullOrEmpty(downTheLineDevice);

        public string DeviceFor(SwingAngle angle) => angle == SwingAngle.FaceOn ? faceOnDevice : downTheLineDevice;

        // The frame size each resolution films at: 640x360 or 1280x720.
        public static void SizeOf(SwingClipResolution resolution, out int width, out int height) {
            width = resolution == SwingClipResolution.High ? 1280 : 640;
            height = resolution == SwingClipResolution.High ? 720 : 360;
        }

        public SwingCameraSettings Clone() => (SwingCameraSettings)MemberwiseClone();

        // Puts back whatever a hand-edited file broke; true when anything changed.
        public bool Sanitize() {
            bool changed = false;
            if (faceOnDevice == null) { faceOnDevice = string.Empty; changed = true; }
            if (downTheLineDevice == null) { downTheLineDevice = string.Empty; changed = true; }
            if (!Enum.IsDefined(typeof(SwingClipResolution), resolution)) { resolution = SwingClipResolution.Low; changed = true; }
            if (!Enum.IsDefined(typeof(SwingClipKeep), keepClips)) { keepClips = SwingClipKeep.Last50; changed = true; }
            if (double.IsNaN(clipTimingSeconds) || double.IsInfinity(clipTimingSeconds)) { clipTimingSeconds = 0.0; changed = true; }
            return changed;
        }
    }
}

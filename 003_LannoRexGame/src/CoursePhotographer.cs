using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace LannoRex.Game
{
    /// <summary>
    /// Takes the course library's photograph of a course: once the first hole of a
    /// personal course is built and the screen is closed, the opening view over the
    /// tee is rendered once, with golfers and markers hidden, and saved as a JPEG
    /// beside the course's other library files. A course that already has a
    /// photograph is not photographed again.
    /// </summary>
    public sealed class CoursePhotographer : MonoBehaviour
    {
        public const int Width = 1280;
        public const int Height = 720;
        public const int Quality = 88;

        // Behind the tee, above it, aimed just past it and a little above the turf
        // (and never below the ground at that spot, so nothing grows of a slope).
        private const float BehindTee = 30f;
        private const float AboveTee = 15f;
        private const float AimAhead = 70f;
        private const float AimAbove = 2f;
        private const float LeastAboveGround = 5f;
        private const float FieldOfView = 50f;

        private const string LogCategory = "Courses";

        private CoursePlayer _player;
        private bool _busy;
        private bool _taken;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Listen()
        {
            // Removing before adding keeps the handler from being registered twice if this
            // registration runs again in the same process, which would add the component twice in
            // one scene load.
            SceneManager.sceneLoaded -= Arrived;
            SceneManager.sceneLoaded += Arrived;
        }

        private static void Arrived(Scene scene, LoadSceneMode mode)
        {
            if (!Application.isPlaying) return;
            var player = FindFirstObjectByType<CoursePlayer>();
            // At most one photographer per player, and only the first CoursePlayer found in the
            // scene gets one.
            if (player != null && player.GetComponent<CoursePhotographer>() == null)
            {
                player.gameObject.AddComponent<CoursePhotographer>();
            }
        }

        private void OnEnable()
        {
            _player = GetComponent<CoursePlayer>();
            if (_player != null) _player.HoleBuilt += Consider;
        }

        private void OnDisable()
        {
            if (_player != null) _player.HoleBuilt -= Consider;
            // Disabling stops this behaviour's coroutines, so a pending photograph will never
            // clear the flag itself; clearing it here lets a later enable try again.
            _busy = false;
        }

        private void Start() => Consider();

        private void Consider()
        {
            // _busy stops a second coroutine while one waits for the end of the frame. _taken
            // stops a second photograph in this session even before the file exists, since the
            // save finishes later on a task.
            if (_busy || _taken || !Wanted()) return;
            _busy = true;
            StartCoroutine(PhotographAtTheEndOfTheFrame());
        }

        /// <summary>A hole of a real Holes course, the screen closed, the first hole not
        /// yet photographed, and rendering that has a picture at all.</summary>
        private bool Wanted()
        {
            // Batch mode and the null graphics device render no picture, so there is nothing to
            // take.
            if (!Application.isPlaying || Application.isBatchMode) return false;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return false;
            if (_player == null || _player.Drill != null || _player.Watcher != null) return false;
            if (_player.HoleIndex != 0 || _player.Built == null) return false;
            var course = _player.Course;
            if (course == null || course.holes.Count == 0) return false;
            if (!ScreenCurtain.IsClosed) return false;
            // A photograph already on disk means this course is never taken again, even in a later
            // session.
            return !System.IO.File.Exists(CourseLibraryFiles.PhotoPath(CourseLibraryFiles.PicturesFolder, course.name));
        }

        private IEnumerator PhotographAtTheEndOfTheFrame()
        {
            // After the frame has been drawn: reading a frame that has not yet been
            // rendered is a black picture.
            yield return new WaitForEndOfFrame();
            try
            {
                // Checked again because the hole, the course or the screen may have changed during
                // the wait.
                if (Wanted()) _taken = Photograph();
            }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The course's photograph could not be taken: " + e.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>One render of the opening view, copied out at once and written
        /// away on a task.</summary>
        private bool Photograph()
        {
            byte[] pixels;
            var camera = ViewCamera();
            var hole = _player.Built;
            if (camera == null || hole == null || hole.Terrain == null) return false;

            var target = RenderTexture.GetTemporary(
                new RenderTextureDescriptor(Width, Height, RenderTextureFormat.ARGB32, 24)
                {
                    sRGB = true,
                    msaaSamples = 1,
                });
            var still = new UniversalRenderPipeline.SingleCameraRequest
            {
                destination = target,
            };
            // The temporary texture must be released on this early return too, because the finally
            // block below is not reached.
            if (!RenderPipeline.SupportsRenderRequest(camera, still))
            {
                RenderTexture.ReleaseTemporary(target);
                return false;
            }

            var terrain = hole.Terrain;
            Vector3 position;
            Vector3 lookAt;
            OpeningView(hole.Tee, hole.TeeAimPoint, hole.Pin,
                (x, z) => terrain.SampleHeight(new Vector3(x, 0f, z)) + terrain.transform.position.y,
                out position, out lookAt);
            // The lift is applied after the terrain placement, so it only ever raises the view.
            position.y += RoofLift(position);

            // Everything changed for the still is saved here and put back in the finally block,
            // even if the render or the read throws.
            var previousTarget = RenderTexture.active;
            var poser = camera.transform;
            var pose = poser.position;
            var heading = poser.rotation;
            var previousFov = camera.fieldOfView;
            var hidden = HidePeople();
            Texture2D copy = null;
            try
            {
                poser.SetPositionAndRotation(position,
                    Quaternion.LookRotation(lookAt - position, Vector3.up));
                camera.fieldOfView = FieldOfView;
                // The water reflection is rendered for the posed camera before the still, so it
                // matches the new view.
                PlanarWaterReflection.RenderFor(camera);
                RenderPipeline.SubmitRenderRequest(camera, still);
                // ReadPixels reads from the active render texture. RGBA32 matches the
                // R8G8B8A8_SRGB layout that Save encodes.
                RenderTexture.active = target;
                copy = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
                // The pixels are copied into a managed array because the texture is destroyed in
                // the finally block while the save runs later on another thread.
                pixels = copy.GetRawTextureData<byte>().ToArray();
            }
            finally
            {
                RenderTexture.active = previousTarget;
                poser.SetPositionAndRotation(pose, heading);
                camera.fieldOfView = previousFov;
                ShowAgain(hidden);
                RenderTexture.ReleaseTemporary(target);
                if (copy != null) Destroy(copy);
            }

            var name = _player.Course.name;
            var file = CourseLibraryFiles.PhotoPath(CourseLibraryFiles.PicturesFolder, name);
            // Not awaited. Save catches and logs its own failures, and true is returned before the
            // file exists, so _taken is what prevents a retake.
            Task.Run(() => Save(pixels, file, name));
            return true;
        }

        private static void Save(byte[] pixels, string file, string courseName)
        {
            try
            {
                var encoded = ImageConversion.EncodeArrayToJPG(pixels, GraphicsFormat.R8G8B8A8_SRGB,
                    (uint)Width, (uint)Height, 0u, Quality);
                if (CourseLibraryFiles.WriteWhole(file, encoded))
                    GolfLog.Info(LogCategory, "The course library has a photograph of " + courseName + ": " + file);
            }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The photograph of " + courseName + " could not be saved: " + e.Message);
            }
        }

        /// <summary>The flyover's camera, or the main camera where there is no
        /// flyover.</summary>
        private static Camera ViewCamera()
        {
            var flyover = FindFirstObjectByType<HoleFlyover>();
            var cam = flyover != null ? flyover.GetComponent<Camera>() : null;
            return cam != null ? cam : Camera.main;
        }

        // ─── The opening view ──────────────────────────────────────────────────

        /// <summary>Where the opening view stands over this hole, and what it looks
        /// at: behind and above the tee, aimed along the hole towards the aim point
        /// (or the pin where there is none). False where the hole has no direction
        /// at all.</summary>
        public static bool OpeningView(Vector3 tee, Vector3 aimPoint, Vector3 pin,
            Func<float, float, float> groundAt, out Vector3 position, out Vector3 lookAt)
        {
            var toward = Flat(aimPoint - tee);
            // Used when the aim point lies less than 1 unit from the tee horizontally.
            if (toward.sqrMagnitude < 1f) toward = Flat(pin - tee);
            if (toward.sqrMagnitude < 1f)
            {
                // No hole at all — render what there is.
                position = tee - Vector3.forward * 4f + Vector3.up * 6f;
                lookAt = tee + Vector3.forward * 100f;
                return false;
            }
            toward.Normalize();

            // With the tee at the origin aiming along +z, the view stands at z = -30, 15 above the
            // ground there, and looks at z = 70, 2 above the ground there.
            position = Above(tee - toward * BehindTee, AboveTee, groundAt);
            position.y = Mathf.Max(position.y, groundAt(position.x, position.z) + LeastAboveGround);
            lookAt = Above(tee + toward * AimAhead, AimAbove, groundAt);
            return true;
        }

        private static Vector3 Above(Vector3 at, float height, Func<float, float, float> groundAt)
        {
            at.y = groundAt(at.x, at.z) + height;
            return at;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>How far the view must be raised to stand clear of any obstacle
        /// above or around it: the highest obstacle hit straight below the view and
        /// at four points around it, plus a margin.</summary>
        private static float RoofLift(Vector3 position)
        {
            float lowest = float.MinValue;
            for (int i = 0; i < 5; i++)
            {
                var from = position;
                // The four points lie 9 units away at 90, 180, 270 and 360 degrees; the last is
                // straight ahead.
                if (i > 0) from += Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * 9f;
                // Rays start 300 above the view and run 800, so they reach 500 below it.
                from.y = position.y + 300f;
                if (UnityEngine.Physics.Raycast(from, Vector3.down, out var hit, 800f,
                        ~0, QueryTriggerInteraction.Ignore) &&
                    hit.collider.GetComponent<BallObstacle>() != null)
                {
                    lowest = Mathf.Max(lowest, hit.point.y);
                }
            }
            // Where nothing was hit, lowest stays at float.MinValue and the result is 0. Otherwise
            // the view clears the highest obstacle by 7: an obstacle top at 40 under a view at 37
            // gives a lift of 10, so the view ends at 47.
            return Mathf.Max(0f, lowest + 7f - position.y);
        }

        // ─── Keeping the tee out of the frame ─────────────────────────────────

        /// <summary>Golfers, aim indicators, the shot's ball, the gallery and the
        /// event tee signs are hidden while the still is taken.</summary>
        private List<Renderer> HidePeople()
        {
            var hidden = new List<Renderer>();
            foreach (var avatar in FindObjectsByType<GolferAvatar>(FindObjectsSortMode.None))
                Hide(avatar.gameObject, hidden);
            foreach (var aim in FindObjectsByType<AimIndicator>(FindObjectsSortMode.None))
                Hide(aim.gameObject, hidden);
            var shot = FindFirstObjectByType<ShotController>();
            if (shot != null && shot.Ball != null) Hide(shot.Ball.gameObject, hidden);
            foreach (Transform child in transform)
            {
                // Only direct children of this object whose names start with "Gallery" are hidden.
                if (child.name.StartsWith("Gallery", StringComparison.Ordinal)) Hide(child.gameObject, hidden);
            }
            var built = _player != null ? _player.Built : null;
            if (built != null && built.EventView != null) Hide(built.EventView.gameObject, hidden);
            if (built != null && built.TeeFurniture != null)
            {
                foreach (Transform child in built.TeeFurniture.transform)
                {
                    if (child.name.StartsWith("Event Tee Sign", StringComparison.Ordinal)) Hide(child.gameObject, hidden);
                }
            }
            return hidden;
        }

        private static void Hide(GameObject root, List<Renderer> hidden)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                // Renderers already off are skipped, so ShowAgain turns on only what this hid and
                // never reveals something that was meant to stay hidden.
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                hidden.Add(r);
            }
        }

        private static void ShowAgain(List<Renderer> hidden)
        {
            foreach (var r in hidden)
            {
                // A renderer destroyed while hidden compares equal to null and is skipped.
                if (r != null) r.enabled = true;
            }
        }
    }
}

/*
 * Course pictures are made in two stages: Want and WantFamous start background tasks, and Update,
 * called repeatedly on the main thread, turns at most one finished task per call into a texture
 * and raises Ready or FamousReady. For each course, Make looks first for a photo on disk, then for
 * a saved map that is not older than the course file, and otherwise paints a map from the course
 * spec and tries to save it as a PNG. Textures, pending tasks, failures and photo flags are kept
 * in dictionaries and sets until Clear destroys the textures and empties all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace LannoRex.Game
{
    // The pictures of the courses: one per course, the course's own photo when there is one,
    // and the course's shape where there is not. Made away from the main thread and turned
    // into a texture on it.
    public sealed class CoursePictures : IDisposable
    {
        private const String LogCategory = "Courses";
        /// <summary>
        /// Finished pictures by course name; the comparer is case-insensitive, so names that differ
        /// only in case share one entry.
        /// </summary>
        private readonly Dictionary<String, Texture2D> _textures = new Dictionary<String, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pending course tasks; Update removes an entry when it takes that task's result.
        /// </summary>
        private readonly Dictionary<String, Task<Result>> _jobs = new Dictionary<String, Task<Result>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names that Want will not try again until Clear.
        /// </summary>
        private readonly HashSet<String> _failed = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names whose texture came from a photo file rather than a map, for IsPhoto.
        /// </summary>
        private readonly HashSet<String> _photos = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

        // The drawn map of a famous course - see WantFamous. Keyed by the course's key rather
        // than its name.
        private readonly Dictionary<String, Texture2D> _famous = new Dictionary<String, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// A famous task that fails is not remembered anywhere, so a later WantFamous for that key
        /// starts it again.
        /// </summary>
        private readonly Dictionary<String, Task<FamousCourseArt.Picture>> _famousJobs = new Dictionary<String, Task<FamousCourseArt.Picture>>(StringComparer.Ordinal);

        // Set on the first failed save, so that the failure is reported once and the
        // maps are simply drawn each time.
        private static volatile Boolean s_cannotEncode;

        // Raised on the main thread when a texture is ready.
        public event Action<String, Texture2D> Ready;
        /// <summary>
        /// Passes the famous course's key, not a display name.
        /// </summary>
        public event Action<String, Texture2D> FamousReady;

        /// <summary>
        /// Only looks the texture up; null for an empty name or a picture not yet made, and it
        /// never starts work.
        /// </summary>
        public Texture2D Find(String courseName)
        {
            return !String.IsNullOrEmpty(courseName) && _textures.TryGetValue(courseName, out Texture2D texture)
                ? texture
                : null;
        }

        public Boolean IsPhoto(String courseName)
        {
            return !String.IsNullOrEmpty(courseName) && _photos.Contains(courseName);
        }

        public void Want(String courseName, String courseFile, CourseSpec builtIn)
        {
            // Cheap to call every frame: a name that is done, in progress or failed is skipped at
            // once.
            if (String.IsNullOrEmpty(courseName)
                || _textures.ContainsKey(courseName)
                || _jobs.ContainsKey(courseName)
                || _failed.Contains(courseName))
            {
                // A name with neither a file nor a built-in spec is not marked failed, so a later
                // call that has one can still start it.
                return;
            }

            // Either the fetch-on-demand file or the in-memory built-in spec must be available for art generation.
            if (String.IsNullOrEmpty(courseFile) && builtIn == null)
            {
                return;
            }

            // Paths are worked out here on the calling thread, so the task only gets plain
            // strings.
            String folder = CourseLibraryFiles.PicturesFolder;
            String photo = CourseLibraryFiles.PhotoPath(folder, courseName);
            String map = CourseLibraryFiles.MapPath(folder, courseName);
            // The task paints from its own clone, not from the instance the caller holds.
            CourseSpec course = builtIn != null ? builtIn.Clone() : null;
            _jobs[courseName] = Task.Run(() => Make(photo, map, courseFile, course));
        }

        // The drawn map of a famous course - see WantFamous. Null until FamousReady says it
        // is there.
        public Texture2D FindFamous(FamousCourse course)
        {
            return course != null && _famous.TryGetValue(course.Key, out Texture2D texture) ? texture : null;
        }

        // Makes the map of a famous course away from the main thread; the pixels are then
        // turned into a texture on the main one.
        public void WantFamous(FamousCourse course)
        {
            if (course == null || _famous.ContainsKey(course.Key) || _famousJobs.ContainsKey(course.Key))
            {
                return;
            }

            Double latitude = course.Latitude;
            Double longitude = course.Longitude;
            // The coordinates are copied into locals so that the task captures only the two
            // numbers, not the course object.
            _famousJobs[course.Key] = Task.Run(() => FamousCourseArt.PictureOf(latitude, longitude, 640, 360));
        }

        // Takes at most one finished course picture per call, then a famous one if none.
        public void Update()
        {
            // Famous maps get this call only when no course task has finished.
            if (_jobs.Count == 0)
            {
                UpdateFamous();
                return;
            }

            String finished = null;
            // Takes the first completed task in enumeration order, which may not be the order the
            // tasks finished in.
            foreach (KeyValuePair<String, Task<Result>> job in _jobs)
            {
                if (job.Value.IsCompleted)
                {
                    finished = job.Key;
                    break;
                }
            }

            if (finished == null)
            {
                UpdateFamous();
                return;
            }

            Task<Result> task = _jobs[finished];
            _jobs.Remove(finished);

            // Covers faults, cancellation and a null result; Make returns null for a course with
            // no holes, and that case is marked failed without any log line.
            if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
            {
                _failed.Add(finished);
                if (task.Exception != null)
                {
                    GolfLog.Warn(LogCategory, $"The picture of {finished} could not be made: {task.Exception.GetBaseException().Message}");
                }

                return;
            }

            // Null when photo decoding fails or the painted pixels have the wrong size.
            Texture2D texture = TextureOf(task.Result, finished);
            if (texture == null)
            {
                _failed.Add(finished);
                return;
            }

            _textures[finished] = texture;
            if (task.Result.Photo)
            {
                _photos.Add(finished);
            }

            Ready?.Invoke(finished, texture);
        }

        private void UpdateFamous()
        {
            String finished = null;
            foreach (KeyValuePair<String, Task<FamousCourseArt.Picture>> job in _famousJobs)
            {
                if (job.Value.IsCompleted)
                {
                    finished = job.Key;
                    break;
                }
            }

            if (finished == null)
            {
                return;
            }

            Task<FamousCourseArt.Picture> task = _famousJobs[finished];
            _famousJobs.Remove(finished);
            // A faulted or cancelled task counts the same as one that returned no picture.
            FamousCourseArt.Picture picture = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
            // The country pixels must fill the whole picture, for example 640 × 360 = 230400,
            // before SetPixels32 is used.
            if (picture == null || picture.Country == null || picture.Country.Length != picture.Width * picture.Height)
            {
                if (task.Exception != null)
                {
                    GolfLog.Warn(LogCategory, $"The map of {finished} could not be drawn: {task.Exception.GetBaseException().Message}");
                }

                return;
            }

            Texture2D texture = new Texture2D(picture.Width, picture.Height, TextureFormat.RGBA32, mipChain: true)
            {
                name = $"Famous course map: {finished}"
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(picture.Country);
            if (picture.Pin != null)
            {
                // The pin is written after the country pixels so it is drawn over them.
                texture.SetPixels32(picture.PinX, picture.PinY, picture.PinWidth, picture.PinHeight, picture.Pin);
            }

            // After this the CPU copy of the pixels is released and the texture cannot be read
            // back.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            _famous[finished] = texture;
            FamousReady?.Invoke(finished, texture);
        }

        // Destroys every texture made so far and forgets all pending and failed work.
        public void Clear()
        {
            // UnityEngine.Object.Destroy is a Unity call, so Clear belongs on the main thread like
            // Update.
            foreach (Texture2D texture in _textures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            foreach (Texture2D texture in _famous.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            _textures.Clear();
            // Tasks that are still running are not stopped; their results are simply never taken.
            _jobs.Clear();
            _failed.Clear();
            _photos.Clear();
            _famous.Clear();
            _famousJobs.Clear();
        }

        public void Dispose() => Clear();

        private static Texture2D TextureOf(Result result, String name)
        {
            // Encoded holds either a photo or a saved map; LoadImage resizes the 2 × 2 placeholder
            // to the image's own size.
            if (result.Encoded != null)
            {
                Texture2D photo = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                {
                    name = $"Course picture: {name}"
                };
                if (!ImageConversion.LoadImage(photo, result.Encoded, markNonReadable: true))
                {
                    UnityEngine.Object.Destroy(photo);
                    return null;
                }

                photo.wrapMode = TextureWrapMode.Clamp;
                photo.filterMode = FilterMode.Trilinear;
                return photo;
            }

            // A painted map must be exactly 640 × 360 pixels, the size Make paints.
            if (result.Pixels == null || result.Pixels.Length != 640 * 360)
            {
                return null;
            }

            Texture2D texture = new Texture2D(640, 360, TextureFormat.RGBA32, mipChain: true)
            {
                name = $"Course map: {name}"
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(result.Pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Runs on a worker thread. Order: a photo wins, then a saved map that is not stale, then a
        /// newly painted map.
        /// </summary>
        private static Result Make(String photo, String map, String courseFile, CourseSpec builtIn)
        {
            if (File.Exists(photo))
            {
                return new Result { Encoded = File.ReadAllBytes(photo), Photo = true };
            }

            // A map made from an older course file is redrawn rather than kept. With the
            // built-in courses there is no file at all; the map is drawn from the spec and
            // kept like any other.
            DateTime fileTime = !String.IsNullOrEmpty(courseFile) && File.Exists(courseFile)
                ? File.GetLastWriteTimeUtc(courseFile)
                : DateTime.MinValue;
            // If the course file was written after the saved map, the map counts as stale and is
            // redrawn. For a built-in course fileTime is DateTime.MinValue, so any saved map is
            // kept.
            if (File.Exists(map) && File.GetLastWriteTimeUtc(map) >= fileTime)
            {
                return new Result { Encoded = File.ReadAllBytes(map) };
            }

            // A built-in spec is used before the file; only without one is the JSON read.
            CourseSpec spec = builtIn ?? (!String.IsNullOrEmpty(courseFile)
                ? CourseStore.FromJson(File.ReadAllText(courseFile))
                : null);
            if (spec == null || spec.holes.Count == 0)
            {
                return null;
            }

            Color32[] pixels = CourseMapArt.Paint(spec, 640, 360);
            // Static and volatile, so it is shared by all instances and worker threads: after one
            // failed save, every later map is only painted.
            if (!s_cannotEncode)
            {
                try
                {
                    byte[] encoded = ImageConversion.EncodeArrayToPNG(
                        Bytes(pixels), GraphicsFormat.R8G8B8A8_SRGB, 640u, 360u, 0u);
                    CourseLibraryFiles.WriteWhole(map, encoded);
                }
                catch (Exception ex)
                {
                    s_cannotEncode = true;
                    GolfLog.Warn(LogCategory, $"The map of {spec.name} could not be saved, so maps are drawn each time: {ex.Message}");
                }
            }

            // The painted pixels are returned even when the PNG was saved, so this run does not
            // decode the file again.
            return new Result { Pixels = pixels };
        }

        private static Byte[] Bytes(Color32[] pixels)
        {
            // Four bytes per pixel in RGBA order: 640 × 360 pixels become 921600 bytes.
            Byte[] bytes = new Byte[pixels.Length * 4];
            for (Int32 i = 0; i < pixels.Length; i++)
            {
                bytes[4 * i] = pixels[i].r;
                bytes[4 * i + 1] = pixels[i].g;
                bytes[4 * i + 2] = pixels[i].b;
                bytes[4 * i + 3] = pixels[i].a;
            }

            return bytes;
        }

        /// <summary>
        /// Exactly one of Encoded or Pixels is set; Photo is true only when Encoded came from a
        /// photo file.
        /// </summary>
        private sealed class Result
        {
            public Byte[] Encoded;
            public Color32[] Pixels;
            public Boolean Photo;
        }
    }
}

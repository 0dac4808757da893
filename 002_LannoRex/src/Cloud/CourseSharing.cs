using System;
using System.Text;
using LannoRex.Core;

namespace LannoRex.Cloud
{
    /// <summary>
    /// A compiled course ready to upload: the JSON, what it calls itself, and its digest.
    /// </summary>
    public sealed class CourseUpload
    {
        CourseUpload(string name, int holes, bool imported, byte[] gzip, string sha256, long uncompressedBytes)
        {
            // A null name becomes empty, so readers of Name never see null.
            Name = name ?? string.Empty;
            Holes = holes;
            Imported = imported;
            Gzip = gzip;
            Sha256 = sha256;
            UncompressedBytes = uncompressedBytes;
        }

        public string Name { get; }
        public int Holes { get; }
        public bool Imported { get; }
        public byte[] Gzip { get; }
        public string Sha256 { get; }
        public long UncompressedBytes { get; }
        public long CompressedBytes => Gzip.Length;

        /// <summary>
        /// Serialises <paramref name="course"/> exactly as CourseStore does, so the sha256 here
        /// is the same one every other copy of that course computes.
        /// </summary>
        public static CourseUpload Of(CourseSpec course)
        {
            if (course == null) throw new ArgumentNullException(nameof(course));
            // The JSON comes from CourseStore.ToJson, so Sha256 matches the digest any other copy
            // of the same course computes; serialising another way would change it.
            return FromJson(CourseStore.ToJson(course),
                            course.name,
                            course.holes?.Count ?? 0,
                            course.IsSurveyed);
        }

        public static CourseUpload FromJson(string json, string name, int holes, bool imported)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            // The zip, the digest and the byte count are all taken from the one JSON string, so
            // they always describe the same content.
            return new CourseUpload(name, holes, imported,
                                    CloudApiClient.Zip(json),
                                    CourseStore.FingerprintOfJson(json),
                                    Encoding.UTF8.GetByteCount(json));
        }
    }

    /// <summary>
    /// What uploading a course gave back, and whether the cloud already had that file.
    /// </summary>
    public sealed class SavedCourse
    {
        public SavedCourse(CloudCourseSummary summary, bool alreadyStored)
        {
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));
            AlreadyStored = alreadyStored;
        }

        public CloudCourseSummary Summary { get; }
        public bool AlreadyStored { get; }
    }

    /// <summary>
    /// A cloud course as the simulator wants it: a CourseSpec, and the version of it now on disk.
    /// </summary>
    public sealed class FetchedCourse
    {
        public const string RevisionHeader = "X-Course-Revision";
        public const string Sha256Header = "X-Course-Sha256";

        public const string Unreadable = "That course could not be read.";

        public FetchedCourse(CourseSpec spec, int revision, string sha256)
        {
            Spec = spec ?? throw new ArgumentNullException(nameof(spec));
            // A negative revision is stored as 0, so Revision is never below zero.
            Revision = Math.Max(0, revision);
            // A missing digest becomes empty rather than null.
            Sha256 = sha256 ?? string.Empty;
        }

        public CourseSpec Spec { get; }
        public int Revision { get; }
        public string Sha256 { get; }
    }
}

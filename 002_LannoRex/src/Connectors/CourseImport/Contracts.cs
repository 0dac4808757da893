namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The web requests course import makes.
    /// </summary>
    public interface IWebClient
    {
        /// <summary>Text response.</summary>
        System.Threading.Tasks.Task<string> GetStringAsync(string url, System.Threading.CancellationToken cancellation);

        /// <summary>
        /// Form-encoded POST, returning a TEXT response.
        /// </summary>
        System.Threading.Tasks.Task<string> PostFormAsync(string url, string form, System.Threading.CancellationToken cancellation);

        /// <summary>Binary response.</summary>
        System.Threading.Tasks.Task<byte[]> GetBytesAsync(string url, System.Threading.CancellationToken cancellation);
    }

    /// <summary>
    /// The kind of a course import job.
    /// </summary>
    public enum ImportJobKind
    {
        /// <summary>Search, download and install of a new course.</summary>
        Import,
        /// <summary>Refreshes an installed course.</summary>
        Refresh,
        /// <summary>Rebuilds an installed course from its source files.</summary>
        Rebuild
    }

    /// <summary>
    /// Whether a geometry file could be incorporated into a course's property lines.
    /// </summary>
    public enum PropertyLineKind
    {
        /// <summary>
        /// None means the file could not be used for property lines.
        /// </summary>
        None,
        Map,
        Approximate
    }

    /// <summary>
    /// How an attempt to add property lines ended.
    /// </summary>
    public enum PropertyLineOutcome
    {
        Added,
        Approximate,
        Unchanged,
        Skipped,
        Failed,
        /// <summary>
        /// The outcome called Left.
        /// </summary>
        Left
    }

    /// <summary>
    /// A download source's outcome as a state a user can act on.
    /// </summary>
    public static class SourceFailure
    {
        /// <summary>Answered, but with an error page.</summary>
        public const string Status = "status";

        /// <summary>Could not reach it at all.</summary>
        public const string Connection = "connection";

        /// <summary>Connected, then went silent past the limit.</summary>
        public const string Timeout = "timeout";

        /// <summary>Refused.</summary>
        public const string Refused = "refused";
    }
}

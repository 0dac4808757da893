using System;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    // A running import, refresh or rebuild, carried out off the main thread so the game never
    // stops drawing. An import whose preview needs confirming or a choice of course waits for
    // the player once the preview is published, then goes on and saves the course.
    //
    // Every member that more than one thread reads is either set before the background work
    // starts, read only once it has finished, or volatile.
    public sealed class ImportJob
    {
        /// <summary>
        /// What is on screen while the course is being written to its file.
        /// </summary>
        public const string Saving = "Saving the course";

        /// <summary>
        /// What is on screen while the server's copy of the chosen course is fetched.
        /// </summary>
        public const string FetchingReady = "Getting the server's copy of the course";

        /// <summary>
        /// What is on screen while an import started from an OpenStreetMap link works out which
        /// course on the map is meant.
        /// </summary>
        public const string FindingTheCourse = "Finding the course on OpenStreetMap";

        private volatile ImportPreview _preview;
        private volatile bool _waiting;
        private volatile bool _notOnMap;
        private volatile string _title;
        private volatile string _fileName;
        private volatile string _selector;
        private volatile string _choice;

        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Continuations run asynchronously so Confirm, Choose or Cancel never carry on the
        /// background work on the calling thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _go = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        private ImportJob(ImportJobKind kind, string title, string fileName,
            string reference = null, string selector = null)
        {
            Kind = kind;
            _title = string.IsNullOrWhiteSpace(title) ? "The course" : title.Trim();
            _fileName = fileName ?? string.Empty;
            Reference = reference ?? string.Empty;
            _selector = (selector ?? string.Empty).Trim();
        }

        public ImportJobKind Kind { get; }

        /// <summary>
        /// The course's name, as the job was started with; once a different course has been
        /// chosen, that course's name instead.
        /// </summary>
        public string Title => _title;

        /// <summary>
        /// What the course is saved as; follows the name of a course chosen later.
        /// </summary>
        public string FileName => _fileName;

        /// <summary>
        /// Where the course came from on OpenStreetMap, for an import. Empty for a refresh or a
        /// rebuild, or when none was given.
        /// </summary>
        public string Reference { get; }

        /// <summary>
        /// Which part of the map data the course is taken from. Empty when none was given.
        /// </summary>
        public string Selector => _selector;

        /// <summary>
        /// Set when an import started from an OpenStreetMap link found no course on the map for
        /// that link.
        /// </summary>
        public bool NotOnMap => _notOnMap;

        /// <summary>
        /// What there is to say about the area once it has been looked at, or null while it is
        /// still being looked at.
        /// </summary>
        public ImportPreview Preview => _preview;

        /// <summary>
        /// True while the work waits for the player to confirm or choose a course.
        /// </summary>
        public bool IsWaiting => _waiting && !_go.Task.IsCompleted;

        /// <summary>
        /// True while the player has to say which course they meant before the work can go any
        /// further.
        /// </summary>
        public bool IsChoosing => IsWaiting && _preview != null && _preview.NeedsChoice;

        public Task<KeptCourses> Work { get; private set; }

        /// <summary>
        /// True once the work has finished, whichever way it ended.
        /// </summary>
        public bool IsDone => Work != null && Work.IsCompleted;

        public bool IsCancelled => _cancel.IsCancellationRequested;

        public ImportProgress Progress { get; } = new ImportProgress();

        public static ImportJob Import(CourseImportService service, CourseSearchResult course,
            string folder, Func<DateTime> today = null)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (course == null)
                throw new ArgumentNullException(nameof(course));

            var job = new ImportJob(
                ImportJobKind.Import,
                course.Name,
                CourseStore.FileNameFor(course.Name),
                course.Reference,
                course.Selector);
            var token = job._cancel.Token;

            // The token passed to Task.Run means a job cancelled before it starts never runs at
            // all.
            job.Work = Task.Run(
                () => job.ImportAsync(service, course, folder, today ?? Today, token),
                token);
            return job;
        }

        /// <summary>
        /// Imports a course from the map element an OpenStreetMap link points to rather than
        /// from a search for its name, giving it <paramref name="name"/> and, when one is given,
        /// <paramref name="address"/>.
        /// </summary>
        public static ImportJob ImportElement(CourseImportService service, OsmLink element,
            string name, string address, string folder, Func<DateTime> today = null,
            string selector = null)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A course name is required.", nameof(name));

            var job = new ImportJob(
                ImportJobKind.Import,
                name,
                CourseStore.FileNameFor(name),
                element.Reference,
                selector);
            var token = job._cancel.Token;

            job.Work = Task.Run(
                () => job.ImportElementAsync(service, element, address, folder,
                    today ?? Today, token),
                token);
            return job;
        }

        public static ImportJob Refresh(CourseImportService service, CourseSpec course,
            RefinePlan plan, string folder)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (course == null || course.survey == null)
                throw new ArgumentException("The course has no survey.", nameof(course));
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));

            var job = new ImportJob(
                ImportJobKind.Refresh,
                course.name,
                CourseStore.FileNameFor(course.name));
            var token = job._cancel.Token;

            // A copy to work on, so a refresh that is cancelled or fails leaves the caller's
            // course exactly as it was.
            var before = CourseStore.ToJson(course);

            job.Work = Task.Run(
                () => job.RefreshAsync(service, before, plan, folder, token),
                token);
            return job;
        }

        /// <summary>
        /// Rebuilds a saved course from the map data saved when it was imported.
        /// </summary>
        public static ImportJob Rebuild(string courseName, string folder,
            Func<DateTime> today = null)
        {
            if (string.IsNullOrWhiteSpace(courseName))
                throw new ArgumentException("A course name is required.", nameof(courseName));

            var job = new ImportJob(
                ImportJobKind.Rebuild,
                courseName,
                CourseStore.FileNameFor(courseName));
            var token = job._cancel.Token;

            job.Work = Task.Run(
                () => job.RebuildAsync(courseName, folder, today ?? Today, token),
                token);
            return job;
        }

        /// <summary>
        /// Lets a waiting import go on with the course as previewed.
        /// </summary>
        public void Confirm()
        {
            _go.TrySetResult(true);
        }

        /// <summary>
        /// Lets a waiting import go on with the course named here. Returns false if no choice is
        /// asked for, one has already been made, or the name matches none of the preview's
        /// courses.
        /// </summary>
        public bool Choose(string course)
        {
            var preview = _preview;
            // The preview is read once so the check and the lookup see the same one; only the
            // first valid choice is kept.
            if (!IsChoosing || _choice != null || MapCourses.Choose(preview.Plan.Courses, course) == null)
                return false;

            // Set before the wait is released, so the work always sees the choice once it goes on.
            _choice = course;
            _go.TrySetResult(true);
            return true;
        }

        public void Cancel()
        {
            _cancel.Cancel();
            // Releases a waiting import too, so it ends as cancelled instead of waiting forever.
            _go.TrySetCanceled();
        }

        /// <summary>
        /// True if a saved course is this job's own: the file it was saved as, or, for an
        /// import, the same name with a number worked into it, as given to a course whose name
        /// was already taken.
        /// </summary>
        /// <param name="course">
        /// The course that was saved.
        /// </param>
        public bool Writes(CourseSpec course)
        {
            // A job without a file name owns nothing.
            if (course == null || FileName.Length == 0)
                return false;

            var named = CourseStore.FileNameFor(course.name);
            if (string.Equals(named, FileName, StringComparison.OrdinalIgnoreCase))
                return true;

            // Only an import can have found its own name taken.
            if (Kind != ImportJobKind.Import)
                return false;

            // Example: "Oak Hills.course.json" matches "Oak Hills-2.course.json": the prefix, then
            // a digit, then more after it.
            var prefix = FileName.Substring(0, FileName.Length - ".course.json".Length) + "-";
            return named.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                named.Length > prefix.Length + ".course.json".Length &&
                char.IsDigit(named[prefix.Length]);
        }

        private async Task<KeptCourses> ImportElementAsync(CourseImportService service,
            OsmLink element, string address, string folder, Func<DateTime> today,
            CancellationToken token)
        {
            Progress.Report(FindingTheCourse, 0.01f);

            var course = await service.FindAsync(element, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            if (course == null)
            {
                _notOnMap = true;
                // NotOnMap is set before throwing, so it is already visible once the work ends in
                // failure.
                throw new CourseImportException(Title + " was not found on OpenStreetMap by its map link.", null);
            }

            course.Name = Title;
            course.Selector = Selector;
            // A course taken from a link keeps the given name rather than those from the map.
            course.PlainNames = true;
            if (!string.IsNullOrWhiteSpace(address))
                course.Address = address.Trim();

            return await ImportAsync(service, course, folder, today, token).ConfigureAwait(false);
        }

        private async Task<KeptCourses> ImportAsync(CourseImportService service,
            CourseSearchResult course, string folder, Func<DateTime> today, CancellationToken token)
        {
            var preview = await service.PreviewAsync(course, Progress, token).ConfigureAwait(false);
            // The selector the preview settled on replaces the one started with.
            _selector = preview.Course.Selector ?? string.Empty;
            _preview = preview;

            if (preview.NeedsConfirmation)
            {
                // Waits until the player confirms or chooses a course.
                _waiting = true;
                try
                {
                    await _go.Task.ConfigureAwait(false);
                }
                finally
                {
                    _waiting = false;
                }
            }
            // A cancel while waiting ends the wait as cancelled, and this catches one that came
            // after confirming.
            token.ThrowIfCancellationRequested();

            // A chosen course replaces the previewed one, and the job takes its name.
            var chosen = _choice;
            if (chosen != null)
            {
                preview = service.Choose(preview, chosen);
                _title = preview.Course.Name;
                _fileName = CourseStore.FileNameFor(preview.Course.Name);
                _selector = preview.Course.Selector ?? string.Empty;
                _preview = preview;
            }

            ImportResult result = null;
            // Only courses found by a search are looked for on the server; those with plain names
            // are always imported in full.
            if (!preview.Course.PlainNames)
            {
                // Tries the server's ready copy first, importing in full only when there is none.
                Progress.Report(FetchingReady, 0.3f);
                result = await service.ReadyAsync(preview.Course, _selector, token)
                    .ConfigureAwait(false);
            }

            result ??= await service.ImportAsync(preview, Progress, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            Progress.Report(Saving, 1f);
            return Keep(() => ImportKeeper.KeepImport(folder, result, today()));
        }

        private async Task<KeptCourses> RefreshAsync(CourseImportService service, string before,
            RefinePlan plan, string folder, CancellationToken token)
        {
            var course = CourseStore.FromJson(before);
            var sources = ImportKeeper.SourceFolderOf(folder, course);

            // What this run downloads, collected so it can be added to the saved map data after
            // the course itself. A course that has no saved map data collects nothing.
            var record = sources != null
                ? new ImportSources()
                : null;

            var summary = await service.RefineAsync(
                    course,
                    plan.Surroundings,
                    plan.Detail,
                    Progress,
                    token,
                    plan.Canopy,
                    plan.OnlyMissingDetail,
                    record)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            // A course whose saved map data was imported with plain names drops the names the
            // map gave its features.
            if (sources != null && SourceCache.TryReadHead(new DiskSourceFolder(sources),
                    out var upstream, out _) &&
                upstream.PlainNames)
            {
                CourseAssembler.DropMapNames(course);
            }

            var result = new KeptCourses();
            result.WorkNotes.Add(summary);
            result.Courses.Add(course);
            result.Files.Add(System.IO.Path.Combine(folder, CourseStore.FileNameFor(course.name)));
            // Compared with the JSON taken at the start, so an unchanged course is not written
            // again.
            result.Changed = !string.Equals(before, CourseStore.ToJson(course), StringComparison.Ordinal);
            Progress.Report(Saving, 1f);
            if (result.Changed)
                Keep(() => CourseStore.Save(folder, course));

            // Only after the course itself is written.
            if (record != null && record.Count > 0)
            {
                try
                {
                    ImportKeeper.AddToSources(sources, record);
                }
                catch (Exception e) when (e is System.IO.IOException ||
                    e is UnauthorizedAccessException || e is System.IO.InvalidDataException)
                {
                    GolfLog.Warn("Courses",
                        "What the refresh of " + course.name + " downloaded could not be added to its map data: " + e.Message);
                }
            }
            return result;
        }

        private async Task<KeptCourses> RebuildAsync(string courseName, string folder,
            Func<DateTime> today, CancellationToken token)
        {
            var file = System.IO.Path.Combine(folder, CourseStore.FileNameFor(courseName));
            var previous = ImportKeeper.Read(file);
            // A file that can't be read or has no survey gives a message telling the player to
            // import again.
            if (previous is null || previous.survey is null)
                throw new CourseImportException(
                    "The saved course could not be read, so it cannot be rebuilt. Import it again instead.",
                    null);

            var sources = ImportKeeper.SourceFolderOf(folder, previous);
            if (sources is null)
                throw new CourseImportException(
                    "This course has no saved map data to rebuild it from. Import it again instead.",
                    null);

            Progress.Report("Reading the saved map data", 0.02f);
            ImportSources imported;
            try
            {
                imported = SourceCache.Load(new DiskSourceFolder(sources));
            }
            catch (Exception e) when (e is System.IO.IOException ||
                e is UnauthorizedAccessException || e is System.IO.InvalidDataException)
            {
                throw new CourseImportException(
                    "The saved map data could not be read (" + e.Message.TrimEnd('.', ' ') +
                    "). Import the course again to refresh it.", e);
            }
            if (imported is null)
                throw new CourseImportException(
                    "This course has no saved map data to rebuild it from. Import it again instead.",
                    null);

            var rebuilt = await CourseImportService.RebuildAsync(imported, Progress, token, true, true)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            Progress.Report(Saving, 1f);
            return Keep(() => ImportKeeper.KeepRebuild(folder, previous, rebuilt, today()));
        }

        /// <summary>
        /// Only file errors become a message the player can act on; any other exception passes
        /// through unchanged.
        /// </summary>
        private static T Keep<T>(Func<T> write)
        {
            try
            {
                return write();
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                throw new CourseImportException(
                    "The course could not be saved (" + e.Message.TrimEnd('.', ' ') +
                    "). Check that the Courses folder can be written to, then try again.", e);
            }
        }

        private static DateTime Today() => DateTime.Now;
    }
}

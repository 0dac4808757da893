/*
 * Keeps a game-side view of the player's cloud course folder and of the published catalogue, and
 * runs save, publish, unpublish, delete, fetch and download requests against a CloudService on
 * worker tasks. Follow, called from Open and from every Update, picks up the current service and
 * signed-in seat and bumps a generation counter. Answers meant for an old account or server are
 * then dropped by comparing the generation, fetch and browse counters under _gate. Each request
 * first passes TryBegin, which claims a per-folder slot in a static table and hands back a Ticket.
 * The worker makes the cloud call, writes local links and files, refetches the listing, and ends
 * in Finish, which releases the slot and marks the outcome stale if the account or server changed
 * meanwhile. FollowOthers watches the static table so libraries sharing a folder see each other's
 * busy request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Game
{
    /// <summary>
    /// The mutable instance fields below are read and written under _gate by both the calling
    /// thread and worker tasks; the static table has its own lock.
    /// </summary>
    public sealed class CloudCourseLibrary
    {
        // One upload to each folder at a time, shared by every library object.
        private static readonly Dictionary<string, CloudCourseRequest> s_out = new Dictionary<string, CloudCourseRequest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards s_out alone. TryBegin, SetBusy, Finish and FollowOthers take it while already
        /// holding an instance's _gate, so the locks are always taken _gate first. Folder keys
        /// compare without case, so two spellings of one folder share a slot.
        /// </summary>
        private static readonly object s_outGate = new object();
        private const string LogCategory = "Cloud";
        private const string NoConnection = "The game couldn't reach the cloud.";

        // A snapshot of the published courses, shared the same way as _listing: the latest answer wins, and an answer
        // for an account or a server already left is dropped.
        private readonly object _gate = new object();
        /// <summary>
        /// NoSeat until a search runs for a signed-in seat; Browse sets a loading listing,
        /// RunBrowseAsync the answer, and ResetBrowse an empty one.
        /// </summary>
        private CloudCourseListing _published = CloudCourseListing.NoSeat;
        private string _publishedQuery = string.Empty;
        /// <summary>
        /// Set by Browse and cleared by Close; while it is set, a change of seat makes Follow
        /// repeat the last search.
        /// </summary>
        private bool _publishedWanted;
        /// <summary>
        /// Numbers each browse; an answer is stored only if its number still equals this, and
        /// ResetBrowse bumps it to void any answer in flight.
        /// </summary>
        private int _latestBrowse;
        /// <summary>
        /// Asked for the current service on every Follow; a null result reads as the cloud being
        /// off.
        /// </summary>
        private readonly Func<CloudService> _services;
        /// <summary>
        /// Non-blank names given to the constructor, handed to DownloadNaming.Choose whenever a
        /// fetched course is named.
        /// </summary>
        private readonly string[] _builtInNames;
        /// <summary>
        /// The player's own folder as last fetched; its Busy also carries the request that blocks a
        /// second request on this library.
        /// </summary>
        private CloudCourseListing _listing = CloudCourseListing.NoSeat;
        private CourseCloudLinks _links = CourseCloudLinks.None;
        private CloudService _service;
        private CloudSeat _seat;
        /// <summary>
        /// Bumped by Follow each time the service, seat or plan changes; a listing fetch started
        /// under an older generation is thrown away.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Numbers listing fetches so that only the newest answer within a generation is stored.
        /// </summary>
        private int _latestFetch;
        /// <summary>
        /// True between Open and Close; only then do seat changes and finished requests refetch the
        /// listing or repeat a search.
        /// </summary>
        private bool _active;

        /// <summary>
        /// A null folder becomes empty, which turns off link writing and removal. Blank and null
        /// built-in names are skipped, so {"Links", " ", null} keeps only "Links".
        /// </summary>
        public CloudCourseLibrary(Func<CloudService> services, string coursesFolder, IEnumerable<string> builtInNames = null)
        {
            _services = services ?? throw new ArgumentNullException("services");
            CoursesFolder = coursesFolder ?? string.Empty;
            var names = new List<string>();
            if (builtInNames != null) foreach (string name in builtInNames) if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            _builtInNames = names.ToArray();
        }

        /// <summary>The folder that holds the local course files.</summary>
        public string CoursesFolder { get; }

        /// <summary>What the cloud folder holds for the player, as of the last request. Read it any time; it is never a promise.</summary>
        public CloudCourseListing Listing { get { lock (_gate) return _listing; } }

        /// <summary>Which local course files are linked to cloud courses.</summary>
        public CourseCloudLinks Links { get { lock (_gate) return _links; } }

        public CloudService Service { get { lock (_gate) return _service; } }
        public CloudSeat Seat { get { lock (_gate) return _seat; } }
        /// <summary>
        /// False while the provider has returned no service, as well as when the service itself is
        /// not configured.
        /// </summary>
        public bool Configured { get { CloudService service = Service; return service != null && service.Configured; } }
        public string ServerUrl { get { return Service?.ServerUrl ?? string.Empty; } }
        /// <summary>
        /// Busy holds a request while this library or another one on the same folder has one out;
        /// FollowOthers copies another library's request in.
        /// </summary>
        public bool IsBusy { get { return Listing.Busy != null; } }

        /// <summary>The published catalogue, as it was on the last search. Read it any time; it is never a promise.</summary>
        public CloudCourseListing Published { get { lock (_gate) return _published; } }

        /// <summary>The search the published catalogue answers for ("" until the first one of a visit).</summary>
        public string PublishedQuery { get { lock (_gate) return _publishedQuery; } }

        /// <summary>
        /// Marks the library active, reads the links file, then follows the current seat. Follow
        /// already fetches the listing when the seat changed, so Refresh runs only when it did not,
        /// and one fetch is started rather than two.
        /// </summary>
        public void Open()
        {
            lock (_gate) _active = true;
            ReloadLinks();
            if (!Follow()) Refresh();
        }

        /// <summary>
        /// Stops refetches and repeated searches; requests already in flight still run to their end
        /// and release the folder slot in Finish.
        /// </summary>
        public void Close()
        {
            lock (_gate) { _active = false; _publishedWanted = false; }
        }

        /// <summary>
        /// Cheap to call every frame: Follow returns early when nothing changed, and FollowOthers
        /// acts only when the folder slot changed owner.
        /// </summary>
        public void Update()
        {
            Follow();
            FollowOthers();
        }

        /// <summary>
        /// Snapshots service, seat and generation under the gate and starts the fetch outside it;
        /// nothing happens when the cloud is off or nobody is signed in. The returned task is not
        /// awaited.
        /// </summary>
        public void Refresh()
        {
            CloudService service; CloudSeat seat; int generation;
            lock (_gate) { service = _service; seat = _seat; generation = _generation; }
            if (service != null && service.Configured && seat != null) FetchListAsync(service, seat, generation);
        }

        /// <summary>
        /// Reads the links file from disk on each call and returns the set, for callers such as
        /// ChooseName that need it fresh rather than cached.
        /// </summary>
        public CourseCloudLinks ReloadLinks()
        {
            CourseCloudLinks links = CourseCloudLinks.Load(CoursesFolder);
            lock (_gate) _links = links;
            return links;
        }

        /// <summary>
        /// Returns the link found on any server, or null. With no folder set, the link is still
        /// returned but nothing is removed from disk.
        /// </summary>
        public CourseCloudLink RemoveLink(string fileName)
        {
            CourseCloudLink link = Links.FindAnyServer(fileName);
            if (link == null || CoursesFolder.Length == 0) return link;
            CourseCloudLinks updated = CourseCloudLinks.Remove(CoursesFolder, fileName, null);
            lock (_gate) _links = updated;
            return link;
        }

        /// <summary>
        /// Reads the published catalogue, on a worker. Only the latest answer survives, and one that comes back for an
        /// account or an address already left is dropped.
        /// </summary>
        public Task<CloudCourseListing> Browse(string query, int limit = 50)
        {
            // The normalized text is what PublishedQuery reports and what RebrowseIfWanted repeats
            // later.
            string normalized = CourseNames.Normalize(query);
            CloudService service; CloudSeat seat; int browse;
            lock (_gate)
            {
                _publishedQuery = normalized;
                _publishedWanted = true;
                service = _service;
                seat = _seat;
                // Without a configured service and a signed-in seat the answer is NoSeat at once,
                // and no worker starts.
                if (service == null || !service.Configured || seat == null || !seat.IsSignedIn)
                {
                    _published = CloudCourseListing.NoSeat;
                    return Task.FromResult(_published);
                }
                // The browse is numbered before the worker starts, so any later Browse or
                // ResetBrowse makes this answer lose.
                browse = ++_latestBrowse;
                _published = CloudCourseListing.ForSeat(seat).Loading();
            }
            return Task.Run(() => RunBrowseAsync(service, seat, normalized, limit, browse));
        }

        /// <summary>
        /// Runs on a worker. Exceptions, and a null task, which OrSignedOut turns into
        /// not_signed_in, become a failed listing. A sign-in-ending code makes the seat's session
        /// forget the sign-in.
        /// </summary>
        private async Task<CloudCourseListing> RunBrowseAsync(CloudService service, CloudSeat seat, string query, int limit, int browse)
        {
            CloudValue<CloudCourseList> result;
            try { result = await OrSignedOut(service.BrowseCoursesAsync(seat, query, limit)).ConfigureAwait(false); }
            catch (Exception ex) { GolfLog.Warn(LogCategory, "Published courses could not be listed: " + ex.Message); result = CloudValue<CloudCourseList>.Failed(CloudResult.Failed("The cloud could not be reached.", "unreachable")); }
            if (!result.Ok) { if (EndsSignIn(result.Result.Code)) seat.Session.Forget(); }

            CloudCourseListing next = CloudCourseListing.ForSeat(seat);
            next = result.Ok ? next.Loaded(result.Value) : next.Failed(result.Result.Code, result.Result.Message);
            lock (_gate)
            {
                // Example: browse 3 is still out when browse 4 starts; when 3 returns, 3 != 4, so
                // its answer is dropped and the caller receives browse 4's loading listing
                // instead.
                if (browse == _latestBrowse && ReferenceEquals(service, _service) && ReferenceEquals(seat, _seat))
                    _published = next;
                return _published;
            }
        }

        // Drops the search back to nothing, so an account that signed in after the last browse reads as fresh.
        private void ResetBrowse(CloudSeat seat)
        {
            // Called only from Follow, which already holds _gate; bumping the counter voids any
            // browse still in flight.
            _latestBrowse++;
            _published = seat == null ? CloudCourseListing.NoSeat : CloudCourseListing.ForSeat(seat);
        }

        // Called outside the gate: re-reads what the last search asked for, against whoever is signed in now.
        private void RebrowseIfWanted()
        {
            // Browse takes the gate itself, so the inputs are read in a short lock and the call is
            // made after it, always with the default limit of 50.
            string query;
            lock (_gate) { if (!_active || !_publishedWanted || _seat == null) return; query = _publishedQuery; }
            Browse(query, 50);
        }

        /// <summary>
        /// Saves a course to the player's own cloud folder. A course downloaded from someone else is refused.
        /// </summary>
        public Task<CloudCourseOutcome> Save(CourseSpec course, SaveRequest request)
        {
            // A null request is refused first. RefuseUpload then runs the refusal checks, and when
            // none applies StartUpload claims the folder.
            if (request == null) return Task.FromResult(Bad(CloudCourseVerb.Save, "invalid_request", "There is no course to save."));
            var refused = RefuseUpload(CloudCourseVerb.Save, course, request.NeedsCredit, PlanFeature.CloudCourses);
            return refused != null ? Task.FromResult(refused) : StartUpload(course, request, publish: false);
        }

        /// <summary>
        /// Publishes the open course onto the server's catalogue: saves its newest version and lists it under that id.
        /// </summary>
        public Task<CloudCourseOutcome> Publish(CourseSpec course)
        {
            // Always checks credit, and builds its own save plan from PlanSave, marked
            // Unconfirmed, instead of taking one from the caller.
            var refused = RefuseUpload(CloudCourseVerb.Publish, course, true, PlanFeature.PublishCourses);
            return refused != null ? Task.FromResult(refused) : StartUpload(course, PlanSave(course).Unconfirmed(), publish: true);
        }

        /// <summary>
        /// Takes a course off the published catalogue.
        /// </summary>
        public Task<CloudCourseOutcome> Unpublish(CloudCourseSummary row)
        {
            // Unpublish, Delete and the two fetches skip RefuseUpload; TryBegin still refuses them
            // when the cloud is off, nobody is signed in, or a request is out.
            if (row == null || string.IsNullOrWhiteSpace(row.id))
                return Task.FromResult(Bad(CloudCourseVerb.Unpublish, "invalid_request", "There is no cloud course to unpublish."));
            // LinkedFile gives the first file linked to this id on the current server, or an empty
            // string when there is none.
            var request = new CloudCourseRequest(CloudCourseVerb.Unpublish, row.name, LinkedFile(row.id), row.id, 0, 0);
            var refused = TryBegin(request, out Ticket ticket);
            return refused != null ? Task.FromResult(refused)
                : Task.Run(() => RunUnpublishAsync(ticket, row));
        }

        /// <summary>
        /// Deletes the player's own cloud course and forgets the player's links to it.
        /// </summary>
        public Task<CloudCourseOutcome> Delete(CloudCourseSummary row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.id))
                return Task.FromResult(Bad(CloudCourseVerb.Delete, "invalid_request", "There is no cloud course to delete."));
            var request = new CloudCourseRequest(CloudCourseVerb.Delete, row.name, LinkedFile(row.id), row.id, 0, 0);
            var refused = TryBegin(request, out Ticket ticket);
            return refused != null ? Task.FromResult(refused)
                : Task.Run(() => RunDeleteAsync(ticket, row));
        }

        /// <summary>
        /// Fetches the cloud version of the player's own course and saves it under <paramref name="localCourseName"/>.
        /// </summary>
        public Task<CloudCourseOutcome> GetVersion(CloudCourseSummary row, string localCourseName)
        {
            // The local name is trimmed and turned into a file name by CourseStore.FileNameFor.
            // known: true tells RunFetchAsync the course is the player's, so no ownership question
            // goes to the cloud.
            if (row == null || string.IsNullOrWhiteSpace(row.id) || string.IsNullOrWhiteSpace(localCourseName))
                return Task.FromResult(Bad(CloudCourseVerb.Fetch, "invalid_request", "There is no course to fetch."));
            string name = localCourseName.Trim();
            var request = new CloudCourseRequest(CloudCourseVerb.Fetch, name, CourseStore.FileNameFor(name), row.id, row.sizeBytes, row.revision);
            var refused = TryBegin(request, out Ticket ticket);
            return refused != null ? Task.FromResult(refused)
                : Task.Run(() => RunFetchAsync(ticket, row, name, known: true, CloudCourseVerb.Fetch));
        }

        /// <summary>
        /// Downloads a published course. A player's own course comes back as the player's; anyone else's is stamped
        /// as downloaded from its publisher and saved under a name of its own.
        /// </summary>
        public Task<CloudCourseOutcome> Download(CloudCourseSummary row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.id))
                return Task.FromResult(Bad(CloudCourseVerb.Download, "invalid_request", "There is no course to download."));
            var linked = LinkedFile(row.id);
            var request = new CloudCourseRequest(CloudCourseVerb.Download, row.name, linked, row.id, row.sizeBytes, row.revision);
            // Ownership is worked out on the caller's thread from the row, the listing and the
            // links, before the slot is claimed; null leaves the question for the worker to ask
            // the cloud.
            bool? yours = KnownYours(row, ServerUrl);
            var refused = TryBegin(request, out Ticket ticket);
            return refused != null ? Task.FromResult(refused)
                : Task.Run(() => RunFetchAsync(ticket, row, null, yours, CloudCourseVerb.Download));
        }

        /// <summary>
        /// Checks run in a fixed order and the first refusal is returned, or null when the upload
        /// may go: no course, cloud off, not signed in, a downloaded course, missing credit (only
        /// with checkCredit), then the plan. CheckSave and CheckPublish call it alone, so a check
        /// made before asking and the upload itself give the same answer.
        /// </summary>
        private CloudCourseOutcome RefuseUpload(CloudCourseVerb verb, CourseSpec course, bool checkCredit, PlanFeature feature)
        {
            if (course == null) return Bad(verb, "invalid_request", "There is no course to save.");
            if (!Configured) return Bad(verb, "cloud_off", "The cloud is switched off. Set the cloud address on the ACCOUNT screen.");
            CloudSeat seat = Seat;
            if (seat == null || !seat.IsSignedIn) return Bad(verb, "not_signed_in", "Sign in to keep courses in the cloud: PLAYERS or ACCOUNT, from the menu.");
            if (course.downloadedFrom != null) return Bad(verb, "not_yours", CloudCourseNotes.NotYours(course.downloadedFrom));
            string unmarked = checkCredit ? CourseCredit.Refusal(course) : null;
            if (unmarked != null) return Bad(verb, "attribution_missing", unmarked);
            if (!seat.Allows(feature)) return Bad(verb, "plan_required", CloudCourseNotes.NeedsPlan(feature, seat.DisplayName, seat.Tier));
            return null;
        }

        /// <summary>
        /// Serializes the course and copies what the worker needs into an UploadJob on the caller's
        /// thread, so the worker never touches the CourseSpec. A null holes list counts as 0 holes.
        /// </summary>
        private Task<CloudCourseOutcome> StartUpload(CourseSpec course, SaveRequest request, bool publish)
        {
            var job = new UploadJob { Json = CourseStore.ToJson(course), Name = course.name, Holes = course.holes?.Count ?? 0, Imported = course.IsSurveyed, File = CourseStore.FileNameFor(course.name), Request = request, Publish = publish };
            var verb = publish ? CloudCourseVerb.Publish : CloudCourseVerb.Save;
            var refused = TryBegin(new CloudCourseRequest(verb, job.Name, job.File, request.CourseId, 0, 0), out Ticket ticket);
            return refused != null ? Task.FromResult(refused) : Task.Run(() => RunUploadAsync(ticket, job));
        }

        /// <summary>
        /// On a save conflict the listing is refetched first, so the conflict note can describe the
        /// version the cloud holds now; fetchedAlready then stops the refetch at the end from
        /// running twice. On success the file is linked as the player's, with both hashes equal to
        /// the upload's. Then either the save note or, when publishing, the publish step's outcome
        /// is returned.
        /// </summary>
        private async Task<CloudCourseOutcome> RunUploadAsync(Ticket ticket, UploadJob job)
        {
            var verb = job.Publish ? CloudCourseVerb.Publish : CloudCourseVerb.Save;
            SaveRequest request = job.Request;
            bool fetchedAlready = false;
            CloudCourseOutcome outcome;
            try
            {
                var upload = CourseUpload.FromJson(job.Json, job.Name, job.Holes, job.Imported);
                // A plain save swaps the busy request for one carrying the compressed size; a
                // publish swaps it in PublishSavedAsync instead.
                if (!job.Publish) SetBusy(ticket, new CloudCourseRequest(CloudCourseVerb.Save, job.Name, job.File, request.CourseId, upload.CompressedBytes, 0));

                CloudValue<SavedCourse> saved = await OrSignedOut(ticket.Service.SaveCourseAsync(ticket.Seat, upload, request.CourseId, request.ReplacesRevision)).ConfigureAwait(false);
                if (!saved.Ok && saved.Result.Code == "conflict")
                {
                    await RefetchAsync(ticket).ConfigureAwait(false);
                    fetchedAlready = true;
                    // Looked up after the refetch, so held is the listing's current row for the
                    // id, or null.
                    CloudCourseSummary held = request.CourseId != null ? Listing.Find(request.CourseId) : null;
                    CloudCourseVerb conflict = verb; string note = "conflict";
                    outcome = Bad(conflict, note, request.ConflictNote(held, saved.Result.Message));
                }
                else if (!saved.Ok) outcome = Failure(verb, ticket, saved.Result, CloudCourseNotes.SaveUnreachable(job.Name));
                else
                {
                    CloudCourseSummary summary = saved.Value.Summary;
                    WriteLink(new CourseCloudLink
                    {
                        file = job.File, server = ticket.Server, kind = "mine",
                        accountId = ticket.AccountId, accountName = ticket.Owner,
                        courseId = summary.id, cloudName = summary.name, revision = summary.revision,
                        cloudSha256 = upload.Sha256, localSha256 = upload.Sha256,
                        linkedUtc = DateTime.UtcNow, rules = 3,
                    });
                    outcome = job.Publish
                        ? await PublishSavedAsync(ticket, job, summary).ConfigureAwait(false)
                        : Good(verb, saved.Value.AlreadyStored ? CloudCourseNotes.AlreadyHas(ticket.Owner, job.Name)
                            : CloudCourseNotes.Saved(job.Name, ticket.Owner, summary.revision, upload.CompressedBytes));
                    // A publish outcome already carries the summary the publish call returned; a
                    // save outcome takes the saved one.
                    outcome.Summary = outcome.Summary ?? summary;
                    outcome.CourseId = summary.id; outcome.Revision = summary.revision;
                }
            }
            catch (Exception ex) { outcome = Crashed(verb, ex, CloudCourseNotes.SaveUnreachable(job.Name)); }
            outcome.CourseName = job.Name; outcome.FileName = job.File;
            // After a sign-in-ending failure the list is not asked for again; Finish makes the
            // session forget instead.
            if (!fetchedAlready && !outcome.SignInEnded) await RefetchAsync(ticket).ConfigureAwait(false);
            return Finish(ticket, outcome);
        }

        /// <summary>
        /// Runs only after the save succeeded and the link was written, so a failed publish still
        /// leaves the newest version saved and linked. The busy request moves to the saved id,
        /// which is known only once the save has returned.
        /// </summary>
        private async Task<CloudCourseOutcome> PublishSavedAsync(Ticket ticket, UploadJob job, CloudCourseSummary saved)
        {
            SetBusy(ticket, new CloudCourseRequest(CloudCourseVerb.Publish, job.Name, job.File, saved.id, 0, 0));
            CloudValue<CloudCourseSummary> result = await OrSignedOut(ticket.Service.PublishCourseAsync(ticket.Seat, saved.id, true)).ConfigureAwait(false);
            if (!result.Ok) return Failure(CloudCourseVerb.Publish, ticket, result.Result, NoConnection);
            var good = Good(CloudCourseVerb.Publish, "The course is published. Anyone signed in to this server can find it under FIND COURSES ONLINE.");
            good.Summary = result.Value;
            return good;
        }

        private async Task<CloudCourseOutcome> RunUnpublishAsync(Ticket ticket, CloudCourseSummary row)
        {
            CloudCourseOutcome outcome;
            try
            {
                // Unpublishing is PublishCourseAsync with false; local links and files are left as
                // they are.
                CloudValue<CloudCourseSummary> result = await OrSignedOut(ticket.Service.PublishCourseAsync(ticket.Seat, row.id, false)).ConfigureAwait(false);
                outcome = result.Ok ? Good(CloudCourseVerb.Unpublish, "The course is unpublished. Nobody new can download it; copies already downloaded stay where they are.") : Failure(CloudCourseVerb.Unpublish, ticket, result.Result, NoConnection);
                outcome.Summary = result.Ok ? result.Value : null;
            }
            catch (Exception ex) { outcome = Crashed(CloudCourseVerb.Unpublish, ex, NoConnection); }
            outcome.CourseName = row.name ?? string.Empty; outcome.CourseId = row.id;
            if (!outcome.SignInEnded) await RefetchAsync(ticket).ConfigureAwait(false);
            return Finish(ticket, outcome);
        }

        private async Task<CloudCourseOutcome> RunDeleteAsync(Ticket ticket, CloudCourseSummary row)
        {
            CloudCourseOutcome outcome;
            try
            {
                CloudResult result = await OrSignedOut(ticket.Service.DeleteCourseAsync(ticket.Seat, row.id)).ConfigureAwait(false);
                // not_found drops the player's links as well, since the course is gone either way,
                // although the outcome still reports the failure.
                if (result.Ok || result.Code == "not_found") RemoveLinksTo(row.id, ticket.Server);
                outcome = result.Ok ? Good(CloudCourseVerb.Delete, CloudCourseNotes.Deleted(ticket.Owner)) : Failure(CloudCourseVerb.Delete, ticket, result, NoConnection);
            }
            catch (Exception ex) { outcome = Crashed(CloudCourseVerb.Delete, ex, NoConnection); }
            outcome.CourseName = row.name ?? string.Empty; outcome.CourseId = row.id;
            if (!outcome.SignInEnded) await RefetchAsync(ticket).ConfigureAwait(false);
            return Finish(ticket, outcome);
        }

        /// <summary>
        /// Shared by GetVersion and Download. When ownership is unknown, the cloud is asked first;
        /// if that fails, the fetch is skipped and the failure is reported. A not_found on a
        /// download reads as no longer published. Only GetVersion refetches the listing afterwards,
        /// and only its outcome may be marked stale.
        /// </summary>
        private async Task<CloudCourseOutcome> RunFetchAsync(Ticket ticket, CloudCourseSummary row, string targetName, bool? known, CloudCourseVerb verb)
        {
            CloudCourseOutcome outcome;
            try
            {
                CloudValue<bool> yours = known.HasValue ? CloudValue<bool>.Succeeded(known.Value) : await IsInOwnCloudAsync(ticket, row).ConfigureAwait(false);
                CloudValue<FetchedCourse> fetch = yours.Ok ? await OrSignedOut(ticket.Service.FetchCourseAsync(ticket.Seat, row.id)).ConfigureAwait(false) : default(CloudValue<FetchedCourse>);
                if (!yours.Ok) outcome = Failure(verb, ticket, yours.Result, NoConnection);
                else if (fetch.Ok) outcome = Keep(ticket, row, fetch.Value, targetName, yours.Value, verb);
                else if (fetch.Result.Code == "not_found" && verb == CloudCourseVerb.Download) outcome = Bad(verb, "not_found", "It is no longer published.");
                else outcome = Failure(verb, ticket, fetch.Result, NoConnection);
            }
            catch (Exception ex) { outcome = Crashed(verb, ex, NoConnection); }
            outcome.CourseId = row.id;
            // Keep sets the name on success; a failure outcome has none yet, so the requested
            // local name is preferred, then the cloud name.
            if (outcome.CourseName.Length == 0) outcome.CourseName = targetName ?? row.name ?? string.Empty;
            if (verb == CloudCourseVerb.Fetch && !outcome.SignInEnded) await RefetchAsync(ticket).ConfigureAwait(false);
            return Finish(ticket, outcome, mayBeStale: verb != CloudCourseVerb.Download);
        }

        /// <summary>
        /// Writes the fetched course into the folder and links it. The revision falls back to the
        /// row's when the fetch reports none: fetched 0 with row 7 gives 7. The player's own course
        /// loses any download stamp, and anyone else's is stamped with server, id, revision and
        /// publisher. A save error becomes a not_saved_here outcome, and no link is written.
        /// </summary>
        private CloudCourseOutcome Keep(Ticket ticket, CloudCourseSummary row, FetchedCourse fetched, string targetName, bool yours, CloudCourseVerb verb)
        {
            CourseSpec spec = fetched.Spec;
            int revision = fetched.Revision > 0 ? fetched.Revision : row.revision;
            string publisher = yours ? ticket.Owner : row.ownerDisplayName ?? string.Empty;
            // GetVersion's target name wins; a download gets its name from ChooseName.
            spec.name = targetName ?? ChooseName(row, publisher, yours, ticket.Server);
            if (yours) spec.downloadedFrom = null;
            else CourseDownload.Stamp(spec, ticket.Server, row.id, revision, publisher, row.name, DateTime.UtcNow);

            string folder = CoursesFolder, file;
            try
            {
                string saved = CourseStore.Save(folder, spec);
                file = Path.GetFileName(saved);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                GolfLog.Warn(LogCategory, spec.name + " could not be saved: " + ex.Message);
                return Bad(verb, "not_saved_here", CloudCourseNotes.NotSavedHere(ex.Message));
            }
            // The cloud hash is the fetched one, while the local hash is taken from the spec as
            // saved, after it was renamed and stamped.
            WriteLink(new CourseCloudLink
            {
                file = file, server = ticket.Server, kind = yours ? "mine" : "downloaded",
                accountId = ticket.AccountId, accountName = ticket.Owner,
                courseId = row.id, cloudName = row.name ?? string.Empty, revision = revision,
                cloudSha256 = fetched.Sha256, localSha256 = CourseStore.Fingerprint(spec),
                linkedUtc = DateTime.UtcNow, rules = 3,
            });
            GolfLog.Info(LogCategory, "Fetched " + row.name + " (version " + revision + ") from the cloud as " + file + ".");
            CloudCourseOutcome o = Good(verb, verb == CloudCourseVerb.Fetch
                ? CloudCourseNotes.GotVersion(spec.name, revision)
                : CloudCourseNotes.Downloaded(row.name, publisher, yours, spec.survey?.attribution));
            o.Course = spec; o.CourseName = spec.name; o.FileName = file; o.Revision = revision;
            return o;
        }

        // The name a fetched course should be saved under, so a copy the player already has keeps its name and a new
        // one does not collide with a course already in the folder. Reads the built-in names too.
        private string ChooseName(CloudCourseSummary row, string publisher, bool yours, string server)
        {
            // Reloads the links from disk instead of using the cached set, so links written since
            // the last load are seen.
            CourseCloudLinks links = ReloadLinks();
            var copies = new List<string>();
            string had = null;
            foreach (CourseCloudLink link in links.LinkedTo(row.id, server))
            {
                CourseSpec there = CourseInFile(link.file);
                // A linked file counts as a copy when the course is the player's and the link is
                // the player's own, or when the file itself is stamped as downloaded from this id
                // on this server. A missing or unreadable file can pass only the first test, and
                // then gives no name.
                if (!((yours && link.IsMine) || IsCopyOf(there, row.id, server))) continue;
                copies.Add(link.file);
                if (had == null) had = there?.name;
            }
            if (copies.Count == 0)
                // No link names a copy, so read the files for one that was stamped with this cloud id.
                foreach (string file in CourseFiles())
                {
                    CourseSpec there = CourseInFile(file);
                    if (!IsCopyOf(there, row.id, server)) continue;
                    copies.Add(file);
                    if (had == null) had = there.name;
                }
            // The first copy's name is reused when one was found; otherwise the cloud name is
            // used, or "Downloaded Course" when it is blank. Choose also receives every file in
            // the folder, the copies and the built-in names.
            string cloudName = string.IsNullOrWhiteSpace(row.name) ? "Downloaded Course" : row.name;
            return DownloadNaming.Choose(had ?? cloudName, publisher, yours, CourseFiles(), copies, _builtInNames).Name;
        }

        private static bool IsCopyOf(CourseSpec copy, string courseId, string server)
        {
            CourseDownload p = copy?.downloadedFrom;
            // A null course or one without a download stamp is never a copy; ids compare without
            // case.
            return p != null && string.Equals(p.courseId, courseId, StringComparison.OrdinalIgnoreCase) && p.IsFrom(server);
        }

        // yes/no when the row or the listing names the player, or a link from the player points at it; UNKNOWN otherwise,
        // which is a question for the cloud.
        private bool? KnownYours(CloudCourseSummary row, string server)
        {
            string account; CloudCourseListing listing; CourseCloudLinks links;
            lock (_gate) { account = _seat?.AccountId; listing = _listing; links = _links; }
            // With no account on the seat nothing can be the player's, so the answer is false
            // rather than unknown.
            if (string.IsNullOrEmpty(account)) return false;
            // An owner id on the row settles it, compared trimmed and without case.
            if (!string.IsNullOrWhiteSpace(row.ownerId))
                return string.Equals(row.ownerId.Trim(), account, StringComparison.OrdinalIgnoreCase);
            // A loaded listing for this account is the player's whole folder, so an id missing
            // from it is not the player's.
            if (listing.State == CloudListState.Loaded && listing.IsFor(account))
                return listing.Find(row.id) != null;
            // A link can only prove ownership, never rule it out, which is why a miss here falls
            // through to unknown.
            foreach (CourseCloudLink link in links.LinkedTo(row.id, server))
                if (link.IsInCloudOf(account)) return true;
            return null;
        }

        // Asks the cloud whether an id is in this player's folder.
        private async Task<CloudValue<bool>> IsInOwnCloudAsync(Ticket ticket, CloudCourseSummary row)
        {
            // Fetches the player's whole folder and looks for the id in it; a failed fetch is
            // passed back as the failure.
            CloudValue<CloudCourseList> list = await OrSignedOut(ticket.Service.MyCoursesAsync(ticket.Seat)).ConfigureAwait(false);
            if (!list.Ok) return CloudValue<bool>.Failed(list.Result);
            // The answer also fills the shared listing, but only when that listing still belongs
            // to the same service, seat and account and has failed or was never fetched.
            lock (_gate) if (ReferenceEquals(_service, ticket.Service) && ReferenceEquals(_seat, ticket.Seat) && _listing.IsFor(ticket.AccountId))
                if (_listing.State == CloudListState.Failed || _listing.State == CloudListState.NotFetched) _listing = _listing.Loaded(list.Value);
            // A null list counts as empty, which answers false.
            var courses = list.Value?.courses ?? new List<CloudCourseSummary>();
            foreach (var course in courses)
                if (course != null && string.Equals(course.id, row.id, StringComparison.OrdinalIgnoreCase))
                    return CloudValue<bool>.Succeeded(true);
            return CloudValue<bool>.Succeeded(false);
        }

        /// <summary>
        /// The link is looked up on any server by the file name derived from the course name; a
        /// null course gives an empty name.
        /// </summary>
        public LocalCourseInputs InputsFor(CourseSpec course, bool builtIn)
        {
            string name = course?.name ?? string.Empty;
            CourseCloudLink link = Links.FindAnyServer(CourseStore.FileNameFor(name));
            return new LocalCourseInputs(Configured, builtIn, name, course?.downloadedFrom, link, ServerUrl, Listing);
        }

        /// <summary>
        /// Always plans as for a course that is not built in.
        /// </summary>
        public SaveRequest PlanSave(CourseSpec course) { return SaveRequest.For(InputsFor(course, builtIn: false)); }

        /// <summary>Whether Save or its confirmation is refused, and why. Uploads nothing.</summary>
        public CloudCourseOutcome CheckSave(CourseSpec course, SaveRequest request)
        {
            // Credit is checked only when the plan asks for it; a null request skips that check
            // instead of being refused, unlike Save.
            return RefuseUpload(CloudCourseVerb.Save, course, request != null && request.NeedsCredit, PlanFeature.CloudCourses);
        }

        /// <summary>Whether PUBLISH TO PLAYERS is refused, and why. Uploads nothing.</summary>
        public CloudCourseOutcome CheckPublish(CourseSpec course)
        {
            return RefuseUpload(CloudCourseVerb.Publish, course, true, PlanFeature.PublishCourses);
        }

        /// <summary>
        /// Returns true only when the seat changed and a listing fetch was started for it, which
        /// Open uses to skip its own Refresh. A configured service whose seat is not signed in
        /// counts the same as no seat.
        /// </summary>
        private bool Follow()
        {
            CloudService service = _services();
            CloudSeat seat = service != null && service.Configured ? service.CourseSeat : null;
            if (seat != null && !seat.IsSignedIn) seat = null;

            bool fetch; int generation;
            lock (_gate)
            {
                // Update calls this every frame, so nothing below runs until the service, the seat or the seat's plan
                // has changed.
                if (ReferenceEquals(service, _service) && ReferenceEquals(seat, _seat)
                    && (seat == null || (_listing.IsFor(seat.AccountId) && _listing.Tier == seat.Tier)))
                    return false;
                // Reaching here means the service or seat object changed, or the listing belongs
                // to another account or tier than the seat, as after a plan change on the same
                // seat.
                _service = service; _seat = seat; _generation++; generation = _generation;
                // The fresh listing keeps the busy request, because the request in flight still
                // owns the folder slot and Finish clears it by reference.
                _listing = CloudCourseListing.ForSeat(seat).WithBusy(_listing.Busy);
                fetch = _active && seat != null;
                ResetBrowse(seat);
            }
            // The fetch and the repeated search run outside the gate; each takes it itself.
            if (fetch) FetchListAsync(service, seat, generation);
            RebrowseIfWanted();
            return fetch;
        }

        /// <summary>
        /// Gives up at once when a newer generation exists, so a fetch queued for an old seat never
        /// marks the new listing as loading.
        /// </summary>
        private async Task FetchListAsync(CloudService service, CloudSeat seat, int generation)
        {
            int fetch;
            lock (_gate)
            {
                if (generation != _generation) return;
                fetch = ++_latestFetch;
                _listing = _listing.Loading();
            }
            CloudValue<CloudCourseList> result;
            try { result = await OrSignedOut(service.MyCoursesAsync(seat)).ConfigureAwait(false); }
            catch (Exception ex) { GolfLog.Warn(LogCategory, "The cloud courses could not be listed: " + ex.Message); result = CloudValue<CloudCourseList>.Failed(CloudResult.Failed("The cloud could not be reached.", "unreachable")); }

            lock (_gate)
            {
                // Example: fetches 5 and 6 both run in generation 2; if 5 returns last, 5 != 6 and
                // its answer is dropped. An answer that returns after the seat changed fails the
                // generation test instead.
                if (generation == _generation && fetch == _latestFetch)
                    _listing = result.Ok ? _listing.Loaded(result.Value) : _listing.Failed(result.Result.Code, result.Result.Message);
            }
            // A sign-in-ending code makes the seat forget its session even when the answer itself
            // was dropped.
            if (!result.Ok) { if (EndsSignIn(result.Result.Code)) seat.Session.Forget(); }
        }

        private void StartRefetch(Ticket ticket) { RefetchAsync(ticket); }

        /// <summary>
        /// Refreshes after a request only while the library is open and the ticket's service and
        /// seat are still current; otherwise the listing now belongs to someone else.
        /// </summary>
        private async Task RefetchAsync(Ticket ticket)
        {
            int generation;
            lock (_gate) { if (!_active || !ReferenceEquals(_service, ticket.Service) || !ReferenceEquals(_seat, ticket.Seat)) return; generation = _generation; }
            await FetchListAsync(ticket.Service, ticket.Seat, generation).ConfigureAwait(false);
        }

        /// <summary>
        /// Compares the busy request held in the listing with the folder slot by reference. A
        /// different non-null request belongs to another library and is mirrored; a null slot means
        /// that request finished, so links and listing are reloaded.
        /// </summary>
        private void FollowOthers()
        {
            bool reload;
            lock (_gate)
            {
                CloudCourseRequest held = _listing.Busy;
                CloudCourseRequest now = OutFor(CoursesFolder);
                if (ReferenceEquals(held, now)) return;

                _listing = _listing.WithBusy(now);
                reload = now == null;
            }
            if (!reload) return;

            // Another library on the same folder finished a request, so the links and the listing may have changed.
            ReloadLinks();
            Refresh();
        }

        private static CloudCourseRequest OutFor(string folder)
        {
            // Null when no request is out for the folder.
            lock (s_outGate) { CloudCourseRequest held; return s_out.TryGetValue(folder, out held) ? held : null; }
        }

        /// <summary>
        /// Compare-and-set on the folder's slot: it changes only when the slot still holds
        /// replacing, by reference, and a null request empties it. TryBegin passes null to claim a
        /// free slot; SetBusy and Finish pass the ticket's current request, so they cannot
        /// overwrite another library's claim.
        /// </summary>
        private static bool MarkOut(string folder, CloudCourseRequest request, CloudCourseRequest replacing)
        {
            lock (s_outGate)
            {
                CloudCourseRequest held; s_out.TryGetValue(folder, out held);
                if (!ReferenceEquals(held, replacing)) return false;
                if (request == null) s_out.Remove(folder); else s_out[folder] = request;
                return true;
            }
        }

        /// <summary>
        /// Returns null with a filled ticket when the request may start, or a refusal with a null
        /// ticket. The ticket snapshots service, seat, account, owner and server, so the worker
        /// keeps talking to the account that asked even if the player switches.
        /// </summary>
        private CloudCourseOutcome TryBegin(CloudCourseRequest request, out Ticket ticket)
        {
            ticket = null;
            lock (_gate)
            {
                if (_service == null || !_service.Configured) return new CloudCourseOutcome(request.Verb, false, "cloud_off", "The cloud is switched off. Set the cloud address on the ACCOUNT screen.");
                if (_seat == null || !_seat.IsSignedIn) return new CloudCourseOutcome(request.Verb, false, "not_signed_in", "Sign in to keep courses in the cloud: PLAYERS or ACCOUNT, from the menu.");
                // The library's own busy request is checked before the folder slot is claimed, and
                // the claim happens under _gate, so two calls on this library cannot both start.
                if (_listing.Busy != null || !MarkOut(CoursesFolder, request, null))
                    return new CloudCourseOutcome(request.Verb, false, "still_working", "The cloud is still working on the last request. Try again when it has finished.");
                ticket = new Ticket { Service = _service, Seat = _seat, AccountId = _seat.AccountId ?? string.Empty, Owner = _seat.DisplayName, Server = _service.ServerUrl, Request = request };
                _listing = _listing.WithBusy(request);
                return null;
            }
        }

        /// <summary>
        /// Swaps the ticket's request in both the listing and the folder slot, each only where it
        /// still holds the old one; the ticket then tracks the new request so Finish can release
        /// it.
        /// </summary>
        private void SetBusy(Ticket ticket, CloudCourseRequest request)
        {
            lock (_gate)
            {
                if (ReferenceEquals(_listing.Busy, ticket.Request)) _listing = _listing.WithBusy(request);
                MarkOut(CoursesFolder, request, ticket.Request);
                ticket.Request = request;
            }
        }

        /// <summary>
        /// Staleness is decided before the slot is released. The listing's busy request and the
        /// folder slot are cleared only where they still hold this ticket's request. A
        /// sign-in-ending outcome makes the asking seat forget its session, and a stale outcome
        /// loses its note.
        /// </summary>
        private CloudCourseOutcome Finish(Ticket ticket, CloudCourseOutcome outcome, bool mayBeStale = true)
        {
            // A download is never marked stale: the file it wrote is kept whoever is signed in now.
            bool stale = mayBeStale && IsStale(ticket, outcome);
            lock (_gate)
            {
                if (ReferenceEquals(_listing.Busy, ticket.Request)) _listing = _listing.WithBusy(null);
                MarkOut(CoursesFolder, null, ticket.Request);
            }
            outcome.AccountId = ticket.AccountId;
            outcome.Owner = ticket.Owner;
            if (outcome.SignInEnded) ticket.Seat.Session.Forget();
            if (stale) { outcome.Stale = true; outcome.Note = string.Empty; }
            return outcome;
        }

        // The request may finish after the player signed out, switched account or changed server.
        // SignInEnded is not stale: it belongs to the account that asked.
        private bool IsStale(Ticket ticket, CloudCourseOutcome outcome)
        {
            // A different service object means the server changed, which is always stale.
            lock (_gate) { if (!ReferenceEquals(ticket.Service, _service)) return true; }
            if (outcome.SignInEnded) return false;
            // Otherwise the outcome is stale when the asking seat signed out or the service's
            // course seat is now another object.
            return ticket.Seat.IsSignedIn ? !ReferenceEquals(ticket.Service.CourseSeat, ticket.Seat) : true;
        }

        /// <summary>
        /// CourseCloudLinks.Set writes to disk and returns the new set, which replaces the cached
        /// links; with no folder nothing is written or cached.
        /// </summary>
        private void WriteLink(CourseCloudLink link)
        {
            string folder = CoursesFolder;
            if (folder.Length == 0) return;
            CourseCloudLinks updated = CourseCloudLinks.Set(folder, link);
            lock (_gate) _links = updated;
        }

        // Deleting the course forgets the player's own links to it; links of downloaded copies stay.
        private void RemoveLinksTo(string courseId, string server)
        {
            string folder = CoursesFolder;
            if (folder.Length == 0) return;
            // Loads from disk and removes only the player's own links; each Remove returns the
            // updated set, and the last one is cached.
            CourseCloudLinks links = CourseCloudLinks.Load(folder);
            foreach (CourseCloudLink link in links.LinkedTo(courseId, server))
                if (link.IsMine) links = CourseCloudLinks.Remove(folder, link.file, courseId);
            lock (_gate) _links = links;
        }

        private string LinkedFile(string courseId)
        {
            // The first link found for the id on the current server wins; an empty string means
            // none.
            var held = Links.LinkedTo(courseId, ServerUrl);
            return held.Count > 0 ? held[0].file : string.Empty;
        }

        private IEnumerable<string> CourseFiles()
        {
            var names = new List<string>();
            // Returns bare file names matching *.course.json; a missing folder gives an empty
            // list, and a listing error is logged and also gives an empty list.
            try { if (Directory.Exists(CoursesFolder)) foreach (string path in Directory.GetFiles(CoursesFolder, "*.course.json")) names.Add(Path.GetFileName(path)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) { GolfLog.Warn(LogCategory, "Could not list the course files: " + ex.Message); }
            return names;
        }

        private string NameInFile(string fileName) { return CourseInFile(fileName)?.name; }

        private CourseSpec CourseInFile(string fileName)
        {
            // Null when the file is missing or cannot be read or parsed.
            try { string path = Path.Combine(CoursesFolder, fileName); return File.Exists(path) ? CourseStore.FromJson(File.ReadAllText(path)) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is JsonException) { return null; }
        }

        /// <summary>
        /// A service call may return a null task; these turn it into a not_signed_in failure so the
        /// await never meets null.
        /// </summary>
        private static Task<CloudValue<T>> OrSignedOut<T>(Task<CloudValue<T>> call) { return call ?? Task.FromResult(CloudValue<T>.Failed(SignedOut())); }
        private static Task<CloudResult> OrSignedOut(Task<CloudResult> call) { return call ?? Task.FromResult(SignedOut()); }
        private static CloudResult SignedOut() { return CloudResult.Failed("Sign in to use the cloud.", "not_signed_in"); }
        /// <summary>
        /// Only these two codes end the sign-in: Failure flags the outcome, and the seat's session
        /// is then forgotten.
        /// </summary>
        private static bool EndsSignIn(string code) { return code == "not_signed_in" || code == "token_expired"; }

        private static CloudCourseOutcome Good(CloudCourseVerb verb, string note) { return new CloudCourseOutcome(verb, true, string.Empty, note); }
        /// <summary>
        /// An empty code becomes server_error, so a failed outcome never carries an empty code.
        /// </summary>
        private static CloudCourseOutcome Bad(CloudCourseVerb verb, string code, string note) { return new CloudCourseOutcome(verb, false, string.IsNullOrEmpty(code) ? "server_error" : code, note); }

        /// <summary>
        /// Maps a cloud failure to an outcome: unreachable takes the caller's note,
        /// too_many_requests gets a wait note, and a sign-in-ending code sets SignInEnded with a
        /// note naming the ticket's owner. Anything else keeps the server's message, or a general
        /// note when it is blank.
        /// </summary>
        private static CloudCourseOutcome Failure(CloudCourseVerb verb, Ticket ticket, CloudResult result, string unreachable)
        {
            string code = result.Code;
            if (code == "unreachable") return Bad(verb, code, unreachable);
            if (code == "too_many_requests") return Bad(verb, code, "The cloud is busy. Try again in a minute.");
            if (EndsSignIn(code))
            {
                var signedOut = Bad(verb, code, CloudCourseNotes.SignInEnded(ticket.Owner));
                signedOut.SignInEnded = true;
                return signedOut;
            }
            return Bad(verb, code, string.IsNullOrWhiteSpace(result.Message) ? "The cloud could not do that." : result.Message);
        }

        /// <summary>
        /// Logs the innermost exception's message and reports server_error with the caller's note.
        /// </summary>
        private static CloudCourseOutcome Crashed(CloudCourseVerb verb, Exception ex, string unreachable)
        {
            GolfLog.Warn(LogCategory, verb + " failed: " + ex.GetBaseException().Message);
            return Bad(verb, "server_error", unreachable);
        }

        /// <summary>
        /// Plain data copied from the course on the caller's thread for the upload worker.
        /// </summary>
        private sealed class UploadJob { public string Json, Name, File; public int Holes; public bool Imported, Publish; public SaveRequest Request; }

        /// <summary>
        /// Fixed at TryBegin except Request, which SetBusy moves along so Finish releases the
        /// request that is actually held.
        /// </summary>
        private sealed class Ticket
        {
            public CloudService Service;
            public CloudSeat Seat;
            public CloudCourseRequest Request;
            public string AccountId = string.Empty, Owner = string.Empty, Server = string.Empty;
        }
    }
}

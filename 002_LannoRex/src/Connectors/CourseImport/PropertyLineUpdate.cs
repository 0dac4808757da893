using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Works out one course file's field of play: asks the map for the course's outline and its
    /// out-of-bounds lines, settles them against the holes (<see cref="PropertyLines.Settle"/>),
    /// and keeps the result in the file, with a backup of what was there.
    /// </summary>
    public sealed class PropertyLineUpdate
    {
        /// <summary>The reason the sweep looks for to work a course out once more.</summary>
        public const string ChangedReason = "Its file changed while its line was worked out, so its line waits for the next time the game starts.";

        /// <summary>How far round the course's centre out-of-bounds lines are asked for, in metres.</summary>
        public const int AskAround = 3000;

        /// <summary>What the backup of a rewritten file is called after.</summary>
        public const string BackupExtension = ".before-property-line";

        private readonly IWebClient _web;

        public PropertyLineUpdate(IWebClient web)
        {
            _web = web ?? throw new ArgumentNullException("web");
        }

        /// <summary>The game's server, asked in place of the public map servers; null for none.</summary>
        public string ServerUrl { get; set; }

        /// <summary>False while the map may not be asked; a course that needs it waits.</summary>
        public bool NetworkAllowed { get; set; } = true;

        /// <summary>Tells, by file and fingerprint, whether the course is saved in the cloud as it is; such a course is left alone.</summary>
        public Func<string, string, bool> SavedInCloud { get; set; }

        /// <summary>The public map servers, asked in turn where there is no server.</summary>
        public IReadOnlyList<string> MapServers { get; set; } = CourseImportService.DefaultMapServers;

        /// <summary>What kind of property line a survey carries.</summary>
        public static PropertyLineKind KindOf(CourseSurvey survey)
        {
            if (survey == null)
            {
                return PropertyLineKind.None;
            }

            if (SurveyPropertyLine.IsApproximate(survey))
            {
                return PropertyLineKind.Approximate;
            }

            bool outline = survey.propertyLine != null && survey.propertyLine.outline != null && survey.propertyLine.outline.Count > 0;
            return outline || (survey.boundary != null && survey.boundary.Count > 0) ? PropertyLineKind.Map : PropertyLineKind.None;
        }

        /// <summary>Reads the file and works out its line, without writing anything.</summary>
        public async Task<PropertyLineWork> PrepareAsync(string path, CancellationToken cancellation)
        {
            var work = new PropertyLineWork { Path = path ?? string.Empty };
            PropertyLineUpdateResult result = work.Result;
            result.File = Path.GetFileName(work.Path);

            work.OldText = File.ReadAllText(work.Path);
            string unplayable;
            work.Course = CourseStore.Read(work.OldText, out unplayable);
            CourseSurvey survey = work.Course != null ? work.Course.survey : null;
            if (survey == null)
            {
                return Done(work, PropertyLineOutcome.Failed, "Its file holds no surveyed course" + (string.IsNullOrEmpty(unplayable) ? "." : " (" + unplayable.TrimEnd('.') + ")."));
            }

            result.Course = work.Course.name ?? string.Empty;
            work.LineBefore = result.Line = KindOf(survey);
            if (work.LineBefore == PropertyLineKind.Map)
            {
                return Done(work, PropertyLineOutcome.Unchanged, "It has its property line from the map already.");
            }

            if (SavedInCloud != null && SavedInCloud(result.File, CourseStore.FingerprintOfJson(work.OldText)))
            {
                return Done(work, PropertyLineOutcome.Left, "It is saved in the cloud as it is, so it is left so.");
            }

            if (!NetworkAllowed)
            {
                result.NeedsNetwork = true;
                return Done(work, PropertyLineOutcome.Skipped, "The map cannot be reached now, so its line waits until it can.");
            }

            OverpassAnswer answer;
            try
            {
                answer = await AskAsync(work, Query(survey), cancellation).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                result.NetworkFailure = true;
                return Done(work, PropertyLineOutcome.Failed, "The map could not be reached (" + ex.Message.TrimEnd('.', ' ') + ").");
            }

            var source = PropertyLineSource.From(answer.Elements, survey.sourceId, new LocalMap(survey.latitude, survey.longitude), answer.Complete);
            work.Settled = PropertyLines.Settle(new List<CourseSurvey> { survey }, source);
            work.Settled.ApplyTo(survey);
            result.Line = KindOf(survey);
            if (result.Line == PropertyLineKind.None || result.Line == work.LineBefore)
            {
                return Done(work, result.Line == PropertyLineKind.None ? PropertyLineOutcome.Failed : PropertyLineOutcome.Unchanged,
                    "The map held nothing to draw a better line from.");
            }

            work.NewText = CourseStore.ToJson(work.Course);
            return result.Line == PropertyLineKind.Map
                ? Done(work, PropertyLineOutcome.Added, "Its property line was drawn from the map.")
                : Done(work, PropertyLineOutcome.Approximate, "The map has no outline for it, so its line was drawn along the holes.");
        }

        /// <summary>
        /// Writes what <see cref="PrepareAsync"/> worked out, where there is something to write, the file is
        /// as it was read and <paramref name="mayWrite"/> still says yes.
        /// </summary>
        public PropertyLineUpdateResult Keep(PropertyLineWork work, Func<bool> mayWrite)
        {
            PropertyLineUpdateResult result = work.Result;
            if (!result.Written)
            {
                return result;
            }

            lock (CourseStore.WriteLock)
            {
                if (mayWrite != null && !mayWrite())
                {
                    result.Outcome = PropertyLineOutcome.Skipped;
                    result.InUse = true;
                    result.Reason = "It came into use, so its line waits for the next time the game starts.";
                    return result;
                }

                if (!File.Exists(work.Path) || File.ReadAllText(work.Path) != work.OldText)
                {
                    result.Outcome = PropertyLineOutcome.Skipped;
                    result.Reason = ChangedReason;
                    return result;
                }

                result.Backup = work.Path + BackupExtension;
                File.WriteAllText(result.Backup, work.OldText);
                File.WriteAllText(work.Path, work.NewText);
            }

            return result;
        }

        /// <summary>The course's own outline and the out-of-bounds lines round it.</summary>
        public static string Query(CourseSurvey survey)
        {
            string around = string.Format(CultureInfo.InvariantCulture, "(around:{0},{1:F6},{2:F6})", AskAround, survey.latitude, survey.longitude);
            string own = string.Empty;
            string[] reference = (survey.sourceId ?? string.Empty).Split('/');
            long id;
            if (reference.Length == 2 && long.TryParse(reference[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                own = reference[0] + "(" + id.ToString(CultureInfo.InvariantCulture) + ");";
            }

            return "[out:json][timeout:60];(" + own + "nwr[\"golf\"=\"out_of_bounds\"]" + around + ";);out geom;";
        }

        private async Task<OverpassAnswer> AskAsync(PropertyLineWork work, string query, CancellationToken cancellation)
        {
            IWebClient web = _web;
            IReadOnlyList<string> servers = MapServers;
            if (!string.IsNullOrEmpty(ServerUrl))
            {
                var server = new ServerMapClient(_web, ServerUrl);
                web = server;
                servers = new[] { server.OverpassUrl };
            }

            work.Query = query;
            HttpRequestException last = null;
            foreach (string server in servers)
            {
                cancellation.ThrowIfCancellationRequested();
                work.Result.Requests++;
                work.Result.From = RetryingWebClient.HostOf(server);
                try
                {
                    work.Answer = await web.PostFormAsync(server, "data=" + Uri.EscapeDataString(query), cancellation).ConfigureAwait(false);
                    return OverpassJson.ParseAnswer(work.Answer);
                }
                catch (HttpRequestException ex)
                {
                    last = ex;
                }
            }

            throw last ?? new HttpRequestException("no map servers are set");
        }

        private static PropertyLineWork Done(PropertyLineWork work, PropertyLineOutcome outcome, string reason)
        {
            work.Result.Outcome = outcome;
            work.Result.Reason = reason;
            return work;
        }
    }
}

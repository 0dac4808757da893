using System;
using System.Net.Http;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The ONE import running in this session (docs/course-id-1.md §3): a player imports a
    /// course, then keeps playing -- or switches to the editor -- while it runs; the result
    /// is awaiting them, courteously, when they're back at the main menu. The same importer
    /// serves the editor and the player (one code path), and the client behind it is the
    /// game's single HttpClient (§5) so respawning importers cannot exhaust the socket pool.
    /// Survives scene loads.
    /// </summary>
    internal static class CourseImportWork
    {
        /// <summary>
        /// One client shared by every importer this class creates; only Stop disposes it, after
        /// dropping the importer that holds it.
        /// </summary>
        private static HttpWebClient s_http;
        private static CourseImportService s_importer;
        /// <summary>
        /// The URL the current importer was built for, compared ordinally so a change in case or
        /// spacing builds a new importer.
        /// </summary>
        private static string s_importerServer;

        /// <summary>The import in flight, or null; read-only (TakeFinished() collects it).</summary>
        public static ImportJob Current { get; private set; }

        /// <summary>
        /// True from Begin until TakeFinished collects a finished job or Stop drops it, even while
        /// that job is already done.
        /// </summary>
        public static bool IsWorking { get { return Current != null; } }

        /// <summary>Record a just-started import (§3). One at a time -- the caller checks
        /// IsWorking before starting another.</summary>
        public static void Begin(ImportJob job)
        {
            // Overwrites any job still held, which then is neither collected nor cancelled here.
            Current = job;
        }

        /// <summary>The finished import, handed over exactly once; null while it is still
        /// running.</summary>
        public static ImportJob TakeFinished()
        {
            ImportJob job = Current;
            if (job == null || !job.IsDone) return null;
            // Cleared before returning, so a second call yields null and IsWorking turns false.
            Current = null;
            return job;
        }

        /// <summary>
        /// The game's importer for this server URL -- created once and kept while that URL
        /// holds, so a re-import reuses the connection rather than respawning a client each
        /// time (§5). No calls are made here, so nothing here requires a live service.
        /// </summary>
        public static CourseImportService Importer(string serverUrl)
        {
            // Null is treated as the empty URL, so null and "" share one cached importer.
            serverUrl = serverUrl ?? string.Empty;
            if (s_importer != null
                && string.Equals(serverUrl, s_importerServer, StringComparison.Ordinal))
                return s_importer;

            // Only the client is kept across URL changes; each new URL builds a fresh importer
            // over the same client.
            if (s_http == null)
                s_http = new HttpWebClient(Application.version, null);
            s_importer = CourseImportService.ForGame(s_http, serverUrl);
            s_importerServer = serverUrl;
            return s_importer;
        }

        /// <summary>Drop the importer and any leftover work at the start of every play
        /// session (with domain reload off, the editor keeps statics between sessions),
        /// and again when the application quits.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Stop also runs at subsystem registration, so a session never starts with the
            // previous session's job or client.
            Stop();
            // Unsubscribe first so repeated sessions never register the handler twice.
            Application.quitting -= Stop;
            Application.quitting += Stop;
        }

        private static void Stop()
        {
            ImportJob job = Current;
            Current = null;
            if (job != null)
            {
                job.Cancel();
                // Nothing would collect a job cancelled at quit or at a domain reload; a
                // Server Delta has no abort (§14), so ITS exception must be retrieved by
                // somebody -- a faulted task nobody observes kills nothing but logs "Task
                // exception was never retrieved" at collection.
                job.Work?.ContinueWith(
                    done => { var unused = done.Exception; _ = unused; },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            // Cleared so the next Importer call rebuilds both the client and the importer instead
            // of returning one tied to the disposed client.
            s_importer = null;
            s_importerServer = null;
            s_http?.Dispose();
            s_http = null;
        }
    }
}

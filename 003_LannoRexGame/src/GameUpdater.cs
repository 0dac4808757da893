using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Home Nine updating itself.  A Windows build downloads the new installer in the
    /// background and runs it when the player closes - or now, if they choose.
    ///
    /// Other platforms are only told where the newer version can be downloaded, and
    /// nothing happens in the editor.
    /// </summary>
    public static class GameUpdater
    {
        private const string LogCategory = "Update";

        /// <summary>
        /// No timeout, because installers are large; the download is stopped only through s_quit
        /// when the game quits.
        /// </summary>
        private static readonly HttpClient s_http = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        /// <summary>
        /// Whether this is this platform's to install at all - only a Windows build can.
        /// </summary>
        public static bool CanSelfUpdate => Application.platform == RuntimePlatform.WindowsPlayer;

        /// <summary>
        /// Cancelled only on quit and never renewed, as a quitting game starts no new download.
        /// </summary>
        private static readonly CancellationTokenSource s_quit = new CancellationTokenSource();

        private static string s_folder;
        private static string s_statePath;
        private static UpdateState s_state = new UpdateState();
        private static Task s_download;

        // Written from the download's thread.
        private static volatile string s_downloadingVersion;
        /// <summary>
        /// Written from the download's thread without a lock; a slightly stale fraction only delays
        /// the progress shown.
        /// </summary>
        private static double s_progress;
        private static volatile string s_problem;

        // The version the game has just been updated to, until the player is told.
        private static string s_justUpdatedTo;

        // A newer version this platform cannot install itself, and where to get it.
        private static string s_available;
        private static string s_availableAt;

        /// <summary>
        /// Ensures the installer is started once, whether the player restarts first or the game
        /// quits afterwards.
        /// </summary>
        private static bool s_launched;
        private static string s_lastRefusal;
        private static string s_siteUrl = "https://sim-portal.example";

        /// <summary>
        /// The version waiting to be installed, null when there is none.
        /// </summary>
        public static string ReadyVersion
        {
            get => string.IsNullOrEmpty(s_state.readyVersion) ? null : s_state.readyVersion;
        }
        /// <summary>
        /// The version being downloaded right now, null if none is.
        /// </summary>
        public static string DownloadingVersion => s_downloadingVersion;
        /// <summary>
        /// How far that download has got, 0 to 1.
        /// </summary>
        public static double Progress => s_progress;

        /// <summary>
        /// The version the game was just updated to - null when it wasn't, and once the
        /// player has been told.
        /// </summary>
        public static string JustUpdatedTo => s_justUpdatedTo;

        /// <summary>
        /// The newer version the site says there is, for a platform that cannot install
        /// it itself - null when there is none.
        /// </summary>
        public static string AvailableVersion => s_available;
        /// <summary>
        /// Where to get <see cref="AvailableVersion"/> for this platform.
        /// </summary>
        public static string AvailableAt => s_availableAt;

        /// <summary>
        /// The log of this release, on the site.  One page, in one place.
        /// </summary>
        public static string WhatsNewUrl => s_siteUrl.TrimEnd('/') + "/whats-new";

        /// <summary>
        /// What went wrong with fetching an update, null when nothing currently has.
        /// </summary>
        public static string Problem => s_problem;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            s_folder = Path.Combine(Application.persistentDataPath, "Updates");
            s_statePath = Path.Combine(Application.persistentDataPath, "update-state.json");

            // Not in the editor - nothing downloads there.
            if (Application.isEditor)
            {
                return;
            }

            // Loaded only outside the editor; in the editor s_state stays empty, so Launch never
            // finds a ready version there.
            s_state = Load();

            // Have we just been updated?  lastRunVersion is what this device ran last, and
            // the running version is what it is running now.  If they differ the game
            // restarted as the new build - say so, once.
            var current = Application.version;
            // An empty lastRunVersion means a first run, which is not reported as an update.
            if (!string.IsNullOrEmpty(s_state.lastRunVersion)
                && !string.Equals(s_state.lastRunVersion, current, StringComparison.Ordinal))
            {
                s_justUpdatedTo = current;
                GolfLog.Info(LogCategory,
                    "Home Nine was updated from " + s_state.lastRunVersion + " to " + current + ".");
            }

            // Recorded now, so the next run has the comparison above to make.
            s_state.lastRunVersion = current;

            // A record is only worth its installer if it is a completed download, whole
            // on disk, signed and an actual update; anything else is dropped.
            if (!string.IsNullOrEmpty(s_state.readyVersion))
            {
                // Newness is tested against the version now running, so an installer already
                // applied or older is dropped along with any that fails a check.
                if (!GameVersion.IsNewer(s_state.readyVersion, current)
                    || !GameUpdate.MayRun(s_state, s_folder, null)
                    || !GameUpdate.StillMatches(s_state.readyPath, s_state.readySha256))
                {
                    // All ready fields are cleared together; a readyVersion left without its path
                    // or hash would be offered but could never pass MayRun.
                    s_state.readyVersion = s_state.readyPath = s_state.readySha256 = s_state.readySignature = string.Empty;
                    s_state.readySize = 0;
                }
            }

            // Old downloads go, never the one that is ready.
            foreach (var leftover in GameUpdate.Leftovers(s_folder, s_state.readyPath))
            {
                // The ready installer is excluded from the sweep, so clearing above is what lets a
                // rejected one be deleted.
                TryDelete(leftover);
            }

            // Saved even when nothing was dropped, so lastRunVersion is on disk for the next run.
            Save();

            Application.quitting += OnQuitting;
        }

        /// <summary>
        /// Called with each Cloud read.  Downloads the new release there if - and only
        /// if - it is newer, signed correctly, and nothing is already on the way.
        /// </summary>
        public static void Offer(SiteInfo site)
        {
            if (site == null)
            {
                return;
            }

            // Not in the editor - nothing downloads there.
            if (Application.isEditor)
            {
                return;
            }

            // The address it is shown on, rather than the one it was built with.
            if (!string.IsNullOrWhiteSpace(site.publicUrl)
                && site.publicUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                s_siteUrl = site.publicUrl.Trim();
            }

            var current = Application.version;
            // Platforms that cannot install only record what is newer; nothing is downloaded for
            // them.
            if (!CanSelfUpdate)
            {
                var offered = LannoRex.Cloud.SiteDownload.For(site, LaunchChecks.ThisPlatform);
                if (offered != null && GameVersion.IsNewer(offered.version, current))
                {
                    s_available = offered.version.Trim();
                    s_availableAt = LaunchChecks.DownloadAddress(site, LaunchChecks.ThisPlatform);
                }

                return;
            }

            var download = LannoRex.Cloud.SiteDownload.For(site, "win");
            var refusal = GameUpdate.Refusal(download, current, null);
            if (refusal != null)
            {
                // Logged only when the reason changes, since Offer runs on every Cloud read.
                if (refusal != s_lastRefusal)
                {
                    GolfLog.Info(LogCategory, refusal);
                }
                s_lastRefusal = refusal;

                // A newer version that will not be installed here is still offered for
                // download.
                if (download != null && GameVersion.IsNewer(download.version, current))
                {
                    s_available = download.version.Trim();
                    s_availableAt = LaunchChecks.DownloadAddress(site, "win");
                }

                return;
            }

            var version = download.version.Trim();
            // Skipped when this version is already ready or any download is still running, so two
            // downloads never write at the same time.
            if (string.Equals(s_state.readyVersion, version, StringComparison.Ordinal)
                || (s_download != null && !s_download.IsCompleted))
            {
                return;
            }

            var path = GameUpdate.InstallerPath(s_folder, version);

            s_downloadingVersion = version;
            s_progress = 0;
            // An earlier failure is cleared once a fresh attempt begins.
            s_problem = null;

            GolfLog.Info(LogCategory, "Downloading Home Nine " + version + " in the background.");

            s_download = Task.Run(async () =>
            {
                try
                {
                    await GameUpdate.DownloadAsync(
                        s_http,
                        download,
                        path,
                        progress => { s_progress = progress; },
                        s_quit.Token).ConfigureAwait(false);

                    // Recorded only after DownloadAsync returns without error, so a cancelled or
                    // failed download never becomes ready.
                    lock (s_state)
                    {
                        s_state.readyVersion = version;
                        s_state.readyPath = path;
                        s_state.readySha256 = download.sha256.Trim().ToLowerInvariant();
                        s_state.readySize = download.sizeBytes;
                        s_state.readySignature = download.signature.Trim();
                    }
                    // Saved outside the lock; Save takes the lock itself while serialising.
                    Save();

                    GolfLog.Info(LogCategory,
                        "Home Nine " + version + " is downloaded and checked, ready to install.");
                }
                catch (OperationCanceledException)
                {
                    // The game is quitting.
                }
                catch (Exception error) when (
                    error is HttpRequestException
                    || error is IOException
                    || error is InvalidDataException
                    || error is UnauthorizedAccessException)
                {
                    s_problem = "The update couldn't be downloaded: " + error.Message;
                    GolfLog.Warn(LogCategory, s_problem);
                }
                finally
                {
                    // Cleared on every outcome, including cancel, so no download is shown as still
                    // running.
                    s_downloadingVersion = null;
                }
            });
        }

        /// <summary>
        /// Notes that the player has now been told about the update.
        /// </summary>
        public static void SeenUpdate() => s_justUpdatedTo = null;

        /// <summary>
        /// Restarts now into the downloaded update, rather than waiting for the game to be
        /// closed.  The installer relaunches the game once it is done.  Returns whether
        /// the update was started.
        /// </summary>
        public static bool RestartToUpdate()
        {
            if (!Launch(relaunch: true))
            {
                return false;
            }

            // Quit raises Application.quitting, and OnQuitting's Launch then returns at once
            // because s_launched is already set.
            Application.Quit();
            return true;
        }

        private static void OnQuitting()
        {
            // Cancelled first, so a running download stops instead of holding the game open at
            // exit.
            s_quit.Cancel();
            // Has no effect when nothing is ready, this platform cannot install, or the installer
            // has already been started.
            Launch(relaunch: false);
        }

        /// <summary>
        /// Starts the waiting installer once, opening the game again afterwards if asked.
        /// </summary>
        private static bool Launch(bool relaunch)
        {
            if (s_launched || !CanSelfUpdate || string.IsNullOrEmpty(s_state.readyVersion))
            {
                return false;
            }

            // Re-check at the moment of use - the file has been on disk since it was
            // downloaded.
            if (!GameUpdate.MayRun(s_state, s_folder, null))
            {
                GolfLog.Warn(LogCategory, "The downloaded update isn't signed with the release key or isn't where the game keeps updates, so it wasn't run.");
                return false;
            }

            try
            {
                // Held open so the checked file cannot change before it is run.
                using (var checkedFile = GameUpdate.OpenChecked(s_state.readyPath, s_state.readySha256))
                {
                    if (checkedFile == null)
                    {
                        GolfLog.Warn(LogCategory, "The downloaded update changed since it was checked, so it wasn't run.");
                        return false;
                    }

                    // The path comes from saved state, so it was first checked by MayRun and
                    // hashed through the open handle above.
                    var info = new ProcessStartInfo(s_state.readyPath, GameUpdate.InstallerArguments(relaunch))
                    {
                        UseShellExecute = true,

                        // Started beside the installer, not in the folder it overwrites.
                        WorkingDirectory = Path.GetDirectoryName(s_state.readyPath),
                    };
                    // Started inside the using block, while the checked handle still keeps the
                    // file from changing.
                    Process.Start(info);
                }
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception
                                          || error is IOException
                                          || error is InvalidOperationException)
            {
                s_problem = "The update couldn't be started: " + error.Message;
                GolfLog.Warn(LogCategory, s_problem);
                return false;
            }

            // Set only after a successful start; a failed attempt can be tried again on quit.
            s_launched = true;
            GolfLog.Info(LogCategory,
                "Installing Home Nine " + s_state.readyVersion
                + (relaunch ? "; the game opens again when it's done." : " as the game quits."));
            return true;
        }

        private static UpdateState Load()
        {
            try
            {
                if (File.Exists(s_statePath))
                {
                    // A file that parses to null falls back to an empty state, so s_state is never
                    // null.
                    return CloudJson.Read<UpdateState>(File.ReadAllText(s_statePath)) ?? new UpdateState();
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "update-state.json couldn't be read: " + error.Message);
            }

            return new UpdateState();
        }

        private static void Save()
        {
            try
            {
                string json;
                lock (s_state)
                {
                    json = CloudJson.Write(s_state);
                }
                // Written outside the lock, so the file write does not hold up the download
                // thread.
                File.WriteAllText(s_statePath, json);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "update-state.json couldn't be written: " + error.Message);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Swept again next launch.
            }
        }
    }
}

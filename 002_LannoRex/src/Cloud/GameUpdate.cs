using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Cloud
{
    /// <summary>
    /// Everything about getting the game updated without a visit to the website.
    /// </summary>
    /// <remarks>
    /// It swaps the program out from under itself, so the rules live here,
    /// where a test can point at them, and the page that shows the bar holds
    /// only the sequence.
    /// </remarks>
    public static class GameUpdate
    {
        /// <summary>The folder, under the data folder, the installer is kept in.</summary>
        public const string FolderName = "Updates";

        /// <summary>The file recording a downloaded installer, under that folder.</summary>
        public const string StateFile = "update-state.json";

        /// <summary>
        /// The hash must be exactly 64 hex digits, which is a SHA-256 written out in hex. Either
        /// case passes, because every comparison ignores case.
        /// </summary>
        private static readonly Regex s_sha256  = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        // The version the server is offering is interpolated into a file name
        // (HomeNine-<v>-setup.exe), so it must not carry separators, a quote or
        // anything else into that name. Surrounding spaces are trimmed before
        // the check.
        private static readonly Regex s_version = new Regex(@"^[0-9A-Za-z.+-]{1,40}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Why a download of this offer must not be fetched at all, or null when
        /// it may be.
        /// </summary>
        /// <remarks>
        /// Refusals are checked here rather than left to surface as an error
        /// dialog after an exe has already been written: a connection or an old
        /// server can offer a hash that simply was not signed.
        /// </remarks>
        public static string Refusal(SiteDownload download, string current, LicenseKey[] releaseKeys = null)
        {
            // The checks run cheapest first. The signature is verified last, only for an offer
            // that already looks like a newer HTTPS installer.
            if (download == null || string.IsNullOrWhiteSpace(download.url))
            {
                return "The server offers no Windows download.";
            }
            if (string.IsNullOrWhiteSpace(download.version) || !s_version.IsMatch(download.version.Trim()))
            {
                return "The version offered (" + download.version + ") isn't one this game reads.";
            }
            if (!GameVersion.IsNewer(download.version, current))
            {
                return "This is the newest version.";
            }
            // Only an absolute https URL passes. Plain http, or a relative or malformed URL, is
            // refused.
            if (!Uri.TryCreate(download.url, UriKind.Absolute, out Uri url) || url.Scheme != Uri.UriSchemeHttps)
            {
                return "The update isn't offered over HTTPS, so it isn't fetched.";
            }
            // Only the path is tested, not the query. "/setup.exe?x=1" passes, while
            // "/get?file=a.exe" is refused.
            if (!url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return "The Windows download isn't an installer, so it can't update the game.";
            }
            if (string.IsNullOrEmpty(download.sha256) || !s_sha256.IsMatch(download.sha256))
            {
                return "The update has no SHA-256 to check it against, so it isn't fetched.";
            }
            if (!ReleaseSignature.Verify(download, releaseKeys))
            {
                return "The update isn't signed with the release key, so it isn't installed by itself; it can be downloaded from the website.";
            }
            return null;
        }

        /// <summary>
        /// Whether an installer recorded by an earlier download may be run.
        /// </summary>
        /// <remarks>
        /// The installer must lie inside the updates folder, and the hash the
        /// state records for it must carry a valid release signature. The bytes
        /// themselves are checked by <see cref="OpenChecked"/>.
        /// </remarks>
        /// <param name="state">what a previous run downloaded, if anything.</param>
        /// <param name="updatesFolder">
        /// The folder the installer must be kept in.
        /// </param>
        public static bool MayRun(UpdateState state, string updatesFolder, LicenseKey[] releaseKeys = null)
        {
            // A hand-edited or left-over state file has no business choosing
            // which executable gets run.
            if (state == null || string.IsNullOrEmpty(state.readyPath) || string.IsNullOrEmpty(updatesFolder))
            {
                return false;
            }

            // Trimming first and then adding exactly one separator makes "Updates" and "Updates\"
            // the same root. It also keeps a sibling such as "Updates2" from matching by prefix.
            string root = Path.GetFullPath(updatesFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            root += Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so a recorded path that climbs out of the folder
            // fails this prefix test. The comparison ignores case.
            if (!Path.GetFullPath(state.readyPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The recorded hash must be one the release key signed.
            return ReleaseSignature.Verify(
                new SiteDownload
                {
                    platform  = "win",
                    version   = state.readyVersion,
                    sha256    = state.readySha256,
                    sizeBytes = state.readySize,
                    signature = state.readySignature,
                },
                releaseKeys);
        }

        /// <summary>
        /// Open the installer and prove it is still the offer's: the hash taken
        /// of it, not the state file, is the truth. The stream stays open and
        /// read-locked, so what was checked is what can run; the caller closes
        /// it once the installer has been asked to launch.
        /// </summary>
        public static FileStream OpenChecked(string path, string sha256)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || string.IsNullOrEmpty(sha256))
            {
                return null;
            }
            // FileShare.Read lets others read but not write while this stream is open. That keeps
            // the hashed bytes the ones the installer runs from. An error opening the file is
            // thrown to the caller.
            FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // ComputeHash reads to the end, so a stream handed back is positioned at its end.
                using (SHA256 hash = SHA256.Create())
                {
                    if (string.Equals(
                            Hex(hash.ComputeHash(file)),
                            sha256.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }
            }
            catch (IOException)
            {
            }
            // On a mismatch or a read error the stream is closed before returning null, so the
            // file isn't left locked.
            file.Dispose();
            return null;
        }

        /// <summary>
        /// Where the installer for this version is kept — inside the given
        /// updates folder, not the temp folder, which Windows may clear.
        /// </summary>
        public static string InstallerPath(string updatesFolder, string version)
        {
            // The version is trimmed just as Refusal trimmed it before matching. " 2.1.0 " gives
            // "HomeNine-2.1.0-setup.exe".
            return Path.Combine(updatesFolder, "HomeNine-" + version.Trim() + "-setup.exe");
        }

        /// <summary>
        /// Fetch the installer into <paramref name="path"/>, reporting a 0..1
        /// fraction, and refuse a file whose SHA-256 does not match what the
        /// server offered. This is what ties the bytes fetched to that one offer.
        /// </summary>
        public static async Task DownloadAsync(
            HttpClient http, SiteDownload download, string path, Action<double> progress, CancellationToken cancellation)
        {
            // The path must include a folder part. The folder is created if it doesn't exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The download is built under a name no other code reads, and
            // moved into place only once its hash matches: an interrupted
            // download must not leave an exe at `path`.
            string part = path + ".part";

            using (HttpResponseMessage response =
                await http.GetAsync(download.url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, the offered size stands in as the total. If
                // both are zero, no progress is reported at all.
                long total = response.Content.Headers.ContentLength ?? download.sizeBytes;

                using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                using (SHA256 hash = SHA256.Create())
                {
                    byte[] buffer = new byte[64 * 1024];
                    long done = 0;
                    int read;
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                    {
                        // The hash is fed the same bytes that are written, so the file never has
                        // to be read back.
                        hash.TransformBlock(buffer, 0, read, null, 0);
                        await file.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                        done += read;
                        if (total > 0)
                        {
                            // The fraction is capped at 1, because a body longer than announced
                            // would otherwise report more than 100%.
                            progress?.Invoke(Math.Min(1.0, done / (double)total));
                        }
                    }
                    // Hash is only valid once the final, here empty, block has been transformed.
                    hash.TransformFinalBlock(buffer, 0, 0);

                    string got = Hex(hash.Hash);
                    if (!string.Equals(got, download.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The part file is closed before it is deleted, since Windows won't delete
                        // a file that is open for writing.
                        file.Close();
                        TryDelete(part);
                        // When the hash doesn't match, nothing is left at either path, and the
                        // caller gets the hash that was actually received.
                        throw new InvalidDataException("The update didn't match its SHA-256 (" + got + "), so it was thrown away.");
                    }
                }
            }

            // File.Move fails when the target exists, so an older file at this path is removed
            // first.
            TryDelete(path);
            // An exception on cancellation or a failed status leaves the .part file behind. The
            // next attempt overwrites it through FileMode.Create.
            File.Move(part, path);
        }

        /// <summary>
        /// Whether the installer at <paramref name="path"/> still hashes to what
        /// this offer names.
        /// </summary>
        public static bool StillMatches(string path, string sha256)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || string.IsNullOrEmpty(sha256))
            {
                return false;
            }
            using (SHA256 hash = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
            {
                return string.Equals(Hex(hash.ComputeHash(file)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The command line the installer is started with — fixed switches
        /// only, so nothing a player or a server can influence reaches it.
        /// </summary>
        /// <remarks>
        /// <c>/CLOSEAPPLICATIONS</c> is what lets an installer replace a program
        /// that is running: without it a locked exe fails the install and the
        /// player gets a dialog.
        /// </remarks>
        public static string InstallerArguments(bool relaunch)
        {
            // Every switch is a constant. The only choice is whether /RELAUNCH=1 is appended.
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS"
                + (relaunch ? " /RELAUNCH=1" : string.Empty);
        }

        /// <summary>
        /// The files in the updates folder other than the one <paramref name="keep"/>
        /// names. Nothing here deletes; the caller decides with its own checks.
        /// </summary>
        public static IEnumerable<string> Leftovers(string updatesFolder, string keep)
        {
            if (string.IsNullOrEmpty(updatesFolder) || !Directory.Exists(updatesFolder))
            {
                yield break;
            }
            foreach (string candidate in Directory.GetFiles(updatesFolder))
            {
                // With keep empty or null, every file in the folder is returned. Paths are
                // compared as full paths, ignoring case.
                if (!string.Equals(Path.GetFullPath(candidate), string.IsNullOrEmpty(keep) ? string.Empty : Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                {
                    yield return candidate;
                }
            }
        }

        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // Each byte becomes two lowercase hex digits. The bytes 0x0A, 0xFF give "0aff".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            // A failed delete is ignored and the file stays where it is. Leftovers can report it
            // on a later run.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// What the updates folder remembers between runs: which installer has
    /// been downloaded, so a later run can install it without downloading
    /// it again.
    /// </summary>
    /// <remarks>
    /// Nothing recorded here is trusted on its own: the installer is checked
    /// again by <see cref="GameUpdate.MayRun"/> and
    /// <see cref="GameUpdate.OpenChecked"/> before it is launched.
    /// </remarks>
    public sealed class UpdateState
    {
        /// <summary>The installer's size in bytes.</summary>
        public long readySize;

        public string lastRunVersion = string.Empty;

        /// <summary>The version the installer in <see cref="readyPath"/> is for.</summary>
        public string readyVersion = string.Empty;

        /// <summary>The installer's full path; must lie inside the updates folder.</summary>
        public string readyPath = string.Empty;

        /// <summary>The installer's offer hash, rehashed before it runs (<see cref="GameUpdate.OpenChecked"/>).</summary>
        public string readySha256 = string.Empty;

        /// <summary>The release key's signature over the installer's offer.</summary>
        public string readySignature = string.Empty;
    }
}

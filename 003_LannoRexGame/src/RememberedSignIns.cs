/*
 * Keeps each signed-in account's session snapshot on this device as a JSON file sealed with
 * Windows data protection, one file per account in a shared folder. Load unseals every file, keeps
 * those saved for the requested server and orders them by file write time, deleting any that fail
 * to open. For hands out an ISessionStore tied to one account's file, and its Save stamps the
 * server that Load later filters on. Dpapi wraps the native crypt32 calls that both directions
 * share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Your signed-in accounts this device, kept together so you can move between them without typing a password again.</summary>
    public static class RememberedSignIns
    {
        /// <summary>
        /// Folder joins this name onto the persistent data path, so callers pass its result to Load
        /// and For.
        /// </summary>
        public const string FolderName = "signins";

        /// <summary>
        /// Load only picks up files with this extension, and FileName appends it, so both sides
        /// must keep the same value.
        /// </summary>
        private const string Extension = ".signin";
        private const string LogCategory = "Cloud";

        /// <summary>One fixed DPAPI entropy for every account, so the files aren't readable as JSON by anything else running on this Windows profile.</summary>
        private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("HomeNine.RememberedSignIn.v1");

        public static bool Supported =>
            Application.platform == RuntimePlatform.WindowsEditor
            || Application.platform == RuntimePlatform.WindowsPlayer;

        public static string Folder(string persistentDataPath) => Path.Combine(persistentDataPath, FolderName);

        /// <summary>
        /// Every remembered account for this server, most recently kept first. A file that won't open any more - a different
        /// Windows profile, a damaged file - is deleted and left out rather than thrown at whoever asked.
        /// </summary>
        public static List<SessionSnapshot> Load(string folder, string server)
        {
            // Each snapshot is paired with its file's write time so the list can be sorted after
            // the loop.
            var kept = new List<(SessionSnapshot Snapshot, DateTime KeptAt)>();
            if (!Supported || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<SessionSnapshot>();

            foreach (var file in Directory.GetFiles(folder, "*" + Extension))
            {
                try
                {
                    var snapshot = CloudJson.Read<SessionSnapshot>(Encoding.UTF8.GetString(
                        Dpapi.Unprotect(File.ReadAllBytes(file), s_entropy)));
                    // Files for another server are skipped but left on disk, and the ordinal match
                    // means server names differing only in case don't count as the same.
                    if (snapshot?.account == null || !string.Equals(snapshot.server, server, StringComparison.Ordinal))
                        continue;
                    kept.Add((snapshot, File.GetLastWriteTimeUtc(file)));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
                {
                    GolfLog.Warn(LogCategory, "A kept sign-in couldn't be read, so it was let go: " + e.Message);
                    TryDelete(file);
                }
            }

            // Comparing b to a sorts descending, so the most recently written file comes first.
            kept.Sort((a, b) => b.KeptAt.CompareTo(a.KeptAt));
            return kept.ConvertAll(k => k.Snapshot);
        }

        /// <summary>A store that keeps one account's token under its name in <paramref name="folder"/> rather than the front-end-wide file.</summary>
        public static ISessionStore For(string folder, string server, string accountId)
            => new Store(Path.Combine(folder, FileName(accountId)), server);

        /// <summary>Twelve bytes of the account's SHA-256, not the id itself, so the folder of a departed computer doesn't hand over who has signed in to it.</summary>
        public static string FileName(string accountId)
        {
            using (var sha = SHA256.Create())
            {
                // A null id hashes the empty string, so every null id maps to the same file.
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(accountId ?? string.Empty));
                var chars = new StringBuilder(24);
                // Each byte becomes two lowercase hex digits, for example 10 becomes "0a", so
                // twelve bytes give a 24-character name.
                for (int i = 0; i < 12; i++) chars.Append(digest[i].ToString("x2"));
                // Adding the builder to a string calls its ToString, producing the hex name plus
                // the extension.
                return chars + Extension;
            }
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "A kept sign-in couldn't be removed: " + e.Message);
            }
        }

        private sealed class Store : ISessionStore
        {
            private readonly string _path;
            private readonly string _server;
            private readonly object _gate = new object();

            public Store(string path, string server)
            {
                _path = path;
                _server = server ?? string.Empty;
            }

            public void Save(SessionSnapshot snapshot)
            {
                if (snapshot == null) return;
                // The caller's snapshot is changed in place so the stored server matches the one
                // Load will compare against.
                snapshot.server = _server;
                lock (_gate)
                {
                    try
                    {
                        // The folder may not exist yet on first save.
                        Directory.CreateDirectory(Path.GetDirectoryName(_path));
                        var protectedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes(CloudJson.Write(snapshot)), s_entropy);
                        // The bytes go to a side file first, so the real file is only replaced
                        // after the new bytes are fully written.
                        var into = _path + ".tmp";
                        File.WriteAllBytes(into, protectedBytes);
                        // File.Move throws if the target already exists, so the old file has to be
                        // removed first.
                        if (File.Exists(_path)) File.Delete(_path);
                        File.Move(into, _path);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
                    {
                        GolfLog.Warn(LogCategory, "The sign-in couldn't be kept for next time: " + e.Message);
                    }
                }
            }

            /// <summary>
            /// Taking the same lock as Save stops a delete from landing in the middle of a write.
            /// </summary>
            public void Delete() { lock (_gate) TryDelete(_path); }
        }

        /// <summary>A small byte blob, in and out of Windows' data protection.</summary>
        private static class Dpapi
        {
            /// <summary>
            /// The field order, a byte count then a pointer, matches the layout the native calls
            /// expect for their data blobs.
            /// </summary>
            private struct Blob { public int Size; public IntPtr Data; }

            /// <summary>
            /// This flag tells Windows never to show a prompt during the call.
            /// </summary>
            private const int UiForbidden = 1;

            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CryptProtectData(
                ref Blob dataIn, string description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CryptUnprotectData(
                ref Blob dataIn, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

            [DllImport("kernel32.dll")]
            private static extern IntPtr LocalFree(IntPtr memory);

            public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);
            public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

            private static byte[] Run(byte[] data, byte[] entropy, bool protect)
            {
                // Pinning keeps the garbage collector from moving the arrays while native code
                // holds their addresses.
                var pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
                var pinnedEntropy = GCHandle.Alloc(entropy, GCHandleType.Pinned);
                Blob output = default;
                try
                {
                    var input = new Blob { Size = data.Length, Data = pinnedData.AddrOfPinnedObject() };
                    var extra = new Blob { Size = entropy.Length, Data = pinnedEntropy.AddrOfPinnedObject() };
                    bool ok = protect
                        ? CryptProtectData(ref input, "Home Nine sign-in", ref extra, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                        : CryptUnprotectData(ref input, IntPtr.Zero, ref extra, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                    // Reading the last Win32 error is only meaningful because the imports set
                    // SetLastError.
                    if (!ok)
                        throw new CryptographicException("Windows data protection refused (" + Marshal.GetLastWin32Error() + ").");

                    // The native result is copied into a managed array before the finally block
                    // releases the native buffer.
                    var answer = new byte[output.Size];
                    Marshal.Copy(output.Data, answer, 0, output.Size);
                    return answer;
                }
                finally
                {
                    // Windows allocates the output buffer, so it must be released with LocalFree,
                    // and only when a buffer was actually returned.
                    if (output.Data != IntPtr.Zero) LocalFree(output.Data);
                    pinnedData.Free();
                    pinnedEntropy.Free();
                }
            }
        }
    }
}

using System;
using System.IO;

namespace LannoRex.Core
{
    /// <summary>
    /// Carries a player's saves from the folder this game used to write into to
    /// the one it now uses.
    ///
    /// The old folder is the sibling of the new one named <see cref="OldFolderName"/>.
    /// Nothing is moved when the two are the same place or the old one does not
    /// exist, and nothing already in the new folder is overwritten.
    /// </summary>
    public static class SaveFolderMove
    {
        /// <summary>The folder used while the product was "LannoRex".</summary>
        public const string OldFolderName = "LannoRex";

        /// <summary>
        /// Matched by exact name, case included.
        /// </summary>
        private static readonly string[] s_unityOwn =
        {
            // Unity's own logs stay where they are; everything else travels.
            "Player.log", "Player-prev.log",
        };

        /// <summary>Moves the old folder's entries into the new one; returns how many were moved.</summary>
        /// <param name="newFolder">Where saves belong now; empty means it is unknown and nothing is read or written.</param>
        /// <param name="log">told what happened, and about anything that could not be moved.</param>
        public static int Run(string newFolder, Action<string> log = null)
        {
            if (string.IsNullOrWhiteSpace(newFolder)) return 0;

            // Trimmed first so a trailing separator does not make the parent the folder itself.
            string destination = Path.GetFullPath(Trim(newFolder));
            string parent = Path.GetDirectoryName(destination);
            // A root such as "C:\" has no parent, so there is no sibling to move from.
            if (string.IsNullOrEmpty(parent)) return 0;

            string origin = Path.Combine(parent, OldFolderName);
            // The new folder's trailing separator is trimmed before GetFullPath,
            // so "C:\x\" and "C:\x" compare as the same place rather than as a
            // move from a folder onto itself.
            if (!Directory.Exists(origin) || Same(Path.GetFullPath(origin), destination)) return 0;

            // Created only once there is something to move from.
            Directory.CreateDirectory(destination);

            int moved = 0, left = 0;
            foreach (string source in Directory.GetFileSystemEntries(origin))
            {
                string name = Path.GetFileName(source);
                // Skipped entries are counted neither as moved nor as left.
                if (Array.IndexOf(s_unityOwn, name) >= 0) continue;

                string target = Path.Combine(destination, name);
                // Never overwrite: a save that already exists where it belongs
                // is the one to keep, and the one in the old folder stays put.
                if (File.Exists(target) || Directory.Exists(target)) { ++left; continue; }

                try
                {
                    // A folder is moved whole, with its contents, as one entry.
                    if (Directory.Exists(source)) Directory.Move(source, target);
                    else File.Move(source, target);
                    ++moved;
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
                {
                    // Locked, typically. Leave it; next run will try again.
                    if (log != null) log("Could not move " + name + " from the old save folder (" + x.Message + "); it is still in " + origin + ".");
                }
            }

            // Nothing is logged when the old folder had nothing to move.
            if ((moved > 0 || left > 0) && log != null)
                log("Moved " + moved + " item(s) from " + origin + " to " + destination
                    + (left > 0 ? "; left " + left + " the new folder already had." : "."));
            return moved;
        }

        private static string Trim(string value)
        {
            return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool Same(string left, string right)
        {
            // Compared regardless of case.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.IO;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The one place the short game's ball records live on this machine: a single JSON file in the
    /// app's persistent data folder.
    ///
    /// It is written the moment a ball is added, so nothing that happens afterwards can lose the
    /// last ball. A file that cannot be written is a note in the log and a retry on the next ball,
    /// never a dialog over the shot the player just played.
    /// </summary>
    public static class ShortGameStore
    {
        public const string FileName = "short-game.json";
        const string LogCategory = "Practice";

        static string s_pathOverride;
        static ShortGameRecord s_record;
        static bool s_warned;

        /// <summary>
        /// Play mode can keep statics between runs, so this clears them before the first scene;
        /// without it a new run would reuse the last run's path and records.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            s_pathOverride = null;
            s_record = null;
            s_warned = false;
        }

        /// <summary>
        /// Where it is stored. Null for the real place in the app's persistent data folder; set by
        /// the tests to a throwaway file, since the game persists for real.
        /// </summary>
        public static string PathOverride
        {
            get { return s_pathOverride; }
            set
            {
                // Setting the same path again, in any letter case, keeps the loaded records; only
                // a real change drops them so the next read comes from the new file.
                if (string.Equals(s_pathOverride, value, StringComparison.OrdinalIgnoreCase)) return;
                s_pathOverride = value;
                s_record = null;
            }
        }

        public static string Path
        {
            get
            {
                if (!string.IsNullOrEmpty(s_pathOverride)) return s_pathOverride;
                return System.IO.Path.Combine(Application.persistentDataPath, FileName);
            }
        }

        /// <summary>
        /// The records for this machine, read the first time anything is asked for and then kept in
        /// memory.
        /// </summary>
        public static ShortGameRecord Record
        {
            // Loads on first use; after that the record in memory is the source of truth, and the
            // file is only ever written from it.
            get { return s_record ?? (s_record = ShortGameRecord.Load(Path)); }
        }

        /// <summary>
        /// Records a ball and writes the file at once. A ball is never dropped for a file that
        /// cannot be written: it stays in this session, and the next write retries.
        /// </summary>
        public static void Add(ShortGameBall ball)
        {
            if (ball == null) return;
            Record.Add(ball);
            // The ball is already in memory before the write, so a failed save still leaves it
            // there for the next Add or Save to write.
            if (Record.Save(Path)) return;
            if (!s_warned)
            {
                GolfLog.Warn(LogCategory, "The short-game numbers could not be written to " + Path + ".");
            }
            // The flag makes one note a session, not one a shot.
            s_warned = true;
        }

        /// <summary>
        /// Rewrites the file from what is in memory; true when there is nothing loaded to write.
        /// </summary>
        public static bool Save()
        {
            // Nothing loaded means nothing could have changed, so there is nothing to write and it
            // counts as success.
            return s_record == null || s_record.Save(Path);
        }

        /// <summary>
        /// A new session id: the UTC time and six characters of a fresh GUID.
        /// </summary>
        public static string NewSession()
        {
            // The invariant culture keeps the digits and separators fixed whatever the machine's
            // locale; the GUID part keeps two sessions started in the same second apart.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 6);
        }
    }
}

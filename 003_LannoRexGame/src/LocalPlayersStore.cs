using System.IO;
using LannoRex.Core;

namespace LannoRex.Game
{
    // The local player book: a JSON file under persistentDataPath unless PathOverride is set.
    public static class LocalPlayersStore
    {
        public const string FileName = "local-players.json";

        static LocalPlayers s_book;
        static string s_override;

        public static string PathOverride
        {
            get => s_override;
            // Changing the path drops the cached book so the next read loads from the new file.
            set { s_override = value; s_book = null; }
        }

        public static string Path =>
            s_override ?? System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, FileName);

        /// <summary>
        /// Loaded once on first use and cached until the path changes or a reset.
        /// </summary>
        public static LocalPlayers Book => s_book ?? (s_book = LocalPlayers.Load(Path));

        public static bool Save() => Book.Save(Path);

        // Remembers each of the settings' players in the book and saves it.
        public static bool Remember(LannoRexSettings settings)
        {
            // Nothing to remember counts as success and skips the write.
            if (settings?.players == null) return true;
            foreach (PlayerProfile player in settings.players) Book.Remember(player);
            return Save();
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            s_book = null;
            s_override = null;
        }
    }
}

using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>One track: a clip, its length in seconds, and how loud. Pure data.</summary>
    public sealed class MusicTrack
    {
        [JsonProperty("clip")]
        public string Clip { get; set; } = "";

        [JsonProperty("seconds")]
        public double Seconds { get; set; }

        [JsonProperty("gain")]
        public double Gain { get; set; } = 1;
    }

    /// <summary>
    /// One game's music: <see cref="Tracks"/> while it is being played, <see cref="Wins"/> when a
    /// winner is called.
    /// </summary>
    public sealed class GameMusic
    {
        [JsonProperty("tracks")]
        public List<MusicTrack> Tracks { get; set; } = new List<MusicTrack>();

        [JsonProperty("wins")]
        public List<MusicTrack> Wins { get; set; } = new List<MusicTrack>();
    }

    /// <summary>
    /// The music the arcade games play, decoded from JSON.
    ///
    /// Pure data, parsed here so every caller decodes it the same way.
    /// </summary>
    public sealed class ArcadeMusic
    {
        /// <summary>The least time music plays for; a shorter track is repeated to fill it.</summary>
        public const double LeastSeconds = 75;

        /// <summary>
        /// The music the file carries, keyed by the game's name. Names of games that are not known, or
        /// that take no music, are ignored.
        /// </summary>
        [JsonProperty("games")]
        public Dictionary<string, GameMusic> Games { get; set; } = new Dictionary<string, GameMusic>();

        /// <summary>
        /// Only games that take music and were listed with music are kept here; Tracks and Wins
        /// read this, not Games.
        /// </summary>
        readonly Dictionary<SkillsGameKind, GameMusic> _byKind = new Dictionary<SkillsGameKind, GameMusic>();

        /// <summary>Decode <paramref name="json"/>, or null when nothing useful was given.</summary>
        public static ArcadeMusic Parse(string json)
        {
            if (String.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                // A JSON "null" body decodes to null, which is treated as nothing given.
                ArcadeMusic set = JsonConvert.DeserializeObject<ArcadeMusic>(json);
                if (set == null)
                {
                    return null;
                }
                // A "games" value of null in the file is treated as empty.
                foreach (KeyValuePair<string, GameMusic> entry in set.Games ?? new Dictionary<string, GameMusic>())
                {
                    SkillsGameKind kind;
                    // Game names are matched ignoring case. A name that parses to a number can
                    // also pass TryParse, and is then kept only if HasMusic accepts it.
                    if (entry.Value == null || !Enum.TryParse(entry.Key, true, out kind) || !HasMusic(kind))
                    {
                        continue;
                    }
                    // Null lists become empty and tracks with no clip are dropped, so callers
                    // never see null lists or empty clips.
                    entry.Value.Tracks = Clean(entry.Value.Tracks);
                    entry.Value.Wins = Clean(entry.Value.Wins);
                    // Two names for the same game, differing only in case, leave the later one in
                    // the file.
                    set._byKind[kind] = entry.Value;
                }
                return set;
            }
            catch (JsonException)
            {
                // Malformed JSON gives null rather than throwing; errors other than JsonException
                // still throw.
                return null;
            }
        }

        /// <summary>True when any game has a track to play.</summary>
        public bool Any
        {
            get
            {
                foreach (GameMusic music in _byKind.Values)
                {
                    if (music.Tracks.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>The tracks for a game, empty rather than null where it has none.</summary>
        public IReadOnlyList<MusicTrack> Tracks(SkillsGameKind kind)
        {
            // Shared empty array, so callers can loop without a null check.
            return _byKind.TryGetValue(kind, out GameMusic music) ? music.Tracks : s_none;
        }

        /// <summary>The tracks a win is called over, empty rather than null where it has none.</summary>
        public IReadOnlyList<MusicTrack> Wins(SkillsGameKind kind)
        {
            return _byKind.TryGetValue(kind, out GameMusic music) ? music.Wins : s_none;
        }

        /// <summary>True when a game takes tracks at all.</summary>
        public static bool HasMusic(SkillsGameKind kind)
        {
            switch (kind)
            {
                case SkillsGameKind.InflatableTargets:
                case SkillsGameKind.SkeeBall:
                case SkillsGameKind.Darts:
                case SkillsGameKind.Battleship:
                case SkillsGameKind.BlockBlast:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The first track's index for a pick, wrapped into range, or -1 with no tracks.</summary>
        public static int FirstTrack(int count, int pick)
        {
            // Any pick, negative or past the end, lands in range. Example: a pick of 7 with 3
            // tracks gives 1, and −1 gives 2.
            return count > 0 ? Wrap(pick, count) : -1;
        }

        /// <summary>The track after <paramref name="track"/>, wrapping, or -1 with no tracks.</summary>
        public static int Next(int track, int count)
        {
            return count > 0 ? Wrap(track + 1, count) : -1;
        }

        /// <summary>How many times a <paramref name="seconds"/>-long track is played to last at least <see cref="LeastSeconds"/>.</summary>
        public static int Plays(double seconds)
        {
            // The small margin stops rounding error from adding a play. Example: a 25 s track
            // plays 3 times, a 30 s track 3 times, an 80 s track once.
            return Double.IsNaN(seconds) || seconds <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(LeastSeconds / seconds - 1e-9));
        }

        /// <summary>
        /// True when a finished game that takes music has a win to cheer: a player who cleared in Blast,
        /// or, in Battleship, when the computer has not sunk every ship.
        /// </summary>
        public static bool Celebrates(SkillsGame game)
        {
            if (game == null || !game.IsOver || !HasMusic(game.Kind))
            {
                return false;
            }
            // In a game with Blast, only a cleared player counts, whatever Battleship holds.
            if (game.Blast != null)
            {
                for (int player = 0; player < game.PlayerCount; player++)
                {
                    if (game.Blast.Cleared(player))
                    {
                        return true;
                    }
                }
                return false;
            }
            // A game with neither Blast nor Battleship always celebrates when it ends.
            return game.Battleship == null || !game.Battleship.ComputerHasSunkAll;
        }

        static int Wrap(int index, int count)
        {
            // C# % keeps the sign of the left side, so the second modulo brings negatives into
            // 0..count−1.
            return ((index % count) + count) % count;
        }

        static List<MusicTrack> Clean(List<MusicTrack> tracks)
        {
            List<MusicTrack> kept = new List<MusicTrack>();
            if (tracks == null)
            {
                return kept;
            }
            foreach (MusicTrack track in tracks)
            {
                if (track == null || String.IsNullOrWhiteSpace(track.Clip))
                {
                    continue;
                }
                // Out-of-range gain is held in 0..1; the last argument is passed to SoundMix.Clamp
                // as well.
                track.Gain = SoundMix.Clamp(track.Gain, 0, 1, 1);
                kept.Add(track);
            }
            return kept;
        }

        /// <summary>
        /// Empty, read-only and shared by every game with no music.
        /// </summary>
        static readonly IReadOnlyList<MusicTrack> s_none = Array.Empty<MusicTrack>();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LannoRex.Core
{
    /// <summary>
    /// The golfers this booth keeps in its own file. A player record holds
    /// the golfer's profile without any account link, every shot that golfer
    /// hit here, and every round and skills game they played here.
    /// </summary>
    public sealed class LocalPlayers
    {
        public List<LocalPlayerRecord> players = new List<LocalPlayerRecord>();

        [JsonIgnore] private bool _unreadable;
        [JsonIgnore] public string Error { get; private set; }

        public LocalPlayerRecord Find(string id)
        {
            return players.Find(p => p.profile.localId == id);
        }

        public LocalPlayerRecord Remember(PlayerProfile profile)
        {
            if (profile == null || profile.IsComputer) return null;
            var record = Find(profile.localId);
            if (record == null)
            {
                record = new LocalPlayerRecord();
                players.Add(record);
            }
            // The record holds its own copy, so later edits to the live profile do not reach the
            // file until remembered again.
            record.profile = profile.Clone();
            record.profile.accountId = null;
            record.profile.accountName = null;
            // A local golfer's record keeps no account link and no cosmetics.
            record.profile.cosmetics = new PlayerCosmetics();
            return record;
        }

        // Only a local golfer's own shots, stamped with the id the file is
        // keyed by; a shot with the same id replaces the earlier one.
        public void RecordShot(PlayerProfile profile, ShotRecord shot)
        {
            var record = ForStats(profile);
            if (record == null || shot == null) return;
            shot.LocalPlayerId = profile.localId;
            // Shot ids match on equality, so recording the same shot again replaces it instead of
            // duplicating it.
            int at = record.shots.FindIndex(s => s.LocalShotId == shot.LocalShotId);
            if (at < 0) record.shots.Add(shot);
            else record.shots[at] = shot;
        }

        // A shot flagged here is still kept, so a wrong hit can be brought
        // back with the exclusion switched off.
        public void ExcludeShot(string playerId, string shotId)
        {
            SetExcluded(playerId, shotId, true);
        }

        // Deletes one whole play session from a golfer's record. Returns
        // true only once the file rewrite is good, so the caller never shows
        // a deletion the disk refused.
        public bool RemoveSession(string playerId, string sessionId, string path)
        {
            var record = Find(playerId);
            if (record == null || string.IsNullOrEmpty(sessionId)) return false;
            // The old list is kept untouched, so a failed save can restore it as it was.
            var kept = record.shots;
            record.shots = kept.Where(s => s.HistorySessionId != sessionId).ToList();
            if (Save(path)) return true;
            record.shots = kept;
            return false;
        }

        // Moves every shot of one play session from one local golfer's
        // record to another's. Returns the moved shots, or null when nothing
        // moved; when the file cannot be saved everything is put back.
        public List<ShotRecord> MoveSession(string fromPlayerId, string sessionId,
            PlayerProfile to, string path)
        {
            var from = Find(fromPlayerId);
            // Moving to the same golfer, or to a computer player, yields no target and nothing
            // moves.
            var target = to != null && to.localId != fromPlayerId ? ForStats(to) : null;
            if (from == null || target == null || string.IsNullOrEmpty(sessionId)) return null;
            var moving = from.shots.Where(s => s.HistorySessionId == sessionId).ToList();
            if (moving.Count == 0) return null;
            var keptFrom = from.shots;
            var keptTo = target.shots;
            // Each shot's former owner and name are captured before the rewrite so a failed save
            // can put them back on the same objects.
            var origins = moving.Select(s => (s.LocalPlayerId, s.PlayerName)).ToList();
            from.shots = keptFrom.Where(s => s.HistorySessionId != sessionId).ToList();
            target.shots = keptTo.Concat(moving).OrderBy(s => s.TimeUtc).ToList();
            foreach (var shot in moving)
            {
                shot.LocalPlayerId = to.localId;
                shot.PlayerName = to.name ?? string.Empty;
            }
            if (Save(path)) return moving;
            from.shots = keptFrom;
            target.shots = keptTo;
            for (int index = 0; index < moving.Count; index++)
            {
                moving[index].LocalPlayerId = origins[index].LocalPlayerId;
                moving[index].PlayerName = origins[index].PlayerName;
            }
            return null;
        }

        public void SetExcluded(string playerId, string shotId, bool excluded)
        {
            var record = Find(playerId);
            var shot = record?.shots.Find(s => s.LocalShotId == shotId);
            if (shot != null) shot.Excluded = excluded;
        }

        // Every shot a golfer from this roster hit here, chronological, as the
        // analysis a card holder sees of their own flights on the host.
        public SessionLog History(IReadOnlyList<PlayerProfile> roster)
        {
            var log = new SessionLog();
            if (roster == null) return log;
            var all = new List<ShotRecord>();
            for (int player = 0; player < roster.Count; player++)
            {
                var record = Find(roster[player].localId);
                if (record == null) continue;
                foreach (var shot in record.shots)
                {
                    // Copies carry the roster slot and name, so the stored shots keep their own
                    // fields.
                    var copy = shot.Clone();
                    copy.Player = player;
                    copy.PlayerName = roster[player].name;
                    all.Add(copy);
                }
            }
            foreach (var shot in all.OrderBy(s => s.TimeUtc)) log.Add(shot);
            return log;
        }

        public void RecordRound(PlayerProfile profile, LocalRoundRecord round)
        {
            var record = ForStats(profile);
            if (record == null || round == null || string.IsNullOrEmpty(round.id)) return;
            record.rounds.RemoveAll(r => r.id == round.id);
            // Any earlier round with this id is always removed, and a round with no holes is not
            // added back, so recording it deletes the round.
            if (round.holes > 0) record.rounds.Add(round);
        }

        public void RecordSkills(PlayerProfile profile, LocalSkillsRecord game)
        {
            var record = ForStats(profile);
            if (record == null || game == null || string.IsNullOrEmpty(game.id)) return;
            record.skills.RemoveAll(g => g.id == game.id);
            record.skills.Add(game);
        }

        // A profile with no local record yet gets one here, the one place
        // that knows the round or game is real.
        private LocalPlayerRecord ForStats(PlayerProfile profile)
        {
            if (profile == null || profile.IsComputer) return null;
            var record = Find(profile.localId);
            return record != null ? record : Remember(profile);
        }

        public static LocalPlayers Load(string path)
        {
            if (!File.Exists(path)) return new LocalPlayers();
            try
            {
                return Read(path);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is JsonException)
            {
                try
                {
                    string backup = path + ".bak";
                    if (File.Exists(backup))
                    {
                        LocalPlayers recovered = Read(backup);
                        recovered.Error = "Local players were recovered from the backup.";
                        return recovered;
                    }
                }
                catch (Exception backupError) when (backupError is IOException || backupError is UnauthorizedAccessException ||
                    backupError is JsonException) { }
                // A record marked unreadable refuses every save, so an empty record never
                // overwrites the file that failed to load.
                return new LocalPlayers { _unreadable = true, Error = "Local players could not be read. The existing file has been preserved." };
            }
        }

        private static LocalPlayers Read(string path)
        {
            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<LocalPlayers>(File.ReadAllText(path));
            if (file == null || file.players == null) throw new JsonSerializationException("Missing players.");
            var identities = new HashSet<string>();
            foreach (var player in file.players)
            {
                // Any record without a profile, with a local id that is not a GUID or repeats, or
                // with a missing or null entry fails the whole file.
                if (player?.profile == null || !Guid.TryParse(player.profile.localId, out _) ||
                    !identities.Add(player.profile.localId) || player.shots == null || player.rounds == null || player.skills == null ||
                    player.shots.Any(shot => shot == null) || player.rounds.Any(round => round == null) ||
                    player.skills.Any(game => game == null))
                    throw new JsonSerializationException("Invalid player record.");
            }
            return file;
        }

        public bool Save(string path)
        {
            if (_unreadable) return false;
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // The full text is written to a side file first and swapped in, with the previous
                // file becoming the backup, so a failed write leaves the existing file intact.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonConvert.SerializeObject(this, Formatting.Indented));
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                else File.Move(temporary, path);
                Error = null;
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                Error = "Local players could not be saved: " + error.Message;
                GolfLog.Warn("Players", Error);
                return false;
            }
        }
    }
}

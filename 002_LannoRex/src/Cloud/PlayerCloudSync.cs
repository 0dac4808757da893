using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using LannoRex.Core;

using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// The exchange between the player's machine and their account. Each item moves whole, its
    /// body a block of JSON.
    /// </summary>
    public static class PlayerCloudSync
    {
        /// <summary>
        /// Nulls are left out of each body and unknown members are ignored on read, so a field
        /// added on one side does not break the other.
        /// </summary>
        private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>The item's identity on the exchange, kind and id joined.</summary>
        public static string Key(string kind, string id) => kind + ":" + id;

        /// <summary>
        /// A hash of the exact body a push would send. If the hash is unchanged since the last
        /// sync, the bytes would be identical and nothing is sent.
        /// </summary>
        public static string Hash(string text)
        {
            // SHA-1 here only detects change between syncs and is not used as a signature.
            using (SHA1 sha = SHA1.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder builder = new StringBuilder(16);
                // Only the first 8 of the 20 hash bytes are kept, giving 16 hex characters. For
                // example, bytes 0x3f,0x0a,... become "3f0a...".
                for (int i = 0; i < 8; i++) builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// The body a profile travels as. The local id, account binding and cosmetics stay behind.
        /// </summary>
        public static string ProfileJson(PlayerProfile profile)
        {
            // The profile is cloned first so that blanking the identity fields never touches the
            // live profile.
            PlayerProfile copy = profile.Clone();
            copy.localId = string.Empty;
            copy.accountId = null;
            copy.accountName = null;
            copy.cosmetics = new PlayerCosmetics();
            return JsonConvert.SerializeObject(copy, s_json);
        }

        /// <summary>
        /// Rebuilds a profile from the account body, keeping everything that identifies this
        /// machine and this account's cosmetics.
        /// </summary>
        public static PlayerProfile FromCloud(string json, PlayerProfile local)
        {
            PlayerProfile cloud = JsonConvert.DeserializeObject<PlayerProfile>(json, s_json);
            // A body that reads as JSON null gives no profile. The caller then gets null and keeps
            // its local one.
            if (cloud == null || local == null) return null;

            cloud.localId = local.localId;
            cloud.accountId = local.accountId;
            cloud.accountName = local.accountName;
            cloud.cosmetics = local.cosmetics;
            return cloud;
        }

        /// <summary>
        /// Every item currently in the store, as exchange items, keyed by their exchange key.
        /// </summary>
        public static Dictionary<string, PlayerItem> Items(LocalPlayerRecord record, PlayerProfile profile, ShortGameRecord shortGame, SkillsBests bests)
        {
            // Ordinal keys, so "shot:A" and "shot:a" count as two different items.
            Dictionary<string, PlayerItem> items = new Dictionary<string, PlayerItem>(StringComparer.Ordinal);
            if (record != null)
            {
                foreach (ShotRecord shot in record.shots)
                {
                    // Carried without the local identity fields.
                    ShotRecord copy = shot.Clone();
                    // The identity fields are blanked so that the same shot hashes the same
                    // whichever local profile holds it.
                    copy.LocalPlayerId = string.Empty;
                    copy.PlayerName = string.Empty;
                    copy.Player = 0;
                    Add(items, "shot", shot.LocalShotId, shot.TimeUtc, copy);
                }
                foreach (LocalRoundRecord round in record.rounds) Add(items, "round", round.id, round.savedUtc, round);
                foreach (LocalSkillsRecord game in record.skills) Add(items, "skills", game.id, game.savedUtc, game);
            }

            // With no profile the name is empty, so only short-game balls whose player matches an
            // empty name are sent.
            string player = profile?.name ?? string.Empty;

            if (shortGame != null)
            {
                foreach (ShortGameBall ball in shortGame.balls)
                {
                    // Mock balls and balls from other players in the shared feed are never sent.
                    if (ball == null || ball.mock || !SkillsBests.SameName(ball.player, player)) continue;
                    // The identity fields stay local: the account files the ball under its own
                    // active profile's id, which may not be this machine's local one.
                    Add(items, "short", BallId(ball), Date(ball.date), Neutral(ball));
                }
            }

            if (bests != null)
            {
                string localId = profile?.localId ?? string.Empty;
                foreach (SkillsBest best in bests.bests)
                {
                    if (best == null) continue;
                    // A best tied to a local id must match this profile's id. An older best with
                    // no id falls back to matching by name.
                    if (string.IsNullOrEmpty(best.localPlayerId) ? SkillsBests.SameName(best.player, player) : best.localPlayerId == localId)
                        Add(items, "best", BestId(best), Date(best.date), Neutral(best));
                }
            }

            return items;
        }

        /// <summary>
        /// What has to be sent: every item that is new or whose body changed since it was last
        /// acknowledged, and a withdrawal for every shot once sent that is no longer in the store.
        /// A shot whose body changed is resent stamped now, because the account's shot identity
        /// is newest-wins and would otherwise keep the row it already holds.
        /// </summary>
        public static List<PlayerItem> Changes(Dictionary<string, PlayerItem> items, PlayerSyncState state, DateTime nowUtc)
        {
            List<PlayerItem> changes = new List<PlayerItem>();
            foreach (KeyValuePair<string, PlayerItem> pair in items)
            {
                // This is compared with the hash recorded when the item was last acknowledged. A
                // key with no record is new.
                string hash = Hash(pair.Value.data);
                string sent;
                if (!state.sent.TryGetValue(pair.Key, out sent) || sent != hash)
                {
                    // Only a shot that was sent before and has since changed is restamped. A new
                    // shot keeps its own time.
                    if (sent != null && pair.Value.kind == "shot") pair.Value.updatedUtc = nowUtc;
                    changes.Add(pair.Value);
                }
            }
            // Only shots get withdrawn here. A deleted round, skills game, ball or best is not
            // withdrawn by this method.
            foreach (string key in state.sent.Keys)
            {
                if (!key.StartsWith("shot:", StringComparison.Ordinal) || items.ContainsKey(key)) continue;
                changes.Add(new PlayerItem { kind = "shot", id = key.Substring("shot:".Length), updatedUtc = nowUtc, deleted = true });
            }
            return changes;
        }

        /// <summary>
        /// Marks items acknowledged, so the next sync finds them unchanged and silent.
        /// </summary>
        public static void Sent(IEnumerable<PlayerItem> items, PlayerSyncState state)
        {
            foreach (PlayerItem item in items)
            {
                string key = Key(item.kind, item.id);
                // Once a withdrawal is acknowledged, its key is dropped so that it is not
                // withdrawn again on the next run.
                if (item.deleted) state.sent.Remove(key);
                else state.sent[key] = Hash(item.data);
            }
        }

        /// <summary>
        /// Withdrawals for every item marked as sent that did not come from the account.
        /// </summary>
        public static List<PlayerItem> Withdrawals(PlayerSyncState state, DateTime nowUtc)
        {
            List<PlayerItem> withdrawals = new List<PlayerItem>();
            foreach (string key in state.sent.Keys)
            {
                // Keys the account itself returned are skipped, so only what this machine alone
                // contributed gets withdrawn.
                if (state.received != null && state.received.Contains(key)) continue;
                int split = key.IndexOf(':');
                // Malformed keys are skipped: no colon, an empty kind, or an empty id. For
                // example, ":x" and "shot:" are both skipped.
                if (split <= 0 || split == key.Length - 1) continue;
                withdrawals.Add(new PlayerItem { kind = key.Substring(0, split), id = key.Substring(split + 1), updatedUtc = nowUtc, deleted = true });
            }
            return withdrawals;
        }

        /// <summary>
        /// Folds items the account returned into the store. Returns how many were applied.
        /// </summary>
        public static int Apply(IEnumerable<PlayerItem> pulled, PlayerSyncState state, LocalPlayerRecord record,
            PlayerProfile profile, ShortGameRecord shortGame, SkillsBests bests)
        {
            int applied = 0;
            HashSet<string> shortIds = null;
            foreach (PlayerItem item in pulled)
            {
                // Unknown kinds and empty ids are dropped without counting, so a newer server can
                // add kinds safely.
                if (item == null || !PlayerSyncRules.IsKind(item.kind) || string.IsNullOrEmpty(item.id)) continue;
                string key = Key(item.kind, item.id);
                try
                {
                    if (item.deleted)
                    {
                        // A withdrawal counts as applied only if it removed a local shot. The keys
                        // are cleared either way.
                        if (item.kind == "shot" && record.shots.RemoveAll(s => s.LocalShotId == item.id) > 0) applied++;
                        state.sent.Remove(key);
                        if (state.received != null) state.received.Remove(key);
                        continue;
                    }

                    string hash = Hash(item.data);
                    string sent;
                    // If the pulled hash equals what was last acknowledged, the body is
                    // byte-identical and applying it would change nothing.
                    if (state.sent.TryGetValue(key, out sent) && sent == hash) continue; // Our own, echoed back.

                    switch (item.kind)
                    {
                        case "shot":
                        {
                            ShotRecord shot = JsonConvert.DeserializeObject<ShotRecord>(item.data, s_json);
                            if (shot == null) continue;
                            shot.LocalShotId = item.id;
                            // The pulled shot is filed under this machine's profile, replacing the
                            // blanked identity fields.
                            shot.LocalPlayerId = profile.localId;
                            shot.PlayerName = profile.name;
                            int at = record.shots.FindIndex(s => s.LocalShotId == item.id);
                            if (at < 0) record.shots.Add(shot); else record.shots[at] = shot;
                            break;
                        }
                        case "round":
                        {
                            LocalRoundRecord round = JsonConvert.DeserializeObject<LocalRoundRecord>(item.data, s_json);
                            if (round == null) continue;
                            LocalRoundRecord local = record.rounds.Find(r => r.id == round.id);
                            // A tie goes to the account, because only a strictly newer local save
                            // is kept.
                            if (local != null && local.savedUtc > round.savedUtc) continue; // Played here since; this machine says more.
                            record.rounds.RemoveAll(r => r.id == round.id);
                            record.rounds.Add(round);
                            break;
                        }
                        case "skills":
                        {
                            LocalSkillsRecord game = JsonConvert.DeserializeObject<LocalSkillsRecord>(item.data, s_json);
                            if (game == null) continue;
                            LocalSkillsRecord local = record.skills.Find(g => g.id == game.id);
                            if (local != null && local.savedUtc > game.savedUtc) continue;
                            record.skills.RemoveAll(g => g.id == game.id);
                            record.skills.Add(game);
                            break;
                        }
                        case "short":
                        {
                            ShortGameBall ball = JsonConvert.DeserializeObject<ShortGameBall>(item.data, s_json);
                            if (ball == null || shortGame == null) continue;
                            // The set of existing ball ids is built once per Apply call and then
                            // grows as balls are added, so duplicates in the same pull are also
                            // caught.
                            if (shortIds == null)
                                shortIds = new HashSet<string>(shortGame.balls.Where(b => b != null && SkillsBests.SameName(b.player, profile.name)).Select(BallId), StringComparer.Ordinal);
                            // The name is set before the id is taken. BallId does not include the
                            // player, so this only matters for filing.
                            ball.player = profile.name;
                            if (!shortIds.Add(BallId(ball))) break; // Already here.
                            shortGame.Add(ball);
                            break;
                        }
                        case "best":
                        {
                            SkillsBest best = JsonConvert.DeserializeObject<SkillsBest>(item.data, s_json);
                            if (best == null || bests == null) continue;
                            best.player = profile.name;
                            best.localPlayerId = profile.localId;
                            bests.Offer(best);
                            break;
                        }
                    }

                    // Recording the pulled hash as sent means the next Changes run sees the item
                    // as unchanged and does not echo it back.
                    state.sent[key] = hash;
                    (state.received ?? (state.received = new HashSet<string>(StringComparer.Ordinal))).Add(key);
                    applied++;
                }
                catch (JsonException)
                {
                    // One unreadable body must not hold back the rest. Warn and move on.
                    GolfLog.Warn("Cloud", "A " + item.kind + " from the account couldn't be read, so it was skipped.");
                }
            }
            return applied;
        }

        /// <summary>
        /// A short-game ball's identity fields are local: the feed is per profile, and a ball
        /// shared in from another machine gets THIS profile's name. The neutral form keeps the
        /// same ball from filing twice across the two.
        /// </summary>
        private static ShortGameBall Neutral(ShortGameBall ball)
        {
            // The JSON round trip gives a separate copy, so blanking the player does not touch the
            // stored ball.
            ShortGameBall copy = JsonConvert.DeserializeObject<ShortGameBall>(JsonConvert.SerializeObject(ball, s_json), s_json);
            copy.player = string.Empty;
            return copy;
        }

        /// <summary>The neutral form of a best: no profile name, no local id.</summary>
        private static SkillsBest Neutral(SkillsBest best)
        {
            SkillsBest copy = JsonConvert.DeserializeObject<SkillsBest>(JsonConvert.SerializeObject(best, s_json), s_json);
            copy.player = string.Empty;
            copy.localPlayerId = string.Empty;
            return copy;
        }

        private static void Add(Dictionary<string, PlayerItem> items, string kind, string id, DateTime updatedUtc, object value)
        {
            if (string.IsNullOrEmpty(id) || value == null) return;
            string data = JsonConvert.SerializeObject(value, s_json);
            // The limits are 8192 characters of body and 120 characters of id. An item over either
            // is dropped from the sync without a warning.
            if (data.Length > PlayerSyncRules.MaxItemChars || id.Length > PlayerSyncRules.MaxIdChars) return; // The server refuses these; sending is pointless.
            items[Key(kind, id)] = new PlayerItem
            {
                kind = kind,
                id = id,
                updatedUtc = updatedUtc.Kind == DateTimeKind.Utc ? updatedUtc : DateTime.SpecifyKind(updatedUtc, DateTimeKind.Utc),
                data = data
            };
        }

        private static DateTime Date(string text)
        {
            DateTime value;
            // An unreadable date becomes a fixed UTC time, so items stay sortable and the sync
            // still goes ahead.
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) return new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return value;
        }

        /// <summary>
        /// The short-game identity within one profile: where the ball was, when it was played,
        /// and how it came out.
        /// </summary>
        public static string BallId(ShortGameBall ball) { return Hash(string.Join("|", new[] { ball.kind.ToString(), ball.session ?? string.Empty, ball.date ?? string.Empty,
            ball.from.ToString("R", CultureInfo.InvariantCulture), ball.rest.HasValue ? ball.rest.Value.ToString("R", CultureInfo.InvariantCulture) : "-",
            ball.holed ? "1" : "0" })); }

        /// <summary>The best's identity within one profile: its game and its line.</summary>
        public static string BestId(SkillsBest best) { return (best.game ?? string.Empty).Trim().ToLowerInvariant() + "|" + best.target + "|" + best.balls + "|" + best.players; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Keeps each signed-in local player's statistics and profile on their cloud account, once
    /// every 10 minutes and soon after a sign-in.
    ///
    /// What has been sent and received for each player is kept in "cloud-sync.json" in the app's
    /// data folder, outside the settings.
    /// </summary>
    internal sealed class PlayerCloudSyncRunner
    {
        /// <summary>
        /// The interval between background rounds; SyncNowAsync and Tick both restart it from the
        /// moment they start a round.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

        /// <summary>How soon after a sign-in the next synchronisation runs.</summary>
        public static readonly TimeSpan AfterSignIn = TimeSpan.FromSeconds(5);

        public const string FileName = "cloud-sync.json";
        public const string LogCategory = "Cloud";

        /// <summary>At most this many pages are read each time; the rest are read on the next
        /// try.</summary>
        private const int MostPages = 50;

        /// <summary>The problem last shown in the lobby, so a server that is down doesn't repeat
        /// itself every <see cref="Every"/>.</summary>
        private string _lastProblem;

        /// <summary>What the last synchronisation brought in and what it put up, for telling the
        /// player whether it found anything out about them.</summary>
        private int _down, _up, _synced;

        private readonly LannoRexApp _app;

        /// <summary>What has been sent and received, per player - read once, then kept in memory.</summary>
        private Dictionary<string, PlayerSyncState> _states;

        /// <summary>The synchronisation running now, for the next not to start until it has gone.</summary>
        private Task _running;

        /// <summary>The first synchronisation waits a little after start-up.</summary>
        private DateTime _next = DateTime.UtcNow + TimeSpan.FromSeconds(30);

        /// <summary>Whether this one ought to take the profile from the account if it is newer -
        /// signing in is when that makes sense; a later background round ought not to spring a
        /// stranger's profile on a name its player chose for themselves.</summary>
        private bool _takeProfile = true;

        public PlayerCloudSyncRunner(LannoRexApp app) { _app = app; }

        public static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>For someone who has just signed in - it ought to find their statistics then, not
        /// when the 10 minutes happen to run out. A synchronisation that is already due sooner is
        /// never postponed.</summary>
        public void Soon()
        {
            DateTime soon = DateTime.UtcNow + AfterSignIn;
            if (soon < _next) _next = soon;
            _takeProfile = true;
        }

        /// <summary>
        /// Synchronises now, or waits for the synchronisation already running, and says what it
        /// found. The 10-minute timer starts again from now. Says so if there was nothing to do -
        /// not signed in, or not on a plan that syncs.
        /// </summary>
        public async Task<string> SyncNowAsync()
        {
            if (_running == null || _running.IsCompleted)
            {
                CloudService cloud = _app.Cloud;
                if (cloud == null || !cloud.Configured || cloud.SignedInSeats.Count == 0)
                    return "Sign in to sync your stats.";
                _next = DateTime.UtcNow + Every;
                _takeProfile = false;
                _running = RunAsync(cloud, takeProfile: true);
            }
            await _running;
            if (_lastProblem != null) return _lastProblem;
            if (_synced == 0) return "Syncing your stats needs the full game.";
            if (_down == 0 && _up == 0) return "Your stats are up to date on your account.";
            return "Synced: " + Count(_down) + " came from your account and "
                              + Count(_up) + " went to it.";
        }

        static string Count(int n) { return n == 1 ? "1 stat" : n + " stats"; }

        /// <summary>
        /// Moves an account from one of the local players to another.
        ///
        /// What the account holds of the first player's statistics is taken off it, and what
        /// came down from the account is removed from that player on this computer. The account
        /// then belongs to the second player, whose statistics are synchronised with it.
        /// </summary>
        public async Task<string> MoveAccountAsync(CloudSeat seat, int fromSlot, int toSlot,
                                                   Func<bool> relink)
        {
            // Waits for any running round or move first, so a move never overlaps a
            // synchronisation of the same state.
            if (_running != null && !_running.IsCompleted) await _running;
            // Counts as the running synchronisation, so none starts while the account moves.
            Task<string> ours = MoveAsync(seat, fromSlot, toSlot, relink);
            // Stored before awaiting, so Tick and SyncNowAsync see the move as running and wait
            // for it.
            _running = ours;
            return await ours;
        }

        async Task<string> MoveAsync(CloudSeat seat, int fromSlot, int toSlot, Func<bool> relink)
        {
            List<PlayerProfile> players = _app.Settings != null ? _app.Settings.players : null;
            if (seat == null || !seat.IsSignedIn || players == null
                || fromSlot < 0 || fromSlot >= players.Count
                || toSlot < 0 || toSlot >= players.Count || fromSlot == toSlot
                || players[fromSlot] == null || players[toSlot] == null)
                return "Choose the player this account belongs to.";
            PlayerProfile from = players[fromSlot];
            PlayerProfile to = players[toSlot];
            if (to.IsComputer) return "A computer player can't have an account.";

            _lastProblem = null;                       // a fresh attempt's own problems show themselves

            PlayerSyncState toState = StateFor(to.localId);
            // Checked before anything is pushed, so a refusal here leaves the account and both
            // players untouched.
            if (toState.accountId.Length > 0 && toState.accountId != seat.AccountId)
                return to.name + "'s stats here are kept with another account, so this account "
                       + "can't move to them.";       // decided before anything leaves the account
            PlayerSyncState fromState = StateFor(from.localId);
            // Only a player whose state names this account, on a plan that syncs, has statistics
            // on it to withdraw or remove locally.
            bool heldHere = fromState.accountId == seat.AccountId && seat.Allows(PlanFeature.ProfileSync);

            // The first player's statistics come off the account first.
            if (heldHere)
            {
                List<PlayerItem> taken =
                    PlayerCloudSync.Withdrawals(fromState, DateTime.UtcNow);
                CloudApiClient client = seat.Client;
                // Pushed in batches of at most 500; 1,234 withdrawals go as 500, 500 and 234.
                for (int at = 0; at < taken.Count; at += 500)
                {
                    PlayerItemsPush batch = new PlayerItemsPush
                        {
                            items = taken.GetRange(
                                at, Math.Min(500, taken.Count - at))
                        };
                    CloudValue<PlayerItemsPushed> sent = await Task.Run(
                        () => client.PushPlayerItemsAsync(batch));
                    if (!sent.Ok)
                    {
                        // Batches already accepted were recorded by Sent, so saving now keeps
                        // those withdrawals from being sent again.
                        SaveStates();   // what made it off the account is known; nothing else yet
                        return "Your account couldn't be moved, so nothing changed: "
                               + sent.Result.Message;
                    }
                    // Recorded per batch, so a later failure leaves the state matching what the
                    // account actually holds.
                    PlayerCloudSync.Sent(batch.items, fromState);
                }
                GolfLog.Info(LogCategory, taken.Count + " of " + from.name
                             + "'s statistics were taken off " + seat.DisplayName + "'s account.");
            }

            if (heldHere)
            {
                LocalPlayerRecord record = LocalPlayersStore.Book.Find(from.localId);
                // Without tracksOrigin the received set can't tell downloaded statistics from
                // local ones, so nothing is removed.
                if (record != null && fromState.tracksOrigin && fromState.received.Count > 0)
                {
                    // Only what came down from the account is removed; what this computer put up
                    // stays.
                    record.shots.RemoveAll(s => fromState.received.Contains(
                                                    PlayerCloudSync.Key("shot", s.LocalShotId)));
                    record.rounds.RemoveAll(r => fromState.received.Contains(
                                                     PlayerCloudSync.Key("round", r.id)));
                    record.skills.RemoveAll(g => fromState.received.Contains(
                                                     PlayerCloudSync.Key("skills", g.id)));
                    LocalPlayersStore.Save();
                }
                // A fresh state with no account forgets everything sent and received, so the first
                // player can later join any account.
                _states[from.localId] = new PlayerSyncState { tracksOrigin = true };
            }
            // This player put nothing up yet, but the account it moves to may already hold
            // statistics put up elsewhere - say so.
            if (toState.accountId.Length == 0 && toState.sent.Count == 0) toState.tracksOrigin = true;
            toState.accountId = seat.AccountId;
            // What the profile was last saved as belonged to the account's previous player, so
            // the account's profile and this one are compared afresh.
            toState.profileHash = string.Empty;
            toState.profileUpdatedUtc = default(DateTime);
            // Saved before relinking, so the new owner is on disk even if the settings then fail
            // to save.
            SaveStates();

            // Runs after the state is already switched; a false result leaves the withdrawal and
            // state changes in place.
            if (!relink())
                return "Your account couldn't be moved to " + to.name
                       + ". Your settings couldn't be saved.";

            // Looked up by localId again because relink may have rebuilt the player list and
            // changed the indexes.
            int into = _app.Settings.players.FindIndex(
                p => p != null && p.localId == to.localId);
            if (into >= 0 && seat.Allows(PlanFeature.ProfileSync))
            {
                _down = 0;
                _up = 0;
                // takeProfile is false, so the account's profile replaces the player's only if
                // their state was cleared to first-sync; profileHash was cleared, so an unchanged
                // local profile still counts as changed and is uploaded.
                await SyncAsync(seat, into, takeProfile: false);
            }
            return _lastProblem ?? ("Your account now belongs to " + to.name + "."
                                    + (heldHere ? " " + from.name + "'s stats were taken off it." : ""));
        }

        /// <summary>Once per <see cref="Every"/> while a synchronisation isn't already running.</summary>
        public void Tick()
        {
            // A running round is never doubled up; the due time stays passed, so the next Tick
            // after it finishes starts one.
            if (_running != null && !_running.IsCompleted) return;
            if (DateTime.UtcNow < _next) return;
            // Moved forward before the sign-in check, so with nobody signed in this checks only
            // once per interval.
            _next = DateTime.UtcNow + Every;

            CloudService cloud = _app.Cloud;
            if (cloud == null || !cloud.Configured || cloud.SignedInSeats.Count == 0) return;
            // Taken once for this run, so only the run after a sign-in takes the profile.
            bool takeProfile = _takeProfile;
            _takeProfile = false;
            // Not awaited; Tick returns at once and the task is only inspected later through
            // _running.
            _running = RunAsync(cloud, takeProfile);
        }

        private async Task RunAsync(CloudService cloud, bool takeProfile)
        {
            // Counters are per round; SyncNowAsync reads them after awaiting this task.
            _down = 0;
            _up = 0;
            _synced = 0;
            _lastProblem = null;
            try
            {
                // Copied, so seats signing in or out during an await don't break the enumeration.
                foreach (CloudSeat seat in new List<CloudSeat>(cloud.SignedInSeats))
                {
                    if (seat == null || !seat.IsSignedIn || !seat.Allows(PlanFeature.ProfileSync))
                        continue;
                    int index = _app.Settings.players.FindIndex(
                        p => p != null && p.accountId == seat.AccountId);
                    if (index < 0) continue;            // no local player for this account
                    await SyncAsync(seat, index, takeProfile);
                    _synced++;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // A statistic that can't be synchronised isn't a reason to cancel the player's next round.
                Note("Your statistics couldn't be synced with your account: " + e.Message);
            }
        }

        /// <summary>What has been sent and received for a player, read from
        /// <see cref="FileName"/> the first time it is needed.</summary>
        private PlayerSyncState StateFor(string localId)
        {
            // Loaded lazily on first use and then kept; later changes on disk are not re-read.
            if (_states == null) _states = LoadStates();
            if (!_states.TryGetValue(localId, out PlayerSyncState state))
            {
                state = new PlayerSyncState();
                _states[localId] = state;
            }
            // Null collections and accountId are filled in because states read from older or
            // partial JSON may lack them.
            if (state.sent == null) state.sent = new Dictionary<string, string>(StringComparer.Ordinal);
            if (state.received == null) state.received = new HashSet<string>(StringComparer.Ordinal);
            if (state.accountId == null) state.accountId = string.Empty;
            return state;
        }

        private static Dictionary<string, PlayerSyncState> LoadStates()
        {
            try
            {
                // A null result from a file holding just "null" falls back to an empty map.
                if (File.Exists(Path))
                    return JsonConvert.DeserializeObject<Dictionary<string, PlayerSyncState>>(File.ReadAllText(Path))
                           ?? new Dictionary<string, PlayerSyncState>(StringComparer.Ordinal);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                                       || e is Newtonsoft.Json.JsonException)
            {
                GolfLog.Warn(LogCategory, FileName + " couldn't be read, so every statistic will be "
                                          + "sent again once: " + e.Message);
            }
            // An unreadable file is treated as empty, so each player looks new and everything is
            // pushed again once.
            return new Dictionary<string, PlayerSyncState>(StringComparer.Ordinal);
        }

        private void SaveStates()
        {
            try
            {
                string path = Path;
                // Written whole to a temporary file first, so a crash mid-write never leaves a
                // truncated state file.
                string temp = path + ".tmp";   // same folder, so the replace can't cross a volume
                File.WriteAllText(temp, JsonConvert.SerializeObject(_states));
                // File.Replace needs the destination to exist, so the first save moves instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, FileName + " couldn't be written: " + e.Message);
            }
        }

        /// <summary>Logs a problem unless it was the last one, and keeps the first for the
        /// player.</summary>
        private void Note(string problem)
        {
            if (problem != null && problem != _lastProblem)
                GolfLog.Warn(LogCategory, problem);
            // Only the first problem of a round is reported to the player; repeats of the last one
            // are not logged again.
            if (_lastProblem == null) _lastProblem = problem;
        }

        private async Task SyncAsync(CloudSeat seat, int index, bool takeProfile)
        {
            PlayerProfile profile = _app.Settings.players[index];
            PlayerSyncState state = StateFor(profile.localId);
            // A player whose statistics here were last kept with another account isn't synced
            // with this one, until moved to it - which is what moving an account is for.
            if (state.accountId.Length > 0 && state.accountId != seat.AccountId)
            {
                GolfLog.Info(LogCategory, profile.name + "'s statistics here belong with another "
                                          + "account, so they aren't synced with " + seat.DisplayName + "'s.");
                return;
            }
            // A player with no account recorded yet is syncing with this one for the first time.
            bool first = state.accountId.Length == 0;
            state.accountId = seat.AccountId;
            // A player that put nothing up yet may join an account that already holds statistics
            // put up elsewhere - say so.
            if (first && state.sent.Count == 0) state.tracksOrigin = true;
            CloudApiClient client = seat.Client;

            // The profile first, so the statistics pulled next are read against it.
            CloudValue<PlayerProfileDoc> remote = await Task.Run(() => client.PlayerProfileAsync());
            if (!remote.Ok)
            {
                Note("Your profile couldn't be read from your account: " + remote.Result.Message);
                return;
            }
            // Re-read because the settings may have been replaced while the request was awaited.
            profile = _app.Settings.players[index];
            string local = PlayerCloudSync.ProfileJson(profile);
            string localHash = PlayerCloudSync.Hash(local);
            bool tookProfile = !string.IsNullOrEmpty(remote.Value.profile);
            // A first sync never counts the local profile as changed, since there is no saved hash
            // to compare with.
            bool localChanged = !first && localHash != state.profileHash;
            bool remoteChanged = tookProfile
                                 && remote.Value.updatedUtc > state.profileUpdatedUtc;
            // The account's profile is taken on the first synchronisation, or when asked to and
            // only the account's copy has changed since the last one.
            if (tookProfile && (first || (takeProfile && remoteChanged && !localChanged)))
            {
                PlayerProfile taken = PlayerCloudSync.FromCloud(
                    remote.Value.profile, _app.Settings.players[index]);
                // A null from FromCloud means the account's profile couldn't be used, so nothing
                // is taken or uploaded this round.
                if (taken != null)
                {
                    // New settings rather than writing into the current ones - everything else
                    // reads the current ones.
                    LannoRexSettings replacement = _app.Settings.Clone();
                    replacement.players[index] = taken;
                    _app.ApplySettings(replacement);
                    // Re-read, now that the settings were replaced.
                    profile = _app.Settings.players[index];
                    state.profileHash = PlayerCloudSync.Hash(PlayerCloudSync.ProfileJson(profile));
                    state.profileUpdatedUtc = remote.Value.updatedUtc;
                    GolfLog.Info(LogCategory, profile.name + "'s profile came from their account.");
                }
            }
            else if (!tookProfile || localChanged)
            {
                // The account has nothing yet, or this computer's profile has changed.
                var doc = new PlayerProfileDoc
                    {
                        profile = local,
                        updatedUtc = DateTime.UtcNow,
                    };
                CloudValue<PlayerProfileDoc> saved =
                    await Task.Run(() => client.SavePlayerProfileAsync(doc));
                // On failure the hash is left unchanged, so the upload is tried again next round
                // without a problem shown.
                if (saved.Ok)
                {
                    state.profileHash = localHash;
                    state.profileUpdatedUtc = saved.Value.updatedUtc;
                }
            }

            LocalPlayers book = LocalPlayersStore.Book;
            // A player with no local record yet gets one, so downloaded statistics have somewhere
            // to go.
            LocalPlayerRecord record = book.Find(profile.localId) ?? book.Remember(profile);

            int changed = 0;
            // Caps a round at 50 pages; the saved cursor lets the next round continue where this
            // stopped.
            for (int page = 0; page < MostPages; page++)
            {
                // Copied so the lambda reads this page's cursor, not one changed later.
                long after = state.cursor;
                CloudValue<PlayerItemsPage> pulled = await Task.Run(
                    () => client.PullPlayerItemsAsync(after));
                if (!pulled.Ok)
                {
                    Note("Your statistics couldn't be read from your account: " + pulled.Result.Message);
                    break;
                }
                profile = _app.Settings.players[index];   // re-read - saving the profile replaced it
                // Falls back to the earlier record if the replaced profile's record can't be
                // found.
                record = book.Find(profile.localId) ?? record;
                changed += PlayerCloudSync.Apply(pulled.Value.items, state, record, profile,
                                                 ShortGameStore.Record,
                                                 SkillsBestsStore.Bests);
                // Advanced only after the page is applied, so a failed request rereads from the
                // same place.
                state.cursor = pulled.Value.cursor;
                if (!pulled.Value.more) break;
            }
            // Pulls that failed part-way still count the pages that were applied.
            _down += changed;

            if (changed > 0)
            {
                LocalPlayersStore.Save();
                ShortGameStore.Save();
                SkillsBestsStore.Save();
                GolfLog.Info(LogCategory, changed + " of " + profile.name
                                          + "'s statistics came from their account.");
            }

            // Built after applying the pulls, so statistics just received aren't sent straight
            // back.
            List<PlayerItem> changes = PlayerCloudSync.Changes(
                PlayerCloudSync.Items(record, profile, ShortGameStore.Record,
                                      SkillsBestsStore.Bests),
                state, DateTime.UtcNow);
            for (int at = 0; at < changes.Count; at += 500)
            {
                var batch = new PlayerItemsPush
                    {
                        items = changes.GetRange(
                            at, Math.Min(500, changes.Count - at))
                    };
                CloudValue<PlayerItemsPushed> pushed = await Task.Run(
                    () => client.PushPlayerItemsAsync(batch));
                if (!pushed.Ok)
                {
                    Note("Your statistics couldn't be saved to your account: " + pushed.Result.Message);
                    // Later batches are skipped; unsent changes are found again next round since
                    // Sent wasn't recorded for them.
                    break;
                }
                PlayerCloudSync.Sent(batch.items, state);
            }
            if (changes.Count > 0)
                GolfLog.Info(LogCategory, changes.Count + " of " + profile.name
                                          + "'s statistics went to their account.");
            // Counts every change found, including batches that failed to push.
            _up += changes.Count;

            // Saved even after a failure, so the cursor and what was sent survive a restart.
            SaveStates();
        }
    }
}

using System;
using System.IO;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LannoRex.Game
{
    /// <summary>
    /// The best scores of the skills games: one JSON file in the app's persistent data folder
    /// (skills-bests.json), read the first time it is asked for and written when a finished game
    /// sets a best.
    ///
    /// Each finished game is taken once, however often it is handed in. A game sets bests only for
    /// its human players, and only when real shots were seen while it was played: the store watches
    /// the app in every scene to know when a shot came in and whether it may set a best.
    /// </summary>
    public static class SkillsBestsStore
    {
        /// <summary>The file's name in the app's persistent data folder.</summary>
        public const string FileName = "skills-bests.json";
        const string LogCategory = "Practice";

        static string s_pathOverride;
        static SkillsBests s_bests;

        /// <summary>
        /// Drops every static a previous run of the game left behind. The path override is how the
        /// tests keep off the real file; the loaded bests are how they prove the file was read
        /// rather than remembered; the score of the game before is what would otherwise be counted a
        /// second time when the next game ends. Play mode keeps the statics between runs, so each
        /// run has to start from what it can see, not what it last wrote.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            s_pathOverride = null;
            s_bests = null;
            s_rangeGame = null;
            s_rangeOutcome = null;
            s_drillGame = null;
            s_drillOutcome = null;
            s_watched = null;
            s_lastShotUtc = null;
            s_lastSyntheticShotUtc = null;
        }

        /// <summary>
        /// After the first scene has loaded, and again whenever another one loads, the app in the
        /// scene is found and watched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void WatchEveryScene()
        {
            // Removing before adding keeps a single subscription if this runs more than once, so
            // each scene load is handled only once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            Watch();
        }

        static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Watch();
        }

        /// <summary>
        /// The bests on file, read the first time asked for and then kept in memory.
        /// </summary>
        public static SkillsBests Bests
        {
            get { return s_bests ?? (s_bests = SkillsBests.Load(Path)); }
        }

        public static string PathOverride
        {
            get { return s_pathOverride; }
            set
            {
                if (string.Equals(s_pathOverride, value, StringComparison.OrdinalIgnoreCase)) return;
                s_pathOverride = value;
                s_bests = null;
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
        /// The app whose shots are watched, when its last shot came in, and when its last shot that
        /// may not set a best came in.
        /// </summary>
        static LannoRexApp s_watched;
        static DateTime? s_lastShotUtc;
        static DateTime? s_lastSyntheticShotUtc;

        /// <summary>
        /// Finds the app in the scene and listens to its shots instead of the one watched before,
        /// so the store notes every shot without the app having to know of it.
        /// </summary>
        static void Watch()
        {
            LannoRexApp machine = UnityEngine.Object.FindAnyObjectByType<LannoRexApp>();
            // Runs on every scene load, so when the same app is still there this returns early and
            // never subscribes it twice.
            if (machine == null || machine == s_watched) return;
            // The old app is unsubscribed first, so a replaced app cannot keep reporting shots
            // here or be held alive by the handler.
            if (s_watched != null) s_watched.ShotReceived -= NoteShot;
            s_watched = machine;
            machine.ShotReceived += NoteShot;
        }

        static void NoteShot(Shot shot)
        {
            DateTime now = DateTime.UtcNow;
            s_lastShotUtc = now;
            // A null shot is checked as a null source; any shot that does not qualify also stamps
            // the synthetic time, so one such shot spoils every game running at that moment.
            if (!SkillsBests.Qualifies(shot != null ? shot.Source : null)) s_lastSyntheticShotUtc = now;
        }

        /// <summary>
        /// Whether a shot that may not set a best has come in at or after the given moment.
        /// </summary>
        public static bool SyntheticShotSince(DateTime utc)
        {
            // The comparison is at or after, so a synthetic shot stamped at the very tick the game
            // started still counts against it.
            return s_lastSyntheticShotUtc.HasValue && s_lastSyntheticShotUtc.Value >= utc;
        }

        /// <summary>
        /// Whether any shot has come in at or after the given moment.
        /// </summary>
        public static bool AnyShotSince(DateTime utc)
        {
            return s_lastShotUtc.HasValue && s_lastShotUtc.Value >= utc;
        }

        /// <summary>
        /// Forgets what is in memory, so the file is read again the next time it is asked for.
        /// </summary>
        public static void Reload()
        {
            s_bests = null;
        }

        /// <summary>
        /// Writes the bests to the file. A failed write leaves the bests in memory and says so in
        /// the log.
        /// </summary>
        public static bool Save()
        {
            string path = Path;
            // On a failed write the bests stay in memory, so a later Save can still write them.
            if (Bests.Save(path)) return true;
            GolfLog.Warn(LogCategory, "The best scores could not be written to " + path + ".");
            return false;
        }

        static SkillsGame s_rangeGame;               // the range game the last outcome was taken for
        static Outcome s_rangeOutcome;               // the dialog's line for it

        /// <summary>Takes a finished range game once: offers each human player's result as a best,
        /// keeps the lines its results show, and saves when a best was set. A game that does not
        /// count (see <see cref="SkillsBests.Counts"/>) sets no best.</summary>
        public static void Record(SkillsGame game, LannoRexApp app)
        {
            // The reference check takes each game only once; handing in the same finished game
            // again does not offer its scores a second time.
            if (game == null || !game.IsOver || game == s_rangeGame) return;
            s_rangeGame = game;
            // A range game that does not count still fills in the names and ids, so its result
            // line can show, but it offers no best.
            s_rangeOutcome = RecordAll(game.PlayerCount, !SkillsBests.Counts(game), app, delegate(int player, string name, DistanceUnit unit)
            {
                return SkillsBests.ResultOf(game, player, name, unit, DateTime.Now);
            });
        }

        static DrillGame s_drillGame;                 // the drill the last outcome was taken for
        static Outcome s_drillOutcome;                // the dialog's line for it

        /// <summary>Takes a finished drill once: records the new best per human, keeps the lines the
        /// dialog shows, and saves. A drill during which no shot, or a shot that may not set a best,
        /// came in sets no best.</summary>
        public static void Record(DrillGame game, LannoRexApp app)
        {
            if (game == null || !game.IsOver || game == s_drillGame) return;
            s_drillGame = game;
            // A drill with no shot seen since it started is treated as a mock: its scores did not
            // come through the watched app.
            bool mock = !AnyShotSince(game.StartedUtc);
            // Only a drill with attempts gets the warning; a drill ended without a single attempt
            // has nothing to log.
            if (mock && game.Attempts.Count > 0)
            {
                GolfLog.Warn(LogCategory, "No shot of the drill was seen by the best scores keeper: it sets no best.");
            }
            s_drillOutcome = RecordAll(game.PlayerCount, mock || SyntheticShotSince(game.StartedUtc), app,
                delegate(int player, string name, DistanceUnit unit)
                {
                    return SkillsBests.ResultOf(game, player, name, unit, DateTime.Now);
                });
        }

        /// <summary>Collects each human player's name and id and, unless `mock`, offers their
        /// result as a best. Saves the file once, if any best was taken.</summary>
        static Outcome RecordAll(int players, bool mock, LannoRexApp app, Func<int, string, DistanceUnit, SkillsBest> resultOf)
        {
            // The arrays are sized by the player count, so the winner index from Ranking can be
            // used on them directly; a slot left null is a computer player or one with no name.
            Outcome outcome = new Outcome { Mock = mock, Names = new string[players], Ids = new string[players], NewBest = new bool[players] };
            LannoRexSettings settings = app != null ? app.Settings : null;
            // Without settings the unit falls back to yards, and the loop below finds no players,
            // so the outcome has only empty slots.
            DistanceUnit unit = settings != null ? settings.units : DistanceUnit.Yards;
            bool changed = false;
            try
            {
                for (int i = 0; i < players; i++)
                {
                    var pp = settings != null ? settings.PlayerAt(i) : null;
                    if (pp == null || pp.IsComputer || string.IsNullOrWhiteSpace(pp.name)) continue;
                    outcome.Names[i] = pp.name;
                    outcome.Ids[i] = pp.localId;
                    if (mock) continue;
                    SkillsBest result = resultOf(i, pp.name, unit);
                    // Setting the id before Offer lets a renamed player's result still be matched
                    // to their earlier best.
                    if (result != null) result.localPlayerId = pp.localId;   // id wins when renamed
                    if (result != null && Bests.Offer(result))
                    {
                        outcome.NewBest[i] = true;
                        changed = true;
                        GolfLog.Info(LogCategory, "A new best for " + pp.name + " at " + result.game + ": " + result.detail + ".");
                    }
                }
                // The file is written once per game, not once per best, and only when a best
                // changed.
                if (changed) Save();
            }
            catch (Exception caught)
            {
                GolfLog.Warn(LogCategory, "The best scores could not be recorded: " + caught.Message);
            }
            return outcome;
        }

        /// <summary>
        /// The line the results show for the winner: their best at this game and whether this game
        /// set it, or null for a game that was not the last one recorded.
        /// </summary>
        public static string ResultLine(SkillsGame game)
        {
            if (game == null || game != s_rangeGame || s_rangeOutcome == null) return null;
            // This assumes Ranking returns at least one index and that it is within the player
            // count that sized the outcome arrays.
            int winner = game.Ranking()[0];
            string name = s_rangeOutcome.Names[winner];
            SkillsBest record = name == null ? null : Bests.Find(name, SkillsBests.GameName(game), SkillsBests.TargetOf(game, winner), game.ShotsPerTarget, game.PlayerCount, s_rangeOutcome.Ids[winner]);
            return SkillsBests.CardLine(name, game.PlayerCount > 1, record,
                s_rangeOutcome.NewBest[winner], s_rangeOutcome.Mock);
        }

        /// <summary>A drill's result line: the drill's stations and balls (not a range
        /// game's), the same structure, fed from the drill's own bests.</summary>
        public static string ResultLine(DrillGame game)
        {
            if (game == null || game != s_drillGame || s_drillOutcome == null) return null;
            int winner = game.Ranking()[0];
            string name = s_drillOutcome.Names[winner];
            SkillsBest record = name == null ? null : Bests.Find(name, SkillsBests.GameName(game.Kind),
                game.Stations.Count, game.BallsPerStation, game.PlayerCount, s_drillOutcome.Ids[winner]);
            return SkillsBests.CardLine(name, game.PlayerCount > 1, record,
                s_drillOutcome.NewBest[winner], s_drillOutcome.Mock);
        }

        public static string ScreenLine(string playerName, string gameName, int target, int balls, int players, string localPlayerId = null)
        {
            return SkillsBests.ScreenLine(Bests.Find(playerName, gameName, target, balls, players, localPlayerId));
        }

        /// <summary>
        /// Re-attaches each best to the local profile whose name still matches, when that is
        /// unambiguous — the one-time repair for a record written before it was tied to an id.
        /// Idempotent; a record with an id already never moves.
        /// </summary>
        public static void FollowLocalPlayers(LannoRexSettings settings)
        {
            if (settings?.players == null) return;
            bool changed = false;
            foreach (SkillsBest best in Bests.bests)
            {
                // Only records with no id are repaired; one that already has an id is never moved,
                // so running this again changes nothing.
                if (best == null || !string.IsNullOrEmpty(best.localPlayerId)) continue;
                var matches = settings.players.FindAll(p => !p.IsComputer && SkillsBests.SameName(p.name, best.player));
                // A name shared by two local humans is ambiguous, so that record is left untouched
                // rather than guessed.
                if (matches.Count == 1)
                {
                    best.localPlayerId = matches[0].localId;
                    changed = true;
                }
            }
            if (changed) Save();
        }

        /// <summary>The per-human lines of one finished game's dialog, and whether it was a mock.</summary>
        sealed class Outcome
        {
            public bool Mock;
            public string[] Names;
            public string[] Ids;
            public bool[] NewBest;
        }
    }
}

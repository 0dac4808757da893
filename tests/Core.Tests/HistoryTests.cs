/*
 * Covers shot history in Core. LocalPlayers saves each golfer's shots to a JSON file and loads
 * them back. SessionLog summarises, excludes, reassigns and clears shots. Also covered are the
 * round highlight picker, PracticeHistory's grouping of balls by spot, and ClubSet lookups with
 * carry keys. Each instance works under its own temp folder, which Dispose deletes, so runs do not
 * share files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Core.Tests
{
    public sealed class HistoryTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps repeated or parallel runs apart; the folder is not created here, and the
        /// first test relies on Save to make it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-history-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Total is always carry + 10 and ball speed is fixed, so only club, carry, session and lie
        /// differ between shots.
        /// </summary>
        private static ShotRecord Shot(string club, double carry, string session, bool cleanLie = true)
            => new ShotRecord { ClubCode = club, CarryMeters = carry, TotalMeters = carry + 10, BallSpeedMps = 50, SessionId = session, CleanLie = cleanLie };

        [Fact]
        public void ShotHistoryIsKeptSavedAndSummarizedByClub()
        {
            string path = Path.Combine(_folder, "players.json");
            var alice = new PlayerProfile { name = "Alice" };
            var bob = new PlayerProfile { name = "Bob" };
            var book = new LocalPlayers();
            // Club codes match without regard to case, so "i7" counts with "I7"; the unclean-lie
            // shot stays in the log but is left out of the club summary.
            book.RecordShot(alice, Shot("I7", 140, "s1"));
            book.RecordShot(alice, Shot("i7", 130, "s1"));
            book.RecordShot(alice, Shot("I7", 60, "s1", cleanLie: false));
            book.RecordShot(alice, Shot("I8", 120, "s1"));
            book.RecordShot(alice, Shot("DR", 220, "s2"));
            Assert.True(book.Save(path));

            LocalPlayers loaded = LocalPlayers.Load(path);
            SessionLog log = loaded.History(new List<PlayerProfile> { alice, bob });
            // Filtering to session s1 leaves out the driver, so only I7 then I8 are summarised, in
            // club order.
            List<ClubStatistics> clubs = log.Summarize(new StatsFilter { SessionId = "s1" });

            Assert.Equal(5, log.Shots.Count);
            Assert.Equal(new[] { "I7", "I8" }, clubs.ConvertAll(c => c.Club.Code));
            Assert.Equal(2, clubs[0].Count);
            // The mean of 140 and 130 is 135; the sample deviation is √((5² + 5²) / (2 − 1)) =
            // √50.
            Assert.Equal(135, clubs[0].CarryMean, 9);
            Assert.Equal(Math.Sqrt(50), clubs[0].CarrySd, 9);
            // The gap is 135 − 120 = 15 to I8, which is also the next club in the set.
            Assert.Equal(15, clubs[0].GapToNextMeters.Value, 9);
            Assert.True(clubs[0].NextIsNeighbour);
            Assert.Equal(3, log.ShotsOf(new StatsFilter(), "I7").Count);

            // A session moves to another golfer only when the file takes it.
            List<ShotRecord> moved = loaded.MoveSession(alice.localId, "s2", bob, path);
            Assert.Single(moved);
            Assert.Equal(bob.localId, LocalPlayers.Load(path).Find(bob.localId).shots[0].LocalPlayerId);
            // RemoveSession drops all of s1, including the unclean-lie shot, so nothing is left
            // after the move.
            Assert.True(loaded.RemoveSession(alice.localId, "s1", path));
            Assert.Empty(LocalPlayers.Load(path).Find(alice.localId).shots);
        }

        [Fact]
        public void UnreadablePlayersFileIsNeverOverwritten()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, "players.json");
            // A null profile makes the file unreadable; Save must then refuse, so the file's text
            // is left as it was.
            File.WriteAllText(path, "{ \"players\": [ { \"profile\": null } ] }");

            LocalPlayers book = LocalPlayers.Load(path);

            Assert.NotNull(book.Error);
            Assert.False(book.Save(path));
            Assert.Contains("null", File.ReadAllText(path));
        }

        [Fact]
        public void SessionLogExcludesReassignsAndClears()
        {
            var log = new SessionLog();
            int changes = 0;
            // One change per call: two adds, the exclusion, the reassignment and the clear make
            // five.
            log.Changed += () => changes++;
            var first = Shot("PW", 100, log.SessionId);
            first.LocalPlayerId = "a";
            log.Add(first);
            log.Add(Shot("PW", 110, log.SessionId));
            // Shots are numbered from 1 in the order they were added.
            Assert.Equal(2, log.Shots[1].Number);

            log.SetExcluded(first, true);
            // With the 100 shot excluded, only the 110 shot is summarised.
            Assert.Equal(110, Assert.Single(log.Summarize(new StatsFilter())).CarryMean);
            // Moves player "a"'s shots in this session to "b" and sets their player number to 1,
            // which the first shot then shows.
            log.Reassign("a", log.SessionId, "b", 1, "Bob");
            Assert.Equal(1, first.Player);
            Assert.Contains("\"PW\"", SessionLog.ToCsv(log.Shots, DistanceUnit.Meters));
            string session = log.SessionId;
            log.Clear();
            Assert.Empty(log.Shots);
            // Clear starts a fresh session id as well as emptying the log.
            Assert.NotEqual(session, log.SessionId);
            Assert.Equal(5, changes);
        }

        [Fact]
        public void RoundHighlightsPickTheAceAndTheLongestDrive()
        {
            // The cup sits 150 straight ahead of the origin along z, so the ace's start-to-cup
            // distance is 150.
            var cup = new Vec3(0, 0, 150);
            var ace = new HighlightShot { Hole = 1, Par = 3, Stroke = 1, HoleStrokes = 1, Holed = true, Start = Vec3.Zero, Rest = cup, Cup = cup };
            var drive = new HighlightShot { Hole = 2, Par = 4, Stroke = 1, HoleStrokes = 4, Start = Vec3.Zero, Rest = new Vec3(10, 0, 250), TotalMeters = 250, RestLie = "Fairway" };

            // The shots are passed drive first, yet the hole-in-one comes first in the picks.
            List<Highlight> picks = RoundHighlights.Pick(new List<HighlightShot> { drive, ace });

            Assert.Equal(HighlightKind.HoleInOne, picks[0].Kind);
            Assert.Equal(150, picks[0].Meters, 9);
            Assert.Contains(picks, h => h.Kind == HighlightKind.Drive && h.Best && h.Shot == drive);
        }

        [Fact]
        public void PracticeHistoryGroupsBallsBySpotAndCountsStrokesToHoleOut()
        {
            var history = new PracticeHistory();
            var tee = new Vec3(0, 1, 0);
            var cup = new Vec3(0, 0, 100);
            // The first and third balls start near the same tee and aim at the same cup, so they
            // form one spot. A cup only 1 away along z is a different spot.
            history.Record(0, "1", tee, cup, true, 0, 12, false);
            history.Record(0, "1", new Vec3(2, 0, 88), cup, false, 1, 1, false);
            history.HoledOut(0, 3);
            history.Record(0, "1", new Vec3(0.5, 0, 0), cup, true, 0, 4, false);

            PracticeSpot spot = history.SpotAt("1", tee, cup);
            Assert.Equal(2, spot.Count);
            Assert.Equal(100, spot.DistanceMeters, 9);
            Assert.Equal(4, spot.Best);
            // The two balls from this spot took 12 and 4, averaging 8, with 4 the best.
            Assert.Equal(8, spot.AverageOfLast(PracticeHistory.LastFew));
            Assert.Equal(3, spot.StrokesToHoleOutOfLast(5));
            Assert.Null(history.SpotAt("1", tee, new Vec3(0, 0, 101)));

            // TakeBackLast removes the latest ball from its spot; a second call finds nothing more
            // to take back.
            Assert.True(history.TakeBackLast(0));
            Assert.Equal(1, spot.Count);
            Assert.False(history.TakeBackLast(0));
        }

        [Fact]
        public void ClubSetFindsClubsAndReadsCarryKeys()
        {
            // Find ignores case and returns the same shared instance.
            Assert.Same(ClubSet.Find("I7"), ClubSet.Find("i7"));
            Assert.Equal(0, ClubSet.IndexOf(ClubSet.Driver));
            // The driver sits at index 0 and I7 at index 7 in the set's order.
            Assert.Equal(7, ClubSet.IndexOf(ClubSet.Find("I7")));
            Assert.True(ClubSet.Putter.IsPutter);
            Assert.Null(ClubSet.Find("XX"));

            var carries = new Dictionary<string, double> { ["PW"] = 95, ["GW"] = 90, [ClubSet.CarryKey("PW", SwingLength.Half)] = 50 };
            Assert.Equal(95, ClubSet.CarryOf(ClubSet.Find("PW"), carries));
            // I9 has no entry in the dictionary, so its own default carry is used.
            Assert.Equal(ClubSet.Find("I9").CarryMeters, ClubSet.CarryOf(ClubSet.Find("I9"), carries));
            Assert.True(ClubSet.TryParseCarryKey(ClubSet.CarryKey("PW", SwingLength.Half), out Club club, out SwingLength swing));
            Assert.Equal(("PW", SwingLength.Half), (club.Code, swing));
            // "PW:Quarter" is refused, since Quarter is not a swing length the parser accepts.
            Assert.False(ClubSet.TryParseCarryKey("PW:Quarter", out _, out _));
            // With PW at 95 and GW at 90, a 94 target gets PW.
            Assert.Equal("PW", ClubSet.SuggestFor(94, false, carries).Code);
            // Every carry falls short of 400: without the flag the longest club offered is H4,
            // with it the driver.
            Assert.Equal("H4", ClubSet.SuggestFor(400, false, null).Code);
            Assert.Equal("DR", ClubSet.SuggestFor(400, true, null).Code);

            var profile = new PlayerProfile { carries = new Dictionary<string, double> { ["PT"] = 10, ["ZZ"] = 100, ["I7"] = 140 } };
            // Sanitize drops the putter and the unknown ZZ code and returns true, leaving only I7.
            Assert.True(profile.Sanitize(1));
            Assert.Equal(new[] { "I7" }, new List<string>(profile.carries.Keys));
        }
    }
}

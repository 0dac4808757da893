/*
 * xUnit tests of the play side of the cloud client, each run against its own StandIn. They cover
 * rounds and their replays, a tour week, user courses, achievements and the locker, and two-way
 * sync of player items between two devices. Round builds a nine-hole round of par-4 holes whose
 * totals several assertions depend on. Sync mirrors one push-then-pull pass of the game's sync
 * runner over a local record and its sync state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using Xunit;

namespace Cloud.Tests
{
    public sealed class PlayTests : IDisposable
    {
        readonly StandIn _cloud = new StandIn();

        public void Dispose() => _cloud.Dispose();

        internal static CourseSpec Course(string name)
        {
            CourseSpec course = new CourseSpec { name = name };
            for (int i = 0; i < 9; i++) course.holes.Add(new HoleSpec());
            return course;
        }

        static RoundSubmission Round(string tournamentId = null)
        {
            // A new clientRoundId on each call makes every Round a distinct submission. Sending
            // the same object twice reuses its id.
            RoundSubmission round = new RoundSubmission { clientRoundId = Guid.NewGuid().ToString("N"), courseName = "Test Links", monitorId = "mevo", tournamentId = tournamentId, roundNumber = 1 };
            for (int hole = 1; hole <= 9; hole++)
            {
                // Odd holes take 5 strokes and even holes 4. That gives 5×5 + 4×4 = 41 against a
                // par of 9×4 = 36, so the round is +5.
                round.holes.Add(new CloudHoleScore { hole = hole, par = 4, strokes = 4 + hole % 2, putts = 2 });
                round.shots.Add(new CloudShot
                {
                    hole = hole, stroke = 1, origin = ShotOrigin.Monitor, carryMeters = 200,
                    startPosition = new double[3], restPosition = new[] { 0, 0, 200.0 }, path = new List<float> { 0, 0, 0, 0, 1, 1, 0, 30, 100, 1 },
                });
            }
            return round;
        }

        [Fact]
        public async Task RoundPostedAndReadBackWithItsReplay()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            CloudApiClient bob = await _cloud.Member("Bob");
            RoundSubmission round = Round();
            RoundReceipt receipt = (await ann.SubmitRoundAsync(round)).Value;
            Assert.Equal(41, receipt.totalStrokes);
            Assert.Equal(5, receipt.toPar);
            Assert.True(receipt.ranked);
            // Resubmitting the same clientRoundId is reported as a duplicate instead of storing a
            // second round.
            Assert.True((await ann.SubmitRoundAsync(round)).Value.duplicate);
            Assert.Equal(receipt.roundId, (await ann.RoundHistoryAsync()).Value.rounds[0].id);

            RoundReplay replay = (await ann.RoundReplayAsync(receipt.roundId)).Value;
            Assert.True(replay.watchable);
            Assert.Equal(9, replay.holes.Count);
            Assert.Equal(200, replay.holes[0].shots[0].carryMeters);

            // A friend may watch it; before that, it isn't theirs to see.
            Assert.Equal("not_found", (await bob.FriendRoundsAsync(ann.Session.Account.id)).Result.Code);
            await SocialTests.MakeFriends(ann, bob);
            Assert.Equal(receipt.roundId, (await bob.FriendRoundsAsync(ann.Session.Account.id)).Value.rounds[0].id);
            Assert.True((await bob.RoundReplayAsync(receipt.roundId)).Ok);

            RoundSubmission typed = Round();
            // One typed-in shot is enough for the whole round to be refused.
            typed.shots[0].origin = ShotOrigin.Manual;
            Assert.Equal("shot_not_measured", (await ann.SubmitRoundAsync(typed)).Result.Code);
        }

        [Fact]
        public async Task TourWeekListedStartedPlayedAndRanked()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            // The first open tour week listed is the same one the cloud gives as current.
            TournamentSummary week = (await ann.TournamentsAsync(TournamentKind.TourWeek, true)).Value[0];
            Assert.Equal(week.id, (await ann.CurrentTourWeekAsync()).Value.id);
            Assert.True((await ann.StartRoundAsync(week.id, 1)).Ok);
            // Round 2 cannot be started while round 1 is the only round begun, so only [1] is
            // recorded as started.
            Assert.Equal("invalid_request", (await ann.StartRoundAsync(week.id, 2)).Code);
            Assert.Equal(new List<int> { 1 }, (await ann.TourWeekStateAsync(week.id)).Value.startedRounds);

            // As the only entrant, Ann ranks first, and her season points are those for rank 1.
            Assert.Equal(1, (await ann.SubmitRoundAsync(Round(week.id))).Value.entry.overallRank);
            Leaderboard board = (await ann.LeaderboardAsync(week.id)).Value;
            Assert.Equal(41, board.you.strokes);
            Assert.Equal(SeasonPoints.For(1, true), (await ann.SeasonStandingsAsync(DateTime.UtcNow.Year)).Value[0].points);
            Assert.Equal(1, (await ann.MyAwardsAsync()).Value.seasonRank);
        }

        [Fact]
        public async Task CourseUploadedBrowsedDownloadedPublishedDeleted()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            CloudApiClient bob = await _cloud.Member("Bob");
            CourseUpload upload = CourseUpload.Of(Course("Pine Valley Test"));
            SavedCourse saved = (await ann.SaveCourseAsync(upload, null, 0)).Value;
            Assert.False(saved.AlreadyStored);
            // Uploading identical content again is recognised as already stored rather than saved
            // twice.
            Assert.True((await ann.SaveCourseAsync(upload, null, 0)).Value.AlreadyStored);
            string id = saved.Summary.id;
            Assert.Equal(36, (await ann.MyCoursesAsync()).Value.courses[0].par);

            // Another member finds nothing until the course is published, after which a search for
            // "pine" matches its name.
            Assert.Empty((await bob.BrowseCoursesAsync("pine")).Value.courses);
            Assert.True((await ann.PublishCourseAsync(id, true)).Value.published);
            Assert.Equal(id, (await bob.BrowseCoursesAsync("pine")).Value.courses[0].id);

            FetchedCourse fetched = (await bob.FetchCourseAsync(id)).Value;
            // The fetched course has the uploaded hash and is still at its first revision.
            Assert.Equal(upload.Sha256, fetched.Sha256);
            Assert.Equal(1, fetched.Revision);
            Assert.Equal(9, fetched.Spec.holes.Count);
            Assert.False((await bob.ReportCourseAsync(id, CourseReportReason.WrongLayout)).Value.updated);
            // An owner cannot report their own course.
            Assert.Equal("own_course", (await ann.ReportCourseAsync(id, CourseReportReason.Other)).Result.Code);

            Assert.True((await ann.DeleteCourseAsync(id)).Ok);
            Assert.Equal("not_found", (await bob.CourseAsync(id)).Result.Code);
        }

        [Fact]
        public async Task AchievementsAndLocker()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            Assert.True((await ann.MyAchievementsAsync()).Ok);
            // Nothing is unlocked on a new account: a pick it doesn't own is dropped, and an empty slot wears the default.
            Locker kept = (await ann.SaveLockerAsync(new Locker { ball = "ball.yellow", title = "title:first-round", titleText = "ROOKIE" })).Value;
            // The three fields are joined, so a single empty string shows that all of them were
            // cleared.
            Assert.Equal(string.Empty, kept.ball + kept.title + kept.titleText);
            Assert.Equal(string.Empty, (await ann.MyAchievementsAsync()).Value.locker.ball);
        }

        [Fact]
        public async Task PlayerItemsSyncBothWays()
        {
            await _cloud.Member("Ann");
            CloudApiClient desk = _cloud.Client();
            CloudApiClient laptop = _cloud.Client();
            await desk.Session.SignInAsync("ann@example.test", StandIn.Password, "Desk");
            await laptop.Session.SignInAsync("ann@example.test", StandIn.Password, "Laptop");
            PlayerProfile profile = new PlayerProfile { name = "Ann" };
            // Each device keeps its own local record and sync state, and only the cloud links
            // them.
            LocalPlayerRecord deskRecord = new LocalPlayerRecord(), laptopRecord = new LocalPlayerRecord();
            PlayerSyncState deskState = new PlayerSyncState(), laptopState = new PlayerSyncState();
            deskRecord.rounds.Add(new LocalRoundRecord { id = "r1", course = "Test Links", holes = 9, strokes = 40 });

            await Sync(desk, deskRecord, deskState, profile);
            await Sync(laptop, laptopRecord, laptopState, profile);
            // The desk pushed r1, and the laptop's pull brought it in.
            Assert.Equal("r1", laptopRecord.rounds[0].id);

            laptopRecord.rounds.Add(new LocalRoundRecord { id = "r2", course = "Test Links", holes = 18, strokes = 80 });
            await Sync(laptop, laptopRecord, laptopState, profile);
            await Sync(desk, deskRecord, deskState, profile);
            // The laptop's r2 reaches the desk, alongside r1 and without duplicating it.
            Assert.Equal(new[] { "r1", "r2" }, deskRecord.rounds.ConvertAll(r => r.id));
        }

        /// <summary>One pass as the game's sync runner makes it: push what changed, then pull what is new.</summary>
        static async Task Sync(CloudApiClient client, LocalPlayerRecord record, PlayerSyncState state, PlayerProfile profile)
        {
            // Lists the items that differ from what state records as sent. The server must keep
            // every one of them. Sent then marks them in state so the next pass skips them. The
            // pull asks only for what lies past state.cursor, and the cursor moves on only after
            // Apply has merged the page into the record and profile.
            List<PlayerItem> changes = PlayerCloudSync.Changes(PlayerCloudSync.Items(record, profile, null, null), state, DateTime.UtcNow);
            Assert.Equal(changes.Count, (await client.PushPlayerItemsAsync(new PlayerItemsPush { items = changes })).Value.kept);
            PlayerCloudSync.Sent(changes, state);
            PlayerItemsPage page = (await client.PullPlayerItemsAsync(state.cursor)).Value;
            PlayerCloudSync.Apply(page.items, state, record, profile, null, null);
            state.cursor = page.cursor;
        }
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CloudService;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.GameHost;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The game's online screens, played from the host against the online service's stand-in on loopback.</summary>
[Collection("Host")]
public class OnlineTests : IDisposable
{
    const string Password = "correct horse battery";
    readonly StringWriter _console = new StringWriter();
    readonly CloudServer _server;
    readonly Host _host = new Host();
    readonly System.Collections.Generic.List<string> _folders = new System.Collections.Generic.List<string>();

    public OnlineTests()
    {
        _server = new CloudServer(0, _console);
        _server.Start();
    }

    public void Dispose()
    {
        GameLicense.UnlockForTests = null;
        // An event's round (a Tour Week's or a lobby's) leaves its wind seed and rules in force until it is handed back.
        TourWeekEntry.Restore();
        _server.Dispose();
        foreach (string folder in _folders)
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
    }

    // The game started on a fresh data folder whose settings point at the stand-in.
    void Start()
    {
        string folder = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        _folders.Add(folder);
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"cloudApiUrl\":\"" + _server.BaseUrl + "\"}");
        _host.Start(folder);
        // Past the opening's two seconds, a key leaves the landing for the menu.
        Do("wait 2", "key escape", "wait 1");
    }

    string Do(params string[] commands)
    {
        foreach (string command in commands) Assert.Null(_host.Do(command));
        return _host.Screen();
    }

    // Lets the game run until the screen shows the text (or no longer shows it), as the stand-in answers on other
    // threads, or ten seconds pass.
    string Until(string text, bool gone = false)
    {
        for (int i = 0; i < 100 && _host.Screen().Contains(text) == gone; i++)
        {
            Thread.Sleep(100);
            _host.Run(TimeSpan.FromSeconds(0.1));
        }
        string screen = _host.Screen();
        Assert.Equal(!gone, screen.Contains(text));
        return screen;
    }

    // Clicks the row button (a button with no text of its own) that shows this text, as the pointer would.
    void ClickRow(string text)
    {
        Button row = null;
        foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(UnityEngine.FindObjectsSortMode.None))
            document.rootVisualElement?.Query<Button>().ForEach(b => b.Query<Label>().ForEach(l => { if (row == null && l.text == text) row = b; }));
        Assert.NotNull(row);
        row.SendEvent(new PointerDownEvent());
        row.SendEvent(new PointerUpEvent());
        row.SendEvent(new ClickEvent());
        _host.Run(TimeSpan.FromSeconds(0.1));
    }

    // The confirmation code the stand-in printed, read off its console as a person would.
    string CodeFor(string email)
    {
        MatchCollection found;
        lock (_console) found = Regex.Matches(_console.ToString(), "Confirmation code for " + Regex.Escape(email) + ": (\\d{6})");
        return found[found.Count - 1].Groups[1].Value;
    }

    // Creates an account on the account screen, with the code from the stand-in's console.
    string Register(string email)
    {
        Do("click menu-account", "click account-tab-create", "type account-email " + email,
            "type account-password " + Password, "click account-signin");
        Until("account-code-confirm");
        Do("type account-code " + CodeFor(email), "click account-code-confirm");
        return Until("You are signed in as");
    }

    // Another player's account, made and signed in through the cloud client on another computer.
    async Task<CloudApiClient> Member(string name, string device = "Other computer")
    {
        var transport = new HttpCloudTransport(_server.BaseUrl);
        var client = new CloudApiClient(new CloudSession(transport, null) { DeviceName = device }, transport);
        string email = name.ToLowerInvariant() + "@example.test";
        Assert.True((await client.Session.RegisterAsync(email, Password, name, "unknown")).Ok);
        Assert.True((await client.Session.ConfirmRegistrationAsync(email, CodeFor(email))).Ok);
        return client;
    }

    [Fact]
    public async Task AnAccountIsMadeItsDevicesListedAndItSignsOutAndInAgain()
    {
        Start();
        Assert.Contains("You are signed in as Player 1.", Register("ann@example.test"));
        Until("THIS PC");

        // Signed in on a second computer too: listed on reopening, then signed out from here.
        var transport = new HttpCloudTransport(_server.BaseUrl);
        var garage = new CloudApiClient(new CloudSession(transport, null), transport);
        Assert.True((await garage.Session.SignInAsync("ann@example.test", Password, "Garage PC")).Ok);
        Do("click account-back", "click menu-account");
        Until("GARAGE PC");
        Do("click REVOKE");
        Until("Garage PC is signed out.");
        Until("GARAGE PC", gone: true);
        Assert.Equal("not_signed_in", (await garage.SessionsAsync()).Result.Code);

        Do("click account-signout");
        Until("You are signed out.");
        Do("click account-tab-signin", "type account-email ann@example.test", "type account-password wrong", "click account-signin");
        Until("That e-mail and password don't match an account.");
        Assert.Contains("Fill in the email address and the password.", Do("type account-email", "type account-password " + Password, "click account-signin"));
        Do("type account-email ann@example.test", "click account-signin");
        Until("You are signed in as Player 1.");
    }

    [Fact]
    public void TheLicenceIsAskedForAndRefusedSoLicensedPlayStaysLocked()
    {
        Start();
        Register("ann@example.test");
        string refused = "Sign in to start your free 7-day trial. The range is open without an account.";
        Do("click account-check-license");
        Until("Checked. " + refused);
        Assert.False(GameLicense.Access.Open);
        Assert.Contains("The pricing page is open in your browser.", Do("click account-buy"));

        // A full game from the menu stops at the gate: the account screen opens with the reason.
        Assert.Contains("PLAYER 1 · RANGE ONLY", Do("click account-back"));
        Assert.Contains(refused, Do("click menu-course"));
        Assert.Contains("#account-check-license", _host.Screen());
        Assert.DoesNotContain("CHOOSE A COURSE", _host.Screen());
    }

    [Fact]
    public async Task AFriendIsAddedByCodeAcceptedAndListed()
    {
        Start();
        Register("ann@example.test");
        CloudApiClient bob = await Member("Bob");
        Do("click account-back", "click menu-tile-compete", "click menu-friends");
        Assert.Matches("YOUR FRIEND CODE\\s+\\w{4}-\\w{4}", Until("YOUR FRIEND CODE"));
        Do("type friends-add-code " + LobbyRules.FormatCode((await bob.FriendsAsync()).Value.code), "click friends-send");
        Until("Request sent to Bob.");
        Until("NO ANSWER YET");

        // Bob accepts on his computer; the list here shows him once refreshed.
        FriendRequestView incoming = (await bob.FriendsAsync()).Value.incoming[0];
        Assert.Equal("Player 1", incoming.displayName);
        Assert.True((await bob.AcceptFriendAsync(incoming.id)).Ok);
        Do("click friends-refresh");
        Assert.Contains("Bob\nFRIENDS SINCE", Until("FRIENDS   ·   1 OF 200").Replace("\r", ""));
    }

    // An account that owns the full game (a test's own call on the stand-in), signed in on the account screen.
    async Task<CloudApiClient> SignInBought(string name)
    {
        CloudApiClient client = await Member(name);
        string email = name.ToLowerInvariant() + "@example.test";
        _server.MarkBoughtForTests(email);
        Do("click menu-account", "click account-tab-signin", "type account-email " + email, "type account-password " + Password, "click account-signin");
        Until("You are signed in as " + name + ".");
        return client;
    }

    // Another player who owns the full game, signed in again on his own computer so that his session carries it.
    async Task<CloudApiClient> BoughtMember(string name)
    {
        CloudApiClient client = await Member(name);
        string email = name.ToLowerInvariant() + "@example.test";
        _server.MarkBoughtForTests(email);
        await client.Session.SignInAsync(email, Password, name + "'s computer");
        return client;
    }

    // Two players made friends on their own computers: one's code sent by the other, and accepted.
    static async Task Befriend(CloudApiClient one, CloudApiClient other)
    {
        Assert.True((await other.AddFriendAsync(LobbyRules.FormatCode((await one.FriendsAsync()).Value.code))).Ok);
        Assert.True((await one.AcceptFriendAsync((await one.FriendsAsync()).Value.incoming[0].id)).Ok);
    }

    // A nine-hole course kept in a player's cloud.
    static async Task SaveCourse(CloudApiClient client)
    {
        var course = new CourseSpec { name = "Pine Valley Test" };
        for (int i = 0; i < 9; i++) course.holes.Add(new HoleSpec());
        Assert.True((await client.SaveCourseAsync(CourseUpload.Of(course), null, 0)).Ok);
    }

    // A nine-hole round of 41 (five over) with a measured drive on each hole, posted by a player's own client.
    static RoundSubmission Round(string tournamentId)
    {
        var round = new RoundSubmission { clientRoundId = Guid.NewGuid().ToString("N"), courseName = "Test Links", monitorId = "mevo", tournamentId = tournamentId, roundNumber = 1 };
        for (int hole = 1; hole <= 9; hole++)
        {
            round.holes.Add(new CloudHoleScore { hole = hole, par = 4, strokes = 4 + hole % 2, putts = 2 });
            round.shots.Add(new CloudShot
            {
                hole = hole, stroke = 1, origin = ShotOrigin.Monitor, carryMeters = 200,
                startPosition = new double[3], restPosition = new[] { 0, 0, 200.0 }, path = new System.Collections.Generic.List<float> { 0, 0, 0, 0, 1, 1, 0, 30, 100, 1 },
            });
        }
        return round;
    }

    [Fact]
    public async Task APostedRoundIsReadOnTheRoundsLeaderboardAndTrophyScreens()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        // Ann's Tour Week round, played and posted at another of her computers.
        TournamentSummary week = (await ann.CurrentTourWeekAsync()).Value;
        Assert.True((await ann.StartRoundAsync(week.id, 1)).Ok);
        Assert.True((await ann.SubmitRoundAsync(Round(week.id))).Ok);

        Do("click account-back", "click menu-tile-compete", "click menu-rounds");
        Assert.Matches("TEST LINKS\\s+9\\s+41\\s+\\+5", Until("TEST LINKS"));
        Do("key escape", "click menu-leaderboards");
        string board = Regex.Match(Until("Stroke play]"), "\\[(Tour Week of [^\\]]*)\\]").Groups[1].Value;
        Do("click " + board);
        Until("1.  Ann   ·   41 strokes");
        Do("key escape", "click menu-account", "click account-awards");
        Until("SEASON " + DateTime.UtcNow.Year + "   ·   100 POINTS   ·   1ST");
    }

    [Fact]
    public async Task AFriendsPostedRoundIsWatchedOnHisPublishedCourse()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        CloudApiClient bob = await Member("Bob");
        await Befriend(ann, bob);
        // Bob's nine holes at Cricket Hollow, a course he keeps published, posted from his own computer.
        CloudCourseSummary course = (await bob.SaveCourseAsync(DesignedCourses.CreateCricketHollow())).Value.Summary;
        Assert.True((await bob.PublishCourseAsync(course.id, true)).Ok);
        RoundSubmission round = Round(null);
        round.courseId = course.id;
        round.courseSha256 = course.sha256;
        round.courseName = course.name;
        string id = (await bob.SubmitRoundAsync(round)).Value.roundId;

        Do("click account-back", "click menu-tile-compete", "click menu-friends");
        Until("#friends-rounds-");
        Do("click ROUNDS");
        Until("#friends-watch-" + id);
        Do("click friends-watch-" + id);
        // His round plays back on the course scene, and the watch card says whose it is and where it stands.
        RunUntil(() => Playing() is CoursePlayer course && course.Layout != null && !GameInput.CurtainClosed);
        Assert.Equal("Bob", RoundWatch.Selected.PlayerName);
        Until("WATCHING BOB");
        Do("key space");
        Until("HOLE 1   ·   PAR 4   ·   STROKE 1");
    }

    [Fact]
    public async Task AMatchIsMadeOnACloudCourseAndAcceptedByAFriend()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        CloudApiClient bob = await Member("Bob");
        await Befriend(ann, bob);
        await SaveCourse(ann);

        Do("click account-back", "click menu-tile-compete", "click menu-matches");
        Until("#matches-new");
        Do("click matches-new");
        string courses = Until("PINE VALLEY TEST").Replace("\r", "");
        Assert.Contains("PINE VALLEY TEST\n  9 HOLES   ·   PAR 36   ·   YOURS\n", courses);
        string pick = Regex.Match(courses, "#(match-course-\\w+)").Groups[1].Value;
        Do("click " + pick, "click BOB", "click match-form-create");
        Until("The match is made, and your friend is invited.");
        Assert.True((await bob.AcceptMatchAsync((await bob.MyMatchesAsync()).Value.matches[0].id)).Ok);
        Do("click matches-refresh");
        Assert.Contains("Bob\nACCEPTED   ·   NOT PLAYED YET", Until("PLAYERS   ·   2 IN").Replace("\r", ""));
    }

    // Lets the game run until the condition holds (a course is planned on a worker while the frames go on), or a minute passes on the game's clock and the wall's.
    void RunUntil(Func<bool> done)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        for (double played = 0; !done() && (watch.Elapsed.TotalSeconds < 60 || played < 60); played += 0.1) _host.Run(TimeSpan.FromSeconds(0.1));
        Assert.True(done());
    }

    static CoursePlayer Playing() => UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();

    [Fact]
    public async Task AMatchRoundStopsAtTheLicenceGateAndBehindItStartsOnTheMatchCourse()
    {
        Start();
        CloudApiClient bob = await SignInBought("Bob");
        // Ann makes a match on her own (private) course and invites Bob, who accepts it.
        CloudApiClient ann = await Member("Ann");
        Assert.True((await ann.SaveCourseAsync(DesignedCourses.CreateCricketHollow())).Ok);
        var request = new CreateMatchRequest { courseId = (await ann.MyCoursesAsync()).Value.courses[0].id, invite = { bob.Session.Account.id } };
        string match = (await ann.CreateMatchAsync(request)).Value.match.id;
        Assert.True((await bob.AcceptMatchAsync(match)).Ok);

        // With no licence the course is fetched, and the round stops at the licence's door.
        Do("click account-back", "click menu-tile-compete", "click menu-matches");
        Until("#match-" + match);
        Do("click match-" + match);
        Until("#match-play");
        Do("click match-play");
        Until("#match-play", gone: true);
        _host.Run(TimeSpan.FromSeconds(2));
        Assert.Null(Playing());

        // Behind the gate (a test's own call), the same PLAY starts the match's round on its course.
        GameLicense.UnlockForTests = true;
        Do("click menu-matches");
        Until("#match-" + match);
        Do("click match-" + match, "click match-play");
        RunUntil(() => Playing() != null);
        Assert.StartsWith("Cricket Hollow", Playing().Course.name);
    }

    [Fact]
    public async Task TheTourWeekIsListedOnItsCourseAndItsRoundStopsAtTheLicenceGateAndBehindItStarts()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        string week = (await ann.CurrentTourWeekAsync()).Value.id;
        Do("click account-back", "click menu-tile-compete", "click menu-tour");
        Until("TOUR WEEK   ·   HERON BEND");
        Assert.Contains("[DOWNLOAD & PLAY] #tour-play", Until("#tour-play (disabled)", gone: true));
        // With no licence the course is fetched and the round entered on the cloud, and it stops at the licence's door.
        Do("click tour-play");
        Until("#tour-play", gone: true);
        Assert.Equal(new[] { 1 }, (await ann.TourWeekStateAsync(week)).Value.startedRounds);
        _host.Run(TimeSpan.FromSeconds(2));
        Assert.Null(Playing());

        // Behind the gate (a test's own call), Bob's PLAY starts his round on the week's course.
        Do("click menu-account", "click account-signout");
        Until("You are signed out.");
        Do("click account-back");
        await SignInBought("Bob");
        GameLicense.UnlockForTests = true;
        Do("click account-back", "click menu-tour");
        Until("#tour-play");
        Assert.Contains("[PLAY ROUND 1] #tour-play", Until("#tour-play (disabled)", gone: true));
        Do("click tour-play");
        RunUntil(() => Playing() != null);
        Assert.StartsWith("Heron Bend", Playing().Course.name);
    }

    [Fact]
    public async Task ALobbyIsMadeJoinedByAFriendAndHearsHimLive()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        CloudApiClient bob = await BoughtMember("Bob");

        Do("click account-back", "click menu-tile-compete", "click menu-online");
        Until("#lobby-make");
        Do("click lobby-make");
        string code = Regex.Match(Until("PLAYERS   ·   1 OF 4"), "LOBBY (\\w{4}-\\w{4})").Groups[1].Value;
        Assert.True((await bob.JoinLobbyAsync(code, Handedness.Right)).Ok);
        // Bob's game joins the lobby's live link and says he is ready: Ann's lobby shows him without a refresh.
        using var link = new LobbyLink(_server.BaseUrl, code.Replace("-", ""), bob.Session.AccessTokenAsync);
        for (int i = 0; i < 50 && link.State != LobbyLinkState.Connected; i++) Thread.Sleep(100);
        link.Send(new LobbyMessage { t = LobbyRules.Ready, ready = true });
        Assert.Contains("ANN   ·   HOST\nREADY\nBOB\nREADY", Until("PLAYERS   ·   2 OF 4").Replace("\r", ""));
    }

    [Fact]
    public async Task APlayersProfileChangedOnOneStartReachesTheNextThroughTheCloud()
    {
        Start();
        await SignInBought("Ann");
        var app = UnityEngine.Object.FindFirstObjectByType<LannoRexApp>();
        var settings = app.Settings.Clone();
        settings.players[0].handedness = Handedness.Left;
        app.ApplySettings(settings);
        Do("click account-sync");
        Until("Your stats are up to date on your account.");

        // The next start, on another computer: signing in brings the profile back.
        Start();
        Do("click menu-account", "click account-tab-signin", "type account-email ann@example.test", "type account-password " + Password, "click account-signin");
        Until("You are signed in as Ann.");
        Assert.Contains("RIGHT-HANDED · MIDDLE TEES", Do("click account-back"));
        Until("LEFT-HANDED · MIDDLE TEES");
    }

    [Fact]
    public void AnAccountMovedOnAPlanThatNoLongerSyncsLeavesTheFirstPlayersStatsWhereTheyAre()
    {
        Start();
        var app = UnityEngine.Object.FindFirstObjectByType<LannoRexApp>();
        var settings = app.Settings.Clone();
        settings.players.Add(new PlayerProfile { name = "Bob" });
        app.ApplySettings(settings);
        // With two players the account is picked on the players screen: the first player signs in there.
        Do("click menu-account", "click SIGN IN", "click account-tab-create", "type account-email ann@example.test",
            "type account-password " + Password, "click account-signin");
        Until("account-code-confirm");
        Do("type account-code " + CodeFor("ann@example.test"), "click account-code-confirm");
        Until("Player 1 is signed in as Player 1.");
        // Her stats were synced while her plan allowed it: her state names the account and a round came down from it.
        PlayerProfile ann = app.Settings.players[0];
        LocalPlayersStore.Book.Find(ann.localId).rounds.Add(new LocalRoundRecord { id = "down" });
        File.WriteAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "cloud-sync.json"),
            "{\"" + ann.localId + "\":{\"accountId\":\"" + ann.accountId + "\",\"tracksOrigin\":true,\"received\":[\"round:down\"]}}");

        Do("click account-move", "click PLAYER 2 · BOB");
        Assert.DoesNotContain("taken off", Until("Your account now belongs to Bob."));
        Assert.Contains(LocalPlayersStore.Book.Find(ann.localId).rounds, r => r.id == "down");
    }

    [Fact]
    public async Task ACloudCourseIsListedDownloadedPublishedAndDeleted()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        await SaveCourse(ann);
        // Courses sit behind the licence gate: only a test's own call opens it.
        GameLicense.UnlockForTests = true;
        Do("click account-back", "click menu-course");
        Until("#course-library-online");
        Do("click course-library-online", "click online-tab-yours");
        Until("VERSION 1   ·   PRIVATE");
        ClickRow("PINE VALLEY TEST");
        Do("click online-go");
        Until("You downloaded Pine Valley Test from your cloud.");
        Do("click course-cloud-publish", "click course-cloud-publish");
        Until("The course is published. Anyone signed in to this server can find it");
        Assert.Equal("Pine Valley Test", (await (await Member("Bob")).BrowseCoursesAsync()).Value.courses[0].name);
        Do("click course-cloud-delete", "click course-cloud-delete");
        Until("The course is deleted from Ann's cloud. This machine's copy stays.");
        Assert.Empty((await ann.MyCoursesAsync()).Value.courses);
    }

    [Fact]
    public async Task TheNewMatchFormSaysWhenTheCloudsCoursesCannotBeReached()
    {
        Start();
        await SignInBought("Ann");
        Do("click account-back", "click menu-tile-compete", "click menu-matches");
        Until("#matches-new");
        // The cloud goes away before the form asks for its courses.
        _server.Dispose();
        Do("click matches-new");
        Until("The game can't reach the cloud. Try REFRESH in a moment.");
        Assert.DoesNotContain("There are no cloud courses to play yet.", _host.Screen());
    }

    [Fact]
    public async Task AnAcceptedMatchReadsAcceptedInItsDetail()
    {
        Start();
        CloudApiClient ann = await SignInBought("Ann");
        CloudApiClient bob = await Member("Bob");
        await SaveCourse(bob);
        var request = new CreateMatchRequest { courseId = (await bob.MyCoursesAsync()).Value.courses[0].id, invite = { ann.Session.Account.id } };
        Assert.True((await bob.CreateMatchAsync(request)).Ok);
        Do("click account-back", "click menu-tile-compete", "click menu-matches");
        Until("#match-accept");
        Do("click match-accept");
        Until("You're in.");
        Do("click matches-refresh");
        Until("#match-accept", gone: true);
        // The detail is fetched again after the list, so the game runs on until it reads the answer.
        Until("Ann\nACCEPTED");
    }

    [Fact]
    public async Task ALobbysRoundStartsForAPlayerWhoJoinedByCodeOnTheHostsOwnCourse()
    {
        Start();
        await SignInBought("Bob");
        // Ann's lobby, made on her computer on a course she keeps private in her cloud.
        CloudApiClient ann = await BoughtMember("Ann");
        string course = (await ann.SaveCourseAsync(DesignedCourses.CreateCricketHollow())).Value.Summary.id;
        string code = (await ann.CreateLobbyAsync(new CreateLobbyRequest { courseId = course })).Value.code;
        using var link = new LobbyLink(_server.BaseUrl, code, ann.Session.AccessTokenAsync);

        Do("click account-back", "click menu-tile-compete", "click menu-online");
        Until("#lobby-code");
        Do("type lobby-code " + code, "click lobby-join");
        Until("#lobby-ready");
        Do("click lobby-ready");
        Until("Waiting for the host to start the round.");
        // Behind the licence gate (a test's own call), Ann's START ROUND tees Bob off on her course.
        GameLicense.UnlockForTests = true;
        link.Send(new LobbyMessage { t = LobbyRules.Start });
        RunUntil(() => Playing() != null);
        Assert.StartsWith("Cricket Hollow", Playing().Course.name);
    }
}
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using CloudService;
using LannoRex.Cloud;
using LannoRex.Connectors;
using LannoRex.Connectors.CourseImport;
using LannoRex.Connectors.Weather;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.GameHost;
using Newtonsoft.Json.Linq;
using Xunit;

// The menu's own screens, each played from the game's start (the host program, in a process of its own, so each start is a
// fresh one) on its own data folder: typed commands in, the printed screen and the files the game writes out.
public class MenuTests
{
    /// <summary>
    /// Each call makes a new uniquely named temp folder, so runs share settings only when a test
    /// passes the same folder again.
    /// </summary>
    static string NewDataFolder() => Directory.CreateTempSubdirectory("lannorex-menu-").FullName;

    /// <summary>Starts the game on a data folder, types the commands, quits; returns the screen printed after each command.</summary>
    static string[] Play(string data, params string[] commands)
    {
        // DOTNET_HOST_PATH, when set, names the dotnet executable that runs the tests; without it
        // "dotnet" is looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            // The player's own folders (Pictures) are the data folder's too, and so is the folder it runs in.
            WorkingDirectory = data, Environment = { ["HOME"] = data, ["XDG_CONFIG_HOME"] = null },
        };
        // The host DLL is taken from the test output folder, and --data points the game at this
        // test's folder.
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--data", data }) start.ArgumentList.Add(argument);
        using Process game = Process.Start(start);
        // Standard error is read in the background from the start, so the game can't stall on a
        // full error pipe while commands are being written; the text only appears in a failed
        // screen check's message.
        var log = game.StandardError.ReadToEndAsync();
        foreach (string command in commands) game.StandardInput.WriteLine(command);
        // The appended quit makes the game exit after the last command, and closing standard input
        // ends its input.
        game.StandardInput.WriteLine("quit");
        game.StandardInput.Close();
        // After two minutes without the output ending, the game and any processes it started are
        // killed.
        var read = game.StandardOutput.ReadToEndAsync();
        if (!read.Wait(TimeSpan.FromMinutes(2))) game.Kill(true);
        // Passes only if the process exits within another minute and all of its output was read.
        Assert.True(game.WaitForExit(60000) && read.IsCompleted, "The game did not quit.");
        // Carriage returns are dropped so the "\n" patterns in the checks match on every platform.
        string output = read.Result.Replace("\r", "");
        // The host echoes each command on a line starting "> ", so splitting on those lines gives
        // the start-up output (skipped) and then one chunk per command; Take drops whatever
        // follows the last command, such as the screen after quit. For commands "key space" and
        // "click menu-range" this leaves two screens.
        string[] screens = Regex.Split(output, "^> .*\n", RegexOptions.Multiline).Skip(1).Take(commands.Length).ToArray();
        // Every screen has to open with a "== " heading; if not, the message shows the command,
        // its screen and the game's error log.
        for (int i = 0; i < commands.Length; i++)
            Assert.True(screens[i].StartsWith("== "), "\"" + commands[i] + "\": " + screens[i] + "\n" + log.Result);
        return screens;
    }

    /// <summary>
    /// Reads the saved settings as raw JSON, so the tests check the keys the game actually wrote.
    /// </summary>
    static JObject Settings(string data) => JObject.Parse(File.ReadAllText(Path.Combine(data, "settings.json")));

    /// <summary>
    /// Opens manual entry, types a ball speed of 60, hits and lets the game run on so the shot's
    /// numbers are on screen; Skip(1) leaves out the key that opens the panel when it is already
    /// open.
    /// </summary>
    static readonly string[] ManualShot = { "key m", "type speed-field 60", "click manual-hit", "wait 15" };

    /// <summary>
    /// Takes the number on the line after a title line, e.g. "\nTOTAL\n212.4 YD" gives 212.4; the
    /// invariant culture parses the dot whatever the machine's locale, and with no match the empty
    /// group makes double.Parse throw.
    /// </summary>
    static double Number(string screen, string title) =>
        double.Parse(Regex.Match(screen, "\n" + title + "\n([0-9.]+) ").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void ASettingChangedIsSavedReadBackAtTheNextStartAndUnitsSwitchTheShotNumbers()
    {
        string data = NewDataFolder();
        // screens[i] is the screen after the i-th command, so screens[1] is settings as first
        // opened and screens[4] the launch monitor category.
        string[] screens = Play(data, "key space", "click menu-settings", "click settings-category-play", "click settings-more-play",
            "click settings-category-launch-monitor", "click settings-category-play", "click units-meters", "click settings-save");
        // Settings open on the screen and sound category.
        Assert.Contains("[SCREEN AND SOUND] #settings-category-display-and-sound .type-button--selected", screens[1]);
        Assert.Contains("[YARDS] #units-yards .type-button--selected", screens[2]);
        Assert.Contains("[SHOW 6 MORE SETTINGS] #settings-more-play", screens[2]);
        Assert.DoesNotContain("[SHOW 6 MORE SETTINGS]", screens[3]);
        Assert.Contains("YOUR LAUNCH MONITOR", screens[4]);
        // The units choice is in settings.json after settings-save, as "Meters".
        Assert.Equal("Meters", (string)Settings(data)["units"]);

        // A second start on the same folder: meters can only be selected here if the game read
        // them back from the file.
        screens = Play(data, new[] { "key space", "click menu-settings", "click settings-category-play", "click settings-save", "click menu-range" }.Concat(ManualShot).ToArray());
        Assert.Contains("[METERS] #units-meters .type-button--selected", screens[2]);
        // The typed 60 is shown as 60.0 KM/H, so the manual speed is taken in the units on show.
        Assert.Contains("BALL SPEED\n60.0 KM/H", screens[^1]);
        Assert.Matches(@"\nCARRY\n[1-9][0-9]*\.[0-9] M\n", screens[^1]);
    }

    [Fact]
    public void APlayerIsAddedRenamedMadeLeftHandedRemovedAndSwitchedAndAnEmptyNameIsTheSeatsOwn()
    {
        string data = NewDataFolder();
        // Choosing two seats adds "Player 2"; the name typed goes to the first seat, which
        // screens[4] shows as the MORE FOR ADA toggle with index 0.
        string[] screens = Play(data, "key space", "click menu-players", "click players-2", "type player-name Ada", "click LEFT", "click players-save");
        Assert.Contains("<Player 2>", screens[2]);
        Assert.Contains("[MORE FOR ADA] #player-more-toggle-0", screens[4]);
        JToken players = Settings(data)["players"];
        Assert.Equal(new[] { "Ada", "Player 2" }, players.Select(p => (string)p["name"]));
        Assert.Equal(new[] { "Left", "Right" }, players.Select(p => (string)p["handedness"]));

        // "type player-name" with no text empties the first seat's name, and players-1 cuts the
        // seats back to one before saving.
        screens = Play(data, "key space", "click menu-players", "type player-name", "click players-1", "click players-save", "click menu-players");
        Assert.Contains("<Ada>", screens[1]);
        Assert.Contains("[1] #players-1 .type-button--selected", screens[^1]);
        Assert.DoesNotContain("<Player 2>", screens[^1]);
        // An emptied name is not kept: the seat's own name stands in its place.
        Assert.Contains("<Player 1>", screens[^1]);
        // The emptied name is saved as the seat's own name too, and only one player is left in
        // settings.json.
        Assert.Equal("Player 1", (string)Assert.Single(Settings(data)["players"])["name"]);

        // A player kept on this computer switched into the seat, by the dropdown's choice (the name and the start of the local id).
        string id = (string)JObject.Parse(File.ReadAllText(Path.Combine(data, "local-players.json")))["players"]
            .Single(p => (string)p["profile"]["name"] == "Player 2")["profile"]["localId"];
        // local-players.json still holds Player 2's profile; the dropdown entry is picked by its
        // text, the name and the first six characters of that profile's local id.
        screens = Play(data, "key space", "click menu-players", "click player-more-toggle-0", "type unity-dropdown-field Player 2 · " + id.Substring(0, 6), "click players-save");
        Assert.Contains("<Player 2>", screens[3]);
        Assert.Contains("Player 2 is playing now. Their local stats stay with them.", screens[3]);
        // The seat now carries that profile's full local id.
        Assert.Equal(id, (string)Assert.Single(Settings(data)["players"])["localId"]);
    }

    [Fact]
    public void ColderAirChosenInConditionsIsFeltByTheNextShot()
    {
        string data = NewDataFolder();
        // Indexes: screens[5] is after the first shot's wait, screens[7] the conditions screen as
        // opened, and the last one the second shot.
        string[] screens = Play(data, new[] { "key space", "click menu-range" }.Concat(ManualShot)
            .Concat(new[] { "click menu-open", "click menu-conditions", "type setting-temperature 20", "wait 1", "click conditions-save", "click menu-resume" })
            .Concat(ManualShot.Skip(1)).ToArray());
        // The temperature field opens at 77 before 20 is typed.
        Assert.Contains("<77> #setting-temperature", screens[7]);
        string first = screens[5], second = screens[^1];
        Assert.Contains("#2   ·   MANUAL", second);
        Assert.Contains("BALL SPEED\n60.0 MPH", second);
        // Strictly shorter: the second shot, typed at the same 60 MPH after the colder air was
        // saved, must roll out less than the first.
        Assert.True(Number(second, "TOTAL") < Number(first, "TOTAL"), first + "\n----\n" + second);
        // 20 typed is saved in Celsius: (20 − 32) × 5 / 9 = −6.67.
        Assert.Equal(-6.67, (double)Settings(data)["temperatureCelsius"], 2);
    }

    [Fact]
    public void AKeyReboundIsKeptAndWorksAndAKeyTakenSwapsWithItsAction()
    {
        string data = NewDataFolder();
        // The first CHANGE button is LONGER CLUB's; each CHANGE is followed by the key pressed for
        // it.
        string[] screens = Play(data, "key space", "click menu-settings", "click settings-category-controls", "click settings-controls",
            "click CHANGE", "key z", "click CHANGE", "key e", "click CHANGE", "key z");
        Assert.Contains("LONGER CLUB\nQ\n", screens[3]);
        Assert.Contains("Press the new key. Esc cancels.", screens[4]);
        Assert.Contains("LONGER CLUB\nZ\n", screens[5]);
        // E was SHORTER CLUB's key, so giving it to LONGER CLUB moves SHORTER CLUB onto LONGER
        // CLUB's old Z.
        Assert.Contains("LONGER CLUB\nE\nLB\n[CHANGE]\nSwapped with SHORTER CLUB, which is on Z now.\nSHORTER CLUB\nZ\n", screens[7]);
        // Taking Z back swaps again, leaving SHORTER CLUB on E.
        Assert.Contains("LONGER CLUB\nZ\nLB\n[CHANGE]\nSwapped with SHORTER CLUB, which is on E now.\nSHORTER CLUB\nE\n", screens[9]);

        // The next start plays with the new key: Z takes a longer club, Q no longer does.
        screens = Play(data, "key space", "click menu-range", "key 3", "key q", "key z");
        Assert.Matches(@"#club-previous\nCLUB\n[A-Z]+\nPITCHING WEDGE\n", screens[3]);
        Assert.Matches(@"#club-previous\nCLUB\n[A-Z]+\n9 IRON\n", screens[4]);
    }

    [Fact]
    public void HelpShowsItsTopicsAndTheRangesFirstTipIsToldOnce()
    {
        string data = NewDataFolder();
        // screens[2] is the range after wait 4, screens[4] the help topics and screens[5] the menu
        // after help-back.
        string[] screens = Play(data, "key space", "click menu-range", "wait 4", "click menu-open", "click menu-help", "click help-back");
        Assert.Contains("WELCOME TO THE RANGE", screens[2]);
        foreach (string topic in new[] { "HOW TO PLAY", "YOUR LAUNCH MONITOR", "PLAYING A HOLE", "LOOKING AROUND", "YOUR NUMBERS", "Photo mode. Space saves a picture." })
            Assert.Contains(topic, screens[4]);
        Assert.DoesNotContain("HOW TO PLAY", screens[5]);
        Assert.Contains("[HELP] #menu-help", screens[5]);

        // A second start on the same folder: the tip was told once and that is remembered in the
        // data folder.
        screens = Play(data, "key space", "click menu-range", "wait 4");
        Assert.DoesNotContain("WELCOME TO THE RANGE", screens[2]);
    }

    [Fact]
    public void StatisticsShowTheSessionsTypedShotsByClub()
    {
        // The first shot is with the club the range starts on; key e changes the club to the 3
        // wood before a shot typed at 50. screens[5] and screens[11] are the two shots' screens,
        // and the last one is the statistics screen.
        string[] screens = Play(NewDataFolder(), new[] { "key space", "click menu-range" }.Concat(ManualShot)
            .Concat(new[] { "key escape", "key e", "key m", "type speed-field 50", "click manual-hit", "wait 15", "key escape", "key t" }).ToArray());
        string stats = screens[^1];
        Assert.Contains("STATISTICS", stats);
        Assert.Contains("2 SHOTS   ·   2 CLUBS", stats);
        // Each club's row is its short name, its shot count and the carry that shot showed.
        Assert.Contains("\nDR\n1\n" + Regex.Match(screens[5], "\nCARRY\n([0-9.]+) YD").Groups[1].Value + "\n", stats);
        Assert.Contains("\n3W\n1\n" + Regex.Match(screens[11], "\nCARRY\n([0-9.]+) YD").Groups[1].Value + "\n", stats);
    }

    [Fact]
    public void PhotoModeHidesTheScreenAndSavesABlankPictureUnderPictures()
    {
        string data = NewDataFolder();
        // HOME is the data folder in Play, so the Pictures folder made here is the one the game
        // saves into.
        Directory.CreateDirectory(Path.Combine(data, "Pictures"));
        string[] screens = Play(data, "key space", "click menu-range", "key f", "key space", "key f");
        // In photo mode the printed screen is just its heading.
        Assert.Equal("== HUD ==\n", screens[2]);
        Assert.Contains("[MENU] #menu-open", screens[4]);
        string picture = Assert.Single(Directory.GetFiles(Path.Combine(data, "Pictures", "Home Nine"), "Home Nine *.png"));
        // The first four bytes are the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(picture).Take(4));
    }

    [Fact]
    public void ScreenAlignmentIsSavedAndReadBack()
    {
        string data = NewDataFolder();
        // Distance and position are typed in the units the screen shows; the checks below show how
        // they are stored.
        Play(data, "key space", "click menu-settings", "click screen-alignment-configure", "click screen-alignment-enabled",
            "type screen-alignment-distance 8", "type screen-alignment-x 45", "click screen-alignment-save", "click screen-alignment-back");
        JObject settings = Settings(data);
        Assert.True((bool)settings["screenAlignmentEnabled"]);
        // 8 typed is saved as metres: 8 × 0.3048 = 2.4384.
        Assert.Equal(2.4384, (double)settings["screenBallDistanceMeters"], 4);
        // 45 typed is saved as a fraction: 45 / 100 = 0.45.
        Assert.Equal(0.45, (double)settings["screenHittingX"], 4);

        string[] screens = Play(data, "key space", "click menu-settings", "click screen-alignment-configure");
        Assert.Contains("[x] USE ALIGNED LAUNCH VIEW #screen-alignment-enabled", screens[2]);
        Assert.Contains("<8> #screen-alignment-distance", screens[2]);
        Assert.Contains("<45> #screen-alignment-x", screens[2]);
    }

    [Fact]
    public void TheSwingCameraRowsSayWhenNoWebcamIsConnected()
    {
        // screens[2] is the swing camera category, screens[3] the same after its more toggle.
        string[] screens = Play(NewDataFolder(), "key space", "click menu-settings", "click settings-category-swing-camera", "click settings-more-swing-camera");
        Assert.Contains("<OFF> #swing-camera-face-on", screens[2]);
        Assert.Contains("[SHOW CAMERAS] #swing-preview (disabled)", screens[2]);
        Assert.Contains("No webcam is connected to this computer. Plug one in, and it shows up here.", screens[3]);
    }

    /// <summary>The online service's stand-in on a free loopback port, and a data folder whose settings point the game at it.</summary>
    static (CloudServer server, StringWriter console, string data) Online()
    {
        var console = new StringWriter();
        // Port 0 lets the system pick a free port, which BaseUrl then carries; what the server
        // prints goes into the StringWriter for the tests to read.
        var server = new CloudServer(0, console);
        server.Start();
        string data = NewDataFolder();
        // The settings file holds only the cloud address; the game fills in the rest.
        File.WriteAllText(Path.Combine(data, "settings.json"), new JObject { ["cloudApiUrl"] = server.BaseUrl }.ToString());
        return (server, console, data);
    }

    [Fact]
    public void AProblemReportIsWrittenUnderReportsAndSentToTheOnlineService()
    {
        var (server, console, data) = Online();
        using (server)
        {
            // The first send comes with nothing typed; the description after it carries an
            // authorization value, and wait 2 gives the send time.
            string[] screens = Play(data, "key space", "click menu-help", "click help-report", "click problem-report-send",
                "type problem-report-description The ball never lands, authorization: Basic dXNlcjpwYXNz", "click problem-report-send", "wait 2");
            Assert.Contains("Nothing typed yet.", screens[2]);
            Assert.Contains("Say what you were doing first, in a few words.", screens[3]);
            string reference = Regex.Match(screens[6], "Thanks. Your report is in. Its number is ([^ ]+)\\.").Groups[1].Value;
            Assert.NotEmpty(reference);
            string said;
            // The server writes to the console from its own threads, so it is read under the same
            // lock object.
            lock (console) said = console.ToString();
            // The server logs the report's number with the game's version 1.0 and the description.
            Assert.Matches("Problem report " + Regex.Escape(reference) + " \\(1\\.0, [^\\n]*\\): The ball never lands", said);
            string copy = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, "Reports"), "report-*.txt")));
            Assert.Contains("The ball never lands", copy);
            // The authorization value typed into the description must not appear in what the
            // server printed, though the words before it do.
            Assert.DoesNotContain("dXNlcjpwYXNz", said);
        }
    }

    [Fact]
    public void ANewerVersionOnTheSiteIsOfferedAndAnInstallerTheKeysDidNotSignIsRefused()
    {
        var (server, _, data) = Online();
        using (server)
        {
            // The first download is for the platform running the test, so the game started below
            // is offered it.
            string platform = OperatingSystem.IsWindows() ? SiteDownload.Windows : OperatingSystem.IsMacOS() ? SiteDownload.Mac : SiteDownload.Linux;
            server.Site.downloads.Add(new SiteDownload { platform = platform, version = "1.2", url = server.BaseUrl + "/downloads/home-nine-1.2" });
            // A separate Windows entry with a SHA-256 value and signature that GameUpdate.Refusal
            // checks against the release key.
            var installer = new SiteDownload
            {
                platform = SiteDownload.Windows, version = "1.2", url = "https://downloads.example/home-nine-1.2.exe",
                sha256 = new string('a', 64), signature = Convert.ToBase64String(new byte[64]),
            };
            server.Site.downloads.Add(installer);

            // A single wait is enough for the game to ask the site and show the offer.
            string[] screens = Play(data, "wait 3");
            Assert.Contains("UPDATE AVAILABLE", screens[0]);
            Assert.Contains("Home Nine 1.2 is out.", screens[0]);
            Assert.Equal("The update isn't signed with the release key, so it isn't installed by itself; it can be downloaded from the website.",
                GameUpdate.Refusal(SiteDownload.For(server.Site, SiteDownload.Windows), "1.0"));
        }
    }

    /// <summary>The screens that need the game in this process: a course behind the licence's test hook, or what only the game holds.</summary>
    [Collection("Game host")]
    public class InThisProcess
    {
        static Host Started(LannoRexSettings settings, out string data)
        {
            data = NewDataFolder();
            // Switched off before the settings are saved, so every in-process start has it off.
            settings.openConnectEnabled = false;
            SettingsStore.Save(Path.Combine(data, "settings.json"), settings);
            var host = new Host();
            host.Start(data);
            return host;
        }

        static void RunUntil(Host host, Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // Steps the game 0.1 of play at a time, sleeping 20 ms between steps, and stops early
            // once done; otherwise it gives up only when a minute of wall time has passed and 60
            // of play time, so on a fast machine 600 steps take about 12 s and it keeps going to
            // the minute.
            for (double played = 0; !done() && (watch.Elapsed < TimeSpan.FromMinutes(1) || played < 60); played += 0.1) { Thread.Sleep(20); host.Run(TimeSpan.FromSeconds(0.1)); }
            Assert.True(done(), host.Screen());
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at build time, so the map data is read
        /// from the Import folder beside it.
        /// </summary>
        static string ImportedMaps([CallerFilePath] string here = null) => Path.Combine(Path.GetDirectoryName(here), "Import");

        [Fact]
        public void LiveWeatherIsAskedForARealCourseAndTheConditionsSayWhyNoneCame()
        {
            CourseSpec course;
            using (var server = new CloudServer(0, TextWriter.Null))
            using (var http = new HttpWebClient("test"))
            {
                server.ServeMaps(ImportedMaps());
                server.Start();
                var import = CourseImportService.ThroughServer(http, server.BaseUrl);
                course = import.ImportAsync(import.SearchAsync("kinloch", CancellationToken.None).Result.Single(), null, CancellationToken.None).Result.Courses[0];
            }
            // The course imported from the map stand-in's data (ImportTests' Import/) lies in Scotland: the weather service is
            // asked as the code asks it, and its own answer, that it covers courses in the United States only, is what is shown.
            Host host = Started(new LannoRexSettings { weather = WeatherSource.Live }, out _);
            // The test hook is set after the start, before a course is played.
            GameLicense.UnlockForTests = true;
            try
            {
                // Starts a round on the imported course straight from code with the middle tees,
                // skipping the menus.
                RoundStarter.Start(course, TeeSet.Middle, null, "Course");
                // Waits until the conditions controller holds a non-empty live weather problem.
                RunUntil(host, () => UnityEngine.Object.FindFirstObjectByType<ConditionsController>() is ConditionsController c && c.LiveProblem.Length > 0);
                Assert.Null(host.Do("click menu-open"));
                Assert.Null(host.Do("click menu-conditions"));
                Assert.Contains(" " + WeatherService.NotCovered + " Until live weather arrives, the weather chosen here is played.", host.Screen());
            }
            // The course would stay chosen for the next start in this process (the game's own start forgets it with its process).
            finally { CoursePlayer.Selected = null; }
        }

        [Fact]
        public void ThePhoneRemoteRowShowsItsPairingAndAPhonesPairAndPressReachTheGame()
        {
            // Binding port 0 gets a free port from the system; the listener is stopped so the game
            // can bind that port itself.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Host host = Started(new LannoRexSettings { phoneRemotePort = port }, out string data);
            foreach (string line in new[] { "key space", "click menu-range", "click menu-open", "click menu-settings", "click settings-category-controls",
                         "click settings-controls", "click remote-on" })
                Assert.Null(host.Do(line));
            // The address a phone opens is this computer's on its home network; with none, the row says so.
            string code = PhoneRemoteLink.Server.Service.Pairing.Code, lan = LanAddress.OfThisPc();
            // With no home network address the row shows the no-network text instead of the page
            // address and code.
            Assert.Contains(lan == null ? PhoneRemoteText.NoNetwork
                : LanAddress.PageAddress(lan, port) + "\n" + PhoneRemoteText.Code(code) + "\n", host.Screen());
            // The phone remote setting is saved as soon as it is switched on, before settings-save
            // is clicked.
            Assert.True((bool)Settings(data)["phoneRemote"]);

            // The phone, over loopback: pairs with the code, then presses a shorter club.
            using var phone = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port) };
            // Every request carries the X-Home-Nine header, and the token once the phone has one;
            // a failing status fails the test with the answer's body.
            string Send(string path, string body, string token = null)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body) };
                request.Headers.Add("X-Home-Nine", "remote");
                if (token != null) request.Headers.Add("X-Remote-Token", token);
                HttpResponseMessage answer = phone.Send(request);
                string text = answer.Content.ReadAsStringAsync().Result;
                Assert.True(answer.IsSuccessStatusCode, text);
                return text;
            }
            // Pairing posts the code shown on screen and gets back the token used for presses.
            string token = (string)JObject.Parse(Send("/api/pair", code))["token"];
            foreach (string line in new[] { "click controls-back", "click settings-save", "click menu-resume" })
                Assert.Null(host.Do(line));
            // Before any press the club is the driver and the club row shows REMOTE.
            Assert.Matches("#club-previous\nCLUB\nREMOTE\n[A-Z]+\nDRIVER\n", host.Screen());
            Send("/api/press", "club-down", token);
            // Half a second of play lets the game act on the press.
            host.Run(TimeSpan.FromSeconds(0.5));
            string screen = host.Screen();
            Assert.Contains("PHONE REMOTE PAIRED\nITS BUTTONS WORK THE GAME NOW.", screen);
            Assert.Matches("#club-previous\nCLUB\nREMOTE\n[A-Z]+\n3 WOOD\n", screen);
            // PhoneRemoteLink is reached statically, so it is shut down here rather than left
            // running after this Host.
            PhoneRemoteLink.Shutdown();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CloudService;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.GameHost;
using Xunit;

// Course import and the course designer, from the host's course menu, with the online service's
// stand-in serving the map from the data in Import/.
[Collection("Game host")]
public class ImportTests
{
    static string Maps([CallerFilePath] string here = null) => Path.Combine(Path.GetDirectoryName(here), "Import");

    // A fresh data folder whose cloud address is the stand-in; the game started, its full game
    // unlocked by the licence's test hook as a test may, and the course menu opened from PLAY.
    static Host Started(CloudServer server, out string data) => Started(server, data = NewData());

    static string NewData() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lannorex-import-" + Guid.NewGuid().ToString("N"))).FullName;

    static Host Started(CloudServer server, string data, bool courseMenu = true)
    {
        SettingsStore.Save(Path.Combine(data, "settings.json"), new LannoRexSettings { cloudApiUrl = server.BaseUrl });
        var host = new Host();
        host.Start(data);
        GameLicense.UnlockForTests = true;
        if (!courseMenu) return host;
        Assert.Null(host.Do("key escape"));
        Assert.Null(host.Do("click menu-course"));
        return host;
    }

    // The import runs on the game's own threads: the game goes on until the screen shows the text.
    static string Until(Host host, string text)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        for (double played = 0; (waited.Elapsed < TimeSpan.FromMinutes(1) || played < 60) && !host.Screen().Contains(text); played += 0.05)
        {
            Thread.Sleep(50);
            host.Run(TimeSpan.FromSeconds(0.05));
        }
        string screen = host.Screen();
        Assert.True(screen.Contains(text), "The screen never showed \"" + text + "\":\n" + screen);
        return screen;
    }

    // Kinloch Links as the import service brings it in through the stand-in, outside the game.
    static CourseSpec Imported(CloudServer server)
    {
        using var http = new HttpWebClient("test");
        var service = CourseImportService.ThroughServer(http, server.BaseUrl);
        return service.ImportAsync(service.SearchAsync("kinloch", CancellationToken.None).Result.Single(), null, CancellationToken.None).Result.Courses[0];
    }

    // The tree editor opened on the course on show, once it has drawn the hole.
    static CourseMenu TreeEditor(Host host)
    {
        var menu = UnityEngine.Object.FindFirstObjectByType<CourseMenu>();
        Assert.Null(host.Do("click course-trees-edit"));
        var waited = System.Diagnostics.Stopwatch.StartNew();
        for (double played = 0; !menu.IsTreeEditorReady && (waited.Elapsed < TimeSpan.FromSeconds(30) || played < 30); played += 0.1) { Thread.Sleep(20); host.Run(TimeSpan.FromSeconds(0.1)); }
        return menu;
    }

    static CloudServer MapServer(bool maps = true)
    {
        var server = new CloudServer(0, TextWriter.Null);
        if (maps) server.ServeMaps(Maps());
        server.Start();
        return server;
    }

    [Fact]
    public void ACourseSearchedByNameIsImportedSavedAndListed()
    {
        using CloudServer server = MapServer();
        Host host = Started(server, out string data);
        host.Do("click course-import");
        host.Do("type import-query kinloch");
        host.Do("click import-search");
        Until(host, "Kinloch Links was found. Press IMPORT to bring it in.");
        host.Do("click import-go");
        // Two holes are fewer than a course has: the import asks before it goes on.
        Until(host, "Only 2 holes are on the map.");
        host.Do("click IMPORT ANYWAY");
        Until(host, "Kinloch Links is imported.");

        string file = Assert.Single(Directory.GetFiles(Path.Combine(data, "Courses"), "*.course.json"));
        CourseSpec course = CourseStore.FromJson(File.ReadAllText(file));
        Assert.Equal("Kinloch Links", course.name);
        Assert.Equal(new[] { 4, 3 }, course.holes.Select(hole => hole.par));
        Assert.Equal("way/100", course.survey.sourceId);
        Assert.Contains(course.survey.areas, area => area.kind == SurveyAreaKind.Bunker);
        Assert.Contains(course.survey.areas, area => area.kind == SurveyAreaKind.Water);
        // The ground is the stand-in's height grid, read from the terrarium tiles it drew.
        Assert.InRange(course.survey.terrain.baseHeight, 100, 150);

        host.Do("click import-close");
        Assert.Contains("KINLOCH LINKS", host.Screen());

        // Its mapped trees felled in the tree editor and put back, then felled again and saved.
        CourseMenu menu = TreeEditor(host);
        menu.TreeEditorCounts(out int trees, out _);
        Assert.Equal(5, trees);
        Assert.Equal(5, menu.EditTreesAt(0, 0, 5000, false));
        Assert.Equal(5, menu.EditTreesAt(0, 0, 5000, true));
        Assert.Equal(5, menu.EditTreesAt(0, 0, 5000, false));
        Assert.Null(host.Do("click course-trees-done"));
        Assert.Null(host.Do("click course-save"));
        Assert.Equal(5, SurveyPoints.Count(CourseStore.FromJson(File.ReadAllText(file)).survey.treesRemoved));

        // The import report on the saved course.
        Assert.Null(host.Do("click course-report"));
        string report = Until(host, "COURSE REPORT\nKINLOCH LINKS\n2 HOLES");
        // The elevation survey and the tree cover rasters the stand-in drew from its grids were read in.
        Assert.Contains("2 HOLES   ·   LIDAR ON ALL 2   ·   BUILDINGS & ROADS   ·   TREE COVER", report);
        Assert.DoesNotContain("could not be", report);
        course = CourseStore.FromJson(File.ReadAllText(file));
        Assert.Equal(NlcdCanopy.AnnualSourceName, course.survey.canopySource);
        // canopy.json gives about 40% where the course lies.
        Assert.InRange(course.survey.canopy.mean, 35, 45);
        Assert.Equal(UsgsElevation.SourceName, course.survey.detailSource);

        // The next start reads the felled trees back into the tree editor.
        host = Started(server, data);
        Assert.Null(host.Do("click library-card"));
        Assert.Null(host.Do("click course-library-edit"));
        TreeEditor(host).TreeEditorCounts(out trees, out int felled);
        Assert.Equal((5, 5), (trees, felled));
    }

    [Fact]
    public void ASearchWithNoMatchAndAServerWithoutMapsAreReported()
    {
        using CloudServer server = MapServer();
        Host host = Started(server, out _);
        host.Do("click course-import");
        host.Do("type import-query nowhere");
        host.Do("click import-search");
        Until(host, "No golf course was found by that name.");

        using CloudServer off = MapServer(maps: false);
        host = Started(off, out _);
        host.Do("click course-import");
        host.Do("type import-query kinloch");
        host.Do("click import-search");
        Until(host, "Course import is switched off on this server.");
    }

    [Fact]
    public void ADesignedHoleChangedIsSavedAndReadBack()
    {
        using CloudServer server = MapServer();
        Host host = Started(server, out string data);
        // A new course's first hole: its par, its length and more trees (the designer has no control for a hole's tee or pin).
        foreach (string line in new[] { "click course-library-new", "type course-name Test Design",
                     "click hole-par-5", "type hole-length 500", "type hole-trees 0.95", "click course-save" })
            Assert.Null(host.Do(line));
        Assert.Contains("The course is saved to", host.Screen());

        CourseSpec saved = CourseStore.FromJson(File.ReadAllText(Path.Combine(data, "Courses", "Test-Design.course.json")));
        Assert.Equal(5, saved.holes[0].par);
        Assert.Equal(500, saved.holes[0].lengthMeters, 0);
        Assert.Equal(0.95, saved.holes[0].treeDensity, 2);

        // The next start reads it back into the course picker, with its new par.
        host = Started(server, data);
        Assert.Contains("TEST DESIGN\n  9 HOLES · PAR " + saved.holes.Sum(hole => hole.par) + " ·", host.Screen());
        // Opened again in the designer, its first hole shows what was set.
        foreach (string line in new[] { "click library-card", "click course-library-edit" })
            Assert.Null(host.Do(line));
        string shown = host.Screen();
        Assert.Contains("[5] #hole-par-5 .type-button--selected", shown);
        Assert.Contains("<500> #hole-length", shown);
        Assert.Contains("TREES: <0.95> #hole-trees", shown);
    }

    [Fact]
    public void AnImportedCourseOffersItsTeesAndOneIsPicked()
    {
        using CloudServer server = MapServer();
        string data = NewData();
        CourseStore.Save(Path.Combine(data, "Courses"), Imported(server));
        Host host = Started(server, data);
        foreach (string line in new[] { "click library-card", "click course-library-play" })
            Assert.Null(host.Do(line));
        // The four tees, each with the course's length from it: the map's back tee of hole 1 lies
        // behind its front one, so the forward tees play shorter.
        Assert.Contains("PLAYER 1\n[]\n  FORWARD\n  558 YD\n[] .tee-choice--selected\n  MIDDLE\n  596 YD\n[]\n  BACK\n  596 YD\n[]\n  TIPS\n  596 YD", host.Screen());

        // The forward tees picked by their card's name, then the round teed off.
        foreach (string line in new[] { "click FORWARD", "click NEXT", "click TEE OFF" })
            Assert.Null(host.Do(line));
        Until(host, "KINLOCH LINKS\nHOLE 1\nPAR 4   ·   383 YD   ·   FORWARD TEES");
        Assert.Equal("Forward", SettingsStore.LoadOrCreate(Path.Combine(data, "settings.json"), new LannoRexSettings()).PlayerAt(0).courseTees["Kinloch Links"]);
    }

    [Fact]
    public void ASavedCourseWithoutAPropertyLineGetsOneFromTheMapWhileTheGameRuns()
    {
        using CloudServer server = MapServer();
        string data = NewData(), folder = Path.Combine(data, "Courses");
        CourseSpec course = Imported(server);
        // As an older import left it: no line of its own.
        course.survey.propertyLine = null;
        course.survey.boundary = null;
        course.survey.boundaryCutouts = null;
        string file = Path.GetFileName(CourseStore.Save(folder, course));

        // The game's upkeep sweeps the saved courses a while after the start, out of the menus.
        Host host = Started(server, data, courseMenu: false);
        var waited = System.Diagnostics.Stopwatch.StartNew();
        for (double played = 0; (waited.Elapsed < TimeSpan.FromMinutes(1) || played < 60) && PropertyLineRecord.Load(folder).Find(file)?.state != "line"; played += 0.5)
        {
            Thread.Sleep(50);
            host.Run(TimeSpan.FromSeconds(0.5));
        }
        Assert.Equal("line", PropertyLineRecord.Load(folder).Find(file)?.state);
        CourseSpec kept = CourseStore.FromJson(File.ReadAllText(Path.Combine(folder, file)));
        Assert.Equal(PropertyLineKind.Map, PropertyLineUpdate.KindOf(kept.survey));
    }

    // Kinloch Links saved as the import brings it in, and opened in the designer from the course picker.
    static Host Designing(CloudServer server)
    {
        string data = NewData();
        CourseStore.Save(Path.Combine(data, "Courses"), Imported(server));
        Host host = Started(server, data);
        foreach (string line in new[] { "click library-card", "click course-library-edit" })
            Assert.Null(host.Do(line));
        return host;
    }

    [Fact]
    public void AnImportedCoursesHoleLayoutShowsItsSurveyCardAndNoControlsToEditIt()
    {
        using CloudServer server = MapServer();
        Host host = Designing(server);
        string shown = Until(host, "HOLE 1\nPAR\n4\nINDEX\n--\nLENGTH\n421 YD\nBUNKERS\n1\nELEVATION\n7 FT UP\nGREEN\nLIDAR");
        Assert.DoesNotContain("#hole-par-4", shown);
        // A new course asked for beside it is made to be designed.
        Assert.Null(host.Do("click course-new"));
        Assert.Contains("#hole-par-4", host.Screen());
    }

    [Fact]
    public void TreesFelledInTheTreeEditorAreCountedOnTheTreesRowAtOnce()
    {
        using CloudServer server = MapServer();
        Host host = Designing(server);
        CourseMenu menu = TreeEditor(host);
        Assert.Contains("ALL MAPPED TREES STAND", host.Screen());
        Assert.Equal(5, menu.EditTreesAt(0, 0, 5000, false));
        Assert.Contains("5 TREES FELLED", host.Screen());
    }
}

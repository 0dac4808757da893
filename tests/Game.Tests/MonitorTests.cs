/*
 * Drives the game host end to end against launch monitors played on loopback. Each test writes
 * settings.json into a fresh temporary data folder and starts a Host on it through Play. The test
 * then plays the far end: a client sending JSON shots to the port the game listens on, or a
 * TcpListener the game connects out to. It advances frames with Host.Run and checks the text that
 * Screen prints. Because the network work runs on other threads, WaitFor and the accept loops
 * interleave game frames with wall-clock time. Every test quits the host in a finally block, and
 * tests that change Application.dataPath or an environment variable restore them there too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LannoRex.Connectors.Direct;
using LannoRex.Connectors.Mevo;
using LannoRex.GameHost;
using LannoRex.Tests;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The launch monitors from the game's start: each test writes the data folder's settings.json (loopback, a free port),
// starts the host, plays the far end on loopback and reads the printed screen.
[Collection("Game host")]
public class MonitorTests
{
    /// <summary>
    /// Asks the OS for an unused loopback port by binding port 0, then stops the listener so the
    /// port is free again for the game to bind once it reads it from settings.json.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Starts the game on a data folder holding these settings (no cloud, no mock shots, OpenConnect on the given port).
    static Host Play(int port, string more = "") => Play(Directory.CreateTempSubdirectory("lannorex-monitors-").FullName, port, more);

    /// <summary>
    /// `more` is spliced verbatim after the cloudApiUrl key, so it must be empty or start with a
    /// comma. For example, ",\"directMonitor\":\"R10\"" yields
    /// {...,"cloudApiUrl":"","directMonitor":"R10"}. The file is written before Start so the host
    /// finds it on its first read of the folder.
    /// </summary>
    static Host Play(string data, int port, string more)
    {
        File.WriteAllText(Path.Combine(data, "settings.json"),
            "{\"host\":\"127.0.0.1\",\"port\":" + port + ",\"mockMode\":false,\"cloudApiUrl\":\"\"" + more + "}");
        var host = new Host();
        host.Start(data);
        return host;
    }

    /// <summary>
    /// Unlike the other commands in these tests, the result of quit is not asserted, so closing
    /// never fails a test that already passed.
    /// </summary>
    static void Close(Host host) => host.Do("quit");

    /// <summary>
    /// Dropping carriage returns lets every expected text and pattern use \n alone, whatever line
    /// endings the screen uses.
    /// </summary>
    static string Screen(Host host) => host.Screen().Replace("\r", "");

    // Lets the game run until its screen matches the pattern, or half a minute passes on the game's clock and the wall's.
    static string WaitFor(Host host, string pattern)
    {
        // The loop stops on a match, or only once both limits are spent: 30 wall seconds and 30
        // played seconds (60 steps of 0.5). At about 50 ms of sleep per step, the wall limit
        // dominates and allows roughly 600 steps.
        var until = DateTime.UtcNow.AddSeconds(30);
        for (double played = 0; (DateTime.UtcNow < until || played < 30) && !System.Text.RegularExpressions.Regex.IsMatch(Screen(host), pattern); played += 0.5)
        {
            // The pause gives the threads serving the connections time to deliver data between
            // frames.
            System.Threading.Thread.Sleep(50);
            host.Run(TimeSpan.FromSeconds(0.5));
        }
        // The screen is returned even on timeout, so the caller's own assertions report what was
        // shown instead.
        return Screen(host);
    }

    [Fact]
    public void AnOpenConnectSendersShotFliesWithItsNumbersAndTheSenderIsAnswered()
    {
        int port = FreePort();
        Host host = Play(port);
        try
        {
            // Right after Start, the screen already reports the port taken from settings.json,
            // before any sender connects.
            Assert.Contains("LISTENING ON PORT " + port, Screen(host));
            Assert.Null(host.Do("click menu-range"));
            using var sender = new OpenConnectSender(port);
            // Greeted with the player in hand.
            JObject greeting = sender.Reply();
            // The first reply arrives unprompted on connect with code 201 and the current player's
            // profile. A fresh data folder gives the right-handed, driver defaults checked here.
            Assert.Equal(201, (int)greeting["Code"]);
            Assert.Equal("RH", (string)greeting["Player"]["Handed"]);
            Assert.Equal("DR", (string)greeting["Player"]["Club"]);

            // Ball data is sent in the units named by the message; only ball data is flagged as
            // present, and club data is not.
            sender.Send("{\"DeviceID\":\"Sender\",\"Units\":\"Yards\",\"ShotNumber\":1,\"APIversion\":\"1\","
                + "\"BallData\":{\"Speed\":150.0,\"SpinAxis\":-3.0,\"TotalSpin\":2600.0,\"HLA\":1.5,\"VLA\":12.0},"
                + "\"ShotDataOptions\":{\"ContainsBallData\":true,\"ContainsClubData\":false}}");
            // Each shot is acknowledged with code 200 before the game has flown it.
            Assert.Equal(200, (int)sender.Reply()["Code"]);
            // A heartbeat is answered too.
            sender.Send("{\"DeviceID\":\"Sender\",\"ShotDataOptions\":{\"IsHeartBeat\":true,\"LaunchMonitorIsReady\":true}}");
            Assert.Equal(200, (int)sender.Reply()["Code"]);

            Assert.Null(host.Do("click hud-details"));
            // A digit after TOTAL means the flight has ended and its distances are printed.
            string screen = WaitFor(host, @"TOTAL\n\d");
            Assert.Contains("#1   ·   SENDER", screen);
            // Speed and launch pass through unchanged. A positive HLA of 1.5 prints as 1.5° to the
            // right, which the Nova test below mirrors with a negative one.
            Assert.Contains("BALL SPEED\n150.0 MPH", screen);
            Assert.Contains("LAUNCH\n12.0°", screen);
            Assert.Contains("DIRECTION\n1.5° R", screen);
            // Carry comes from the game's own flight model, so only its range (200 to 299.9 yards)
            // is checked.
            Assert.Matches(@"CARRY\n2\d\d\.\d YD", screen);
        }
        finally { Close(host); }
    }

    // The host's build puts the link program in the MonitorLink folder beside its data folder, where the game looks.
    static string HostData()
    {
        // For a base directory of R/tests/Game.Tests/bin/Debug/net10.0/, trimming the separator
        // makes the parent R/tests/Game.Tests/bin/Debug. Its file name "Debug" then picks
        // R/start/GameHost/bin/Debug/net10.0, four levels up, so both projects use the same
        // configuration.
        string bin = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        return Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "start", "GameHost", "bin", Path.GetFileName(bin), "net10.0"));
    }

    /// <summary>
    /// Matches the link processes by executable path, with an ordinal prefix test. A process whose
    /// MainModule cannot be read, for example because it has exited or belongs to another user,
    /// counts as not under the folder.
    /// </summary>
    static Process[] LinkPrograms(string folder) => Process.GetProcessesByName("HomeNineLink")
        .Where(p => { try { return p.MainModule.FileName.StartsWith(folder, StringComparison.Ordinal); } catch (Exception) { return false; } }).ToArray();

    [Fact]
    public void WithTheR10ChosenTheGameStartsTheLinkProgramItsShotsFlyAndClosingTheGameStopsIt()
    {
        // HelperPath resolves from Application.dataPath, so it is pointed at the host's build for
        // this test and restored in the finally block.
        string dataPath = Application.dataPath;
        Application.dataPath = HostData();
        string folder = Path.Combine(Path.GetDirectoryName(Application.dataPath), "MonitorLink");
        // Fails early with the searched path when the host project has not been built, instead of
        // timing out later.
        Assert.True(File.Exists(LannoRex.Game.DirectLink.HelperPath()), "The host's build holds no link program at " + LannoRex.Game.DirectLink.HelperPath());
        // The link's pretend R10, a hit a second.
        Environment.SetEnvironmentVariable("HOMENINE_LINK_FAKE", "1");
        Host host = null;
        try
        {
            // OpenConnect is switched off so that any shot on screen can only have come through
            // the directly read monitor's link.
            host = Play(FreePort(), ",\"directMonitor\":\"R10\",\"openConnectEnabled\":false");
            // Starting the host must have launched exactly one link program from the build's
            // folder.
            Assert.Single(LinkPrograms(folder));
            Assert.Null(host.Do("click menu-range"));
            Assert.Null(host.Do("click hud-details"));
            string screen = WaitFor(host, "GARMIN APPROACH R10\n");
            Assert.Contains("MONITOR READY", screen);
            // The shot number and values come from the link's generated hits, so only their shapes
            // are matched.
            Assert.Matches(@"#\d+   ·   GARMIN APPROACH R10\nBALL SPEED\n\d+\.\d MPH\nLAUNCH\n\d+\.\d°", screen);
            // The host is nulled after quitting so the finally block does not quit it a second
            // time; the next check then proves that quitting also ended the link program.
            Close(host);
            host = null;
            Assert.Empty(LinkPrograms(folder));
        }
        finally
        {
            if (host != null) Close(host);
            // Clearing the variable keeps later tests that start a link from getting generated
            // hits.
            Environment.SetEnvironmentVariable("HOMENINE_LINK_FAKE", null);
            Application.dataPath = dataPath;
        }
    }

    [Fact]
    public void TheMonitorPickedInSettingsShowsItsRouteAndIsSaved()
    {
        string data = Directory.CreateTempSubdirectory("lannorex-monitors-").FullName;
        int port = FreePort();
        Host host = Play(data, port, "");
        // Reads the file afresh on every call, so each check sees the most recent save.
        JObject Saved() => JObject.Parse(File.ReadAllText(Path.Combine(data, "settings.json")));
        try
        {
            foreach (string command in new[] { "click menu-settings", "click settings-category-launch-monitor" })
                Assert.Null(host.Do(command));
            // With no monitor saved yet, the picker shows a placeholder value.
            Assert.Contains("<CHOOSE ONE> #setting-monitor-pick", Screen(host));

            // The R10 is read directly, over Bluetooth.
            Assert.Null(host.Do("type setting-monitor-pick GARMIN APPROACH R10"));
            Assert.Contains("Pair the R10 in your Bluetooth settings", Screen(host));
            Assert.Null(host.Do("click settings-save"));
            // Saving a directly read monitor writes both its short directMonitor name and its
            // longer launchMonitorId.
            Assert.Equal("R10", (string)Saved()["directMonitor"]);
            Assert.Equal("garmin-r10", (string)Saved()["launchMonitorId"]);

            // A monitor read through its connector program comes in over OpenConnect.
            foreach (string command in new[] { "click menu-settings", "click settings-category-launch-monitor" })
                Assert.Null(host.Do(command));
            // Reopening the page shows the earlier save, which proves it was read back.
            Assert.Contains("<GARMIN APPROACH R10> #setting-monitor-pick", Screen(host));
            Assert.Null(host.Do("type setting-monitor-pick UNEEKOR EYE XO"));
            Assert.Contains("the MLM2PRO-GSPro Connector", Screen(host));
            Assert.Null(host.Do("click settings-save"));
            // Choosing a monitor read through a connector turns the direct link off and
            // OpenConnect on in the same save.
            Assert.Equal("Off", (string)Saved()["directMonitor"]);
            Assert.True((bool)Saved()["openConnectEnabled"]);
            Assert.Equal("uneekor-eye-xo", (string)Saved()["launchMonitorId"]);
        }
        finally { Close(host); }
    }

    [Fact]
    public void ANovaOnLoopbackIsTakenOnAndItsShotFlies()
    {
        var control = new TcpListener(IPAddress.Loopback, 0);
        control.Start();
        // For this monitor the game is the client: the test's listener port goes into novaAddress,
        // and the game dials it once play begins.
        Host host = Play(FreePort(), ",\"openConnectEnabled\":false,\"directMonitor\":\"Nova\",\"novaAddress\":\"127.0.0.1:" + ((IPEndPoint)control.LocalEndpoint).Port + "\"");
        try
        {
            Assert.Null(host.Do("click menu-range"));
            Assert.Null(host.Do("click hud-details"));
            var accepting = control.AcceptTcpClientAsync();
            // Frames must keep running while waiting, for up to 40 × 0.25 = 10 played seconds, so
            // that the game makes its connection.
            for (int i = 0; i < 40 && !accepting.IsCompleted; i++) host.Run(TimeSpan.FromSeconds(0.25));
            using TcpClient nova = accepting.Result;
            // The raw JSON is written with no reply expected. The DeviceID is shown uppercased on
            // screen.
            var shot = Encoding.UTF8.GetBytes("{\"DeviceID\":\"Nova 123\",\"ShotNumber\":1,\"Units\":\"Yards\","
                + "\"BallData\":{\"Speed\":120.5,\"VLA\":15.0,\"HLA\":-2.0,\"TotalSpin\":4000,\"SpinAxis\":5.0},\"ShotDataOptions\":{\"ContainsBallData\":true}}");
            nova.GetStream().Write(shot, 0, shot.Length);
            string screen = WaitFor(host, @"TOTAL\n\d");
            Assert.Contains("MONITOR READY", screen);
            // An HLA of -2.0 prints as 2.0° to the left.
            Assert.Contains("   ·   NOVA 123\nBALL SPEED\n120.5 MPH\nLAUNCH\n15.0°\nDIRECTION\n2.0° L", screen);
        }
        finally
        {
            Close(host);
            control.Stop();
        }
    }

    [Fact]
    public void AMevoOnLoopbackIsTakenOnAndItsShotIsDecodedAndFlown()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // This setup matches the previous test, but the game dials a listener that MevoFarEnd then
        // answers on.
        Host host = Play(FreePort(), ",\"openConnectEnabled\":false,\"directMonitor\":\"Mevo\",\"mevoCamera\":\"BallOnly\",\"mevoAddress\":\"127.0.0.1:"
            + ((IPEndPoint)listener.LocalEndpoint).Port + "\"");
        TcpClient mevo = null;
        try
        {
            Assert.Null(host.Do("click menu-range"));
            Assert.Null(host.Do("click hud-details"));
            var accepting = listener.AcceptTcpClientAsync();
            for (int i = 0; i < 40 && !accepting.IsCompleted; i++) host.Run(TimeSpan.FromSeconds(0.25));
            mevo = accepting.Result;
            var far = new MevoFarEnd(mevo.GetStream());
            // The far end runs on a pool thread so the test thread stays free to step frames in
            // WaitFor. It is handed a check of DirectLink.State against Ready, read across
            // threads.
            System.Threading.Tasks.Task.Run(() => far.Run(() => LannoRex.Game.DirectLink.State == DirectLinkState.Ready, 61.68, 14.0, 150.0));
            string screen = WaitFor(host, @"TOTAL\n\d");
            Assert.Contains("   ·   MEVO+\nBALL SPEED\n138.0 MPH\nLAUNCH\n14.0°\nDIRECTION\n2.0°", screen);
        }
        finally
        {
            Close(host);
            // mevo is still null if the test failed before the accept completed.
            mevo?.Dispose();
            listener.Stop();
        }
    }

    [Fact]
    public void TheMonitorTestListsASendersShotWithItsFields()
    {
        int port = FreePort();
        Host host = Play(port);
        try
        {
            // A key once the home screen's intro has played leaves it, however long the process has run.
            foreach (string command in new[] { "wait 2", "key space", "click menu-settings", "click settings-category-launch-monitor", "click settings-more-launch-monitor", "click setting-monitor-test" })
                Assert.Null(host.Do(command));
            Assert.Contains("MONITOR TEST\nSTATUS\nLISTENING ON PORT " + port, Screen(host));
            Assert.Contains("No shots yet.", Screen(host));
            using var sender = new OpenConnectSender(port);
            // The greeting is read and discarded so the next reply read is the shot's
            // acknowledgement.
            sender.Reply();
            sender.Send("{\"DeviceID\":\"Sender\",\"Units\":\"Yards\",\"ShotNumber\":1,\"APIversion\":\"1\","
                + "\"BallData\":{\"Speed\":150.0,\"SpinAxis\":-3.0,\"TotalSpin\":2600.0,\"HLA\":1.5,\"VLA\":12.0},"
                + "\"ShotDataOptions\":{\"ContainsBallData\":true,\"ContainsClubData\":false}}");
            sender.Reply();
            // The checklist counts heard shots toward three; one shot gives "1 of 3".
            string screen = WaitFor(host, "3. Hit 3 shots: 1 of 3 heard");
            Assert.Contains("MONITOR TEST\nSTATUS\nCONNECTED\nCONNECTED\nSENDER\n", screen);
            Assert.Contains("• 2. Wait for READY", screen);
            Assert.Contains("4. Each came with ball speed, launch and spin: 1 of 3.", screen);
            // Each field is listed by its JSON path, with trailing zeros dropped: 150.0 prints as
            // 150 and -3.0 as -3.
            Assert.Matches(@"#1 · .* · SENDER\n.*BallData\.Speed 150  ·  BallData\.SpinAxis -3  ·  BallData\.TotalSpin 2600  ·  BallData\.HLA 1\.5  ·  BallData\.VLA 12", screen);
            // The step ticks when the sender says it is ready.
            sender.Send("{\"DeviceID\":\"Sender\",\"ShotDataOptions\":{\"IsHeartBeat\":true,\"LaunchMonitorIsReady\":true}}");
            sender.Reply();
            Assert.Contains("STATUS\nREADY\n", WaitFor(host, "✓ 2\\. Wait for READY"));

            // A capture listens to a monitor the game can't read yet, here one on loopback that sends a few bytes.
            var monitor = new TcpListener(IPAddress.Loopback, 0);
            monitor.Start();
            try
            {
                string where = "127.0.0.1:" + ((IPEndPoint)monitor.LocalEndpoint).Port;
                Assert.Null(host.Do("type monitor-test-capture-address " + where));
                Assert.Null(host.Do("click monitor-test-capture"));
                using TcpClient heard = monitor.AcceptTcpClient();
                heard.GetStream().Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                Assert.Contains("Listening to " + where + ": 5 bytes in", WaitFor(host, "Listening to .*: 5 bytes"));
                // A second click on the same button stops the capture, and the status changes to
                // the final count.
                Assert.Null(host.Do("click monitor-test-capture"));
                Assert.Contains("Captured 5 bytes from " + where + ".", WaitFor(host, "Captured 5 bytes"));
            }
            finally { monitor.Stop(); }
        }
        finally { Close(host); }
    }

    [Fact]
    public void TheStatusCardFollowsTheSenderAndItsReconnectStartsTheLinkAgain()
    {
        int port = FreePort();
        Host host = Play(port);
        try
        {
            Assert.Null(host.Do("click menu-range"));
            // Before any sender connects, the HUD's club card shows the searching state.
            Assert.Contains("CLUB\nSEARCHING\n", Screen(host));
            using (var sender = new OpenConnectSender(port))
            {
                sender.Reply();
                sender.Send("{\"DeviceID\":\"Sender\",\"ShotDataOptions\":{\"IsHeartBeat\":true,\"LaunchMonitorIsReady\":true}}");
                sender.Reply();
                Assert.Null(host.Do("click monitor-open"));
                string screen = WaitFor(host, "LAUNCH MONITOR\nMONITOR READY\n");
                Assert.Contains("CLUB\nREADY\n", screen);
                // The monitor card offers a reconnect action once the link is ready.
                Assert.Contains("[RECONNECT] #monitor-reconnect", screen);

                // RECONNECT builds the link again: the sender is let go, and the game listens anew.
                Assert.Null(host.Do("click monitor-reconnect"));
                Assert.Contains("RECONNECTING THE LAUNCH MONITOR\nTHE LINK IS STARTING AGAIN", Screen(host));
                // Reconnecting drops the current sender, which sees the stream close on its next
                // read.
                Assert.Equal("The game closed the connection.", Assert.Throws<IOException>(() => sender.Reply()).Message);
            }
            Assert.Null(host.Do("click monitor-open"));
            // After the reconnect, the card is back to waiting and the HUD to searching, until a
            // new sender arrives.
            Assert.Contains("LAUNCH MONITOR\nWAITING FOR LAUNCH MONITOR", WaitFor(host, "CLUB\nSEARCHING\n"));
            using (var again = new OpenConnectSender(port))
                Assert.Equal(201, (int)again.Reply()["Code"]);

            // SETTINGS opens the menu on the launch monitor's page.
            Assert.Null(host.Do("click monitor-settings"));
            Assert.Contains("[LAUNCH MONITOR] #settings-category-launch-monitor .type-button--selected\nYOUR LAUNCH MONITOR", Screen(host));
        }
        finally { Close(host); }
    }

    // The Mevo's camera on loopback: one JPEG after another on an HTTP stream, at the port the game asks (8080).
    static void ServeCamera(TcpListener camera)
    {
        // Serves a single client. The request is read once, up to 4096 bytes, without parsing, and
        // is answered with a multipart stream that repeats one frame every 200 ms.
        try
        {
            using TcpClient client = camera.AcceptTcpClient();
            NetworkStream stream = client.GetStream();
            stream.Read(new byte[4096], 0, 4096);
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            var frame = Encoding.ASCII.GetBytes("--frame\r\nContent-Type: image/jpeg\r\n\r\n").Concat(new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9, 13, 10 }).ToArray();
            // The loop only ends when a write throws. That happens once the client disconnects or
            // the listener is stopped in the test's finally block, and the filter below swallows
            // those exceptions.
            while (true)
            {
                stream.Write(frame, 0, frame.Length);
                System.Threading.Thread.Sleep(200);
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
    }

    [Fact]
    public void TheMevoSetupShowsItsTiltAndItsCameraHoldsTheShotsWhileOpen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The camera listener takes the fixed port 8080 on loopback, since the game asks for that
        // port and not for the address in settings.
        var camera = new TcpListener(IPAddress.Loopback, 8080);
        camera.Start();
        System.Threading.Tasks.Task.Run(() => ServeCamera(camera));
        Host host = Play(FreePort(), ",\"openConnectEnabled\":false,\"directMonitor\":\"Mevo\",\"mevoCamera\":\"BallOnly\",\"mevoAddress\":\"127.0.0.1:"
            + ((IPEndPoint)listener.LocalEndpoint).Port + "\"");
        TcpClient mevo = null;
        // Steps frames for up to 60 × 0.25 = 15 played seconds waiting for the link state, then
        // asserts it, so a timeout fails with the state actually reached.
        void Until(DirectLinkState state)
        {
            for (int i = 0; i < 60 && LannoRex.Game.DirectLink.State != state; i++) host.Run(TimeSpan.FromSeconds(0.25));
            Assert.Equal(state, LannoRex.Game.DirectLink.State);
        }
        try
        {
            var accepting = listener.AcceptTcpClientAsync();
            for (int i = 0; i < 40 && !accepting.IsCompleted; i++) host.Run(TimeSpan.FromSeconds(0.25));
            mevo = accepting.Result;
            // The tilt set here appears in the setup panel as 1.5°.
            var far = new MevoFarEnd(mevo.GetStream()) { Tilt = 1.5 };
            // The far end is given a check that is always false, and zero values.
            System.Threading.Tasks.Task.Run(() => far.Run(() => false, 0, 0, 0));
            Until(DirectLinkState.Ready);

            foreach (string command in new[] { "wait 2", "key space", "click menu-settings", "click settings-category-launch-monitor", "click mevo-configure" })
                Assert.Null(host.Do(command));
            // The stand-in engine decodes no pictures: the frames come, and the panel says they can't be shown.
            string screen = WaitFor(host, "Camera images could not be displayed");
            Assert.Contains("TILT · FRONT / BACK\n1.5°", screen);
            Assert.Contains("[CLOSE CAMERA & RETURN TO TRACKING] #mevo-camera-open", screen);
            // Opening the camera moves the link out of Ready into Busy, and its Detail names the
            // alignment view.
            Until(DirectLinkState.Busy);
            Assert.Contains("Camera alignment open", LannoRex.Game.DirectLink.Detail);

            Assert.Null(host.Do("click mevo-camera-open"));
            Assert.Contains("Camera closed. Tracking mode is restored before play resumes.", Screen(host));
            // Closing the camera brings the link back to Ready.
            Until(DirectLinkState.Ready);
        }
        finally
        {
            Close(host);
            mevo?.Dispose();
            listener.Stop();
            // Stopping the camera listener also ends ServeCamera's write loop if it is still
            // running.
            camera.Stop();
        }
    }
}

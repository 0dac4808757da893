/*
 * Runs the built link program as a child process with redirected standard streams and checks what
 * it prints and the code it exits with. Start launches it without the fake flag from the
 * environment, Next reads output lines until one matches, Read parses one line as a message, and
 * StopsWithOff closes input and expects a last status of Off with exit code zero. The tests cover
 * help, bad options, listing devices, pretend R10 and Omni devices, a real R10 with no device
 * found, and the game's LinkHelperSession driving the same program.
 */
using System.Diagnostics;
using LannoRex.Connectors.Direct;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Link.Tests;

/// The link program from its start, run as the game runs it: a process with standard input and output redirected.
public sealed class LinkProgramTests
{
    /// <summary>
    /// The program is expected beside the test assembly, with the .exe suffix only on Windows.
    /// </summary>
    public static readonly string LinkPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "HomeNineLink.exe" : "HomeNineLink");

    [Fact]
    public void Help_PrintsTheUsage_AndExitsZero()
    {
        using Process link = Start("--help");
        // Output is read to its end before waiting, so the child cannot stall on a full pipe while
        // the test waits for it to exit.
        Assert.Contains("--device r10|omni", link.StandardOutput.ReadToEnd());
        Assert.True(link.WaitForExit(10000));
        Assert.Equal(0, link.ExitCode);
    }

    /// <summary>
    /// Each case must exit with code 2 and print its message on standard error: an unknown option,
    /// --device with no value, a --fake-every that is not a number, and --fake with no device.
    /// </summary>
    [Theory]
    [InlineData("Unknown option --bogus.", "--bogus")]
    [InlineData("Could not read the options", "--device")]
    [InlineData("Could not read the options", "--device", "r10", "--fake-every", "often")]
    [InlineData("Say which device", "--fake")]
    public void BadOptions_SayWhy_AndExitTwo(string message, params string[] args)
    {
        using Process link = Start(args);
        Assert.Contains(message, link.StandardError.ReadToEnd());
        Assert.True(link.WaitForExit(10000));
        Assert.Equal(2, link.ExitCode);
    }

    [Fact]
    public void List_WithNoBluetoothBackendHere_SaysWhy_AndExitsOne()
    {
        using Process link = Start("--list");
        // This build has no Bluetooth backend, so --list explains that on standard output and
        // exits with code 1 rather than 0 or 2.
        Assert.Contains("This copy of the Bluetooth helper is for Windows", link.StandardOutput.ReadToEnd());
        Assert.True(link.WaitForExit(10000));
        Assert.Equal(1, link.ExitCode);
    }

    [Fact]
    public async Task FakeR10_ConnectsAndSendsTheShotsItsClientDecoded_ThenStopsWhenInputCloses()
    {
        using Process link = Start("--device", "r10", "--fake", "--fake-every", "1");
        // The very first line, whatever it is, must be a log message, since the match accepts any
        // line.
        Assert.Contains("\"t\":\"log\"", await Next(link, _ => true));
        await Next(link, l => l.Contains("\"state\":\"Searching\""));
        await Next(link, l => l.Contains("\"state\":\"SettingUp\""));
        LinkShot shot = Read(await Next(link, l => l.Contains("\"t\":\"shot\""))).Shot;

        Assert.Equal(1, shot.Number);
        // The raw text is the R10's own numbers, written from its floats; the spin axis is the one turned round.
        Assert.Contains("ball=" + ((float)shot.BallSpeedMps).ToString("0.##") + "m/s", shot.Raw);
        Assert.Contains("axis=" + ((float)-shot.SpinAxisDeg).ToString("0.##") + " ", shot.Raw);
        Assert.NotNull(shot.Club);
        await StopsWithOff(link);
    }

    [Fact]
    public async Task FakeOmni_SendsShots_AndThePlayerLineReachesTheDevice()
    {
        using Process link = Start("--device", "omni", "--fake", "--fake-every", "1");
        await Next(link, l => l.Contains("\"state\":\"Ready\""));
        LinkShot shot = Read(await Next(link, l => l.Contains("\"t\":\"shot\""))).Shot;
        // Unlike the R10 check, the Omni's raw text is compared with the double ball speed, not a
        // float.
        Assert.StartsWith("Omni id=1 ball=" + shot.BallSpeedMps.ToString("0.##") + "m/s", shot.Raw);
        Assert.NotNull(shot.Club?.LoftDeg);

        // The player line goes to the program's input as a message, and the pretend Omni reports
        // it back as a log line.
        link.StandardInput.WriteLine(LinkMessages.Write(new LinkPlayer { Handed = "LH", Club = "7I" }));
        await Next(link, l => l.Contains("The pretend Omni was told the player: LH, 7I."));
        await StopsWithOff(link);
    }

    [Fact]
    public async Task R10WithNoFake_SaysWhyThereIsNoDevice_UntilStopped()
    {
        using Process link = Start("--device", "r10");
        // Without --fake the status line that mentions Windows still reports the Searching state.
        LinkStatus status = Read(await Next(link, l => l.Contains("for Windows"))).Status;
        Assert.Equal(DirectLinkState.Searching, status.State);
        await StopsWithOff(link);
    }

    [Fact]
    public async Task TheGamesSession_StartsTheBuiltLink_AndReadsItsShots_WithTheFakeFromTheEnvironment()
    {
        // The session is given no fake option, so the pretend device can only come from this
        // variable, which the child process inherits.
        Environment.SetEnvironmentVariable("HOMENINE_LINK_FAKE", "1");
        try
        {
            using var session = new LinkHelperSession(new LinkHelperOptions { Device = "omni", ExecutablePath = LinkPath });
            var shot = new TaskCompletionSource<Shot>();
            // TrySetResult keeps later shots from throwing once the first has completed the task.
            session.ShotMeasured += s => shot.TrySetResult(s);
            session.Start();
            Assert.Equal("OpenConnect:Square Golf Omni", (await shot.Task.WaitAsync(TimeSpan.FromSeconds(10))).Source);
        }
        finally
        {
            // Cleared in finally so it stays unset even when the wait times out.
            Environment.SetEnvironmentVariable("HOMENINE_LINK_FAKE", null);
        }
    }

    private static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(LinkPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in args) { info.ArgumentList.Add(arg); }
        // Removed so a variable left set in this process cannot turn the fake on for the child.
        info.Environment.Remove("HOMENINE_LINK_FAKE");
        return Process.Start(info)!;
    }

    /// The next line that matches, read within ten seconds.
    private static async Task<string> Next(Process link, Func<string, bool> match)
    {
        using var time = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string? line;
        // Lines that do not match are read and dropped. The token makes the read throw after ten
        // seconds, and a null line means the output has closed.
        while ((line = await link.StandardOutput.ReadLineAsync(time.Token)) is not null)
        {
            if (match(line)) { return line; }
        }
        throw new EndOfStreamException("The link ended before the line came.");
    }

    private static LinkMessage Read(string line)
    {
        // The parser's error text becomes the assertion message when the line does not parse.
        Assert.True(LinkMessages.TryRead(line, out LinkMessage message, out string error), error);
        return message;
    }

    private static async Task StopsWithOff(Process link)
    {
        link.StandardInput.Close();
        // Trailing newlines are trimmed first so the split's last element is the final message and
        // not an empty string.
        string last = (await link.StandardOutput.ReadToEndAsync()).TrimEnd('\n').Split('\n')[^1];
        Assert.Equal(DirectLinkState.Off, Read(last).Status.State);
        Assert.True(link.WaitForExit(10000));
        Assert.Equal(0, link.ExitCode);
    }
}

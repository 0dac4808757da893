/*
 * Checks four shared services end to end: a phone-remote web server started on a free loopback
 * port and probed with raw HTTP, shot grading against a usual-miss yardstick, the
 * holes-for-a-round choice, and the sounds chosen for strike contact and landing surface. Each
 * test builds its own objects, and only the first one opens sockets.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LannoRex.Core;
using LannoRex.Game;
using LannoRex.Physics;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void ThePhoneRemoteServesItsPageAndRefusesAnotherHost()
    {
        // Port 0 lets the operating system pick a free port, so server.Port has to be read back
        // after Start succeeds.
        using var server = new PhoneRemoteServer(0, null, null, null, false);
        Assert.True(server.Start());
        // Sends one request by hand with Connection: close, then reads until the server closes the
        // stream, so the whole reply comes back as one string.
        string Ask(string host)
        {
            using var client = new TcpClient("127.0.0.1", server.Port);
            var stream = client.GetStream();
            var request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n");
            stream.Write(request, 0, request.Length);
            var answer = new StringBuilder();
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
            return answer.ToString();
        }
        Assert.StartsWith("HTTP/1.1 200", Ask("localhost:" + server.Port));
        // The connection is the same loopback socket, so the 403 can only come from the Host
        // header naming another host.
        Assert.StartsWith("HTTP/1.1 403", Ask("example.org:" + server.Port));
        // A second server cannot take a port already held, and says why.
        using var second = new PhoneRemoteServer(server.Port, null, null, null, false);
        Assert.False(second.Start());
        Assert.NotEmpty(second.LastError);
    }

    [Fact]
    public void AShotIsGradedAgainstTheUsualMissOfItsYardstick()
    {
        // The 10 m yardstick sets the scale: a 1 m miss grades S, a miss equal to it grades B, 25
        // m grades E, and a zero yardstick gives no grade at all.
        Assert.Equal(ShotGrade.S, ShotGrades.Of(1, 10));
        Assert.Equal(ShotGrade.B, ShotGrades.Of(10, 10));
        Assert.Equal(ShotGrade.E, ShotGrades.Of(25, 10));
        Assert.Equal(ShotGrade.None, ShotGrades.Of(5, 0));
        Assert.True(ShotGrades.IsGood(ShotGrade.B) && !ShotGrades.IsGood(ShotGrade.C));
        Assert.True(ShotGrades.HandicapMissMeters(150, 20) > ShotGrades.HandicapMissMeters(150, 0));

        // "My game" takes the player's own misses once there are enough near the distance.
        var own = new List<ShotRecord>();
        for (int i = 0; i < 5; i++) own.Add(new ShotRecord { GradeMeantMeters = 150, CarryMeters = 146, CarryOfflineMeters = 3 });
        // Each record lands 4 m short and 3 m wide, and the expected 5 matches the straight-line
        // miss of that 3-4-5 triangle.
        Assert.Equal(5, ShotGrades.UsualMissMeters(150, own, 18, ShotGrading.MyGame).Value, 6);
        Assert.Null(ShotGrades.UsualMissMeters(150, own, 18, ShotGrading.Off));
        var moved = new List<ShotRecord> { new ShotRecord { GradeMeantMeters = 150, CarryMeters = 150, CarryOfflineMeters = 5 } };
        // The regraded shot misses by exactly 5 m against a usual miss of 5 m, the same one-to-one
        // ratio that grades B above.
        ShotGrades.Regrade(moved, own, 18, ShotGrading.MyGame);
        Assert.Equal(ShotGrade.B, moved[0].Grade);
        Assert.Equal("1 B", ShotGrades.Count(moved));
    }

    [Fact]
    public void TheHolesChoiceStepsItsOneHoleWithinTheCourse()
    {
        // With 18 holes and position 17, the choice sits on the last hole, so stepping forward
        // fails and stepping back lands on position 16.
        var choice = new HolesChoice(18, RoundHoles.All(18), 17);
        Assert.True(choice.Offered);
        Assert.False(choice.Step(1));
        Assert.True(choice.Step(-1));
        Assert.Equal(RoundHolesKind.One, choice.Kind);
        Assert.Equal(16, choice.Holes.First);
        Assert.True(choice.Choose(RoundHolesKind.Back));
        Assert.Equal(9, choice.Holes.First);
        // A 9-hole course has no separate front nine to offer, so choosing it is refused.
        Assert.False(new HolesChoice(9, RoundHoles.All(9)).Choose(RoundHolesKind.Front));
    }

    [Fact]
    public void AStrikeOffTheToeOrHeelSoundsOffCenterAndTheRoughIsHeardAsRough()
    {
        // Toe and heel strikes both map to the same off-center contact.
        Assert.Equal(StrikeContact.OffCenter, GolfSounds.ContactOf(ShotKind.Full, StrikeKind.Toe));
        Assert.Equal(StrikeContact.OffCenter, GolfSounds.ContactOf(ShotKind.Full, StrikeKind.Heel));
        Assert.Equal(GolfSounds.RoughLanding, GolfSounds.Landing(SurfaceType.Rough));
    }
}

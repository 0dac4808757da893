/*
 * Exercises the phone remote's HTTP handling without sockets. Raw request text is parsed by
 * RemoteRequestReader, and the result goes straight to PhoneRemoteService.Handle together with a
 * caller address. The first test walks through pairing by code, a token-bearing button press, and
 * the notice and input queues that the game drains. The second test checks the private-range and
 * subnet rules that decide which callers are admitted.
 */
using System.Net;
using System.Text;
using LannoRex.Connectors;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class PhoneRemoteTests
    {
        const int Port = 8765;

        /// <summary>
        /// Builds an HTTP/1.1 head with the X-Home-Nine header, an optional X-Remote-Token and, for
        /// POST, a Content-Length equal to the body's character count, which matches its bytes
        /// because it is ASCII. Asserting that the reader consumed every byte makes a malformed
        /// request fail here rather than inside Handle.
        /// </summary>
        static RemoteResponse Ask(PhoneRemoteService service, string method, string path, string body, string token = null, string from = "127.0.0.1")
        {
            string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\nX-Home-Nine: remote\r\n"
                + (token != null ? "X-Remote-Token: " + token + "\r\n" : string.Empty)
                + (method == "POST" ? "Content-Length: " + body.Length + "\r\n" : string.Empty) + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(head + body);
            Assert.Equal(RemoteReadStatus.Complete, RemoteRequestReader.TryRead(bytes, bytes.Length, out RemoteRequest request, out int consumed, out _));
            Assert.Equal(bytes.Length, consumed);
            return service.Handle(request, IPAddress.Parse(from));
        }

        static string Text(RemoteResponse response) => Encoding.UTF8.GetString(response.Body);

        [Fact]
        public void PairedPhonePressReachesTheGameAndUnpairedIsRefused()
        {
            double now = 0;
            // The clock delegate adds one on every call, so each read sees a later time than the
            // last.
            var service = new PhoneRemoteService(Port, new RemotePairing(), () => now += 1);

            // No token: refused, nothing queued.
            Assert.Equal(401, Ask(service, "POST", "/api/press", "go-on").Status);
            // Sends 000000 unless that is the real code, in which case 111111, so the guess is
            // always wrong and must get 403.
            Assert.Equal(403, Ask(service, "POST", "/api/pair", "000000" == service.Pairing.Code ? "111111" : "000000").Status);

            RemoteResponse paired = Ask(service, "POST", "/api/pair", service.Pairing.Code);
            Assert.Equal(200, paired.Status);
            // This token goes in X-Remote-Token on later requests; without it a press gets 401.
            string token = (string)JObject.Parse(Text(paired))["token"];
            Assert.True(service.TryTakeNotice(out RemoteNotice notice));
            Assert.Equal(RemoteNotice.Paired, notice);

            Assert.Equal(200, Ask(service, "POST", "/api/press", "go-on", token).Status);
            Assert.True(service.TryTakeInput(out RemoteInput input));
            Assert.Equal(RemoteButton.GoOn, input.Button);
            Assert.Equal(RemoteInputKind.Press, input.Kind);
            // One press queues exactly one input, and taking it empties the queue.
            Assert.False(service.TryTakeInput(out _));

            // A public address never gets in, paired or not.
            Assert.Equal(403, Ask(service, "POST", "/api/press", "go-on", token, "8.8.8.8").Status);
        }

        [Fact]
        public void LanAddressRules()
        {
            Assert.True(LanAddress.IsPrivate(IPAddress.Parse("192.168.1.20")));
            Assert.True(LanAddress.IsPrivate(IPAddress.Parse("172.31.0.1")));
            Assert.False(LanAddress.IsPrivate(IPAddress.Parse("172.32.0.1")));
            Assert.False(LanAddress.IsPrivate(IPAddress.Parse("8.8.8.8")));
            var home = new[] { new LanAddress.Subnet(IPAddress.Parse("192.168.1.0"), 24) };
            Assert.True(PhoneRemoteService.Admits(IPAddress.Parse("192.168.1.77"), home));
            Assert.False(PhoneRemoteService.Admits(IPAddress.Parse("192.168.2.77"), home));
        }
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CloudService;
using LannoRex.Cloud;
using Xunit;

namespace Cloud.Tests
{
    /// <summary>The online service's stand-in on a free loopback port, and accounts made on it the way a player makes one.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string Password = "correct horse battery";

        readonly StringWriter _console = new StringWriter();

        public StandIn()
        {
            Server = new CloudServer(0, _console);
            Server.Start();
        }

        public CloudServer Server { get; }

        /// <summary>The confirmation code the stand-in printed for an address, as a person would read it off its console.</summary>
        public string CodeFor(string email)
        {
            string console;
            lock (_console) console = _console.ToString();
            MatchCollection found = Regex.Matches(console, "Confirmation code for " + Regex.Escape(email) + ": (\\d{6})");
            return found.Count > 0 ? found[found.Count - 1].Groups[1].Value : null;
        }

        public CloudApiClient Client(ISessionStore store = null)
        {
            HttpCloudTransport transport = new HttpCloudTransport(Server.BaseUrl);
            return new CloudApiClient(new CloudSession(transport, null) { DeviceName = "Test computer", Store = store }, transport);
        }

        /// <summary>Registers, confirms with the printed code, and is signed in.</summary>
        public async Task<CloudApiClient> Member(string name, ISessionStore store = null)
        {
            CloudApiClient client = Client(store);
            string email = name.ToLowerInvariant() + "@example.test";
            CloudValue<RegisterPending> pending = await client.Session.RegisterAsync(email, Password, name, "unknown");
            Assert.True(pending.Ok, pending.Result.Message);
            CloudResult confirmed = await client.Session.ConfirmRegistrationAsync(email, CodeFor(email));
            Assert.True(confirmed.Ok, confirmed.Message);
            return client;
        }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>Keeps the last snapshot in memory, as the game's own store keeps it on disk.</summary>
    public sealed class MemoryStore : ISessionStore
    {
        public SessionSnapshot Saved;
        public void Save(SessionSnapshot snapshot) => Saved = snapshot;
        public void Delete() => Saved = null;
    }
}

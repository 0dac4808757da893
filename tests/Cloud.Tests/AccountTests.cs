using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using Xunit;

namespace Cloud.Tests
{
    public sealed class AccountTests : IDisposable
    {
        readonly StandIn _cloud = new StandIn();

        public void Dispose() => _cloud.Dispose();

        [Fact]
        public async Task RegisterAndConfirm()
        {
            CloudApiClient client = _cloud.Client();
            CloudValue<RegisterPending> pending = await client.Session.RegisterAsync("ann@example.test", StandIn.Password, "Ann", "unknown");
            Assert.True(pending.Ok);
            // Registering leaves the client signed out. Only a correct confirmation code signs it
            // in.
            Assert.False(client.Session.IsSignedIn);
            Assert.Equal("code_wrong", (await client.Session.ConfirmRegistrationAsync("ann@example.test", "000000x")).Code);
            Assert.True((await client.Session.ConfirmRegistrationAsync("ann@example.test", _cloud.CodeFor("ann@example.test"))).Ok);
            Assert.True(client.Session.IsSignedIn);
            Assert.Equal("Ann", client.Session.Account.displayName);
            // A second client registering the same address is refused, even though the first
            // account is already confirmed.
            Assert.Equal("email_in_use", (await _cloud.Client().Session.RegisterAsync("ann@example.test", StandIn.Password, "Ann", "unknown")).Result.Code);
        }

        [Fact]
        public async Task SignInAndOut()
        {
            CloudApiClient desk = await _cloud.Member("Bob");
            CloudSession laptop = _cloud.Client().Session;
            // A wrong password gives invalid_credentials and leaves the laptop signed out.
            Assert.Equal("invalid_credentials", (await laptop.SignInAsync("bob@example.test", "wrong password", "Laptop")).Code);
            Assert.True((await laptop.SignInAsync("bob@example.test", StandIn.Password, "Laptop")).Ok);
            // Two sessions are listed: the desk's, from Member, and the laptop's.
            Assert.Equal(2, (await desk.SessionsAsync()).Value.sessions.Count);
            await laptop.SignOutAsync();
            Assert.False(laptop.IsSignedIn);
            // The cloud was told: only the desk is still signed in.
            Assert.Single((await desk.SessionsAsync()).Value.sessions);
        }

        [Fact]
        public async Task SessionIsRememberedAndRenewedAtTheNextStart()
        {
            MemoryStore store = new MemoryStore();
            await _cloud.Member("Cat", store);
            // The refresh token that the sign-in saved, kept so it can be compared after the
            // renewal.
            string first = store.Saved.refreshToken;
            CloudApiClient nextStart = _cloud.Client(store);
            // Restore takes the saved snapshot on a new client, as the game would at its next
            // start.
            Assert.True(nextStart.Session.Restore(store.Saved));
            // No access token is kept, so the first call renews the sign-in, and the renewal is remembered.
            CloudValue<SessionList> sessions = await nextStart.SessionsAsync();
            Assert.True(sessions.Ok);
            Assert.Single(sessions.Value.sessions);
            // The renewal rotated the refresh token, and the store now holds the new one.
            Assert.NotEqual(first, store.Saved.refreshToken);
        }

        [Fact]
        public async Task SignedOutFromAnotherDeviceEndsTheSession()
        {
            CloudApiClient desk = await _cloud.Member("Dan");
            CloudApiClient laptop = _cloud.Client();
            Assert.True((await laptop.Session.SignInAsync("dan@example.test", StandIn.Password, "Laptop")).Ok);
            SessionList listed = (await desk.SessionsAsync()).Value;
            Assert.Equal(2, listed.sessions.Count);
            // current marks the caller's own session, so the other session is the laptop's.
            SessionInfo other = listed.sessions.Find(s => !s.current);
            Assert.True((await desk.RevokeSessionAsync(other.id)).Ok);
            // The laptop's token is refused, its renewal too, so it is signed out here as well.
            Assert.Equal("not_signed_in", (await laptop.SessionsAsync()).Result.Code);
            Assert.False(laptop.Session.IsSignedIn);
        }

        [Fact]
        public async Task ATokenTheCloudNeverIssuedIsRefused()
        {
            CloudApiClient client = _cloud.Client();
            // Restore's result is not checked here. The test only needs the client to hold a token
            // the cloud never issued.
            client.Session.Restore(new SessionSnapshot { refreshToken = "made-up", account = new AccountSummary { id = "x" } });
            CloudValue<FriendList> friends = await client.FriendsAsync();
            Assert.Equal("not_signed_in", friends.Result.Code);
            Assert.False(client.Session.IsSignedIn);
        }

        [Fact]
        public async Task AServerErrorOnRenewalKeepsTheSignIn()
        {
            MemoryStore store = new MemoryStore();
            await _cloud.Member("Eve", store);
            HttpCloudTransport failing = new HttpCloudTransport(_cloud.Server.BaseUrl, "1.0", new RefreshFails());
            CloudSession session = new CloudSession(failing, null);
            session.Restore(store.Saved);
            CloudValue<SessionList> sessions = await new CloudApiClient(session, failing).SessionsAsync();
            // A 503 on renewal comes back as server_error rather than not_signed_in. It is not
            // taken as a refusal, so the sign-in is kept for a later try.
            Assert.Equal("server_error", sessions.Result.Code);
            Assert.True(session.IsSignedIn);
        }

        [Fact]
        public async Task ProfileIsSavedAndReadBack()
        {
            CloudApiClient client = await _cloud.Member("Fay");
            ProfileSyncRequest newer = new ProfileSyncRequest { displayName = "Fay", handedness = Handedness.Left, updatedUtc = DateTime.UtcNow };
            // A request stamped now is newer than the stored profile, so the client's copy is
            // kept.
            Assert.False((await client.SyncProfileAsync(newer)).Value.serverWon);
            // A request a day old loses to the stored profile. The server sends back its own copy,
            // which still has the Left handedness saved just before.
            ProfileSyncResponse stale = (await client.SyncProfileAsync(new ProfileSyncRequest { updatedUtc = DateTime.UtcNow.AddDays(-1) })).Value;
            Assert.True(stale.serverWon);
            Assert.Equal(Handedness.Left, stale.profile.handedness);

            // The player profile is an opaque JSON string that the cloud stores and returns
            // unchanged.
            Assert.True((await client.SavePlayerProfileAsync(new PlayerProfileDoc { profile = "{\"name\":\"Fay\"}" })).Ok);
            Assert.Equal("{\"name\":\"Fay\"}", (await client.PlayerProfileAsync()).Value.profile);
        }

        [Fact]
        public async Task ProblemReportIsReceived()
        {
            CloudValue<ProblemReportReceipt> receipt = await _cloud.Client().SendProblemReportAsync(new ProblemReport { description = "The ball vanished." });
            Assert.True(receipt.Ok);
            // The human-readable reference is derived from the report id, so the client can work
            // it out the same way.
            Assert.Equal(ProblemReportAnswers.ReferenceFor(receipt.Value.reportId), receipt.Value.reference);
        }

        [Fact]
        public async Task UpdateCheckRefusesADownloadTheReleaseKeysDidNotSign()
        {
            // A download entry whose signature no release key made. It is enough for Verify to
            // refuse the offer.
            _cloud.Server.Site.downloads.Add(new SiteDownload
            {
                platform = SiteDownload.Windows, url = "https://downloads.example.test/HomeNine-9.9.9-setup.exe", version = "9.9.9",
                sha256 = new string('a', 64), sizeBytes = 1024, signature = Convert.ToBase64String(new byte[384]),
            });
            // Site information needs no sign-in, so an anonymous client on a bare transport is
            // used.
            CloudValue<SiteInfo> site = await CloudApiClient.Anonymous(new HttpCloudTransport(_cloud.Server.BaseUrl)).SiteAsync();
            Assert.True(site.Ok);
            Assert.False(site.Value.paymentsLive);
            SiteDownload offer = SiteDownload.For(site.Value, SiteDownload.Windows);
            Assert.False(ReleaseSignature.Verify(offer));
            // GameUpdate.Refusal gives the player the reason for turning the offer down. It starts
            // with the signature message.
            Assert.StartsWith("The update isn't signed with the release key", GameUpdate.Refusal(offer, "1.0.0"));
        }

        [Fact]
        public async Task LicenceIsAskedForAndRefused()
        {
            CloudApiClient client = await _cloud.Member("Gus");
            // The device id is derived from a machine string, and this id is also what the licence
            // is evaluated against.
            string device = LicenseRules.DeviceIdFrom("test machine");
            CloudValue<LicenseResponse> answer = await client.LicenseAsync(new LicenseRequest { deviceId = device, platform = "linux" });
            Assert.True(answer.Ok);
            Assert.Equal(string.Empty, answer.Value.license);

            LicenseBook book = new LicenseBook();
            book.Put(client.Session.Account.id, answer.Value.license);
            // The empty licence is stored for the account, and evaluating it keeps the game locked
            // with NoLicense.
            LicenseAccess access = book.Evaluate(device, DateTime.UtcNow, LicenseKeys.Accepted(false));
            Assert.False(access.Open);
            Assert.Equal(LicenseLock.NoLicense, access.Lock);
            // A token the keys never signed is held but opens nothing.
            book.Put("someone", "HN1.e30.AA");
            Assert.Equal(LicenseLock.NoLicense, book.Evaluate(device, DateTime.UtcNow, LicenseKeys.Accepted(true)).Lock);

            // Renewing the made-up token is refused with the licence rules' own error code rather
            // than a general one.
            CloudValue<LicenseResponse> renewed = await client.RenewLicenseAsync(new LicenseRenewRequest { license = "HN1.e30.AA", deviceId = device });
            Assert.Equal(LicenseRules.ErrorCode, renewed.Result.Code);
        }

        /// <summary>Passes everything through to the stand-in except a renewal, which answers 503.</summary>
        sealed class RefreshFails : DelegatingHandler
        {
            public RefreshFails() : base(new HttpClientHandler()) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only this exact path is intercepted. It answers 503 with a plain body.
                if (request.RequestUri.AbsolutePath == "/v1/auth/refresh")
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("busy") });
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

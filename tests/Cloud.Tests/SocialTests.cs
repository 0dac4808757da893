using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using Xunit;

namespace Cloud.Tests
{
    public sealed class SocialTests : IDisposable
    {
        readonly StandIn _cloud = new StandIn();

        public void Dispose() => _cloud.Dispose();

        /// <summary>
        /// Takes two signed-in clients through a full friend request. The first client's code is
        /// read, the other adds it in its formatted form, and the first finds the request first in
        /// its incoming list and accepts it. Each step asserts, so a failure points at the step
        /// that broke rather than at a later list check.
        /// </summary>
        internal static async Task MakeFriends(CloudApiClient one, CloudApiClient other)
        {
            string code = (await one.FriendsAsync()).Value.code;
            Assert.Equal(AddFriendReceipt.SentOutcome, (await other.AddFriendAsync(LobbyRules.FormatCode(code))).Value.outcome);
            FriendRequestView incoming = (await one.FriendsAsync()).Value.incoming[0];
            Assert.Equal(other.Session.Account.id, incoming.accountId);
            Assert.True((await one.AcceptFriendAsync(incoming.id)).Ok);
        }

        [Fact]
        public async Task FriendCodeRequestAcceptList()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            CloudApiClient bob = await _cloud.Member("Bob");
            // A three-letter code, and Ann adding her own unformatted code, are both refused with
            // invalid_request.
            Assert.Equal("invalid_request", (await bob.AddFriendAsync("ABC")).Result.Code);
            Assert.Equal("invalid_request", (await ann.AddFriendAsync((await ann.FriendsAsync()).Value.code)).Result.Code);
            await MakeFriends(ann, bob);
            Assert.Equal("Ann", (await bob.FriendsAsync()).Value.friends[0].displayName);
            Assert.Equal("Bob", (await ann.FriendsAsync()).Value.friends[0].displayName);
            // Accepting the request clears it, so Bob, who sent it, has nothing left outgoing.
            Assert.Empty((await bob.FriendsAsync()).Value.outgoing);
        }

        [Fact]
        public async Task MatchCreatedAcceptedLeft()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            CloudApiClient bob = await _cloud.Member("Bob");
            string courseId = (await ann.SaveCourseAsync(PlayTests.Course("Match Links"))).Value.Summary.id;
            // 48 hours is accepted here, while 5 hours is refused with invalid_request at the end
            // of the test. The invite list makes Bob an invited player.
            CloudValue<MatchView> made = await ann.CreateMatchAsync(new CreateMatchRequest
            {
                courseId = courseId, hours = 48, invite = new List<string> { bob.Session.Account.id },
            });
            Assert.True(made.Ok, made.Result.Message);
            Assert.Equal("Ann's match", made.Value.match.name);
            string id = made.Value.match.id;
            Assert.Equal(MatchRules.Invited, (await bob.MyMatchesAsync()).Value.matches[0].you);
            Assert.True((await bob.AcceptMatchAsync(id)).Ok);
            Assert.Equal(MatchRules.Accepted, (await ann.MatchAsync(id)).Value.players.Find(p => p.accountId == bob.Session.Account.id).state);
            Assert.True((await bob.LeaveMatchAsync(id)).Ok);
            Assert.Equal(MatchRules.Left, (await bob.MatchAsync(id)).Value.match.you);
            // Leaving a second time is answered as a conflict, not ignored.
            Assert.Equal("conflict", (await bob.LeaveMatchAsync(id)).Code);
            Assert.Equal("invalid_request", (await ann.CreateMatchAsync(new CreateMatchRequest { courseId = courseId, hours = 5 })).Result.Code);
        }

        [Fact]
        public async Task LobbyCreatedJoinedAndALiveMessagePassed()
        {
            CloudApiClient ann = await _cloud.Member("Ann");
            CloudApiClient bob = await _cloud.Member("Bob");
            LobbyView lobby = (await ann.CreateLobbyAsync(new CreateLobbyRequest())).Value;
            Assert.True((await ann.InviteToLobbyAsync(lobby.code, new[] { bob.Session.Account.id })).Ok);
            Assert.Equal(lobby.code, (await bob.LobbyInvitesAsync()).Value.invites[0].code);
            // An unknown code answers not_found. The real code is then passed in its formatted
            // form, and the join returns both players.
            Assert.Equal("not_found", (await bob.JoinLobbyAsync("ZZZZ-ZZZZ", Handedness.Right)).Result.Code);
            Assert.Equal(2, (await bob.JoinLobbyAsync(LobbyRules.FormatCode(lobby.code), Handedness.Left)).Value.players.Count);

            // Each link is given the session's token method itself, not a token read now.
            using (LobbyLink host = new LobbyLink(_cloud.Server.BaseUrl, lobby.code, ann.Session.AccessTokenAsync))
            using (LobbyLink guest = new LobbyLink(_cloud.Server.BaseUrl, lobby.code, bob.Session.AccessTokenAsync))
            {
                await Until(() => guest.State == LobbyLinkState.Connected && host.State == LobbyLinkState.Connected);
                guest.Send(new LobbyMessage { t = LobbyRules.Ready, ready = true });
                LobbyMessage seen = null;
                await Until(() =>
                {
                    // Each poll's messages are checked in turn. The wait ends only once a state
                    // message shows Bob ready, so any earlier state messages are passed over.
                    foreach (LobbyMessage m in host.Poll())
                        if (m.t == LobbyRules.State && m.lobby.Player(bob.Session.Account.id).ready) seen = m;
                    return seen != null;
                });
                // No course is chosen yet, so the host's start is refused with the shared rule's words.
                host.Send(LobbyMessage.Of(LobbyRules.Start));
                LobbyMessage refused = null;
                await Until(() => (refused = host.Poll().Find(m => m.t == LobbyRules.Refused)) != null);
                Assert.Equal("Choose a course first.", refused.reason);
            }
        }

        [Fact]
        public void AnIdlePlayerDoesNotHoldTheRoundOpen()
        {
            var lobby = new LobbyView { state = LobbyRules.Playing, holeCount = 2 };
            lobby.players.Add(new LobbyPlayer { displayName = "Ann", connected = true, strokes = new List<int> { 4, 5 } });
            // Bob's second hole shows 0 strokes, yet he is marked idle, so the round still counts
            // as finished with Ann's two holes played.
            lobby.players.Add(new LobbyPlayer { displayName = "Bob", connected = true, idle = true, strokes = new List<int> { 6, 0 } });
            Assert.True(LobbyRules.AllFinished(lobby));
        }

        /// <summary>
        /// Checks the condition up to 100 times, 50 ms apart, so a condition still false after
        /// about five seconds fails the test.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            bool ok = false;
            for (int i = 0; i < 100 && !(ok = done()); i++)
                await Task.Delay(50);
            Assert.True(ok);
        }
    }
}

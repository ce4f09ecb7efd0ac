// The online services after sign-in: PlayerStatusManager and UdpGameTransport against the stand-in
// social socket, game server (UDP) and donation socket.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.MenuSocial;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Multiplayer
{
    /// <summary>
    /// The "Game" collection keeps xUnit from running these tests in parallel with the other
    /// classes in that collection. Every test here drives the static MultiplayerNetwork state and
    /// the shared GameFixture.
    /// </summary>
    [Collection("Game")]
    public sealed class OnlineServicesTests
    {
        private readonly GameFixture _fixture;

        public OnlineServicesTests(GameFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for each test, so this Reset runs before every test.
            fixture.Reset();
        }

        [Fact]
        public void SignInConnectsAllServicesAndReconnectsTheSocialSocket()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me);
            Assert.Equal("online", me.Status);
            Assert.True(MultiplayerNetwork.connected);
            Assert.Equal(me.Id, MultiplayerNetwork.player.ID);

            // The old transport is kept so the wait below can tell a new transport from it. The
            // reconnect must put a different, ready object into webSocketClient, and the game
            // server client must be ready as well.
            UdpGameTransport dropped = psm.webSocketClient;
            dropped.DestroyWS();
            Net.Until(() => psm.webSocketClient != dropped && psm.webSocketClient?.IsReadyToSend == true
                && psm.gameServerClient?.IsReadyToSend == true, "no reconnect");
        }

        [Fact]
        public void ASocialSocketDropInARoomKeepsTheGameServerLink()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me);
            MultiplayerNetwork.CreateRoom("drop_" + me.Id, new RoomOptions { MaxPlayers = 2 }, null);
            Net.Until(() => MultiplayerNetwork.inRoom, "not in the room");
            // The game transport is taken before the social drop so that Assert.Same can later
            // show the social reconnect left this same object in place.
            UdpGameTransport game = psm.gameServerClient;

            UdpGameTransport dropped = psm.webSocketClient;
            dropped.DestroyWS();
            Net.Until(() => psm.webSocketClient != dropped && psm.webSocketClient?.IsReadyToSend == true, "no reconnect");
            // Ten more engine frames give any late teardown of the game link a chance to happen
            // before the asserts run.
            EngineLoop.RunFrames(10, 0.1f);
            Assert.Same(game, psm.gameServerClient);
            Assert.True(game.IsReadyToSend);
            Assert.True(MultiplayerNetwork.inRoom);
        }

        [Fact]
        public void StatusesOfWatchedFriendsFollowTheSocialSocket()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me);
            Peer friend = Peer.Social(_fixture, Net.NewUser(_fixture));
            int id = friend.User.Id;

            // The friend's id is put on the watch list here, and the waits below expect his
            // statuses to arrive after this request.
            psm.RequestFriendsStatusUpdate(new[] { id });
            Net.Until(() => psm.GetPlayerStatus(id) == "online", "friend not online");
            // The friend changes his own status with a raw set_status message on his social
            // socket.
            friend.Send(new JObject { ["type"] = "set_status", ["status"] = "afk" });
            Net.Until(() => psm.GetPlayerStatus(id) == "afk", "no status_update");
            Assert.Equal("Отошёл", psm.GetRussianStatus(psm.GetPlayerStatus(id)));
            // Destroying the friend's socket, with no sign-out, must still make him offline for
            // the watcher.
            friend.Transport.DestroyWS();
            Net.Until(() => psm.GetPlayerStatus(id) == "offline", "friend still online");

            // The wait reads the User record rather than the manager, so it passes only once the
            // new status has been stored.
            psm.SetStatus("afk");
            Net.Until(() => me.Status == "afk", "own status not stored");
        }

        [Fact]
        public void PingIsMeasuredOnTheSocialSocketAndInARoomOnTheGameServer()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me);
            Net.Until(() => psm.GetSocialPingMs() > 0, "no social ping");
            Assert.InRange(psm.GetMenuDisplayPingMs(), 1, 900);
            // No game ping is measured outside a room, so it is 0 here. Creating a room below is
            // what makes it positive.
            Assert.Equal(0, psm.GetGamePingMs());

            MultiplayerNetwork.CreateRoom("ping_" + me.Id, new RoomOptions { MaxPlayers = 2 }, null);
            Net.Until(() => psm.GetGamePingMs() > 0, "no game ping in the room");
        }

        [Fact]
        public void BanFoundByThePeriodicCheckDisconnects()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me);
            // The ban is written straight into the store, so the client can only learn of it
            // through the manager's periodic check, which must set forceDisconnect.
            _fixture.Store.SetBan(me.Id, 2, "test", 60);
            Assert.True(EngineLoop.RunUntil(() => psm.forceDisconnect, 20f, 0.3f), "no ban kick");
            // Thirty more frames let the kick close the social socket. A null webSocketClient
            // counts as not ready through ?? false.
            EngineLoop.RunFrames(30, 0.3f);
            Assert.False(psm.webSocketClient?.IsReadyToSend ?? false);
        }

        [Fact]
        public void DevStatusComesFromTheGameServerAndFollowsDemotion()
        {
            PlayerStatusManager psm = Net.SignIn(_fixture, out User me, adminLevel: 3);
            Assert.Equal(3, psm.DevAdminLevel);
            Assert.True(psm.HasDevAccess());

            // Lowering the level in the store changes nothing on the client until
            // RequestDevStatusCheck asks again.
            _fixture.Store.SetAdminLevel(me.Id, 0);
            psm.RequestDevStatusCheck();
            Net.Until(() => !psm.HasDevAccess(), "demotion not applied");
        }

        [Fact]
        public void PartyLobbyMessagesOnTheSocialSocketAndCasualMatchmakingOnTheGameServer()
        {
            // Both lobby peers are bare social connections of new users, with no
            // PlayerStatusManager. Each step waits for the message the other side must receive.
            Peer leader = Peer.Social(_fixture, Net.NewUser(_fixture));
            Peer member = Peer.Social(_fixture, Net.NewUser(_fixture));
            leader.Transport.CreateLobby("public", "cs", "Sand Yards");
            string lobbyId = (string)leader.WaitFor("create_lobby_response")["lobbyId"];
            member.Transport.JoinLobby(lobbyId);
            leader.WaitFor("lobby_member_joined", m => (int)m["userId"] == member.User.Id);
            member.Transport.SendLobbyMessage("ready", member.User.Nickname);
            leader.WaitFor("lobby_message", m => (string)m["message"] == "ready");
            leader.Transport.StartMatch();
            member.WaitFor("match_starting", m => (string)m["lobbyId"] == lobbyId);

            // The map pool sent with each request holds a single map, and the match start must
            // name it.
            var pool = new JArray(new JObject { ["index"] = 1, ["name"] = "Sand Yards" });
            Peer first = Peer.Game(_fixture, leader.User);
            Peer second = Peer.Game(_fixture, member.User);
            first.Transport.StartMatchmaking("casual_tr", pool);
            // Alone in the casual_tr queue, the first player only gets searching. The second
            // request completes the pair, and both players must receive the same matchId.
            Assert.Equal("searching", (string)first.WaitFor("matchmaking_response")["status"]);
            second.Transport.StartMatchmaking("casual_tr", pool);
            JObject start = second.WaitFor("mm_match_start");
            Assert.Equal((string)start["matchId"], (string)first.WaitFor("mm_match_start")["matchId"]);
            Assert.Equal("Sand Yards", (string)start["mapName"]);
        }

        [Fact]
        public void TheLobbysMemberCardShowsTheLeadersNameAvatarAndMiniBackground()
        {
            User me = Net.NewUser(_fixture);
            // A new 4 by 4 texture encoded as PNG gives valid image bytes. The fixture serves them
            // under its files path for both the avatar and the mini background.
            byte[] png = new Texture2D(4, 4).EncodeToPNG();
            _fixture.Store.Files["lm_" + me.Id + ".png"] = (png, "image/png");
            me.ProfileImage = me.MiniBgUrl = _fixture.Servers.HttpUrl + "/files/lm_" + me.Id + ".png";
            me.MiniBgOn = true;
            Menu menu = MenuClient.SignedIn(_fixture, me);

            // The menu's lobby, made with its own buttons, shows a card (the menu's prefab) for its leader.
            menu.createLobbyButton.onClick.Invoke();
            menu.publicLobbyTypeButton.onClick.Invoke();
            LobbyMember card = null;
            // The card is captured inside the wait's lambda and matched by member id, because it
            // appears only some frames after the button clicks.
            Net.Until(() => (card = menu.lobbyMembersContent.GetComponentsInChildren<LobbyMember>().FirstOrDefault(m => m.GetMemberId() == me.Id)) != null,
                "no card of the leader");
            Assert.Equal(me.Nickname, card.nameText.text);
            // The name is checked at once, but the avatar and the background are loaded over HTTP,
            // so the test waits for both.
            Net.Until(() => card.avatarImage.texture != null && card.miniProfileBackgroundImage.sprite != null, "no avatar or background");
            Assert.True(card.leaderLobbyGlow.enabled);
        }
    }
}

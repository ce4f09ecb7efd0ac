// The room layer (MultiplayerNetwork, MultiplayerHandler, NetworkView) of a signed-in player, with a
// second player's UdpGameTransport in the same room of the stand-in game server.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Multiplayer
{
    /// <summary>A scene script that listens to the room callbacks.</summary>
    public sealed class CallbackLog : MultiplayerBehaviour
    {
        /// <summary>
        /// Calls keeps the callbacks in the order they arrive. The tests either compare it as an
        /// exact sequence or search it for one entry.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public override void OnCreatedRoom() => Calls.Add("created");
        public override void OnJoinedRoom() => Calls.Add("joined");
        public override void OnCreateRoomFailed(object[] codeAndMsg) => Calls.Add("create failed");
        public override void OnPlayerConnected(MultiplayerPlayer newPlayer) => Calls.Add("connected " + newPlayer.ID);
        public override void OnPlayerDisconnected(MultiplayerPlayer otherPlayer) => Calls.Add("disconnected " + otherPlayer.ID);
        public override void OnReceivedRoomListUpdate() => Calls.Add("list");
        public override void OnLeftRoom() => Calls.Add("left");
        /// <summary>
        /// The changed keys are joined by commas, so "room props gm" means the change held the gm
        /// key alone.
        /// </summary>
        public override void OnRoomPropertiesChanged(Hashtable changed) => Calls.Add("room props " + string.Join(",", changed.Keys));
    }

    /// <summary>A prefab script with an RPC.</summary>
    public sealed class RpcProbe : MonoBehaviour
    {
        public readonly List<string> Hits = new List<string>();

        /// <summary>
        /// view.RPC("Hit", ...) reaches this private method by name, and info.sender supplies the
        /// ID that the tests expect in each entry of Hits.
        /// </summary>
        [NetworkRpc]
        private void Hit(int value, NetworkMessageInfo info) => Hits.Add(value + " from " + info.sender.ID);
    }

    [Collection("Game")]
    public sealed class RoomTests
    {
        private readonly GameFixture _fixture;
        private readonly User _me;
        private readonly string _room;

        /// <summary>
        /// Each test signs in again and takes a room named after the new user. It registers MpCrate
        /// with NetworkView, RpcProbe and NetworkTransformView, the parts used by the spawn, RPC
        /// and sync tests.
        /// </summary>
        public RoomTests(GameFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
            Net.SignIn(fixture, out _me);
            _room = "room_" + _me.Id;
            Resources.Register("MpCrate", SceneBuilder.Prefab("MpCrate", typeof(NetworkView), typeof(RpcProbe), typeof(NetworkTransformView)));
        }

        private void JoinOrCreate(bool mapLoaded = true)
        {
            // MaxPlayers 4 leaves space for the peers the tests add. The gm property is what the
            // listing check and the room-props callback look for.
            MultiplayerNetwork.JoinOrCreateRoom(_room, new RoomOptions { MaxPlayers = 4, CustomRoomProperties = new Hashtable { { "gm", "TDM" } } }, null);
            Net.Until(() => MultiplayerNetwork.inRoom, "not in the room");
            // The callback test passes false, so Net.MapLoaded is skipped there.
            if (mapLoaded)
                Net.MapLoaded();
        }

        private Peer JoinPeer()
        {
            // A second user speaks raw messages to the game server. Waiting for gn_joined_room
            // makes sure the join is complete before the test goes on.
            Peer peer = Peer.Game(_fixture, Net.NewUser(_fixture));
            peer.Send(new JObject { ["type"] = "gn_join_or_create_room", ["roomName"] = _room, ["maxPlayers"] = 4 });
            peer.WaitFor("gn_joined_room");
            return peer;
        }

        [Fact]
        public void CreateJoinListAndLeaveCallTheBehaviours()
        {
            // The log is placed in the scene before joining, so it catches created, joined and the
            // room-property callback in that order.
            CallbackLog log = new GameObject("log").AddComponent<CallbackLog>();
            JoinOrCreate(false);
            Assert.Equal(new[] { "created", "joined", "room props gm" }, log.Calls);
            // The player who creates the room becomes its master client.
            Assert.True(MultiplayerNetwork.isMasterClient);

            Peer other = JoinPeer();
            Net.Until(() => log.Calls.Contains("connected " + other.User.Id) && MultiplayerNetwork.playerList.Length == 2, "no OnPlayerConnected", other);
            MultiplayerNetwork.GetRoomList();
            // The listing must show both players and the gm property set when the room was
            // created.
            Net.Until(() => MultiplayerNetwork.cachedRoomList.Any(r => r.Name == _room && r.PlayerCount == 2 && (string)r.CustomProperties["gm"] == "TDM"),
                "room not listed");
            Assert.Contains("list", log.Calls);
            // Creating a room under a name that is already taken must fail through
            // OnCreateRoomFailed.
            MultiplayerNetwork.CreateRoom(_room, new RoomOptions { MaxPlayers = 4 }, null);
            Net.Until(() => log.Calls.Contains("create failed"), "no OnCreateRoomFailed");

            MultiplayerNetwork.LeaveRoom();
            Net.Until(() => !MultiplayerNetwork.inRoom && log.Calls.Last() == "left", "no OnLeftRoom");
            // Once this client leaves, the server makes the remaining peer master, so the rejoin
            // below comes back as an ordinary player.
            other.WaitFor("gn_master_changed", m => (int)m["newMasterId"] == other.User.Id);
            MultiplayerNetwork.JoinRoom(_room);
            Net.Until(() => MultiplayerNetwork.inRoom && MultiplayerNetwork.playerList.Length == 2, "no rejoin");
            Assert.False(MultiplayerNetwork.isMasterClient);
            other.Send(new JObject { ["type"] = "gn_leave_room" });
            // When the peer leaves, the client must get OnPlayerDisconnected and become master
            // again.
            Net.Until(() => log.Calls.Contains("disconnected " + other.User.Id) && MultiplayerNetwork.isMasterClient, "no OnPlayerDisconnected");
        }

        [Fact]
        public void NetworkObjectsSpawnAndGoOnBothSidesAndReachLateJoiners()
        {
            // The early peer creates the room and spawns a crate with view id 9001 before this
            // client joins. The client must therefore receive it when it joins.
            Peer early = Peer.Game(_fixture, Net.NewUser(_fixture));
            early.Send(new JObject { ["type"] = "gn_create_room", ["roomName"] = _room, ["maxPlayers"] = 4 });
            early.WaitFor("gn_joined_room");
            early.Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = "MpCrate", ["viewId"] = 9001, ["pos"] = new JArray(1, 2, 3), ["rot"] = new JArray(0, 0, 0, 1),
                ["instantiationData"] = new JArray(MultiplayerStream.SerializeValue("crate")) });
            JoinOrCreate();
            // The late-joining client must rebuild the crate at its position, with the early peer
            // as owner.
            Net.Until(() => NetworkView.Find(9001) is NetworkView crate && crate != null
                && crate.transform.position == new Vector3(1, 2, 3) && crate.ownerId == early.User.Id,
                "late join did not spawn the early player's object", early);
            // instantiationData arrives deserialized as the plain string.
            Assert.Equal(new object[] { "crate" }, NetworkView.Find(9001).instantiationData);

            GameObject mine = MultiplayerNetwork.Instantiate("MpCrate", new Vector3(4, 0, 0), Quaternion.identity, 0);
            int viewId = mine.GetComponent<NetworkView>().viewID;
            // A local Instantiate is passed on to the peer as gn_instantiate under the view's id.
            early.WaitFor("gn_instantiate", m => (int)m["viewId"] == viewId);
            // A scene object also carries its instantiationData to the peer, serialized with
            // MultiplayerStream.
            int sceneViewId = MultiplayerNetwork.InstantiateSceneObject("MpCrate", Vector3.zero, Quaternion.identity, 0, new object[] { "prop" }).GetComponent<NetworkView>().viewID;
            early.WaitFor("gn_instantiate", m => (int)m["viewId"] == sceneViewId && m["instantiationData"] is JArray data && (string)MultiplayerStream.DeserializeValue(data[0]) == "prop");
            Peer late = JoinPeer();
            // A peer that joins afterwards is sent the client's object, with the client as its
            // owner.
            late.WaitFor("gn_instantiate", m => (int)m["viewId"] == viewId && (int)m["ownerId"] == _me.Id);

            // Destroy works both ways: the local one is sent as gn_destroy, and a peer's
            // gn_destroy removes 9001 here.
            MultiplayerNetwork.Destroy(mine);
            early.WaitFor("gn_destroy", m => (int)m["viewId"] == viewId);
            early.Send(new JObject { ["type"] = "gn_destroy", ["viewId"] = 9001 });
            Net.Until(() => NetworkView.Find(9001) == null, "remote destroy not applied", early, late);
        }

        [Fact]
        public void RpcsAndStateSyncCrossTheServer()
        {
            JoinOrCreate();
            Peer other = JoinPeer();
            GameObject mine = MultiplayerNetwork.Instantiate("MpCrate", Vector3.zero, Quaternion.identity, 0);
            NetworkView view = mine.GetComponent<NetworkView>();

            view.RPC("Hit", NetworkTargets.All, 7);
            // An RPC to All runs on the sender at once, with no wait, and carries the sender's own
            // ID.
            Assert.Equal(new[] { "7 from " + _me.Id }, mine.GetComponent<RpcProbe>().Hits);
            JObject rpc = other.WaitFor("gn_rpc");
            // The peer sees the view id, method, target name and sender id in the relayed gn_rpc.
            Assert.Equal(new object[] { view.viewID, "Hit", "All", _me.Id }, new object[] { (int)rpc["viewId"], (string)rpc["method"], (string)rpc["target"], (int)rpc["senderId"] });

            other.Send(new JObject { ["type"] = "gn_instantiate", ["prefab"] = "MpCrate", ["viewId"] = 9002, ["pos"] = new JArray(0, 0, 0), ["rot"] = new JArray(0, 0, 0, 1) });
            Net.Until(() => NetworkView.Find(9002) != null, "no remote object", other);
            GameObject theirs = NetworkView.Find(9002).gameObject;
            // The peer's RPC to Others runs here and carries the peer's own id.
            other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = 9002, ["method"] = "Hit", ["target"] = "Others", ["params"] = new JArray(MultiplayerStream.SerializeValue(9)) });
            Net.Until(() => theirs.GetComponent<RpcProbe>().Hits.Contains("9 from " + other.User.Id), "remote RPC not run", other);

            mine.transform.position = new Vector3(5, 1, -2);
            // Moving the object is enough for the client to send its state. The wait finds the
            // position in the compact JSON of data.
            JObject state = other.WaitFor("gn_serialize", m => (int)m["viewId"] == view.viewID && m["data"].ToString(Newtonsoft.Json.Formatting.None).Contains("[5.0,1.0,-2.0]"));
            // That state is sent back under 9002, so the peer's object must reach the same
            // position, within 0.01.
            other.Send(new JObject { ["type"] = "gn_serialize", ["viewId"] = 9002, ["data"] = state["data"] });
            Net.Until(() => Vector3.Distance(theirs.transform.position, new Vector3(5, 1, -2)) < 0.01f, "remote state not applied", other);
        }

        [Fact]
        public void PlayerAndRoomPropertiesAndTheirExtensionsReachTheOtherSide()
        {
            JoinOrCreate();
            Peer other = JoinPeer();
            MultiplayerNetwork.player.SetTeam(MultiplayerTeams.Team.blue);
            MultiplayerNetwork.player.AddScore(5);
            MultiplayerNetwork.player.AddKill(2);
            // Team blue shows up as 2 and the score as 5, each in some player-props change. The
            // kill count is not checked on the peer.
            other.WaitFor("gn_player_props_changed", m => (int?)m["props"]?["team"] == 2);
            other.WaitFor("gn_player_props_changed", m => (int?)m["props"]?["score"] == 5);
            // A team score travels to the peer as a room property.
            MultiplayerTeams.Team.red.SetTeamScore(3);
            other.WaitFor("gn_room_props_changed");

            // Team 1, set from the peer's side, is read back here as red, together with kills 4
            // and deaths 1.
            other.Send(new JObject { ["type"] = "gn_set_player_props", ["targetPlayerId"] = other.User.Id, ["props"] = new JObject { ["team"] = 1, ["kills"] = 4, ["deaths"] = 1 } });
            // The peer sets the blue score to 6, while red must stay at the 3 set above.
            other.Send(new JObject { ["type"] = "gn_set_room_props", ["props"] = new JObject { [TeamPropertyKeys.TeamBlueScoreProp] = 6 } });
            MultiplayerPlayer them = null;
            Net.Until(() => (them = MultiplayerPlayer.Find(other.User.Id)) != null && them.GetKills() == 4
                && MultiplayerTeams.Team.blue.GetTeamScore() == 6, "remote properties not applied", other);
            Assert.Equal(MultiplayerTeams.Team.red, them.GetTeam());
            Assert.Equal(1, them.GetDeaths());
            Assert.Equal(3, MultiplayerTeams.Team.red.GetTeamScore());
        }
    }
}

// Fire on the project's own room server: `host -- server` in a process of its own, as README starts it, and the client
// on it with the menu's test-server toggle on. The server traces the shots and counts the rounds on its own clock, the
// wall clock, so these frames run in real time.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TallaFen.Tests.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;
using Hud = TallaFen.TS.UI.InGameUI;

namespace TallaFen.Tests.Multiplayer
{
    [Collection("Game")]
    public class RoomServerFireTests : RoomServerMatchTestBase
    {
        public RoomServerFireTests(GameFixture fixture, ITestOutputHelper output) : base(fixture, output)
        {
        }

        [Fact]
        public void AHeldRifleFiresItsClipShotByShotAndKillsThePlayerInFront()
        {
            Match.Join(_fixture, "TDM");
            Assert.True(MultiplayerNetwork.IsServerAuthoritativeTdmRoom);
            Transform me = Match.ChooseTeam(red: true).transform;
            // He buys at his spawn once the shop can open (the match on, in his buy zone; on a desktop no button shows it).
            Assert.True(Net.RealtimeUntil(() => TallaFen.TS.UI.ShopMenu.instance.CanUseShopButton(), 20f), "shop closed, match active: " + TallaFen.TS.Gameplay.GameManager.instance.MatchActive);
            PlayerWeapon rifle = Match.Buy(Match.Rifle).CurrentWeapon.GetComponent<PlayerWeapon>();
            // The other player's client joins the blue team; the server puts his body at his team's spawn, in front.
            Peer other = Peer.Game(_fixture, Net.NewUser(_fixture), MultiplayerSettings.LoadFromResources().TestServerUdpPort);
            PlayerStats victim = other.JoinWithBody(MultiplayerNetwork.room.Name, MultiplayerTeams.Team.blue, Vector3.zero).GetComponent<PlayerStats>();
            bool Live(Func<bool> condition, float seconds) => Net.RealtimeUntil(() => { other.Transport.PollUdpPing(); return condition(); }, seconds);

            // He turns to him with the mouse, walks up to him (W), close, and turns to him again.
            Mouse mouse = Mouse.current = new Mouse();
            Vector3 To() => victim.transform.position - me.position;
            float Off() => Mathf.DeltaAngle(me.eulerAngles.y, Mathf.Atan2(To().x, To().z) * Mathf.Rad2Deg);
            void Face()
            {
                for (float perPixel = 0f, px = 10f; Mathf.Abs(Off()) > 0.5f; px = Off() / perPixel)
                {
                    float before = Off();
                    mouse.MoveTo(mouse.position.ReadValue() + new Vector2(px, 0f));
                    Live(() => false, 0.1f);
                    perPixel = (before - Off()) / px;
                }
            }
            Face();
            Keyboard.current = new Keyboard();
            Keyboard.current.Press(Key.W);
            Assert.True(Live(() => Vector3.Distance(me.position, victim.transform.position) < 3f, 20f), "walked to " + me.position);
            Keyboard.current.Release(Key.W);
            Live(() => false, 0.5f);
            Keyboard.current = null;
            Face();

            // He holds the left button: the clip counts down one round a shot at the rifle's rate, reloads when empty, and
            // the other player dies.
            var clip = new List<int> { rifle.Ammoleft };
            float started = Time.unscaledTime;
            mouse.Press(mouse.leftButton);
            Assert.True(Live(() =>
            {
                if (rifle.Ammoleft != clip[clip.Count - 1])
                    clip.Add(rifle.Ammoleft);
                return rifle.isReloading;
            }, 20f), "no reload: " + string.Join(" ", clip));
            float emptied = Time.unscaledTime - started;
            Assert.True(Live(() => !rifle.isReloading, 20f), "reload not done");
            Assert.Equal(30, rifle.Ammoleft);
            // A bot of the public room, which shares the map on the server, may stand between for a while: he holds on.
            Live(() => !victim.isAlive, 20f);
            Match.ReleaseFire();
            _out.WriteLine(string.Join(" ", clip) + " in " + emptied + " s");
            Assert.Equal(new[] { 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 }, clip);
            Assert.InRange(emptied, 2.9f, 6f);
            Assert.False(victim.isAlive);
            Assert.Equal(1, MultiplayerNetwork.player.GetKills());

            // The killfeed's row comes from the client that decides the death, the victim's: his client sends it to all, as this
            // client does at its own death, and spawns his new body (the room server puts it at his team's spawn). The HUD counts
            // the team's point, which the room server sends as the room's property.
            int Rows(string victimNick) => UnityEngine.Object.FindObjectsByType<KillfeedEntry>(FindObjectsSortMode.None).Count(k => k.VictimNicknameText.text.Contains(victimNick));
            int Sent() => other.Received.Count(m => (string)m["type"] == "gn_rpc" && (string)m["method"] == "RPC_ShowKillfeedEntry");
            other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = victim.PlayerPhotonView.viewID, ["method"] = "RPC_ShowKillfeedEntry", ["target"] = "All",
                ["senderId"] = other.User.Id, ["params"] = new JArray(new object[] { MultiplayerNetwork.player.NickName, other.User.Nickname, Match.Rifle, rifle.WeaponName,
                MultiplayerNetwork.player.ID, other.User.Id }.Select(MultiplayerStream.SerializeValue)) });
            Assert.True(Live(() => Rows(other.User.Nickname) == 1 && Hud.instance.RedTeamScoreText.text == "1", 20f),
                "rows " + Rows(other.User.Nickname) + ", HUD score " + Hud.instance.RedTeamScoreText.text);
            Assert.Equal(0, Sent());
            GameObject body = other.Respawn(victim.gameObject, MultiplayerTeams.Team.blue);

            // Back on the server, he fires back (the server traces his shots from his body) until this player dies; while a bot
            // of the public room stands between, this player steps to the side.
            int view = body.GetComponent<NetworkView>().viewID;
            JObject State() => other.Received.LastOrDefault(m => (string)m["type"] == "gn_player_state" && (int)m["viewId"] == view && (bool)m["alive"]);
            Assert.True(Live(() => State() != null, 20f), "he is not back");
            PlayerStats mine = me.GetComponent<PlayerStats>();
            for (int shot = 1; shot <= 30 && mine.isAlive; shot++)
            {
                JArray at = (JArray)State()["pos"];
                Vector3 aim = (me.position + Vector3.up * 1.2f - new Vector3((float)at[0], (float)at[1] + 1.6f, (float)at[2])).normalized;
                other.Send(new JObject { ["type"] = "gn_player_input", ["viewId"] = view, ["seq"] = shot, ["yaw"] = Quaternion.LookRotation(aim).eulerAngles.y });
                Live(() => !mine.isAlive, 0.1f);
                other.Send(new JObject { ["type"] = "gn_player_fire", ["viewId"] = view, ["weaponId"] = Match.Rifle, ["seq"] = shot, ["direction"] = new JArray(aim.x, aim.y, aim.z) });
                Live(() => !mine.isAlive, 0.15f);
                if (shot % 5 == 0 && mine.PlayerHealth == 100)
                {
                    Keyboard.current = new Keyboard();
                    Keyboard.current.Press(Key.D);
                    Live(() => false, 0.3f);
                    Keyboard.current = null;
                }
            }
            Assert.False(mine.isAlive, "health " + mine.PlayerHealth);
            float died = Time.unscaledTime;
            Assert.True(Live(() => Rows(MultiplayerNetwork.player.NickName) == 1 && Sent() == 1 && Hud.instance.BlueTeamScoreText.text == "1", 20f),
                "rows " + Rows(MultiplayerNetwork.player.NickName) + ", sent " + Sent() + ", HUD score " + Hud.instance.BlueTeamScoreText.text);

            // He is back within the room's respawn time and stays alive; his killer's body stands on his client.
            PlayerStats Mine() => Match.LocalPlayer?.GetComponent<PlayerStats>();
            Assert.True(Live(() => Mine() != mine && Mine()?.isAlive == true, 7f), "not back");
            _out.WriteLine("back in " + (Time.unscaledTime - died) + " s");
            Assert.False(Live(() => !Mine().isAlive, 1.5f), "died again");
            Assert.Equal(1, Sent());
            Assert.True(body != null && body.activeInHierarchy && body.GetComponent<PlayerStats>().isAlive, "the killer's body is gone or down");
        }
    }
}

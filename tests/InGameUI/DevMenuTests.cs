using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.InGameUI
{
    /// <summary>
    /// The developer menu in a match. The admin level is the one the stand-in game server answers to
    /// check_dev from the store (fixture.Store.SetAdminLevel); nothing here sets it on the client.
    /// </summary>
    [Collection("Game")]
    public class DevMenuTests : Gameplay.MatchTestBase
    {
        /// <summary>
        /// Kept for its Store, through which the tests set admin levels and read users' gold, skins
        /// and bans.
        /// </summary>
        private readonly GameFixture fixture;

        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor runs before each one.
        /// </summary>
        public DevMenuTests(GameFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : base(fixture, output)
        {
            this.fixture = fixture;
            // SpeedBoost, KeepInventoryOnDrop and IsMenuOpen are read and written on the
            // DevModMenu type itself, so a switch left on by an earlier test would still be on
            // without this reset.
            DevModMenu.ForceDisableAllCheats();
        }

        private static void PressF6()
        {
            // A fresh device has no keys held from earlier input.
            Keyboard.current = new Keyboard();
            Keyboard.current.Press(Key.F1 + 5);
            // Three frames give the menu's per-frame code a chance to read the press before the
            // device is taken away.
            EngineLoop.RunFrames(3);
            // With no current keyboard, later frames read no keys from this device.
            Keyboard.current = null;
        }

        /// <summary>
        /// Level 0 must leave the menu shut and level 1 must open it, so 1 is the lowest level
        /// tried that opens.
        /// </summary>
        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void F6OpensTheMenuOnlyForALevelTheServerVerified(int level, bool opens)
        {
            // Join returns only once the client's AdminLevel equals the stored level, so the press
            // below is judged against the server's answer.
            InMatch.Join(fixture, level);

            PressF6();

            Assert.Equal(opens, DevModMenu.IsMenuOpen);
            // The refused case must also fail quietly: no exception logged by the engine loop may
            // have DevModMenu in its stack trace, and the == true treats a null trace as no match.
            Assert.Empty(EngineLoop.Exceptions.Where(e => e.StackTrace?.Contains("DevModMenu") == true));
        }

        [Fact]
        public void TheMenuClosesWhenTheServerTakesTheLevelAway()
        {
            var user = InMatch.Join(fixture, 1);
            PressF6();
            Assert.True(DevModMenu.IsMenuOpen);

            // Only the store changes; the client has to learn the new level from the server.
            fixture.Store.SetAdminLevel(user.Id, 0);

            Assert.True(EngineLoop.RunUntil(() => !DevModMenu.IsMenuOpen, 20f, 0.1f));
            // The closing follows the client's own level dropping to 0, not just a timeout.
            Assert.Equal(0, DevModAccess.AdminLevel);
        }

        [Fact]
        public void AModeratorBansAPlayerForATypedReasonAndTimeAndGrantsGoldAndASkinFromTheMenu()
        {
            var user = InMatch.Join(fixture, 5);
            var target = new Peer(fixture, "blue");
            target.SpawnBody(new Vector3(0f, 0f, 5f));
            // Taken before any grant, so the check below can expect exactly gold + 250.
            int gold = fixture.Store.GetUser(user.Id).Gold;
            PressF6();

            GUIUser.Click("Баны");
            // The row's label is the nickname, two spaces, then "ID:" and the id, and it must
            // match the menu's text exactly.
            GUIUser.Click(target.User.Nickname + "  ID:" + target.User.Id);
            GUIUser.Type("Причина:", "wallhack");
            // Hours 2 and minutes 30 make 2 × 60 + 30 = 150 minutes, the duration asserted after
            // the ban.
            GUIUser.Type("Часы:", "2");
            GUIUser.Type("Мин:", "30");
            GUIUser.Click("⏱ Временный бан");
            GUIUser.Click("Эконом");
            // The typed amount drives the buttons under it; the +250 G button below credits the
            // moderator's own account, as the check on user.Id's gold shows.
            GUIUser.Type("Сумма (для кнопок ниже):", "250");
            GUIUser.Click("+250 G");
            GUIUser.Click("Скины");
            GUIUser.Click("Frost");
            GUIUser.Click("ВЫДАТЬ СКИН");
            // Read after the skin grant and before the +1000 grant, so targetGold is the base for
            // that grant.
            var banned = fixture.Store.GetUser(target.User.Id);
            int targetGold = banned.Gold;
            GUIUser.Click("Игроки");
            GUIUser.Click("+1000G этому игроку");

            // The ban, both gold grants and the skin arrive asynchronously, so they are polled
            // together; BanState 2 follows the temporary-ban button, and template 1 is the Frost
            // skin clicked above.
            Assert.True(EngineLoop.RunUntil(() => banned.BanState == 2 && fixture.Store.GetUser(user.Id).Gold == gold + 250 && banned.Skins.Any(s => s.TemplateId == 1)
                && banned.Gold == targetGold + 1000, 20f));
            Assert.Equal(150, banned.BanDurationMinutes);
            Assert.Equal("wallhack", banned.BanReason);
            // The target's client hears of both grants, which name it, as GameManager reads them to reload its gold and inventory.
            target.WaitFor("dev_currency_changed", m => (int)m["targetUserId"] == target.User.Id);
            target.WaitFor("dev_skin_granted", m => (int)m["targetUserId"] == target.User.Id);

            // The moderator, back in the main menu, is the target of another moderator's grants (sent as the developer menu
            // sends them): his gold and inventory show them at once.
            var other = new Peer(fixture, "red");
            // The second peer gets level 5, because the grants it sends below stand for another
            // moderator's.
            fixture.Store.SetAdminLevel(other.User.Id, 5);
            InMatch.PressPause();
            InMatch.Button(InMatch.Find<PauseMenuPanelBindings>().MainPanel, "LeaveButton").onClick.Invoke();
            // The main menu counts as back once its scene is active and its timer text reads 0:00.
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && Menu.Instance?.passTimeText.text == "0:00", 20f), "menu not back");
            // Snapshot taken in the main menu, so the +500 check is relative to what the inventory
            // shows there.
            int money = Inventory.instance.money;
            other.Send(new JObject { ["type"] = "dev_mod_action", ["action"] = "add_gold", ["targetUserId"] = user.Id, ["delta"] = 500 });
            other.Send(new JObject { ["type"] = "dev_mod_action", ["action"] = "add_skin", ["targetUserId"] = user.Id, ["skinTemplateId"] = 0 });
            // Both grants must show in the running client's Inventory without a restart or reload.
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.money == money + 500 && Inventory.instance.skinsInInventory.Values.Any(s => s.id == 0), 20f));
        }

        [Fact]
        public void MatchControlReachesTheRoom()
        {
            InMatch.Join(fixture, 5);
            var other = new Peer(fixture, "blue");

            DevModMenuActions.BmForceFreezePhase();

            // The freeze order reaches the room as a dev_mod_action with action bm_set_phase and
            // phase "freeze".
            Assert.Equal("freeze", (string)other.WaitFor("dev_mod_action", m => (string)m["action"] == "bm_set_phase")["phase"]);
        }

        [Fact]
        public void ForceKillAndRoomChatReachTheOtherPlayer()
        {
            InMatch.Join(fixture, 5);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            var body = other.SpawnBody(new Vector3(0f, 0f, 5f));

            DevModMenuActions.ForceKillPlayer(body);
            DevModMenuActions.SendRoomChat("stop camping", "gold", false);

            // The kill goes out as a gn_rpc naming the other player's id; the room chat goes out
            // as a dev_mod_action whose text is the typed line.
            other.WaitFor("gn_rpc", m => (string)m["method"] == "DevMod_ForceKillRpc" && (int)m["targetPlayerId"] == other.User.Id);
            Assert.Equal("stop camping", (string)other.WaitFor("dev_mod_action", m => (string)m["action"] == "room_chat")["text"]);
        }

        [Fact]
        public void TheRoomShowsADevChatLineOnlyFromAPlayerWithTheLevel()
        {
            InMatch.Join(fixture, 5);
            var other = new Peer(fixture, "blue");
            var view = TallaFen.TS.Gameplay.GameManager.instance.GameManagerPhotonView;
            string Chat() => string.Join("|", TallaFen.TS.UI.InGameUI.instance.GetGlobalChatHistoryLines());

            // A level-0 peer sends the same RPC the menu uses, with its own senderId and the text
            // and false as parameters.
            other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = view.viewID, ["method"] = "RPC_DevBroadcastChat", ["target"] = "All", ["buffered"] = false,
                ["senderId"] = other.User.Id, ["params"] = new JArray("hello from a player", false) });
            // RunUntil must run its whole two-second limit without the line appearing, which
            // proves the room dropped it.
            Assert.False(EngineLoop.RunUntil(() => Chat().Contains("hello from a player"), 2f));
            view.RPC("RPC_DevBroadcastChat", NetworkTargets.All, "hello from the dev", false);
            // Checked at once, without polling, so the level-5 sender's own line must be in the
            // chat history as soon as the RPC call returns.
            Assert.Contains("hello from the dev", Chat());
        }

        [Fact]
        public void SpeedBoostWorksOnlyWhileTheServerGrantsTheLevel()
        {
            // Level 4 allows the speed boost, while the 3 set later removes it.
            var user = InMatch.Join(fixture, 4);
            var move = InMatch.Spawn().PlayerMovementController;
            float walk = move.walkSpeed;
            PressF6();

            DevModMenu.SpeedBoost = true;
            EngineLoop.RunFrames(2);
            // Two frames after the switch, walk speed is the base times SpeedMultiplier, compared
            // to 3 decimal places.
            Assert.Equal(walk * DevModMenu.SpeedMultiplier, move.walkSpeed, 3);

            fixture.Store.SetAdminLevel(user.Id, 3);
            // The server's new answer must reach the client before the speed is checked.
            Assert.True(EngineLoop.RunUntil(() => DevModAccess.AdminLevel == 3, 20f, 0.1f));
            EngineLoop.RunFrames(2);
            // The switch stays on, yet the speed returns to its base once the level no longer
            // allows it.
            Assert.Equal(walk, move.walkSpeed, 3);
        }

        [Fact]
        public void SpamDropThrowsWeaponsOnlyWhileGIsHeld()
        {
            InMatch.Join(fixture, 5);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            PressF6();
            GUIUser.Click("Дроп");
            GUIUser.Click("Авто-спам дроп оружия");
            // The click only counts once KeepInventoryOnDrop has turned on.
            Assert.True(EngineLoop.RunUntil(() => DevModMenu.KeepInventoryOnDrop, 5f));
            PressF6();

            // The transport's handler adds to Received under this same lock, so reads take it too.
            bool Dropped() { lock (other.Received) return other.Received.Any(m => (string)m["type"] == "gn_weapon_dropped"); }
            // With the toggle on but no key held, two seconds must pass without a drop.
            Assert.False(EngineLoop.RunUntil(Dropped, 2f));
            Keyboard keyboard = Keyboard.current = new Keyboard();
            // The key is pressed and not released, so it is still held while the drops are polled.
            keyboard.Press(Key.A + 6);
            Assert.True(EngineLoop.RunUntil(Dropped, 5f));
            Keyboard.current = null;
        }

        [Fact]
        public void TheDropTabsChatPresetsCanBeClickedAndItsDropButtonDropsOnce()
        {
            InMatch.Join(fixture, 5);
            InMatch.Spawn();
            var other = new Peer(fixture, "blue");
            PressF6();
            GUIUser.Click("Дроп");
            GUIUser.Click("GG");
            GUIUser.Click("Дроп текущего оружия");

            other.WaitFor("dev_mod_action", m => (string)m["action"] == "room_chat" && ((string)m["text"]).StartsWith("GG."));
            other.WaitFor("gn_weapon_dropped");
            // Thirty extra frames give any second drop time to arrive before the count is checked.
            EngineLoop.RunFrames(30);
            lock (other.Received) Assert.Single(other.Received, m => (string)m["type"] == "gn_weapon_dropped");
        }

        [Fact]
        public void SavedNickColourIsPublishedAndTheMenuPlaysTheOwnBackdropVideo()
        {
            // FF0000 is read as an RGB hex colour, which the check below expects as Color.red.
            PlayerPrefs.SetString("DevModMenuConfig", "{\"nickColor\":\"FF0000\"}");
            Directory.CreateDirectory(DevModExternalAssets.DevModFolderPath);
            // Sixteen zero bytes are enough, since only the VideoPlayer's URL is checked, not
            // playback.
            File.WriteAllBytes(Path.Combine(DevModExternalAssets.DevModFolderPath, "modmenu_bg.mp4"), new byte[16]);
            InMatch.Join(fixture, 3);

            // The colour must come back through TryGetNickColor for the local player, meaning it
            // was published and read back.
            Assert.True(EngineLoop.RunUntil(() => DevModAppearance.TryGetNickColor(MultiplayerNetwork.player, out Color c) && c == Color.red, 20f));
            PressF6();
            // Any VideoPlayer in the scene passes if its URL ends with the file written above.
            Assert.Contains(Object.FindObjectsByType<UnityEngine.Video.VideoPlayer>(FindObjectsSortMode.None), v => v.url.EndsWith("/modmenu_bg.mp4"));
        }
    }
}

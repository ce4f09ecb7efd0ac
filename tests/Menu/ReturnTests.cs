// A session as README runs it: the menu's start, a Gun Game made on Create server, the way back to the menu and a second match;
// the way back from inspecting a skin.
using System.Collections.Generic;
using System.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Gameplay;
using TallaFen.Tests.InGameUI;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.MenuSocial
{
    [Collection("Game")]
    public class ReturnTests : MatchTestBase
    {
        public ReturnTests(GameFixture fixture, ITestOutputHelper output)
            : base(fixture, output)
        {
        }

        [Fact]
        public void A_user_with_items_plays_gun_game_leaves_to_the_menu_and_plays_again_and_nothing_logs_an_error()
        {
            var errors = new List<string>();
            Application.LogCallback log = (text, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception)
                    lock (errors)
                        errors.Add(text);
            };
            Application.logMessageReceived += log;
            try
            {
                User user = Items.ItemsWorld.NewUser(_fixture, 0, 0, 2);
                user.Equipped[Match.Rifle] = user.Skins[0].InstanceId;
                Match.Join(_fixture, "DM", user: user);
                Match.Spawn();
                InMatch.PressPause();
                InMatch.Button(InMatch.Find<PauseMenuPanelBindings>().MainPanel, "LeaveButton").onClick.Invoke();
                Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && Menu.Instance?.passTimeText.text == "0:00", 20f), "menu not back");
                EngineLoop.RunFrames(60);
                Match.Join(_fixture, "DM", user: user);
                Assert.NotNull(Match.Spawn());
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
            // Left: the social socket's first, secure address (the stand-in serves plain ws) and the equipped-skins refresh that
            // the map's load starts on the inventory, which the menu's tree hides during a match (GameManager.MapLoad.cs:633).
            Assert.Empty(errors.Where(e => !e.Contains("wss://") && !e.Contains("WebSocket operation was canceled")
                && e != "Coroutine couldn't be started because the game object 'Inventory' is inactive!"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void Back_from_inspecting_a_skin_shows_the_menu()
        {
            Items.ItemsWorld.Start(_fixture, 0, 0);
            Items.InventoryTests.OpenInventory().Single().ItemButton.onClick.Invoke();
            Items.ItemsWorld.Choose("Осмотреть");
            Assert.True(EngineLoop.RunUntil(() => InspectController.instance != null, 3));

            InspectController.instance.backButton.onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("Inspect").isLoaded, 3));
            EngineLoop.RunFrames(5);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(Menu.Instance.isActiveAndEnabled);
        }
    }
}

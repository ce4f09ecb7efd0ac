// Skins in a match: the skins a user equipped in the menu are on his weapons, and the other players' clients see them.
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.Tests.Gameplay;
using TallaFen.Tests.InGameUI;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace TallaFen.Tests.Items
{
    [Collection("Game")]
    public class MatchSkinsTests : MatchTestBase
    {
        public MatchSkinsTests(GameFixture fixture, ITestOutputHelper output)
            : base(fixture, output)
        {
        }

        /// <summary>The texture that a model's renderer shows (none while the model is the body's empty weapon slot, before the weapon comes).</summary>
        private static Texture Painted(GameObject model) => model.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial.mainTexture;

        /// <summary>A call's argument as the game server carries it (its type and value).</summary>
        private static JObject Arg(string type, JToken value) => new JObject { ["t"] = type, ["v"] = value };

        [Fact]
        public void The_equipped_knife_and_rifle_skins_are_on_the_weapons_in_a_match_and_the_other_players_see_them()
        {
            // Redline (rifle) and Fade (knife), equipped earlier in the menu: the backend keeps them.
            User user = ItemsWorld.NewUser(_fixture, 0, 0, 2);
            user.Equipped[Match.Rifle] = user.Skins[0].InstanceId;
            user.Equipped[Match.Knife] = user.Skins[1].InstanceId;
            Match.Join(_fixture, "TDM", user: user);
            // The player's weapons take the equipped skins at his spawn once the backend's list has come (the menu does not wait for it).
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance.skinsLoaded, 20), "equipped skins not loaded");
            Skin[] skins = Inventory.instance.skins;
            var other = new Peer(_fixture, "blue");

            PlayerWeaponManager wm = Match.ChooseTeam(red: true).GetComponent<PlayerWeaponManager>();
            Assert.Same(skins[2].skinTexture, Painted(wm.PlayerInventory.Single(w => w.GetComponent<PlayerWeapon>().WeaponID == Match.Knife)));
            wm = Match.Buy(Match.Rifle);
            Assert.Same(skins[0].skinTexture, Painted(wm.CurrentWeapon));
            // The rifle in hand goes to the other players' clients with its skin.
            other.WaitFor("gn_rpc", m => (string)m["method"] == "SetThirdPersonWeapon"
                && JToken.DeepEquals(m["params"], new JArray(Arg("i", Match.Rifle), Arg("b", true), Arg("i", 0))));

            // The other player takes his Frost rifle in hand: his model here carries it.
            GameObject body = other.SpawnBody(new Vector3(0f, 0f, 30f)).gameObject;
            other.Send(new JObject { ["type"] = "gn_rpc", ["viewId"] = body.GetComponent<PlayerStats>().PlayerPhotonView.viewID, ["method"] = "SetThirdPersonWeapon",
                ["target"] = "AllBuffered", ["buffered"] = true, ["senderId"] = other.User.Id, ["params"] = new JArray(Arg("i", Match.Rifle), Arg("b", true), Arg("i", 1)) });
            PlayerThirdPersonController view = body.GetComponent<PlayerThirdPersonController>();
            Assert.True(EngineLoop.RunUntil(() => view.ThirdPersonWorldWeapon != null && Painted(view.ThirdPersonWorldWeapon) == skins[1].skinTexture, 20f));
        }
    }
}

// A part of the host's scene table: what a match needs: GameManager's data in "Loading" and the map scenes, the map's layout.
using System;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        // The map's parts that carry scripts: the floor, each team's spawn and buy zone, plant sites A and B.
        private static readonly (string Scene, string[][] Objects)[] MatchObjects =
        {
            ("Sand Yards", new[]
            {
                new[] { "UnityEngine.BoxCollider" },
                new[] { "TallaFen.TS.Gameplay.BmTeamSpawnZone" },
                new[] { "TallaFen.TS.Gameplay.BmTeamSpawnZone" },
                new[] { "TallaFen.TS.Gameplay.BmBuyZone" },
                new[] { "TallaFen.TS.Gameplay.BmBuyZone" },
                new[] { "TallaFen.TS.Gameplay.BombZone" },
                new[] { "TallaFen.TS.Gameplay.BombZone" },
            }),
        };

        private static readonly (string Owner, string Field, string[] Scripts)[] MatchPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] MatchLayout = { };

        /// <summary>The weapon table's ids (WeaponDefinition.weaponId); 4 is GameManager.PlayerSecondaryWeapon's default.</summary>
        public const int Knife = 0, Rifle = 1, HeGrenade = 2, Bomb = 3, Pistol = 4, FlashGrenade = 5, SmokeGrenade = 6;

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void MatchData(string scene, IList<Component> objects)
        {
            GameManager gm = objects.OfType<GameManager>().FirstOrDefault();
            if (gm == null)
            {
                return;
            }
            // The modes, each played by its behaviour on the GameTypeHolder; a mode's button is named after its code.
            Transform holder = gm.transform.Find("GameTypeHolder");
            GameType Mode(string name, string code, Type behaviour) => new GameType
            {
                GameTypeFullName = name, GameTypeLoadName = code, buttonName = code, availableMapIndices = new[] { 0 },
                GameTypeBehaviour = (Behaviour)holder.GetComponent(behaviour),
            };
            gm.GameTypeList = new[]
            {
                Mode("Team Deathmatch", "TDM", typeof(TDM)), Mode("Gun Game", "DM", typeof(GG)), Mode("Bomb", "BM", typeof(BombModeGameLogic)),
                Mode("Stalker", "SG", typeof(StalkerManager)), Mode("Безумный Санта", "new2027", typeof(New2027MadSantaGameLogic)),
            };
            // Per mode, in GameTypeList's order: minutes and score. The menu starts on the first entries
            // (SetTimeLimit(0)), which a room made on the create-server panel takes: a short match.
            gm.TimeLimits = new[] { 0.5f, 0.5f, 20f, 10f, 5f };
            gm.ScoreLimits = new[] { 50, 30, 8, 10, 10 };
            gm.MapList = new[] { new MapSettings { MapName = "Sand Yards" } };
            // The fallback loading panel is stored hidden (LoadingScreenPanel is the one shown).
            gm.LoadingPanel.SetActive(false);
            // Gun game: a kill moves the player on to the next weapon; a kill with the last one wins.
            holder.GetComponent<GG>().GungameWeaponOrder = new[] { Rifle, Pistol, Knife };

            // Every team plays the one player model; the network layer instantiates it by its name.
            GameObject player = PlayerPrefab();
            Resources.Register(player.name, player);
            gm.RedTeamPlayerModels = new[] { new PlayerModelPair { gameModel = player } };
            gm.BlueTeamPlayerModels = new[] { new PlayerModelPair { gameModel = player } };
            gm.NoneTeamPlayerModels = new[] { new PlayerModelPair { gameModel = player } };
            gm.RedTeamModelChances = new[] { 1f };
            gm.BlueTeamModelChances = new[] { 1f };
            gm.NoneTeamModelChances = new[] { 1f };

            gm.weaponAssets = new[]
            {
                Weapon(Knife, "Knife", WeaponClass.Knife, w => { w.Damage = 50; w.WeaponRange = 2f; w.FirstModeFireRate = 0.5f; }),
                Weapon(Rifle, "AK-47", WeaponClass.Rifle, w => { w.Damage = 30; w.WeaponRange = 150f; }),
                Grenade(HeGrenade, "HE Grenade", GrenadeKind.HE),
                Weapon(Bomb, "Bomb", WeaponClass.Bomb, null),
                Weapon(Pistol, "Glock", WeaponClass.Pistol, w => { w.Damage = 20; w.ClipSize = w.Ammoleft = 20; w.CurrentMode = PlayerWeapon.WeaponType.semi; }),
                Grenade(FlashGrenade, "Flash Grenade", GrenadeKind.Flash),
                Grenade(SmokeGrenade, "Smoke Grenade", GrenadeKind.Smoke),
            };
            gm.RebuildRuntimeWeaponTable();
            gm.BombWeaponID = Bomb;

            if (scene == "Sand Yards")
            {
                Map(gm, objects);
            }
        }

        /// <summary>
        /// The player's prefab as its file holds it: one body controller that the scripts share, the camera with the
        /// look, no weapon in hand; the weapon manager and interactables stay off until GameManager spawns the local player.
        /// </summary>
        private static GameObject PlayerPrefab()
        {
            GameObject player = SceneBuilder.Prefab("Player", typeof(CharacterController), typeof(NetworkView), typeof(PlayerStats),
                typeof(PlayerMovementController), typeof(PlayerThirdPersonController), typeof(PlayerWeaponManager), typeof(PlayerInteractables));
            CharacterController body = player.GetComponent<CharacterController>();
            foreach (CharacterController extra in player.GetComponentsInChildren<CharacterController>(true).Where(c => c != body))
            {
                UnityEngine.Object.DestroyImmediate(extra.gameObject);
            }
            var move = player.GetComponent<PlayerMovementController>();
            var weapons = player.GetComponent<PlayerWeaponManager>();
            move.controller = player.GetComponent<PlayerStats>().PlayerCharacterController = weapons.PlayerCharacterController = body;
            // The root stands at the feet: the body's 2 m capsule above it, the eye at 1.6 m.
            body.center = Vector3.up;
            Transform eye = move.PlayerCamera;
            eye.localPosition = Vector3.up * 1.6f;
            eye.gameObject.AddComponent<Camera>().tag = "MainCamera";
            move.PlayerMouseLook = eye.gameObject.AddComponent<MouseLook>();
            UnityEngine.Object.DestroyImmediate(player.GetComponent<PlayerThirdPersonController>().PlayerCamera.gameObject);
            player.GetComponent<PlayerThirdPersonController>().PlayerCamera = eye;
            weapons.CurrentWeapon = null;
            weapons.enabled = false;
            player.GetComponent<PlayerInteractables>().enabled = false;
            return player;
        }

        /// <summary>A weapon of the table: its first-person prefab (the PlayerWeapon that fires), the model others see and the one dropped on the ground.</summary>
        private static WeaponDefinition Weapon(int id, string name, WeaponClass type, Action<PlayerWeapon> setup)
        {
            PlayerWeapon fp = SceneBuilder.Prefab(name, typeof(PlayerWeapon)).GetComponent<PlayerWeapon>();
            fp.WeaponID = id;
            fp.WeaponName = name;
            fp.WeaponType1 = type;
            setup?.Invoke(fp);
            WeaponDefinition def = ScriptableObject.CreateInstance<WeaponDefinition>();
            def.name = name;
            def.weaponId = id;
            def.weapon = new Weapon
            {
                WeaponName = name, WeaponType = type, FirstPersonPrefab = fp.gameObject, canAim = type == WeaponClass.Rifle,
                ThirdPersonPrefab = SceneBuilder.Prefab(name + "_TP"), WorldDropPrefab = SceneBuilder.Prefab(name + "_World", typeof(BoxCollider)),
            };
            return def;
        }

        /// <summary>A grenade of the table: its world prefab is what flies, lies and goes off.</summary>
        private static WeaponDefinition Grenade(int id, string name, GrenadeKind kind)
        {
            WeaponDefinition def = Weapon(id, name, WeaponClass.Grenade, w => w.CurrentMode = PlayerWeapon.WeaponType.semi);
            GameObject world = SceneBuilder.Prefab(name + "_World", typeof(SphereCollider), typeof(Rigidbody), typeof(GrenadeWorldBehaviour));
            world.GetComponent<SphereCollider>().radius = 0.05f;
            world.GetComponent<GrenadeWorldBehaviour>().Kind = kind;
            def.weapon.GrenadeWorldPrefab = world;
            return def;
        }

        /// <summary>
        /// "Sand Yards": a flat yard; the red (T) spawn at the south end, the blue (CT) spawn 30 m north, plant site A between
        /// them and B to the east, deathmatch points around. The spawn points are tagged as the client finds them; the map's
        /// own GameManager names them for the dedicated server, whose GameManager it is.
        /// </summary>
        private static void Map(GameManager gm, IList<Component> objects)
        {
            BoxCollider floor = objects.OfType<BoxCollider>().First();
            floor.name = "Floor";
            floor.size = new Vector3(400f, 1f, 400f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);

            GameObject Point(string tag, Vector3 at, float yaw)
            {
                var point = new GameObject(tag);
                point.tag = tag;
                point.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
                return point;
            }
            gm.RedTeamSpawns = new[] { Point("RedTeamSpawn", new Vector3(0f, 0f, 0f), 0f) };
            gm.BlueTeamSpawns = new[] { Point("BlueTeamSpawn", new Vector3(0f, 0f, 30f), 180f) };
            gm.DeathMatchSpawns = new[]
            {
                Point("DeathMatchSpawn", new Vector3(-30f, 0f, -30f), 45f), Point("DeathMatchSpawn", new Vector3(30f, 0f, 60f), 225f),
                Point("DeathMatchSpawn", new Vector3(30f, 0f, -30f), 315f), Point("DeathMatchSpawn", new Vector3(-30f, 0f, 60f), 135f),
            };

            // Each team's spawn zone and buy zone lie around its spawn point.
            BmTeamSpawnZone[] spawns = objects.OfType<BmTeamSpawnZone>().ToArray();
            BmBuyZone[] buys = objects.OfType<BmBuyZone>().ToArray();
            for (int i = 0; i < 2; i++)
            {
                Transform at = (i == 0 ? gm.RedTeamSpawns : gm.BlueTeamSpawns)[0].transform;
                spawns[i].name = i == 0 ? "RedSpawnZone" : "BlueSpawnZone";
                spawns[i].team = i == 0 ? BmTeamSpawnZone.SpawnTeam.Red : BmTeamSpawnZone.SpawnTeam.Blue;
                spawns[i].zoneSize = new Vector3(8f, 2.5f, 8f);
                spawns[i].transform.SetPositionAndRotation(at.position + Vector3.up * 1.25f, at.rotation);
                buys[i].name = i == 0 ? "RedBuyZone" : "BlueBuyZone";
                buys[i].team = i == 0 ? BmBuyZone.BuyTeam.Red : BmBuyZone.BuyTeam.Blue;
                buys[i].useTransformScale = false;
                buys[i].zoneSize = new Vector3(12f, 3f, 12f);
                buys[i].transform.SetPositionAndRotation(at.position + Vector3.up * 1.5f, at.rotation);
            }

            // The plant sites: A 12 m north of the red spawn, B off to the east.
            BombZone[] sites = objects.OfType<BombZone>().ToArray();
            sites[0].name = "SiteA";
            sites[0].zoneType = BombZone.ZoneType.A;
            sites[0].transform.position = new Vector3(0f, 1f, 12f);
            sites[0].transform.localScale = new Vector3(8f, 4f, 8f);
            sites[1].name = "SiteB";
            sites[1].zoneType = BombZone.ZoneType.B;
            sites[1].transform.position = new Vector3(40f, 1f, 15f);
            sites[1].transform.localScale = new Vector3(8f, 4f, 8f);
        }
    }
}

// A part of the host's scene table: what a match needs: GameManager's data in "Loading" and the map scenes, the maps' layouts ("Sand Yards" and the stalker course).
using System;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        /// <summary>The stalker mode's own map (its obstacle course and tile stages); the code names none, so this is its placeholder name.</summary>
        public const string StalkerCourse = "Stalker Course";

        // The map's parts that carry scripts: the scene camera (seen while the player is not spawned), the floor, a wall, the
        // training range's board, each team's spawn and buy zone, plant sites A and B. The stalker course: its scene camera, its
        // floor, a laser grid, the stage-2 finish, the map controller (stage spawn points), the stage-3 tile field and the
        // stage-4 tile track.
        private static readonly (string Scene, string[][] Objects)[] MatchObjects =
        {
            ("Sand Yards", new[]
            {
                new[] { "UnityEngine.Camera" },
                new[] { "UnityEngine.BoxCollider" },
                new[] { "UnityEngine.BoxCollider" },
                new[] { "TrainingMode", "UnityEngine.Canvas", "TallaFen.TS.Multiplayer.NetworkView" },
                new[] { "TallaFen.TS.Gameplay.BmTeamSpawnZone" },
                new[] { "TallaFen.TS.Gameplay.BmTeamSpawnZone" },
                new[] { "TallaFen.TS.Gameplay.BmBuyZone" },
                new[] { "TallaFen.TS.Gameplay.BmBuyZone" },
                new[] { "TallaFen.TS.Gameplay.BombZone" },
                new[] { "TallaFen.TS.Gameplay.BombZone" },
            }),
            (StalkerCourse, new[]
            {
                new[] { "UnityEngine.Camera" },
                new[] { "UnityEngine.BoxCollider" },
                new[] { "UnityEngine.BoxCollider", "TallaFen.TS.Gameplay.StalkerHazardTrigger" },
                new[] { "UnityEngine.BoxCollider", "TallaFen.TS.Gameplay.StalkerFinishTrigger" },
                new[] { "TallaFen.TS.Gameplay.StalkerMapController" },
                new[] { "TallaFen.TS.Gameplay.StalkerTilePlatform" },
                new[] { "TallaFen.TS.Gameplay.StalkerStage4TilePlatform" },
            }),
        };

        /// <summary>The weapon table's ids (WeaponDefinition.weaponId); 4 is GameManager.PlayerSecondaryWeapon's default.</summary>
        public const int Knife = 0, Rifle = 1, HeGrenade = 2, Bomb = 3, Pistol = 4, FlashGrenade = 5, SmokeGrenade = 6;

        /// <summary>Mad Santa's role weapons (New2027MadSantaMode.ApplyLocalLoadout): the hunters' snowball and the rifle of both roles.</summary>
        public const int Snowball = 14, MadSantaRifle = 23;

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void MatchData(string scene, IList<Component> objects)
        {
            // A map's scene camera, which GameManager finds by its name when the map loads.
            Camera sceneCamera = objects.OfType<Camera>().FirstOrDefault();
            if (sceneCamera != null)
            {
                sceneCamera.name = "SceneCamera";
            }
            if (scene == StalkerCourse)
            {
                Course(objects);
                return;
            }
            GameManager gm = objects.OfType<GameManager>().FirstOrDefault();
            if (gm == null)
            {
                return;
            }
            // The manager's scene camera is its scene's own (none in "Loading"), not an object of its own of that name.
            UnityEngine.Object.DestroyImmediate(gm.SceneCamera);
            gm.SceneCamera = sceneCamera != null ? sceneCamera.gameObject : null;
            // The modes, each played by its behaviour on the GameTypeHolder; a mode's button is named after its code.
            Transform holder = gm.transform.Find("GameTypeHolder");
            GameType Mode(string name, string code, Type behaviour, int map) => new GameType
            {
                GameTypeFullName = name, GameTypeLoadName = code, buttonName = code, availableMapIndices = new[] { map },
                GameTypeBehaviour = (Behaviour)holder.GetComponent(behaviour),
            };
            // The stalker mode plays on a map of its own (Menu.12: "SG / Stalker ... отдельная карта"), the others on Sand Yards.
            gm.GameTypeList = new[]
            {
                Mode("Team Deathmatch", "TDM", typeof(TDM), 0), Mode("Gun Game", "DM", typeof(GG), 0), Mode("Bomb", "BM", typeof(BombModeGameLogic), 0),
                Mode("Stalker", "SG", typeof(StalkerManager), 1), Mode("Безумный Санта", "new2027", typeof(New2027MadSantaGameLogic), 0),
            };
            // Per mode, in GameTypeList's order: minutes and score. The menu starts on the first entries
            // (SetTimeLimit(0)), which a room made on the create-server panel takes: a short match.
            gm.TimeLimits = new[] { 0.5f, 0.5f, 20f, 10f, 5f };
            gm.ScoreLimits = new[] { 50, 30, 8, 10, 10 };
            // Each map's minimap (the radar and its full map) is blank art.
            gm.MapList = new[]
            {
                new MapSettings { MapName = "Sand Yards", MinimapImage = MenuSprite() }, new MapSettings { MapName = StalkerCourse, MinimapImage = MenuSprite() },
            };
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
                // Mad Santa's own, which only its role loadout gives (its shop is closed): the hunters' snowball, a flash (by its name)
                // that freezes Santa and comes back after each throw, and the rifle that both roles hold.
                NotSold(Grenade(Snowball, "Flash Snowball", GrenadeKind.Flash)),
                NotSold(Weapon(MadSantaRifle, "Mad Santa Rifle", WeaponClass.Rifle, null)),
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
            // Stored switched off: EnsurePlayerCameraHierarchy switches the eye on for the local player only.
            eye.gameObject.SetActive(false);
            UnityEngine.Object.DestroyImmediate(player.GetComponent<PlayerThirdPersonController>().PlayerCamera.gameObject);
            player.GetComponent<PlayerThirdPersonController>().PlayerCamera = eye;
            // The first-person weapons are held at the eye's height (on the body: a bot switches its camera off): the holder
            // under the offset that each weapon sets, under the recoil holder.
            weapons.WeaponRecoilHolder.localPosition = eye.localPosition;
            weapons.WeaponOffsetTransform.SetParent(weapons.WeaponRecoilHolder, false);
            weapons.WeaponHolder.SetParent(weapons.WeaponOffsetTransform, false);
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
            // Both models carry blank art: a mesh with a plain material, which a skin paints.
            GameObject tp = SceneBuilder.Prefab(name + "_TP");
            BlankModel(fp.transform);
            BlankModel(tp.transform);
            def.weapon = new Weapon
            {
                WeaponName = name, WeaponType = type, FirstPersonPrefab = fp.gameObject, canAim = type == WeaponClass.Rifle,
                ThirdPersonPrefab = tp, WorldDropPrefab = SceneBuilder.Prefab(name + "_World", typeof(BoxCollider)),
            };
            return def;
        }

        /// <summary>A weapon that the red and blue teams may not buy, nor their bots take (GameManager.IsWeaponAllowedForTeam).</summary>
        private static WeaponDefinition NotSold(WeaponDefinition def)
        {
            def.canBuyRed = def.canBuyBlue = false;
            return def;
        }

        /// <summary>A model's blank art under its object: a mesh renderer with a plain material (no collider: shots pass it).</summary>
        private static GameObject BlankModel(Transform parent)
        {
            var model = new GameObject("Model", typeof(MeshFilter), typeof(MeshRenderer));
            model.transform.SetParent(parent, false);
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Blank" };
            return model;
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
        /// them and B to the east, deathmatch points around, a wall west of the spawns and the training range south-west.
        /// The spawn points are tagged as the client finds them; the map's own GameManager names them for the dedicated
        /// server, whose GameManager it is.
        /// </summary>
        private static void Map(GameManager gm, IList<Component> objects)
        {
            BoxCollider[] boxes = objects.OfType<BoxCollider>().ToArray();
            Box(boxes[0], "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            Box(boxes[1], "Wall", new Vector3(-20f, 2f, 5f), new Vector3(1f, 4f, 20f));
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

            // The training range: its board is a canvas in the world (1 px = 1 cm) with the shootable buttons on it, the
            // start button at eye height under a row of the others; the targets stand up in the spawn box beside it, so that
            // no shot at one passes the board. The mannequin's body collider is centred on its pivot, which stands 1 m up when
            // a target spawns.
            TrainingMode range = objects.OfType<TrainingMode>().First();
            range.name = "TrainingRange";
            range.transform.position = new Vector3(-15f, 1.6f, -20f);
            range.transform.localScale = Vector3.one * 0.01f;
            range.GetComponent<NetworkView>().viewID = 2; // the board's scene view, after the GameManager's (1)
            Button[] row = { range.StaticTargetButton, range.MovingTargetButton, range.ArmorButton, range.EasyButton, range.MediumButton, range.HardButton };
            for (int i = 0; i < row.Length; i++)
            {
                row[i].transform.localPosition = new Vector3((i - 2.5f) * 150f, 150f, 0f);
            }
            range.SpawnCenter = new Vector3(15f, 0f, -30f);
            range.MannequinPrefab.AddComponent<BoxCollider>().size = new Vector3(0.6f, 2f, 0.6f);
        }

        /// <summary>A spawn point tagged as the client finds it.</summary>
        private static GameObject Point(string tag, Vector3 at, float yaw)
        {
            GameObject point = Spot(tag, at, yaw);
            point.tag = tag;
            return point;
        }

        private static GameObject Spot(string name, Vector3 at, float yaw)
        {
            var spot = new GameObject(name);
            spot.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            return spot;
        }

        private static void Box(BoxCollider box, string name, Vector3 at, Vector3 size)
        {
            box.name = name;
            box.size = size;
            box.transform.position = at;
        }

        /// <summary>
        /// The stalker course: the start line (the teams' spawn points) at the south end of a 20 m wide floor, a laser grid
        /// over its west lane 10 m on, the stage-2 finish across it at 30 m. The stage-3 field (two tiles, its spawn point on
        /// the first) lies east of the course; the stage-4 track (five rows of ten tiles, each row one step further north)
        /// starts at the floor's north edge, its spawn point on the floor before the fourth tile of the first row.
        /// </summary>
        private static void Course(IList<Component> objects)
        {
            BoxCollider[] boxes = objects.OfType<BoxCollider>().ToArray();
            Box(boxes[0], "Floor", new Vector3(0f, -0.5f, 12.5f), new Vector3(20f, 1f, 45f));
            Point("RedTeamSpawn", new Vector3(-2f, 0f, 0f), 0f);
            Point("BlueTeamSpawn", new Vector3(2f, 0f, 0f), 0f);

            Box(boxes[1], "LaserGrid", new Vector3(-5f, 1.5f, 10f), new Vector3(8f, 3f, 0.5f));
            boxes[1].isTrigger = true;
            // The finish's trigger is its own collider; the wall that seals the passage behind it ("Block") has the same shape.
            StalkerFinishTrigger finish = objects.OfType<StalkerFinishTrigger>().First();
            Box(boxes[2], "Finish", new Vector3(0f, 1.5f, 30f), new Vector3(20f, 3f, 1f));
            SetSceneField(finish, "finishTrigger", boxes[2]);
            UnityEngine.Object.DestroyImmediate(((Component)SceneField(finish, "blockingCollider").GetValue(finish)).gameObject);
            var block = new GameObject("Block");
            block.transform.SetParent(finish.transform, false);
            block.AddComponent<BoxCollider>().size = boxes[2].size;
            SetSceneField(finish, "blockingCollider", block.GetComponent<BoxCollider>());

            Renderer Tile(Transform parent, Vector3 at)
            {
                GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                tile.transform.SetParent(parent, false);
                tile.transform.position = at;
                tile.transform.localScale = new Vector3(2f, 0.2f, 2f);
                Renderer r = tile.GetComponent<Renderer>();
                r.sharedMaterial = new Material((Shader)null);
                return r;
            }
            StalkerTilePlatform field = objects.OfType<StalkerTilePlatform>().First();
            SetSceneField(field, "platforms", new[] { Tile(field.transform, new Vector3(40f, -0.1f, 0f)), Tile(field.transform, new Vector3(43f, -0.1f, 0f)) });
            StalkerStage4TilePlatform track = objects.OfType<StalkerStage4TilePlatform>().First();
            var rows = (StalkerStage4TileRow[])SceneField(track, "rows").GetValue(track);
            for (int r = 0; r < StalkerStage4TilePlatform.RowCount; r++)
            {
                for (int c = 0; c < StalkerStage4TilePlatform.TilesPerRow; c++)
                {
                    rows[r].renderers[c] = Tile(track.transform, new Vector3(-11.25f + c * 2.5f, -0.1f, 36.5f + r * 3f));
                }
            }

            StalkerMapController map = objects.OfType<StalkerMapController>().First();
            SetSceneField(map, "stage3SpawnPoints", new[] { Spot("Stage3Spawn", new Vector3(40f, 0f, 0f), 0f).transform });
            SetSceneField(map, "stage4SpawnPoints", new[] { Spot("Stage4Spawn", new Vector3(-3.75f, 0f, 34f), 0f).transform });
        }
    }
}

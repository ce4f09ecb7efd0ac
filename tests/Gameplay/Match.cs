// A match as the program reaches it: a signed-in player whose PlayerStatusManager connects the game
// server; the DDOL GameManager that the "Loading" scene holds (built as the host's scene table
// builds it) with the data its scene file would hold (maps, game types, a player prefab, weapons);
// a room that the local player creates as master on the fixture's stand-in UDP game server, which
// makes GameManager load the map; and the map's layout (ground, spawn points) that a scene file would hold.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit.Abstractions;

namespace TallaFen.Tests.Gameplay
{
    using Hud = TallaFen.TS.UI.InGameUI;

    internal static class Match
    {
        public const int Knife = 0, Rifle = 1, HeGrenade = 2, Bomb = 3;

        public static User SignIn(GameFixture fixture)
        {
            string nick = "gp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            User user = fixture.Store.AddUser(nick + "@mail.test", "pw123456", nick);
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "manual", nick);
            PlayerStatusManager.EnsureExists();
            EngineLoop.RunUntil(() => MultiplayerNetwork.connected && PlayerStatusManager.Instance.gameServerClient != null
                && PlayerStatusManager.Instance.gameServerClient.IsReadyToSend, 5f);
            EngineLoop.RunFrames(5);
            return user;
        }

        /// <summary>The "Loading" scene's GameManager object and its GameTypeHolder (modes stored switched off), with the scene file's data.</summary>
        public static GameManager Manager()
        {
            Type[] modes = { typeof(TDM), typeof(GG), typeof(BombModeGameLogic), typeof(BombExplosionDamageProfile), typeof(StalkerManager), typeof(New2027MadSantaGameLogic) };
            SceneBuilder.Build(list =>
            {
                GameObject[] roots = list.Select(c => c.gameObject).Distinct().ToArray();
                roots[1].name = "GameTypeHolder";
                roots[1].transform.SetParent(roots[0].transform, false);
                foreach (Type t in modes)
                    ((Behaviour)roots[1].GetComponent(t)).enabled = false;
            }, new[] { typeof(GameManager), typeof(NetworkView), typeof(EventManager) }, modes);
            GameManager gm = GameManager.instance;
            gm.LoadingPanel.SetActive(false);
            Transform holder = gm.transform.Find("GameTypeHolder");
            GameType Mode(string name, Type behaviour) => new GameType
            {
                GameTypeFullName = name, GameTypeLoadName = name, availableMapIndices = new[] { 0 },
                GameTypeBehaviour = (Behaviour)holder.GetComponent(behaviour),
            };
            gm.GameTypeList = new[] { Mode("TDM", typeof(TDM)), Mode("DM", typeof(GG)), Mode("BM", typeof(BombModeGameLogic)),
                Mode("SG", typeof(StalkerManager)), Mode("new2027", typeof(New2027MadSantaGameLogic)) };
            gm.MapList = new[] { new MapSettings { MapName = "Sand Yards" } };
            gm.TimeLimits = new[] { 10f };
            gm.ScoreLimits = new[] { 30 };
            GameObject player = SceneBuilder.Prefab("TestPlayer", typeof(CharacterController), typeof(NetworkView), typeof(PlayerStats),
                typeof(PlayerMovementController), typeof(PlayerThirdPersonController), typeof(PlayerWeaponManager), typeof(PlayerInteractables));
            // As the prefab file holds it: one body controller, the look on the camera, no weapon in hand.
            CharacterController body = player.GetComponent<CharacterController>();
            foreach (CharacterController extra in player.GetComponentsInChildren<CharacterController>(true).Where(c => c != body))
                UnityEngine.Object.DestroyImmediate(extra.gameObject);
            var move = player.GetComponent<PlayerMovementController>();
            move.controller = player.GetComponent<PlayerStats>().PlayerCharacterController = body;
            player.GetComponent<PlayerWeaponManager>().PlayerCharacterController = body;
            move.PlayerMouseLook = move.PlayerCamera.gameObject.AddComponent<MouseLook>();
            player.GetComponent<PlayerWeaponManager>().CurrentWeapon = null;
            Resources.Register("TestPlayer", player);
            gm.RedTeamPlayerModels = gm.BlueTeamPlayerModels = gm.NoneTeamPlayerModels = new[] { new PlayerModelPair { gameModel = player } };
            gm.RedTeamModelChances = gm.BlueTeamModelChances = gm.NoneTeamModelChances = new[] { 1f };
            gm.weaponAssets = new[]
            {
                AddWeapon(Knife, "Knife", WeaponClass.Knife, w => { w.Damage = 50; w.WeaponRange = 2f; }),
                AddWeapon(Rifle, "Rifle", WeaponClass.Rifle, w => { w.Damage = 30; w.ClipSize = w.Ammoleft = 30; w.baseInaccuracyhip = 0f; }),
                AddWeapon(HeGrenade, "HE Grenade", WeaponClass.Grenade, null),
                AddWeapon(Bomb, "Bomb", WeaponClass.Bomb, null),
            };
            gm.RebuildRuntimeWeaponTable();
            return gm;
        }

        private static WeaponDefinition AddWeapon(int id, string name, WeaponClass type, Action<PlayerWeapon> setup)
        {
            GameObject fp = SceneBuilder.Prefab(name, typeof(PlayerWeapon));
            PlayerWeapon w = fp.GetComponent<PlayerWeapon>();
            w.WeaponName = name;
            w.WeaponType1 = type;
            setup?.Invoke(w);
            WeaponDefinition def = ScriptableObject.CreateInstance<WeaponDefinition>();
            def.weaponId = id;
            def.weapon = new Weapon { WeaponName = name, WeaponType = type, FirstPersonPrefab = fp };
            return def;
        }

        /// <summary>
        /// Signs in, creates the room (as the menu's create-server coroutine fills it) and waits until the map is
        /// shown; <paramref name="map"/> adds to the map scene what a test's map holds beyond the layout.
        /// </summary>
        public static GameManager Join(GameFixture fixture, string gameType, int bots = 0, UnityAction<Scene, LoadSceneMode> map = null)
        {
            SignIn(fixture);
            GameManager gm = Manager();
            gm.ApplyGameTypeFromCode(gameType);
            gm.SelectMapByIndex(0);
            var options = new RoomOptions { MaxPlayers = 10, CustomRoomProperties = new Hashtable
            {
                ["map"] = "Sand Yards", ["mapIndex"] = 0, ["mid"] = 0, ["gm"] = gameType, ["tl"] = 600, ["sl"] = 30,
                ["bots"] = bots > 0, ["bot_count"] = bots,
            } };
            string room = "gp_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            gm.SetRequestedRoomName(room);
            UnityAction<Scene, LoadSceneMode> layout = Layout;
            SceneManager.sceneLoaded += map + layout;
            MultiplayerNetwork.CreateRoom(room, options, null);
            EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Sand Yards" && !gm.IsMapLoadingScreenActive(), 8f);
            SceneManager.sceneLoaded -= map + layout;
            EngineLoop.RunFrames(10);
            return gm;
        }

        /// <summary>The map's layout that the scene file holds: a floor and a spawn point per team.</summary>
        private static void Layout(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "Sand Yards")
                return;
            GameManager gm = GameManager.instance;
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(400f, 1f, 400f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            GameObject Spawn(string name, float z)
            {
                var go = new GameObject(name);
                go.transform.position = new Vector3(0f, 0f, z);
                return go;
            }
            gm.RedTeamSpawns = new[] { Spawn("RedSpawn", 0f) };
            gm.BlueTeamSpawns = new[] { Spawn("BlueSpawn", 30f) };
            gm.DeathMatchSpawns = new[] { Spawn("DmSpawn", -30f) };
        }

        /// <summary>The first client bot that the master spawned.</summary>
        public static PlayerStats Bot()
        {
            PlayerStats Find() => UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None).FirstOrDefault(p => p.IsClientBot);
            EngineLoop.RunUntil(() => Find() != null, 3f);
            return Find();
        }

        /// <summary>Puts a bot, its brain switched off, standing in front of the local player at the given distance.</summary>
        public static PlayerStats TargetInFront(float distance)
        {
            PlayerStats bot = Bot();
            bot.GetComponent<ClientBotController>().enabled = false;
            Transform me = LocalPlayer.transform;
            bot.transform.position = me.position + me.forward * distance;
            EngineLoop.RunFrames(100);
            return bot;
        }

        /// <summary>Holds the on-screen fire button for the given game seconds.</summary>
        public static void HoldFire(float seconds)
        {
            FixedButton fire = PlayerInputManager.instance.inputMobile.fire;
            fire.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            EngineLoop.RunFrames(Mathf.CeilToInt(seconds * 30f));
            fire.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null));
            EngineLoop.RunFrames(1);
        }

        /// <summary>The local player's object once spawned.</summary>
        public static GameObject LocalPlayer => MultiplayerNetwork.player?.TagObject as GameObject;

        /// <summary>Picks a team on the spawn menu (its button's handler) and waits for the player.</summary>
        public static PlayerStats ChooseTeam(bool red)
        {
            if (red)
                Hud.instance.JoinRedTeam();
            else
                Hud.instance.JoinBlueTeam();
            EngineLoop.RunUntil(() => LocalPlayer != null, 3f);
            EngineLoop.RunFrames(5);
            return LocalPlayer?.GetComponent<PlayerStats>();
        }

        /// <summary>Plant site A, a few steps in front of the red spawn.</summary>
        public static readonly Vector3 SiteA = new Vector3(0f, 1f, 8f);

        /// <summary>A bomb map's part: plant site A as the map scene holds it, and the bomb weapon's id.</summary>
        public static void AddSiteA(Scene scene, LoadSceneMode mode)
        {
            GameManager.instance.BombWeaponID = Match.Bomb;
            var site = new GameObject("SiteA").AddComponent<BombZone>();
            site.transform.position = SiteA;
            site.transform.localScale = new Vector3(8f, 4f, 8f);
        }

        /// <summary>Leaves the room (static network state outlives the test).</summary>
        public static void Leave()
        {
            if (MultiplayerNetwork.inRoom)
            {
                MultiplayerNetwork.LeaveRoom();
                EngineLoop.RunUntil(() => !MultiplayerNetwork.inRoom, 2f);
            }
        }
    }

    /// <summary>Around each match test: the shared fixture reset before; the engine's exceptions written out and the room left after.</summary>
    public abstract class MatchTestBase : IDisposable
    {
        protected readonly ITestOutputHelper _out;
        protected readonly GameFixture _fixture;

        protected MatchTestBase(GameFixture fixture, ITestOutputHelper output)
        {
            fixture.Reset();
            _fixture = fixture;
            _out = output;
        }

        public virtual void Dispose()
        {
            foreach (var e in EngineLoop.Exceptions) _out.WriteLine(e.ToString());
            Match.Leave();
        }
    }
}

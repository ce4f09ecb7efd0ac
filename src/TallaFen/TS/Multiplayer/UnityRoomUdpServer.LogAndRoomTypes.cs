#if !UNITY_IOS && !UNITY_ANDROID
#define UNITY_ROOM_LAN_SERVER_ENABLED
#endif

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.AI;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Multiplayer
{
    public static class MultiplayerLog
    {
        // -1 = все (вкл. Multiplayer Trace), 0 = только ошибки, 1 = info+, 2 = verbose+
        public static bool IsFull => (int)MultiplayerNetwork.logLevel >= (int)MultiplayerLogLevel.Full;
        public static bool IsInfo => (int)MultiplayerNetwork.logLevel >= (int)MultiplayerLogLevel.Info;

        public static void Verbose(string message) { if (IsFull)  UnityEngine.Debug.Log(message); }
        public static void Info(string message)    { if (IsInfo)   UnityEngine.Debug.Log(message); }
        public static void Warning(string message) { UnityEngine.Debug.LogWarning(message); }
        public static void Error(string message)   { UnityEngine.Debug.LogError(message); }
    }

    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        private sealed class Room
        {
            public readonly Dictionary<string, Player> Players = new Dictionary<string, Player>(StringComparer.Ordinal);
            public readonly Dictionary<int, JObject> Objects = new Dictionary<int, JObject>();
            public readonly Dictionary<int, ServerBot> Bots = new Dictionary<int, ServerBot>();
            public int BotGrenadeQuotaRound = -1;
            public int BotGrenadeRedSlots = -1;
            public int BotGrenadeBlueSlots = -1;
            public readonly Dictionary<string, JObject> WeaponDrops = new Dictionary<string, JObject>(StringComparer.Ordinal);
            public readonly Dictionary<int, ServerGrenade> Grenades = new Dictionary<int, ServerGrenade>();
            public readonly HashSet<string> PlayerPrefabNames = new HashSet<string>(StringComparer.Ordinal);
            public string Name;
            public int MaxPlayers;
            public bool IsVisible;
            public bool IsOpen;
            public bool IsPersistent;
            public string MasterUserId;
            public int NextActorNumber;
            public int NextServerGrenadeId = 1000000000;
            public int ServerRedScore;
            public int ServerBlueScore;
            public bool ServerTdmMatchStarted;
            public bool ServerTdmGameOverSent;
            public float ServerTdmMatchEndsAt;
            public float ServerTdmNextTimerAt;
            public bool BombPlanted;
            public string BombCarrier;
            public string BombPlantedBy;
            public string BombSite;
            public Vector3 BombPosition;
            public float BombPlantYaw;
            public bool BombOnGround;
            public float BombExplodeAt;
            public float BombDefusingAt;
            public int BombDefuserPlayerId;
            public bool BombExplosionInProgress;
            public bool DevBombActive;
            public bool BmAdminFreeze;
            public bool BmEnded;
            public bool FriendlyFire;
            public string BmPhase;
            public float BmPhaseEndsAt;
            public int BmRedScore;
            public int BmBlueScore;
            public int BmRound = 1;
            public long BmPhaseSequence;
            public float BmNextStateAt;
            public string BmPendingWinner;
            public string BmPendingReason;
            public int BmPendingMvpId;
            public readonly JObject Properties = new JObject();
            public readonly HashSet<string> LobbyProperties = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class Player
        {
            public bool IsAlive = true;
            public int ServerHealth = 100;
            public int ServerArmor = 100;
            public string UserId;
            public int Id;
            public int ActorNumber;
            public string Nickname;
            public bool IsMaster;
            public bool HasPosition;
            public Vector3 Position;
            public float PositionUpdatedAt;
            public float SpawnProtectedUntil;
            public float ServerRespawnAt;
            public bool ServerRespawnRequested;
            public string Team;
            public int ServerMovementViewId;
            public GameObject ServerActor;
            public CharacterController ServerController;
            public float ServerRootGroundOffset;
            public Vector3 ServerVelocity;
            public bool ServerAirborne;
            public bool ServerJumpInitiated;
            public float ServerAirborneStartY;
            public float ServerAirbornePeakY;
            public float ServerLandingSlowStartedAt;
            public float ServerLandingSlowUntil;
            public bool ServerLandingImpactPending;
            public bool ServerAmmoResetPending;
            public int ServerAmmoResetSnapshotsRemaining;
            public float NextAmmoResetSnapshotAt;
            public float InputX;
            public float InputY;
            public float InputYaw;
            public float InputPitch;
            public bool InputJump;
            public bool LastInputJump;
            public float ServerJumpBufferedUntil;
            public bool InputCrouch;
            public bool InputSlowWalk;
            public int InputSequence;
            public int LastInputSequence;
            public int ServerStateSequence;
            public float InputUpdatedAt;
            public float NextStateAt;
            public float NextAmmoSnapshotAt;
            public float NextMovementInputDiagnosticAt;
            public float NextMovementInputRejectDiagnosticAt;
            [NonSerialized] public float NextGroundDiagnosticAt;
            public float ServerStandingHeight = 1.8f;
            public float ServerStandingRadius = 0.35f;
            public Vector3 ServerStandingCenter = Vector3.up * 0.9f;
            public float ServerCrouchedHeight = 1.25f;
            public float ServerCameraHeight = 1.55f;
            public float ServerCameraCrouchOffset = -0.5f;
            public float ServerLastGroundedAt = -1f;

            public bool ServerDevGodMode;
            public bool ServerDevSpeedBoost;
            public bool ServerDevSuperJump;
            public bool ServerDevLowGravity;
            public bool ServerDevBhop;
            public bool ServerDevFly;
            public bool ServerDevNoclip;
            public bool ServerDevInfiniteAmmo;
            public bool ServerDevInfiniteMagazines;
            public bool ServerDevInfiniteGrenades;
            public bool ServerDevRapidFire;
            public bool ServerDevShootThroughWalls;
            public bool ServerDevOneShotKill;
            public bool ServerDevSuperDamage;
            public bool ServerDevInfiniteRange;
            public bool ServerDevInstantReload;
            public bool ServerDevIgnoreWoodArmor;
            public float ServerDevSpeedMultiplier = 2.35f;
            public float ServerDevJumpMultiplier = 2.2f;
            public float ServerDevGravity = 6f;
            public float ServerDevDamageMultiplier = 5f;
            public float ServerDevFlySpeed = 8f;
            public float ServerDevNoclipSpeed = 10f;
            public readonly Dictionary<int, int> ServerAmmoInClip = new Dictionary<int, int>();
            public readonly Dictionary<int, int> ServerAmmoReserve = new Dictionary<int, int>();
            public readonly HashSet<int> ServerPickedUpWeaponIds = new HashSet<int>();
            public int LastShotSequence;
            public readonly HashSet<int> CurrentShotPellets = new HashSet<int>();
            public readonly Dictionary<int, int> LastShotSequenceByWeapon = new Dictionary<int, int>();
            public readonly Dictionary<int, float> NextFireAtByWeapon = new Dictionary<int, float>();
            public readonly Dictionary<long, HashSet<int>> AcceptedShotPellets = new Dictionary<long, HashSet<int>>();
            public readonly HashSet<int> UsedGrenadeWeapons = new HashSet<int>();
            public float NextFireAt;
            public float ReloadUntil;
            public int ReloadWeaponId = -1;
            public int ServerMoney = 800;
            public readonly Dictionary<int, int> ServerDamageReceivedFromPlayers = new Dictionary<int, int>();
            public readonly Dictionary<int, int> ServerDamageDealtToPlayers = new Dictionary<int, int>();
            [NonSerialized] public float NextFireIntentDiagnosticAt;
            public float NextFireDiagnosticAt;
            public int ServerDeaths;
            public int ServerKills;
            public int ServerAssists;
            public int ServerVitalsSequence;
            public int ServerDamageReceived;
            public int LastDamageByPlayerId;
            public int ServerLastVitalsAttackerId;
            public string LastDamageWeaponName;
            public int LastDamageWeaponId = -1;
            public bool LastDamageHeadshot;
            public bool LastDamageWallbang;
            public int ServerLastAssistId;
            public bool AwaitingRespawnPosition;
            public readonly JObject Properties = new JObject();
        }

        [StructLayout(LayoutKind.Auto)]
        private struct FirePelletAction
        {
            public UnityRoomUdpServer self;
            public Player shooter;
            public int viewId;
            public int weaponId;
            public int sequence;
            public int pelletIndex;
        }

        private sealed class ServerBot
        {
            public int Slot;
            public int PlayerId;
            public int ViewId;
            public string UserId;
            public string Nickname;
            public string Team;
            public string PrefabName;
            public int WeaponId;
            public WeaponClass WeaponClass;
            public int WeaponDamage;
            public string WeaponName;
            public float WeaponRange;
            public float WeaponSpreadDegrees;
            public float FireInterval;
            public int WeaponClipSize;
            public int AmmoInClip;
            public int AmmoReserve;
            public int AmmoReserveOnSpawn;
            public int PistolClipSize;
            public int PistolAmmoInClip;
            public int PistolAmmoReserve;
            public int PistolAmmoReserveOnSpawn;
            public float ReloadDuration;
            public float ReloadUntil;
            public bool ReloadAnimationActive;
            public float NextFireAt;
            public float NextGrenadeAt;
            public int FireTargetId;
            public float AimReadyAt;
            public float VisualRootOffsetY;
            public GameObject Root;
            public NavMeshAgent Agent;
            public CapsuleCollider Hitbox;
            public Vector3 HitboxStandingCenter;
            public bool Crouching;
            public float CrouchedUntil;
            public bool HasDestination;
            public Vector3 Destination;
            public float DestinationSetAt;
            public Vector3 LastProgressPosition;
            public float LastProgressAt;
            public int DeathViewId;
            public float NextDestinationAt;
            public float NextMovementLogAt;
            public float NextSpawnDiagnosticAt;
            public float NextSerializeAt;
            public int ServerTransformSequence;
            public float NextBlockedShotLogAt;
            public float RespawnAt;
            public float BlindUntil;
            public int TargetId;
            public int Health = 100;
            public int ServerKills;
            public int ServerDeaths;
            public int ServerAssists;
            public readonly Dictionary<int, int> ServerDamageByPlayers = new Dictionary<int, int>();
            public float SpawnProtectedUntil;
            public int PistolWeaponId = -1;
            public int KnifeWeaponId = -1;
            public readonly Dictionary<GrenadeKind, int> GrenadeLoadout = new Dictionary<GrenadeKind, int>();
            public bool HasBomb;
            public int BombObjectiveType;
            public bool HasBombObjective;
            public Vector3 BombObjectivePosition;
            public float NextBombObjectiveRefreshAt;
            public bool BombPlanting;
            public float BombPlantStartedAt;
            public float HitboxStandingHeight = 1.8f;
            public float HitboxStandingRadius = 0.35f;
            public bool IdleAtSpawn = true;
        }

        private sealed class ServerGrenade
        {
            public int Id;
            public int ClientId;
            public int ThrowerId;
            public int WeaponId;
            public int SkinTemplateId;
            public GrenadeKind Kind;
            public GameObject Root;
            public Rigidbody Body;
            public Vector3 InitialVelocity;
            public float DetonateAt;
            public float NextSyncAt;
            public float SmokeRestingSince = -1f;
        }
    }
}

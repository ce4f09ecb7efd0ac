/*
 * Manages the bomb on each client and on the master. It decides who carries the bomb, handles
 * dropping it, and times the local plant hold each frame. It also tracks one bot defuse at a time,
 * and turns plant, defuse and pickup requests into JSON payloads for the game server. Carrier
 * state lives in each locally owned PlayerMovementController's hasBomb flag, which
 * EnsureLocalBombInInventoryIfCarrier turns into a bomb weapon. Plant progress is kept in instance
 * fields that UpdatePlantHold advances and resets. Bot defuse state is held in static fields, so
 * TryBeginBotDefuse must claim a bot before TickBotDefuseHold counts anything for it.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using TallaFen.TS.UI;

namespace TallaFen.TS.Gameplay
{
    public partial class BombManager : MonoBehaviour
    {
        /// <summary>
        /// Recomputes hasBomb on every locally owned player object and then makes sure the
        /// inventory matches the result.
        /// </summary>
        public virtual void TryTakeBomb()
        {
            // A spectating client clears the flag and returns early, so it never reaches the
            // inventory step below.
            if (BombModeUIController.IsLocalPlayerSpectating())
            {
                // У мёртвого игрока нет бомбы.
                foreach (TallaFen.TS.Multiplayer.NetworkView nv in FindObjectsByType<TallaFen.TS.Multiplayer.NetworkView>(FindObjectsSortMode.None))
                {
                    TallaFen.TS.Player.PlayerMovementController mov = nv.GetComponent<TallaFen.TS.Player.PlayerMovementController>();
                    if (mov != null && nv.isMine)
                    {
                        mov.hasBomb = false;
                    }
                }
                return;
            }

            foreach (NetworkView netView in FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
            {
                PlayerMovementController player = netView.GetComponent<PlayerMovementController>();
                if (player == null)
                {
                    continue;
                }

                // The team and bomber checks below read the owner, so objects with no owner keep
                // whatever flag they already had.
                if (netView.owner == null)
                {
                    continue;
                }

                // Только дубликаты этого клиента.
                if (!netView.isMine)
                {
                    continue;
                }

                MultiplayerPlayer owner = netView.owner;
                // The result is written even when it is false, so a carrier loses the flag as soon
                // as the bomb is planted or it leaves the red team. Example: a red player on a
                // warmup frame with an empty ServerPhase and no plant gets true through
                // ShouldGrantBombToAllTerroristsForPlayer, even when it is not the designated
                // bomber.
                bool grant =
                    owner.GetTeam() == MultiplayerTeams.Team.red &&
                    !GameManager.instance.IsBombPlanted &&
                    (IsBomberPlayer(owner) || ShouldGrantBombToAllTerroristsForPlayer(owner));

                player.hasBomb = grant;
            }

            // Runs after the flags are set, because it gives the bomb weapon only when hasBomb is
            // already true.
            EnsureLocalBombInInventoryIfCarrier();
        }

        /// <summary>
        /// Clears local bomb carry when the player drops the bomb.
        /// </summary>
        public virtual void TryDropBombForLocalCarrier()
        {
            // Only the local bomber can drop. Everyone else returns before any lookups.
            if (!IsBomberMe()) return;

            PlayerMovementController player = GetLocalMovement();
            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            // If GetLocalMovement finds nothing, falls back to the movement controller on the
            // network player's tagged GameObject.
            if (player == null && MultiplayerNetwork.player?.TagObject is GameObject tagged)
            {
                player = tagged.GetComponent<PlayerMovementController>();
            }
            if (weaponManager == null && player != null)
            {
                weaponManager = player.GetComponent<PlayerWeaponManager>();
            }
            // A weapon manager alone is not enough, because hasBomb lives on the movement
            // controller.
            if (player == null)
            {
                return;
            }

            // Makes sure a WeaponDropManager exists before its Instance is used on the next line.
            // If it still does not exist, the drop is skipped but the flag and weapon are still
            // cleared.
            GameManager.instance?.EnsureWeaponDropManagerPublic();
            WeaponDropManager.Instance?.DropBombFromCarrier(weaponManager, player);
            player.hasBomb = false;

            // -1 stands for "no GameManager", so the inventory step is skipped.
            int bombWeaponId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
            if (bombWeaponId >= 0 && weaponManager != null && weaponManager.HasWeapon(bombWeaponId))
            {
                weaponManager.RemoveWeapon(bombWeaponId, true);
                // After the bomb weapon is removed, the weapon manager is asked to pick what to
                // equip next.
                weaponManager.EquipAfterBombDropped();
            }
        }

        /// <summary>
        /// True only for a red-team player while no bomb is planted, and only when the phase hands
        /// the bomb to all terrorists.
        /// </summary>
        protected bool ShouldGrantBombToAllTerroristsForPlayer(MultiplayerPlayer player)
        {
            if (player == null || player.GetTeam() != MultiplayerTeams.Team.red)
            {
                return false;
            }

            if (GameManager.instance != null && GameManager.instance.IsBombPlanted)
            {
                return false;
            }

            // An empty ServerPhase falls back to the local warmup flag. For example, ServerPhase
            // "" with IsWarmup true gives true, while a non-empty phase is judged only by
            // PhaseGrantsBombToAllTerrorists.
            return PhaseGrantsBombToAllTerrorists(ServerPhase) ||
                   (string.IsNullOrEmpty(ServerPhase) && GameManager.instance != null && GameManager.instance.IsWarmup);
        }

        /// <summary>
        /// Works out a facing yaw and a final placement on the master, then sends the plant through
        /// TrySendPlant.
        /// </summary>
        public virtual void MasterHandlePlantRequest(
            Vector3 pos,
            int playerId,
            string botUserId = null,
            float plantYaw = float.NaN)
        {
            // Bot movement is looked up only when a bot user id is given. A human plant uses the
            // local movement controller for yaw instead.
            PlayerMovementController botMovement = !string.IsNullOrEmpty(botUserId)
                ? GetBotMovement(playerId)
                : null;

            float facingYaw;
            // NaN marks "no yaw supplied". The fallback order is the explicit yaw, then the bot's
            // facing, then the local player's facing, and 0 if none of these exist.
            if (!float.IsNaN(plantYaw))
            {
                facingYaw = plantYaw;
            }
            else if (botMovement != null)
            {
                facingYaw = botMovement.transform.eulerAngles.y;
            }
            else
            {
                PlayerMovementController localPm = GetLocalMovement();
                facingYaw = localPm != null ? localPm.transform.eulerAngles.y : 0f;
            }

            // The site letter is taken from the requested position, before placement may move it.
            string planterSite = SiteLetterFromPosition(pos);

            // For bots, the placement probe starts at the bot's feet rather than the requested
            // position.
            Vector3 plantFeetProbe = botMovement != null ? GetPlantFeetProbe(botMovement) : pos;
            // If placement cannot be resolved, the requested position is sent unchanged.
            if (TryResolvePlantedBombPlacement(plantFeetProbe, facingYaw, out Vector3 finalWorldPos, out _))
            {
                pos = finalWorldPos;
            }

            TrySendPlant(pos, planterSite, facingYaw, botUserId);
        }

        /// <summary>
        /// Sends "gn_bomb_defuse_start", adding botUserId only for bots.
        /// </summary>
        public virtual void MasterHandleDefuseStart(int playerId, string botUserId = null, Vector3? worldPos = null)
        {
            JObject payload = new JObject
            {
                ["type"] = "gn_bomb_defuse_start"
            };
            if (!string.IsNullOrEmpty(botUserId))
            {
                payload["botUserId"] = botUserId;
            }

            // An explicit world position wins. Otherwise the position is looked up from botUserId.
            AppendWorldPos(payload, worldPos ?? ResolvePlayerPositionByUserId(botUserId));
            GameManager.instance.SendGameServerPayload(payload);
        }

        /// <summary>
        /// Sends "gn_bomb_defuse_cancel" with only the type and an optional botUserId. It carries
        /// no position.
        /// </summary>
        public virtual void MasterHandleDefuseCancel(int playerId, string botUserId = null)
        {
            JObject payload = new JObject
            {
                ["type"] = "gn_bomb_defuse_cancel"
            };
            if (!string.IsNullOrEmpty(botUserId))
            {
                payload["botUserId"] = botUserId;
            }

            GameManager.instance.SendGameServerPayload(payload);
        }

        /// <summary>
        /// Sends the completed defuse as "gn_bomb_defuse_request". The payload holds only the type
        /// and an optional botUserId.
        /// </summary>
        public virtual void MasterHandleDefuseRequest(int playerId, Vector3 playerPos, string botUserId = null)
        {
            JObject payload = new JObject
            {
                ["type"] = "gn_bomb_defuse_request"
            };
            if (!string.IsNullOrEmpty(botUserId))
            {
                payload["botUserId"] = botUserId;
            }

            GameManager.instance.SendGameServerPayload(payload);
        }

        /// <summary>
        /// Reports a pickup as "gn_bomb_picked". GiveBombToDesignatedTerroristFallback uses this
        /// for bots with negative IDs.
        /// </summary>
        public virtual void MasterHandlePickupRequest(int playerId, string botUserId = null)
        {
            JObject payload = new JObject
            {
                ["type"] = "gn_bomb_picked"
            };
            if (!string.IsNullOrEmpty(botUserId))
            {
                payload["botUserId"] = botUserId;
            }

            GameManager.instance.SendGameServerPayload(payload);
        }

        /// <summary>
        /// The RPC goes to every client, and ClientApplyServerLoadout on each client ignores it
        /// unless playerId is the local player.
        /// </summary>
        public virtual void MasterHandleLoadoutRequest(int playerId)
        {
            // The master answers with the default pistol; knife -1 lets the player keep its own knife.
            GameManager.instance.GameManagerPhotonView.RPC("RPC_BM_ApplyServerLoadout", NetworkTargets.All,
                playerId, -1, ResolveDefaultPistolWeaponId());
        }

        /// <summary>
        /// Применяет knife/pistol с сервера.
        /// </summary>
        public virtual void ClientApplyServerLoadout(int playerId, int knifeId, int pistolId)
        {
            // Only the client whose local player ID matches applies the loadout.
            MultiplayerPlayer localPlayer = MultiplayerNetwork.player;
            if (localPlayer == null || localPlayer.ID != playerId)
            {
                return;
            }

            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            if (weaponManager == null)
            {
                return;
            }

            // A negative knife id (the master sends -1) is replaced with the local player's own
            // knife.
            if (knifeId < 0)
            {
                knifeId = ResolvePlayerKnifeWeaponId();
            }

            // If no knife can be resolved, the id stays negative and no knife is given.
            if (knifeId >= 0)
            {
                weaponManager.GiveWeaponWithState(knifeId, 1, 1, ResolveKnifeSkinId(knifeId), true, false);
            }

            if (pistolId >= 0)
            {
                weaponManager.GiveWeapon(pistolId, false);
            }

            // Runs after both weapons are given, so the preferred weapon can be chosen from the
            // new loadout.
            EquipPreferredBmWeapon(weaponManager);
        }

        public virtual void GiveBombToDesignatedTerroristFallback()
        {
            // Red-team players sorted by ID, so the choice is deterministic across calls.
            MultiplayerPlayer[] terrorists = MultiplayerNetwork.playerList
                .Where(p => p != null && p.GetTeam() == MultiplayerTeams.Team.red)
                .OrderBy(p => p.ID)
                .ToArray();

            if (terrorists.Length == 0)
            {
                return;
            }

            // Players with positive IDs come first. Example: IDs -3, -1, 2 and 5 give [2, 5], so 2
            // is chosen. With only -3 and -1, the lowest ID, -3, is chosen.
            MultiplayerPlayer[] realTerrorists = terrorists
                .Where(p => p.ID > 0)
                .OrderBy(p => p.ID)
                .ToArray();

            MultiplayerPlayer chosen = realTerrorists.Length > 0 ? realTerrorists[0] : terrorists[0];
            string chosenUserId = GetUserIdString(chosen);
            // Already the carrier (not spawned here yet): picking it again would repeat ApplyBombCarrier's repair forever.
            if (string.IsNullOrEmpty(chosenUserId) || chosenUserId == CarrierUserId)
            {
                return;
            }

            // The master sends a pickup payload for a negative-ID chosen player, passing its user
            // id as botUserId.
            if (MultiplayerNetwork.isMasterClient && chosen.ID < 0)
            {
                MasterHandlePickupRequest(chosen.ID, chosenUserId);
            }

            // The local carrier state is applied on every caller, master or not.
            OnServerBombPicked(chosenUserId);
        }

        /// <summary>
        /// Not random: it delegates to the fallback, which picks by the ID order described there.
        /// </summary>
        public void GiveBombToRandomTerrorist()
        {
            GiveBombToDesignatedTerroristFallback();
        }

        public bool IsBombPlanted()
        {
            return GameManager.instance != null && GameManager.instance.IsBombPlanted;
        }

        /// <summary>
        /// Vector3.zero doubles as "no position" at every step. Order: the last plant position,
        /// then the live planted bomb's transform, then the active explosion profile's origin.
        /// </summary>
        public Vector3 GetBombPositionOrZero()
        {
            if (LastPlantedWorldPos != Vector3.zero)
            {
                return LastPlantedWorldPos;
            }

            if (_plantedBomb != null && _plantedBomb.Transform != null)
            {
                return _plantedBomb.Transform.position;
            }

            BombExplosionDamageProfile profile = GetActiveExplosionProfile();
            if (profile != null)
            {
                return profile.GetExplosionOrigin(profile.transform);
            }

            return Vector3.zero;
        }

        public BombExplosionDamageProfile GetBombExplosionProfileOrNull()
        {
            return GetActiveExplosionProfile();
        }

        /// <summary>
        /// Returns the configured field as is, while GetBombExplosionProfileOrNull goes through
        /// GetActiveExplosionProfile.
        /// </summary>
        public BombExplosionDamageProfile GetConfiguredBombExplosionProfileOrNull()
        {
            return explosionDamageProfile;
        }

        /// <summary>
        /// Позиция для цветной метки радара: зелёный = заложена, красный = упала в мире (дроп).
        /// Во время freeze-buy позиция не раскрывается.
        /// </summary>
        /// <param name="planted">True если бомба заложена, false если дроп/неизвестно.</param>
        public bool TryGetRadarBombPosition(out Vector3 worldPos, out bool planted)
        {
            worldPos = Vector3.zero;
            // planted is set before the freeze check, so the out value is already correct even
            // when false is returned.
            planted = GameManager.instance != null && GameManager.instance.IsBombPlanted;

            // During the freeze-buy phase nothing is revealed, even if a position is known.
            if (IsFreezeBuyPhase())
            {
                return false;
            }

            if (planted)
            {
                worldPos = LastPlantedWorldPos;
                // Falls back from the stored plant position to the tracked bomb, and then to any
                // PlantedBombController in the scene.
                if (worldPos == Vector3.zero && _plantedBomb != null && _plantedBomb.Transform != null)
                {
                    worldPos = _plantedBomb.Transform.position;
                }

                if (worldPos == Vector3.zero)
                {
                    PlantedBombController anyPlanted = FindFirstObjectByType<PlantedBombController>();
                    if (anyPlanted != null && anyPlanted.Transform != null)
                    {
                        worldPos = anyPlanted.Transform.position;
                    }
                }

                // A planted bomb whose position still resolves to zero counts as not found.
                return worldPos != Vector3.zero;
            }

            // For a bomb that is not planted, only a dropped bomb in the world is reported, with
            // planted left false.
            if (WeaponDropManager.Instance != null && WeaponDropManager.Instance.TryGetBombDropPosition(out worldPos))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs GameManager.instance to be present, since the first line uses it without a null
        /// check. It clears plant state, the radar reveal, battlefield leftovers, and all three
        /// hold states.
        /// </summary>
        public virtual void StartNewRound()
        {
            GameManager.instance.IsBombPlanted = false;
            LastPlantedWorldPos = Vector3.zero;
            RadarManager.Resolve()?.ClearWorldBombRadarReveal();
            BattlefieldCleanup.ClearBeforeRoundWarmup();
            ResetPlantHoldState();
            ResetDefuseHoldState();
            ResetBotDefuseState();
        }

        /// <summary>
        /// Static, so every BombManager shares a single bot defuse slot. int.MinValue means no bot
        /// holds it.
        /// </summary>
        public static void ResetBotDefuseState()
        {
            _activeBotDefuserId = int.MinValue;
            _activeBotDefuseHold = 0f;
            _activeBotDefuseStarted = false;
        }

        public bool IsBotDefuseActive(int botPlayerId)
        {
            return _activeBotDefuserId == botPlayerId;
        }

        /// <summary>
        /// Checks the phase, that a bomb is planted, that a plant position is known, and range.
        /// Then it checks that no other living bot owns the slot.
        /// </summary>
        public bool CanBotDefuseAt(int botPlayerId, Vector3 pos)
        {
            if (!PhaseAllowsDefuse())
            {
                return false;
            }

            if (!GameManager.instance.IsBombPlanted)
            {
                return false;
            }

            if (LastPlantedWorldPos == Vector3.zero)
            {
                return false;
            }

            // Compares squared distances. Example: with defuseDistance 2, a bot 1.5 units away
            // gives 2.25, which is within 4, so it passes.
            if ((LastPlantedWorldPos - pos).sqrMagnitude > defuseDistance * defuseDistance)
            {
                return false;
            }

            // A slot held by another bot is freed unless a cached bot with that ID is alive with
            // health above zero. Only the ID is cleared here. TryBeginBotDefuse resets hold and
            // started when the new bot claims the slot.
            if (_activeBotDefuserId != int.MinValue && _activeBotDefuserId != botPlayerId)
            {
                bool ownerAliveBot = false;
                foreach (ClientBotController bot in BombBotBrain.GetBotControllersCachedPublic())
                {
                    PlayerStats botStats = bot != null ? bot.GetComponent<PlayerStats>() : null;
                    if (bot != null && bot.BotPlayerId == _activeBotDefuserId && botStats != null && botStats.isAlive && botStats.PlayerHealth > 0)
                    {
                        ownerAliveBot = true;
                        break;
                    }
                }

                if (!ownerAliveBot)
                {
                    _activeBotDefuserId = int.MinValue;
                }
            }

            if (_activeBotDefuserId == int.MinValue || _activeBotDefuserId == botPlayerId)
            {
                return true;
            }

            return false;
        }

        public bool TryBeginBotDefuse(int botPlayerId, Vector3 pos, string botUserId)
        {
            if (!CanBotDefuseAt(botPlayerId, pos))
            {
                return false;
            }

            if (_activeBotDefuserId != int.MinValue && _activeBotDefuserId != botPlayerId)
            {
                return false;
            }

            // Claiming the slot for a new bot restarts its hold timer and start flag.
            if (_activeBotDefuserId != botPlayerId)
            {
                _activeBotDefuserId = botPlayerId;
                _activeBotDefuseHold = 0f;
                _activeBotDefuseStarted = false;
            }

            // The start payload is sent once per claim, so calling this every frame does not
            // resend it.
            if (!_activeBotDefuseStarted)
            {
                _activeBotDefuseStarted = true;
                MasterHandleDefuseStart(botPlayerId, botUserId, pos);
            }

            return true;
        }

        /// <summary>
        /// Only the bot that owns the slot can cancel. A cancel payload goes out only if a start
        /// was actually sent.
        /// </summary>
        public void CancelBotDefuse(int botPlayerId, string botUserId)
        {
            if (_activeBotDefuserId != botPlayerId)
            {
                return;
            }

            if (_activeBotDefuseStarted)
            {
                MasterHandleDefuseCancel(botPlayerId, botUserId);
            }

            ResetBotDefuseState();
        }

        /// <summary>
        /// Returns false when this bot does not own the slot, or when it lost eligibility, in which
        /// case the defuse is cancelled. Otherwise it returns true and sets completed once the hold
        /// is reached.
        /// </summary>
        public bool TickBotDefuseHold(int botPlayerId, Vector3 pos, string botUserId, float dt, out bool completed)
        {
            completed = false;
            if (_activeBotDefuserId != botPlayerId)
            {
                return false;
            }

            if (!CanBotDefuseAt(botPlayerId, pos))
            {
                CancelBotDefuse(botPlayerId, botUserId);
                return false;
            }

            // Example: with defuseHoldDuration 5 and dt 0.02, completion comes on the 250th tick,
            // which sends the defuse request and frees the slot.
            _activeBotDefuseHold += dt;
            if (_activeBotDefuseHold >= defuseHoldDuration)
            {
                MasterHandleDefuseRequest(botPlayerId, pos, botUserId);
                ResetBotDefuseState();
                completed = true;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Resets remembered loadouts and the flags that decide how the next spawn and round end
        /// are handled.
        /// </summary>
        public void ClearMatchLoadoutMemory()
        {
            _loadoutMemory.Clear();
            _roundEndLoadoutCaptured = false;
            _nextSpawnIsDeathRespawn = false;
            _nextSpawnIsRoundStartMinimal = false;
        }

        /// <summary>
        /// Сброс локального состояния смерти перед Dev Mod force-respawn:
        /// прячем панель убийцы, выходим из спектатора, чистим лишние FP-камеры; ServerPhase не трогаем.
        /// </summary>
        public void PrepareDevModForceRespawn()
        {
            // Uses the shared death-presentation reset, then lifts only the MVP respawn block.
            ClearLocalDeathPresentationForMatchStart();
            // Снимаем только блокировку респавна, ServerPhase не трогаем.
            _mvpBlockingRespawn = false;
        }

        /// <summary>Сброс локальной презентации смерти: панель убийцы, HUD, спектатор, радар.</summary>
        public static void ClearLocalDeathPresentationForMatchStart()
        {
            // Each step null-checks its target, so this can run while UI, radar or GameManager are
            // missing.
            InGameUI.instance?.HideKillerPanelImmediate();
            InGameUI.instance?.SetPlayerHudDeathMode(false);
            BombModeUIController.Resolve()?.EndSpectatorMode();
            GameObject local = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            // Passes the local player's transform, or null when there is no local object, to the
            // camera purge.
            GameManager.instance?.PurgeOrphanLocalFpCameras(local != null ? local.transform : null);
            RadarManager radar = FindFirstObjectByType<RadarManager>();
            radar?.ClearSpectatorFollowTarget();
            radar?.SetLocalPlayerDead(false);
            if (GameManager.instance != null)
            {
                GameManager.instance.IsAlive = true;
            }
        }

        /// <summary>
        /// Per-frame plant state machine: gating, release, leaving the site, a commit delay, then
        /// hold accumulation up to plantHoldDuration, after which the plant is sent.
        /// </summary>
        protected virtual void UpdatePlantHold()
        {
            if (GameManager.instance == null)
            {
                return;
            }

            PlayerMovementController mover = GetLocalMovement();
            bool bombMode = IsBombGameMode();
            // Holding input only counts toward planting when the local player carries the bomb and
            // the bomb weapon is equipped.
            bool bombEquipped = bombMode && mover != null && mover.hasBomb && IsBombWeaponEquipped();

            PlayerInputManager pim = PlayerInputManager.instance;
            // Мобильный режим: реальная мобильная платформа или testMobileUI.
            bool mobileDevice = UnityEngine.Application.isMobilePlatform
                                || (pim != null && pim.testMobileUI);
            // On mobile, a real mobile platform or the testMobileUI flag changes how the held
            // attack is read.
            bool rawAttack = IsBombPlantAttackHeld(pim, mobileDevice);

            // Не закладываем сквозь паузу / магазин.
            bool localInGameInteractionBlocked =
                (InGameUI.instance != null && InGameUI.instance.Paused)
                || (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput());
            bool attackHeldEffective = rawAttack && !localInGameInteractionBlocked;
            // The previous frame's state is used for edge detection. It is tracked only while the
            // bomb is equipped, so the first press after equipping counts as a fresh click.
            bool prevAttackFrame = _plantAttackWasHeld;
            if (bombEquipped)
            {
                _plantAttackWasHeld = attackHeldEffective;
            }
            else
            {
                _plantAttackWasHeld = false;
            }

            // Leaving bomb mode or losing the bomb clears all progress, including the commit
            // delay.
            if (!bombMode || mover == null || !mover.hasBomb)
            {
                if (_wasHoldingPlant)
                {
                    BombPlantLog("exit: not bomb mode / no mover / no hasBomb → hide progress");
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                }
                _wasHoldingPlant = false;
                _plantHoldAccumulated = 0f;
                _plantCommitAccumulated = 0f;
                return;
            }

            bool attackHeld = bombEquipped && attackHeldEffective;
            // A verified dev-mode user at admin level 4 or higher, with DevBombAnywhere on, counts
            // as being in a site anywhere.
            bool inSite =
                IsInPlantSite(mover) ||
                (DevModAccess.IsVerified && DevModAccess.AdminLevel >= 4 && DevModMenu.DevBombAnywhere);
            // Fresh means pressed this frame but not the frame before, so the outside-zone alert
            // fires once per click instead of every held frame.
            bool isFreshLeftClick = bombEquipped && attackHeldEffective && !prevAttackFrame;

            if (bombEquipped && !inSite && isFreshLeftClick)
            {
                BombPlantLog($"outside zone + attack edge pos={mover.transform.position} InPlantZoneA/B={mover.InPlantZoneA}/{mover.InPlantZoneB} IsInBombSiteAABB={IsInBombSite(mover.transform.position)}");
                BombModeUIController.ShowOutsidePlantZoneAlertStatic(2f);
            }

            // A bomb that is already planted, or a phase that forbids planting, cancels progress
            // every frame.
            bool phaseBlocksPlant = GameManager.instance.IsBombPlanted || !PhaseAllowsPlant();
            if (phaseBlocksPlant)
            {
                // The diagnostic log is throttled to once per 1.25 seconds of unscaled time.
                if (Time.unscaledTime >= _nextBombPlantDiagTime && (attackHeld || bombEquipped))
                {
                    _nextBombPlantDiagTime = Time.unscaledTime + 1.25f;
                    BombPlantLog(
                        $"blocked: IsBombPlanted={GameManager.instance.IsBombPlanted} ServerPhase='{ServerPhase}' " +
                        $"PhaseAllowsPlant={PhaseAllowsPlant()} gametype={GameManager.instance.CurrentGameType?.GameTypeLoadName} " +
                        $"plantHeld={attackHeld} bombEq={bombEquipped} inSite={inSite} accum={_plantHoldAccumulated:F2}");
                }
                if (_wasHoldingPlant)
                {
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                }
                _wasHoldingPlant = false;
                _plantHoldAccumulated = 0f;
                _plantCommitAccumulated = 0f;
                ResetBombPlantVisualAnim();
                return;
            }

            // Fire отпущен — отменяем закладку.
            if (!attackHeld)
            {
                if (_wasHoldingPlant)
                {
                    bool pcMode = pim != null && pim.IsUsingPCMode();
                    bool diagMouse = pcMode && PlayerInputManager.PcMouseButton(0);
                    bool diagKey0 = pcMode && PlayerInputManager.PcKeyHeld(KeyCode.Mouse0);
                    bool diagFireMobile = pim != null && pim.inputMobile != null && pim.inputMobile.fire != null && pim.inputMobile.fire.Pressed;
                    BombPlantLog($"cancel: input released mid-plant accum={_plantHoldAccumulated:F2}/{plantHoldDuration:F2}s bombEq={bombEquipped} rawAttack={attackHeldEffective} mouse={diagMouse} key0={diagKey0} fireBtn={diagFireMobile} mobile={mobileDevice} freezeMove={pim?.FreezeMovementOnly} freezeAll={pim?.FreezePlayerControls}");
                    StopBombEnterCueRoutine();
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                    BombModeUIController.Resolve()?.ClearBombPlantedAlert();
                }
                // Releasing input resets both accumulators, so the next press starts the commit
                // delay from zero.
                _wasHoldingPlant = false;
                _plantHoldAccumulated = 0f;
                _plantCommitAccumulated = 0f;
                ResetBombPlantVisualAnim();
                return;
            }

            // Leaving the site mid-hold cancels the progress, its UI and its cue in the same way
            // as a release.
            if (!inSite)
            {
                if (!bombEquipped)
                {
                    NotifyPlantError();
                }

                if (_wasHoldingPlant)
                {
                    BombPlantLog("cancel: not in site while was holding plant progress");
                    StopBombEnterCueRoutine();
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                    BombModeUIController.Resolve()?.ClearBombPlantedAlert();
                }
                _wasHoldingPlant = false;
                _plantHoldAccumulated = 0f;
                _plantCommitAccumulated = 0f;
                ResetBombPlantVisualAnim();
                return;
            }

            // Первый кадр удержания в зоне: не считаем секунды закладки, пока не истечёт plantCommitDelay
            // (случайный короткий fire при входе в зону не должен стартовать закладку).
            if (!_wasHoldingPlant)
            {
                // The commit accumulator keeps growing across frames while input stays held in the
                // site. Example: with a 0.2 second delay at about 16 ms per frame, planting starts
                // on roughly the 13th frame.
                _plantCommitAccumulated += Time.deltaTime;
                if (_plantCommitAccumulated < plantCommitDelay)
                {
                    return;
                }

                BombPlantLog($"plant START inSite=true accum=0/{plantHoldDuration:F2}s bombEq={bombEquipped} zoneA/B={mover.InPlantZoneA}/{mover.InPlantZoneB} aabb={IsInBombSite(mover.transform.position)}");
                _wasHoldingPlant = true;
                _plantHoldAccumulated = 0f;
                // The planting sound flag is reset only if the hold audio is not still playing, so
                // a quick re-hold does not restart it.
                if (_plantingHoldAudio == null || !_plantingHoldAudio.isPlaying)
                {
                    _plantingSoundPlayedThisHold = false;
                }

                NotifyBombPlanting();
                PlayBombPlantAttackAnimation();
                PlayBombPlantingLoop();
                StartBombEnterCueRoutine();
                BombModeUIController.Resolve()?.ShowBombPlantProgress(plantHoldDuration);
            }

            // The frame that starts the hold also adds its own deltaTime, so progress begins at
            // one frame rather than zero.
            _plantHoldAccumulated += Time.deltaTime;
            MaintainBombPlantVisualAnim();
            BombModeUIController.Resolve()?.UpdateBombPlantProgress(_plantHoldAccumulated, plantHoldDuration);

            if (_plantHoldAccumulated >= plantHoldDuration)
            {
                // Uses the site letter the movement controller reports, and falls back to deriving
                // it from position.
                string site = mover.ActivePlantSiteLetter;
                if (string.IsNullOrEmpty(site))
                {
                    site = SiteLetterFromPosition(mover.transform.position);
                }

                BombPlantLog($"threshold OK accum={_plantHoldAccumulated:F2}s >= {plantHoldDuration:F2}s → TrySendPlant site={site}");

                Vector3 plantProbe = GetPlantFeetProbe(mover);
                float plantYaw = mover.transform.eulerAngles.y;
                // Placement is resolved from the feet probe and the current yaw before sending, in
                // the same way as the master path.
                TryResolvePlantedBombPlacement(plantProbe, plantYaw, out Vector3 finalWorldPos, out _);
                TrySendPlant(finalWorldPos, site, plantYaw, null);
                // Clears the hold state so the plant is not sent again on the next frame.
                ResetPlantHoldState();
            }
        }

        /// <summary>Каждый кадр поддерживает визуал удержания закладки на текущем оружии.</summary>
        private void MaintainBombPlantVisualAnim()
        {
            // Does nothing without a current weapon that has a PlayerWeapon component.
            if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.CurrentWeapon == null)
            {
                return;
            }

            PlayerWeapon pw = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw == null)
            {
                return;
            }

            pw.MaintainBombPlantHoldVisual();
        }

        /// <summary>Прерывает визуал закладки локально и у остальных игроков.</summary>
        private void ResetBombPlantVisualAnim()
        {
            if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.CurrentWeapon == null)
            {
                return;
            }

            PlayerWeapon pw = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw == null)
            {
                return;
            }

            // Interrupts the visual locally first, then tells the other clients to cancel their
            // third-person plant pose.
            pw.InterruptBombPlantHoldVisual();

            PlayerThirdPersonController tp = pw.PlayerMovementController?.PlayerThirdPersonController;
            if (tp?.ThirdPersonPhotonView != null)
            {
                tp.ThirdPersonPhotonView.RPC(
                    "ThirdPersonBombPlantCancel",
                    NetworkTargets.Others,
                    null);
            }
        }

        private void RemoveLocalBombWeaponAfterPlant(string planterUserId)
        {
            if (GameManager.instance == null)
            {
                return;
            }

            // Only the client whose user id matches the planter removes its bomb weapon.
            if (!IsLocalUserId(planterUserId))
            {
                return;
            }

            int bombWeaponId = GameManager.instance.BombWeaponID;
            if (bombWeaponId < 0)
            {
                return;
            }

            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            if (weaponManager == null)
            {
                return;
            }

            if (weaponManager.HasWeapon(bombWeaponId))
            {
                weaponManager.RemoveWeapon(bombWeaponId, true);
            }
        }

        private static bool IsLocalUserId(string userId)
        {
            if (MultiplayerNetwork.player == null)
            {
                return false;
            }

            // An empty id never matches, even if the local id is also empty.
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            string localId = GetUserIdString(MultiplayerNetwork.player);
            return !string.IsNullOrEmpty(localId) && localId == userId;
        }

        /// <summary>
        /// Выдаёт бомбу в инвентарь, если локальный игрок — носитель по <see cref="PlayerMovementController.hasBomb"/>
        /// и фаза раунда активна.
        /// </summary>
        public void EnsureLocalBombInInventoryIfCarrier()
        {
            // Gives the bomb weapon only outside spectating, in an active bomb game type, with
            // ServerPhase "active" (case-insensitive), and with a valid bomb weapon id.
            if (BombModeUIController.IsLocalPlayerSpectating())
            {
                return;
            }
            if (!IsActiveBombGameType() || GameManager.instance == null)
            {
                return;
            }

            if (!string.Equals(ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            PlayerMovementController mover = GetLocalMovement();
            if (weaponManager == null || mover == null)
            {
                return;
            }

            int bombWeaponId = GameManager.instance.BombWeaponID;
            if (bombWeaponId < 0)
            {
                return;
            }

            // The weapon is given only when the local player carries the bomb, no bomb is planted,
            // and the weapon is not already held, so repeated calls do not duplicate it.
            if (mover.hasBomb && !GameManager.instance.IsBombPlanted &&
                !weaponManager.HasWeapon(bombWeaponId))
            {
                weaponManager.GiveWeapon(bombWeaponId, false);
            }
        }
    }
}

/*
 * Keeps a bot's spawn-time state consistent: animating it from observed movement, probing ground,
 * resetting its brain on respawn or master change, setting physics layers and hitboxes, snapping
 * it onto ground, and building its weapon loadout. NotifyRespawned and OnMasterClientChanged
 * enable the nav agent and movement only where this client is master, then call ResetBrainOnSpawn,
 * or EnsureBotReady if the bot is not yet ready. Loadout building clears the inventory and gives
 * weapons through GiveBotWeapon. It then picks a ranged weapon with EnsureBotRangedWeaponEquipped
 * and announces it with a buffered RPC. The static flag
 * PlayerThirdPersonController.SuppressDrawAnimation is saved and restored around each rebuild.
 * Static caches (_losMask, the player transform caches) are shared by all bots.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

    public partial class ClientBotController : MonoBehaviour
    {
        /// <summary>
        /// Animates the bot from how far its transform moved since the last call, not from movement
        /// input. The animator is switched on lazily with root motion off, so animation never moves
        /// the transform this method only reads. The model is shown once, on the first enable.
        /// </summary>
        private void SyncRemoteBotLocomotionAnimator()
        {
            if (_animator == null || _tpc == null) return;
            if (!_animator.enabled)
            {
                _animator.enabled = true;
                _animator.applyRootMotion = false;
                if (!_remoteAnimBodyPrimed)
                {
                    _tpc.ShowPlayerModel(true);
                    _remoteAnimBodyPrimed = true;
                }
            }

            // Clamps dt to at least 0.016 s so a very short frame does not inflate the speed
            // estimate or the damping step. A 0.004 s frame is treated as 0.016 s.
            float dt = Mathf.Max(0.016f, Time.deltaTime);
            Vector3 pos = transform.position;
            // vel is displacement this frame, not per second. The first call compares against
            // whatever _remoteAnimLastPos held before.
            Vector3 vel = pos - _remoteAnimLastPos;
            _remoteAnimLastPos = pos;

            bool groundedNet = _tpc.SyncedGrounded;
            bool jumpNet = _tpc.SyncedJumping;
            // Only when neither synced flag is set does the code fall back to a throttled local
            // probe. It then treats an upward step of more than 0.12 units in one frame as a jump.
            if (!groundedNet && !jumpNet)
            {
                groundedNet = ProbeRemoteGroundedThrottled();
                jumpNet = !groundedNet && vel.y > 0.12f;
            }

            _animator.SetBool("Grounded", groundedNet);
            _animator.SetBool("Jump", jumpNet);

            Vector2 horizontalVel = new Vector2(vel.x, vel.z);
            const float moveThreshold = 0.12f;
            // Converts to units per second before comparing. Moving 0.05 horizontally in a 0.02 s
            // frame gives 2.5, which is above 0.12, so the bot counts as moving.
            if (horizontalVel.magnitude / dt > moveThreshold)
            {
                // The direction is normalised before going into local space, so Vertical and
                // Horizontal stay within -1..1 whatever the speed. They are damped over 0.12 s.
                Vector3 localVel = transform.InverseTransformDirection(new Vector3(vel.x, 0f, vel.z).normalized);
                _animator.SetFloat("Vertical", localVel.z, 0.12f, dt);
                _animator.SetFloat("Horizontal", localVel.x, 0.12f, dt);
            }
            else
            {
                // Below the threshold both blend values ease back to zero instead of snapping.
                _animator.SetFloat("Vertical", 0f, 0.12f, dt);
                _animator.SetFloat("Horizontal", 0f, 0.12f, dt);
            }
        }

        /// <summary>
        /// Spreads ground raycasts across bots. A bot probes at most once per frame, and only on
        /// frames where (frame + BotPlayerId) % 3 == 0. Other frames reuse the cached result. With
        /// id 5, frame 100 probes (105 % 3 == 0) and frames 101 and 102 return the cache.
        /// </summary>
        private bool ProbeRemoteGroundedThrottled()
        {
            int frame = Time.frameCount;
            // Guards against a second probe when this is called twice in one frame.
            if (_remoteGroundProbeFrame == frame) return _remoteGroundedCached;
            if (((frame + BotPlayerId) % 3) != 0) return _remoteGroundedCached;
            _remoteGroundProbeFrame = frame;
            _remoteGroundedCached = ProbeRemoteGrounded();
            return _remoteGroundedCached;
        }

        private bool ProbeRemoteGrounded()
        {
            // Casts down from a raised origin, skipping layer 2 (Unity's Ignore Raycast) and
            // triggers. A hit closer than 1.05 to the origin counts as grounded. If nothing is
            // hit, the bot counts as grounded when a NavMesh point lies near enough vertically. If
            // neither check succeeds, the result is false.
            if (Physics.Raycast(transform.position + Vector3.up * ForceRepathCooldownSec, Vector3.down, out RaycastHit hit, BotAimHeight,
                    ~(1 << 2), QueryTriggerInteraction.Ignore))
                return hit.distance < 1.05f;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit mh, NavMeshRepathIntervalBm, NavFilterAllAreas()))
                return Mathf.Abs(mh.position.y - transform.position.y) < NavMeshRepathInterval;
            return false;
        }
        /// <summary>
        /// Clears targets, timers, stuck tracking, reload and grenade state, and nav path state, so
        /// nothing from a previous life or a previous master carries over. It ends by possibly
        /// adopting a pending return point.
        /// </summary>
        private void ResetBrainOnSpawn()
        {
            _cachedAimTarget = null;
            _cachedAimColliders = null;
            _chaseTarget = null;
            _allyFollowTarget = null;

            _returnObjective = null;
            _aggroUntil = 0f;
            _lastSeenEnemyPos = Vector3.zero;
            _lastSeenEnemyAt = 0f;
            _engageHasLos = false;
            _consecutiveStuckCount = 0;
            // Bomb bots must be ready to visit the plant zone immediately after match/respawn.
            _spawnWarmupUntil = IsBombBotSession() ? Time.time : Time.time + 3.5f;
            // Push-ahead mode comes from the seeded helper, fed the bot id, its nav slot and the
            // constant 61, rather than from UnityEngine.Random.
            _pushAheadMode = BotNavVariety.SeededPick(
                BotNavVariety.BotSeed(BotPlayerId, BotNavSync.SlotFromBotId(BotPlayerId), 61), 2) == 0;
            _allyModeTimer = Time.time + 4f;

            _lastStuckCheckPos = transform.position;
            _stuckTimer = Time.time + 0.5f;
            _nextJumpAt = Time.time + NavMeshRepathInterval;
            _lastJumpAttemptAt = 0f;
            _smoothedSeparationVelocity = Vector3.zero;

            _repathTimer = 0f;
            _patrolRetargetTimer = 0f;
            _strafeUntil = 0f;
            _combatStrafeUntil = 0f;
            _reloadRetreatUntil = 0f;
            _reloadCoverGoal = Vector3.zero;
            _hasReloadCoverGoal = false;
            _pendingBotGrenadeWeaponId = -1;
            _pendingBotGrenadeRestoreWeaponId = -1;
            _patrolPoint = PickSpawnExitPoint();

            // The NavMeshPath object is allocated only once and reused on later spawns.
            _navPath ??= new NavMeshPath();
            _navCornerIndex = 0;
            _navPathTimer = 0f;
            _navPathGoal = Vector3.zero;
            _navWantsJumpGap = false;
            _navJumpIsExplicitLink = false;
            _traversingNavJumpLink = false;
            _activeNavJumpLanding = Vector3.zero;
            // Replaces the zero set above with a staggered start. Bot id -13 gives 13 % 8 = 5, so
            // its first path is due 5 × BotReactionMinSec from now. Bots with different ids
            // therefore spread their first path computations.
            _navPathTimer = Time.time + (Mathf.Abs(BotPlayerId) % 8) * BotReactionMinSec;

            _hasTdmCachedIntent = false;
            _hasLastBombMoveIntent = false;

            // In bomb sessions a pending return point is always accepted. Otherwise it is kept
            // only if a direct path to it is clear.
            if (BotNavSync.TryConsumeReturnPoint(BotPlayerId, out var returnWx))
            {
                if (IsBombBotSession() || IsDirectPathClear(transform.position, returnWx, NavMeshRepathIntervalBm))
                    _returnObjective = returnWx;
            }
        }

        /// <summary>Respawn: reset nav objectives.</summary>
        public void NotifyRespawned()
        {
            // Only the master client drives bot brains, so other clients ignore respawn
            // notifications.
            if (!MultiplayerNetwork.isMasterClient) return;
            ConfigureBotNavMeshAgent(!IsServerControlledBot);
            _movement?.ResetMovementOnSpawn();
            // A bot that never finished setup goes through EnsureBotReady instead of a plain
            // reset.
            if (_ready)
                ResetBrainOnSpawn();
            else
                EnsureBotReady();
            // TDM grenades are given again on every respawn.
            if (IsTdmBotSession())
                BombBotBrain.GiveTdmBotGrenadeLoadout(this);
        }

        /// <summary>
        /// Runs on every client when the master changes. The nav agent is enabled only on the new
        /// master, only for bots that are not server controlled, and only while alive. Movement
        /// uses the same rule without the alive check.
        /// </summary>
        public void OnMasterClientChanged()
        {
            ConfigureBotNavMeshAgent(
                MultiplayerNetwork.isMasterClient && !IsServerControlledBot && _stats != null && _stats.isAlive);
            if (_movement != null) _movement.enabled = MultiplayerNetwork.isMasterClient && !IsServerControlledBot;

            // The new master rebuilds brain state, because fields on this client may have been
            // left unset or stale while another client was in control.
            if (MultiplayerNetwork.isMasterClient && _stats != null && _stats.isAlive)
            {
                if (_ready)
                    ResetBrainOnSpawn();
                else
                    EnsureBotReady();
            }
        }

        /// <summary>
        /// Forgets a player's cached transform and retry time, so the next lookup resolves it
        /// afresh.
        /// </summary>
        public static void InvalidatePlayerTransformCache(int playerId)
        {
            _playerTransformCache.Remove(playerId);
            _playerTransformRetryAt.Remove(playerId);
        }

        /// <summary>
        /// Builds the line-of-sight mask once and caches it in _losMask; a negative value means not
        /// built yet. It starts from every layer except 2, then removes Player, PlayerHitbox and
        /// DeadBody, so characters and corpses do not block sight. Layer names missing from the
        /// project (NameToLayer returns -1) are skipped.
        /// </summary>
        private static int GetLosMask()
        {
            if (_losMask >= 0) return _losMask;
            int mask = ~(1 << 2);
            var worldNames = new[] { "Map", "Environment", "Ground", "Terrain", "World", "Static", "Default" };
            foreach (var w in worldNames)
            {
                int layer = LayerMask.NameToLayer(w);
                if (layer >= 0) mask |= 1 << layer;
            }
            var nonWorld = new[]
            {
                "Player", "PlayerHitbox", "DeadBody",
            };
            foreach (var n in nonWorld)
            {
                int layer = LayerMask.NameToLayer(n);
                if (layer >= 0) mask &= ~(1 << layer);
            }
            _losMask = mask;
            return _losMask;
        }

        /// <summary>
        /// Turns collisions back on between the Player layer and each world layer that exists.
        /// Default is taken as layer 0 directly. Nothing happens if there is no Player layer.
        /// </summary>
        private static void EnsureBotWorldLayerCollisions()
        {
            int botLayer = LayerMask.NameToLayer("Player");
            if (botLayer < 0) return;
            var worldNames = new[] { "Default", "Ground", "Map", "Environment", "Terrain", "World", "Static" };
            foreach (var worldName in worldNames)
            {
                int worldLayer = worldName == "Default" ? 0 : LayerMask.NameToLayer(worldName);
                if (worldLayer < 0) continue;
                Physics.IgnoreLayerCollision(botLayer, worldLayer, false);
            }
        }

        /// <summary>
        /// This overwrites the layer of every child. If it runs after ConfigureBotCombatHitboxes,
        /// the PlayerHitbox layers that method assigns are replaced with Player.
        /// </summary>
        private void ApplyBotLayerToHierarchy()
        {
            int botLayer = LayerMask.NameToLayer("Player");
            if (botLayer < 0) return;
            SetLayerRecursively(gameObject, botLayer);
            EnsureBotWorldLayerCollisions();
        }

        /// <summary>
        /// Sorts child colliders, including inactive ones, and skips the CharacterController. Body
        /// parts, recognised by tag or by a PlayerBodyPartMultiplier, become enabled triggers on
        /// the PlayerHitbox layer. Other solid colliders are tagged Player. Existing non-body
        /// triggers are left as they are. If no body part is found, a fallback hitbox is added.
        /// </summary>
        private void ConfigureBotCombatHitboxes()
        {
            bool hasCombatHitbox = false;
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            foreach (var col in colliders)
            {
                if (col == null || col is CharacterController) continue;
                bool isBodyPart = col.CompareTag("PlayerHitbox") ||
                                  col.CompareTag("PlayerSplashHitbox") ||
                                  col.GetComponent<PlayerBodyPartMultiplier>() != null;
                if (isBodyPart)
                {
                    hasCombatHitbox = true;
                    col.isTrigger = true;
                    col.enabled = true;
                    int hitboxLayer = LayerMask.NameToLayer("PlayerHitbox");
                    if (hitboxLayer >= 0) col.gameObject.layer = hitboxLayer;
                    continue;
                }

                if (!col.isTrigger)
                {
                    col.tag = "Player";
                    col.enabled = true;
                }
            }

            if (!hasCombatHitbox)
                EnsureBotFallbackHitbox();
        }

        /// <summary>
        /// Reuses or adds a capsule on the root. Height 1.75 around a centre of 0.9 spans roughly y
        /// 0.025 to 1.775, and direction 1 aligns it with Y. Unlike body-part hitboxes it stays
        /// solid, and only the root's layer is changed.
        /// </summary>
        private void EnsureBotFallbackHitbox()
        {
            var fallback = gameObject.GetComponent<CapsuleCollider>();
            if (fallback == null)
                fallback = gameObject.AddComponent<CapsuleCollider>();

            fallback.height = 1.75f;
            fallback.radius = 0.38f;
            fallback.center = new Vector3(0f, 0.9f, 0f);
            fallback.direction = 1;
            fallback.isTrigger = false;
            fallback.enabled = true;
            fallback.tag = "PlayerHitbox";
            int hitboxLayer = LayerMask.NameToLayer("PlayerHitbox");
            if (hitboxLayer >= 0) gameObject.layer = hitboxLayer;
        }

        /// <summary>
        /// Forces the controller radius to 0.25, writing only when it differs by more than 0.001.
        /// </summary>
        private void ConfigureBotCharacterController()
        {
            if (_controller == null) return;
            if (Mathf.Abs(_controller.radius - 0.25f) > 0.001f)
                _controller.radius = 0.25f;
        }

        /// <summary>
        /// Prefers the nav agent: if it is enabled and the NavMesh is within 6 units, it warps
        /// there, syncs nextPosition, stops and repaths. Otherwise it places the feet with the
        /// controller and then moves horizontally onto the sampled NavMesh point. With a controller
        /// the foot-placed height is kept; without one, the captured agent base offset is added. If
        /// sampling fails, the position stays where foot placement left it.
        /// </summary>
        public void SnapToSpawnGround()
        {
            _controller = ResolveController();
            if (_navAgent != null && _navAgent.enabled &&
                NavMesh.SamplePosition(transform.position, out NavMeshHit agentHit, 6f, NavFilterAllAreas()))
            {
                if (_navAgent.Warp(agentHit.position))
                {
                    _navAgent.nextPosition = agentHit.position;
                    _navAgent.isStopped = true;
                    ForceNavRepath(false);
                    SetBotTacticalStance(false, false);
                    return;
                }
            }

            ConfigureBotCharacterController();
            CharacterSpawnPlacement.PlaceFeetOnGround(transform, _controller, transform.position);

            if (NavMesh.SamplePosition(transform.position, out NavMeshHit snap, 6f, NavFilterAllAreas()))
            {
                Vector3 p = snap.position;
                if (_controller != null)
                    p.y = transform.position.y;
                else if (_navAgentSettingsCaptured)
                    p.y += _navAgentBaseOffset;
                transform.position = p;
            }
            ForceNavRepath(false);
            SetBotTacticalStance(false, false);
        }

        private void SnapToGround(bool force)
        {
            // Without a CharacterController there is nothing to snap against, so the call does
            // nothing.
            if (_controller == null) return;

            CharacterSpawnPlacement.TrySnapXZToLocalGround(transform, _controller, NavMeshRepathInterval, 2.5f);
        }

        /// <summary>
        /// Walks the hierarchy depth first, setting each object's layer before its children's.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            foreach (Transform ch in obj.transform)
                SetLayerRecursively(ch.gameObject, layer);
        }

        /// <summary>
        /// Rebuilds the whole inventory with draw animations suppressed. The finally block restores
        /// the previous flag even on early return or an exception.
        /// </summary>
        private void SetupBotLoadout()
        {
            if (_weaponManager == null)
                _weaponManager = GetComponent<PlayerWeaponManager>() ?? _stats?.PlayerWeaponManager;
            var gm = GameManager.instance;
            if (_weaponManager == null || gm == null) return;

            bool prevSuppress = PlayerThirdPersonController.SuppressDrawAnimation;
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            try
            {
                _weaponManager.enabled = true;

                ClearBotInventory();

                // Bomb mode gets the pistol-and-knife loadout and returns early. Only this branch
                // sets _loadoutInitialized here.
                if (gm.IsBombGameModeActive())
                {
                    SetupBmMinimalBotLoadout(gm);
                    _loadoutInitialized = _weaponManager.PlayerInventory != null && _weaponManager.PlayerInventory.Count > 0;
                    return;
                }

                // TDM: any random weapon from the arsenal.
                int weaponId = PickRandomBotWeaponId(gm);
                // -1 for ammo and clips means the weapon's default clip size and clip count.
                if (weaponId >= 0)
                    GiveBotWeapon(weaponId, -1, -1);

                if (IsTdmBotSession())
                    BombBotBrain.GiveTdmBotGrenadeLoadout(this);

                // Equips slot 0 first, then lets EnsureBotRangedWeaponEquipped switch to a better
                // ranged weapon.
                if (_weaponManager.PlayerInventory.Count > 0)
                    _weaponManager.EquipWeapon(0);
                EnsureBotRangedWeaponEquipped();
                NormalizeBotAmmoState();

                var pw = _weaponManager.CurrentWeapon != null ? _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
                if (pw != null)
                {
                    // A buffered RPC to all clients, so clients that join later also see the
                    // weapon on the third-person model.
                    if (_tpc?.ThirdPersonPhotonView != null)
                        _tpc.ThirdPersonPhotonView.RPC("SetThirdPersonWeapon", NetworkTargets.AllBuffered, pw.WeaponID, false, -1);
                }
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = prevSuppress;
            }
        }

        /// <summary>
        /// Clears the flag before rebuilding and recomputes it afterwards, so the TDM path also
        /// ends with an accurate value.
        /// </summary>
        public void ResetBotLoadoutForRound()
        {
            if (_weaponManager == null)
                _weaponManager = GetComponent<PlayerWeaponManager>() ?? _stats?.PlayerWeaponManager;
            if (_weaponManager == null) return;

            _loadoutInitialized = false;
            SetupBotLoadout();
            _loadoutInitialized = _weaponManager.PlayerInventory != null && _weaponManager.PlayerInventory.Count > 0;
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt never shifts entries not yet visited. Each weapon
        /// object is destroyed, and CurrentWeapon is cleared so it does not point at a destroyed
        /// object.
        /// </summary>
        private void ClearBotInventory()
        {
            if (_weaponManager?.PlayerInventory == null) return;
            for (int i = _weaponManager.PlayerInventory.Count - 1; i >= 0; i--)
            {
                var obj = _weaponManager.PlayerInventory[i];
                _weaponManager.PlayerInventory.RemoveAt(i);
                if (obj != null) Destroy(obj);
            }
            _weaponManager.CurrentWeapon = null;
        }

        /// <summary>
        /// Uses the configured secondary weapon, falling back to the first pistol-class weapon. The
        /// knife gets ammo 1 and 1 clip. Because EnsureBotRangedWeaponEquipped runs after equipping
        /// slot 0, a pistol is preferred over the knife.
        /// </summary>
        private void SetupBmMinimalBotLoadout(GameManager gm)
        {
            bool prevSuppress = PlayerThirdPersonController.SuppressDrawAnimation;
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            try
            {
                int secondaryId = gm.PlayerSecondaryWeapon;
                if (secondaryId < 0)
                    secondaryId = gm.GetWeaponIDByClass(WeaponClass.Pistol);
                if (secondaryId >= 0)
                    GiveBotWeapon(secondaryId, -1, -1);

                int knifeId = gm.GetWeaponIDByClass(WeaponClass.Knife);
                if (knifeId >= 0)
                    GiveBotWeapon(knifeId, 1, 1);

                if (_weaponManager.PlayerInventory.Count > 0)
                    _weaponManager.EquipWeapon(0);
                EnsureBotRangedWeaponEquipped();
                NormalizeBotAmmoState();

                var pw = _weaponManager.CurrentWeapon != null ? _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
                if (pw != null && _tpc?.ThirdPersonPhotonView != null)
                    _tpc.ThirdPersonPhotonView.RPC("SetThirdPersonWeapon", NetworkTargets.AllBuffered, pw.WeaponID, false, -1);
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = prevSuppress;
            }
        }

        /// <summary>
        /// The index into AllGameWeapons is the weapon id. The pool field is cleared and reused on
        /// each call. An empty arsenal returns the primary weapon, or -1 when there is no
        /// GameManager. If no weapon passes the team and bot filters, the team-resolved primary
        /// with Rifle as its class is returned. Random.Range excludes its upper bound, so every
        /// pool entry can be chosen.
        /// </summary>
        private int PickRandomBotWeaponId(GameManager gm)
        {
            if (gm?.AllGameWeapons == null || gm.AllGameWeapons.Length == 0)
                return gm != null ? gm.PlayerPrimaryWeapon : -1;

            _weaponPickPool.Clear();
            for (int i = 0; i < gm.AllGameWeapons.Length; i++)
            {
                Weapon w = gm.AllGameWeapons[i];
                if (w == null) continue;
                if (!gm.IsWeaponAllowedForTeam(i, BotTeam)) continue;
                if (!IsBotAllowedWeapon(w)) continue;
                _weaponPickPool.Add(i);
            }

            if (_weaponPickPool.Count == 0)
                return gm.ResolveTeamWeaponId(gm.PlayerPrimaryWeapon, WeaponClass.Rifle, BotTeam);

            return _weaponPickPool[Random.Range(0, _weaponPickPool.Count)];
        }

        /// <summary>
        /// Rejects the knife, bomb and grenade classes, plus anything GrenadeUtil treats as a
        /// grenade whatever its class.
        /// </summary>
        private static bool IsBotAllowedWeapon(Weapon w)
        {
            if (w == null) return false;
            if (w.WeaponType == WeaponClass.Knife || w.WeaponType == WeaponClass.Bomb || w.WeaponType == WeaponClass.Grenade)
                return false;
            return !GrenadeUtil.IsGrenadeWeapon(w);
        }

        /// <summary>
        /// Reads the bot's shop choices from its custom properties. A missing or unconvertible
        /// value stays -1 and is ignored. Weapons to remove are collected first, so the inventory
        /// is not changed while it is being enumerated.
        /// </summary>
        private void ApplyBotShopLoadoutFromProps(GameManager gm)
        {
            if (_weaponManager == null || gm == null) return;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out MultiplayerPlayer bot) || bot == null) return;

            int primaryId = -1;
            int pistolId = -1;
            if (bot.CustomProperties != null)
            {
                if (bot.CustomProperties.ContainsKey("shopPrimary"))
                {
                    try { primaryId = System.Convert.ToInt32(bot.CustomProperties["shopPrimary"]); } catch { }
                }
                if (bot.CustomProperties.ContainsKey("shopPistol"))
                {
                    try { pistolId = System.Convert.ToInt32(bot.CustomProperties["shopPistol"]); } catch { }
                }
            }

            // Example: holding rifle 3 and pistol 7 with shopPrimary 5. Rifle 3 is removed, 5 is
            // given and equipped, and the pistol stays. The chosen weapon is equipped only if
            // something actually changed.
            if (primaryId >= 0)
            {
                bool replaced = false;
                var toRemove = new List<int>();
                foreach (var obj in _weaponManager.PlayerInventory)
                {
                    var pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                    if (pw == null || pw.WeaponID == primaryId) continue;
                    if (IsBotRangedWeapon(pw) && pw.WeaponType1 != WeaponClass.Pistol)
                        toRemove.Add(pw.WeaponID);
                }
                foreach (int id in toRemove)
                {
                    _weaponManager.RemoveWeapon(id);
                    replaced = true;
                }
                if (!_weaponManager.HasWeapon(primaryId))
                {
                    GiveBotWeapon(primaryId, -1, -1);
                    replaced = replaced || _weaponManager.HasWeapon(primaryId);
                }
                if (replaced && _weaponManager.HasWeapon(primaryId))
                    _weaponManager.EquipWeaponByID(primaryId);
            }

            // Removes every other pistol and gives the chosen one if missing. It is not equipped.
            if (pistolId >= 0)
            {
                var toRemove = new List<int>();
                foreach (var obj in _weaponManager.PlayerInventory)
                {
                    var pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                    if (pw == null || pw.WeaponType1 != WeaponClass.Pistol || pw.WeaponID == pistolId) continue;
                    toRemove.Add(pw.WeaponID);
                }
                foreach (int id in toRemove)
                    _weaponManager.RemoveWeapon(id);
                if (!_weaponManager.HasWeapon(pistolId))
                    GiveBotWeapon(pistolId, -1, -1);
            }
        }

        /// <summary>
        /// Runs only on non-master clients, and only when shopGrenades is an int array. It first
        /// removes owned grenades not in the list, then gives each listed id that is in range,
        /// really a grenade, and not yet owned.
        /// </summary>
        private void ApplyBotGrenadeLoadoutFromProps()
        {
            if (MultiplayerNetwork.isMasterClient || _weaponManager == null) return;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(BotPlayerId, out MultiplayerPlayer bot) || bot == null) return;
            if (bot.CustomProperties == null ||
                !bot.CustomProperties.ContainsKey("shopGrenades") ||
                !(bot.CustomProperties["shopGrenades"] is int[] ids)) return;

            var keep = new HashSet<int>(ids);
            var owned = _weaponManager.GetOwnedGrenadeWeapons();
            for (int i = 0; i < owned.Count; i++)
            {
                var w = owned[i];
                if (w == null) continue;
                if (!keep.Contains(w.WeaponID))
                    _weaponManager.RemoveWeapon(w.WeaponID);
            }

            var gm = GameManager.instance;
            var all = gm?.AllGameWeapons;
            if (all == null) return;
            for (int i = 0; i < ids.Length; i++)
            {
                int gid = ids[i];
                if (gid < 0 || gid >= all.Length || all[gid] == null || !GrenadeUtil.IsGrenadeWeapon(all[gid])) continue;
                if (!_weaponManager.HasWeapon(gid))
                    _weaponManager.GiveGrenade(gid, true);
            }
        }

        /// <summary>
        /// Managed bots have negative ids that BotNavSync also recognises.
        /// </summary>
        private static bool IsManagedBotPhotonPlayer(MultiplayerPlayer p)
        {
            return p != null && p.ID < 0 && BotNavSync.IsManagedClientBotId(p.ID);
        }

        /// <summary>
        /// Managed bots skip the IsInactive check; other players must also be active.
        /// </summary>
        private static bool IsEligibleCombatTarget(MultiplayerPlayer p)
        {
            if (p == null) return false;
            if (IsManagedBotPhotonPlayer(p))
                return IsLiveCombatant(p);
            return !p.IsInactive && IsLiveCombatant(p);
        }

        /// <summary>
        /// The same filter as IsBotAllowedWeapon, applied to the instance's WeaponType1.
        /// </summary>
        private static bool IsBotRangedWeapon(PlayerWeapon pw)
        {
            if (pw == null) return false;
            if (pw.WeaponType1 == WeaponClass.Knife || pw.WeaponType1 == WeaponClass.Bomb ||
                pw.WeaponType1 == WeaponClass.Grenade) return false;
            return !GrenadeUtil.IsGrenadeWeapon(pw);
        }

        /// <summary>
        /// The current weapon is kept if it is ranged, and is either not a pistol or the only
        /// ranged option. Otherwise classes are tried in order. Example: holding a pistol with a
        /// sniper and a shotgun, no rifle matches, so the sniper is equipped. With no ranged weapon
        /// at all, nothing changes.
        /// </summary>
        private void EnsureBotRangedWeaponEquipped()
        {
            if (_weaponManager == null) _weaponManager = _stats?.PlayerWeaponManager;
            if (_weaponManager?.PlayerInventory == null || _weaponManager.PlayerInventory.Count == 0) return;

            var cur = _weaponManager.CurrentWeapon != null ? _weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
            bool hasPrimary = HasPrimaryWeaponInInventory();
            if (cur != null && IsBotRangedWeapon(cur) &&
                (cur.WeaponType1 != WeaponClass.Pistol || !hasPrimary))
                return;

            var preferred = new[]
            {
                WeaponClass.Rifle, WeaponClass.Sniper, WeaponClass.SubMachine,
                WeaponClass.Shotgun, WeaponClass.LightMachine, WeaponClass.Pistol
            };
            foreach (var cls in preferred)
            {
                if (EquipWeaponClass(cls)) return;
            }
        }

        private bool HasPrimaryWeaponInInventory()
        {
            if (_weaponManager?.PlayerInventory == null) return false;
            for (int i = 0; i < _weaponManager.PlayerInventory.Count; i++)
            {
                var pw = _weaponManager.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
                if (pw != null && IsPrimaryBotWeaponClass(pw.WeaponType1)) return true;
            }
            return false;
        }

        private static bool IsPrimaryBotWeaponClass(WeaponClass weaponClass)
        {
            return weaponClass == WeaponClass.Rifle ||
                   weaponClass == WeaponClass.Sniper ||
                   weaponClass == WeaponClass.SubMachine ||
                   weaponClass == WeaponClass.Shotgun ||
                   weaponClass == WeaponClass.LightMachine;
        }

        /// <summary>
        /// Equips the first inventory slot whose class matches and which passes the ranged filter.
        /// </summary>
        private bool EquipWeaponClass(WeaponClass cls)
        {
            if (_weaponManager?.PlayerInventory == null) return false;
            for (int i = 0; i < _weaponManager.PlayerInventory.Count; i++)
            {
                var pw = _weaponManager.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
                if (pw == null || pw.WeaponType1 != cls || !IsBotRangedWeapon(pw)) continue;
                _weaponManager.EquipWeapon(i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignores ids outside AllGameWeapons or with null entries. Team restrictions do not apply
        /// to knife and bomb. An ammoLeft of zero or less uses the clip size, while a clips value
        /// of 0 is honoured. After giving, the skin of the first inventory entry with this id is
        /// reset to -1.
        /// </summary>
        private void GiveBotWeapon(int weaponId, int ammoLeft, int clips)
        {
            var gm = GameManager.instance;
            if (gm == null || gm.AllGameWeapons == null || weaponId < 0 || weaponId >= gm.AllGameWeapons.Length ||
                gm.AllGameWeapons[weaponId] == null) return;
            var wpn = gm.AllGameWeapons[weaponId];
            if (wpn.WeaponType != WeaponClass.Knife && wpn.WeaponType != WeaponClass.Bomb &&
                !gm.IsWeaponAllowedForTeam(weaponId, BotTeam)) return;

            int ammo = ammoLeft > 0 ? ammoLeft : GetWeaponClipSize(weaponId);
            int clipCount = clips >= 0 ? clips : GetWeaponClipCount(weaponId);

            _weaponManager.GiveWeaponWithState(weaponId, ammo, clipCount, -1, autoEquipIfFirst: true);
            if (_weaponManager.PlayerInventory != null)
            {
                for (int i = 0; i < _weaponManager.PlayerInventory.Count; i++)
                {
                    var obj = _weaponManager.PlayerInventory[i];
                    var pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                    if (pw == null || pw.WeaponID != weaponId) continue;
                    _weaponManager.ApplySkinToWeapon(obj, -1);
                    pw.CurrentWeaponSkinID = -1;
                    break;
                }
            }
        }
    }

/*
 * Spawns server-controlled bots into a room and resolves their gunfire on the server.
 * SpawnServerBot picks a team and prefab, then tries spawn spots in order: a buy-zone spot, a
 * registry team spawn, and finally a spot near a living teammate bot. It builds a root object with
 * a capsule hitbox and a NavMeshAgent, arms the bot through ConfigureServerBotWeapon, registers it
 * in room.Bots and broadcasts an instantiate message, keeping a copy in room.Objects. Failed
 * spawns are throttled per room and slot through _serverBotSpawnRetryAt and
 * _serverBotSpawnDiagnosticAt. TryFireServerBot relies on the weapon stats set at spawn to time
 * reloads, aim delays, spread and damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.AI;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        private void SpawnServerBot(Room room, GameManager gameManager, int slot, MultiplayerTeams.Team? requestedTeam = null)
        {
            // The key combines room name and slot, so each slot in each room has its own retry and
            // diagnostic timers.
            var retryKey = room.Name + ":" + slot;
            // A failed attempt blocks this slot for one unscaled second. Calls made inside that
            // window return without doing anything.
            if (_serverBotSpawnRetryAt.TryGetValue(retryKey, out var retryAt) && Time.unscaledTime < retryAt)
                return;

            // An explicit requestedTeam takes precedence over the team resolved for the slot.
            var team = requestedTeam ?? ResolveServerBotTeam(room, slot);
            // When the bot_count lookup yields null, 3 is used as the count for prefab selection.
            var prefab = BotNavSync.PickBotPrefab(gameManager, team, slot, room.Properties["bot_count"]?.Value<int>() ?? 3);
            if (prefab == null)
            {
                Debug.LogError($"[UnityRoomServer] No TDM bot model available for room '{room.Name}', slot {slot}.");
                return;
            }

            // The offset is reused both to lift the hitbox center and, through
            // bot.VisualRootOffsetY, in the spawn log.
            float visualRootOffsetY = GetBotVisualRootOffsetY(prefab);

            // The registry must be ready before any of the BmMapZoneRegistry queries below.
            gameManager.EnsureMapZoneRegistry();
            string teamNameForZone = team == MultiplayerTeams.Team.red ? "red" : "blue";
            Vector3 spawnStandPos = Vector3.zero;
            // A registry spawn only counts if its point also lies inside the team's spawn zone in
            // XZ. Its position is only a gate here, because the final position comes from navHit.
            bool hasRegistrySpawn = BmMapZoneRegistry.TryGetSafeBotSpawn(teamNameForZone, slot, out spawnStandPos, out Quaternion spawnRotation)
                && BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(spawnStandPos, teamNameForZone);
            NavMeshQueryFilter navMeshFilter = CreateServerBotNavFilter();
            NavMeshHit navHit = default;
            // Spawn order: a buy-zone spot first on maps that have buy zones, which also writes
            // spawnRotation. Next comes the sampled team-zone spot, but only when the registry
            // check passed. The teammate search is the last resort.
            bool routePriorityBotSpawnAccepted = BmMapZoneRegistry.MapHasBuyZones()
                && TryFindServerBotBuySpawn(room, teamNameForZone, slot, navMeshFilter, out navHit, out spawnRotation);
            if (!routePriorityBotSpawnAccepted && hasRegistrySpawn)
                routePriorityBotSpawnAccepted = TryFindServerBotSpawn(room, teamNameForZone, slot, navMeshFilter, out navHit, null);
            // This flag only adds a suffix to the success log.
            bool teammateSpawnFallback = false;
            if (!routePriorityBotSpawnAccepted)
            {
                routePriorityBotSpawnAccepted = TryFindServerBotTeammateSpawn(
                    room, teamNameForZone, slot, navMeshFilter, out navHit);
                teammateSpawnFallback = routePriorityBotSpawnAccepted;
            }

            if (!routePriorityBotSpawnAccepted)
            {
                // After a failure the slot is retried one second later. The warning is limited to
                // once per 10 seconds per key, so failures at t=0,1,2,… log only at t=0 and t=10.
                _serverBotSpawnRetryAt[retryKey] = Time.unscaledTime + 1f;
                if (!_serverBotSpawnDiagnosticAt.TryGetValue(retryKey, out var diagnosticAt) ||
                    Time.unscaledTime >= diagnosticAt)
                {
                    _serverBotSpawnDiagnosticAt[retryKey] = Time.unscaledTime + 10f;
                    Debug.LogWarning($"[UnityRoomServer] No safe team-zone or nearby teammate NavMesh spawn in '{teamNameForZone}' for bot slot {slot}; retrying in 1 second.");
                }
                return;
            }

            // The bot always stands on the sampled NavMesh point, never on the raw registry point.
            spawnStandPos = navHit.position;
            var spawnPosition = spawnStandPos;
            var rootObject = new GameObject($"UnityServerTdmBot_{room.Name}_{slot}");
            rootObject.transform.SetPositionAndRotation(spawnPosition, spawnRotation);
            // NameToLayer returns -1 for an unknown layer name; in that case the object stays on
            // its default layer.
            int playerLayer = LayerMask.NameToLayer("Player");
            if (playerLayer >= 0) rootObject.layer = playerLayer;
            // The capsule is sized from the prefab's CharacterController. Its values are saved as
            // the standing shape in ServerBot.
            var hitbox = rootObject.AddComponent<CapsuleCollider>();
            var prefabCharacter = prefab.GetComponentInChildren<CharacterController>(true);
            if (prefabCharacter != null)
            {
                Vector3 scale = prefabCharacter.transform.lossyScale;
                // The controller center is converted into prefab-root space and raised by the
                // visual offset. Example: root at y=0 and capsule bottom at y=-0.1 give an offset
                // of 0.1, so a center of 0.8 becomes 0.9 and the capsule bottom sits at the new
                // root. Height and radius are scaled by lossyScale, with floors of 0.1 and 0.05;
                // the radius uses the larger of the X and Z scales.
                hitbox.center = prefab.transform.InverseTransformPoint(prefabCharacter.transform.TransformPoint(prefabCharacter.center)) + Vector3.up * visualRootOffsetY;
                hitbox.height = Mathf.Max(0.1f, prefabCharacter.height * Mathf.Abs(scale.y));
                hitbox.radius = Mathf.Max(0.05f, prefabCharacter.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
            }
            else
            {
                // Fallback is a 1.8 m capsule whose center is half its height, so its bottom sits
                // at the root.
                hitbox.center = Vector3.up * 0.9f;
                hitbox.height = 1.8f;
                hitbox.radius = 0.35f;
            }

            // Only players already in room.Players at this moment have collision with this hitbox
            // disabled.
            foreach (var otherPlayer in room.Players.Values)
            {
                if (otherPlayer.ServerController != null)
                    Physics.IgnoreCollision(hitbox, otherPlayer.ServerController, true);
            }

            var agent = rootObject.AddComponent<NavMeshAgent>();
            // Keep the agent detached while configuring it, then let Warp place it on the mesh.
            agent.enabled = false;
            // Agent type and area mask match the filter used for spawn sampling, so the Warp
            // target was sampled on the same mesh.
            agent.agentTypeID = navMeshFilter.agentTypeID;
            agent.areaMask = navMeshFilter.areaMask;
            agent.baseOffset = 0f;
            agent.speed = 4.2f;
            agent.acceleration = 12f;
            agent.angularSpeed = 360f;
            // Rotation is not driven by the agent.
            agent.updateRotation = false;
            agent.stoppingDistance = 2.5f;
            agent.enabled = true;
            agent.Warp(spawnStandPos);
            // If Warp does not land the agent on the mesh, the whole root object is destroyed.
            // This path sets no retry timer.
            if (!agent.isOnNavMesh)
            {
                UnityEngine.Object.Destroy(agent);
                agent = null;
            }

            if (agent == null)
            {
                UnityEngine.Object.Destroy(rootObject);
                Debug.LogWarning($"[UnityRoomServer] Bot '{room.Name}' slot {slot} could not join the NavMesh at its team spawn; spawn will retry.");
                return;
            }

            // PlayerId is negative and unique per slot, for example slot 3 gives -9100003. Spawn
            // protection lasts 3 seconds of scaled Time.time, while the retry timers use unscaled
            // time.
            var bot = new ServerBot
            {
                Slot = slot,
                PlayerId = -9100000 - slot,
                ViewId = AllocateServerBotViewId(),
                UserId = "__srv_bot_" + slot,
                Nickname = BotNavSync.EnsureBotNickname(slot, string.Empty),
                Team = team == MultiplayerTeams.Team.red ? "red" : "blue",
                PrefabName = prefab.name,
                VisualRootOffsetY = visualRootOffsetY,
                Root = rootObject,
                Agent = agent,
                Hitbox = hitbox,
                HitboxStandingCenter = hitbox.center,
                HitboxStandingHeight = hitbox.height,
                HitboxStandingRadius = hitbox.radius,
                TargetId = 0,
                SpawnProtectedUntil = Time.time + 3f
            };
            // The weapon is chosen before the bot joins room.Bots, so its own weapon is not
            // counted by the teammate-unused filter.
            ConfigureServerBotWeapon(gameManager, room, bot, team);
            room.Bots.Add(slot, bot);
            // Clearing both timers makes any later failure for this slot retry and log without
            // delay.
            _serverBotSpawnRetryAt.Remove(retryKey);
            _serverBotSpawnDiagnosticAt.Remove(retryKey);

            var message = BuildBotInstantiateMessage(room, bot);
            // A deep clone is stored, so changes made to message after this point do not reach the
            // copy in room.Objects.
            room.Objects[bot.ViewId] = (JObject)message.DeepClone();
            Broadcast(room, message, null);

            string fallbackSuffix = teammateSpawnFallback ? " using nearby teammate fallback" : "";
            Debug.Log($"[UnityRoomServer] Spawned TDM server bot '{bot.Nickname}' ({bot.Team}) at {spawnPosition} in '{room.Name}'{fallbackSuffix}, visualOffsetY={bot.VisualRootOffsetY:F2}, weapon={bot.WeaponName}({bot.WeaponId}).");
        }

        /// <summary>
        /// Samples up to 24 NavMesh points around each living, non-respawning bot of the same team
        /// (excludedBot skipped). It returns the first point at least 1.5 m from every living bot
        /// and every recently updated living player. Otherwise it keeps the sample with the largest
        /// clearance and accepts it only if that clearance is at least 1 m. Human teammates are
        /// never used as anchors.
        /// </summary>
        private static bool TryFindServerBotTeammateSpawn(
            Room room,
            string team,
            int slot,
            NavMeshQueryFilter filter,
            out NavMeshHit bestHit,
            ServerBot excludedBot = null)
        {
            bestHit = default;
            // Any team string other than red treats red as the enemy.
            string enemy = string.Equals(team, "red", StringComparison.OrdinalIgnoreCase) ? "blue" : "red";
            bool found = false;
            float bestClearance = -1f;
            NavMeshHit bestFallback = default;
            foreach (var teammate in room.Bots.Values)
            {
                if (teammate == excludedBot || teammate.Root == null || teammate.Health <= 0 || teammate.RespawnAt > 0f ||
                    !string.Equals(teammate.Team, team, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Vector3 anchor = teammate.Root.transform.position;
                for (int attempt = 0; attempt < 24; ++attempt)
                {
                    // Angles step by 137.5 degrees, and the slot shifts the starting angle so
                    // different slots probe different directions. Distances cycle through 1.25,
                    // 1.70, 2.15 and 2.60 m; for example, attempt 5 uses 1.70 m.
                    float angle = (slot * 137.5f + attempt * 137.5f) * Mathf.Deg2Rad;
                    float distance = 1.25f + (attempt % 4) * 0.45f;
                    Vector3 sample = anchor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    // Each sample snaps to the mesh within 1.5 m or is skipped.
                    if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, 1.5f, filter))
                        continue;
                    // Points more than 1 m above or below the anchor are rejected, as are points
                    // inside the enemy spawn zone.
                    if (Mathf.Abs(hit.position.y - anchor.y) > 1f ||
                        BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(hit.position, enemy))
                    {
                        continue;
                    }
                    float nearestTeammateSqr = (hit.position - anchor).sqrMagnitude;
                    // Squared distances are compared throughout, so 1f here means 1 m from the
                    // anchor teammate.
                    if (nearestTeammateSqr < 1f) continue;
                    float nearestOtherSqr = float.PositiveInfinity;
                    foreach (var other in room.Bots.Values)
                    {
                        if (other == excludedBot || other.Root == null || other.Health <= 0 || other.RespawnAt > 0f)
                            continue;
                        nearestOtherSqr = Mathf.Min(nearestOtherSqr, (hit.position - other.Root.transform.position).sqrMagnitude);
                    }
                    foreach (var player in room.Players.Values)
                    {
                        // Players count only if alive, positioned, and updated within the last 2
                        // unscaled seconds.
                        if (!player.IsAlive || !player.HasPosition || Time.unscaledTime - player.PositionUpdatedAt > 2f)
                            continue;
                        nearestOtherSqr = Mathf.Min(nearestOtherSqr, (hit.position - player.Position).sqrMagnitude);
                    }
                    // The value is 1.5 m squared, so 2.25.
                    float requiredClearance = 1.5f * 1.5f;
                    if (nearestOtherSqr >= requiredClearance)
                    {
                        bestHit = hit;
                        return true;
                    }
                    // The best fallback is tracked across all teammates and attempts, not per
                    // teammate.
                    if (!found || nearestOtherSqr > bestClearance)
                    {
                        bestFallback = hit;
                        bestClearance = nearestOtherSqr;
                        found = true;
                    }
                }
            }
            // The fallback must still clear 1 m; bestClearance is squared, so the threshold is 1.
            if (!found || bestClearance < 1f) return false;
            bestHit = bestFallback;
            return true;
        }

        /// <summary>
        /// Ids count up from _nextServerBotViewId and wrap to 1900000000 after 1999999999, so ids
        /// can repeat after a wrap.
        /// </summary>
        private int AllocateServerBotViewId()
        {
            if (_nextServerBotViewId > 1999999999) _nextServerBotViewId = 1900000000;
            return _nextServerBotViewId++;
        }

        /// <summary>
        /// Returns how far the prefab root sits above the bottom of its controller capsule in world
        /// space, or 0 with no controller. Example: center y=1 and height 2 with the root at y=0
        /// put the bottom at 0, giving 0.
        /// </summary>
        private static float GetBotVisualRootOffsetY(GameObject prefab)
        {
            var character = prefab != null ? prefab.GetComponentInChildren<CharacterController>(true) : null;
            if (character == null) return 0f;
            Vector3 bottom = character.transform.TransformPoint(character.center - Vector3.up * (character.height * 0.5f));
            return prefab.transform.position.y - bottom.y;
        }

        private static void ConfigureServerBotWeapon(GameManager gameManager, Room room, ServerBot bot, MultiplayerTeams.Team team)
        {
            if (gameManager == null || room == null || bot == null || gameManager.AllGameWeapons == null) return;
            var candidateIndexes = new List<int>();
            var allowedClasses = new[]
            {
                WeaponClass.Rifle, WeaponClass.SubMachine, WeaponClass.Shotgun, WeaponClass.Sniper,
                WeaponClass.LightMachine, WeaponClass.Launcher, WeaponClass.Pistol
            };
            // In bomb mode, rounds up to 1 are pistol rounds; every other round allows only
            // non-pistol firearms.
            bool pistolRound = IsBombMode(room) && room.BmRound <= 1;
            for (int i = 0; i < gameManager.AllGameWeapons.Length; ++i)
            {
                var candidate = gameManager.AllGameWeapons[i];
                // Candidates must exist and be team-allowed, not grenades, of a listed class, and
                // have a first-person prefab.
                if (candidate == null || !gameManager.IsWeaponAllowedForTeam(i, team) || GrenadeUtil.IsGrenadeWeapon(candidate) ||
                    Array.IndexOf(allowedClasses, candidate.WeaponType) < 0)
                {
                    continue;
                }
                // Pistols only in the opening bomb-mode round, primaries everywhere else.
                bool isPistol = candidate.WeaponType == WeaponClass.Pistol;
                if (isPistol != pistolRound) continue;
                if (candidate.FirstPersonPrefab != null) candidateIndexes.Add(i);
            }
            // When there are several candidates, weapons that no same-team bot carries are
            // preferred. Example: candidates {4,7,9} with teammates holding 4 and 9 leave {7}. If
            // every candidate is taken, the full list stays.
            if (candidateIndexes.Count > 1)
            {
                var unusedByTeam = candidateIndexes
                    .Where(id => !room.Bots.Values.Any(other => other.Team == bot.Team && other.WeaponId == id))
                    .ToList();
                if (unusedByTeam.Count > 0) candidateIndexes = unusedByTeam;
            }
            // With no candidate the method returns before any bot weapon, ammo, pistol or knife
            // field is assigned.
            if (candidateIndexes.Count == 0)
            {
                Debug.LogError("[UnityRoomServer] No team-allowed server bot firearm available for team '" + bot.Team + "'.");
                return;
            }
            int weaponId = candidateIndexes[UnityEngine.Random.Range(0, candidateIndexes.Count)];
            var weapon = gameManager.AllGameWeapons[weaponId];
            var weaponScript = weapon.FirstPersonPrefab != null ? weapon.FirstPersonPrefab.GetComponent<PlayerWeapon>() : null;
            bot.WeaponId = weaponId;
            bot.WeaponClass = weapon.WeaponType;
            // Damage is clamped to 1–35 (default 25). Spread is hip inaccuracy times 1.8, clamped
            // to 4–8 degrees, so 3 gives 5.4. The fire interval is at least 0.30 s.
            bot.WeaponDamage = weaponScript != null && weaponScript.Damage > 0 ? Mathf.Clamp(weaponScript.Damage, 1, 35) : 25;
            bot.WeaponName = string.IsNullOrWhiteSpace(weapon.WeaponName) ? "Rifle" : weapon.WeaponName;
            bot.WeaponRange = weaponScript != null && weaponScript.WeaponRange > 0f ? weaponScript.WeaponRange : 78f;
            bot.WeaponSpreadDegrees = weaponScript != null ? Mathf.Clamp(weaponScript.baseInaccuracyhip * 1.8f, 4f, 8f) : 5f;
            bot.FireInterval = weaponScript != null && weaponScript.FirstModeFireRate > 0.01f ? Mathf.Max(0.30f, weaponScript.FirstModeFireRate) : 0.35f;
            // Sniper stats are further limited to at most 30 damage, at least 7 degrees spread and
            // at least 1.2 s between shots.
            if (weapon.WeaponType == WeaponClass.Sniper)
            {
                bot.WeaponDamage = Mathf.Min(bot.WeaponDamage, 30);
                bot.WeaponSpreadDegrees = Mathf.Max(bot.WeaponSpreadDegrees, 7f);
                bot.FireInterval = Mathf.Max(bot.FireInterval, 1.20f);
            }
            // The clip defaults to 30 and the reserve to the Clips value (default 3). The OnSpawn
            // copies keep those starting amounts.
            bot.WeaponClipSize = weaponScript != null && weaponScript.ClipSize > 0 ? weaponScript.ClipSize : 30;
            bot.AmmoInClip = bot.WeaponClipSize;
            bot.AmmoReserve = weaponScript != null && weaponScript.Clips > 0 ? weaponScript.Clips : 3;
            bot.AmmoReserveOnSpawn = bot.AmmoReserve;
            bot.ReloadDuration = 2.1f;

            // The configured secondary weapon is tried first, then the first valid pistol.
            bot.PistolWeaponId = FindServerBotWeaponId(gameManager, team, WeaponClass.Pistol, gameManager.PlayerSecondaryWeapon);
            if (bot.PistolWeaponId < 0)
                Debug.LogWarning("[UnityRoomServer] No team-allowed pistol prefab for server bot '" + bot.Nickname + "' (" + bot.Team + ").");
            var pistol = bot.PistolWeaponId >= 0 ? gameManager.AllGameWeapons[bot.PistolWeaponId] : null;
            var pistolScript = pistol != null && pistol.FirstPersonPrefab != null ? pistol.FirstPersonPrefab.GetComponent<PlayerWeapon>() : null;
            bot.PistolClipSize = pistolScript != null && pistolScript.ClipSize > 0 ? pistolScript.ClipSize : 12;
            bot.PistolAmmoInClip = bot.PistolClipSize;
            bot.PistolAmmoReserve = pistolScript != null && pistolScript.Clips > 0 ? pistolScript.Clips : 3;
            bot.PistolAmmoReserveOnSpawn = bot.PistolAmmoReserve;

            // The default knife id is tried first, then the first valid knife.
            bot.KnifeWeaponId = FindServerBotWeaponId(gameManager, team, WeaponClass.Knife, gameManager.DefaultKnifeWeaponId);
            if (bot.KnifeWeaponId < 0)
                Debug.LogError("[UnityRoomServer] No standard knife prefab is available for server bot '" + bot.Nickname + "' (" + bot.Team + ").");
        }

        /// <summary>
        /// Returns preferredId if it is valid, otherwise the lowest valid index, otherwise -1.
        /// Valid means in range, of the given class, with both first- and third-person prefabs, and
        /// allowed for the team. IsValid is only called after the null check on weapons.
        /// </summary>
        private static int FindServerBotWeaponId(GameManager gameManager, MultiplayerTeams.Team team, WeaponClass weaponClass, int preferredId)
        {
            var weapons = gameManager != null ? gameManager.AllGameWeapons : null;
            bool IsValid(int id) { return id >= 0 && id < weapons.Length && weapons[id] != null && weapons[id].WeaponType == weaponClass && weapons[id].FirstPersonPrefab != null && weapons[id].ThirdPersonPrefab != null && gameManager.IsWeaponAllowedForTeam(id, team); }
            if (weapons == null) return -1;
            if (IsValid(preferredId)) return preferredId;
            for (int i = 0; i < weapons.Length; ++i) if (IsValid(i)) return i;
            return -1;
        }

        /// <summary>
        /// Each call fires at most one shot, in this order: finish any due reload, check the
        /// target, start the aim delay on a target change, check range and facing, reload on an
        /// empty clip, then fire and apply damage.
        /// </summary>
        private void TryFireServerBot(Room room, ServerBot bot, Player target, ServerBot targetBot)
        {
            if (bot == null || bot.Root == null) return;
            if (bot.ReloadUntil > 0f)
            {
                if (Time.time < bot.ReloadUntil) return;
                // Reload moves the smaller of the missing rounds and the reserve. Example: clip 30
                // with 4 loaded and reserve 10 gives 14 loaded and 0 reserve.
                int needed = Mathf.Min(bot.WeaponClipSize - bot.AmmoInClip, bot.AmmoReserve);
                bot.AmmoInClip += needed;
                bot.AmmoReserve -= needed;
                bot.ReloadUntil = 0f;

                if (bot.ReloadAnimationActive)
                {
                    // The end-of-reload event is only sent if a start event set the animation
                    // flag.
                    Broadcast(room, new JObject { ["type"] = "gn_bot_reload", ["viewId"] = bot.ViewId, ["reloading"] = false }, null);
                    bot.ReloadAnimationActive = false;
                }
            }

            bool targetIsBot = targetBot != null
                && targetBot.Root != null
                && targetBot.RespawnAt <= 0f;
            bool targetIsPlayer = target != null && target.IsAlive && target.HasPosition;

            if (!(targetIsPlayer || targetIsBot) || bot.WeaponDamage <= 0 || Time.time < bot.NextFireAt) return;
            int botTargetId = target != null ? target.Id : targetBot.PlayerId;
            // Switching targets arms an aim delay (0.85 s, or 1.4 s for snipers) and returns, so
            // the first shot at a new target always waits.
            if (bot.FireTargetId != botTargetId)
            {
                bot.FireTargetId = botTargetId;
                bot.AimReadyAt = Time.time + (bot.WeaponClass == WeaponClass.Sniper ? 1.4f : 0.85f);
                return;
            }
            if (Time.time < bot.AimReadyAt) return;
            // The muzzle is 1.3 m above the root when standing and 0.95 m when crouching.
            Vector3 muzzle = bot.Root.transform.position + Vector3.up * (bot.Crouching ? 0.95f : 1.3f);
            Vector3 targetPosition = target != null ? target.Position : targetBot.Root.transform.position;
            // Players are aimed at their server camera height plus the crouch offset, at least
            // 0.35 m. Bots are aimed at 1.1 m, or 0.65 m when crouching.
            Vector3 targetHit = target != null
                ? targetPosition + Vector3.up * Mathf.Max(0.35f, target.ServerCameraHeight + (target.InputCrouch ? target.ServerCameraCrouchOffset : 0f))
                : targetPosition + Vector3.up * (targetBot.Crouching ? 0.65f : 1.1f);
            Vector3 toTarget = targetHit - muzzle;
            float distance = toTarget.magnitude;
            // These rejections (closer than 0.5 m, out of range, or more than 48° off the bot's
            // horizontal facing) spend no ammo and set no cooldown.
            if (distance <= 0.5f || distance > bot.WeaponRange
                || Vector3.Angle(bot.Root.transform.forward, new Vector3(toTarget.x, 0f, toTarget.z)) > 48f)
                return;
            // An empty clip with reserve starts a reload and delays the next shot until it ends.
            // With no reserve left the bot simply cannot fire.
            if (bot.AmmoInClip <= 0)
            {
                if (bot.AmmoReserve <= 0) return;
                bot.ReloadUntil = Time.time + bot.ReloadDuration;
                bot.NextFireAt = bot.ReloadUntil;
                if (!bot.ReloadAnimationActive)
                {
                    Broadcast(room, new JObject { ["type"] = "gn_bot_reload", ["viewId"] = bot.ViewId, ["reloading"] = true }, null);
                    bot.ReloadAnimationActive = true;
                }
                Debug.Log($"[UnityRoomServer] Bot '{bot.Nickname}' reloading {bot.WeaponName}; reserve={bot.AmmoReserve}.");
                return;
            }

            bot.NextFireAt = Time.time + bot.FireInterval;
            bot.AmmoInClip--;
            // The spread multiplier scales from 0.65 at point blank to 1.5 at full range. Example:
            // range 78 and distance 39 give 1.075, so 5° of spread becomes up to about 5.4°.
            float inaccuracyMultiplier = Mathf.Lerp(0.65f, 1.5f, Mathf.Clamp01(distance / Mathf.Max(1f, bot.WeaponRange)));
            Vector2 spread = UnityEngine.Random.insideUnitCircle * bot.WeaponSpreadDegrees * inaccuracyMultiplier;
            // The spread offset is applied as pitch (y) and yaw (x) relative to the direct line to
            // the aim point.
            Vector3 shotDirection = Quaternion.LookRotation(toTarget / distance) * Quaternion.Euler(spread.y, spread.x, 0f) * Vector3.forward;
            // The aim point is projected onto the shot ray. The shot hits when the perpendicular
            // miss is at most 0.45 m and the projection is between 0.5 m and range. At 20 m, a 1°
            // error misses by about 0.35 m (hit) and 2° by about 0.70 m (miss).
            float coneBlockingDistance = Vector3.Dot(targetHit - muzzle, shotDirection);
            Vector3 shotEnd = muzzle + shotDirection * Mathf.Max(0f, coneBlockingDistance);
            bool hit = coneBlockingDistance > 0.5f
                && coneBlockingDistance <= bot.WeaponRange
                && (shotEnd - targetHit).sqrMagnitude <= 0.45f * 0.45f;
            int wallbangSteps = 0;
            bool headshotHit = false;
            if (hit)
                hit = CanServerBotShotReachTarget(room, bot, target, targetBot, muzzle, shotDirection, coneBlockingDistance + 0.25f, out wallbangSteps, out headshotHit);

            // The fire event goes to every room client whether or not the shot hits.
            var shotEvt = new JObject { ["type"] = "gn_bot_fire", ["viewId"] = bot.ViewId, ["weaponId"] = bot.WeaponId };
            foreach (var recipient in RoomClients(room)) SendJson(recipient, shotEvt);
            if (!hit) return;
            if (targetBot != null)
            {
                // Each wallbang step halves damage through the shift, with a floor of 1. A
                // headshot multiplies by 2.5 and adds at least 1. Example: 25 with one wallbang
                // gives 12, then 30 on a headshot.
                int botShotDamage = Mathf.Max(1, bot.WeaponDamage >> wallbangSteps);
                if (headshotHit)
                    botShotDamage = Mathf.Max(botShotDamage + 1, Mathf.RoundToInt(botShotDamage * 2.5f));
                targetBot.Health = Mathf.Max(0, targetBot.Health - botShotDamage);
                if (targetBot.Health == 0)
                    KillServerBot(room, targetBot, bot.PlayerId, bot.WeaponId, bot.WeaponName, headshotHit, wallbangSteps > 0);
                return;
            }
            // Player damage is applied only if the target still has a client in this same room.
            if (!_clientsByUser.TryGetValue(target.UserId, out var targetClient) || targetClient.Room != room) return;
            // Dead, god-mode or spawn-protected players take nothing, even though the shot event
            // was already sent.
            if (!target.IsAlive
                || target.ServerHealth <= 0
                || target.ServerDevGodMode
                || Time.time < target.SpawnProtectedUntil)
                return;
            int damage = Mathf.Max(1, bot.WeaponDamage >> wallbangSteps);
            if (headshotHit)
                damage = Mathf.Max(damage + 1, Mathf.RoundToInt(damage * 2.5f));
            int armorDamage = 0;
            int directHealthDamage = damage;
            // With armor, 75% of damage (rounded up) goes to health and 20% (rounded up, capped at
            // remaining armor) to armor. Example: 30 damage gives 23 health and 6 armor.
            if (target.ServerArmor > 0)
            {
                directHealthDamage = Mathf.CeilToInt(damage * 0.75f);
                armorDamage = Mathf.Min(target.ServerArmor, Mathf.CeilToInt(damage * 0.20f));
            }
            // The tallies below count only the health actually lost, so overkill is not credited.
            int healthDamage = Mathf.Min(target.ServerHealth, directHealthDamage);
            target.ServerArmor = Mathf.Max(0, target.ServerArmor - armorDamage);
            target.ServerHealth = Mathf.Max(0, target.ServerHealth - directHealthDamage);
            // Total damage received is capped at 10000.
            target.ServerDamageReceived = Mathf.Min(10000, target.ServerDamageReceived + healthDamage);
            AddServerDamage(target.ServerDamageReceivedFromPlayers, bot.PlayerId, healthDamage);
            target.LastDamageByPlayerId = bot.PlayerId;
            target.ServerLastVitalsAttackerId = bot.PlayerId;
            target.LastDamageWeaponId = bot.WeaponId;
            target.LastDamageWeaponName = bot.WeaponName;
            target.LastDamageHeadshot = headshotHit;
            target.LastDamageWallbang = wallbangSteps > 0;
            // A kill is recorded only on the transition from alive, so one target cannot be killed
            // twice.
            bool kill = target.ServerHealth <= 0 && target.IsAlive;
            int serverAssistId = 0;
            if (kill)
            {
                // Marks the player dead, cancels their reload, schedules a respawn 3 seconds later
                // and updates deaths, kill credit, assist and scores.
                target.IsAlive = false;
                CancelServerPlayerReload(target);
                target.ServerRespawnAt = Time.time + 3f;
                target.ServerDeaths++;
                Debug.Log($"[UnityRoomServer] Player died to server bot: victim={target.Id}, bot={bot.PlayerId}, respawnAt={target.ServerRespawnAt:F2}.");
                RegisterServerKill(room, bot.PlayerId, bot.WeaponId, bot.WeaponName);
                serverAssistId = AwardServerAssist(room, target, bot.PlayerId);
                target.ServerLastAssistId = serverAssistId;
                target.Properties["deaths"] = target.ServerDeaths;
                BroadcastPlayerScore(room, target.Id, target.ServerKills, target.ServerDeaths);
                BroadcastServerTeamScore(room);
            }
            // The damage broadcast is sent for non-lethal hits as well. It carries the damage
            // totals in both directions between target and bot and the assist id, which stays 0
            // when there was no kill.
            BroadcastAuthoritativePlayerDamage(room, target, bot.PlayerId, bot.WeaponId, bot.WeaponName, kill, headshotHit, wallbangSteps > 0, GetServerDamage(target.ServerDamageReceivedFromPlayers, bot.PlayerId), GetServerDamage(bot.ServerDamageByPlayers, target.Id), serverAssistId);
        }
    }
}

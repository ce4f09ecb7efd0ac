/*
 * Builds and drives a server-side CharacterController for each human player in a room, so the
 * server owns player movement. EnsureServerPlayerActor binds the player's network view, reads
 * capsule sizes from the client's prefab, picks a spawn through TryFindServerPlayerSpawn and its
 * fallbacks, settles the capsule on the ground and writes the resulting pose back into the shared
 * network object's pos and rot. UpdateHumanMovementInput checks incoming input against the bound
 * view and the owning player, creating the actor on demand, and stores clamped, sequence-ordered
 * input on the Player. UpdateHumanRespawnPosition either flags a respawn request for a dead player
 * or moves a living one that is awaiting a respawn position through PlaceServerPlayerAtSpawn.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Creates the authoritative capsule for a red or blue player the first time it is called
        /// with a valid view. Later calls only rebind the view and copy the existing actor's pose
        /// into networkObject. The steps run in a fixed order: view binding, global layer rules,
        /// prefab sizing, spawn search, capsule creation, bot collision exclusion, ground settling,
        /// then player state and network object updates. If no spawn is found, nothing is created
        /// and a later call tries again.
        /// </summary>
        private void EnsureServerPlayerActor(Room room, Player player, JObject networkObject)
        {
            if (player == null || GameManager.instance == null)
            {
                return;
            }

            // Any other team value, including null, gets no actor.
            if (player.Team != "red" && player.Team != "blue")
            {
                return;
            }

            GameManager.instance.EnsureMapZoneRegistry();

            // A missing viewId reads as 0 and, like a negative id, stops here before any binding.
            var viewId = networkObject["viewId"] != null ? networkObject["viewId"].Value<int>() : 0;
            if (viewId <= 0)
            {
                return;
            }

            BindServerPlayerView(player, viewId);
            ConfigureServerActorLayerCollisions();
            // An actor already exists, so the server pose replaces whatever pos and rot the object
            // carried; no new capsule or spawn is made.
            if (player.ServerActor != null)
            {
                SetNetworkObjectTransform(networkObject, player.ServerActor.transform);
                return;
            }

            // Sizing must come before the spawn and capsule setup, because it fills
            // ServerRootGroundOffset and the standing dimensions used right below.
            ConfigureServerPlayerMovement(player, networkObject);
            if (!TryFindServerPlayerSpawn(room, player, out var position, out var rotation))
            {
                Debug.LogWarning($"[UnityRoomServer] Could not find a server-side {player.Team} spawn for player {player.Id}.");
                return;
            }

            // Spawn points are ground positions, and lifting the root by the offset puts the
            // capsule bottom on that point. With height 2 and center.y 0 the offset is 1, so a
            // spawn at y 5 places the root at y 6.
            position.y += player.ServerRootGroundOffset;

            var serverActor = new GameObject($"UnityRoomServerPlayer_{player.Id}");
            serverActor.transform.SetPositionAndRotation(position, rotation);
            // NameToLayer returns -1 when the layer does not exist, and in that case the object
            // stays on its default layer.
            var playerLayer = LayerMask.NameToLayer("Player");
            if (playerLayer >= 0)
            {
                serverActor.layer = playerLayer;
            }

            var controller = serverActor.AddComponent<CharacterController>();
            controller.height = player.ServerStandingHeight;
            controller.radius = player.ServerStandingRadius;
            controller.center = player.ServerStandingCenter;
            controller.skinWidth = 0.08f;
            controller.stepOffset = 0.3f;
            controller.slopeLimit = 45f;
            // Both fields are set before the bot loop and the settling step, because
            // SettleServerPlayerOnGround reads player.ServerController.
            player.ServerActor = serverActor;
            player.ServerController = controller;
            // Human capsules use the raw Player layer, but bot hitboxes use
            // PlayerHitbox. Override the imported prefab collider before the first
            // physics move or the capsule can clip through a bot on its first step.
            foreach (var existingBot in room.Bots.Values)
            {
                if (existingBot.Hitbox != null)
                {
                    Physics.IgnoreCollision(controller, existingBot.Hitbox, true);
                }
            }

            SettleServerPlayerOnGround(player);
            // Seeds aim yaw from the spawn rotation, so the actor faces the spawn direction until
            // input arrives.
            player.InputYaw = serverActor.transform.eulerAngles.y;
            player.ServerVelocity = Vector3.zero;
            // Spawn protection lasts three seconds of scaled game time, while the position and
            // input timestamps use unscaled time.
            player.SpawnProtectedUntil = Time.time + 3f;
            player.AwaitingRespawnPosition = false;
            player.HasPosition = true;
            // Read again after settling, because the downward Move can shift the capsule by up to
            // 2 units.
            position = serverActor.transform.position;
            player.Position = position;
            player.PositionUpdatedAt = Time.unscaledTime;
            SetNetworkObjectTransform(networkObject, serverActor.transform);
            Debug.Log($"[UnityRoomServer] Created authoritative player motor for {player.Nickname} ({player.Id}) at {position}, prefab={networkObject["prefab"]}, capsuleHeight={controller.height:F2}, capsuleCenter={controller.center}, groundOffset={player.ServerRootGroundOffset:F2}, grounded={controller.isGrounded}, alive={player.IsAlive}, hp={player.ServerHealth}.");
        }

        /// <summary>
        /// Sets global physics layer rules: Player ignores Player, and when PlayerHitbox also
        /// exists, Player ignores PlayerHitbox and hitboxes ignore each other. The collision matrix
        /// is project-wide, so this affects every object on these layers, and repeated calls give
        /// the same result.
        /// </summary>
        private static void ConfigureServerActorLayerCollisions()
        {
            var playerLayer = LayerMask.NameToLayer("Player");
            var hitboxLayer = LayerMask.NameToLayer("PlayerHitbox");

            if (playerLayer >= 0)
            {
                Physics.IgnoreLayerCollision(playerLayer, playerLayer, true);
            }

            if (playerLayer >= 0 && hitboxLayer >= 0)
            {
                Physics.IgnoreLayerCollision(playerLayer, hitboxLayer, true);
                Physics.IgnoreLayerCollision(hitboxLayer, hitboxLayer, true);
            }
        }

        /// <summary>
        /// Copies capsule dimensions onto the Player from the prefab whose path is in
        /// networkObject, loaded through Resources. If that prefab has no root CharacterController,
        /// the method logs and returns, leaving the Player's standing size, ground offset and
        /// crouch settings as they were.
        /// </summary>
        private static void ConfigureServerPlayerMovement(Player player, JObject networkObject)
        {
            if (player == null || networkObject == null)
            {
                return;
            }

            var prefabPath = networkObject["prefab"] != null
                ? networkObject["prefab"].Value<string>()
                : null;
            var prefab = string.IsNullOrEmpty(prefabPath)
                ? null
                : Resources.Load<GameObject>(prefabPath);
            var prefabController = prefab != null ? prefab.GetComponent<CharacterController>() : null;

            if (prefabController == null)
            {
                Debug.LogWarning($"[UnityRoomServer] Player prefab '{prefabPath ?? "<missing>"}' has no root CharacterController; using fallback server capsule.");
                return;
            }

            player.ServerStandingHeight = prefabController.height;
            player.ServerStandingRadius = prefabController.radius;
            player.ServerStandingCenter = prefabController.center;
            // Distance from the root down to the capsule bottom, never negative. Height 1.8 with
            // center.y 0.9 gives 0; with center.y 0 it gives 0.9.
            player.ServerRootGroundOffset = Mathf.Max(0f, prefabController.height * 0.5f - prefabController.center.y);

            // The movement settings may live on the root or on any child, inactive ones included.
            var prefabMovement = prefab.GetComponent<global::TallaFen.TS.Player.PlayerMovementController>()
                                 ?? prefab.GetComponentInChildren<global::TallaFen.TS.Player.PlayerMovementController>(true);
            if (prefabMovement != null)
            {
                // Crouch height is at least 72% of the standing height and is kept between just
                // over two hemispheres and the standing height. Example: standing 1.8, radius 0.4
                // and prefab crouch 1.0 give max(1.0, 1.296) = 1.296, which lies inside [0.85,
                // 1.8].
                player.ServerCrouchedHeight = Mathf.Clamp(
                    Mathf.Max(prefabMovement.PlayerCrouchedHeight, player.ServerStandingHeight * 0.72f),
                    player.ServerStandingRadius * 2f + 0.05f,
                    player.ServerStandingHeight);
                player.ServerCameraCrouchOffset = prefabMovement.PlayerCameraOffset.y;
                if (prefabMovement.PlayerCamera != null)
                {
                    // Camera height is measured in the prefab root's local space.
                    player.ServerCameraHeight = prefab.transform.InverseTransformPoint(prefabMovement.PlayerCamera.position).y;
                }
            }
        }

        /// <summary>
        /// Tells whether the capsule can grow back to standing height without hitting geometry
        /// overhead. It compares the top sphere center of the current capsule with that of the
        /// standing capsule, using a radius shrunk to 90%, then casts a slightly smaller sphere
        /// upward across the difference plus 0.05. Example: crouched height 1.3 with center.y 0.65,
        /// standing 1.8 with center.y 0.9, and radius 0.36 give tops of 0.94 and 1.44, so the cast
        /// runs 0.55 upward.
        /// </summary>
        private static bool CanExpandServerPlayerCapsule(Player player)
        {
            var controller = player != null ? player.ServerController : null;
            if (controller == null || player.ServerActor == null)
            {
                return false;
            }

            var radius = Mathf.Max(0.05f, controller.radius * 0.9f);
            var currentTopY = controller.center.y + controller.height * 0.5f - radius;
            var requestedTopY = player.ServerStandingCenter.y + player.ServerStandingHeight * 0.5f - radius;
            var requestedExtraHeight = requestedTopY - currentTopY;
            // Growth of 0.05 or less, or any shrinking, needs no check.
            if (requestedExtraHeight <= 0.05f)
            {
                return true;
            }

            // The cast starts 0.02 above the current top sphere center, converted to world space.
            var sphereCenter = player.ServerActor.transform.TransformPoint(
                controller.center + Vector3.up * (controller.height * 0.5f - radius + 0.02f));
            // Other players, hitboxes, dead bodies and Ignore Raycast objects do not block
            // standing up. If the inverted mask comes out as 0, the cast falls back to all layers.
            var headMask = ~LayerMask.GetMask("Player", "PlayerHitbox", "DeadBody", "Ignore Raycast");
            if (headMask == 0)
            {
                headMask = ~0;
            }

            return !Physics.SphereCast(
                sphereCenter,
                radius * 0.85f,
                Vector3.up,
                out _,
                requestedExtraHeight + 0.05f,
                headMask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Records which network view drives this player's movement. A repeat of the current id, or
        /// a non-positive id, changes nothing. Switching away from a previously bound view first
        /// clears input and shot state, so sequence numbers and cooldowns from the old view can
        /// neither block the new one nor carry over into it.
        /// </summary>
        private static void BindServerPlayerView(Player player, int viewId)
        {
            if (player == null || viewId <= 0 || player.ServerMovementViewId == viewId)
            {
                return;
            }

            if (player.ServerMovementViewId != 0)
            {
                ResetServerPlayerInputState(player);
            }

            player.ServerMovementViewId = viewId;
        }

        /// <summary>
        /// Returns all input, jump, shot, fire-timer and reload state to idle. LastInputSequence
        /// becomes 0, so UpdateHumanMovementInput accepts the new view's first positive seq.
        /// </summary>
        private static void ResetServerPlayerInputState(Player player)
        {
            player.InputX = 0f;
            player.InputY = 0f;
            player.InputJump = false;
            player.LastInputJump = false;
            player.ServerJumpBufferedUntil = 0f;
            player.InputCrouch = false;
            player.InputSlowWalk = false;
            player.InputSequence = 0;
            player.LastInputSequence = 0;
            player.InputUpdatedAt = Time.unscaledTime;
            player.LastShotSequence = 0;
            player.CurrentShotPellets.Clear();
            player.LastShotSequenceByWeapon.Clear();
            player.NextFireAtByWeapon.Clear();
            player.AcceptedShotPellets.Clear();
            player.NextFireAt = 0f;
            player.NextFireDiagnosticAt = 0f;
            player.ReloadUntil = 0f;
            player.ReloadWeaponId = -1;
            player.NextAmmoSnapshotAt = 0f;
            player.NextFireIntentDiagnosticAt = 0f;
        }

        /// <summary>
        /// Picks a spawn in four passes: exact safe team spawn slots, then exact buy-zone spawn
        /// slots, then a spaced search around team spawns, and finally one around buy spawns. The
        /// exact passes require a point inside the player's own zone, outside the enemy's zone and
        /// at least 3 m from every other actor. The spaced searches may instead return the least
        /// crowded point. When the method returns false, the outputs hold the last values a pass
        /// wrote.
        /// </summary>
        private static bool TryFindServerPlayerSpawn(Room room, Player player, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            if (room == null || player == null || GameManager.instance == null)
            {
                return false;
            }

            GameManager.instance.EnsureMapZoneRegistry();
            // Only red maps to blue; every other value gets red as the enemy.
            var enemyTeam = player.Team == "red" ? "blue" : "red";
            // The starting slot spreads players by id and moves forward by one with each death.
            // Example: id 1000 with 2 deaths gives 1000 % 997 = 3, plus 2, so slot 5. Abs keeps
            // negative ids non-negative.
            var firstSlot = Mathf.Abs(player.Id % 997) + player.ServerDeaths;
            // UdpPacketSize serves here only as the number of consecutive slots tried.
            for (var offset = 0; offset < UdpPacketSize; offset++)
            {
                if (BmMapZoneRegistry.TryGetSafeTeamSpawn(player.Team, firstSlot + offset, out position, out rotation) &&
                    BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(position, player.Team) &&
                    !BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(position, enemyTeam) &&
                    !IsServerPlayerSpawnOccupied(room, position, player))
                {
                    return true;
                }
            }

            if (TryFindServerPlayerBuyZoneSpawn(room, player, firstSlot, enemyTeam, out position, out rotation))
            {
                return true;
            }

            if (TryFindServerPlayerSpawnInTeamZone(room, player, firstSlot, enemyTeam, false, out position, out rotation))
            {
                return true;
            }

            return TryFindServerPlayerSpawnInTeamZone(room, player, firstSlot, enemyTeam, true, out position, out rotation);
        }

        /// <summary>
        /// Searches 96 candidates: 12 anchor slots starting at firstSlot, each tried first as the
        /// anchor itself and then as seven points around it, clamped back into the zone. The first
        /// candidate at least 3 m from every other actor wins. Otherwise the candidate with the
        /// largest nearest-actor distance is returned, so the method fails only when no candidate
        /// passes the zone checks.
        /// </summary>
        private static bool TryFindServerPlayerSpawnInTeamZone(
            Room room,
            Player player,
            int firstSlot,
            string enemyTeam,
            bool useBuyZone,
            out Vector3 position,
            out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            var bestPosition = Vector3.zero;
            var bestRotation = Quaternion.identity;
            // -1 marks that no candidate has passed the zone checks yet; real clearances are
            // squared distances and so are never negative.
            var bestClearance = -1f;

            for (var attempt = 0; attempt < 96; attempt++)
            {
                // attempt / 8 groups attempts into blocks of eight per slot: attempts 0-7 use
                // firstSlot, and attempts 8-15 use firstSlot + 1.
                var slot = firstSlot + attempt / 8;
                var spawnFound = useBuyZone
                    ? BmMapZoneRegistry.TryGetTeamBuySpawnForSlot(player.Team, slot, out var anchorPosition, out var anchorRotation)
                    : BmMapZoneRegistry.TryGetSafeTeamSpawn(player.Team, slot, out anchorPosition, out anchorRotation);
                if (!spawnFound)
                {
                    continue;
                }

                var anchorInTeamZone = useBuyZone
                    ? BmMapZoneRegistry.IsWorldPointInTeamBuyZone(anchorPosition, player.Team)
                    : BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(anchorPosition, player.Team);
                // An anchor outside its own zone, or inside the enemy's buy or spawn zone, makes
                // all eight attempts on that slot skip.
                if (!anchorInTeamZone ||
                    (useBuyZone
                        ? BmMapZoneRegistry.IsWorldPointInTeamBuyZone(anchorPosition, enemyTeam)
                        : BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(anchorPosition, enemyTeam)) ||
                    BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(anchorPosition, enemyTeam))
                {
                    continue;
                }

                var slotInGroup = attempt % 8;
                var candidate = anchorPosition;
                if (slotInGroup > 0)
                {
                    // Offsets 1-4 sit 3.15 m out at 45, 135, 225 and 315 degrees. Offsets 5-7 give
                    // angles of 405, 495 and 585 degrees, which repeat 45, 135 and 225 degrees, at
                    // radii of 2.35, 2.7 and 3.05 m.
                    var angle = (slotInGroup - 1) * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                    var radius = slotInGroup <= 4 ? 3.15f : 2f + (slotInGroup - 4) * 0.35f;
                    candidate += new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                }

                // Clamping may move the candidate, so it is checked again against its own and the
                // enemy's zones afterwards.
                var validCandidate = useBuyZone
                    ? BmMapZoneRegistry.TryClampToTeamBuyZone(player.Team, slot, candidate, out candidate)
                    : BmMapZoneRegistry.TryClampToTeamSpawnZone(player.Team, slot, candidate, out candidate);
                if (!validCandidate ||
                    !(useBuyZone
                        ? BmMapZoneRegistry.IsWorldPointInTeamBuyZone(candidate, player.Team)
                        : BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(candidate, player.Team)) ||
                    (useBuyZone
                        ? BmMapZoneRegistry.IsWorldPointInTeamBuyZone(candidate, enemyTeam)
                        : BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(candidate, enemyTeam)) ||
                    BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(candidate, enemyTeam))
                {
                    continue;
                }

                // The best point is tracked before the occupancy test, so an occupied candidate
                // can still serve as the fallback. With no other actors the clearance is infinity,
                // and the first valid candidate is taken at once.
                var clearance = GetServerPlayerSpawnClearance(room, candidate, player);
                if (clearance > bestClearance)
                {
                    bestClearance = clearance;
                    bestPosition = candidate;
                    bestRotation = anchorRotation;
                }

                if (IsServerPlayerSpawnOccupied(room, candidate, player))
                {
                    continue;
                }

                position = candidate;
                rotation = anchorRotation;
                Debug.Log($"[UnityRoomServer] Selected spaced {(useBuyZone ? "buy-zone" : "team-zone")} spawn for player {player.Id} ({player.Team}) at {position}.");
                return true;
            }

            if (bestClearance >= 0f)
            {
                position = bestPosition;
                rotation = bestRotation;
                // Clearance is a squared distance, hence the square root for the logged metres.
                Debug.LogWarning($"[UnityRoomServer] No unoccupied {(useBuyZone ? "buy-zone" : "team-zone")} spawn for player {player.Id}; using best available point {position} (nearest actor distance={Mathf.Sqrt(bestClearance):F2}m).");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks UdpPacketSize consecutive buy spawn slots from firstSlot and returns the first one
        /// that lies inside the player's own buy zone, outside the enemy's buy and spawn zones, and
        /// is unoccupied. Unlike the spaced search, it never settles for a crowded point. On
        /// failure, position and rotation hold the last slot's values.
        /// </summary>
        private static bool TryFindServerPlayerBuyZoneSpawn(
            Room room,
            Player player,
            int firstSlot,
            string enemyTeam,
            out Vector3 position,
            out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            for (var offset = 0; offset < UdpPacketSize; offset++)
            {
                if (!BmMapZoneRegistry.TryGetTeamBuySpawnForSlot(
                        player.Team,
                        firstSlot + offset,
                        out position,
                        out rotation) ||
                    !BmMapZoneRegistry.IsWorldPointInTeamBuyZone(position, player.Team) ||
                    BmMapZoneRegistry.IsWorldPointInTeamBuyZone(position, enemyTeam) ||
                    BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(position, enemyTeam) ||
                    IsServerPlayerSpawnOccupied(room, position, player))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A spot counts as occupied when another actor is within 3 m; the clearance is a squared
        /// distance, so it is compared with 9.
        /// </summary>
        private static bool IsServerPlayerSpawnOccupied(Room room, Vector3 position, Player excludedPlayer)
        {
            return GetServerPlayerSpawnClearance(room, position, excludedPlayer) < 9f;
        }

        /// <summary>
        /// Returns the squared distance to the nearest other player's server actor or bot root,
        /// skipping excludedPlayer and any entry without an object. With none left it returns
        /// positive infinity. Full 3D distance is used, so height differences count.
        /// </summary>
        private static float GetServerPlayerSpawnClearance(Room room, Vector3 position, Player excludedPlayer)
        {
            var nearestSqr = float.PositiveInfinity;
            foreach (var otherPlayer in room.Players.Values)
            {
                if (ReferenceEquals(otherPlayer, excludedPlayer) || otherPlayer.ServerActor == null)
                {
                    continue;
                }

                nearestSqr = Mathf.Min(nearestSqr, (position - otherPlayer.ServerActor.transform.position).sqrMagnitude);
            }

            foreach (var bot in room.Bots.Values)
            {
                if (bot.Root == null)
                {
                    continue;
                }

                nearestSqr = Mathf.Min(nearestSqr, (position - bot.Root.transform.position).sqrMagnitude);
            }

            return nearestSqr;
        }

        /// <summary>
        /// Snaps a freshly placed capsule onto the ground with one downward Move of 2 units.
        /// SyncTransforms first pushes the directly set transform into physics, so the move starts
        /// from the new spot. A disabled or missing controller is left alone, and failing to ground
        /// only logs a warning.
        /// </summary>
        private static void SettleServerPlayerOnGround(Player player)
        {
            if (player?.ServerController == null || !player.ServerController.enabled)
            {
                return;
            }

            Physics.SyncTransforms();
            player.ServerController.Move(Vector3.down * 2f);
            if (!player.ServerController.isGrounded)
            {
                Debug.LogWarning($"[UnityRoomServer] Authoritative player did not ground at spawn: player={player.Id}, position={player.ServerActor.transform.position}.");
            }
        }

        /// <summary>
        /// Writes the world position as [x, y, z] and the rotation as a quaternion [x, y, z, w]
        /// into the shared object, replacing any earlier pos and rot.
        /// </summary>
        private static void SetNetworkObjectTransform(JObject networkObject, Transform transform)
        {
            if (networkObject == null || transform == null)
            {
                return;
            }

            var position = transform.position;
            var rotation = transform.rotation;
            networkObject["pos"] = new JArray(position.x, position.y, position.z);
            networkObject["rot"] = new JArray(rotation.x, rotation.y, rotation.z, rotation.w);
        }

        /// <summary>
        /// Teleports an existing actor to a fresh spawn for a respawn, resets its motion, then
        /// syncs the network object and broadcasts the new state. Returns false, changing nothing,
        /// if the actor or controller is missing or no spawn is found.
        /// </summary>
        private bool PlaceServerPlayerAtSpawn(Room room, Player player)
        {
            if (player?.ServerActor == null || player.ServerController == null ||
                !TryFindServerPlayerSpawn(room, player, out var position, out var rotation))
            {
                return false;
            }

            position.y += player.ServerRootGroundOffset;

            // Disabling the controller around a direct transform change is the usual Unity way to
            // teleport a CharacterController.
            player.ServerController.enabled = false;
            player.ServerActor.transform.SetPositionAndRotation(position, rotation);
            player.ServerController.enabled = true;
            SettleServerPlayerOnGround(player);

            player.ServerVelocity = Vector3.zero;
            // Clears live input but keeps the sequence counters, so the client's next seq must
            // still exceed the last accepted one.
            player.InputX = 0f;
            player.InputY = 0f;
            player.InputJump = false;
            player.LastInputJump = false;
            player.InputCrouch = false;
            player.InputSlowWalk = false;
            player.InputPitch = 0f;
            player.InputUpdatedAt = Time.unscaledTime;
            player.InputYaw = rotation.eulerAngles.y;
            player.ServerLastGroundedAt = Time.time;
            position = player.ServerActor.transform.position;
            player.Position = position;
            player.PositionUpdatedAt = Time.unscaledTime;
            player.SpawnProtectedUntil = Time.time + 3f;
            player.AwaitingRespawnPosition = false;

            // The object is looked up by the bound view id; if it is not in the room, only the
            // broadcast carries the new pose.
            if (room.Objects.TryGetValue(player.ServerMovementViewId, out var networkObject))
            {
                SetNetworkObjectTransform(networkObject, player.ServerActor.transform);
            }

            Debug.Log($"[UnityRoomServer] Placed authoritative player respawn: player={player.Id}, position={position}, grounded={player.ServerController.isGrounded}.");
            BroadcastServerPlayerState(room, player);
            return true;
        }

        /// <summary>
        /// Accepts a movement input message for a player in a TDM server bot room. The message's
        /// viewId must name a player object owned by this player; if it does and no actor exists
        /// yet, the actor is created here. Input is then dropped unless that view is the bound
        /// movement view and the actor is ready, and rejections are logged at most once every 2
        /// seconds.
        /// </summary>
        private void UpdateHumanMovementInput(Room room, Player player, JObject message)
        {
            if (!IsTdmServerBotRoom(room))
            {
                return;
            }

            var viewId = message["viewId"] != null ? message["viewId"].Value<int>() : 0;
            var hasOwnedPlayerObject = room.Objects.TryGetValue(viewId, out var networkObject) &&
                                       networkObject["isPlayerObject"] != null &&
                                       networkObject["isPlayerObject"].Value<bool>() &&
                                       networkObject["ownerId"] != null &&
                                       networkObject["ownerId"].Value<int>() == player.Id;
            if (hasOwnedPlayerObject &&
                (player.ServerActor == null || player.ServerController == null))
            {
                EnsureServerPlayerActor(room, player, networkObject);
                if (player.ServerActor != null)
                {
                    BroadcastServerPlayerState(room, player);
                }
            }

            if (player.ServerActor == null ||
                player.ServerController == null ||
                viewId != player.ServerMovementViewId ||
                !hasOwnedPlayerObject)
            {
                if (Time.unscaledTime >= player.NextMovementInputRejectDiagnosticAt)
                {
                    player.NextMovementInputRejectDiagnosticAt = Time.unscaledTime + 2f;
                    Debug.LogWarning($"[UnityRoomServer] Rejected player input: player={player.Id}, requestedView={viewId}, serverView={player.ServerMovementViewId}, actorReady={player.ServerActor != null && player.ServerController != null}, objectKnown={room.Objects.ContainsKey(viewId)}, isPlayerObject={(networkObject?["isPlayerObject"] != null ? networkObject["isPlayerObject"].Value<bool>() : (bool?)null)}, owner={(networkObject?["ownerId"] != null ? networkObject["ownerId"].Value<int>() : (int?)null)}.");
                }
                return;
            }

            // Only strictly newer sequences are used, so duplicated or reordered datagrams are
            // dropped. A missing seq reads as 0 and is dropped whenever LastInputSequence is 0 or
            // more.
            var sequence = message["seq"] != null ? message["seq"].Value<int>() : 0;
            if (sequence <= player.LastInputSequence)
            {
                return;
            }

            // Axes are clamped to [-1, 1], and missing axes read as 0, while a missing yaw keeps
            // the previous yaw.
            player.InputX = Mathf.Clamp(message["inputX"] != null ? message["inputX"].Value<float>() : 0f, -1f, 1f);
            player.InputY = Mathf.Clamp(message["inputY"] != null ? message["inputY"].Value<float>() : 0f, -1f, 1f);
            player.InputYaw = message["yaw"] != null ? message["yaw"].Value<float>() : player.InputYaw;
            // Legacy clients may omit pitch; do not let that wipe the last aim.
            player.InputPitch = Mathf.Clamp(
                Mathf.DeltaAngle(0f, message["pitch"] != null ? message["pitch"].Value<float>() : player.InputPitch),
                -85f,
                85f);
            var inputJump = message["jump"] != null && message["jump"].Value<bool>();
            var shouldBufferJump = player.ServerDevBhop && inputJump &&
                                   player.ServerController != null &&
                                   player.ServerController.isGrounded &&
                                   !player.ServerAirborne;
            // A press is a change from not held to held between accepted messages, and it buffers
            // a jump for 0.15 s. With ServerDevBhop, holding jump while grounded and not airborne
            // buffers it again on every message.
            if ((inputJump && !player.LastInputJump) || shouldBufferJump)
            {
                player.ServerJumpBufferedUntil = Time.time + 0.15f;
            }

            // InputJump is true only on the message where a press starts.
            player.InputJump = inputJump && !player.LastInputJump;
            player.LastInputJump = inputJump;
            player.InputCrouch = message["crouch"] != null && message["crouch"].Value<bool>();
            player.InputSlowWalk = message["slowWalk"] != null && message["slowWalk"].Value<bool>();
            player.InputSequence = sequence;
            player.LastInputSequence = sequence;
            player.InputUpdatedAt = Time.unscaledTime;
            if (Time.unscaledTime >= player.NextMovementInputDiagnosticAt)
            {
                player.NextMovementInputDiagnosticAt = Time.unscaledTime + 2f;
                Debug.Log($"[UnityRoomServer] Accepted player input: player={player.Id}, view={player.ServerMovementViewId}, seq={sequence}, move=({player.InputX:F2},{player.InputY:F2}), jump={player.InputJump}.");
            }
        }

        /// <summary>
        /// Handles a respawn message only for the bound, player-owned view in a TDM server bot
        /// room. A dead player gets ServerRespawnRequested set, and no placement happens here. A
        /// living player that is awaiting a respawn position and has a ready actor is moved to a
        /// new spawn.
        /// </summary>
        private void UpdateHumanRespawnPosition(Room room, Player player, JObject message)
        {
            var viewId = message["viewId"] != null ? message["viewId"].Value<int>() : 0;
            if (!IsTdmServerBotRoom(room) || viewId != player.ServerMovementViewId ||
                !room.Objects.TryGetValue(viewId, out var networkObject) ||
                networkObject["isPlayerObject"] == null ||
                !networkObject["isPlayerObject"].Value<bool>() ||
                networkObject["ownerId"] == null ||
                networkObject["ownerId"].Value<int>() != player.Id)
            {
                return;
            }

            if (player.ServerHealth <= 0 || !player.IsAlive)
            {
                // Repeated requests while the flag stays set change nothing, so the acceptance is
                // logged once.
                if (!player.ServerRespawnRequested)
                {
                    player.ServerRespawnRequested = true;
                    Debug.Log($"[UnityRoomServer] Accepted respawn request: player={player.Id}; server delay expires at {player.ServerRespawnAt:F2}.");
                }
                return;
            }

            if (!player.AwaitingRespawnPosition ||
                player.ServerActor == null ||
                player.ServerController == null)
            {
                return;
            }

            if (!PlaceServerPlayerAtSpawn(room, player))
            {
                Debug.LogWarning($"[UnityRoomServer] Could not select a server-side respawn for player {player.Id}.");
            }
        }
    }
}

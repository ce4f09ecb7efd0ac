/*
 * Resolves shots and runs authoritative grenades for a room on the server. The shot helpers pick
 * the hit collider from raycast candidates, decide headshots from a capsule's local height,
 * estimate where a bullet leaves a collider or an actor, map surface tags to impact indices, and
 * broadcast impact RPCs. A client's grenade throw is checked against the weapon table, the
 * player's team and slot, and per-player usage. It then becomes a physics object that does not
 * collide with players or bots, and is stored in room.Grenades. TickServerGrenades arms resting
 * smoke grenades, detonates grenades whose fuse has expired, and sends throttled position syncs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Finds the attacker among the room's players by id and returns GetServerDamage over that
        /// player's per-victim damage table. A null room, a zero id on either side, or an attacker
        /// not in the room gives 0. Only the first player with a matching id is consulted.
        /// </summary>
        private static int GetServerPlayerDamageDealtTo(Room room, int attackerId, int victimId)
        {
            if (room == null || attackerId == 0 || victimId == 0)
                return 0;

            foreach (Player candidate in room.Players.Values)
            {
                if (candidate.Id == attackerId)
                    return GetServerDamage(candidate.ServerDamageDealtToPlayers, victimId);
            }

            return 0;
        }

        /// <summary>
        /// Maps a hit collider back to the live bot that owns it, by testing whether the collider's
        /// transform is the bot root or a descendant of it. Bots with no root, with health at or
        /// below zero, or with a pending respawn (RespawnAt &gt; 0) are skipped, so hits on them
        /// return null.
        /// </summary>
        private static ServerBot FindServerBotHit(Room room, Collider collider)
        {
            if (room == null || collider == null)
                return null;

            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.Root == null || bot.Health <= 0 || bot.RespawnAt > 0f)
                    continue;

                Transform botTransform = bot.Root.transform;
                if (collider.transform == botTransform || collider.transform.IsChildOf(botTransform))
                    return bot;
            }

            return null;
        }

        /// <summary>
        /// Casts the ray against each eligible bot hitbox separately with Collider.Raycast, which
        /// tests only that collider and ignores the rest of the scene, and keeps the nearest hit.
        /// Bots on the shooter's team, dead or respawning bots, and bots whose hitbox is missing or
        /// disabled are excluded. If no bot is hit, it returns false and selectedHit stays default.
        /// </summary>
        private static bool TryFindServerBotShotHit(Room room, Player shooter, Ray ray, float maxDistance, out RaycastHit selectedHit)
        {
            selectedHit = default(RaycastHit);
            if (room == null || shooter == null)
                return false;

            bool found = false;
            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.Hitbox == null || !bot.Hitbox.enabled || bot.Health <= 0 || bot.RespawnAt > 0f || bot.Team == shooter.Team)
                    continue;

                RaycastHit directHit;
                if (!bot.Hitbox.Raycast(ray, out directHit, maxDistance))
                    continue;

                // The !found test accepts the first hit even though selectedHit.distance is still
                // the default 0 at that point.
                if (!found || directHit.distance < selectedHit.distance)
                {
                    selectedHit = directHit;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Converts the hit point into the collider's local space and checks whether its height
        /// falls in the top slice of the capsule. Only CharacterController and CapsuleCollider
        /// shapes are measured; any other collider type counts as a body hit.
        /// </summary>
        private static bool IsServerHeadshotHit(RaycastHit hit, Collider actorCollider)
        {
            CharacterController characterController = actorCollider as CharacterController;
            if (characterController != null)
            {
                float localY = characterController.transform.InverseTransformPoint(hit.point).y;
                return IsAboveServerHeadshotThreshold(localY, characterController.center.y,
                    characterController.height, characterController.radius);
            }

            CapsuleCollider capsuleCollider = actorCollider as CapsuleCollider;
            if (capsuleCollider != null)
            {
                float localY = capsuleCollider.transform.InverseTransformPoint(hit.point).y;
                return IsAboveServerHeadshotThreshold(localY, capsuleCollider.center.y,
                    capsuleCollider.height, capsuleCollider.radius);
            }

            return false;
        }

        /// <summary>
        /// The head zone is measured down from the capsule top (centerY + height/2). Its depth is
        /// radius*0.55, at least 0.1, and capped at 45% of the height. Example: height 2, radius
        /// 0.5, centerY 1 gives a depth of min(0.9, max(0.1, 0.275)) = 0.275 and a start of 1 + 1 -
        /// 0.275 = 1.725, so a local y of 1.725 or more is a headshot.
        /// </summary>
        private static bool IsAboveServerHeadshotThreshold(float localY, float centerY, float height, float radius)
        {
            float headZoneHeight = Mathf.Min(height * 0.45f, Mathf.Max(0.1f, radius * 0.55f));
            float headZoneStart = centerY + height * 0.5f - headZoneHeight;
            return localY >= headZoneStart;
        }

        /// <summary>
        /// Estimates where a ray that entered at hit.point leaves the same collider. Boxes are
        /// solved directly in local space. Other shapes use a reverse raycast, and if that fails,
        /// the collider's world bounds. A result is accepted only if it lies more than 0.02 from
        /// the entry, is within range of it, and has finite coordinates.
        /// </summary>
        private static bool TryGetServerBulletExitPoint(
            RaycastHit hit, Vector3 rayOrigin, Vector3 direction, float range, out Vector3 exitPoint)
        {
            exitPoint = Vector3.zero;
            bool found = false;

            BoxCollider boxCollider = hit.collider as BoxCollider;
            if (boxCollider != null)
            {
                Transform colliderTransform = boxCollider.transform;
                Vector3 localDirection = colliderTransform.InverseTransformVector(direction.normalized);
                // The start is nudged 0.001 along the ray so the entry face is not found as an
                // exit at distance zero. The direction is in local units, including scale, so the
                // final point is mapped back with TransformPoint.
                Vector3 localOrigin = colliderTransform.InverseTransformPoint(hit.point) + localDirection * 0.001f;
                Bounds localBounds = new Bounds(boxCollider.center, boxCollider.size);
                float nearestExit = float.MaxValue;

                // For each axis the ray moves along, this computes the distance to the box face it
                // is heading toward; the smallest positive distance is where the ray leaves.
                // Example: local origin (0,0,0), direction (1,0,0), box size 2 centred at 0: the x
                // face at 1 gives 1, and the y and z axes are skipped as near-zero.
                for (int axis = 0; axis < 3; axis++)
                {
                    float axisDirection = localDirection[axis];
                    if (Mathf.Abs(axisDirection) < 0.0001f)
                        continue;

                    float boundaryDistance = axisDirection > 0f
                        ? localBounds.max[axis] - localOrigin[axis]
                        : localBounds.min[axis] - localOrigin[axis];
                    float candidateDistance = boundaryDistance / axisDirection;
                    if (candidateDistance > 0f)
                        nearestExit = Mathf.Min(nearestExit, candidateDistance);
                }

                // nearestExit stays at MaxValue only when no axis gave a positive distance, and
                // then found stays false. The extra 0.01 puts the point just outside the face.
                if (nearestExit < float.MaxValue)
                {
                    exitPoint = colliderTransform.TransformPoint(localOrigin + localDirection *
                        (nearestExit + 0.01f));
                    found = true;
                }
            }
            else
            {
                // For other collider types, the ray is cast back from its far end and the hit on
                // the same collider is taken as the exit.
                Vector3 farPoint = rayOrigin + direction.normalized * range;
                // Casts from the far end of the range back toward the origin on all layers,
                // ignoring triggers. A hit at distance d from the far end lies at range - d from
                // the origin. Sorting by descending d therefore orders the hits from the one
                // nearest the origin outward.
                RaycastHit[] throughHits = Physics.RaycastAll(
                    farPoint, -direction, range, ~0, QueryTriggerInteraction.Ignore);
                Array.Sort(throughHits, (left, right) => right.distance.CompareTo(left.distance));

                for (int index = 0; index < throughHits.Length; index++)
                {
                    float throughDistance = range - throughHits[index].distance;
                    // Only surfaces of the same collider lying more than 0.02 beyond the entry
                    // count, which excludes the entry surface itself. The first one that qualifies
                    // is the nearest exit.
                    if (throughHits[index].collider != hit.collider ||
                        throughDistance <= hit.distance + 0.02f)
                        continue;

                    exitPoint = rayOrigin + direction * (throughDistance + 0.01f);
                    found = true;
                    break;
                }

                // Fallback when the reverse cast finds no exit: a ray starting just past the entry
                // is tested against the collider's world-space axis-aligned bounds, which can be
                // larger than the shape itself.
                if (!found)
                {
                    Ray innerRay = new Ray(hit.point + direction * 0.01f, direction);
                    float innerDistance;
                    if (hit.collider.bounds.IntersectRay(innerRay, out innerDistance))
                    {
                        exitPoint = innerRay.GetPoint(innerDistance + 0.01f);
                        found = true;
                    }
                }
            }

            // Rejects exits that are too close to the entry, beyond range, or have NaN or infinite
            // components.
            return found && Vector3.Distance(hit.point, exitPoint) > 0.02f &&
                Vector3.Distance(hit.point, exitPoint) <= range &&
                !float.IsNaN(exitPoint.x) && !float.IsInfinity(exitPoint.x) &&
                !float.IsNaN(exitPoint.y) && !float.IsInfinity(exitPoint.y) &&
                !float.IsNaN(exitPoint.z) && !float.IsInfinity(exitPoint.z);
        }

        /// <summary>
        /// For an actor built from several colliders, casts the whole ray and takes the farthest
        /// hit on any collider under the actor as the exit. If no such hit lies more than 0.02
        /// beyond the entry, it falls back to the exit of the entry collider alone.
        /// </summary>
        private static bool TryGetServerActorExitPoint(
            Transform actor, RaycastHit entryHit, Vector3 rayOrigin, Vector3 direction, float range,
            out Vector3 exitPoint)
        {
            exitPoint = Vector3.zero;
            if (actor == null)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(
                rayOrigin, direction, range, ~0, QueryTriggerInteraction.Ignore);
            // Starting from the entry distance means only hits beyond the entry can move the exit.
            float exitDistance = entryHit.distance;
            for (int index = 0; index < hits.Length; index++)
            {
                Transform collider = hits[index].collider != null
                    ? hits[index].collider.transform
                    : null;
                if (collider == null || (collider != actor && !collider.IsChildOf(actor)))
                    continue;
                if (hits[index].distance > exitDistance)
                    exitDistance = hits[index].distance;
            }

            if (exitDistance <= entryHit.distance + 0.02f)
                return TryGetServerBulletExitPoint(entryHit, rayOrigin, direction, range, out exitPoint);

            // The exit is placed 0.02 past the farthest actor surface. Here range is checked from
            // the ray origin, not from the entry point.
            exitPoint = rayOrigin + direction * (exitDistance + 0.02f);
            return Vector3.Distance(rayOrigin, exitPoint) <= range &&
                !float.IsNaN(exitPoint.x) && !float.IsInfinity(exitPoint.x) &&
                !float.IsNaN(exitPoint.y) && !float.IsInfinity(exitPoint.y) &&
                !float.IsNaN(exitPoint.z) && !float.IsInfinity(exitPoint.z);
        }

        /// <summary>
        /// Walks from the collider up through its parents and returns the index for the first
        /// recognised tag, so the nearest tagged ancestor wins. Tags are compared
        /// case-insensitively. A NoDecal tag reached before any surface tag gives -1, which
        /// BroadcastServerBulletImpact rejects. A chain with no recognised tag gives 0, the same as
        /// Concrete, and a null collider gives -1. Example: an untagged child under a "Vehicle"
        /// parent gives 2.
        /// </summary>
        private static int ResolveServerBulletImpactIndex(Collider collider)
        {
            Transform current = collider == null ? null : collider.transform;
            while (current != null)
            {
                string tag = current.tag;
                if (string.Equals(tag, "NoDecal", StringComparison.OrdinalIgnoreCase))
                    return -1;
                if (string.Equals(tag, "Wood", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "SurfaceType/Wood", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "Tree", StringComparison.OrdinalIgnoreCase))
                    return 1;
                if (string.Equals(tag, "Metal", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "SurfaceType/Metal", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "Vehicle", StringComparison.OrdinalIgnoreCase))
                    return 2;
                if (string.Equals(tag, "Glass", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tag, "SurfaceType/Glass", StringComparison.OrdinalIgnoreCase))
                    return 6;
                if (string.Equals(tag, "Sand", StringComparison.OrdinalIgnoreCase))
                    return 4;
                if (string.Equals(tag, "Water", StringComparison.OrdinalIgnoreCase))
                    return 5;
                if (string.Equals(tag, "Concrete", StringComparison.OrdinalIgnoreCase))
                    return 0;

                current = current.parent;
            }

            return collider != null ? 0 : -1;
        }

        /// <summary>
        /// Returns true if the collider or any ancestor is tagged NoDecal, compared
        /// case-insensitively. Unlike ResolveServerBulletImpactIndex, a surface tag lower in the
        /// chain does not stop the search.
        /// </summary>
        private static bool IsServerNoDecalOverlay(Collider collider)
        {
            if (collider == null)
                return false;
            Transform current = collider.transform;
            while (current != null)
            {
                if (string.Equals(current.tag, "NoDecal", StringComparison.OrdinalIgnoreCase))
                    return true;
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// Filters the raw raycast candidates and picks the hit. It skips null colliders, anything
        /// in the shooter's own hierarchy, one-way colliders that do not block from this direction,
        /// and NoDecal overlays. It tracks the nearest kept hit and the nearest bullet-layer hit.
        /// The bullet-layer hit wins if it lies no more than 0.12 behind the nearest one. Example:
        /// nearest at 5.00 and bullet layer at 5.10 selects the bullet layer; at 5.20 the nearest
        /// hit is kept.
        /// </summary>
        private static bool TrySelectServerBulletHit(
            RaycastHit[] candidates, Transform shooterTransform, Vector3 direction,
            out RaycastHit selectedHit)
        {
            selectedHit = default(RaycastHit);
            RaycastHit nearestGeneric = default(RaycastHit);
            RaycastHit nearestBulletLayer = default(RaycastHit);
            bool hasGeneric = false;
            bool hasBulletLayer = false;

            for (int index = 0; index < candidates.Length; index++)
            {
                RaycastHit candidate = candidates[index];
                if (candidate.collider == null)
                    continue;

                Transform actor = candidate.collider.transform;
                if (actor == shooterTransform || actor.IsChildOf(shooterTransform))
                    continue;

                BulletLayerOneWayCollider authorizedLayer =
                    candidate.collider.GetComponent<BulletLayerOneWayCollider>();
                if (authorizedLayer != null && !authorizedLayer.BlocksFromDirection(direction))
                    continue;
                if (IsServerNoDecalOverlay(candidate.collider))
                    continue;

                // A bullet-layer candidate also goes on to the generic check below, so
                // nearestGeneric is the nearest of all kept candidates.
                if (IsServerBulletLayerCollider(candidate.collider))
                {
                    if (!hasBulletLayer || candidate.distance < nearestBulletLayer.distance)
                    {
                        nearestBulletLayer = candidate;
                        hasBulletLayer = true;
                    }
                }

                if (!hasGeneric || candidate.distance < nearestGeneric.distance)
                {
                    nearestGeneric = candidate;
                    hasGeneric = true;
                }
            }

            float bulletLayerDistance = float.MaxValue;
            if (hasGeneric)
            {
                selectedHit = nearestGeneric;
                bulletLayerDistance = nearestGeneric.distance;
            }
            if (hasBulletLayer &&
                (!hasGeneric || nearestBulletLayer.distance <= bulletLayerDistance + 0.12f))
            {
                selectedHit = nearestBulletLayer;
                // hasGeneric is reused as the overall found flag for the return value.
                hasGeneric = true;
            }

            return hasGeneric;
        }

        /// <summary>
        /// A collider counts as bullet layer if it has a one-way component, sits on the layer named
        /// BulletLayer, or its own tag (case-sensitive, with no parent walk) is one of those
        /// listed. Tags such as Concrete, Tree, Vehicle, SurfaceType/Wood and SurfaceType/Metal do
        /// not qualify here, although they do map to impact indices.
        /// </summary>
        private static bool IsServerBulletLayerCollider(Collider collider)
        {
            if (collider == null)
                return false;

            return collider.GetComponent<BulletLayerOneWayCollider>() != null ||
                string.Equals(
                    LayerMask.LayerToName(collider.gameObject.layer),
                    "BulletLayer",
                    StringComparison.OrdinalIgnoreCase) ||
                collider.tag == "Wood" ||
                collider.tag == "Metal" ||
                collider.tag == "Glass" ||
                collider.tag == "Sand" ||
                collider.tag == "Water" ||
                collider.tag == "SurfaceType/Glass";
        }

        /// <summary>
        /// Sends an RPC to all clients through the shooter's movement view. Nothing is sent unless
        /// the index is 0 to 6 and the view id is positive. particlesOnly selects the knife impact
        /// RPC instead of the bullet hole. The parameters are the index, the point lifted 0.012
        /// along the normal, and then the normal, with senderId 0 and no buffering.
        /// </summary>
        private void BroadcastServerBulletImpact(
            Room room, Player shooter, int impactIndex, Vector3 point, Vector3 normal,
            bool particlesOnly = false)
        {
            if (shooter == null || impactIndex < 0 || impactIndex > 6 ||
                shooter.ServerMovementViewId <= 0)
                return;

            Room roomSnapshot = room;
            JObject outgoing = new JObject();
            outgoing["type"] = "gn_rpc";
            outgoing["viewId"] = shooter.ServerMovementViewId;
            outgoing["method"] = particlesOnly ? "RPC_KnifeImpact" : "RPC_BulletHole";
            outgoing["target"] = "All";
            outgoing["buffered"] = false;
            outgoing["senderId"] = 0;
            outgoing["params"] = new JArray(
                MultiplayerStream.SerializeValue(impactIndex),
                MultiplayerStream.SerializeValue((point + normal * 0.012f).x),
                MultiplayerStream.SerializeValue((point + normal * 0.012f).y),
                MultiplayerStream.SerializeValue((point + normal * 0.012f).z),
                MultiplayerStream.SerializeValue(normal.x),
                MultiplayerStream.SerializeValue(normal.y),
                MultiplayerStream.SerializeValue(normal.z));
            Broadcast(roomSnapshot, outgoing, null);
            Debug.Log(string.Format(
                "[UnityRoomServer] Broadcast bullet impact: shooter={0}, view={1}, surface={2}, point={3}.",
                shooter.Id, shooter.ServerMovementViewId, impactIndex, point));
        }

        /// <summary>
        /// Checks a client's throw request and creates the authoritative grenade. Checks run in
        /// order: an alive player with an actor, request fields, duplicates, the weapon, the slot,
        /// the throw physics, and creation. Only the physics check logs a rejection. The weapon is
        /// marked as used only after creation succeeds, so a failed creation does not use it up.
        /// </summary>
        private void HandleServerGrenadeSpawn(
            Client client, Room room, Player player, JObject message)
        {
            if (player == null || !player.IsAlive || player.ServerActor == null)
            {
                return;
            }

            // A missing id or weaponId falls back to 0 or -1, which the checks below reject.
            int clientId = message["id"] == null ? 0 : message["id"].Value<int>();
            int weaponId = message["weaponId"] == null ? -1 : message["weaponId"].Value<int>();
            int throwerPhotonId = message["throwerPhotonId"] == null ? 0 : message["throwerPhotonId"].Value<int>();
            int skinTemplateId = message["skinTemplateId"] == null ? -1 : message["skinTemplateId"].Value<int>();
            GrenadeKind kind = (GrenadeKind)(message["kind"] == null ? 0 : message["kind"].Value<int>());
            bool infiniteGrenades = player.ServerDevInfiniteGrenades;
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;

            if (clientId <= 0 ||
                throwerPhotonId != player.Id ||
                kind == GrenadeKind.None ||
                weapons == null ||
                weaponId < 0 ||
                weaponId >= weapons.Length)
            {
                return;
            }

            // A repeat request with the same thrower and client id re-broadcasts the existing
            // grenade instead of creating a second one.
            foreach (ServerGrenade existing in room.Grenades.Values)
            {
                if (existing.ThrowerId == player.Id && existing.ClientId == clientId)
                {
                    BroadcastServerGrenadeSpawn(room, existing);
                    return;
                }
            }

            Weapon weapon = weapons[weaponId];
            // Any team string other than "red" is treated as blue.
            MultiplayerTeams.Team team = player.Team == "red"
                ? MultiplayerTeams.Team.red
                : MultiplayerTeams.Team.blue;
            string slotKey = kind == GrenadeKind.Flash
                ? "shopGrenadeFlash"
                : kind == GrenadeKind.HE
                    ? "shopGrenadeHE"
                    : "shopGrenadeSmoke";
            // Unless infinite grenades are on, a weapon id already in UsedGrenadeWeapons is
            // refused.
            if (weapon == null ||
                !GrenadeUtil.IsGrenadeWeapon(weapon) ||
                GrenadeUtil.GetKind(weapon) != kind ||
                !GameManager.instance.IsWeaponAllowedForTeam(weaponId, team) ||
                (!infiniteGrenades && player.UsedGrenadeWeapons.Contains(weaponId)))
            {
                return;
            }

            // If the player has a value for this kind's shop slot, it must equal the requested
            // weapon id; a null token skips the check.
            JToken slotToken = player.Properties[slotKey];
            if (slotToken != null && slotToken.Value<int>() != weaponId)
            {
                return;
            }

            // holdSeconds is clamped to 0..1 and defaults to 1. The pitch comes from the request
            // or from the server's input pitch. It is wrapped to -180..180 by DeltaAngle and then
            // clamped to ±85; for example, 350 becomes -10.
            float holdSeconds = Mathf.Clamp01(message["holdSeconds"] == null
                ? 1f
                : message["holdSeconds"].Value<float>());
            float pitch = Mathf.Clamp(
                Mathf.DeltaAngle(0f, message["pitch"] == null ? player.InputPitch : message["pitch"].Value<float>()),
                -85f, 85f);
            Vector3 throwDirection = Quaternion.Euler(pitch, player.InputYaw, 0f) * Vector3.forward;
            Vector3 flatRight = Quaternion.Euler(0f, player.InputYaw, 0f) * Vector3.right;
            // The muzzle starts at camera height (plus the crouch offset when crouching) minus
            // 0.2. It is then moved 0.35 along the throw direction and 0.18 to the right on the
            // horizontal plane.
            Vector3 muzzle = player.ServerActor.transform.position +
                Vector3.up * (player.ServerCameraHeight +
                (player.InputCrouch ? player.ServerCameraCrouchOffset : 0f) - 0.2f) +
                throwDirection * 0.35f + flatRight * 0.18f;
            GrenadeThrowPhysics.ThrowSetup throwSetup = GrenadeThrowPhysics.Compute(
                muzzle, throwDirection, player.ServerActor.transform, holdSeconds, kind);
            // Throws held at least 0.2 inherit movement: horizontal speed × 45, capped at 300, is
            // added along the throw direction. Example: moving at 4 units/s adds 180 to the
            // magnitude of throwSetup.velocity.
            if (holdSeconds >= 0.2f)
            {
                float movementInheritancePerSecond = Mathf.Min(
                    new Vector2(player.ServerVelocity.x, player.ServerVelocity.z).magnitude * 45f,
                    300f);
                if (movementInheritancePerSecond > 0f && throwSetup.velocity.sqrMagnitude > 0.001f)
                {
                    throwSetup.velocity += throwSetup.velocity.normalized * movementInheritancePerSecond;
                }
            }
            Vector3 origin = throwSetup.position;
            Vector3 velocity = throwSetup.velocity;
            // Rejects NaN components and magnitudes outside 1..1500; the squared magnitude is
            // compared so no square root is taken.
            if (float.IsNaN(origin.x) || float.IsNaN(origin.y) || float.IsNaN(origin.z) ||
                float.IsNaN(velocity.x) || float.IsNaN(velocity.y) || float.IsNaN(velocity.z) ||
                velocity.sqrMagnitude < 1f || velocity.sqrMagnitude > 1500f * 1500f)
            {
                Debug.LogWarning(string.Format(
                    "[UnityRoomServer] Rejected grenade throw setup: player={0}, weapon={1}, origin={2}, force={3:F1}.",
                    player.Id, weaponId, origin, velocity.magnitude));
                return;
            }

            ServerGrenade grenade = CreateServerGrenade(
                room, clientId, player.Id, weaponId, skinTemplateId, kind, origin, velocity);
            if (grenade == null)
            {
                return;
            }

            if (!infiniteGrenades)
            {
                player.UsedGrenadeWeapons.Add(weaponId);
            }
            Debug.Log(string.Format(
                "[UnityRoomServer] Accepted authoritative grenade: player={0}, id={1}, kind={2}, weapon={3}, position={4}.",
                player.Id, grenade.Id, kind, weaponId, origin));
        }

        /// <summary>
        /// Instantiates the world prefab, forces a solid dynamic rigidbody, and applies the throw
        /// vector as a force for one step. It then turns off collisions with actors, assigns an id,
        /// registers the grenade, and broadcasts its spawn. It returns null, with nothing
        /// registered, when there is no prefab or instantiation fails.
        /// </summary>
        private ServerGrenade CreateServerGrenade(
            Room room, int clientId, int throwerId, int weaponId, int skinTemplateId,
            GrenadeKind kind, Vector3 position, Vector3 velocity)
        {
            GameObject prefab = GameManager.instance.GetGrenadeWorldPrefab(weaponId, kind);
            if (prefab == null)
            {
                Debug.LogError(string.Format(
                    "[UnityRoomServer] Cannot create authoritative grenade: no world prefab for weapon {0}.",
                    weaponId));
                return null;
            }

            GameObject grenadeRoot = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (grenadeRoot == null)
            {
                return null;
            }

            GrenadeWorldBehaviour grenadeBehaviour = grenadeRoot.GetComponent<GrenadeWorldBehaviour>();
            if (grenadeBehaviour != null)
            {
                grenadeBehaviour.EnableThrownWorldCollisions();
            }

            Rigidbody body = grenadeRoot.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = grenadeRoot.AddComponent<Rigidbody>();
            }

            // A trigger collider would produce no physical contacts, so the grenade would pass
            // through the world; the root collider is made solid.
            Collider rootCollider = grenadeRoot.GetComponent<Collider>();
            if (rootCollider != null && rootCollider.isTrigger)
            {
                rootCollider.isTrigger = false;
            }
            body.mass = 1f;
            body.useGravity = true;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Velocities are reset so the only motion comes from the force added next.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // ForceMode.Force over one fixed step changes velocity by force × fixedDeltaTime /
            // mass. With mass 1 that is velocity * fixedDeltaTime, which InitialVelocity records;
            // for example, 600 at a step of 0.02 gives 12 units/s.
            body.AddForce(velocity, ForceMode.Force);
            PlayerThirdPersonController.IgnoreGrenadeCollisions(grenadeRoot);
            IgnoreServerActorGrenadeCollisions(room, grenadeRoot);

            // The id is post-incremented. If the counter has become non-positive or is within 1000
            // of int.MaxValue, it is reset to 1000000000.
            int id = room.NextServerGrenadeId++;
            if (room.NextServerGrenadeId <= 0 || room.NextServerGrenadeId >= int.MaxValue - 1000)
            {
                room.NextServerGrenadeId = 1000000000;
            }

            // The fuse is at least 0.1 and is 3 when there is no behaviour. Smoke gets DetonateAt
            // 0, meaning unarmed; TickServerGrenades arms it once it rests. NextSyncAt set to now
            // makes the first sync go out on the next tick.
            float fuse = grenadeBehaviour != null ? Mathf.Max(0.1f, grenadeBehaviour.FuseSeconds) : 3f;
            ServerGrenade grenade = new ServerGrenade
            {
                Id = id,
                ClientId = clientId,
                ThrowerId = throwerId,
                WeaponId = weaponId,
                SkinTemplateId = skinTemplateId,
                Kind = kind,
                Root = grenadeRoot,
                Body = body,
                InitialVelocity = velocity * Time.fixedDeltaTime,
                DetonateAt = kind == GrenadeKind.Smoke ? 0f : Time.time + fuse,
                NextSyncAt = Time.unscaledTime
            };
            room.Grenades.Add(id, grenade);
            BroadcastServerGrenadeSpawn(room, grenade);
            return grenade;
        }

        /// <summary>
        /// Turns off collisions between every grenade collider, including inactive children, and
        /// every collider of each player actor and bot root in the room. This covers only the
        /// actors present when this call runs.
        /// </summary>
        private static void IgnoreServerActorGrenadeCollisions(Room room, GameObject grenadeRoot)
        {
            if (room == null || grenadeRoot == null)
            {
                return;
            }

            Collider[] grenadeColliders = grenadeRoot.GetComponentsInChildren<Collider>(true);
            foreach (Player actor in room.Players.Values)
            {
                if (actor.ServerActor == null)
                {
                    continue;
                }

                IgnoreGrenadeColliders(grenadeColliders,
                    actor.ServerActor.GetComponentsInChildren<Collider>(true));
            }

            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.Root == null)
                {
                    continue;
                }

                IgnoreGrenadeColliders(grenadeColliders,
                    bot.Root.GetComponentsInChildren<Collider>(true));
            }
        }

        /// <summary>
        /// Calls Physics.IgnoreCollision once per grenade–actor collider pair, so the cost is the
        /// product of the two counts; null entries are skipped.
        /// </summary>
        private static void IgnoreGrenadeColliders(
            Collider[] grenadeColliders, Collider[] actorColliders)
        {
            if (grenadeColliders == null || actorColliders == null)
            {
                return;
            }

            foreach (Collider grenadeCollider in grenadeColliders)
            {
                if (grenadeCollider == null)
                {
                    continue;
                }

                foreach (Collider actorCollider in actorColliders)
                {
                    if (actorCollider != null)
                    {
                        Physics.IgnoreCollision(grenadeCollider, actorCollider, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the body's current position and velocity. When the velocity is near zero, for
        /// example right after creation before the force has been simulated, the recorded
        /// InitialVelocity is sent instead.
        /// </summary>
        private void BroadcastServerGrenadeSpawn(Room room, ServerGrenade grenade)
        {
            if (room == null || grenade == null || grenade.Root == null)
            {
                return;
            }

            Vector3 position = grenade.Body != null ? grenade.Body.position : grenade.Root.transform.position;
            Vector3 velocity = grenade.Body != null ? grenade.Body.linearVelocity : Vector3.zero;
            if (velocity.sqrMagnitude < 0.001f)
            {
                velocity = grenade.InitialVelocity;
            }

            Broadcast(room, new JObject
            {
                ["type"] = "gn_grenade_spawn",
                ["id"] = grenade.Id,
                ["clientId"] = grenade.ClientId,
                ["px"] = position.x,
                ["py"] = position.y,
                ["pz"] = position.z,
                ["vx"] = velocity.x,
                ["vy"] = velocity.y,
                ["vz"] = velocity.z,
                ["weaponId"] = grenade.WeaponId,
                ["kind"] = (int)grenade.Kind,
                ["throwerPhotonId"] = grenade.ThrowerId,
                ["skinTemplateId"] = grenade.SkinTemplateId,
                ["serverAuthority"] = true
            }, null);
        }

        /// <summary>
        /// Runs only for TDM bot rooms that have grenades. Ids to drop are collected and removed
        /// after the loop, so room.Grenades is not changed while it is being enumerated.
        /// </summary>
        private void TickServerGrenades()
        {
            foreach (Room room in _rooms.Values)
            {
                if (!IsTdmServerBotRoom(room) || room.Grenades.Count == 0)
                {
                    continue;
                }

                List<int> removed = null;
                foreach (ServerGrenade grenade in room.Grenades.Values)
                {
                    // A grenade whose root or body is gone is dropped without detonating.
                    if (grenade.Root == null || grenade.Body == null)
                    {
                        removed = removed ?? new List<int>();
                        removed.Add(grenade.Id);
                        continue;
                    }

                    // A smoke grenade counts as supported when its speed is at most 2 and a
                    // downward cast from 0.05 above it hits, within 0.5, ground whose normal y is
                    // at least 0.62. It must stay supported for 0.55 s in a row, and any
                    // unsupported tick resets the timer to -1. It is then armed with its fuse, 2
                    // by default. Example: resting from t=10.0 with a fuse of 2 arms it at the
                    // first tick at or after 10.55, and it detonates at about 12.55.
                    if (grenade.Kind == GrenadeKind.Smoke && grenade.DetonateAt <= 0f)
                    {
                        RaycastHit restingHit;
                        bool supported = grenade.Body.linearVelocity.magnitude <= 2f &&
                            Physics.Raycast(grenade.Body.position + Vector3.up * 0.05f,
                                Vector3.down, out restingHit, 0.5f, ~0,
                                QueryTriggerInteraction.Ignore) &&
                            restingHit.normal.y >= 0.62f;
                        if (!supported)
                        {
                            grenade.SmokeRestingSince = -1f;
                        }
                        else if (grenade.SmokeRestingSince < 0f)
                        {
                            grenade.SmokeRestingSince = Time.time;
                        }
                        else if (Time.time - grenade.SmokeRestingSince >= 0.55f)
                        {
                            GrenadeWorldBehaviour smokeBehaviour =
                                grenade.Root.GetComponent<GrenadeWorldBehaviour>();
                            float smokeFuse = smokeBehaviour != null
                                ? Mathf.Max(0.1f, smokeBehaviour.FuseSeconds)
                                : 2f;
                            grenade.DetonateAt = Time.time + smokeFuse;
                        }
                    }

                    // A grenade that detonates is removed in the same tick and gets no final sync.
                    if (grenade.DetonateAt > 0f && Time.time >= grenade.DetonateAt)
                    {
                        DetonateServerGrenade(room, grenade);
                        removed = removed ?? new List<int>();
                        removed.Add(grenade.Id);
                        continue;
                    }

                    // Syncs are throttled to one every 0.05 s of unscaled time, so the send rate
                    // does not follow timeScale, while fuses run on scaled Time.time.
                    if (Time.unscaledTime < grenade.NextSyncAt)
                    {
                        continue;
                    }
                    grenade.NextSyncAt = Time.unscaledTime + 0.05f;
                    Vector3 position = grenade.Body.position;
                    Vector3 velocity = grenade.Body.linearVelocity;
                    Broadcast(room, new JObject
                    {
                        ["type"] = "gn_grenade_sync",
                        ["id"] = grenade.Id,
                        ["px"] = position.x,
                        ["py"] = position.y,
                        ["pz"] = position.z,
                        ["vx"] = velocity.x,
                        ["vy"] = velocity.y,
                        ["vz"] = velocity.z,
                        ["serverAuthority"] = true
                    }, null);
                }

                if (removed != null)
                {
                    foreach (int id in removed)
                    {
                        room.Grenades.Remove(id);
                    }
                }
            }
        }
    }
}

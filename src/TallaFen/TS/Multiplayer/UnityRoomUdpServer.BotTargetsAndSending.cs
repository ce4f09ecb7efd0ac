/*
 * Chooses targets for server-run bots, tests line of sight with physics raycasts, builds the JSON
 * messages that describe those bots, and sends JSON to clients over UDP. The target searches scan
 * a room's players and bots, keep only live enemies or teammates whose position is fresh, and rank
 * them by squared distance; HasLineOfSight uses a lazily built static layer mask and static hit
 * buffers shared by every server instance. Bot messages go through Broadcast, which serializes
 * once and hands the text to SendJson for each client from RoomClients. SendJson frames or
 * fragments the bytes, and SendRaw writes them to the socket under _sendLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Concurrent queues let received datagrams and receive error texts be added and drained
        /// from different threads without an extra lock.
        /// </summary>
        private readonly ConcurrentQueue<IncomingDatagram> _incoming = new ConcurrentQueue<IncomingDatagram>();
        private readonly ConcurrentQueue<string> _receiveErrors = new ConcurrentQueue<string>();
        private readonly List<DelayedMessage> _delayedMessages = new List<DelayedMessage>();
        /// <summary>
        /// Keyed by the "address:port" text from EndpointKey, compared ordinally.
        /// </summary>
        private readonly Dictionary<string, Client> _clientsByEndpoint = new Dictionary<string, Client>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by UserId; RoomClients maps a room's player keys to live clients through this map,
        /// so a player with no entry here receives no broadcasts.
        /// </summary>
        private readonly Dictionary<string, Client> _clientsByUser = new Dictionary<string, Client>(StringComparer.Ordinal);
        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>(StringComparer.Ordinal);
        /// <summary>
        /// Serializes socket.Send calls in SendRaw so concurrent senders never interleave on the
        /// socket.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// int.MinValue means the mask has not been computed yet; HasLineOfSight builds it on first
        /// use and every later call reuses it.
        /// </summary>
        private static int _serverBotLosMask = int.MinValue;
        /// <summary>
        /// A count of zero makes HasLineOfSight report no sight at once; -1 leaves the check open.
        /// </summary>
        private static int _serverWorldColliderCount = -1;
        /// <summary>
        /// RaycastNonAlloc fills at most this many hits per cast, so any further hits along a ray
        /// are not seen.
        /// </summary>
        private static readonly RaycastHit[] _serverBotRaycastHits = new RaycastHit[64];
        private static readonly Collider[] _serverShotOriginOverlaps = new Collider[32];
        private readonly Dictionary<string, float> _serverBotSpawnRetryAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _serverBotSpawnDiagnosticAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private int _nextServerBotViewId = 1900000000;

        /// <summary>
        /// Returns the nearest live enemy player in red or blue that the bot can see, or null. The
        /// cheap distance test runs before the raycast, so sight is only checked for players closer
        /// than the current pick; with enemies at 10 m and 5 m, the 5 m one (sqr 25) wins if
        /// visible.
        /// </summary>
        private static Player FindBotTarget(Room room, ServerBot bot)
        {
            Player picked = null;
            float pickedSqr = float.MaxValue;
            foreach (var player in room.Players.Values)
            {
                if (!player.IsAlive || !player.HasPosition) continue;
                // A position not updated within the last second counts as stale, and that player
                // is skipped.
                if (Time.unscaledTime - player.PositionUpdatedAt > 1f) continue;
                if (player.Team != "red" && player.Team != "blue") continue;
                if (player.Team == bot.Team) continue;
                float sqr = (player.Position - bot.Root.transform.position).sqrMagnitude;
                if (sqr >= pickedSqr) continue;
                if (!HasLineOfSight(bot.Root.transform.position, player.Position, player, null, bot)) continue;
                picked = player;
                pickedSqr = sqr;
            }
            return picked;
        }

        /// <summary>
        /// Same nearest-visible search over the room's other bots; a bot with no root, no health or
        /// a pending respawn (RespawnAt &gt; 0) cannot be targeted.
        /// </summary>
        private static ServerBot FindBotTargetBot(Room room, ServerBot bot)
        {
            ServerBot picked = null;
            float pickedSqr = float.MaxValue;
            foreach (var other in room.Bots.Values)
            {
                if (other == bot || other.Root == null || other.Health <= 0 || other.RespawnAt > 0f) continue;
                if (other.Team == bot.Team) continue;
                float sqr = (other.Root.transform.position - bot.Root.transform.position).sqrMagnitude;
                if (sqr >= pickedSqr) continue;
                if (!HasLineOfSight(bot.Root.transform.position, other.Root.transform.position, null, other, bot)) continue;
                picked = other;
                pickedSqr = sqr;
            }
            return picked;
        }

        /// <summary>
        /// Chooses the nearest enemy between 4 m and 12 m (squared 16 and 144), with no sight test,
        /// and sets exactly one out value or neither. Bots are scanned after players with the same
        /// running best, so a bot wins only when strictly closer: a player at 8 m (64) is replaced
        /// by a bot at 6 m (36), and target is reset to null.
        /// </summary>
        private static void FindBotGrenadeTarget(Room room, ServerBot bot, out Player target, out ServerBot targetBot)
        {
            target = null;
            targetBot = null;
            float pickedSqr = 144f;
            foreach (var player in room.Players.Values)
            {
                if (!player.IsAlive || !player.HasPosition) continue;
                if (Time.unscaledTime - player.PositionUpdatedAt > 1f) continue;
                if (player.Team != "red" && player.Team != "blue") continue;
                if (player.Team == bot.Team) continue;
                float sqr = (player.Position - bot.Root.transform.position).sqrMagnitude;
                if (sqr < 16f || sqr >= pickedSqr) continue;
                pickedSqr = sqr;
                target = player;
                targetBot = null;
            }
            foreach (var enemyBot in room.Bots.Values)
            {
                if (enemyBot == bot || enemyBot.Root == null || enemyBot.Health <= 0 || enemyBot.RespawnAt > 0f) continue;
                if (enemyBot.Team == bot.Team) continue;
                float sqr = (enemyBot.Root.transform.position - bot.Root.transform.position).sqrMagnitude;
                if (sqr < 16f || sqr >= pickedSqr) continue;
                pickedSqr = sqr;
                target = null;
                targetBot = enemyBot;
            }
        }

        /// <summary>
        /// Returns the nearest live teammate with a fresh position, but null when that teammate is
        /// farther than 60 m (squared 3600). With no candidate, pickedSqr stays at float.MaxValue
        /// and the same check returns null.
        /// </summary>
        private static Player FindBotFollowTarget(Room room, ServerBot bot)
        {
            Player picked = null;
            float pickedSqr = float.MaxValue;
            foreach (var player in room.Players.Values)
            {
                if (!player.IsAlive || !player.HasPosition) continue;
                if (Time.unscaledTime - player.PositionUpdatedAt > 1f) continue;
                if (player.Team != "red" && player.Team != "blue") continue;
                if (player.Team != bot.Team) continue;
                float sqr = (player.Position - bot.Root.transform.position).sqrMagnitude;
                if (sqr >= pickedSqr) continue;
                picked = player;
                pickedSqr = sqr;
            }
            if (pickedSqr > 3600f)
                return null;
            return picked;
        }

        /// <summary>
        /// Casts from the observer's eye (1.3 m up, 0.95 m when the bot crouches) toward the
        /// target's head height. A player's height is the camera height plus the crouch offset,
        /// clamped to at least 0.35; a bot's is 1.1 or 0.65. The target's own colliders are
        /// skipped, the nearest remaining hit is the blocker, and up to two blockers with impact
        /// index 1 may be passed through before sight is denied.
        /// </summary>
        private static bool HasLineOfSight(Vector3 observerPosition, Vector3 targetPosition, Player targetPlayer, ServerBot targetBot, ServerBot observerBot)
        {
            // No world colliders means no sight, even between two points in open space.
            if (_serverWorldColliderCount == 0) return false;
            Vector3 eye = observerPosition + Vector3.up * (observerBot != null && observerBot.Crouching ? 0.95f : 1.3f);
            float targetHeight = targetPlayer != null
                ? Mathf.Max(0.35f, targetPlayer.ServerCameraHeight + (targetPlayer.InputCrouch ? targetPlayer.ServerCameraCrouchOffset : 0f))
                : (targetBot != null && targetBot.Crouching ? 0.65f : 1.1f);
            Vector3 toTarget = targetPosition + Vector3.up * targetHeight - eye;
            float maxDistance = toTarget.magnitude;
            // Points within half a metre count as visible without any raycast.
            if (maxDistance <= 0.5f) return true;

            // Builds the mask once by clearing the Player, PlayerHitbox and DeadBody layers from
            // all layers; a name with no layer returns -1 and is left out.
            if (_serverBotLosMask == int.MinValue)
            {
                int mask = ~0;
                string[] ignored = { "Player", "PlayerHitbox", "DeadBody" };
                foreach (string layerName in ignored)
                {
                    int layer = LayerMask.NameToLayer(layerName);
                    if (layer >= 0) mask &= ~(1 << layer);
                }
                _serverBotLosMask = mask;
            }

            Vector3 direction = toTarget / maxDistance;
            // The ray stops 0.35 m short of the aim point, so geometry that close to the target
            // does not block it.
            float remainingDistance = maxDistance - 0.35f;
            int serverBulletPenetrations = 0;
            while (remainingDistance > 0.05f)
            {
                // Hits come back unordered, so the loop below looks for the minimum distance
                // itself and ignores the target's own colliders.
                int hitCount = Physics.RaycastNonAlloc(eye, direction, _serverBotRaycastHits, remainingDistance, _serverBotLosMask, QueryTriggerInteraction.Ignore);
                RaycastHit world = default;
                bool hasWorld = false;
                for (int i = 0; i < hitCount; i++)
                {
                    if (IsTargetCollider(_serverBotRaycastHits[i].collider, targetPlayer, targetBot)) continue;
                    if (!hasWorld || _serverBotRaycastHits[i].distance < world.distance)
                    {
                        world = _serverBotRaycastHits[i];
                        hasWorld = true;
                    }
                }
                if (!hasWorld) return true;
                Vector3 exitPoint;
                // Passing through needs a blocker with impact index 1, fewer than two earlier
                // penetrations and an exit point found within the remaining range.
                if (ResolveServerBulletImpactIndex(world.collider) == 1 && serverBulletPenetrations < 2 && TryGetServerBulletExitPoint(world, eye, direction, remainingDistance, out exitPoint))
                {
                    // The ray restarts 0.02 m past the exit point: an exit 3 m from the eye cuts
                    // the remaining distance by 3.02. If that leaves 0.05 m or less, the loop ends
                    // and sight is denied.
                    float advance = Vector3.Distance(eye, exitPoint) + 0.02f;
                    remainingDistance -= advance;
                    eye = exitPoint + direction * 0.02f;
                    serverBulletPenetrations++;
                    continue;
                }
                // Blocked-sight logging shares the _nextBotLosDiagnosticAt throttle with
                // LogBotShotBlocker, so at most one such line is written every 5 seconds.
                if (Time.unscaledTime >= _nextBotLosDiagnosticAt)
                {
                    _nextBotLosDiagnosticAt = Time.unscaledTime + 5f;
                    Debug.Log($"[UnityRoomServer] Bot LOS blocked by '{world.collider.name}' layer={LayerMask.LayerToName(world.collider.gameObject.layer)} at {world.point}; distance={world.distance:F1}/{maxDistance:F1}.");
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// True when the collider sits on or under the target player's ServerActor or the target
        /// bot's Root; with both targets null it is always false.
        /// </summary>
        private static bool IsTargetCollider(Collider collider, Player targetPlayer, ServerBot targetBot)
        {
            if (collider == null) return false;
            var transform = collider.transform;
            var actor = targetPlayer != null ? targetPlayer.ServerActor : null;
            if (actor != null && (transform == actor.transform || transform.IsChildOf(actor.transform))) return true;
            var root = targetBot != null ? targetBot.Root : null;
            return root != null && (transform == root.transform || transform.IsChildOf(root.transform));
        }

        /// <summary>
        /// Skips logging until the shared 5 second throttle has expired, then resets it.
        /// </summary>
        private static void LogBotShotBlocker(ServerBot bot, RaycastHit blocker)
        {
            if (Time.unscaledTime < _nextBotLosDiagnosticAt) return;
            _nextBotLosDiagnosticAt = Time.unscaledTime + 5f;
            Debug.Log($"[UnityRoomServer] Bot '{bot.Nickname}' shot blocked by '{blocker.collider.name}' layer={LayerMask.LayerToName(blocker.collider.gameObject.layer)} at {blocker.point}; distance={blocker.distance:F1}.");
        }

        /// <summary>
        /// Reports zero during a bomb-mode round_end phase. Otherwise it returns the seconds left
        /// until SpawnProtectedUntil on the scaled Time.time clock, clamped at zero.
        /// </summary>
        private static float GetBotSpawnProtectionVisualRemaining(Room room, ServerBot bot)
        {
            if (IsBombMode(room) && string.Equals(room.BmPhase, "round_end", StringComparison.OrdinalIgnoreCase))
                return 0f;
            return Mathf.Max(0f, bot.SpawnProtectedUntil - Time.time);
        }

        /// <summary>
        /// Builds the gn_instantiate message that makes clients create the bot's view. Grenade
        /// kinds missing from the loadout are sent as -1, the position is the visual position, and
        /// the rotation is sent as quaternion x, y, z, w.
        /// </summary>
        private JObject BuildBotInstantiateMessage(Room room, ServerBot bot)
        {
            var pos = GetServerBotVisualPosition(bot);
            var rot = bot.Root.transform.rotation;
            int heWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.HE, out int he) ? he : -1;
            int flashWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Flash, out int flash) ? flash : -1;
            int smokeWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Smoke, out int smoke) ? smoke : -1;
            return new JObject
            {
                ["type"] = "gn_instantiate",
                ["prefab"] = bot.PrefabName,
                ["viewId"] = bot.ViewId,
                ["ownerId"] = bot.PlayerId,
                ["isSceneObject"] = false,
                ["isClientBot"] = false,
                ["isServerBot"] = true,
                ["botPlayerId"] = bot.PlayerId,
                ["botUserId"] = bot.UserId,
                ["botNickname"] = bot.Nickname,
                ["botTeam"] = bot.Team,
                ["botWeaponId"] = bot.WeaponId,
                ["botPistolId"] = bot.PistolWeaponId,
                ["botKnifeId"] = bot.KnifeWeaponId,
                ["weaponAmmo"] = BuildServerBotWeaponAmmoSnapshot(bot),
                ["infiniteWeaponReserve"] = false,
                ["botGrenadeHeId"] = heWeaponId,
                ["botGrenadeFlashId"] = flashWeaponId,
                ["botGrenadeSmokeId"] = smokeWeaponId,
                ["botHealth"] = bot.Health,
                ["spawnProtectionRemaining"] = GetBotSpawnProtectionVisualRemaining(room, bot),
                ["ownerUserId"] = bot.UserId,
                ["ownerNickname"] = bot.Nickname,
                ["ownerTeam"] = bot.Team,
                ["pos"] = new JArray(pos.x, pos.y, pos.z),
                ["rot"] = new JArray(rot.x, rot.y, rot.z, rot.w),
                ["group"] = 0
            };
        }

        /// <summary>
        /// Builds the bot's player-list entry; its properties repeat the loadout (missing grenades
        /// as -1) and the server-side kills, deaths and assists.
        /// </summary>
        private JObject BotPlayerPayload(ServerBot bot)
        {
            int heWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.HE, out int he) ? he : -1;
            int flashWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Flash, out int flash) ? flash : -1;
            int smokeWeaponId = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Smoke, out int smoke) ? smoke : -1;
            return new JObject
            {
                ["id"] = bot.PlayerId,
                ["userId"] = bot.UserId,
                ["nickname"] = bot.Nickname,
                ["team"] = bot.Team,
                ["isMasterClient"] = false,
                ["isServerBot"] = true,
                ["properties"] = new JObject
                {
                    ["userId"] = bot.UserId,
                    ["isBot"] = true,
                    ["serverBot"] = true,
                    ["team"] = bot.Team,
                    ["shopPrimary"] = bot.WeaponId,
                    ["shopPistol"] = bot.PistolWeaponId,
                    ["shopKnife"] = bot.KnifeWeaponId,
                    ["shopGrenadeHE"] = heWeaponId,
                    ["shopGrenadeFlash"] = flashWeaponId,
                    ["shopGrenadeSmoke"] = smokeWeaponId,
                    ["kills"] = bot.ServerKills,
                    ["deaths"] = bot.ServerDeaths,
                    ["assists"] = bot.ServerAssists
                }
            };
        }

        /// <summary>
        /// Sends the bot's pose, velocity and ammo as gn_bot_transform. Velocity is zero unless the
        /// agent is on the NavMesh; vertical velocity is dropped while it is on the mesh and off
        /// any link, which is also the grounded test.
        /// </summary>
        private void BroadcastBotTransform(Room room, ServerBot bot)
        {
            var pos = GetServerBotVisualPosition(bot);
            var rot = bot.Root.transform.rotation;
            Vector3 serverVelocity = bot.Agent != null && bot.Agent.isOnNavMesh ? bot.Agent.velocity : Vector3.zero;
            if (bot.Agent != null && bot.Agent.isOnNavMesh && !bot.Agent.isOnOffMeshLink)
                serverVelocity.y = 0f;
            var transform = new JObject
            {
                ["type"] = "gn_bot_transform",
                ["viewId"] = bot.ViewId,
                ["senderId"] = bot.PlayerId,
                ["stateSeq"] = ++bot.ServerTransformSequence,
                ["pos"] = new JArray(pos.x, pos.y, pos.z),
                ["rot"] = new JArray(rot.x, rot.y, rot.z, rot.w),
                ["velocity"] = new JArray(serverVelocity.x, serverVelocity.y, serverVelocity.z),
                ["grounded"] = bot.Agent != null && bot.Agent.isOnNavMesh && !bot.Agent.isOnOffMeshLink,
                ["crouching"] = bot.Crouching,
                ["spawnProtectionRemaining"] = GetBotSpawnProtectionVisualRemaining(room, bot),
                ["weaponAmmo"] = BuildServerBotWeaponAmmoSnapshot(bot),
                ["infiniteWeaponReserve"] = false
            };
            // The bot's stored object entry takes the latest pose; a bot with no entry is neither
            // updated nor broadcast.
            if (!room.Objects.TryGetValue(bot.ViewId, out var info)) return;
            info["pos"] = new JArray(pos.x, pos.y, pos.z);
            info["rot"] = new JArray(rot.x, rot.y, rot.z, rot.w);
            Broadcast(room, transform, null);
        }

        /// <summary>
        /// Returns [weaponId, clip, reserve] triples for primary, pistol and knife, skipping
        /// negative ids and ids already listed. The knife is always reported as 1 and 0. Example:
        /// primary 7, pistol 7, knife 3 gives [[7, clip, reserve], [3, 1, 0]].
        /// </summary>
        private static JArray BuildServerBotWeaponAmmoSnapshot(ServerBot bot)
        {
            var pairs = new JArray();
            if (bot.WeaponId >= 0)
                pairs.Add(new JArray(bot.WeaponId, bot.AmmoInClip, bot.AmmoReserve));
            if (bot.PistolWeaponId >= 0 && bot.PistolWeaponId != bot.WeaponId)
                pairs.Add(new JArray(bot.PistolWeaponId, bot.PistolAmmoInClip, bot.PistolAmmoReserve));
            if (bot.KnifeWeaponId >= 0 && bot.KnifeWeaponId != bot.WeaponId && bot.KnifeWeaponId != bot.PistolWeaponId)
                pairs.Add(new JArray(bot.KnifeWeaponId, 1, 0));
            return pairs;
        }

        /// <summary>
        /// On the NavMesh and off any link, the height comes from the agent's nextPosition rather
        /// than the transform; VisualRootOffsetY is then added in every case.
        /// </summary>
        private static Vector3 GetServerBotVisualPosition(ServerBot bot)
        {
            Vector3 pos = bot.Root.transform.position;
            if (bot.Agent != null && bot.Agent.isOnNavMesh && !bot.Agent.isOnOffMeshLink)
                pos.y = bot.Agent.nextPosition.y;
            pos.y += bot.VisualRootOffsetY;
            return pos;
        }

        /// <summary>
        /// Removes the bot from Bots and Objects, destroys its GameObject and tells clients with
        /// gn_destroy; an unknown slot does nothing.
        /// </summary>
        private void DespawnServerBot(Room room, int slot)
        {
            if (!room.Bots.TryGetValue(slot, out var bot)) return;
            room.Bots.Remove(slot);
            room.Objects.Remove(bot.ViewId);
            if (bot.Root != null) Destroy(bot.Root);
            Broadcast(room, new JObject
            {
                ["type"] = "gn_destroy",
                ["viewId"] = bot.ViewId,
                ["ownerId"] = bot.PlayerId
            }, null);
        }

        /// <summary>
        /// Destroys every bot object and empties Bots, but sends no gn_destroy and leaves
        /// room.Objects untouched.
        /// </summary>
        private static void DestroyServerBots(Room room)
        {
            foreach (var bot in room.Bots.Values)
            {
                if (bot.Root != null) Destroy(bot.Root);
            }
            room.Bots.Clear();
        }

        /// <summary>
        /// Serializes the message once for all recipients; exclude is compared by reference, so
        /// only that exact client is skipped.
        /// </summary>
        private void Broadcast(Room room, JObject message, Client exclude = null)
        {
            string json = message.ToString(Newtonsoft.Json.Formatting.None);
            foreach (var client in RoomClients(room))
            {
                if (client != exclude) SendJson(client, json);
            }
        }

        /// <summary>
        /// Builds a fresh list of clients for the room's player ids, skipping ids without a
        /// registered client.
        /// </summary>
        private List<Client> RoomClients(Room room)
        {
            var result = new List<Client>(room.Players.Count);
            foreach (string userId in room.Players.Keys)
            {
                if (_clientsByUser.TryGetValue(userId, out var client))
                    result.Add(client);
            }
            return result;
        }

        private void SendCreateFailed(Client client, string reason)
        {
            SendJson(client, new JObject { ["type"] = "gn_create_room_failed", ["message"] = reason });
        }

        private void SendJoinFailed(Client client, string reason)
        {
            SendJson(client, new JObject { ["type"] = "gn_join_room_failed", ["message"] = reason });
        }

        /// <summary>
        /// A client counts as registered once it has a non-blank UserId.
        /// </summary>
        private static bool IsRegistered(Client client)
        {
            return !string.IsNullOrWhiteSpace(client.UserId);
        }

        /// <summary>
        /// A numeric, non-zero user id is used as is, negatives included. Otherwise a 17/31 rolling
        /// hash is taken with overflow ignored, the sign bit is cleared and the result is at least
        /// 1: "ab" gives 17*31+97=624, then 624*31+98=19442.
        /// </summary>
        private static int ParsePlayerId(string userId)
        {
            if (int.TryParse(userId, out int id) && id != 0)
                return id;
            unchecked
            {
                int hash = 17;
                foreach (char c in userId)
                    hash = hash * 31 + c;
                return Math.Max(1, hash & int.MaxValue);
            }
        }

        /// <summary>
        /// Joins the address text and port with a colon; this string keys _clientsByEndpoint.
        /// </summary>
        private static string EndpointKey(IPEndPoint endpoint)
        {
            return endpoint.Address + ":" + endpoint.Port;
        }

        private void SendJson(Client client, JObject message)
        {
            SendJson(client, message.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// A small message is one packet: 'S', 'T', 1, the UdpJson type byte, a 4-byte length in
        /// the platform's byte order, then the UTF-8 text. Empty or oversized payloads are dropped
        /// with a warning.
        /// </summary>
        private void SendJson(Client client, string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            if (data.Length == 0 || data.Length > MaxJsonBytes)
            {
                Debug.LogWarning($"[UnityRoomServer] Dropped outbound JSON ({data.Length} bytes) to {client.Endpoint}");
                return;
            }

            if (data.Length <= FragmentPayloadSize)
            {
                var packet = new byte[8 + data.Length];
                packet[0] = (byte)'S'; packet[1] = (byte)'T'; packet[2] = 1; packet[3] = UdpJson;
                Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, packet, 4, 4);
                Buffer.BlockCopy(data, 0, packet, 8, data.Length);
                SendRaw(client, packet);
                return;
            }

            // Rounds up, so a payload 2.5 times FragmentPayloadSize becomes 3 chunks, the last one
            // half full.
            int chunkCount = (data.Length + FragmentPayloadSize - 1) / FragmentPayloadSize;
            // Every fragmented message takes a new id, so chunks of different messages can be told
            // apart.
            uint fragmentId = ++_nextFragmentId;
            for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                int offset = chunkIndex * FragmentPayloadSize;
                int length = Math.Min(FragmentPayloadSize, data.Length - offset);
                var packet = new byte[FragmentHeaderSize + length];
                // The fragment header holds the id at offset 4, the chunk index at 8 and the chunk
                // count at 10 (both ushort), with the payload after FragmentHeaderSize bytes.
                packet[0] = (byte)'S'; packet[1] = (byte)'T'; packet[2] = 1; packet[3] = UdpJsonFragment;
                Buffer.BlockCopy(BitConverter.GetBytes(fragmentId), 0, packet, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)chunkIndex), 0, packet, 8, 2);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)chunkCount), 0, packet, 10, 2);
                Buffer.BlockCopy(data, offset, packet, FragmentHeaderSize, length);
                SendRaw(client, packet);
            }
        }

        /// <summary>
        /// Reads _socket once so a concurrent close cannot swap it mid-send. A missing socket or
        /// remote skips the send silently, a disposed socket is ignored, and other socket errors
        /// are logged.
        /// </summary>
        private void SendRaw(Client client, byte[] packet)
        {
            var socket = _socket;
            if (socket == null || client?.Remote == null) return;
            try
            {
                lock (_sendLock) socket.Send(packet, packet.Length, client.Remote);
            }
            catch (ObjectDisposedException) { }
            catch (SocketException ex) { Debug.LogWarning("[UnityRoomServer] UDP send to " + client.Endpoint + " failed: " + ex.Message); }
        }

        /// <summary>
        /// A profile chooses the damage phase by distance and fails on no phase or non-positive
        /// damage. Without one, a fixed table applies: 6 m falls in the 7.5 m band and yields 75,
        /// and beyond 14 m the result is false with zero damage.
        /// </summary>
        internal static bool TryGetBombExplosionDamage(float distance, BombExplosionDamageProfile profile, out int damage)
        {
            damage = 0;
            if (profile != null)
            {
                if (!profile.TryGetPhaseForDistance(distance, out BombDamagePhase phase) || phase.damage <= 0)
                    return false;
                damage = phase.damage;
                return true;
            }
            if (distance <= 2.5f) damage = 500;
            else if (distance <= 5f) damage = 140;
            else if (distance <= 7.5f) damage = 75;
            else if (distance <= 10f) damage = 38;
            else if (distance <= 14f) damage = 12;
            return damage > 0;
        }

        /// <summary>
        /// Holds one received datagram's bytes together with the endpoint they came from.
        /// </summary>
        private sealed class IncomingDatagram
        {
            public readonly byte[] Data;
            public readonly IPEndPoint Remote;
            public IncomingDatagram(byte[] data, IPEndPoint remote) { Data = data; Remote = remote; }
        }

        /// <summary>
        /// A JSON text held for a client until the SendAt time.
        /// </summary>
        private sealed class DelayedMessage
        {
            public Client Client;
            public string Json;
            public float SendAt;
        }

        /// <summary>
        /// Per-endpoint connection state; a blank UserId means the client is not registered, and
        /// Room is the room it is in, if any.
        /// </summary>
        private sealed class Client
        {
            public string Endpoint;
            public IPEndPoint Remote;
            public string UserId;
            public string SessionToken;
            public string Nickname;
            public int VerifiedAdminLevel = -1;
            public Room Room;
            public DateTime LastSeenUtc;
            public bool DevActionPending;
            public bool DevStatusPending;
            public float NextDevActionAt;
            public float NextDevStatusAt;
        }
    }
}

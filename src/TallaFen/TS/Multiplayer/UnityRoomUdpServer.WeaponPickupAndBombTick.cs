/*
 * Keeps the server-side state of weapon drops and of the planted bomb, and checks client requests
 * against that state. BuildWeaponDrop turns a client drop message into a drop record.
 * HandleWeaponPickup and HandleWeaponDropSync read and change records in room.WeaponDrops, first
 * checking how far the player is from the drop, and pass bomb pickups on to HandleBombPickup.
 * TickBombRooms runs the bomb timer for each room: it cancels or completes a defuse, broadcasts
 * the time left, and on explosion applies blast damage to players and bots. CachePlayerPrefabNames
 * marks room objects as player objects, and UpdateHumanPosition accepts position updates only for
 * views marked this way.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Returns null when the message has no usable weaponId, unless the weapon class is "Bomb".
        /// For example, a message with no weaponId and no weaponClass gets the default class
        /// "Rifle" and weaponId -1, so it is rejected, while a bomb drop with weaponId -1 is kept.
        /// </summary>
        private JObject BuildWeaponDrop(string dropId, string owner, JObject message, Vector3 position)
        {
            int weaponId = message["weaponId"] != null ? message["weaponId"].Value<int>() : -1;
            string weaponClass = (message["weaponClass"] != null ? message["weaponClass"].Value<string>() : null) ?? "Rifle";
            if (weaponId < 0 && !string.Equals(weaponClass, "Bomb", System.StringComparison.OrdinalIgnoreCase))
                return null;

            JObject drop = new JObject();
            drop["type"] = "gn_weapon_dropped";
            drop["dropId"] = dropId;
            drop["by"] = owner;
            drop["weaponId"] = weaponId;
            drop["weaponClass"] = weaponClass;
            // Ammo and clip counts from the client are clamped to 0..999, so an ammoLeft of 1500
            // is stored as 999 and -5 is stored as 0.
            drop["ammoLeft"] = Mathf.Clamp(message["ammoLeft"] != null ? message["ammoLeft"].Value<int>() : 0, 0, 999);
            drop["clips"] = Mathf.Clamp(message["clips"] != null ? message["clips"].Value<int>() : 0, 0, 999);
            drop["skinId"] = message["skinId"] != null ? message["skinId"].Value<int>() : -1;
            // The position comes from the caller's argument, not from the message. Rotation and
            // velocity are deep-cloned, so the drop does not share tokens with the incoming
            // message.
            drop["worldPos"] = new JArray(position.x, position.y, position.z);
            drop["worldRot"] = message["worldRot"] != null ? message["worldRot"].DeepClone() : new JObject();
            drop["initialVelocity"] = message["initialVelocity"] != null ? message["initialVelocity"].DeepClone() : new JArray(0f, 0f, 0f);
            return drop;
        }

        /// <summary>
        /// Requests from a null player, requests with an unknown dropId, and requests from more
        /// than 4 units away are ignored without any reply.
        /// </summary>
        private void HandleWeaponPickup(Room room, Player player, JObject message)
        {
            if (player == null)
                return;

            string dropId = message["dropId"] != null ? message["dropId"].Value<string>() : null;
            JObject drop;
            if (string.IsNullOrEmpty(dropId) || !room.WeaponDrops.TryGetValue(dropId, out drop))
                return;

            Vector3 position = ReadVector3(drop["worldPos"], player.Position);
            // 16 is the squared distance, so the limit is 4 units. An offset of (3, 0, 3) gives 18
            // and is rejected. If the stored worldPos cannot be read, the player's own position is
            // used, which passes.
            if ((position - player.Position).sqrMagnitude > 16f)
                return;

            int weaponId = drop["weaponId"] != null ? drop["weaponId"].Value<int>() : -1;
            string weaponClass = drop["weaponClass"] != null ? drop["weaponClass"].Value<string>() : null;
            // For any class other than Bomb, the weaponId must index a non-null entry in
            // AllGameWeapons whose first-person prefab has a PlayerWeapon. Otherwise the drop
            // stays in place and nothing is broadcast.
            if (!string.Equals(weaponClass, "Bomb", System.StringComparison.OrdinalIgnoreCase))
            {
                Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
                if (weapons == null || weaponId < 0 || weaponId >= weapons.Length || weapons[weaponId] == null)
                    return;

                PlayerWeapon weapon = weapons[weaponId].FirstPersonPrefab != null ? weapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>() : null;
                if (weapon == null)
                    return;

                player.ServerPickedUpWeaponIds.Add(weaponId);
                // A missing ammoLeft defaults to a full clip. The value is capped at the clip
                // size, but never below 1. With ClipSize 30, a stored ammoLeft of 45 becomes 30.
                player.ServerAmmoInClip[weaponId] = Mathf.Clamp(drop["ammoLeft"] != null ? drop["ammoLeft"].Value<int>() : weapon.ClipSize, 0, Mathf.Max(1, weapon.ClipSize));
                player.ServerAmmoReserve[weaponId] = Mathf.Max(0, drop["clips"] != null ? drop["clips"].Value<int>() : weapon.Clips);
            }
            // The drop is removed before the broadcast, so a second pickup request for the same
            // dropId fails the TryGetValue check. Bomb drops are removed here as well, before
            // HandleBombPickup runs.
            room.WeaponDrops.Remove(dropId);

            // The copy keeps every stored field of the drop, such as weaponId, ammo and position,
            // so clients receive the full record with only type and "by" replaced.
            JObject picked = (JObject)drop.DeepClone();
            picked["type"] = "gn_weapon_picked";
            picked["by"] = player.UserId;
            picked["manual"] = message["manual"] != null && message["manual"].Value<bool>();
            Broadcast(room, picked, null);

            string pickedClass = drop["weaponClass"] != null ? drop["weaponClass"].Value<string>() : null;
            if (string.Equals(pickedClass, "Bomb", System.StringComparison.OrdinalIgnoreCase))
                HandleBombPickup(room, player, message);
        }

        /// <summary>
        /// Moves an existing drop to a position reported by a client. The request is accepted only
        /// within 6 units of the player, since 36 is the squared distance.
        /// </summary>
        private void HandleWeaponDropSync(Room room, Player player, JObject message)
        {
            string dropId = message["dropId"] != null ? message["dropId"].Value<string>() : null;
            JObject drop;
            if (string.IsNullOrEmpty(dropId) || !room.WeaponDrops.TryGetValue(dropId, out drop))
                return;

            // The position is taken from the message if present, then from the stored drop, and
            // finally from the player's own position, which always passes the distance check.
            Vector3 position = ReadVector3(message["worldPos"], ReadVector3(drop["worldPos"], player.Position));
            if ((position - player.Position).sqrMagnitude > 36f)
                return;
            drop["worldPos"] = new JArray(position.x, position.y, position.z);
            if (message["worldRot"] != null)
                drop["worldRot"] = message["worldRot"].DeepClone();

            // worldRot is sent as null when the drop has never had a rotation.
            Broadcast(room, new JObject
            {
                ["type"] = "gn_weapon_drop_sync",
                ["dropId"] = dropId,
                ["worldPos"] = drop["worldPos"].DeepClone(),
                ["worldRot"] = drop["worldRot"] != null ? drop["worldRot"].DeepClone() : null
            }, null);
        }

        /// <summary>
        /// Accepts an array of at least three numbers, using only the first three, or an object
        /// with x, y and z keys. A missing key takes that axis from the fallback. Any other token,
        /// including null, returns the fallback unchanged.
        /// </summary>
        private static Vector3 ReadVector3(JToken token, Vector3 fallback)
        {
            JArray array = token as JArray;
            if (array != null && array.Count >= 3)
                return new Vector3(array[0].Value<float>(), array[1].Value<float>(), array[2].Value<float>());
            JObject obj = token as JObject;
            if (obj != null)
                return new Vector3(obj["x"] != null ? obj["x"].Value<float>() : fallback.x,
                                   obj["y"] != null ? obj["y"].Value<float>() : fallback.y,
                                   obj["z"] != null ? obj["z"].Value<float>() : fallback.z);
            return fallback;
        }
        private void TickBombRooms()
        {
            foreach (Room room in _rooms.Values)
            {
                // Rooms are skipped unless the bomb is planted, the round has not ended, and the
                // room is either in bomb mode or has a dev bomb active.
                if ((!IsBombMode(room) && !room.DevBombActive) || room.BmEnded || !room.BombPlanted)
                    continue;

                // A dead or missing defuser cancels the defuse before the completion check below,
                // so a defuse cannot finish after the defuser has died. The user id is read before
                // BombDefuserPlayerId is reset to 0.
                if (room.BombDefusingAt > 0f && !IsBombDefuserAlive(room))
                {
                    string cancelledBy = GetServerActorUserId(room, room.BombDefuserPlayerId);
                    room.BombDefusingAt = 0f;
                    room.BombDefuserPlayerId = 0;
                    BroadcastBomb(room, new JObject
                    {
                        ["type"] = "gn_bomb_defuse_cancel",
                        ["by"] = cancelledBy
                    });
                }

                if (room.BombDefusingAt > 0f && Time.unscaledTime >= room.BombDefusingAt)
                {
                    // The defuser id is saved first because the following lines clear it, and
                    // ResolveBombModeRound needs it to credit the defuse.
                    int defuserPlayerId = room.BombDefuserPlayerId;
                    room.BombPlanted = false;
                    room.DevBombActive = false;
                    room.BombDefusingAt = 0f;
                    room.BombDefuserPlayerId = 0;
                    BroadcastBomb(room, new JObject
                    {
                        ["type"] = "gn_bomb_defused",
                        ["by"] = (string)null
                    });
                    // A dev bomb outside bomb mode only clears its state and resolves no round.
                    if (IsBombMode(room))
                        ResolveBombModeRound(room, "ct", "defuse", defuserPlayerId);
                    continue;
                }

                // The tick is broadcast on every call, including the call on which the bomb
                // explodes. msLeft is floored at zero, so 2.5 seconds left gives 2500 and -0.1
                // gives 0.
                float timeLeft = room.BombExplodeAt - Time.unscaledTime;
                BroadcastBomb(room, new JObject
                {
                    ["type"] = "gn_bomb_tick",
                    ["msLeft"] = Mathf.Max(0f, timeLeft) * 1000f
                });
                if (timeLeft <= 0f)
                {
                    room.DevBombActive = false;
                    room.BombDefusingAt = 0f;
                    BroadcastBomb(room, new JObject
                    {
                        ["type"] = "gn_bomb_exploded",
                        ["by"] = room.BombPlantedBy
                    });
                    if (IsBombMode(room))
                    {
                        // The flag is set only while blast damage is applied, and the finally
                        // block clears it even if damage throws an exception. The round is
                        // resolved only after the flag has been cleared.
                        room.BombExplosionInProgress = true;
                        try
                        {
                            ApplyServerBombExplosionDamage(room, room.BombPosition);
                        }
                        finally
                        {
                            room.BombExplosionInProgress = false;
                        }
                        ResolveBombModeRound(room, "t", "explode", 0);
                    }
                    else
                    {
                        // Outside bomb mode, clearing BombPlanted makes the check at the top of
                        // the loop skip this room on later ticks.
                        room.BombPlanted = false;
                    }
                }
            }
        }

        /// <summary>
        /// The blast origin is the bomb position plus the profile's offset, rotated by the plant
        /// yaw. With no profile, it is the bomb position itself. Damage by distance comes from
        /// TryGetBombExplosionDamage, and targets with no line of sight are counted in hitCount but
        /// not damaged.
        /// </summary>
        private void ApplyServerBombExplosionDamage(Room room, Vector3 center)
        {
            BombExplosionDamageProfile profile = BombManager.Instance != null ? BombManager.Instance.GetConfiguredBombExplosionProfileOrNull() : null;
            Vector3 explosionOrigin = profile != null
                ? center + Quaternion.Euler(0f, room.BombPlantYaw, 0f) * profile.explosionOriginOffset
                : center;
            int bombWeaponId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
            int hitCount = 0;
            int damagedCount = 0;

            foreach (Player candidate in room.Players.Values)
            {
                // Players are skipped if they are dead, have no server controller, are in dev god
                // mode or are still spawn-protected.
                if (!candidate.IsAlive || candidate.ServerHealth <= 0 || candidate.ServerController == null || candidate.ServerDevGodMode || Time.time < candidate.SpawnProtectedUntil)
                    continue;

                // Distance is measured to the nearest point of the player's collider rather than
                // to its centre.
                Vector3 targetPoint = candidate.ServerController.ClosestPoint(explosionOrigin);
                if (!TryGetBombExplosionDamage(Vector3.Distance(explosionOrigin, targetPoint), profile, out int rawDamage))
                    continue;
                hitCount++;
                if (!HasServerGrenadeLineOfSight(explosionOrigin, targetPoint))
                    continue;

                int hpDamage = rawDamage;
                int armorAbsorbed = 0;
                if (candidate.ServerArmor > 0)
                {
                    float armorFactor = Mathf.Clamp01(candidate.ServerArmor / 100f);
                    // Armor reduces health damage by up to 25% and takes 15–30% of the raw damage
                    // itself. With 50 armor and 100 raw damage, health loses ceil(87.5) = 88 and
                    // armor loses ceil(22.5) = 23. With 100 armor, health loses 75 and armor loses
                    // 30.
                    hpDamage = Mathf.CeilToInt(rawDamage * (1f - armorFactor * 0.25f));
                    armorAbsorbed = Mathf.CeilToInt(rawDamage * (0.15f + armorFactor * 0.15f));
                }

                // Only the health actually lost counts toward ServerDamageReceived, and that total
                // is capped at 10000. A player with 20 health hit for 88 adds 20.
                int dealt = Mathf.Min(candidate.ServerHealth, hpDamage);
                candidate.ServerHealth = Mathf.Max(0, candidate.ServerHealth - hpDamage);
                candidate.ServerArmor = Mathf.Max(0, candidate.ServerArmor - armorAbsorbed);
                candidate.ServerDamageReceived = Mathf.Min(10000, candidate.ServerDamageReceived + dealt);
                // Attacker ids are set to 0 because the bomb is credited to no player, only to the
                // bomb weapon.
                candidate.LastDamageByPlayerId = 0;
                candidate.ServerLastVitalsAttackerId = 0;
                candidate.LastDamageWeaponId = bombWeaponId;
                candidate.LastDamageWeaponName = "Bomb";
                candidate.LastDamageHeadshot = false;
                candidate.LastDamageWallbang = false;
                bool killed = candidate.ServerHealth <= 0;
                if (killed)
                {
                    candidate.IsAlive = false;
                    candidate.ServerRespawnAt = Time.unscaledTime + 3f;
                }
                if (killed)
                {
                    candidate.ServerDeaths++;
                    // A killed player drops the bomb if they carry it, and their respawn is
                    // scheduled 3 seconds later in unscaled time.
                    DropBombForPlayer(room, candidate);
                    candidate.Properties["deaths"] = candidate.ServerDeaths;
                    BroadcastPlayerScore(room, candidate.Id, candidate.ServerKills, candidate.ServerDeaths);
                    BroadcastServerTeamScore(room);
                }
                BroadcastAuthoritativePlayerDamage(room, candidate, 0, bombWeaponId, "Bomb", killed, false, false, 0, 0, 0);
                damagedCount++;
            }

            foreach (ServerBot bot in room.Bots.Values)
            {
                // Bots are skipped if they have no root, are dead, are waiting to respawn or are
                // spawn-protected. Bots have no armor, so they take the full damage.
                if (bot.Root == null || bot.Health <= 0 || bot.RespawnAt > 0f || Time.time < bot.SpawnProtectedUntil)
                    continue;

                // Without a hitbox, the bot's root position is used as the target point.
                Vector3 targetPoint = bot.Hitbox != null
                    ? bot.Hitbox.ClosestPoint(explosionOrigin)
                    : bot.Root.transform.position;
                if (!TryGetBombExplosionDamage(Vector3.Distance(explosionOrigin, targetPoint), profile, out int damage))
                    continue;
                hitCount++;
                if (!HasServerGrenadeLineOfSight(explosionOrigin, targetPoint))
                    continue;

                bot.Health = Mathf.Max(0, bot.Health - damage);
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_server_bot_health",
                    ["viewId"] = bot.ViewId,
                    ["health"] = bot.Health,
                    ["attackerId"] = 0,
                    ["damage"] = damage,
                    ["headshot"] = false
                }, null);
                damagedCount++;
                // Health is floored at 0 above, so the equality check catches every lethal hit.
                if (bot.Health == 0)
                    KillServerBot(room, bot, 0, bombWeaponId, "Bomb", false, false);
            }

            Debug.Log($"[UnityRoomServer] BM bomb blast resolved: center={explosionOrigin}, candidates={hitCount}, damaged={damagedCount}.");
        }

        /// <summary>
        /// Players are searched before bots, and the first one whose id matches decides the result.
        /// An id of 0, or an id that matches no one, counts as not alive.
        /// </summary>
        private bool IsBombDefuserAlive(Room room)
        {
            if (room == null || room.BombDefuserPlayerId == 0)
                return false;
            foreach (Player player in room.Players.Values)
            {
                if (player.Id == room.BombDefuserPlayerId)
                    return player.IsAlive && player.ServerHealth > 0 && player.ServerActor != null;
            }
            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.PlayerId == room.BombDefuserPlayerId)
                    return bot.Root != null && bot.Root.activeInHierarchy && bot.Health > 0 && bot.RespawnAt <= 0f;
            }
            return false;
        }

        /// <summary>
        /// Uses the same lookup order as IsBombDefuserAlive and returns null for id 0 or an unknown
        /// id.
        /// </summary>
        private string GetServerActorUserId(Room room, int playerId)
        {
            if (room == null || playerId == 0)
                return null;
            foreach (Player player in room.Players.Values)
            {
                if (player.Id == playerId)
                    return player.UserId;
            }
            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.PlayerId == playerId)
                    return bot.UserId;
            }
            return null;
        }

        /// <summary>
        /// Runs only for TDM or BM rooms, compared case-insensitively, and writes the normalised
        /// bot settings back into the room properties.
        /// </summary>
        private void ConfigureTdmServerBots(Room room)
        {
            string gm = room.Properties["gm"] != null ? room.Properties["gm"].Value<string>() : null;
            bool isTdm = string.Equals(gm, "TDM", System.StringComparison.OrdinalIgnoreCase);
            bool isBm = string.Equals(gm, "BM", System.StringComparison.OrdinalIgnoreCase);
            if (!isTdm && !isBm)
                return;

            // A missing "bots" property means bots are enabled.
            bool requestedBotsEnabled = room.Properties["bots"] == null || room.Properties["bots"].Value<bool>();
            int requestedBotCount = room.Properties["bot_count"] != null
                ? room.Properties["bot_count"].Value<int>()
                : (room.Properties["botCount"] != null ? room.Properties["botCount"].Value<int>() : (isBm ? 6 : 3));
            // "bot_count" takes precedence over "botCount". A missing or non-positive count falls
            // back to 6 for BM or 3 for TDM, and the result is clamped to 1..FragmentHeaderSize.
            // When bots are disabled, the count stored is 0.
            int serverBotCount = requestedBotsEnabled ? Mathf.Clamp(requestedBotCount > 0 ? requestedBotCount : (isBm ? 6 : 3), 1, FragmentHeaderSize) : 0;
            room.Properties["bots"] = requestedBotsEnabled;
            room.Properties["serverBots"] = true;
            room.Properties["bot_count"] = serverBotCount;
            // Team scores are seeded from the room properties when they are present. Otherwise the
            // current server scores are kept.
            room.ServerRedScore = room.Properties["teamredscore"] != null ? room.Properties["teamredscore"].Value<int>() : room.ServerRedScore;
            room.ServerBlueScore = room.Properties["teambluescore"] != null ? room.Properties["teambluescore"].Value<int>() : room.ServerBlueScore;
            Debug.Log($"[UnityRoomServer] {gm} server-controlled bots enabled for '{room.Name}' ({serverBotCount})");
        }
        /// <summary>
        /// Collects the prefab names of all three team model lists. Only objects already in
        /// room.Objects are flagged here, so objects added later are not flagged by this call.
        /// </summary>
        private void CachePlayerPrefabNames(Room room)
        {
            GameManager gameManager = GameManager.instance;
            if (gameManager == null)
                return;

            AddPlayerPrefabNames(room, gameManager.RedTeamPlayerModels);
            AddPlayerPrefabNames(room, gameManager.BlueTeamPlayerModels);
            AddPlayerPrefabNames(room, gameManager.NoneTeamPlayerModels);

            foreach (KeyValuePair<int, JObject> pair in room.Objects)
            {
                JObject data = pair.Value;
                // A prefab name matching a player model flags the object, which
                // UpdateHumanPosition requires before it accepts updates for that view.
                if (room.PlayerPrefabNames.Contains((string)data["prefab"]))
                    data["isPlayerObject"] = true;
            }
        }

        private static void AddPlayerPrefabNames(Room room, PlayerModelPair[] models)
        {
            if (models == null)
                return;
            foreach (PlayerModelPair model in models)
            {
                if (model.gameModel != null)
                    room.PlayerPrefabNames.Add(model.gameModel.name);
            }
        }
        /// <summary>
        /// The view must exist, be flagged as a player object, and be owned by the sending player.
        /// Otherwise the message is ignored.
        /// </summary>
        private void UpdateHumanPosition(Room room, Player player, JObject message)
        {
            int viewId = message["viewId"] != null ? message["viewId"].Value<int>() : 0;
            JObject viewData;
            if (!room.Objects.TryGetValue(viewId, out viewData))
                return;
            if (!((viewData["isPlayerObject"] != null && viewData["isPlayerObject"].Value<bool>()) &&
                  viewData["ownerId"] != null && viewData["ownerId"].Value<int>() == player.Id))
                return;

            JArray root = message["data"] as JArray;
            if (root == null || root.Count == 0)
                return;
            JArray snapshot = root[0] as JArray;
            if (snapshot == null)
                return;

            // In server-bot rooms, positions sent by the client are ignored. The message only
            // binds the view, creates the server actor, or places the player at a spawn after a
            // respawn.
            if (IsTdmServerBotRoom(room))
            {
                if (player.ServerMovementViewId == 0)
                    BindServerPlayerView(player, viewId);
                if (player.ServerActor == null)
                {
                    EnsureServerPlayerActor(room, player, viewData);
                    if (player.ServerActor != null)
                        BroadcastServerPlayerState(room, player);
                }
                else if (player.AwaitingRespawnPosition)
                {
                    PlaceServerPlayerAtSpawn(room, player);
                }
                return;
            }

            // Index 0 of the snapshot is skipped. The first entry tagged "v3" that has at least
            // three coordinates sets the position, and any later entries are ignored.
            for (int i = 1; i < snapshot.Count; i++)
            {
                JToken entry = snapshot[i];
                if ((string)entry["t"] != "v3")
                    continue;
                JArray coords = entry["v"] as JArray;
                if (coords == null || coords.Count < 3)
                    continue;
                player.Position = new Vector3(coords[0].Value<float>(), coords[1].Value<float>(), coords[2].Value<float>());
                player.HasPosition = true;
                player.PositionUpdatedAt = Time.unscaledTime;
                player.ServerMovementViewId = viewId;
                break;
            }
        }
    }
}

/*
 * Applies server-authoritative JSON messages to networked player and bot objects, which are looked
 * up by view id in MultiplayerNetwork.networkObjects. For a player state, the local player's own
 * view gets movement, ammo and vitals reconciliation. A remote view gets crouch presentation, a
 * transform update, a third-person weapon inventory and vitals. Other handlers pass on bot fire,
 * bot reload, fire results for owned weapons and bot health with hit markers, and handle remote
 * destroy. Remote destroy unregisters views and purges entries from the shared _latestSerialize
 * map, whose long keys carry the view id in their low 32 bits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TallaFen.TS;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        /// <summary>
        /// Routes one authoritative player snapshot either to the owning client's prediction and
        /// ammo state or to the remote presentation path, and both paths then apply vitals.
        /// </summary>
        private void HandleServerPlayerState(JObject msg)
        {
            // A view id of 0 means the field is absent, so it is dropped together with unknown ids
            // and destroyed objects.
            int viewId = (int) (msg["viewId"] ?? 0);
            if (viewId == 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject networkObject) || networkObject == null)
            {
                return;
            }

            var pos = msg["pos"] as JArray;
            var rot = msg["rot"] as JArray;
            var vel = msg["velocity"] as JArray;
            // Needs at least 3 position, 4 rotation and 3 velocity components; any extra elements
            // are ignored.
            if (pos == null || pos.Count < 3 || rot == null || rot.Count < 4 || vel == null || vel.Count < 3)
            {
                return;
            }

            Vector3 position = new Vector3(
                (float)pos[0], (float)pos[1], (float)pos[2]);
            // Components are taken in x, y, z, w order, as the Quaternion constructor expects.
            Quaternion rotation = new Quaternion(
                (float)rot[0], (float)rot[1], (float)rot[2], (float)rot[3]);
            Vector3 velocity = new Vector3(
                (float)vel[0], (float)vel[1], (float)vel[2]);

            int ackSeq = (int) (msg["ackSeq"] ?? 0);
            int stateSeq = (int) (msg["stateSeq"] ?? 0);
            // When the message leaves these out, grounded defaults to true and crouching defaults
            // to false.
            bool grounded = msg["grounded"] == null || (bool) msg["grounded"];
            bool crouching = msg["crouching"] != null && (bool) msg["crouching"];
            float pitch = (float) (msg["pitch"] ?? 0f);
            int vitalsSequence = (int) (msg["vitalsSeq"] ?? 0);
            // A non-positive vitals sequence means the message carries no vitals, so the player
            // counts as alive whatever "alive" says; for example, vitalsSeq 0 with alive false
            // gives true, and vitalsSeq 7 with alive false gives false.
            bool alive = vitalsSequence <= 0 || (msg["alive"] == null || (bool) msg["alive"]);

            NetworkView viewPhoton = networkObject.GetComponent<NetworkView>();
            // The owning client takes this branch and returns before the remote presentation code
            // below.
            if (viewPhoton != null && viewPhoton.isMine)
            {
                // A dead local player skips movement reconciliation but still receives ammo and
                // vitals.
                if (alive)
                {
                    var movementController = networkObject.GetComponent<PlayerMovementController>()
                        ?? networkObject.GetComponentInChildren<PlayerMovementController>(true);
                    if (movementController != null)
                    {
                        movementController.ApplyServerMovementState(position, rotation, velocity, ackSeq, stateSeq,
                            grounded, crouching, msg["landingImpact"] != null && (bool)msg["landingImpact"]);
                    }
                }

                bool ammoReset = msg["ammoReset"] != null && (bool) msg["ammoReset"];
                var weaponManager = networkObject.GetComponent<PlayerWeaponManager>()
                    ?? networkObject.GetComponentInChildren<PlayerWeaponManager>(true);
                if (weaponManager != null)
                {
                    var weaponAmmo = msg["weaponAmmo"] as JArray;
                    if (weaponAmmo != null)
                    {
                        // Entries are [weaponId, ammo, stash, reloadStart]; a missing stash or
                        // reloadStart is passed as -1, and entries with fewer than 2 elements are
                        // skipped.
                        foreach (JArray entry in weaponAmmo)
                        {
                            if (entry == null || entry.Count < 2)
                            {
                                continue;
                            }
                            int weaponId = (int) entry[0];
                            int ammo = (int) entry[1];
                            int stash = entry.Count > 2 ? (int) entry[2] : -1;
                            int reloadStart = entry.Count > 3 ? (int) entry[3] : -1;
                            var weapon = weaponManager.GetWeaponComponentById(weaponId);
                            if (weapon != null)
                            {
                                // While a weapon is reloading, its snapshot is ignored unless the
                                // server flagged an ammo reset.
                                if (!ammoReset && weapon.isReloading)
                                {
                                    continue;
                                }
                                weapon.ApplyServerAmmoSnapshot(ammo, stash, ammoReset, reloadStart);
                            }
                        }
                    }
                }

                ApplyServerPlayerVitalsFromState(networkObject, msg, vitalsSequence);
                return;
            }

            // Position and crouch are updated only for living remote players; the inventory and
            // vitals below are applied either way.
            if (alive)
            {
                NetworkTransformView[] networkViews = networkObject.GetComponentsInChildren<NetworkTransformView>(true);
                var remoteMove = networkObject.GetComponent<PlayerMovementController>()
                    ?? networkObject.GetComponentInChildren<PlayerMovementController>(true);
                if (remoteMove != null)
                {
                    remoteMove.ApplyServerCrouchPresentation(crouching, grounded, rotation, velocity, pitch);
                }

                // Only the first non-null transform view that synchronizes position receives the
                // state; if there is none, the object's transform is snapped directly to the
                // server pose.
                bool handled = false;
                for (int i = 0; i < networkViews.Length; i++)
                {
                    if (networkViews[i] == null)
                    {
                        continue;
                    }
                    if (networkViews[i].m_SynchronizePosition)
                    {
                        networkViews[i].ApplyServerState(position, rotation, velocity, stateSeq);
                        handled = true;
                        break;
                    }
                }
                if (!handled)
                {
                    networkObject.transform.SetPositionAndRotation(position, rotation);
                }
            }

            // thirdPerson may be null here; the inventory snapshot then returns without doing
            // anything.
            var thirdPerson = networkObject.GetComponent<PlayerThirdPersonController>()
                ?? networkObject.GetComponentInChildren<PlayerThirdPersonController>(true);
            ApplyServerWeaponInventorySnapshot(msg, thirdPerson);
            ApplyServerPlayerVitalsFromState(networkObject, msg, vitalsSequence);
        }

        /// <summary>
        /// Forwards health, armor, death and kill-attribution fields to PlayerStats, but only when
        /// the message carries a positive vitals sequence. Defaults are health 100, armor 0, weapon
        /// id -1 and weapon name "Weapon". Death is reported only when "alive" is present and
        /// false, and an empty assist nickname becomes null.
        /// </summary>
        static void ApplyServerPlayerVitalsFromState(GameObject playerObject, JObject msg, int vitalsSequence)
        {
            if (vitalsSequence <= 0)
            {
                return;
            }

            var stats = playerObject.GetComponent<PlayerStats>()
                ?? playerObject.GetComponentInChildren<PlayerStats>(true);
            if (stats == null)
            {
                return;
            }

            int killerId = (int) (msg["attackerId"] ?? 0);
            int assistId = (int) (msg["assistId"] ?? 0);
            string assistName = (string) msg["assistNickname"];

            stats.SyncServerPlayerVitalsRpc(
                (int) (msg["health"] ?? 100),
                (int) (msg["armor"] ?? 0),
                msg["alive"] != null && !(bool) msg["alive"],
                killerId,
                (int) (msg["weaponId"] ?? -1),
                (string) msg["weaponName"] ?? "Weapon",
                msg["headshot"] != null && (bool) msg["headshot"],
                msg["wallbang"] != null && (bool) msg["wallbang"],
                (int) (msg["damageDealtByKiller"] ?? 0),
                (int) (msg["damageDealtToKiller"] ?? 0),
                assistId,
                string.IsNullOrEmpty(assistName) ? null : assistName,
                vitalsSequence);
        }

        /// <summary>
        /// Converts weaponAmmo into parallel arrays for the third-person controller. Unlike the
        /// owning-client path, this one needs at least 3 elements per entry and reads the reload
        /// value from index 4. For example, [[1,30,90],[2,5],[3,12,24,0,1500]] gives count 2, ids
        /// {1,3}, and reload {-1,1500}; array slots past count stay unused.
        /// </summary>
        static void ApplyServerWeaponInventorySnapshot(JObject msg, PlayerThirdPersonController thirdPerson)
        {
            if (thirdPerson == null || !(msg["weaponAmmo"] is JArray weaponAmmo))
            {
                return;
            }

            int[] ids = new int[weaponAmmo.Count];
            int[] ammo = new int[weaponAmmo.Count];
            int[] stash = new int[weaponAmmo.Count];
            int[] reload = new int[weaponAmmo.Count];
            // New int arrays start at 0, so each reload slot is preset to -1 to mean no reload
            // value.
            for (int i = 0; i < reload.Length; i++)
            {
                reload[i] = -1;
            }
            int count = 0;
            foreach (JArray entry in weaponAmmo)
            {
                if (entry == null || entry.Count < 3)
                {
                    continue;
                }
                ids[count] = (int) entry[0];
                ammo[count] = (int) entry[1];
                stash[count] = (int) entry[2];
                if (entry.Count >= 5)
                {
                    reload[count] = (int) entry[4];
                }
                count++;
            }

            thirdPerson.ApplyServerWeaponInventorySnapshot(ids, ammo, stash, reload, count,
                msg["infiniteWeaponReserve"] != null && (bool) msg["infiniteWeaponReserve"]);
        }

        /// <summary>
        /// Plays a bot's third-person fire effect and ignores messages with a missing view id or a
        /// negative weapon id.
        /// </summary>
        private void HandleServerBotFire(JObject msg)
        {
            int viewId = (int) (msg["viewId"] ?? 0);
            int weaponId = (int) (msg["weaponId"] ?? -1);
            if (viewId == 0 || weaponId < 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject networkObject)
                || networkObject == null)
            {
                return;
            }

            var thirdPerson = networkObject.GetComponent<PlayerThirdPersonController>()
                ?? networkObject.GetComponentInChildren<PlayerThirdPersonController>(true);
            if (thirdPerson == null)
            {
                return;
            }

            thirdPerson.ThirdPersonBotFireWeapon(weaponId);
        }

        private void HandleServerBotReload(JObject msg)
        {
            int viewId = (int) (msg["viewId"] ?? 0);
            if (viewId == 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject networkObject) || networkObject == null)
            {
                return;
            }

            var thirdPerson = networkObject.GetComponent<PlayerThirdPersonController>()
                ?? networkObject.GetComponentInChildren<PlayerThirdPersonController>(true);
            if (thirdPerson == null)
            {
                return;
            }

            // "reloading" true starts the reload animation; a false or missing value finishes it.
            if ((bool) (msg["reloading"] ?? false))
            {
                thirdPerson.ThirdPersonReload();
            }
            else
            {
                thirdPerson.FinishReload();
            }
        }

        /// <summary>
        /// Passes a server fire verdict to the matching weapon on an object this client owns. A
        /// missing ammo value defaults to -1, which fails the ammo &lt; 0 check and drops the
        /// message.
        /// </summary>
        private void HandleServerPlayerFireResult(JObject msg)
        {
            int viewId = (int) (msg["viewId"] ?? 0);
            int weaponId = (int) (msg["weaponId"] ?? -1);
            int seq = (int) (msg["seq"] ?? 0);
            int pelletIndex = (int) (msg["pelletIndex"] ?? 0);
            int ammo = (int) (msg["ammo"] ?? -1);
            bool accepted = msg["accepted"] != null && (bool) msg["accepted"];
            string reason = (string) msg["reason"];
            int retryAfterMs = (int) (msg["retryAfterMs"] ?? 0);
            GameObject networkObjectGo;
            if (viewId == 0 || weaponId < 0 || ammo < 0
                || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out networkObjectGo)
                || networkObjectGo == null)
            {
                return;
            }

            NetworkView pv = networkObjectGo.GetComponent<NetworkView>();
            if (pv == null || !pv.isMine)
            {
                return;
            }

            var weaponManager = networkObjectGo.GetComponent<PlayerWeaponManager>()
                ?? networkObjectGo.GetComponentInChildren<PlayerWeaponManager>(true);
            var weapon = weaponManager != null ? weaponManager.GetWeaponComponentById(weaponId) : null;
            if (weapon == null)
            {
                return;
            }

            weapon.ApplyServerFireResult(seq, pelletIndex, ammo, accepted, reason, retryAfterMs);
        }

        /// <summary>
        /// Sets a bot's health and gives the local player hit feedback when the local player was
        /// the attacker.
        /// </summary>
        private void HandleServerBotHealth(JObject msg)
        {
            int viewId = (int) (msg["viewId"] ?? 0);
            if (viewId == 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject networkObject) || networkObject == null)
            {
                return;
            }

            var stats = networkObject.GetComponent<PlayerStats>()
                ?? networkObject.GetComponentInChildren<PlayerStats>(true);
            // Health is written only to objects flagged as server-controlled bots and is clamped
            // to 0..100, so 130 becomes 100 and a missing value becomes 0.
            if (stats != null && stats.IsServerControlledBot)
            {
                stats.PlayerHealth = Mathf.Clamp((int) (msg["health"] ?? 0), 0, 100);
            }

            int attackerId = (int) (msg["attackerId"] ?? 0);
            // The attacker check does not depend on whether the target had PlayerStats, so hit
            // markers still show when the health update above was skipped.
            if (MultiplayerNetwork.player != null && attackerId == MultiplayerNetwork.player.ID)
            {
                bool headshot = msg["headshot"] != null && (bool) msg["headshot"];
                var wallbang = msg["wallbang"] != null && (bool) msg["wallbang"];
                if (InGameUI.instance != null)
                {
                    InGameUI.instance.DoHitMarker(headshot, wallbang);
                }

                // The local player's object comes from TagObject; if it has no PlayerStats, no hit
                // is counted.
                GameObject attackerObject = MultiplayerNetwork.player.TagObject as GameObject;
                if (attackerObject != null)
                {
                    var attackerStats = attackerObject.GetComponent<PlayerStats>()
                        ?? attackerObject.GetComponentInChildren<PlayerStats>(true);
                    if (attackerStats == null)
                    {
                        return;
                    }
                    attackerStats.AddHit();
                }
            }
        }

        /// <summary>
        /// Returns the fallback for a null message, a missing key, a JSON null, or a token that
        /// throws when converted to int.
        /// </summary>
        private static int ReadMsgInt(JObject msg, string key, int fallback = 0)
        {
            if (msg == null)
            {
                return fallback;
            }
            var token = msg[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }
            try
            {
                return (int) token;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Removes a networked object the server reports as destroyed; missing ids read as 0
        /// through ReadMsgInt.
        /// </summary>
        private void HandleRemoteDestroy(JObject msg)
        {
            int viewId = ReadMsgInt(msg, "viewId");
            int ownerId = ReadMsgInt(msg, "ownerId");
            string reason = msg["reason"]?.ToString() ?? "";

            if (MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject go) && go != null)
            {
                NetworkView pv = go.GetComponent<NetworkView>();
                MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteDestroy: viewId={viewId} obj='{go.name}' " +
                    $"pvOwnerId={(pv != null ? (int?) pv.ownerId : null)} msgOwnerId={ownerId} reason='{reason}'");
                // Every NetworkView in the hierarchy, including inactive ones, is unregistered
                // before the object is destroyed.
                foreach (var view in go.GetComponentsInChildren<NetworkView>(true))
                {
                    UnregisterView(view);
                }
                PurgeSerializeForView(viewId);
                // Objects go back through the network object pool when one exists; otherwise they
                // are destroyed outright.
                if (MultiplayerNetwork.ObjectPool != null)
                {
                    MultiplayerNetwork.ObjectPool.Destroy(go);
                }
                else
                {
                    Destroy(go);
                }
                MultiplayerNetwork.networkObjects.Remove(viewId);
            }
            else
            {
                // When the object is already gone, the view id is still unregistered and its
                // serialize entries purged.
                MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteDestroy: viewId={viewId} already gone " +
                    $"(ownerId={ownerId}, reason='{reason}')");
                UnregisterView(viewId);
                PurgeSerializeForView(viewId);
            }
        }

        /// <summary>
        /// Removes every cached serialize entry whose key's low 32 bits equal the view id; for
        /// example, key 0x0000000300000009 matches view 9. Matching keys are collected first and
        /// then removed one by one. View id 0 and an empty cache return at once.
        /// </summary>
        private static void PurgeSerializeForView(int viewId)
        {
            if (viewId == 0 || _latestSerialize.IsEmpty)
            {
                return;
            }
            var keysToRemove = new List<long>();
            foreach (var kvp in _latestSerialize)
            {
                int low = (int) (kvp.Key & 0xFFFFFFFFL);
                if (low == viewId)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            for (int i = 0; i < keysToRemove.Count; i++)
            {
                _latestSerialize.TryRemove(keysToRemove[i], out _);
            }
        }

        /// <summary>
        /// Ordinal string match that returns true for four combat-related RPC method names.
        /// </summary>
        private static bool IsCombatPriorityRpc(string method)
        {
            return method == "OnPlayerKilled"
                || method == "ApplyPlayerDamage"
                || method == "PlayDeathSoundRPC"
                || method == "RPC_ShowKillfeedEntry";
        }

        /// <summary>
        /// Returns true for the two third-person weapon fire RPC names.
        /// </summary>
        private static bool IsTransientVisualRpc(string method)
        {
            return method == "ThirdPersonFireWeapon" || method == "ThirdPersonBotFireWeapon";
        }

        /// <summary>
        /// Returns true for the three footstep sound RPC names.
        /// </summary>
        private static bool IsLowPriorityRpc(string method)
        {
            return method == "PlayFootstepSoundNetwork"
                || method == "PlayBotFootstepSoundNetwork"
                || method == "PlayFootstepSoundNetwork1";
        }
    }
}

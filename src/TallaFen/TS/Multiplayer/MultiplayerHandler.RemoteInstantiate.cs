/*
 * Spawns networked objects announced by other clients or the server, and streams state updates to
 * bots that the server drives. HandleRemoteInstantiate drops messages that arrive outside a room,
 * that come from legacy server-bot owners, that duplicate a bot or that belong to the local
 * player. It then reuses or replaces whatever MultiplayerNetwork.networkObjects already holds
 * under the view id, builds the object from the pool or a resolved prefab, and assigns view and
 * owner ids to its NetworkViews. A negative owner id marks a bot: server bots get a player record
 * and a forced visible, server-driven state from InitializeServerBotVisual, while client bots are
 * registered and the UI is refreshed. HandleServerBotTransform only acts on objects that an
 * earlier instantiate already registered by view id.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        /// <summary>
        /// Runs its checks in a fixed order: room guard, bot classification, stale-bot cleanup,
        /// local-owner skip, view-id collision, creation, id assignment, registration, then
        /// bot-specific setup. Each early return leaves networkObjects unchanged for that message,
        /// except for the cleanup steps it has already done.
        /// </summary>
        private void HandleRemoteInstantiate(JObject msg)
        {
            if (!MultiplayerNetwork.inRoom)
            {
                var prefabName = msg["prefab"]?.ToString() ?? "?";
                Debug.LogWarning($"[MultiplayerHandler] gn_instantiate ignored — not in room prefab={prefabName}");
                return;
            }

            // The prefab name may be null here. A null name then reaches the pool and
            // ResolveRemotePrefab unchanged.
            string prefabNameValue = msg["prefab"]?.ToString();
            int viewId = ReadMsgInt(msg, "viewId");
            int ownerId = ReadMsgInt(msg, "ownerId");
            int localPlayerId = MultiplayerNetwork.player.ID;

            // This runs before every skip check below, so it still happens for messages that are
            // later dropped.
            EnsureBotOwnerRegistered(msg);

            JArray posArr = msg["pos"] as JArray;
            JArray rotArr = msg["rot"] as JArray;
            // A missing or short "pos" array leaves the origin, and a "rot" array with fewer than
            // four items leaves identity. The later repositioning of existing objects checks
            // posArr again, so a missing position never moves them to the origin.
            Vector3 pos = Vector3.zero;
            if (posArr != null && posArr.Count >= 3)
            {
                pos = new Vector3(posArr[0].Value<float>(), posArr[1].Value<float>(), posArr[2].Value<float>());
            }
            Quaternion rot = Quaternion.identity;
            if (rotArr != null && rotArr.Count >= 4)
            {
                // Components are read in x, y, z, w order. For example [0,0.7071,0,0.7071] is a
                // 90° turn about Y.
                rot = new Quaternion(rotArr[0].Value<float>(), rotArr[1].Value<float>(), rotArr[2].Value<float>(), rotArr[3].Value<float>());
            }

            string ownerUserIdMsg = msg["ownerUserId"]?.ToString();
            // A message counts as a server bot if it sets the isServerBot flag, or if its
            // ownerUserId starts with the "__srv_bot_" prefix.
            bool isServerBotPayload = (msg["isServerBot"]?.Value<bool>() ?? false) ||
                                      (!string.IsNullOrEmpty(ownerUserIdMsg) && ownerUserIdMsg.StartsWith("__srv_bot_", StringComparison.Ordinal));
            bool isServerBotSpawn = isServerBotPayload;
            if (!isServerBotSpawn)
            {
                // Without the server-bot flag, an owner id at or below -9100000 is treated as a
                // legacy server bot. Such a message is dropped only while bots are enabled in the
                // room; otherwise it goes on down the normal path.
                bool legacyServerBotOwnerId = ownerId <= -9100000 ||
                                              (!string.IsNullOrEmpty(ownerUserIdMsg) && ownerUserIdMsg.StartsWith("__srv_bot_", StringComparison.Ordinal));
                if (legacyServerBotOwnerId && BotNavSync.IsBotsEnabledInRoom())
                {
                    MultiplayerLog.Verbose(
                        $"[MultiplayerHandler] HandleRemoteInstantiate: skip legacy server bot ownerId={ownerId}");
                    return;
                }
            }

            // Client-side bots: a negative owner id, not a server bot, with bots enabled. At most
            // one object per bot owner is kept.
            if (ownerId < 0 && !isServerBotSpawn && BotNavSync.IsBotsEnabledInRoom())
            {
                // On the master client, a bot that already has a live root is not spawned a second
                // time.
                if (MultiplayerNetwork.isMasterClient && BotNavSync.HasLiveBotRoot(ownerId))
                {
                    MultiplayerLog.Verbose(
                        $"[MultiplayerHandler] HandleRemoteInstantiate: skip duplicate client bot ownerId={ownerId} viewId={viewId} (master already has root)");
                    return;
                }

                // Finds the first tracked object with this owner that carries PlayerStats or
                // ClientBotController. Other objects of the same owner are ignored.
                GameObject sameOwnerObject = null;
                int sameOwnerViewId = 0;
                foreach (var kvp in MultiplayerNetwork.networkObjects)
                {
                    var go = kvp.Value;
                    if (go == null) continue;
                    NetworkView nv = go.GetComponent<NetworkView>();
                    if (nv == null || nv.ownerId != ownerId) continue;
                    if (go.GetComponent<PlayerStats>() == null && go.GetComponent<ClientBotController>() == null) continue;

                    // The same view id means the bot already exists. It is moved only if the
                    // message had a position, then re-registered, and no new object is made.
                    if (nv.viewID == viewId)
                    {
                        if (posArr != null && posArr.Count >= 3)
                        {
                            go.transform.SetPositionAndRotation(pos, rot);
                        }
                        RegisterClientBotFromInstantiateMsg(msg, ownerId, go);
                        return;
                    }

                    // A different view id marks the found object as stale. The break means only
                    // the first match is replaced per message.
                    sameOwnerObject = go;
                    sameOwnerViewId = nv.viewID;
                    break;
                }

                if (sameOwnerObject != null)
                {
                    MultiplayerLog.Verbose(
                        $"[MultiplayerHandler] HandleRemoteInstantiate: replace stale bot ownerId={ownerId} oldView={sameOwnerViewId} newView={viewId}");
                    // Objects go back to the pool when one exists, so pooled instances are not
                    // destroyed outright.
                    if (MultiplayerNetwork.ObjectPool != null)
                    {
                        MultiplayerNetwork.ObjectPool.Destroy(sameOwnerObject);
                    }
                    else
                    {
                        Destroy(sameOwnerObject);
                    }
                    // A view id of 0 is never removed from the maps.
                    if (sameOwnerViewId != 0)
                    {
                        MultiplayerNetwork.networkObjects.Remove(sameOwnerViewId);
                        UnregisterView(sameOwnerViewId);
                    }
                }
            }

            MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteInstantiate: prefab={prefabNameValue}, viewId={viewId}, ownerId={ownerId}, localPlayerId={localPlayerId}");

            // This check comes after the bot cleanup, so that cleanup can still have run for a
            // message that is skipped here.
            if (ownerId == localPlayerId)
            {
                MultiplayerLog.Verbose("[MultiplayerHandler] HandleRemoteInstantiate: пропуск — этот объект принадлежит локальному игроку (ownerId==localPlayerId)");
                return;
            }

            // A view id that is already in use is either reused (same owner) or freed (different
            // owner) before a new object is created.
            if (MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject existing))
            {
                // A destroyed Unity object compares equal to null, so dead entries are dropped and
                // spawning goes on.
                if (existing == null)
                {
                    MultiplayerNetwork.networkObjects.Remove(viewId);
                    MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteInstantiate: очищена мёртвая запись viewId={viewId}");
                }
                else
                {
                    NetworkView existingNv = existing.GetComponent<NetworkView>();
                    // Same owner: sync the pose and keep the object. A server bot gets its visuals
                    // refreshed without a life-state reset, because false is passed.
                    if (existingNv != null && existingNv.ownerId == ownerId)
                    {
                        if (posArr != null && posArr.Count >= 3)
                        {
                            existing.transform.SetPositionAndRotation(pos, rot);
                        }
                        if (isServerBotSpawn)
                        {
                            InitializeServerBotVisual(msg, ownerId, existing, false);
                        }
                        MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteInstantiate: viewId={viewId} уже есть (owner={ownerId}) — синх pos/rot, skip spawn");
                        return;
                    }
                    // Different owner: the old object is destroyed and unregistered, then a fresh
                    // one is spawned under this view id.
                    Debug.LogWarning($"[MultiplayerHandler] HandleRemoteInstantiate: viewId={viewId} занят другим owner ({existingNv?.ownerId} vs {ownerId}), пересоздаём");
                    if (MultiplayerNetwork.ObjectPool != null)
                    {
                        MultiplayerNetwork.ObjectPool.Destroy(existing);
                    }
                    else
                    {
                        Destroy(existing);
                    }
                    MultiplayerNetwork.networkObjects.Remove(viewId);
                    UnregisterView(viewId);
                }
            }

            // The pool is tried first. ResolveRemotePrefab is the fallback when there is no pool
            // or the pool returns null, and an unresolved prefab aborts the spawn with nothing
            // registered.
            GameObject go2 = null;
            if (MultiplayerNetwork.ObjectPool != null)
            {
                go2 = MultiplayerNetwork.ObjectPool.Instantiate(prefabNameValue, pos, rot);
            }
            if (go2 == null)
            {
                GameObject prefab = ResolveRemotePrefab(prefabNameValue);
                if (prefab == null)
                {
                    Debug.LogError("[MultiplayerHandler] Remote instantiate: prefab '" + prefabNameValue + "' not found!");
                    return;
                }
                go2 = Instantiate(prefab, pos, rot);
            }

            // Named after the owner's nickname when it is known and not empty; otherwise the
            // prefab name plus "(Clone)".
            if (MultiplayerNetwork.allPlayers.TryGetValue(ownerId, out MultiplayerPlayer ownerMp) && ownerMp != null && !string.IsNullOrEmpty(ownerMp.NickName))
            {
                go2.name = ownerMp.NickName;
            }
            else
            {
                go2.name = prefabNameValue + "(Clone)";
            }

            NetworkView nvComp = go2.GetComponent<NetworkView>();
            if (nvComp == null)
            {
                nvComp = go2.AddComponent<NetworkView>();
            }
            nvComp.viewID = viewId;
            nvComp.ownerId = ownerId;
            // Instantiation data is set only when the message carries a JSON array; anything else
            // gives null.
            nvComp.instantiationData = msg["instantiationData"] is JArray instantiationData ? DeserializeRPCParams(instantiationData) : null;
            JArray subViewIds = msg["subViewIds"] as JArray;
            // Child views take subViewIds in the order GetComponentsInChildren returns them,
            // skipping the root, which that call also returns. Example: ids [501,502] with child
            // views A, B, C gives A=501 and B=502, while C keeps its own ids.
            if (subViewIds != null && subViewIds.Count > 0)
            {
                NetworkView[] allNv = go2.GetComponentsInChildren<NetworkView>(true);
                int si = 0;
                foreach (NetworkView nv in allNv)
                {
                    if (nv == nvComp) continue;
                    if (si >= subViewIds.Count) break;
                    nv.ownerId = ownerId;
                    nv.viewID = subViewIds[si].Value<int>();
                    nv.RebuildObservedComponentsIfNeeded();
                    si++;
                }
            }
            // The root's observed components are rebuilt after its own ids are set.
            nvComp.RebuildObservedComponentsIfNeeded();

            // Every transform-sync component, inactive ones included, starts from the spawn pose
            // in the message.
            NetworkTransformView[] ntvList = go2.GetComponentsInChildren<NetworkTransformView>(true);
            foreach (NetworkTransformView ntv in ntvList)
            {
                ntv.InitializeNetworkState(pos, rot);
            }

            // The object is registered before the RPC caches are refreshed on every NetworkView,
            // root included.
            MultiplayerNetwork.networkObjects[viewId] = go2;
            foreach (NetworkView nv in go2.GetComponentsInChildren<NetworkView>(true))
            {
                nv.RefreshRpcMonoBehaviourCache();
            }

            // TagObject is linked only when the spawned object or a child carries PlayerStats.
            if (MultiplayerNetwork.allPlayers.TryGetValue(ownerId, out MultiplayerPlayer owner) && owner != null)
            {
                PlayerStats ps = go2.GetComponent<PlayerStats>();
                if (ps == null)
                {
                    ps = go2.GetComponentInChildren<PlayerStats>();
                }
                if (ps != null)
                {
                    owner.TagObject = go2;
                }
            }

            MultiplayerLog.Verbose($"[MultiplayerHandler] HandleRemoteInstantiate: ✅ успешно создан объект viewId={viewId}, prefab={prefabNameValue}, ownerId={ownerId}, позиция={pos}");

            if (ownerId < 0)
            {
                // A server bot is known from the message, or from BotNavSync when the message
                // lacks the markers.
                if (isServerBotSpawn || BotNavSync.IsServerBotActor(ownerId))
                {
                    InitializeServerBotVisual(msg, ownerId, go2, true);
                    // The UI refresh is deferred by setting a pending flag and a due time 0.2 s
                    // ahead in unscaled time. For example, Time.unscaledTime 10.0 gives a due time
                    // of 10.2, and pausing does not delay it.
                    _serverBotUiRefreshPending = true;
                    _serverBotUiRefreshAt = Time.unscaledTime + 0.2f;
                }
                else
                {
                    RegisterClientBotFromInstantiateMsg(msg, ownerId, go2);
                    MultiplayerTeams.UpdateTeams();
                    // UI errors are only logged, so RequestDedupeBotObjects still runs after a
                    // failed refresh.
                    try
                    {
                        InGameUI.instance?.OnPlayerListSynced();
                        if (InGameUI.instance?.TDMSpawnMenu != null && InGameUI.instance.TDMSpawnMenu.activeInHierarchy)
                        {
                            InGameUI.instance.InitializeTDMSpawnMenu();
                        }
                    }
                    catch (Exception botUiEx)
                    {
                        Debug.LogWarning("[MultiplayerHandler] Bot spawn UI refresh: " + botUiEx.Message);
                    }

                    BotNavSync.RequestDedupeBotObjects();
                }
            }
        }

        /// <summary>
        /// Builds or updates the bot's MultiplayerPlayer record from the message, then forces the
        /// object into a visible state that the server drives: client AI off, character controllers
        /// off, locomotion zeroed, weapons applied, renderers on. resetLifeState is true for a
        /// fresh spawn and false when an existing object is reused.
        /// </summary>
        private static void InitializeServerBotVisual(JObject msg, int ownerId, GameObject botObject, bool resetLifeState)
        {
            if (botObject == null)
            {
                return;
            }

            string ownerNick = msg["ownerNickname"]?.ToString();
            string ownerUserId = msg["ownerUserId"]?.ToString();
            MultiplayerTeams.Team team = ParseTeamFromInstantiateMsg(msg);

            MultiplayerPlayer mp = null;
            // A missing or null record is created, with the nickname "Bot" when the message has no
            // usable nickname.
            if (!MultiplayerNetwork.allPlayers.TryGetValue(ownerId, out mp) || mp == null)
            {
                mp = new MultiplayerPlayer(ownerId, string.IsNullOrWhiteSpace(ownerNick) ? "Bot" : ownerNick, false);
                MultiplayerNetwork.allPlayers[ownerId] = mp;
            }

            // A record that already exists keeps its nickname unless the message supplies a
            // non-blank one.
            if (!string.IsNullOrWhiteSpace(ownerNick))
            {
                mp.NickName = ownerNick;
            }
            // Loadout ids missing from the message are stored as -1, a missing userId as an empty
            // string, and the team as a byte.
            mp.CustomProperties["isBot"] = true;
            mp.CustomProperties["serverBot"] = true;
            mp.CustomProperties["userId"] = ownerUserId ?? "";
            mp.CustomProperties["team"] = (byte)team;
            int botPrimaryId = msg["botWeaponId"]?.Value<int>() ?? -1;
            int botPistolId = msg["botPistolId"]?.Value<int>() ?? -1;
            int botKnifeId = msg["botKnifeId"]?.Value<int>() ?? -1;
            mp.CustomProperties["shopPrimary"] = botPrimaryId;
            mp.CustomProperties["shopPistol"] = botPistolId;
            mp.CustomProperties["shopKnife"] = botKnifeId;
            mp.CustomProperties["shopGrenadeHE"] = msg["botGrenadeHeId"]?.Value<int>() ?? -1;
            mp.CustomProperties["shopGrenadeFlash"] = msg["botGrenadeFlashId"]?.Value<int>() ?? -1;
            mp.CustomProperties["shopGrenadeSmoke"] = msg["botGrenadeSmokeId"]?.Value<int>() ?? -1;
            mp.IsInactive = false;
            // Teams are recomputed after the record and its properties are filled in.
            MultiplayerTeams.UpdateTeams();
            mp.TagObject = botObject;
            // The room's player map is pointed at the same record when a room exists.
            if (MultiplayerNetwork.room != null)
            {
                MultiplayerNetwork.room.Players[ownerId] = mp;
            }

            PlayerStats botStats = botObject.GetComponent<PlayerStats>()
                ?? botObject.GetComponentInChildren<PlayerStats>(true);
            if (botStats != null)
            {
                botStats.IsClientBot = true;
                botStats.IsServerControlledBot = true;
                botStats.PlayerTeam = team;
                // Life state is reset only on a fresh spawn, so reusing an object does not reset a
                // living bot.
                if (resetLifeState)
                {
                    botStats.ResetAfterServerBotRespawn();
                }
                // Health defaults to 100 and is clamped to 0–100. For example, 150 becomes 100 and
                // -5 becomes 0. The bot is marked alive whatever the value.
                botStats.PlayerHealth = Mathf.Clamp(msg["botHealth"]?.Value<int>() ?? 100, 0, 100);
                botStats.isAlive = true;
            }

            PlayerThirdPersonController.IgnoreServerBotCollisions(null, botObject);

            // Local bot AI is stopped and disabled so it does not fight the server-driven updates.
            var clientBot = botObject.GetComponent<ClientBotController>();
            if (clientBot != null)
            {
                clientBot.StopBotNavigation();
                clientBot.enabled = false;
            }

            var controller = botStats != null
                ? botStats.PlayerThirdPersonController
                : botObject.GetComponent<PlayerThirdPersonController>();
            if (controller != null)
            {
                // Character controllers, inactive ones included, are disabled before the first
                // locomotion is applied.
                foreach (var charController in botObject.GetComponentsInChildren<CharacterController>(true))
                {
                    charController.enabled = false;
                }

                // Starts the bot standing: zero velocity, grounded, facing its current rotation,
                // not crouching.
                controller.ApplyServerBotLocomotion(
                    Vector3.zero,
                    true,
                    botObject.transform.rotation,
                    false);
                // A primary weapon is equipped only for a non-negative id, and without sending a
                // network message.
                if (botPrimaryId >= 0)
                {
                    controller.SetThirdPersonWeapon(botPrimaryId, sendNetwork: false);
                }
                ApplyServerWeaponInventorySnapshot(msg, controller);
                controller.RestoreLiveBodyAfterRespawn();
                controller.ShowPlayerModel(true);
            }

            // All renderers, inactive ones included, are forced on, with rendering no longer
            // forced off.
            foreach (var renderer in botObject.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                }
            }

            if (botStats != null)
            {
                // A negative or missing spawn-protection time becomes 0.
                botStats.ApplyServerSpawnProtection(
                    Mathf.Max(0f, msg["spawnProtectionRemaining"]?.Value<float>() ?? 0f));
            }
        }

        /// <summary>
        /// Applies one server state update to a registered bot: visibility for server-controlled
        /// living bots, spawn protection, inventory, pose through the first position-synchronising
        /// transform view, and locomotion.
        /// </summary>
        private void HandleServerBotTransform(JObject msg)
        {
            int viewId = msg["viewId"]?.Value<int>() ?? 0;
            // A missing or zero view id, an unknown view id or a destroyed object makes the
            // message a no-op.
            if (viewId == 0 || !MultiplayerNetwork.networkObjects.TryGetValue(viewId, out GameObject go) || go == null)
            {
                return;
            }

            JArray posArr = msg["pos"] as JArray;
            JArray rotArr = msg["rot"] as JArray;
            // Unlike instantiate, position and rotation are both required here; no defaults are
            // used.
            if (posArr == null || posArr.Count < 3 || rotArr == null || rotArr.Count < 4)
            {
                return;
            }

            Vector3 pos = new Vector3(
                posArr[0].Value<float>(),
                posArr[1].Value<float>(),
                posArr[2].Value<float>());
            Quaternion rot = new Quaternion(
                rotArr[0].Value<float>(),
                rotArr[1].Value<float>(),
                rotArr[2].Value<float>(),
                rotArr[3].Value<float>());
            Vector3 velocity = Vector3.zero;
            JArray velArr = msg["velocity"] as JArray;
            if (velArr != null && velArr.Count >= 3)
            {
                velocity = new Vector3(
                    velArr[0].Value<float>(),
                    velArr[1].Value<float>(),
                    velArr[2].Value<float>());
            }
            // Missing fields default to grounded, not crouching, and sequence number 0.
            bool grounded = msg["grounded"]?.Value<bool>() ?? true;
            bool crouching = msg["crouching"]?.Value<bool>() ?? false;
            float spawnProtection = Mathf.Max(
                0f,
                msg["spawnProtectionRemaining"]?.Value<float>() ?? 0f);
            int stateSeq = msg["stateSeq"]?.Value<int>() ?? 0;

            var botStats = go.GetComponent<PlayerStats>()
                ?? go.GetComponentInChildren<PlayerStats>(true);
            // Models and renderers are re-shown only for a living bot that is server-controlled.
            if (botStats != null && botStats.IsServerControlledBot && botStats.isAlive)
            {
                botStats.PlayerThirdPersonController?.ShowPlayerModel(true);
                foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                        renderer.forceRenderingOff = false;
                    }
                }
            }
            // Spawn protection is applied whenever stats exist, even for a dead bot.
            botStats?.ApplyServerSpawnProtection(spawnProtection);

            var controller = go.GetComponent<PlayerThirdPersonController>()
                ?? go.GetComponentInChildren<PlayerThirdPersonController>(true);
            ApplyServerWeaponInventorySnapshot(msg, controller);
            bool appliedState = false;
            NetworkTransformView[] ntvList = go.GetComponentsInChildren<NetworkTransformView>(true);
            // Only the first transform view that synchronises position gets the state.
            for (int i = 0; i < ntvList.Length; i++)
            {
                if (ntvList[i] == null || !ntvList[i].m_SynchronizePosition) continue;
                ntvList[i].ApplyServerState(pos, rot, velocity, stateSeq);
                appliedState = true;
                break;
            }
            // With no such view, the transform is set directly, so the pose is still applied.
            if (!appliedState)
            {
                go.transform.SetPositionAndRotation(pos, rot);
            }

            // Locomotion gets the same pose, velocity and crouch state as the transform view.
            controller?.ApplyServerBotLocomotion(velocity, grounded, rot, crouching, pos);
        }
    }
}

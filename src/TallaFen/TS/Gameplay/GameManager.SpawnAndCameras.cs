/*
 * Spawns the local player and keeps its cameras, audio listener and admin skin consistent around
 * each spawn. SpawnPlayer works out the team from the game mode, removes the previous local player
 * object, picks a weighted-random model, instantiates it over the network and then runs the camera
 * sequence: purge stray first-person cameras, activate the new player's gameplay camera, rebind
 * weapon cameras, and repeat that a frame later. One detached first-person rig is tracked in the
 * shared field _detachedLocalFpCameraRig, which registering, purging and camera activation all
 * read or reset. Admin skins are applied locally at spawn and, under a session or admin condition,
 * sent to every client by a buffered RPC. The stored SpawnModelIndex lets the default texture be
 * restored later.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TallaFen.TS.UI;
using TallaFen.TS.Player;
using TallaFen.TS.Multiplayer;
using Newtonsoft.Json;
using ExitGames.Client.Photon;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Shows the team spawn menu after a map loads. It does so only when spawning is allowed,
        /// the local player has no body in the world and the mode wants the team menu. Competitive
        /// matchmaking rooms and a blocking match-end UI return first.
        /// </summary>
        public void EnsureTeamSpawnMenuAfterMapLoad()
        {
            if (InGameUI.IsCompetitiveMatchmakingRoom() || IsMatchEndUiBlockingSpawn())
                return;

            if (!CanSpawn)
                return;

            if (IsLocalPlayerSpawnedInWorld())
                return;

            if (!ShouldShowTeamSpawnMenu())
                return;

            if (InGameUI.instance != null)
            {
                // Returns if either the TDM or DM spawn menu is already open, so a repeat call
                // does not reopen a visible menu.
                if ((InGameUI.instance.TDMSpawnMenu != null && InGameUI.instance.TDMSpawnMenu.activeSelf)
                    || (InGameUI.instance.DMSpawnMenu != null && InGameUI.instance.DMSpawnMenu.activeSelf))
                    return;
                InGameUI.instance.ShowSpawnMenu();
                return;
            }

            // Without an InGameUI instance the request goes out as an event, and whatever listens
            // for "ShowSpawnMenu" handles it.
            EventManager.TriggerEvent("ShowSpawnMenu");
        }

        /// <summary>
        /// Weighted random pick: chances are relative weights indexed in step with models, not
        /// probabilities that must sum to one. For example, chances {1, 3} give a total of 4.
        /// Random.value 0.5 yields point 2, which is not below 1, so it drops to 1; that is below
        /// 3, so models[1] is returned (a 75% outcome).
        /// </summary>
        private GameObject GetRandomPlayerModel(PlayerModelPair[] models, float[] chances, bool flyby = false)
        {
            float total = 0f;
            foreach (var chance in chances)
                total += chance;
            float randomPoint = Random.value * total;
            for (int i = 0; i < models.Length; i++)
            {
                if (randomPoint < chances[i])
                    return flyby ? models[i].flybyModel : models[i].gameModel;
                randomPoint -= chances[i];
            }
            // Reached when no weight caught the point. That happens with all-zero weights (total
            // 0, and 0 < 0 is false) or when Random.value returns exactly 1, which Unity allows.
            // The first model is the default.
            return flyby ? models[0].flybyModel : models[0].gameModel;
        }

        /// <summary>
        /// Same weighted walk as GetRandomPlayerModel, but it returns the index, so callers can
        /// fetch the prefab and also remember which entry was chosen for skin lookups.
        /// </summary>
        private int GetRandomPlayerModelIndex(PlayerModelPair[] models, float[] chances, bool flyby = false)
        {
            float total = 0f;
            foreach (var chance in chances)
                total += chance;
            float randomPoint = Random.value * total;
            for (int i = 0; i < models.Length; i++)
            {
                if (randomPoint < chances[i])
                    return i;
                randomPoint -= chances[i];
            }
            // Index 0 is the fallback for the same cases, so the model array needs at least one
            // entry or the caller's array access throws.
            return 0;
        }

        /// <summary>
        /// Uses the per-model admin texture when the index is in range and that entry has one.
        /// Otherwise, including the default index of -1, it falls back to AdminSkinFallbackTexture.
        /// </summary>
        private Texture2D ResolveAdminSkinTexture(PlayerModelPair[] modelArray, int modelIndex)
        {
            if (modelArray != null
                && modelIndex >= 0
                && modelIndex < modelArray.Length
                && modelArray[modelIndex].adminSkinTexture != null)
                return modelArray[modelIndex].adminSkinTexture;
            return AdminSkinFallbackTexture;
        }

        /// <summary>
        /// Public entry for other components; it runs the same admin-level checks as the spawn
        /// path.
        /// </summary>
        public void ApplyAdminSkinForPlayer(GameObject playerObject, string team, int userId, int modelIndex = -1)
        {
            ApplyAdminSkinIfNeeded(playerObject, team, userId, modelIndex);
        }

        /// <summary>
        /// Applies the admin texture to a player body only when the owner of its NetworkView
        /// resolves to admin level 1 or higher.
        /// </summary>
        private void ApplyAdminSkinIfNeeded(GameObject playerObject, string team, int userId, int modelIndex = -1)
        {

            var playerStats = playerObject.GetComponent<PlayerStats>();
            if (playerStats == null)
            {
                return;
            }

            var networkView = playerObject.GetComponent<NetworkView>();
            if (networkView == null || networkView.owner == null)
            {
                return;
            }

            // The admin level is resolved in up to three steps, and each step is consulted only
            // while the result is still 0 or below. First comes the owner's level, then the local
            // DevModAccess level if the owner is this client, then PlayerStatusManager's dev level
            // if the view is ours.
            int localAdmin = DevModAccess.GetPlayerAdminLevel(networkView.owner);

            if (localAdmin <= 0 && networkView.owner == MultiplayerNetwork.player)
                localAdmin = DevModAccess.AdminLevel;

            if (localAdmin <= 0 && networkView.isMine && PlayerStatusManager.Instance != null)
                localAdmin = PlayerStatusManager.Instance.DevAdminLevel;

            if (localAdmin < 1)
            {
                return;
            }

            PlayerModelPair[] modelArray = null;

            // Only the exact lowercase keys "red", "blue" and "none" map to a model array. Any
            // other string leaves it null and takes the warning path below.
            if (team == "red")
                modelArray = RedTeamPlayerModels;
            else if (team == "blue")
                modelArray = BlueTeamPlayerModels;
            else if (team == "none")
                modelArray = NoneTeamPlayerModels;

            if (modelArray == null || modelArray.Length == 0)
            {
                Debug.LogWarning($"[AdminSkin] Массив моделей для команды {team} пуст");
                return;
            }

            var adminSkin = ResolveAdminSkinTexture(modelArray, modelIndex);
            if (adminSkin == null)
            {
                return;
            }

            // Prefers the controller's own skin targets. The count it returns decides whether the
            // generic renderer pass runs.
            var tpc = playerStats.PlayerThirdPersonController ?? playerObject.GetComponentInChildren<PlayerThirdPersonController>(true);
            int replaced = 0;
            if (tpc != null)
                replaced = tpc.ApplyAdminSkinTexture(adminSkin);
            if (replaced == 0)
            {
                // Fallback when the controller replaced nothing: every SkinnedMeshRenderer under
                // the player gets the texture. Reading renderer.material gives each renderer its
                // own material instance, so the shared prefab materials are not changed.
                var renderers = playerObject.GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (var renderer in renderers)
                {
                    if (renderer?.material == null)
                        continue;
                    renderer.material.mainTexture = adminSkin;
                    replaced++;
                }
            }

            if (replaced == 0)
            {
                Debug.LogWarning("[AdminSkin] Не найдены рендеры (заполни AdminSkinTargetRenderers в ThirdPersonController)");
            }
        }

        /// <summary>Restores the default body texture of the local player.</summary>
        public void ClearLocalAdminSkinVisual()
        {
            // Needs a room and a local network player whose TagObject is a GameObject; otherwise
            // there is no body to restore.
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return;
            var playerObject = MultiplayerNetwork.player.TagObject as GameObject;
            if (playerObject == null)
                return;
            var playerStats = playerObject.GetComponent<PlayerStats>();
            if (playerStats == null)
                return;
            // Turns the team enum back into the string keys used by the model arrays. Anything
            // besides red and blue is treated as none.
            string team = playerStats.PlayerTeam == MultiplayerTeams.Team.red
                ? "red"
                : playerStats.PlayerTeam == MultiplayerTeams.Team.blue ? "blue" : "none";
            // SpawnModelIndex was stored during SpawnPlayer, so the default texture comes from the
            // same model entry that was spawned.
            RestorePlayerDefaultSkin(playerObject, team, playerStats.SpawnModelIndex);
        }

        /// <summary>
        /// Searches the prefab, including inactive children, for the first main texture, trying
        /// skinned renderers before plain mesh renderers. It reads sharedMaterial, so no material
        /// instance is created on the prefab.
        /// </summary>
        private static Texture2D ExtractDefaultBodyTexture(GameObject modelPrefab)
        {
            if (modelPrefab == null)
                return null;
            foreach (var r in modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var tex = r?.sharedMaterial?.mainTexture as Texture2D;
                if (tex != null)
                    return tex;
            }
            foreach (var r in modelPrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var tex = r?.sharedMaterial?.mainTexture as Texture2D;
                if (tex != null)
                    return tex;
            }
            return null;
        }

        private void RestorePlayerDefaultSkin(GameObject playerObject, string team, int modelIndex)
        {
            PlayerModelPair[] modelArray = null;
            // Unlike the admin apply path, any team other than red or blue uses the none array
            // here.
            if (team == "red")
                modelArray = RedTeamPlayerModels;
            else if (team == "blue")
                modelArray = BlueTeamPlayerModels;
            else
                modelArray = NoneTeamPlayerModels;
            // An index of -1, or one beyond the array, makes the restore do nothing.
            if (modelArray == null || modelIndex < 0 || modelIndex >= modelArray.Length)
                return;
            var defaultTex = ExtractDefaultBodyTexture(modelArray[modelIndex].gameModel);
            if (defaultTex == null)
                return;
            var playerStats = playerObject.GetComponent<PlayerStats>();
            var tpc = playerStats?.PlayerThirdPersonController
                ?? playerObject.GetComponentInChildren<PlayerThirdPersonController>(true);
            if (tpc == null)
                return;
            // The default texture goes through the same controller method as the admin skin, so
            // only the controller's own targets are reset. There is no renderer fallback here.
            tpc.ApplyAdminSkinTexture(defaultTex);
        }

        /// <summary>
        /// Team is lowercased first, and null or empty means "none". The mode rules below may still
        /// replace it.
        /// </summary>
        public void SpawnPlayer(string Team, Vector3? spawnPositionOverride = null)
        {
            Team = string.IsNullOrEmpty(Team) ? "none" : Team.ToLowerInvariant();

            // Bomb mode has no neutral side. The key comes from the network-assigned team, or else
            // the player's current team, and a result that is still "none" becomes "red".
            if (Team == "none" && IsBombGameMode())
            {
                var assigned = MultiplayerNetwork.assignedTeam;
                if (!string.IsNullOrEmpty(assigned))
                    Team = assigned.ToLowerInvariant();
                else
                    Team = TeamToSpawnKey(MultiplayerNetwork.player.GetTeam());
                if (Team == "none")
                    Team = "red";
            }

            if (Team == "none" || string.IsNullOrEmpty(Team))
            {
                if (IsStalkerGameModeActive())
                {
                    StalkerManager.TryAssignLocalSpawnTeam();
                    Team = StalkerManager.GetLocalSpawnTeamKey();
                }
            }

            // New2027 ignores the requested team: Santa spawns blue and everyone else spawns red.
            // Until the server has sent role state, the call returns without spawning and leaves
            // the old player in place.
            if (IsNew2027GameMode())
            {
                if (!New2027MadSantaMode.HasServerRoleState)
                {
                    Debug.LogWarning("[New2027] Spawn deferred until the server assigns Santa.");
                    return;
                }

                Team = New2027MadSantaMode.IsLocalSanta ? "blue" : "red";
            }

            // In bomb mode, a spawn during a running round becomes mid-round spectating unless the
            // dev bypass is on.
            if (!DevModMenuActions.DevForceSpawnBypass && IsBombGameMode() && BombManager.ShouldDeferMidRoundSpawn())
            {
                BombManager.EnterMidRoundJoinSpectator();
                return;
            }

            // Debug spectator mode records the team and death state and hands the view to the bomb
            // UI without creating a player.
            if (BombModeUIController.DebugSpectatorOnlyNoSpawn)
            {
                HasTeam = Team != "none";
                IsAlive = false;
                if (SceneCamera != null)
                    SceneCamera.SetActive(false);
                var ctrl = BombModeUIController.Resolve();
                if (ctrl != null)
                    ctrl.BeginDebugSpectatorObserve();
                return;
            }

            // Runs before the old player is removed and keeps nothing, so leftover rigs from
            // earlier lives are gone before new cameras appear.
            PurgeOrphanLocalFpCameras(null);

            // Destroy the old player first, then select the model.
            var oldPlayer = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null;
            if (oldPlayer != null)
            {
                // Tear down detached third-person camera before destroying the player.
                oldPlayer.GetComponent<PlayerMovementController>()?.DestroyDetachedCameraRig();
                // Kill only this instance's cameras — never Camera.allCameras (local map/bots/other players).
                DisableCamerasInHierarchy(oldPlayer);
                var networkView = oldPlayer.GetComponent<NetworkView>();
                // Destroy only if it's OUR player (safety check)
                if (networkView != null && networkView.isMine)
                {
                    MultiplayerNetwork.Destroy(oldPlayer);
                }
                else
                {
                    Debug.LogWarning($"[SpawnPlayer] ⚠️ Пропускаю удаление TagObject '{oldPlayer.name}' — объект не локальный (isMine={(networkView != null ? networkView.isMine.ToString() : "no NetworkView")})");
                }
                // Detach from the network player so the stale object is never destroyed again.
                if (MultiplayerNetwork.player != null)
                    MultiplayerNetwork.player.TagObject = null;
            }

            // NOW select the model (after old player is safely gone).
            GameObject selectedPlayerModel = null;
            // Index of the chosen model entry. It stays -1 when the team key matches none of the
            // three arrays, and it later becomes SpawnModelIndex and the admin-skin index.
            int similaritytest = -1;

            if (Team == "red")
            {
                similaritytest = GetRandomPlayerModelIndex(RedTeamPlayerModels, RedTeamModelChances);
                selectedPlayerModel = RedTeamPlayerModels[similaritytest].gameModel;
            }
            else if (Team == "blue")
            {
                similaritytest = GetRandomPlayerModelIndex(BlueTeamPlayerModels, BlueTeamModelChances);
                selectedPlayerModel = BlueTeamPlayerModels[similaritytest].gameModel;
            }
            else if (Team == "none")
            {
                similaritytest = GetRandomPlayerModelIndex(NoneTeamPlayerModels, NoneTeamModelChances);
                selectedPlayerModel = NoneTeamPlayerModels[similaritytest].gameModel;
            }

            // A dev override replaces both the prefab and the index, so skin lookups follow the
            // override.
            if (DevModMenu.TryResolveSpawnModelOverride(Team, out var devModel, out var devIdx))
            {
                selectedPlayerModel = devModel;
                similaritytest = devIdx;
            }

            // No model means no spawn. With an unmatched team key and no override, the method ends
            // here after the old player has already been removed.
            if (selectedPlayerModel != null)
            {
                Vector3 spawnPosition;
                Quaternion spawnRotation;
                // An explicit position spawns the player facing identity rotation. Otherwise a
                // spawn point is picked for the team, and a failed pick ends the method with the
                // old player already gone.
                if (spawnPositionOverride.HasValue)
                {
                    spawnPosition = spawnPositionOverride.Value;
                    spawnRotation = Quaternion.identity;
                }
                else if (!TryPickSpawnTransform(Team, out spawnPosition, out spawnRotation))
                {
                    return;
                }

                // During Stalker stages 3 and 4, whether active or in prep, and in New2027, the
                // position is not clamped to the team spawn zone.
                bool stalkerObserveSpawn = IsStalkerGameModeActive()
                    && StalkerManager.Resolve() != null
                    && (StalkerManager.Resolve().IsStage3Active()
                        || StalkerManager.Resolve().IsStage3Prep()
                        || StalkerManager.Resolve().IsStage4Active()
                        || StalkerManager.Resolve().IsStage4Prep());
                if (!stalkerObserveSpawn && !IsNew2027GameMode())
                {
                    BmMapZoneRegistry.Refresh();
                    BmMapZoneRegistry.ClampToTeamSpawn(Team, ref spawnPosition);
                }

                // The prefab is instantiated by its name, so it has to be registered under that
                // name with the network layer.
                GameObject player = MultiplayerNetwork.Instantiate(selectedPlayerModel.name, spawnPosition, spawnRotation, 0);

                var characterController = player.GetComponent<CharacterController>();
                if (characterController != null)
                    CharacterSpawnPlacement.PlaceFeetOnGround(player.transform, characterController, spawnPosition);
                // TagObject is set before the component checks, so even a prefab missing
                // components becomes the object the next spawn tears down.
                MultiplayerNetwork.player.TagObject = player;
                var playerStats = player.GetComponent<PlayerStats>();
                var localPlayerMovementController = player.GetComponent<PlayerMovementController>();

                if (playerStats == null || localPlayerMovementController == null)
                {
                    Debug.LogError("[SpawnPlayer] PlayerStats or PlayerMovementController missing on prefab");
                    return;
                }

                localPlayerMovementController.enabled = true;
                if (localPlayerMovementController.controller != null)
                    localPlayerMovementController.controller.enabled = true;
                localPlayerMovementController.ResetMovementOnSpawn();

                // The user id is read from the owner's "userId" custom property through its string
                // form. A missing or unparsable value leaves 0.
                int spawnUserId = 0;
                var spawnNetworkView = player.GetComponent<NetworkView>();
                if (spawnNetworkView != null && spawnNetworkView.owner != null
                    && spawnNetworkView.owner.CustomProperties != null)
                {
                    object uidRaw = spawnNetworkView.owner.CustomProperties["userId"];
                    if (uidRaw != null && int.TryParse(uidRaw.ToString(), out int uid))
                        spawnUserId = uid;
                }

                playerStats.SpawnModelIndex = similaritytest;
                ApplyAdminSkinIfNeeded(player, Team, spawnUserId, similaritytest);
                // The buffered RPC repeats the skin decision on every client, including clients
                // that join later, using the same team and model index.
                if (spawnNetworkView != null && (SessionManager.HasUserId || DevModAccess.AdminLevel >= 1))
                {
                    spawnNetworkView.RPC(nameof(PlayerThirdPersonController.RPC_ApplyAdminSkin), NetworkTargets.AllBuffered,
                        Team, spawnUserId, similaritytest);
                }

                // The camera setup order matters. Stray rigs are removed while the new player's
                // hierarchy is kept, the camera hierarchy is ensured, the gameplay camera is
                // activated, and weapon cameras then rebind to it. The coroutine repeats these
                // steps one frame later.
                PurgeOrphanLocalFpCameras(player.transform);
                localPlayerMovementController.EnsurePlayerCameraHierarchy();
                ActivateLocalGameplayCamera(player);
                RefreshLocalPlayerWeaponCameras(player);
                StartCoroutine(EnsureLocalCameraHierarchyNextFrame(localPlayerMovementController));
                if (IsBombGameMode())
                    BombManager.Instance?.ClearLocalBombActionLocksOnSpawn();

                localPlayerMovementController.PlayerWeaponHolder.gameObject.SetActive(true);
                PlayerWeaponManager localPlayerWeaponManager = player.GetComponent<PlayerWeaponManager>();
                localPlayerWeaponManager.enabled = true;
                localPlayerWeaponManager.skinsAppliedAtSpawn = false;
                player.GetComponent<PlayerInteractables>().enabled = true;
                // Enum.Parse is case-sensitive here, so the lowercase key must match a
                // MultiplayerTeams.Team member name exactly. Any other value throws before the
                // team is stored.
                MultiplayerTeams.Team parsedTeam = (MultiplayerTeams.Team)System.Enum.Parse(typeof(MultiplayerTeams.Team), Team);
                playerStats.PlayerTeam = parsedTeam;
                MultiplayerNetwork.player.SetTeam(parsedTeam);

                // Sync cached bot-nav teams with the new human spawn.
                if (MultiplayerNetwork.isMasterClient && BotNavSync.IsBotsEnabledInRoom()
                    && !BotNavSync.ShouldBlockBotRespawnDuringBmRound())
                {
                    // Only the master client resyncs bot teams, and not while a bomb-mode round is
                    // blocking bot respawns.
                    BotNavSync.SyncAllBotTeams();
                }

                playerStats.ApplyLocalRespawnStats();
                playerStats.RefreshSpawnProtectionVisual();

                // Team and user id go out as a buffered RPC, so clients that join later also
                // receive this player's team.
                int localUserId = SessionManager.ResolveUserId();
                if (playerStats.PlayerPhotonView != null)
                {
                    playerStats.PlayerPhotonView.RPC(nameof(PlayerStats.SyncPlayerTeam), NetworkTargets.AllBuffered, parsedTeam, localUserId);
                }

                // Bomb and TDM modes also report the chosen team key to the game server.
                if (IsBombGameMode() || IsTdmGameMode())
                    ReportTeamToGameServer(Team);
                if (IsBombGameMode())
                    PlayerThirdPersonController.ConfigureLivePlayerCollisions();

                EventManager.TriggerEvent("OnPlayerSpawn");
                // Adds an AudioListener if the player hierarchy has none. ReconcileAudioListeners
                // then runs now, and again a frame later through the camera coroutines.
                if (player.GetComponentsInChildren<AudioListener>(true).Length == 0)
                    player.AddComponent<AudioListener>();
                ReconcileAudioListeners();
                if (CurrentGameType != null)
                {
                    string gameTypeName = CurrentGameType.GameTypeLoadName;
                    // Bomb carrier state is refreshed only for these game type load names.
                    if (gameTypeName == "BM" || gameTypeName == "BMNO" || gameTypeName == "BombMode")
                    {
                        var bombMgr = FindAnyObjectByType<BombManager>();
                        if (bombMgr != null) bombMgr.RefreshLocalBombCarrierStateAfterSpawn();
                    }
                }
            }
        }

        /// <summary>
        /// Waits one frame before reconciling listeners. Objects destroyed this frame are only
        /// removed at the end of the frame, so this gives destroys and enables made during this
        /// frame time to take effect.
        /// </summary>
        private IEnumerator ReconcileAudioListenersNextFrame()
        {
            yield return null;
            ReconcileAudioListeners();
        }

        /// <summary>
        /// Second camera pass, one frame after spawn. If the passed controller was destroyed in the
        /// meantime, Unity's null check catches it and the local player is looked up again.
        /// </summary>
        private IEnumerator EnsureLocalCameraHierarchyNextFrame(PlayerMovementController movement)
        {
            yield return null;
            if (movement == null)
            {
                var lp = GetLocalPlayer();
                if (lp != null)
                    movement = lp.GetComponent<PlayerMovementController>();
            }
            if (movement != null)
            {
                movement.EnsurePlayerCameraHierarchy();
                ReconcileAudioListeners();
                // The camera steps use the network player's current TagObject, so they act on
                // whichever body is current after that frame.
                var localPlayerObj = MultiplayerNetwork.player != null
                    ? MultiplayerNetwork.player.TagObject as GameObject
                    : null;
                if (localPlayerObj != null)
                {
                    PurgeOrphanLocalFpCameras(localPlayerObj.transform);
                    ActivateLocalGameplayCamera(localPlayerObj);
                    RefreshLocalPlayerWeaponCameras(localPlayerObj);
                    var stats = localPlayerObj.GetComponent<PlayerStats>();
                    if (stats != null)
                        stats.RefreshSpawnProtectionVisual();
                }
            }
        }

        /// <summary>
        /// Only one detached rig is tracked. Registering a different rig destroys the previous one
        /// first, while registering the same rig again just keeps it.
        /// </summary>
        public void RegisterDetachedLocalFpCamera(Transform rig)
        {
            if (rig == null)
                return;
            if (_detachedLocalFpCameraRig != null && _detachedLocalFpCameraRig != rig)
                PurgeDetachedLocalFpCameras(null);
            _detachedLocalFpCameraRig = rig;
        }

        /// <summary>
        /// Forgets the tracked rig without destroying it. ActivateLocalGameplayCamera calls this
        /// once a gameplay camera is in place.
        /// </summary>
        public void ClearDetachedLocalFpCameraTracker()
        {
            _detachedLocalFpCameraRig = null;
        }

        /// <summary>
        /// Includes inactive children, so weapons that are not currently held also rebind their
        /// camera.
        /// </summary>
        private static void RefreshLocalPlayerWeaponCameras(GameObject playerRoot)
        {
            if (playerRoot == null)
                return;
            var weapons = playerRoot.GetComponentsInChildren<PlayerWeapon>(true);
            for (int i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] != null)
                    weapons[i].RefreshCameraFromMovement();
            }
        }

        /// <summary>
        /// Cameras are disabled and untagged before Destroy. Unity removes destroyed objects only
        /// at the end of the frame, and until then a camera tagged MainCamera could still be found
        /// as the main camera.
        /// </summary>
        private static void SafeDestroyFpCameraRig(GameObject go)
        {
            if (go == null)
                return;
            foreach (var cam in go.GetComponentsInChildren<Camera>(true))
            {
                if (cam == null)
                    continue;
                cam.enabled = false;
                cam.tag = "Untagged";
            }
            Destroy(go);
        }

        /// <summary>Destroy the tracked detached FP rig unless it belongs under the protected transform.</summary>
        public void PurgeDetachedLocalFpCameras(Transform protectUnder = null)
        {
            if (_detachedLocalFpCameraRig == null)
                return;
            var rig = _detachedLocalFpCameraRig;
            // The field is cleared before the protection checks, so a protected rig survives but
            // is no longer tracked.
            _detachedLocalFpCameraRig = null;
            if (rig == null)
                return;
            // A rig is kept when it is the protected transform or sits under it. It is also kept
            // when it is, or sits under, the PlayerCamera referenced by that player's movement
            // controller.
            if (protectUnder != null)
            {
                if (rig == protectUnder || rig.IsChildOf(protectUnder))
                    return;
                var movement = protectUnder.GetComponent<PlayerMovementController>();
                if (movement != null && movement.PlayerCamera != null
                    && (rig == movement.PlayerCamera || rig.IsChildOf(movement.PlayerCamera)))
                    return;
            }
            SafeDestroyFpCameraRig(rig.gameObject);
        }

        /// <summary>
        /// Disables every camera under the root, including inactive ones, but strips only the
        /// MainCamera tag. This way the old body cannot stay the main camera while it is still in
        /// the scene.
        /// </summary>
        private static void DisableCamerasInHierarchy(GameObject root)
        {
            if (root == null)
                return;

            foreach (var cam in root.GetComponentsInChildren<Camera>(true))
            {
                if (cam == null)
                    continue;
                cam.enabled = false;
                if (cam.CompareTag("MainCamera"))
                    cam.tag = "Untagged";
            }
        }

        /// <summary>
        /// Does nothing while the dev third-person view is active. Otherwise the tracked rig is
        /// purged first, then every active camera is checked by name. Only names containing
        /// "Weapon" or "PlayerCamera", or a root name containing "DeathCam", are candidates, and
        /// all matches ignore case.
        /// </summary>
        public void PurgeOrphanLocalFpCameras(Transform keepUnder)
        {
            if (DevModMenu.ThirdPersonViewActive)
                return;

            PurgeDetachedLocalFpCameras(keepUnder);

            var cams = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
            foreach (var cam in cams)
            {
                if (cam == null)
                    continue;
                // Anything under the kept player is left alone, so the new player's own cameras
                // are never purged here.
                if (keepUnder != null && cam.transform.IsChildOf(keepUnder))
                    continue;
                string camName = cam.gameObject.name;
                bool isWeaponCam = camName.IndexOf("Weapon", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool isPlayerCamera = camName.IndexOf("PlayerCamera", System.StringComparison.OrdinalIgnoreCase) >= 0;
                Transform camRoot = cam.transform.root;
                bool isDeathCam = camRoot.name.IndexOf("DeathCam", System.StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isWeaponCam && !isDeathCam && !isPlayerCamera)
                    continue;

                // A death camera loses its whole root hierarchy.
                if (isDeathCam)
                {
                    SafeDestroyFpCameraRig(camRoot.gameObject);
                    continue;
                }

                // A PlayerCamera whose root has no NetworkView is not part of a networked player,
                // so its whole root is destroyed.
                if (isPlayerCamera && camRoot.GetComponent<NetworkView>() == null)
                {
                    if (keepUnder == null || !cam.transform.IsChildOf(keepUnder))
                    {
                        SafeDestroyFpCameraRig(camRoot.gameObject);
                        continue;
                    }
                }

                // A camera inside our own networked player, when that player is not the kept root,
                // loses only its camera object, and the body stays. For example, a weapon camera
                // on a previous local body is removed, while a remote player's weapon camera,
                // whose view is not ours, survives.
                var networkView = camRoot.GetComponent<NetworkView>();
                if (networkView != null && networkView.isMine)
                {
                    if (keepUnder == null || camRoot != keepUnder)
                    {
                        SafeDestroyFpCameraRig(cam.gameObject);
                        continue;
                    }
                }

                // Remaining weapon cameras with no networked root are destroyed. Cameras under
                // other clients' players are kept.
                if (networkView == null && camRoot.parent == null)
                    SafeDestroyFpCameraRig(cam.gameObject);
            }

        }

        /// <summary>
        /// Hides the scene camera, makes the given player's cameras live and marks one of them as
        /// MainCamera.
        /// </summary>
        public void ActivateLocalGameplayCamera(GameObject playerObject)
        {
            if (playerObject == null)
                return;
            var movement = playerObject.GetComponent<PlayerMovementController>();
            movement?.EnsurePlayerCameraHierarchy();

            if (SceneCamera != null)
                SceneCamera.SetActive(false);

            Camera gameplayCam = null;
            // Every camera under the player is activated, weapon cameras included. Among the
            // non-weapon cameras the highest depth wins and a tie goes to the later one; for
            // example, depths 0 and 1 pick the depth-1 camera.
            foreach (var cam in playerObject.GetComponentsInChildren<Camera>(true))
            {
                if (cam == null)
                    continue;
                bool isWeaponCam = cam.gameObject.name.IndexOf("Weapon", System.StringComparison.OrdinalIgnoreCase) >= 0;
                cam.gameObject.SetActive(true);
                cam.enabled = true;
                if (isWeaponCam)
                    continue;
                if (gameplayCam == null || cam.depth >= gameplayCam.depth)
                    gameplayCam = cam;
            }

            // Fallback when the player hierarchy has no non-weapon camera: the movement
            // controller's PlayerCamera, or the first camera beneath it.
            if (gameplayCam == null && movement != null && movement.PlayerCamera != null)
            {
                gameplayCam = movement.PlayerCamera.GetComponent<Camera>();
                if (gameplayCam == null)
                    gameplayCam = movement.PlayerCamera.GetComponentInChildren<Camera>(true);
            }

            if (gameplayCam != null)
            {
                gameplayCam.tag = "MainCamera";
                gameplayCam.enabled = true;
                gameplayCam.gameObject.SetActive(true);
            }

            // With a gameplay camera active, the detached rig is forgotten rather than destroyed,
            // and in bomb mode the awaiting-freeze-spawn flag from a mid-round join is cleared.
            ClearDetachedLocalFpCameraTracker();
            if (IsBombGameMode())
                BombManager.ClearAwaitingFreezeSpawnAfterMidRoundJoin();

            // Listener reconciliation runs a frame later so it sees the cameras enabled above.
            StartCoroutine(ReconcileAudioListenersNextFrame());
        }
    }
}

/*
 * Handles the client side of planting and defusing the bomb. It allows each action only in the
 * right server phase, times how long the local player holds the defuse input, and sends start,
 * cancel and request payloads to the game server, whose reply settles the outcome. It plays 3D
 * one-shot sounds for local and remote plant and defuse events, and a coroutine times the plant
 * "enter" beeps and stops when the plant hold ends. To place a planted bomb it casts a ray
 * straight down at the feet position. Map mesh or terrain hits are preferred over other solid
 * colliders, and a height limit rejects surfaces above the player. The shared fields
 * _wasHoldingDefuse, _defuseHoldAccumulated, IsDefuseLock and _awaitingDefuseResult carry the
 * defuse hold from frame to frame.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.AI;

namespace TallaFen.TS.Gameplay
{
    /// <summary>Авторитетная бомба на сервере; клиент — ввод и предсказание.</summary>
    public partial class BombManager : MonoBehaviour
    {
        /// <summary>
        /// True only when the current game type's load name is one of the three bomb-mode names.
        /// Returns false when there is no game manager or no game type.
        /// </summary>
        private static bool IsBombGameMode()
        {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
                return false;
            string n = GameManager.instance.CurrentGameType.GameTypeLoadName;
            return n == "BM" || n == "BMNO" || n == "BombMode";
        }

        private bool IsBombWeaponEquipped()
        {
            var mgr = PlayerWeaponManager.instance;
            if (mgr == null || mgr.CurrentWeapon == null || GameManager.instance == null)
                return false;
            GameObject held = mgr.CurrentWeapon;
            var pw = held.GetComponent<PlayerWeapon>();
            var move = GetLocalMovement();
            // The held object must be active, equipped and the bomb weapon. It must also belong
            // either to no movement controller or to the local player's, so a weapon owned by
            // another player's controller does not count.
            return held.activeInHierarchy && pw != null
                   && pw.isCurrentlyEquipped
                   && pw.IsBombWeaponForPlantMode()
                   && (pw.PlayerMovementController == null || pw.PlayerMovementController == move);
        }

        /// <summary>
        /// Fires the bomb weapon locally for the plant visual and invokes ThirdPersonBombPlant on
        /// the other clients. When a check fails it logs the reason and returns before anything
        /// plays.
        /// </summary>
        private static void PlayBombPlantAttackAnimation()
        {
            if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.CurrentWeapon == null)
            {
                BombPlantLog("anim skip: PlayerWeaponManager or CurrentWeapon null");
                return;
            }

            var pw = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw == null)
            {
                BombPlantLog("anim skip: no PlayerWeapon on CurrentWeapon");
                return;
            }
            if (!pw.IsBombWeaponForPlantMode())
            {
                BombPlantLog($"anim skip: not bomb slot (WeaponID={pw.WeaponID} type={pw.WeaponType1} BombWeaponID={GameManager.instance?.BombWeaponID})");
                return;
            }

            pw.WeaponFire();
            var tp = pw.PlayerMovementController?.PlayerThirdPersonController;
            if (tp?.ThirdPersonPhotonView != null)
                tp.ThirdPersonPhotonView.RPC(nameof(PlayerThirdPersonController.ThirdPersonBombPlant), NetworkTargets.Others);
            BombPlantLog($"anim: WeaponFire plant-visual WeaponID={pw.WeaponID} FireTrigger='{pw.FireTrigger}'");
        }

        /// <summary>
        /// Counts defuse hold time on the client. It sends gn_bomb_defuse_start when a hold begins,
        /// gn_bomb_defuse_cancel when the hold is released or the player leaves range, and
        /// gn_bomb_defuse_request once defuseHoldDuration is reached.
        /// </summary>
        protected virtual void UpdateDefuseHold()
        {
            // Outside a defuse-capable phase, or with no bomb planted, it clears all hold state
            // and hides the mobile button.
            if (!PhaseAllowsDefuse() || !GameManager.instance.IsBombPlanted)
            {
                ResetDefuseHoldState();
                UpdateMobileDefuseButton(false);
                return;
            }

            PlayerMovementController move = GetLocalMovement();
            // If no result has arrived 8 seconds of unscaled time after the request, the local
            // hold state is released so the player can start a new hold. Unscaled time means a
            // changed timeScale does not stretch this wait.
            if (_awaitingDefuseResult && Time.unscaledTime - _defuseRequestSentAt >= 8f)
            {
                _awaitingDefuseResult = false;
                _wasHoldingDefuse = false;
                _defuseHoldAccumulated = 0f;
                IsDefuseLock = false;
            }

            // The same in-range result decides whether the mobile button shows, so the button
            // appears only where defusing is possible.
            bool canDefuse = move != null && CanDefuse(move, defuseDistance);
            UpdateMobileDefuseButton(canDefuse);
            if (!canDefuse)
            {
                // A cancel is sent only after a real start, which IsDefuseLock marks, and never
                // while a request is pending.
                if (_wasHoldingDefuse && !_awaitingDefuseResult)
                {
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                    if (IsDefuseLock)
                        GameManager.instance?.SendGameServerPayload(new JObject { ["type"] = "gn_bomb_defuse_cancel" });
                }

                // While a request is pending, the hold flags are kept so the pending state is not
                // lost when the player steps out of range.
                if (!_awaitingDefuseResult)
                    _wasHoldingDefuse = false;
                if (!_awaitingDefuseResult)
                {
                    _defuseHoldAccumulated = 0f;
                    IsDefuseLock = false;
                }
                return;
            }

            // The keyboard key counts only in PC mode; the mobile hold button counts whenever the
            // UI reports it held.
            bool holdingDefuse = (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode() &&
                                  PlayerInputManager.PcKeyHeld(defuseKey))
                                 || (InGameUI.instance != null && InGameUI.instance.IsMobileDefuseHeld);

            // Once the request is sent, input is ignored until a result or the timeout clears
            // _awaitingDefuseResult. This return sits after the button update, so the button keeps
            // tracking range.
            if (_awaitingDefuseResult)
                return;

            if (holdingDefuse)
            {
                // On the first frame of a hold it resets the timer and sets the lock, then plays
                // sound and shows progress. The start payload carries the player's position so
                // other clients can place the click sound.
                if (!_wasHoldingDefuse)
                {
                    _wasHoldingDefuse = true;
                    _defuseHoldAccumulated = 0f;
                    DefuseStartTime = Time.time;
                    IsDefuseLock = true;
                    NotifyDefusingBomb();
                    PlayBombDefusePressSoundOnce();
                    BombModeUIController.Resolve()?.ShowBombPlantProgress(defuseHoldDuration);
                    if (GameManager.instance != null)
                    {
                        var payload = new JObject { ["type"] = "gn_bomb_defuse_start" };
                        AppendWorldPos(payload, move != null ? (Vector3?)move.transform.position : null);
                        GameManager.instance.SendGameServerPayload(payload);
                    }
                }

                // Uses scaled frame time. For example, with defuseHoldDuration 5 at 60 fps, about
                // 300 frames of continuous hold reach the threshold, and a release at any point
                // drops the count back to zero.
                _defuseHoldAccumulated += Time.deltaTime;
                BombModeUIController.Resolve()?.UpdateBombPlantProgress(_defuseHoldAccumulated, defuseHoldDuration);
                // The request goes out once, because the next frame returns early while
                // _awaitingDefuseResult is set.
                if (_defuseHoldAccumulated >= defuseHoldDuration)
                {
                    if (GameManager.instance != null)
                        GameManager.instance.SendGameServerPayload(new JObject { ["type"] = "gn_bomb_defuse_request" });

                    _awaitingDefuseResult = true;
                    _defuseRequestSentAt = Time.unscaledTime;
                }
            }
            else
            {
                if (_wasHoldingDefuse && !_awaitingDefuseResult)
                {
                    BombModeUIController.Resolve()?.HideBombPlantProgress();
                    if (IsDefuseLock && GameManager.instance != null)
                        GameManager.instance.SendGameServerPayload(new JObject { ["type"] = "gn_bomb_defuse_cancel" });
                }

                if (!_awaitingDefuseResult)
                {
                    _wasHoldingDefuse = false;
                    _defuseHoldAccumulated = 0f;
                    IsDefuseLock = false;
                }
            }
        }

        /// <summary>
        /// Forces the button hidden unless the layout is mobile (a real mobile platform or
        /// testMobileUI) and the local player is on the blue team. With the controls-scene bridge,
        /// the held flag is also cleared when hiding, so a hold cannot stay latched on a hidden
        /// button.
        /// </summary>
        private void UpdateMobileDefuseButton(bool visible)
        {
            var ui = InGameUI.instance;
            if (ui == null)
                return;
            var im = PlayerInputManager.instance;
            bool mobileLayout = Application.isMobilePlatform || (im != null && im.testMobileUI);
            if (!mobileLayout || MultiplayerNetwork.player == null || TeamExtensions.GetTeam(MultiplayerNetwork.player) != MultiplayerTeams.Team.blue)
                visible = false;
            if (ui.UseControlsSceneBridge && ControlsSceneUIBridge.Instance != null)
            {
                ControlsSceneUIBridge.Instance.SetDefuseButtonVisible(visible);
                if (!visible)
                    ui.SetMobileDefuseHeld(false);
                return;
            }
            if (ui.DefuseButton == null)
                return;
            // A CanvasGroup is added if missing, so alpha, raycast blocking and interactivity
            // switch together with the active state.
            var cg = ui.DefuseButton.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = ui.DefuseButton.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = visible ? 1f : 0f;
            cg.blocksRaycasts = visible;
            cg.interactable = visible;
            ui.DefuseButton.gameObject.SetActive(visible);
        }

        protected virtual bool PhaseAllowsPlant()
        {
            // Planting needs the "active" phase, matched case-insensitively.
            return string.Equals(ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase);
        }

        protected virtual bool PhaseAllowsDefuse()
        {
            // Defusing is also allowed while _mvpBlockingRespawn is set, even outside the active
            // phase.
            return string.Equals(ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase) || _mvpBlockingRespawn;
        }

        /// <summary>
        /// Builds the plant request with site, position and yaw. botUserId is added only for a
        /// non-empty actingUserId, so one call serves both the local player and a bot.
        /// </summary>
        protected void TrySendPlant(Vector3 worldPos, string site, float plantYaw, string actingUserId = null)
        {
            BombPlantLog($"TrySendPlant → gn_bomb_plant_request site={site} pos={worldPos} yaw={plantYaw} bot={actingUserId}");
            if (GameManager.instance == null)
                return;
            var payload = new JObject
            {
                ["type"] = "gn_bomb_plant_request",
                ["site"] = site,
                ["worldPos"] = new JObject { ["x"] = worldPos.x, ["y"] = worldPos.y, ["z"] = worldPos.z },
                ["plantYaw"] = plantYaw
            };
            if (!string.IsNullOrEmpty(actingUserId))
                payload["botUserId"] = actingUserId;
            GameManager.instance.SendGameServerPayload(payload);
        }

        /// <summary>
        /// Only negative ids are looked up, and any id of zero or above returns null. A found
        /// player must have a GameObject TagObject carrying a PlayerMovementController.
        /// </summary>
        private static PlayerMovementController GetBotMovement(int botPlayerId)
        {
            if (botPlayerId >= 0)
                return null;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out var mp))
                return null;
            var go = mp?.TagObject as GameObject;
            return go != null ? go.GetComponent<PlayerMovementController>() : null;
        }

        /// <summary>
        /// Picks the nearest BombZone by squared distance, which keeps the same order without a
        /// square root. For example, zones 3 and 10 units away compare as 9 and 100, so the first
        /// wins. With no zones it returns "A", and any zone type other than A maps to "B".
        /// </summary>
        protected static string SiteLetterFromPosition(Vector3 pos)
        {
            var zones = UnityEngine.Object.FindObjectsByType<BombZone>(FindObjectsSortMode.None);
            BombZone best = null;
            float bestD = float.MaxValue;
            foreach (var bz in zones)
            {
                if (bz == null)
                    continue;
                float d = (bz.transform.position - pos).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = bz;
                }
            }

            if (best == null)
                return "A";
            return best.zoneType == BombZone.ZoneType.A ? "A" : "B";
        }

        protected PlayerMovementController GetLocalMovement()
        {
            // Null when there is no local player or its TagObject is not a GameObject.
            var go = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            return go != null ? go.GetComponent<PlayerMovementController>() : null;
        }

        /// <summary>
        /// Logs only when there was a hold to reset, meaning the flag was set or more than 0.01 s
        /// had been counted. The last step reapplies the movement-lock flags from the current
        /// server phase and freeze flag.
        /// </summary>
        private void ResetPlantHoldState()
        {
            if (_wasHoldingPlant || _plantHoldAccumulated > 0.01f)
                BombPlantLog($"ResetPlantHoldState wasHolding={_wasHoldingPlant} accum={_plantHoldAccumulated:F2}");
            _wasHoldingPlant = false;
            _plantHoldAccumulated = 0f;
            _plantCommitAccumulated = 0f;
            _plantAttackWasHeld = false;
            _plantingSoundPlayedThisHold = false;
            StopBombEnterCueRoutine();
            StopPlantingHoldAudio();
            BombModeUIController.Resolve()?.HideBombPlantProgress();
            BombModeUIController.Resolve()?.ClearBombPlantedAlert();
            ApplyBombMovementLockFlags(ServerPhase, _serverFreezeFlag);
        }

        private void StartBombEnterCueRoutine()
        {
            // Any running cue routine is stopped first so two never run at once. Nothing starts
            // without a clip and at least one cue time.
            StopBombEnterCueRoutine();
            if (bombEnterSound == null || bombEnterCueSeconds == null || bombEnterCueSeconds.Length == 0)
                return;
            _plantEnterCueRoutine = StartCoroutine(PlantEnterCueCoroutine());
        }

        /// <summary>
        /// Beeps at each cue time, in ascending order, measured from when the coroutine starts. For
        /// example, cues {0.5, 1.2} wait 0.5 s, beep, then wait about 0.7 s and beep again. It
        /// exits as soon as _wasHoldingPlant turns false.
        /// </summary>
        private IEnumerator PlantEnterCueCoroutine()
        {
            float holdStart = Time.time;
            float[] cues = GetSortedPlantEnterCues();
            if (cues == null || cues.Length == 0)
                yield break;

            for (int i = 0; i < cues.Length; i++)
            {
                if (!_wasHoldingPlant)
                    yield break;

                float cueAt = cues[i];
                // Rechecks after every wait, because the wait can end slightly early and the hold
                // can end during it.
                while (_wasHoldingPlant)
                {
                    float elapsed = Time.time - holdStart;
                    // The 0.00005 tolerance stops float rounding from forcing an extra wait. A
                    // remaining wait below 0.0001 s yields one frame instead of a timed wait.
                    if (elapsed + 0.00005f >= cueAt)
                        break;
                    float wait = cueAt - elapsed;
                    if (wait > 0.0001f)
                        yield return new WaitForSeconds(wait);
                    else
                        yield return null;
                }

                if (!_wasHoldingPlant)
                    yield break;
                PlayBombEnterSound();
            }
        }

        /// <summary>
        /// Copies the source, clamps negatives to zero and sorts ascending; the source array is not
        /// modified. For example, {1.0, -0.3, 0.4} becomes {0, 0.4, 1.0}. Null or empty input gives
        /// null.
        /// </summary>
        private static float[] GetSortedPlantEnterCues(float[] source)
        {
            if (source == null || source.Length == 0)
                return null;
            var list = new List<float>(source.Length);
            for (int i = 0; i < source.Length; i++)
                list.Add(Mathf.Max(0f, source[i]));
            list.Sort();
            return list.ToArray();
        }

        private float[] GetSortedPlantEnterCues()
        {
            return GetSortedPlantEnterCues(bombEnterCueSeconds);
        }

        private void StopBombEnterCueRoutine()
        {
            if (_plantEnterCueRoutine != null)
            {
                StopCoroutine(_plantEnterCueRoutine);
                _plantEnterCueRoutine = null;
            }
        }

        private void PlayBombEnterSound()
        {
            if (bombEnterSound == null)
                return;
            PlayerMovementController local = GetLocalMovement();
            // Uses the local player's position, or this object's position when there is no local
            // player. It broadcasts the same position so other clients beep at the same spot.
            Vector3 pos = local != null ? local.transform.position : transform.position;
            Play3DOneShotAt(pos, bombEnterSound, soundVolume);
            BroadcastPlantEnterBeep(pos);
        }

        public void OnRemotePlantHoldStart(string byUserId, Vector3 worldPos)
        {
            if (bombPlantingSound == null)
                return;
            if (GameManager.instance == null)
                return;
            // Skips the server echo of the local player's own hold start by comparing user ids.
            if (!string.IsNullOrEmpty(byUserId) && MultiplayerNetwork.player != null)
            {
                string me = GetUserIdString(MultiplayerNetwork.player);
                if (!string.IsNullOrEmpty(me) && me == byUserId)
                    return;
            }

            // Plays at 85% of soundVolume, clamped to 0..1, through PlayClipAtPoint rather than
            // the 3D setup of Play3DOneShotAt.
            AudioSource.PlayClipAtPoint(bombPlantingSound, worldPos, Mathf.Clamp01(soundVolume * 0.85f));
        }

        public void OnRemotePlantEnterBeep(string byUserId, Vector3 worldPos)
        {
            if (IsLocalUserId(byUserId))
                return;
            if (bombEnterSound == null)
                return;
            Play3DOneShotAt(worldPos, bombEnterSound, soundVolume);
        }

        public void OnRemoteDefuseStart(string byUserId, Vector3 worldPos)
        {
            if (IsLocalUserId(byUserId))
                return;
            AudioClip clip = ResolveDefuseClickClip();
            if (clip == null)
                return;
            // A zero position is treated as "none sent". It falls back to that player's current
            // position, then the last planted position, and otherwise stays at the origin.
            if (worldPos == Vector3.zero)
            {
                Vector3? fromPlayer = ResolvePlayerPositionByUserId(byUserId);
                if (fromPlayer.HasValue)
                    worldPos = fromPlayer.Value;
                else if (LastPlantedWorldPos != Vector3.zero)
                    worldPos = LastPlantedWorldPos;
            }
            Play3DOneShotAt(worldPos, clip, soundVolume);
        }

        public void OnRemoteDefuseCancel(string byUserId)
        {
            // Only a cancel for the local user resets hold state; cancels for other players are
            // ignored.
            if (IsLocalUserId(byUserId))
                ResetDefuseHoldState();
        }

        private void BroadcastPlantHoldStart(Vector3 worldPos)
        {
            if (GameManager.instance == null)
                return;
            var payload = new JObject { ["type"] = "gn_bomb_plant_hold_start" };
            AppendWorldPos(payload, worldPos);
            GameManager.instance.SendGameServerPayload(payload);
        }

        private void BroadcastPlantEnterBeep(Vector3 worldPos)
        {
            if (GameManager.instance == null)
                return;
            var payload = new JObject { ["type"] = "gn_bomb_plant_enter_beep" };
            AppendWorldPos(payload, worldPos);
            GameManager.instance.SendGameServerPayload(payload);
        }

        private static void AppendWorldPos(JObject payload, Vector3? worldPos)
        {
            // Does nothing for a null payload or a missing position, so a defuse start with no
            // local player still sends, only without worldPos.
            if (payload == null || !worldPos.HasValue)
                return;
            Vector3 p = worldPos.Value;
            payload["worldPos"] = new JObject { ["x"] = p.x, ["y"] = p.y, ["z"] = p.z };
        }

        /// <summary>
        /// Scans linearly and returns the first matching player whose TagObject is a GameObject, or
        /// null when none match.
        /// </summary>
        private static Vector3? ResolvePlayerPositionByUserId(string userId)
        {
            if (string.IsNullOrEmpty(userId) || MultiplayerNetwork.playerList == null)
                return null;
            for (int i = 0; i < MultiplayerNetwork.playerList.Length; i++)
            {
                var mp = MultiplayerNetwork.playerList[i];
                if (mp == null) continue;
                if (GetUserIdString(mp) != userId) continue;
                var go = mp.TagObject as GameObject;
                if (go != null)
                    return go.transform.position;
            }
            return null;
        }

        private void ConfigureBombActionAudio3D(AudioSource src)
        {
            if (src == null)
                return;
            // The sound is fully 3D with linear rolloff, so volume falls from full at minDistance
            // to silence at maxDistance.
            src.spatialBlend = 1f;
            src.minDistance = bombActionSoundMinDistance;
            src.maxDistance = bombActionSoundMaxDistance;
            src.rolloffMode = AudioRolloffMode.Linear;
        }

        private void Play3DOneShotAt(Vector3 worldPos, AudioClip clip, float volume)
        {
            if (clip == null)
                return;
            // Each sound gets its own temporary object and AudioSource, destroyed 0.2 s after the
            // clip length so the tail is not cut off. Source volume stays at 1 while the one-shot
            // scale carries the clamped volume.
            var go = new GameObject("BombSfx3D");
            go.transform.position = worldPos;
            var src = go.AddComponent<AudioSource>();
            ConfigureBombActionAudio3D(src);
            src.playOnAwake = false;
            src.volume = 1f;
            src.PlayOneShot(clip, Mathf.Clamp01(volume));
            Destroy(go, clip.length + 0.2f);
        }

        private static Vector3 GetPlantFeetProbe(PlayerMovementController pmc)
        {
            if (pmc == null)
                return Vector3.zero;
            Vector3 p = pmc.transform.position;
            var cc = pmc.GetComponent<CharacterController>();
            float footY;
            if (cc != null)
            {
                Vector3 lc = cc.center;
                // Bottom of the capsule. For example, transform y 10, center y 1 and height 2 give
                // footY 10 + 1 - 1 = 10.
                footY = p.y + lc.y - cc.height * 0.5f;
            }
            else
            {
                var agent = pmc.GetComponent<NavMeshAgent>();
                // Without a CharacterController it subtracts the NavMeshAgent baseOffset, or uses
                // the transform height when there is no agent.
                footY = p.y - (agent != null ? agent.baseOffset : 0f);
            }

            return new Vector3(p.x, footY, p.z);
        }

        private static PlayerMovementController GetLocalMovementStatic()
        {
            var go = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            return go != null ? go.GetComponent<PlayerMovementController>() : null;
        }

        /// <summary>Триггер-зона планта/дефуза — не источник меша под бомбой.</summary>
        private static bool IsBombSiteTriggerVolume(Collider col)
        {
            // Only trigger colliders count, and only when the object name contains one of the
            // three substrings, matched case-insensitively.
            if (col == null || !col.isTrigger)
                return false;
            string n = col.gameObject.name;
            if (string.IsNullOrEmpty(n))
                return false;
            return n.IndexOf("BombZone", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("PlantZone", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("BombSite", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Коллайдеры, не годные как пол для планта: триггер-зоны планта и коллайдер игрока (слой или тег Player).</summary>
        private static bool IsIgnoredPlantHitCollider(Collider col)
        {
            if (col == null)
                return true;
            if (IsBombSiteTriggerVolume(col))
                return true;
            // NameToLayer returns -1 when no "Player" layer exists, so the layer test is skipped
            // and only the tag test applies.
            int pl = LayerMask.NameToLayer("Player");
            if (pl >= 0 && col.gameObject.layer == pl)
                return true;
            if (col.CompareTag("Player"))
                return true;
            return false;
        }

        /// <summary>Только поверхность карты: MeshCollider/TerrainCollider. Box/Capsule сюда не входят.</summary>
        private static bool IsMapSurfaceMeshCollider(Collider col)
        {
            if (col == null || col.isTrigger)
                return false;
            if (IsIgnoredPlantHitCollider(col))
                return false;
            // Box, sphere, capsule and other collider types are rejected here even when solid.
            // They can only be chosen in the fallback pass.
            if (col is MeshCollider || col is TerrainCollider)
                return true;
            return false;
        }

        /// <summary>Пол для фоллбэка: любой не-триггер, кроме игрока и зон планта.</summary>
        private static bool IsFallbackPlantFloorCollider(Collider col)
        {
            if (col == null || col.isTrigger)
                return false;
            if (IsIgnoredPlantHitCollider(col))
                return false;
            return true;
        }

        /// <summary>
        /// Among filtered hits it picks the highest point no more than 0.55 above maxFootY, which
        /// accepts a small step while skipping ceilings. For example, with maxFootY 2 and hits at
        /// 3.0, 2.4 and 0.1, the 3.0 hit is rejected (above 2.55) and 2.4 wins.
        /// </summary>
        private static bool TryPickBestPlantFloorHit(RaycastHit[] hits, float maxFootY, bool meshOnly, out RaycastHit bestHit)
        {
            bestHit = default;
            float best = float.NegativeInfinity;
            bool any = false;
            for (int h = 0; h < hits.Length; h++)
            {
                var hit = hits[h];
                if (meshOnly ? !IsMapSurfaceMeshCollider(hit.collider) : !IsFallbackPlantFloorCollider(hit.collider))
                    continue;
                if (hit.point.y > maxFootY + 0.55f)
                    continue;
                // The strict comparison means that among equal heights the earliest hit in the
                // array is kept.
                if (hit.point.y <= best)
                    continue;
                best = hit.point.y;
                bestHit = hit;
                any = true;
            }
            return any;
        }

        /// <summary>Пол по XZ: сначала только MeshCollider/TerrainCollider; триггеры и игрок исключены.
        /// Если меша нет — фоллбэк: любой не-триггер без Player.</summary>
        private bool TryRaycastMapMeshFloorAtXZ(float worldX, float worldZ, float maxFootY, out Vector3 floorPos, out Vector3 floorNormal)
        {
            floorPos = new Vector3(worldX, maxFootY, worldZ);
            floorNormal = Vector3.up;

            // The ray starts at least 15 units above the feet and never below height 25. For
            // example, maxFootY 3 with plantGroundRayUp 2 gives max(5, 18, 25) = 25. The length
            // adds plantGroundRayDown plus an 80-unit margin so it reaches below the feet.
            float raySeedY = Mathf.Max(maxFootY + plantGroundRayUp, maxFootY + 15f, 25f);
            Vector3 rayO = new Vector3(worldX, raySeedY, worldZ);
            float maxDist = raySeedY + plantGroundRayDown + 80f;
            RaycastHit[] hits = Physics.RaycastAll(
                rayO,
                Vector3.down,
                maxDist,
                plantGroundMask,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
                return false;

            RaycastHit bestHit;
            // Mesh and terrain hits are tried first; any solid collider that is not a player or
            // zone is used only when no mesh hit qualifies.
            if (!TryPickBestPlantFloorHit(hits, maxFootY, true, out bestHit))
            {
                if (!TryPickBestPlantFloorHit(hits, maxFootY, false, out bestHit))
                    return false;
            }

            // A near-zero normal falls back to up. The bomb is lifted along the normal by
            // plantGroundSurfaceOffset so it rests on the surface.
            floorNormal = bestHit.normal.sqrMagnitude > 0.0001f ? bestHit.normal.normalized : Vector3.up;
            floorPos = bestHit.point + floorNormal * plantGroundSurfaceOffset;
            return true;
        }

        public bool TryResolvePlantedBombPlacement(
            Vector3 probe,
            float playerYaw,
            out Vector3 worldPos,
            out Quaternion worldRot)
        {
            // The rotation is set from yaw and the configured pitch whatever the floor result, and
            // the probe's y serves as the maximum foot height.
            worldRot = GetPlantedBombRotation(playerYaw, plantedBombWorldPitchX);

            Vector3 pos = probe;
            if (TryRaycastMapMeshFloorAtXZ(pos.x, pos.z, pos.y, out Vector3 floorPos, out _))
            {
                worldPos = floorPos;
                return true;
            }

            // When no floor is found it returns the probe unchanged with false, leaving the choice
            // to the caller.
            worldPos = pos;
            return false;
        }
    }
}

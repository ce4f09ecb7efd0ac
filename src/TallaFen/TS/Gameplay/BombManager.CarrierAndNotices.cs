/*
 * Places the planted C4 in the world, tracks which red-team player carries the bomb, pays plant
 * and defuse rewards, and plays bomb sounds and explosion effects. ShowPlantedBombWorld creates
 * the bomb object, sets it on the ground, attaches a PlantedBombController and starts its timer.
 * Carrier assignment sets hasBomb on every PlayerMovementController found through a NetworkView,
 * and then syncs the local inventory. UpdatePlantedBombBeeps counts _beepIntervalCountdown down on
 * each call and stores _beepStepIndex, which GetBeepClipForPlanted later reads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.Gameplay
{
    public partial class BombManager : MonoBehaviour
    {
        [SerializeField] float defuseDistance = 2.8f;
        [SerializeField] KeyCode defuseKey = KeyCode.E;
        [SerializeField] float plantHoldDuration = 3.2f;
        [Tooltip("Секунды удержания fire в зоне до старта закладки (не срывать инерцию при входе в зону).")]
        [SerializeField] float plantCommitDelay = 0.15f;

        // Отдельная длительность для разминирования (выше для ощутимого риска)
        [SerializeField] float defuseHoldDuration = 5.0f;

        [Tooltip("Секунды от начала удержания планта — когда проиграть bombEnterSound (0 или 0.000x = сразу)")]
        [SerializeField] float[] bombEnterCueSeconds = { 0.5f, 1.2f, 2.0f };
        [SerializeField] float soundVolume = 1f;
        [Tooltip("3D-звук планта/дефуза: мин. дистанция")]
        [SerializeField] float bombActionSoundMinDistance = 2f;
        [Tooltip("3D-звук планта/дефуза: макс. дистанция слышимости")]
        [SerializeField] float bombActionSoundMaxDistance = 24f;
        [SerializeField] float mvpDisplaySec = 9f;

        [SerializeField] float plantGroundRayUp = 2f;
        [SerializeField] float plantGroundRayDown = 10f;
        [SerializeField] float plantGroundSurfaceOffset = 0.02f;
        [SerializeField] LayerMask plantGroundMask = ~0;
        [Tooltip("Доп. поворот по X (90 = положить на бок). Z=180 — в префабе BombMainPlanted.")]
        [SerializeField] float plantedBombWorldPitchX = 90f;

        /// <summary>
        /// Code here compares this value to "active" and "freeze" without regard to case.
        /// </summary>
        public string ServerPhase { get; private set; } = ""; // "", "active", "freeze"
        public int ServerRound { get; private set; } = 1;
        /// <summary>
        /// -2 means no carrier actor was resolved. ResolveCarrierActorFromUserId resets the value
        /// to -2 when no player matches.
        /// </summary>
        public int CarrierActorId { get; private set; } = -2;
        string _lastServerPhase = "";

        /// <summary>
        /// Used as the full timer length when the beep interval fallback scales the remaining time.
        /// </summary>
        float _plantedDetonationSec = 40f;
        long _phaseMsLeftSnapshot = -1;
        long _bombMsLeftSnapshot = -1;
        float _cachedRoundTimeLeft = -1f;

        int _lastMvpShownRound = -1;
        readonly List<BmWeaponMemory> _loadoutMemory = new List<BmWeaponMemory>();
        float _pendingDetonationSec = -1f;
        long _pendingBombTickMs = -1;
        /// <summary>
        /// Flips on every defuse press, so the defuse voice clip plays on every other press only.
        /// </summary>
        bool _defuseVoicePlayNext = true;
        /// <summary>Когда включено, каждый красный в active держит C4 (для теста). В выключенном — реальный carrier с сервера.</summary>
        public static bool TestAllRedTerroristsCarryBomb = false;

        struct BmWeaponMemory
        {
            public int weaponId;
            public int skinId;
            public int ammoLeft;
            public int clips;
            public WeaponClass weaponClass;
        }

        static int _activeBotDefuserId = int.MinValue;

        void ShowPlantedBombWorld(Vector3 pos, Quaternion? rotationOverride = null)
        {
            // Any earlier planted object is destroyed first, so each call leaves only one bomb
            // spawned by this method.
            DestroyPlantedBombWorld();
            float yaw = rotationOverride.HasValue ? rotationOverride.Value.eulerAngles.y : 0f;
            TryResolvePlantedBombPlacement(pos, yaw, out pos, out var rot);
            if (rotationOverride.HasValue) rot = rotationOverride.Value;
            LastPlantedWorldPos = pos;

            var prefab = plantedBombWorldPrefab;
            // A rejected prefab is set to null, which sends control to the empty runtime object
            // below.
            if (IsInvalidPlantedBombPrefab(prefab))
            {
                Debug.LogError($"[BOM_LOGS] plantedBombWorldPrefab='{prefab?.name}' нельзя — это GameTypeHolder/BombManager. Создай отдельный префаб C4 в Assets.");
                prefab = null;
            }

            GameObject instance;
            if (prefab != null)
            {
                instance = Instantiate(prefab, pos, rot);
                Debug.Log($"[BOM_LOGS] Planted bomb instance from prefab '{prefab.name}' at {pos}");
            }
            else
            {
                instance = new GameObject("PlantedBomb_Runtime");
                instance.transform.SetPositionAndRotation(pos, rot);
                Debug.LogWarning("[BOM_LOGS] plantedBombWorldPrefab не задан — пустой PlantedBomb_Runtime.");
            }

            // Joins the bounds of every renderer, inactive ones included, and lifts the object so
            // its lowest point sits at pos.y. Example: pos.y = 1.00 and bounds min.y = 0.90 give
            // dy = 0.10, so the bomb moves up by 0.10. Shifts under 0.0005 are skipped. Any
            // exception is swallowed and the bomb stays where it was spawned.
            try
            {
                var bombRenderers = instance.GetComponentsInChildren<Renderer>(true);
                if (bombRenderers != null && bombRenderers.Length > 0)
                {
                    var b = bombRenderers[0].bounds;
                    for (int ri = 1; ri < bombRenderers.Length; ri++) b.Encapsulate(bombRenderers[ri].bounds);
                    float dy = (pos.y - b.min.y);
                    if (Mathf.Abs(dy) > 0.0005f)
                        instance.transform.position += new Vector3(0f, dy, 0f);
                }
            }
            catch { }

            // Reuses a controller already on the prefab, or adds one to the runtime object.
            _plantedBomb = instance.GetComponent<PlantedBombController>();
            if (_plantedBomb == null)
                _plantedBomb = instance.AddComponent<PlantedBombController>();

            // Copy 3-phase damage profile from BombManager to planted bomb
            var explosionProfile = explosionDamageProfile;
            if (explosionProfile != null)
            {
                // The damage profile goes onto the planted instance. The phases array is copied
                // into a new array, so replacing entries on the copy leaves the manager's array as
                // it is. A null or empty source keeps the component's default phases.
                var profileCopy = instance.AddComponent<BombExplosionDamageProfile>();
                profileCopy.explosionOriginOffset = explosionProfile.explosionOriginOffset;
                if (explosionProfile.phases != null && explosionProfile.phases.Length > 0)
                {
                    var copiedPhases = new BombDamagePhase[explosionProfile.phases.Length];
                    Array.Copy(explosionProfile.phases, copiedPhases, explosionProfile.phases.Length);
                    profileCopy.phases = copiedPhases;
                }
                Debug.Log($"[BOMB] Copied BombExplosionDamageProfile to planted bomb at {pos}");
            }
            _plantedBomb.BindOwner(this);
            // When the remaining time is not positive, the full BombDetonationSec is used.
            // Example: 0 seconds left starts a fresh full countdown.
            float det = GetBombSecondsLeft();
            if (det <= 0f) det = BombDetonationSec;
            _plantedBomb.Plant(pos, rot, det);
            BombPlantLog($"world bomb pos={pos} rot={rot.eulerAngles} (map mesh floor)");
            _plantedBomb.PlayBeepFromManager();
            BmDiag.Log("bomb_plant", $"world bomb at {pos} detSec={det:F1}");
        }

        AudioClip GetBeepClipForPlanted()
        {
            // The beep step is capped at the last clip, so steps past the end of the array reuse
            // the final beep. The method returns null when no clips are set.
            if (bombBeepSounds != null && bombBeepSounds.Length > 0)
                return bombBeepSounds[Mathf.Min(_beepStepIndex, bombBeepSounds.Length - 1)];
            return null;
        }

        // --- Локальные помощники (удержание E после закладки, защита от рассинхрона) ---

        void ResetDefuseHoldState()
        {
            // Clears every local defuse-hold flag and the bot defuse state, and hides the progress
            // bar. It then recomputes movement locks from the current phase and freeze flag now
            // that IsDefuseLock is false.
            _wasHoldingDefuse = false;
            _awaitingDefuseResult = false;
            _defuseRequestSentAt = 0f;
            _defuseHoldAccumulated = 0f;
            IsDefuseLock = false;
            ResetBotDefuseState();
            BombModeUIController.Resolve()?.HideBombPlantProgress();
            ApplyBombMovementLockFlags(ServerPhase, _serverFreezeFlag);
        }

        /// <summary>Зовётся при смерти локального игрока — отменяет дефьюз.</summary>
        public void CancelLocalDefuseOnDeath()
        {
            // The server cancel is sent only while a defuse hold or lock is active. The local
            // reset and mobile button reset below run in every case.
            if (_wasHoldingDefuse || IsDefuseLock)
            {
                var cancel = new JObject
                {
                    ["type"] = "gn_bomb_defuse_cancel"
                };
                GameManager.instance?.SendGameServerPayload(cancel);
            }
            ResetDefuseHoldState();
            UpdateMobileDefuseButton(false);
            InGameUI.instance?.SetMobileDefuseHeld(false);
        }

        /// <summary>Спавн игрока: сброс удержания планта / дефьюза.</summary>
        public void ClearLocalBombActionLocksOnSpawn()
        {
            // Both the plant hold and the defuse hold are reset, so a new life never inherits a
            // half-finished action.
            ResetPlantHoldState();
            ResetDefuseHoldState();
            if (InGameUI.instance != null)
                InGameUI.instance.SetMobileDefuseHeld(false);
        }

        protected void SetCarrierState(int actorId, string userId)
        {
            // Stores both values as given, without checking that the actor and the user id match.
            CarrierActorId = actorId;
            CarrierUserId = userId;
        }

        void ResolveCarrierActorFromUserId()
        {
            // Resets to -2 before the search, so a stale actor id never survives a failed lookup.
            // The first player whose userId property equals CarrierUserId wins.
            CarrierActorId = -2;
            if (string.IsNullOrEmpty(CarrierUserId)) return;
            foreach (var kv in MultiplayerNetwork.playerList)
            {
                var p = kv;
                if (p != null && GetUserIdString(p) == CarrierUserId)
                {
                    CarrierActorId = p.ID;
                    return;
                }
            }
        }

        protected void ApplyBombCarrier(string carrierUserId)
        {
            // In the test mode, every red player gets the bomb while it is unplanted and the phase
            // allows it. The real carrier id is ignored.
            if (TestAllRedTerroristsCarryBomb && GameManager.instance != null
                && !GameManager.instance.IsBombPlanted && PhaseGrantsBombToAllTerrorists(ServerPhase))
            {
                GrantBombToAllTerroristsLocally();
                return;
            }

            // Each player object with a movement controller and an owner is handled in turn. The
            // local spectator and every non-red player lose the bomb. A red player keeps it only
            // when their userId equals carrierUserId, and a null id on either side gives false.
            // Example: carrierUserId null clears every flag.
            var ncs = FindObjectsByType<NetworkView>(FindObjectsSortMode.None);
            foreach (var nc in ncs)
            {
                var pmc = nc.GetComponent<PlayerMovementController>();
                if (pmc == null || nc.owner == null) continue;
                if (nc.isMine && BombModeUIController.IsLocalPlayerSpectating())
                {
                    pmc.hasBomb = false;
                    continue;
                }
                if (nc.owner.GetTeam() != MultiplayerTeams.Team.red)
                {
                    pmc.hasBomb = false;
                    continue;
                }
                string ouid = GetUserIdString(nc.owner);
                pmc.hasBomb = ouid != null && carrierUserId != null && ouid == carrierUserId;
            }
            // Only on the master client, during an active phase with no planted bomb: if no red
            // player ended up with hasBomb, the fallback picks a carrier. This stops a round from
            // running with no bomb at all.
            if (MultiplayerNetwork.isMasterClient
                && !GameManager.instance.IsBombPlanted && string.Equals(ServerPhase, "active", StringComparison.OrdinalIgnoreCase))
            {
                bool anyRedReal = false;
                foreach (var nc in FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
                {
                    var pmc = nc.GetComponent<PlayerMovementController>();
                    if (pmc == null || nc.owner == null) continue;
                    if (nc.owner.GetTeam() == MultiplayerTeams.Team.red && pmc.hasBomb)
                    {
                        anyRedReal = true;
                        break;
                    }
                }
                if (!anyRedReal)
                    GiveBombToDesignatedTerroristFallback();
            }
            // Runs after all flags are set, so the local inventory reflects the final carrier
            // state.
            EnsureLocalBombInInventoryIfCarrier();
        }

        protected void GrantBombToAllTerroristsLocally()
        {
            // Does nothing once the bomb is planted, so a planted round never hands out new bombs.
            if (GameManager.instance != null && GameManager.instance.IsBombPlanted)
                return;
            foreach (var nc in FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
            {
                var pmc = nc.GetComponent<PlayerMovementController>();
                if (pmc == null || nc.owner == null) continue;
                if (nc.isMine && BombModeUIController.IsLocalPlayerSpectating())
                {
                    pmc.hasBomb = false;
                    continue;
                }
                pmc.hasBomb = nc.owner.GetTeam() == MultiplayerTeams.Team.red;
            }
            EnsureLocalBombInInventoryIfCarrier();
        }

        protected void ClearAllBombCarrierFlagsOnly()
        {
            // Clears the flag on every movement controller, whatever its owner or team.
            // CarrierActorId, CarrierUserId and the inventory are left untouched.
            foreach (var nc in FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
            {
                var pmc = nc.GetComponent<PlayerMovementController>();
                if (pmc != null) pmc.hasBomb = false;
            }
        }

        public void ClearAllBombCarriers()
        {
            ClearAllBombCarrierFlagsOnly();
        }

        protected static string GetUserIdString(MultiplayerPlayer p)
        {
            // Returns null when the player, the properties or the key are missing. Any exception
            // while reading the value also yields null.
            if (p == null || p.CustomProperties == null || !p.CustomProperties.ContainsKey("userId")) return null;
            try { return p.CustomProperties["userId"]?.ToString(); }
            catch { return null; }
        }

        /// <summary>
        /// Only the client whose userId equals LastPlanterUserId gets the plant reward and plant
        /// count. Every other client returns without changes.
        /// </summary>
        void TryRewardLocalPlanter()
        {
            if (GameManager.instance == null || MultiplayerNetwork.player == null) return;
            string me = GetUserIdString(MultiplayerNetwork.player);
            if (me == null || string.IsNullOrEmpty(LastPlanterUserId)) return;
            if (me != LastPlanterUserId) return;
            GameManager.instance.PlayerMoney += GameManager.instance.BombPlantReward;
            ScoreboardPlayerStats.IncrementLocalPlantCount();
            ScoreboardPlayerStats.SyncLocalPlayerStats();
        }

        /// <summary>
        /// A matching defuser gets money and a stats sync. Unlike the planter, no count is
        /// incremented here.
        /// </summary>
        void TryRewardLocalDefuser(string sapperUserId)
        {
            if (GameManager.instance == null || MultiplayerNetwork.player == null) return;
            string me = GetUserIdString(MultiplayerNetwork.player);
            if (me == null) return;
            if (!string.IsNullOrEmpty(sapperUserId) && me == sapperUserId)
            {
                GameManager.instance.PlayerMoney += GameManager.instance.BombDefuseReward;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
            }
        }

        void TryRewardBotActor(string actorUserId, int reward)
        {
            // Runs only on the master client, for a positive reward and a userId with the bot
            // prefix.
            if (!MultiplayerNetwork.isMasterClient || reward <= 0) return;
            if (string.IsNullOrEmpty(actorUserId)) return;
            if (!actorUserId.StartsWith("__cli_bot_")) return;
            // Перебираем ОТРИЦАТЕЛЬНЫЕ actorId (боты), достаточно совпасть userId.
            foreach (var kv in MultiplayerNetwork.allPlayers)
            {
                // Bots are keyed by negative actor ids, so non-negative keys are skipped. The
                // first bot whose userId matches gets the money, and the scan stops.
                int aid = kv.Key;
                if (aid >= 0) continue;
                var p = kv.Value;
                if (p == null) continue;
                if (BombBotSync.GetBotUserId(aid) != actorUserId) continue;
                BombBotSync.AddBotMoney(p, reward);
                ScoreboardPlayerStats.TouchScoreStampIfChanged(p, null);
                return;
            }
        }

        protected virtual void NotifyPlantError()
        {
            // Logs at most once per 1.5 seconds. Example: errors at 10.0, 10.8 and 11.6 log only
            // at 10.0 and 11.6.
            if (Time.time - _lastPlantErrorLogTime < 1.5f) return;
            _lastPlantErrorLogTime = Time.time;
            Debug.Log("[BombManager] Plant error: вне зоны закладки.");
        }
        /// <summary>
        /// These are empty hooks, so nothing happens unless a subclass overrides them.
        /// </summary>
        protected virtual void NotifyBombPlanting() { }
        protected virtual void NotifyDefusingBomb() { }
        protected virtual void NotifyBombPlanted() { }
        protected virtual void NotifyBombDefused(string sapperUserId) { }
        protected virtual void NotifyBombExploded() { }
        protected virtual void NotifyBombPickedUp(string carrierUserId) { }

        void Play2DOneShot(AudioClip clip, float volume) => Play2DOneShotOnTempSource(clip, volume);

        /// <summary>Писк/треск C4: звук от позиции заложенной бомбы (2D One-Shot возле игрока слышно со всей карты).</summary>
        void PlayPlantedBombWorldOneShot(AudioClip clip, float volume = 1f)
        {
            // Prefers the planted bomb's own AudioSource, so the sound keeps that source's 3D
            // settings. Otherwise it plays at the last planted position.
            if (clip == null) return;
            if (_plantedBomb != null)
            {
                var src = _plantedBomb.GetComponent<AudioSource>();
                if (src != null)
                {
                    src.PlayOneShot(clip, Mathf.Clamp01(volume));
                    return;
                }
            }
            // A zero vector counts as no planted position. A bomb actually planted at the world
            // origin is therefore heard from the manager's position.
            var pos = LastPlantedWorldPos != Vector3.zero ? LastPlantedWorldPos : transform.position;
            AudioSource.PlayClipAtPoint(clip, pos, Mathf.Clamp01(volume));
        }

        // Локальный 2D One Shot на временном объекте — чтобы не менялись
        // настройки основного localAudioSource любой другой фичи.
        void Play2DOneShotOnTempSource(AudioClip clip, float volume = 1f)
        {
            // Each call makes its own child source and destroys it 0.15 seconds after the clip
            // ends. Overlapping calls therefore never cut each other off.
            if (clip == null) return;
            GameObject go = new GameObject("BombSfx2D");
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.volume = 1f;
            src.PlayOneShot(clip, Mathf.Clamp01(volume));
            Destroy(go, clip.length + 0.15f);
        }

        // Один локальный AudioSource для 2D-петли.
        void Play2DLoop(AudioClip clip, float volume)
        {
            // Shares _localAudioSource, so starting a new loop replaces and restarts whatever loop
            // was playing.
            if (clip == null) return;
            Ensure2DAudioSource();
            _localAudioSource.clip = clip;
            _localAudioSource.volume = volume;
            _localAudioSource.loop = true;
            _localAudioSource.Play();
        }

        void Stop2DLoop()
        {
            if (_localAudioSource == null) return;
            // Stops only when a loop is playing, so a non-looping clip on the same source is left
            // running.
            if (_localAudioSource.isPlaying && _localAudioSource.loop)
            {
                _localAudioSource.Stop();
                _localAudioSource.clip = null;
                _localAudioSource.loop = false;
            }
        }

        float GetBeepIntervalForTimeLeft(float secLeft)
        {
            var ui0 = BombModeUIController.Resolve();
            if (ui0 != null)
                return ui0.GetBeepIntervalForTimeLeft(secLeft);
            // Fallback when no UI exists: the interval shrinks from 2.0 to 0.15 seconds as the
            // time runs out. Example with a 40-second timer: 40 seconds left gives 2.0, 10 seconds
            // left gives t = 0.75 and 0.6125, 0 seconds left gives 0.15. Max(1, …) prevents
            // division by zero.
            return Mathf.Lerp(2.0f, 0.15f, 1f - Mathf.Clamp01(secLeft / Mathf.Max(1f, _plantedDetonationSec)));
        }

        void UpdatePlantedBombBeeps()
        {
            // With no planted bomb, the timer animation returns to normal speed and no beeps play.
            if (GameManager.instance == null || !GameManager.instance.IsBombPlanted)
            {
                GetCachedBombUi()?.SetBombTimerAnimSpeed(1f);
                return;
            }

            // Во фриз-интермиссии писк не идёт — интервал сбрасывается.
            if (string.Equals(ServerPhase ?? "", "freeze", StringComparison.OrdinalIgnoreCase))
            {
                // Freeze resets the countdown, so the first beep after freeze ends fires at once.
                _beepIntervalCountdown = 0f;
                return;
            }
            float secLeft = GetBombSecondsLeft();
            // Beeping stops once the remaining time reaches zero.
            if (secLeft <= 0f) return;
            var ui = GetCachedBombUi();
            ui?.SyncBombTimerAnimFromBeepSteps(secLeft);

            // When the countdown runs out, the UI maps the displayed seconds to a step, which
            // defaults to 0 without a UI. The step is saved for GetBeepClipForPlanted, clamped
            // into the clip array, played at the bomb, and the next interval is loaded.
            if (_beepIntervalCountdown <= 0f)
            {
                int displaySec = GetBombDisplaySeconds(secLeft);
                int step = ui != null ? ui.GetBeepStepIndexForDisplaySec(displaySec) : 0;
                _beepStepIndex = step;
                _plantedBomb?.PlayBeepFromManager();
                if (bombBeepSounds != null && bombBeepSounds.Length > 0)
                {
                    int idx = Mathf.Clamp(step, 0, bombBeepSounds.Length - 1);
                    PlayPlantedBombWorldOneShot(bombBeepSounds[idx], soundVolume);
                }
                _beepIntervalCountdown = GetBeepIntervalForTimeLeft(secLeft);
            }

            // Subtracts one frame's time on each call, so the interval is measured in seconds only
            // if this runs once per frame. Overshoot past zero is not carried into the next
            // interval.
            _beepIntervalCountdown -= Time.deltaTime;
        }

        void PlayBombDefusePressSoundOnce()
        {
            // The click is placed at the local player, or at the manager when there is no local
            // player.
            var pmc = GetLocalMovement();
            Vector3 listenerPos = pmc != null ? pmc.transform.position : transform.position;
            AudioClip click = ResolveDefuseClickClip();
            if (click != null)
                Play3DOneShotAt(listenerPos, click, soundVolume);
            if (_defuseVoicePlayNext && bombDefusePressSound != null)
                Play2DOneShotOnTempSource(bombDefusePressSound, soundVolume * 0.9f);
            // Flips even when no voice clip is set, keeping the every-other-press rhythm.
            _defuseVoicePlayNext = !_defuseVoicePlayNext;
        }

        AudioClip ResolveDefuseClickClip()
        {
            // Falls back to the shared UI click, and returns null when neither clip exists.
            if (bombDefuseClickSound != null) return bombDefuseClickSound;
            var psm = PlayerStatusManager.Instance;
            if (psm != null && psm.UI_Click != null) return psm.UI_Click;
            return null;
        }

        protected virtual void PlayBombPlantedSoundGlobal()
        {
            // Global event sounds are 2D, so every client hears them at full volume wherever they
            // are.
            Play2DOneShot(bombPlantSound, soundVolume);
        }

        protected virtual void PlayBombDefusedSoundGlobal()
        {
            Play2DOneShot(bombDefuseSound, soundVolume);
        }

        protected virtual void PlayBombExplodedSoundGlobal()
        {
            Play2DOneShot(bombExplodeSound, soundVolume);
        }
        protected virtual void PlayBombPickupSound()
        {
            Play2DOneShot(bombPickupSound, soundVolume);
        }

        void EnsurePlantingHoldAudio()
        {
            // Created once, on first use, as a non-looping child source.
            if (_plantingHoldAudio != null) return;
            var go = new GameObject("BombPlantingHoldSfx");
            go.transform.SetParent(transform, false);
            _plantingHoldAudio = go.AddComponent<AudioSource>();
            _plantingHoldAudio.playOnAwake = false;
            _plantingHoldAudio.loop = false;
        }

        void EnsureBeepAudio()
        {
            // Created once, on first use, as a 2D source with spatial blend 0.
            if (_beepAudioSource != null) return;
            var go = new GameObject("BombBeepSfx");
            go.transform.SetParent(transform, false);
            _beepAudioSource = go.AddComponent<AudioSource>();
            _beepAudioSource.playOnAwake = false;
            _beepAudioSource.spatialBlend = 0f;
            _beepAudioSource.loop = false;
        }

        void PlayBeepOneShot(AudioClip clip, float volume)
        {
            if (clip == null) return;
            EnsureBeepAudio();
            // Stopping first cuts off whatever the source is playing, so consecutive beeps never
            // stack.
            _beepAudioSource.Stop();
            _beepAudioSource.clip = null;
            _beepAudioSource.PlayOneShot(clip, volume);
        }

        void StopBeepAudio()
        {
            if (_beepAudioSource != null && _beepAudioSource.isPlaying)
                _beepAudioSource.Stop();
        }

        protected virtual void PlayBombPlantingLoop()
        {
            // Despite the name, the clip plays once per hold. It is skipped while already playing
            // or once _plantingSoundPlayedThisHold is set, and nothing in this method clears that
            // flag.
            if (bombPlantingSound == null) return;
            if (_plantingHoldAudio != null && _plantingHoldAudio.isPlaying) return;
            if (_plantingSoundPlayedThisHold) return;
            EnsurePlantingHoldAudio();
            var pmc = GetLocalMovement();
            // The source is moved under the local player so the 3D sound follows them while they
            // plant.
            if (pmc != null)
            {
                _plantingHoldAudio.transform.SetParent(pmc.transform, false);
                _plantingHoldAudio.transform.localPosition = Vector3.zero;
            }
            else _plantingHoldAudio.transform.SetParent(transform, false);
            ConfigureBombActionAudio3D(_plantingHoldAudio);
            _plantingSoundPlayedThisHold = true;
            _plantingHoldAudio.Stop();
            _plantingHoldAudio.loop = false;
            _plantingHoldAudio.clip = bombPlantingSound;
            _plantingHoldAudio.volume = soundVolume * 0.85f;
            _plantingHoldAudio.Play();
        }

        void StopPlantingHoldAudio()
        {
            if (_plantingHoldAudio != null && _plantingHoldAudio.isPlaying)
                _plantingHoldAudio.Stop();
        }

        protected virtual void SpawnBombExplodeVFX(Vector3 position)
        {
            // Does nothing when no effect prefab is assigned.
            if (bombExplodeVFX == null) return;
            var instance = Instantiate(bombExplodeVFX, position, Quaternion.identity);
            instance.SetActive(true);

            // The object lives at least 5 seconds, extended to cover the longest particle system.
            // Example: a duration of 3 and a maximum start lifetime of 4 give 7.5 seconds.
            float lifeSec = 5f;
            foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                // Clearing before Play restarts each system from empty, even if the prefab was
                // saved mid-simulation.
                ps.Clear(true);
                ps.Play(true);
                var main = ps.main;
                lifeSec = Mathf.Max(lifeSec, main.duration + main.startLifetime.constantMax + 0.5f);
            }
            Destroy(instance, lifeSec);
        }
    }
}

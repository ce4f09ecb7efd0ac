/*
 * Applies server bomb-mode messages to local state: bomb plant, defuse, explosion, drop, pickup,
 * timer ticks, phase changes and the round MVP display. Each handler updates GameManager flags and
 * the private bomb fields first, then drives sounds, world objects, UI, radar and bot logic. Bomb
 * time is stored as a millisecond snapshot stamped with Time.unscaledTime, and phase time
 * likewise; SyncInterpolatedTimersToGameManager picks one of them for GameManager.RoundTimeLeft.
 * Plant and tick messages can be deferred into pending fields while ShouldDeferBombServerEvent
 * holds. OnServerBmTimer forwards to OnServerBmState whenever the phase name differs from the
 * stored one.
 */
using System;
using System.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using Random = System.Random;

    namespace TallaFen.TS.Gameplay
    {
        /// Серверные таймеры/носитель бомбы для бомб-режима.
        public partial class BombManager : MonoBehaviour
        {
            /// Сервер подтвердил установку бомбы.
            public virtual void OnServerBombPlanted(Vector3 pos, long explodeAtMs, string planterUserId = null, float detonationSec = -1f, float plantYaw = 0f)
            {
                // A position within 0.1 units of the origin (squared length under 0.01) counts as
                // missing, so nothing is planted or deferred; for example (0.05, 0, 0.05) gives
                // 0.005 and is dropped.
                if (pos.sqrMagnitude < 0.01f)
                {
                    BombPlantLog("OnServerBombPlanted skip: zero/invalid worldPos from server");
                    return;
                }
                // While deferral applies, only the latest plant's arguments are kept; a second
                // deferred plant overwrites the first.
                if (ShouldDeferBombServerEvent())
                {
                    _pendingBombPlanted = true;
                    _pendingPlantedPos = pos;
                    _pendingPlantYaw = plantYaw;
                    _pendingExplodeAtMs = explodeAtMs;
                    _pendingPlanterUserId = planterUserId;
                    _pendingDetonationSec = detonationSec;
                    BombPlantLog($"deferred OnServerBombPlanted pos={pos}");
                    return;
                }
                // A plant that arrives while a bomb is already planted, with no stored position or
                // one within 0.5 units (squared distance under 0.25), is treated as a repeat: only
                // the timer is refreshed and no second bomb is spawned.
                if (GameManager.instance != null && GameManager.instance.IsBombPlanted
                    && (LastPlantedWorldPos == Vector3.zero || pos == Vector3.zero
                        || (LastPlantedWorldPos - pos).sqrMagnitude < 0.25f))
                {
                    BombPlantLog($"OnServerBombPlanted skip duplicate visual pos={pos}");
                    // Remaining time is explodeAtMs minus the current UTC milliseconds, floored at
                    // 0; for example explodeAtMs = now + 12000 gives 12000. Without an explode
                    // time, the last stored detonation length is used in full.
                    ApplyBombMsLeftSnapshot(explodeAtMs > 0
                        ? Math.Max(0, explodeAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                        : (long)(_plantedDetonationSec * 1000f));
                    return;
                }
                BombPlantLog($"OnServerBombPlanted pos={pos} explodeAtMs={explodeAtMs} planter={planterUserId} yaw={plantYaw}");
                // The resolved position replaces the server position, and the resolved rotation is
                // used when the bomb is shown in the world at the end.
                TryResolvePlantedBombPlacement(pos, plantYaw, out var resolved, out var resolvedRot);
                pos = resolved;
                // GameManager is needed from here on for the planted flag and the reward amount,
                // so the plant stops without it.
                if (GameManager.instance == null) return;
                GameManager.instance.IsBombPlanted = true;
                LastPlantedWorldPos = pos;
                // An empty planter id keeps the previous LastPlanterUserId rather than clearing
                // it.
                if (!string.IsNullOrEmpty(planterUserId))
                    LastPlanterUserId = planterUserId;
                ResetPlantHoldState();
                ResetDefuseHoldState();
                // Planting ends carrying, so carrier flags are cleared before rewards and visuals
                // run.
                ClearAllBombCarriers();
                _bombExplodeAtUtcMs = explodeAtMs;
                // A non-positive detonationSec from the server falls back to BombDetonationSec.
                float det = detonationSec > 0f ? detonationSec : BombDetonationSec;
                _plantedDetonationSec = det;
                long detMs = (long)(det * 1000f);
                long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // msLeft is clamped to the detonation length. Example: det = 40 s gives detMs =
                // 40000; explodeAtMs = now + 38000 gives 38000; explodeAtMs in the past gives
                // 40000; now + 55000 is clamped to 40000.
                long msLeft = explodeAtMs > nowUtc ? explodeAtMs - nowUtc : detMs;
                if (msLeft > detMs) msLeft = detMs;
                if (msLeft <= 0 || msLeft > detMs + 500) msLeft = detMs;
                ApplyBombMsLeftSnapshot(msLeft);
                // Beep state restarts so the beep sequence begins from its first step for this
                // bomb.
                _beepStepIndex = 0;
                _beepIntervalCountdown = 0f;
                // Clears the cached timer text so the new countdown is drawn at once rather than
                // after the next change.
                BombModeUIController.Resolve()?.ResetBombTimerDisplayCache();
                RemoveLocalBombWeaponAfterPlant(planterUserId);
                TryRewardLocalPlanter();
                TryRewardBotActor(planterUserId, GameManager.instance.BombPlantReward);
                PlayBombPlantedSoundGlobal();
                ShowPlantedBombWorld(pos, resolvedRot);
                // Only the master client informs the bot brain, so bots react to the plant on one
                // machine.
                if (MultiplayerNetwork.isMasterClient)
                    BombBotBrain.OnBombPlanted();
                NotifyBombPlanted();
                BombModeUIController.Resolve()?.OnBombPlanted();
                BombModeUIController.Resolve()?.OnBombCarrierChanged(null);
                RadarManager.Resolve()?.ClearWorldBombRadarReveal();
                // Uses the same -2 carrier state as a pickup with no carrier, after the UI has
                // been told there is no carrier.
                SetCarrierState(-2, null);
            }
    
            /// Сервер: Дефьюз завершён.
            public virtual void OnServerBombDefused(string sapperUserId = null)
            {
                // Defuse messages are ignored while the map loading screen is up.
                if (GameManager.instance == null || GameManager.instance.IsMapLoadingScreenActive()) return;
                GameManager.instance.IsBombPlanted = false;
                LastPlantedWorldPos = Vector3.zero;
                // Timer snapshots and the explode time are cleared before rewards and sounds so
                // nothing reads a running countdown afterwards.
                ClearBombTimerSnapshots();
                _bombExplodeAtUtcMs = 0;
                ResetDefuseHoldState();
                ResetBotDefuseState();
                TryRewardLocalDefuser(sapperUserId);
                TryRewardBotActor(sapperUserId, GameManager.instance.BombDefuseReward);
                BombModeUIController.Resolve()?.SetBombTimerAnimSpeed(1f);
                PlayBombDefusedSoundGlobal();
                PlayBombDefuseKitFinishSoundsGlobal();
                // Defused is called on the planted bomb before DestroyPlantedBombWorld, while the
                // object still exists.
                _plantedBomb?.Defused();
                DestroyPlantedBombWorld();
                NotifyBombDefused(sapperUserId);
                BombModeUIController.Resolve()?.OnBombDefused();
                // The HUD pulse gets Vector3.zero here, whereas the explosion handler passes the
                // blast position.
                if (InGameUI.GetActiveInstance() != null)
                    InGameUI.GetActiveInstance().OnBombExplosionHudPulse(Vector3.zero);
                RadarManager.Resolve()?.ClearWorldBombRadarReveal();
            }
    
            /// Первый заданный клип финиша дефьюза: слышно всем (2D глобально).
            private void PlayBombDefuseKitFinishSoundsGlobal()
            {
                // Plays at most one clip: the loop stops after the first non-null entry. Example:
                // [null, A, B] plays only A.
                if (bombDefuseKitFinishSounds == null || bombDefuseKitFinishSounds.Length == 0) return;
                for (int i = 0; i < bombDefuseKitFinishSounds.Length; i++)
                {
                    var clip = bombDefuseKitFinishSounds[i];
                    if (clip == null) continue;
                    Play2DOneShot(clip, soundVolume);
                    break;
                }
            }
    
            /// Сервер: Взрыв бомбы.
            public virtual void OnServerBombExploded()
            {
                // Explosion messages are ignored while the map loading screen is up.
                if (GameManager.instance == null || GameManager.instance.IsMapLoadingScreenActive()) return;
                // The blast position is read before LastPlantedWorldPos is reset below; with a
                // planted bomb object it comes from the damage profile's origin, or from the
                // object's position when it has no profile.
                Vector3 blastPos = LastPlantedWorldPos;
                var explosionProfile = GetActiveExplosionProfile();
                if (_plantedBomb != null && _plantedBomb.Transform != null)
                {
                    blastPos = explosionProfile != null
                        ? explosionProfile.GetExplosionOrigin(_plantedBomb.Transform)
                        : _plantedBomb.Transform.position;
                }
                GameManager.instance.IsBombPlanted = false;
                LastPlantedWorldPos = Vector3.zero;
                ClearBombTimerSnapshots();
                _bombExplodeAtUtcMs = 0;
                _beepStepIndex = 0;
                _beepIntervalCountdown = 0f;
                ResetPlantHoldState();
                ResetDefuseHoldState();
                BombModeUIController.Resolve()?.SetBombTimerAnimSpeed(1f);
                PlayBombExplodedSoundGlobal();
                SpawnBombExplodeVFX(blastPos);
                LastExplosionCenter = blastPos;
                // Damage is applied before Detonate and DestroyPlantedBombWorld, because
                // ApplyBombExplosionDamage finds its damage profile on the planted bomb's
                // transform.
                ApplyBombExplosionDamage(blastPos);
                _plantedBomb?.Detonate();
                DestroyPlantedBombWorld();
                NotifyBombExploded();
                BombModeUIController.Resolve()?.OnBombExploded();
                if (InGameUI.GetActiveInstance() != null)
                    InGameUI.GetActiveInstance().OnBombExplosionHudPulse(blastPos);
                RadarManager.Resolve()?.ClearWorldBombRadarReveal();
            }

            /// <summary>
            /// Returns the BombExplosionDamageProfile component on the planted bomb's transform, or
            /// null when there is no planted bomb, no transform, or no such component.
            /// </summary>
            public BombExplosionDamageProfile GetActiveExplosionProfile()
            {
                if (_plantedBomb != null && _plantedBomb.Transform != null)
                {
                    var profile = _plantedBomb.Transform.GetComponent<BombExplosionDamageProfile>();
                    if (profile != null) return profile;
                }
                return null;
            }

            private BombExplosionDamageProfile ResolveExplosionProfile()
            {
                return GetActiveExplosionProfile();
            }

            /// <summary>
            /// Knockback comes from the profile phase matching the distance; without a profile, or
            /// when no phase covers the distance, a fixed force of 8 is returned.
            /// </summary>
            public float GetKnockbackForExplosionDistance(float distance)
            {
                var profile = ResolveExplosionProfile();
                if (profile != null && profile.TryGetPhaseForDistance(distance, out var phase))
                    return phase.knockbackForce;
                return 8f;
            }

            private void ApplyBombExplosionDamage(Vector3 center)
            {
                // Damage is sent only by the master client inside a room, so each hit is issued
                // once and reaches every client through the RPC; other clients return here.
                if (!MultiplayerNetwork.inRoom) return;
                if (!MultiplayerNetwork.isMasterClient) return;
                var explosionProfile = GetActiveExplosionProfile();
                // Without a damage profile on the planted bomb no one takes explosion damage.
                if (explosionProfile == null) return;

                // The origin is taken from the profile, using the planted bomb's transform when it
                // exists.
                Vector3 blastPos = explosionProfile.GetExplosionOrigin(
                    _plantedBomb != null ? _plantedBomb.Transform : null);
                // -1 is passed as the weapon id when GameManager is missing.
                int bombWeaponId = GameManager.instance != null
                    ? GameManager.instance.BombWeaponID
                    : -1;
                string bombDamageType = "bomb";

                // Every PlayerStats in the scene is checked, in no set order; entries without a
                // network view or owner, and dead players, are skipped.
                foreach (var ps in UnityEngine.Object.FindObjectsByType<TallaFen.TS.Player.PlayerStats>(FindObjectsSortMode.None))
                {
                    if (ps == null || ps.PlayerPhotonView == null) continue;
                    if (ps.PlayerPhotonView.owner == null || !ps.isAlive) continue;

                    float dist = Vector3.Distance(ps.transform.position, blastPos);
                    // Players outside every phase, or in a phase with zero or negative damage,
                    // take nothing.
                    if (!explosionProfile.TryGetPhaseForDistance(dist, out BombDamagePhase phase) || phase.damage <= 0)
                        continue;

                    // ApplyPlayerDamage is sent to all clients with the phase damage, the "bomb"
                    // strings and the bomb weapon id; the other positional values are fixed for
                    // every bomb hit.
                    ps.PlayerPhotonView.RPC(
                        "ApplyPlayerDamage",
                        NetworkTargets.All,
                        phase.damage,
                        "bomb",
                        0,
                        1f,
                        false,
                        bombWeaponId,
                        bombDamageType,
                        -1);
                }
            }
    
            /// Сервер: Бомба выброшена мертвым носителем.
            public virtual void OnServerBombDropped(Vector3 pos)
            {
                // Drop messages are ignored while the map loading screen is up.
                if (GameManager.instance == null || GameManager.instance.IsMapLoadingScreenActive()) return;
                SetCarrierState(-1, null);
                BombBotBrain.OnBombCarrierChanged();
                ClearAllBombCarriers();
                // LastPlantedWorldPos is reused here to hold where the dropped bomb lies, and
                // IsBombPlanted is set false.
                LastPlantedWorldPos = pos;
                GameManager.instance.IsBombPlanted = false;
                ResetPlantHoldState();
                // Makes sure a bomb pickup exists in the world at the drop position.
                WeaponDropManager.Instance?.EnsureBombWorldDropAt(pos);
                var mc = GetLocalMovement();
                if (mc != null) mc.hasBomb = false;
                var wm = PlayerWeaponManager.instance;
                int bombWeaponId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
                // If the local weapon manager still holds the bomb weapon it is removed and
                // another weapon equipped; nothing happens when the bomb weapon id is negative.
                if (bombWeaponId >= 0 && wm != null && wm.HasWeapon(bombWeaponId))
                {
                    wm.RemoveWeapon(bombWeaponId, true);
                    wm.EquipAfterBombDropped();
                }
            }
    
            /// Сервер: Бомба подобрана.
            public virtual void OnServerBombPicked(string carrierUserId)
            {
                // Pickup messages are ignored while the map loading screen is up.
                if (GameManager.instance == null || GameManager.instance.IsMapLoadingScreenActive()) return;
                // An empty carrier id means nobody holds the bomb: carrier state and flags are
                // cleared, and world drops stay in place.
                if (string.IsNullOrEmpty(carrierUserId))
                {
                    SetCarrierState(-2, null);
                    ClearAllBombCarriers();
                }
                else
                {
                    SetCarrierState(-2, carrierUserId);
                    ResolveCarrierActorFromUserId();
                    // For a real carrier, the carrier is applied, the pickup sound and notice
                    // play, every world bomb drop is removed and the stored drop position is
                    // cleared.
                    ApplyBombCarrier(carrierUserId);
                    PlayBombPickupSound();
                    NotifyBombPickedUp(carrierUserId);
                    WeaponDropManager.Instance?.RemoveAllBombDrops();
                    LastPlantedWorldPos = Vector3.zero;
                }
                // Both branches tell the bot brain, clear the radar reveal and update the carrier
                // UI.
                BombBotBrain.OnBombCarrierChanged();
                RadarManager.Resolve()?.ClearWorldBombRadarReveal();
                BombModeUIController.Resolve()?.OnBombCarrierChanged(carrierUserId);
            }
    
            /// Сервер: тик таймера бомбы.
            public virtual void OnServerBombTick(long msLeft)
            {
                // While deferral applies only the latest msLeft is kept; each deferred tick
                // overwrites the previous one.
                if (ShouldDeferBombServerEvent())
                {
                    _pendingBombTickMs = msLeft;
                    return;
                }
                if (GameManager.instance == null) return;
                // The snapshot is stored whether or not a bomb is planted; the UI timer is forced
                // to refresh only while one is planted.
                ApplyBombMsLeftSnapshot(msLeft);
                if (GameManager.instance != null && GameManager.instance.IsBombPlanted)
                {
                    BombModeUIController.Resolve()?.ResetBombTimerDisplayCache();
                    BombModeUIController.Resolve()?.ForceRefreshPhaseTimer();
                }
            }
    
            /// Целые секунды бомбы: ceil(secLeft − 0.001), не меньше 0.
            public static int GetBombDisplaySeconds(float secLeft)
            {
                // Examples: 3.0 s shows 3, 2.4 s shows 3, 0.0005 s shows 0, and any negative value
                // shows 0.
                return Mathf.Max(0, Mathf.CeilToInt(secLeft - 0.001f));
            }
    
            private void ApplyBombMsLeftSnapshot(long msLeft)
            {
                // Negative remaining time is stored as 0. Time.unscaledTime stamps the snapshot,
                // so the stamp keeps advancing even when Time.timeScale is 0.
                _bombMsLeftSnapshot = msLeft > 0 ? msLeft : 0;
                _bombMsLeftSnapshotAt = Time.unscaledTime;
                // BombTickMsLeft receives the same clamped milliseconds as an int.
                BombTickMsLeft = (int)_bombMsLeftSnapshot;
            }
    
            private void ApplyPhaseMsLeftSnapshot(long msLeft)
            {
                // Same clamping and unscaled time stamp as the bomb snapshot, for the phase timer.
                _phaseMsLeftSnapshot = msLeft > 0 ? msLeft : 0;
                _phaseMsLeftSnapshotAt = Time.unscaledTime;
            }
    
            /// RoundTimeLeft — общий таймер раунда/бомбы; обновляется только при заметном изменении.
            private void SyncInterpolatedTimersToGameManager()
            {
                if (GameManager.instance == null) return;
                // With a planted bomb the bomb seconds are used. Otherwise the phase seconds are
                // used when a phase snapshot is set (not negative), and the current RoundTimeLeft
                // is kept when it is not.
                float synced = GameManager.instance.IsBombPlanted
                    ? GetBombSecondsLeft()
                    : (_phaseMsLeftSnapshot >= 0 ? GetPhaseSecondsLeft() : GameManager.instance.RoundTimeLeft);
                // Writes are skipped for changes under 0.04 s; for example, with 30.00 cached,
                // 29.98 is skipped and 29.95 is written.
                if (Mathf.Abs(synced - _cachedRoundTimeLeft) < 0.04f) return;
                _cachedRoundTimeLeft = synced;
                GameManager.instance.RoundTimeLeft = synced;
            }
    
            private BombModeUIController GetCachedBombUi()
            {
                // Re-resolves the UI controller when none is cached or the cached one is more than
                // 1.5 s old, so a replaced controller is picked up within that time.
                if (_cachedBombUi == null || Time.unscaledTime - _cachedBombUiAt > 1.5f)
                {
                    _cachedBombUi = BombModeUIController.Resolve();
                    _cachedBombUiAt = Time.unscaledTime;
                }
                return _cachedBombUi;
            }

            /// Сервер: тик таймера фазы. Смена фазы передаётся в OnServerBmState.
        public void OnServerBmTimer(string phase, long phaseEndsAt, long msLeft, int playersInRoom = -1, bool matchReady = false)
            {
            // An empty phase, or one equal to ServerPhase, only updates the phase timer and lobby
            // fields.
            if (string.IsNullOrEmpty(phase) || string.Equals(ServerPhase, phase, StringComparison.Ordinal))
            {
                ApplyServerPhaseMsLeft(msLeft, phaseEndsAt, playersInRoom, matchReady);
                return;
            }

            // A new phase name is handed to OnServerBmState with the stored round, the current
            // scores and the current carrier; serverFreeze is true only for "freeze". No winner,
            // MVP or bomb-planted values are passed, so serverBombPlanted is false there.
            GameManager gm = GameManager.instance;
            OnServerBmState(phase, phaseEndsAt, ServerRound,
                gm != null ? gm.TeamScoreTerrorists : 0,
                gm != null ? gm.TeamScoreCounterTerrorists : 0,
                CarrierUserId,
                string.Equals(phase, "freeze", StringComparison.Ordinal),
                msLeftFromServer: msLeft,
                playersInRoom: playersInRoom,
                matchReady: matchReady);
            }

            /// Сервер: Состояние режима бомб.
        public virtual void OnServerBmState(string phase, long phaseEndsAt, int round, int tScore, int ctScore, string carrierUserId = null, bool serverFreeze = false, string roundWinnerSide = null, string mvpNick = null, string mvpReason = null, int mvpUserId = 0, long msLeftFromServer = -1, int playersInRoom = -1, bool matchReady = false, bool roundStart = false, int matchMoney = -1, bool adminFreeze = false, bool serverBombPlanted = false)
            {
                // Ignored during map loading or before a game type is set.
                GameManager gm = GameManager.instance;
                if (gm == null || gm.IsMapLoadingScreenActive()) return;
                if (gm.CurrentGameType == null) return;
                // Server side names "red" and "blue" become "t" and "ct", the form the winner and
                // MVP code below compares against.
                if (string.Equals(roundWinnerSide, "red", StringComparison.Ordinal))
                    roundWinnerSide = "t";
                else if (string.Equals(roundWinnerSide, "blue", StringComparison.Ordinal))
                    roundWinnerSide = "ct";
                
                gm.MatchActive = true;
                if (playersInRoom >= 0)
                    ApplyServerLobbyFields(playersInRoom, matchReady);

                // phaseChanged compares with the last stored phase; firstBmState is true only for
                // the first non-empty phase after none was stored.
                string prevPhase = _lastServerPhase;
                bool phaseChanged = !string.Equals(prevPhase, phase, StringComparison.Ordinal);
                bool firstBmState = string.IsNullOrEmpty(prevPhase) && !string.IsNullOrEmpty(phase);

                // Стартовые деньги только при переходе в первую freeze матча.
                if (matchMoney >= 0 && phaseChanged && string.Equals(phase, "freeze", StringComparison.Ordinal))
                {
                    if (string.Equals(prevPhase, "warmup_countdown", StringComparison.Ordinal)
                        || string.Equals(prevPhase, "warmup", StringComparison.Ordinal)
                        || string.Equals(prevPhase, "waiting", StringComparison.Ordinal)
                        || string.IsNullOrEmpty(prevPhase))
                    {
                        ApplyMatchStartMoney(matchMoney);
                    }
                }
                else if (matchMoney >= 0 && firstBmState && IsBombLobbyPhase())
                {
                    ApplyMatchStartMoney(matchMoney);
                }

                // A null phase is stored as an empty string.
                _lastServerPhase = phase ?? "";
                ServerPhase = _lastServerPhase;
                PhaseEndsAtUtcMs = phaseEndsAt;
                ServerRound = round;
                
                // Sync team scores
                gm.TeamScoreTerrorists = tScore;
                gm.TeamScoreCounterTerrorists = ctScore;
                gm.IsWarmup = string.Equals(phase, "warmup", StringComparison.Ordinal)
                    || string.Equals(phase, "warmup_countdown", StringComparison.Ordinal)
                    || string.Equals(phase, "waiting", StringComparison.Ordinal);
                // Receives both phases so it can tell a transition from a repeated state.
                ApplyPhaseEconomy(phase, prevPhase);

                // Timer source, first match wins: a solo lobby in a warmup-type phase has no phase
                // timer; otherwise server msLeft, then phaseEndsAt; with neither, the snapshots
                // are cleared, and for active, freeze or round_end a warning is logged.
                if (IsSoloBmLobby() && (string.Equals(phase, "warmup", StringComparison.Ordinal)
                        || string.Equals(phase, "waiting", StringComparison.Ordinal)
                        || string.Equals(phase, "warmup_countdown", StringComparison.Ordinal)))
                    ClearPhaseTimerSnapshots();
                else if (msLeftFromServer >= 0)
                    ApplyServerPhaseMsLeft(msLeftFromServer, phaseEndsAt, playersInRoom, matchReady);
                else if (phaseEndsAt > 0)
                    RefreshRoundTimeLeftFromServer(phaseEndsAt);
                else if (string.Equals(phase, "active", StringComparison.Ordinal)
                    || string.Equals(phase, "freeze", StringComparison.Ordinal)
                    || string.Equals(phase, "round_end", StringComparison.Ordinal))
                {
                    BmDiag.Warn($"phase={phase} без таймера (endsAt=0 msLeft={msLeftFromServer})");
                    ClearPhaseTimerSnapshots();
                }
                else
                    ClearPhaseTimerSnapshots();
                
                // Local team scores mirror.
                if (TallaFen.TS.Multiplayer.MultiplayerNetwork.inRoom)
                {
                    TallaFen.TS.Multiplayer.MultiplayerTeams.Team.red.ApplyTeamScoreLocal(tScore);
                    TallaFen.TS.Multiplayer.MultiplayerTeams.Team.blue.ApplyTeamScoreLocal(ctScore);
                }
                
                TryEndMatchOnScoreLimit(gm, tScore, ctScore);

                _serverFreezeFlag = serverFreeze;
                _adminFreezeFlag = adminFreeze;
                // The warmup countdown is treated as a freeze, alongside the server flag and the
                // freeze phase.
                bool freezeActive = serverFreeze
                    || string.Equals(phase, "freeze", StringComparison.Ordinal)
                    || IsWarmupCountdownPhase();
                bool roundEnded = string.Equals(phase, "round_end", StringComparison.Ordinal);
                bool isActive = string.Equals(phase, "active", StringComparison.Ordinal);

                // Warmup UI is forced on when entering a warmup-type phase and hidden when
                // entering active, round_end or freeze.
                if (phaseChanged
                    && (string.Equals(phase, "warmup", StringComparison.Ordinal)
                        || string.Equals(phase, "waiting", StringComparison.Ordinal)
                        || string.Equals(phase, "warmup_countdown", StringComparison.Ordinal)))
                {
                    var warmupBootstrapUi = BombModeUIController.Resolve();
                    warmupBootstrapUi?.ForceShowWarmupUi();
                }
                else if (phaseChanged && (isActive || roundEnded || string.Equals(phase, "freeze", StringComparison.Ordinal)))
                {
                    BombModeUIController.Resolve()?.HideWarmupUiForMatch();
                }
                // At round end without a server-planted bomb the bomb state is cleared on every
                // round_end message, but drops, radar reveal and the world bomb are removed only
                // on the transition into round_end.
                if (roundEnded && !serverBombPlanted)
                {
                    GameManager.instance.IsBombPlanted = false;
                    LastPlantedWorldPos = Vector3.zero;
                    _bombExplodeAtUtcMs = 0;
                    _beepStepIndex = 0;
                    _beepIntervalCountdown = 0f;
                    ResetPlantHoldState();
                    ResetDefuseHoldState();
                    if (phaseChanged)
                    {
                        WeaponDropManager.Instance?.RemoveAllBombDrops();
                        RadarManager.Resolve()?.ClearWorldBombRadarReveal();
                        DestroyPlantedBombWorld();
                    }
                }
                else if (freezeActive && phaseChanged)
                {
                    ResetPlantHoldState();
                    ResetDefuseHoldState();
                    if (!serverBombPlanted)
                    {
                        GameManager.instance.IsBombPlanted = false;
                        LastPlantedWorldPos = Vector3.zero;
                        _bombExplodeAtUtcMs = 0;
                        _beepStepIndex = 0;
                        _beepIntervalCountdown = 0f;
                        WeaponDropManager.Instance?.RemoveAllBombDrops();
                        RadarManager.Resolve()?.ClearWorldBombRadarReveal();
                        DestroyPlantedBombWorld();
                    }
                }

                // Lobby phases always unfreeze controls and movement; other phases use the freeze
                // state computed above.
                if (IsBombLobbyPhase())
                {
                    if (PlayerInputManager.instance != null)
                    {
                        PlayerInputManager.instance.FreezePlayerControls = false;
                        PlayerInputManager.instance.FreezeMovementOnly = false;
                    }
                }
                else
                    ApplyPhaseMovementLock(freezeActive, phase);

                // An active-phase carrier is reapplied without a phase change only when the server
                // names a different carrier than the stored one.
                bool carrierSync = isActive
                    && !string.IsNullOrEmpty(carrierUserId)
                    && carrierUserId != CarrierUserId;

                if (phaseChanged && freezeActive)
                    BombModeUIController.Resolve()?.OnNewRoundStarted();

                if (phaseChanged)
                {
                    // On a phase change the carrier is chosen by phase: granted to all terrorists,
                    // the named carrier in active, and at round end the named carrier or no
                    // carrier at all.
                    if (PhaseGrantsBombToAllTerrorists(ServerPhase))
                    {
                        SetCarrierState(-2, null);
                        GrantBombToAllTerroristsLocally();
                    }
                    else if (isActive)
                        ApplyActivePhaseCarrier(carrierUserId);
                    else if (roundEnded)
                    {
                        if (!string.IsNullOrEmpty(carrierUserId))
                            ApplyActivePhaseCarrier(carrierUserId);
                        else
                        {
                            ClearAllBombCarrierFlagsOnly();
                            SetCarrierState(-2, null);
                        }
                    }

                    BmDiag.LogPhase(phase, prevPhase, ServerRound, msLeftFromServer, ServerPlayersInRoom, ServerMatchReady);

                    // Only the master client passes the phase change to bot sync; the winner side
                    // goes along only at round end.
                    if (MultiplayerNetwork.isMasterClient)
                    {
                        BombBotSync.OnPhaseChanged(phase, prevPhase, roundStart, matchMoney,
                            roundEnded ? roundWinnerSide : null);
                    }
                }
                else if (carrierSync)
                    ApplyActivePhaseCarrier(carrierUserId);

                // On entering round_end the winner falls back to the higher score when the server
                // sends none; equal scores leave it empty, so no pending winner or money reward is
                // set.
                if (phaseChanged && roundEnded)
                {
                    CaptureLoadoutMemoryAtRoundEnd();
                    
                    string winnerSide = roundWinnerSide;
                    if (string.IsNullOrEmpty(winnerSide) && gm != null)
                    {
                        if (gm.TeamScoreTerrorists > gm.TeamScoreCounterTerrorists)
                            winnerSide = "t";
                        else if (gm.TeamScoreCounterTerrorists > gm.TeamScoreTerrorists)
                            winnerSide = "ct";
                    }
                    
                    // Skip reward on the first BmState (avoids round reward on every client at match start).
                    if (!firstBmState && !string.IsNullOrEmpty(winnerSide))
                        SetPendingRoundWinner(winnerSide);

                    if (!firstBmState && !string.IsNullOrEmpty(winnerSide))
                        ApplyRoundMoneyReward(winnerSide, mvpReason);

                    // _lastMvpShownRound limits the MVP display to once per round; with no MVP
                    // nick a fallback is resolved from the user id or the winning team.
                    if (ServerRound != _lastMvpShownRound)
                    {
                        string resolvedReason = string.IsNullOrEmpty(mvpReason)
                            ? InferMvpReasonFromWinner(winnerSide)
                            : mvpReason;
                        if (!string.IsNullOrEmpty(mvpNick))
                            OnServerBmStateMvp(mvpNick, resolvedReason, winnerSide, mvpUserId);
                        else
                        {
                            string fallbackMvp = ResolveFallbackMvpNick(winnerSide, mvpUserId);
                            if (!string.IsNullOrEmpty(fallbackMvp))
                                OnServerBmStateMvp(fallbackMvp, resolvedReason, winnerSide, mvpUserId);
                        }
                    }
                }
                else if (roundEnded && _mvpRoutine == null && ServerRound != _lastMvpShownRound)
                {
                    string winnerSide = roundWinnerSide;
                    if (string.IsNullOrEmpty(winnerSide) && gm != null)
                    {
                        if (gm.TeamScoreTerrorists > gm.TeamScoreCounterTerrorists)
                            winnerSide = "t";
                        else if (gm.TeamScoreCounterTerrorists > gm.TeamScoreTerrorists)
                            winnerSide = "ct";
                    }
                    string resolvedReason = string.IsNullOrEmpty(mvpReason)
                        ? InferMvpReasonFromWinner(winnerSide)
                        : mvpReason;
                    string resolvedMvp = !string.IsNullOrEmpty(mvpNick)
                        ? mvpNick
                        : ResolveFallbackMvpNick(winnerSide, mvpUserId);
                    if (!string.IsNullOrEmpty(resolvedMvp))
                        OnServerBmStateMvp(resolvedMvp, resolvedReason, winnerSide, mvpUserId);
                }

                // Leaving round_end for a phase other than round_end closes the MVP UI, unless the
                // MVP pause is holding respawn.
                if (phaseChanged && !roundEnded && string.Equals(prevPhase, "round_end", StringComparison.Ordinal)
                    && !_mvpBlockingRespawn)
                    DismissRoundMvpUi();

                // Leaving any phase for one other than round_end resets the shown-round marker, so
                // the next round end can show its MVP.
                if (!roundEnded && phaseChanged)
                    _lastMvpShownRound = -1;

                if (phaseChanged && string.Equals(phase, "freeze", StringComparison.Ordinal)
                    && string.Equals(prevPhase, "round_end", StringComparison.Ordinal))
                {
                    // Loadout is captured here only if it was not captured when round_end began.
                    if (!_roundEndLoadoutCaptured)
                        CaptureLoadoutMemoryAtRoundEnd();
                    GameManager.instance.IsBombPlanted = false;
                    ClearBombTimerSnapshots();
                    _bombExplodeAtUtcMs = 0;
                    _beepStepIndex = 0;
                    _beepIntervalCountdown = 0f;
                    DestroyPlantedBombWorld();
                }

                // Battlefield and pending weapon drops are cleared on every entry into freeze,
                // except while the MVP pause is blocking respawn.
                if (phaseChanged && string.Equals(phase, "freeze", StringComparison.Ordinal) && !_mvpBlockingRespawn)
                {
                    BattlefieldCleanup.ClearBeforeRoundWarmup();
                    FlushPendingWeaponDropsClear();
                }

                // From round_end into freeze the local player respawns now, or, while the MVP
                // pause blocks, the respawn reason is stored for later if the local player needs
                // one.
                if (phaseChanged && string.Equals(phase, "freeze", StringComparison.Ordinal)
                    && string.Equals(prevPhase, "round_end", StringComparison.Ordinal))
                {
                    if (!_mvpBlockingRespawn)
                    {
                        EndRoundMvpAndCleanup();
                        OnRoundRespawnFromServer("freeze", null, 0);
                    }
                    else if (LocalPlayerNeedsBmRespawn())
                        _pendingRespawnReason = "freeze";
                }
                else if (phaseChanged && string.Equals(phase, "freeze", StringComparison.Ordinal)
                    && (string.Equals(prevPhase, "warmup_countdown", StringComparison.Ordinal)
                    || string.Equals(prevPhase, "warmup", StringComparison.Ordinal)))
                {
                    ClearLocalDeathPresentationForMatchStart();
                    BattlefieldCleanup.ClearBeforeRoundWarmup();
                    ClearRoundStartLoadoutMemory();
                    ClearAllBombCarriers();
                }

            }

            public void OnServerBmStateMvp(string mvpNick, string mvpReason, string roundWinnerSide = null, int mvpUserId = 0)
            {
                // A running MVP display is dismissed before a new one starts.
                if (_mvpRoutine != null)
                    DismissRoundMvpUi();

                // The nick falls back to a player name by user id or winning team, then to the
                // side's display name; if all are empty the respawn block is released and nothing
                // is shown.
                string showNick = mvpNick;
                if (string.IsNullOrEmpty(showNick))
                    showNick = ResolveFallbackMvpNick(roundWinnerSide, mvpUserId);
                if (string.IsNullOrEmpty(showNick))
                    showNick = RoundWinnerSideToDisplayName(roundWinnerSide);
                if (string.IsNullOrEmpty(showNick))
                {
                    _mvpBlockingRespawn = false;
                    return;
                }

                string showReason = string.IsNullOrEmpty(mvpReason)
                    ? InferMvpReasonFromWinner(roundWinnerSide)
                    : mvpReason;
                // The round is recorded before the pause and coroutine start, so OnServerBmState
                // does not start a second display for the same round.
                _lastMvpShownRound = ServerRound;
                BeginRoundMvpPause();
                _mvpRoutine = StartCoroutine(ShowMvpCoroutine(showNick, showReason, roundWinnerSide, mvpUserId));
            }

            private static string InferMvpReasonFromWinner(string roundWinnerSide)
            {
                // "t" and "ct" map to elimination reasons, and any other value, including null, to
                // "kills".
                if (roundWinnerSide == "t") return "elimination_t";
                if (roundWinnerSide == "ct") return "elimination_ct";
                return "kills";
            }

            private static bool TryMatchMvpPlayer(MultiplayerPlayer p, int mvpUserId)
            {
                // A zero id never matches. A match is either the player's ID or, for positive ids
                // only, a "userId" custom property; a value that cannot be converted counts as no
                // match.
                if (p == null || mvpUserId == 0) return false;
                if (p.ID == mvpUserId) return true;
                if (mvpUserId <= 0 || p.CustomProperties == null || !p.CustomProperties.ContainsKey("userId"))
                    return false;
                try
                {
                    return Convert.ToInt32(p.CustomProperties["userId"]) == mvpUserId;
                }
                catch
                {
                    return false;
                }
            }

            private static string ResolveFallbackMvpNick(string roundWinnerSide, int mvpUserId)
            {
                // Lookup order: allPlayers by ID, then playerList through TryMatchMvpPlayer, then
                // a managed client bot for negative ids. A player without a nickname shows as
                // Player_ plus the ID.
                if (mvpUserId != 0 && MultiplayerNetwork.inRoom)
                {
                    foreach (var kv in MultiplayerNetwork.allPlayers)
                    {
                        if (kv.Value != null && kv.Value.ID == mvpUserId)
                            return kv.Value.NickName ?? $"Player_{kv.Value.ID}";
                    }
                    foreach (var p in MultiplayerNetwork.playerList)
                    {
                        if (TryMatchMvpPlayer(p, mvpUserId))
                            return p.NickName ?? $"Player_{p.ID}";
                    }
                    if (mvpUserId < 0 && BotNavSync.IsManagedClientBotId(mvpUserId)
                        && MultiplayerNetwork.allPlayers.TryGetValue(mvpUserId, out var botLocal)
                        && botLocal != null)
                        return botLocal.NickName ?? $"BOT_{mvpUserId}";
                }
                // With no id match, the first active player on the winning team is used; any side
                // other than "ct" maps to the red team.
                if (!string.IsNullOrEmpty(roundWinnerSide) && MultiplayerNetwork.inRoom)
                {
                    MultiplayerTeams.Team winTeam = roundWinnerSide == "ct"
                        ? MultiplayerTeams.Team.blue
                        : MultiplayerTeams.Team.red;
                    foreach (var p in MultiplayerNetwork.playerList)
                    {
                        if (p == null || p.IsInactive) continue;
                        if (p.GetTeam() == winTeam)
                            return p.NickName ?? $"Player_{p.ID}";
                    }
                }
                // Outside a room, or when nothing matched, the winner side's display name is
                // returned.
                return RoundWinnerSideToDisplayName(roundWinnerSide);
            }
        }
}

/*
 * Drives the client side of entering a map and the sound around it. LoadSceneAsync waits for the
 * multiplayer room and loads the map scene with activation held back. It keeps the loading bar
 * moving from real and elapsed progress, then loads the in-game UI scene and hands off to
 * CompleteMapLoadAfterSceneReady. Loading music is a timed chain of a main clip, a riser at 7.4 s,
 * a final hit at 8.7 s and a looping bed at 20 s, plus an FMOD ambient event for the map. These
 * sources are child objects of this manager, registered in mapMusicSourceBaseVolumes so
 * ApplyMusicVolume can rescale them. The rest covers spawn-menu helpers, a readiness check for the
 * in-game scene, muzzle flashes with static wrappers on the shared instance, and one-shot sounds
 * for deaths, weapon drops and pickups.
 */
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        #region Map loading sequence

        // Loads the map scene while keeping the loading screen visible and
        // advancing the progress bar by real async-load progress.  Unity's
        // async progress caps at 0.9 until allowSceneActivation is true, so
        // we scale real progress into the 18 -> 90 range, then animate 90 -> 100
        // once the scene is activated and ready.
        private IEnumerator LoadSceneAsync(string sceneName, int loadSeq)
        {
            // Every wait point in this coroutine compares loadSeq with mapSceneLoadSequence. Once
            // they differ, it exits at once without touching shared state, so a newer load can
            // take over the screen and music.
            if (loadSeq != mapSceneLoadSequence)
            {
                yield break;
            }

            UnityEngine.Debug.Log($"[fix_room] LoadSceneAsync: start scene={sceneName} seq={loadSeq} from={SceneManager.GetActiveScene().name}");

            // Marks that this coroutine owns the loading screen. The join-timeout and test-mode
            // exits below clear it again.
            _controlledMapLoadActive = true;
            // The menu root is hidden before the loading screen is set up, so the two are not
            // visible together.
            TallaFen.TS.UI.Menu.Instance?.SetMenuRootVisible(false);
            // CurrentMap is resolved from the scene name first, so the loading screen art and the
            // clip picked in StartMapLoadingMusic can come from that map. If CurrentMap is still
            // null, the screen is shown without map visuals.
            ResolveCurrentMapByName(sceneName);

            if (CurrentMap != null)
            {
                ApplyLoadingScreenMapVisuals(CurrentMap);
            }
            else
            {
                SetLoadingScreenActive(true, CurrentMap);
            }

            // Reset progress unless the loading screen is already up and
            // showing progress.
            if (!(IsMapLoadingScreenActive() && _loadingDisplayProgress > 0.02f))
            {
                // A bar already past 2% on an active loading screen is kept instead of reset, so a
                // repeated load request does not make it jump back to zero.
                ResetLoadingProgressState();
            }
            else if (MultiplayerNetwork.inRoom)
            {
                // When the room is already joined, the bar is lifted to at least 0.22 here and
                // again below, skipping the join phase. A bar showing 0.10 jumps to 0.22, while
                // one showing 0.30 stays at 0.30.
                UpdateLoadingProgressDisplay(Mathf.Max(_loadingDisplayProgress, 0.22f), 0.38f);
            }

            // Music is started only if not already playing, so a second load request keeps the
            // running timeline rather than restarting it.
            if (!isPlayingMapLoadingMusic)
            {
                StartMapLoadingMusic(false);
            }

            if (!MultiplayerNetwork.inRoom)
            {
                // Photon may still be handshake-ing.  Wait up to 25 seconds; if the
                // join completes we continue to scene-load.  If it times out we abort
                // cleanly so the player is not stuck here forever.
                float joinTimeout = 0f;
                // The wait counts Time.unscaledDeltaTime, so a zero timeScale cannot stall the 25
                // second limit. The keep-alive hook is called on every frame of the wait.
                while (!MultiplayerNetwork.inRoom && joinTimeout < 25f)
                {
                    if (loadSeq != mapSceneLoadSequence)
                    {
                        yield break;
                    }
                    joinTimeout += Time.unscaledDeltaTime;
                    PlayerStatusManager.Instance?.SendGameKeepAliveIfNeeded();
                    float joinRatio = Mathf.Clamp01(joinTimeout / 25f);
                    float elapsedRatio = GetLoadingElapsedRatio();
                    // The join phase fills at most 0.18 of the bar, taking the larger of join time
                    // and elapsed time. Example: 12.5 s into the wait, joinRatio is 0.5, giving
                    // 0.09. If GetLoadingElapsedRatio returns 0.8, the time term is 0.112, so
                    // 0.112 is shown.
                    float joinDisplay = Mathf.Min(0.18f, Mathf.Max(joinRatio * 0.18f, elapsedRatio * 0.14f));
                    UpdateLoadingProgressDisplay(joinDisplay, 0.38f);
                    yield return null;
                }
                // The timeout path undoes what this coroutine set up: it clears the coroutine
                // handle and scene name, stops the music and hides the loading screen, so the
                // player returns to a usable state and the next load starts fresh.
                if (!MultiplayerNetwork.inRoom)
                {
                    UnityEngine.Debug.LogError("[fix_room] LoadSceneAsync: failed to join room before map load (timeout or disconnect).");
                    _controlledMapLoadActive = false;
                    mapSceneLoadCoroutine = null;
                    activeMapSceneLoadName = null;
                    StopMapLoadingMusic();
                    SetLoadingScreenActive(false, null);
                    yield break;
                }
            }
            else
            {
                UpdateLoadingProgressDisplay(Mathf.Max(_loadingDisplayProgress, 0.22f), 0.38f);
            }

            // With activation held back, Unity stops reporting progress at 0.9 and the new scene
            // cannot replace the loading screen until the flag is released below.
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
            operation.allowSceneActivation = false;

            while (operation.progress < 0.9f)
            {
                if (loadSeq != mapSceneLoadSequence)
                {
                    yield break;
                }

                // Unlike the join loop, this keep-alive call checks both the room and the manager
                // explicitly before sending.
                if (MultiplayerNetwork.inRoom && PlayerStatusManager.Instance != null)
                {
                    PlayerStatusManager.Instance.SendGameKeepAliveIfNeeded();
                }

                float sceneRatio = Mathf.Clamp01(operation.progress / 0.9f);
                float elapsedRatioScene = GetLoadingElapsedRatio();
                // The scene phase maps progress 0..0.9 onto 0.18..0.90, while elapsed time alone
                // can push the bar to 0.88. Example: progress 0.45 gives sceneRatio 0.5 and 0.5 ×
                // 0.72 + 0.18 = 0.54. With an elapsed ratio of 0.7, the time term is 0.616, so
                // 0.616 is shown.
                float displayedProgress = Mathf.Clamp01(Mathf.Max(sceneRatio * 0.72f + 0.18f, elapsedRatioScene * 0.88f));
                
                // Тестовый режим - бесконечная загрузка для демонстрации анимации
                if (infiniteLoadingTest)
                {
                    // In test mode, the bar swings between 0 and 0.88 driven by unscaled time, and
                    // a log line is written on every frame of the load.
                    displayedProgress = Mathf.PingPong(Time.unscaledTime * 0.35f, 0.88f);
                    UnityEngine.Debug.Log("[TEST] Infinite loading enabled - progress bar animating");
                }
                
                UpdateLoadingProgressDisplay(displayedProgress, 0.38f);
                yield return null;
            }

            // Проверяем, нужна ли бесконечная загрузка (тестовый режим)
            if (infiniteLoadingTest)
            {
                // In test mode the coroutine ends here. The scene stays loaded to 0.9 but is never
                // activated, and the loading screen stays up.
                UnityEngine.Debug.Log("[TEST] Infinite loading test active - scene not activated");
                _controlledMapLoadActive = false;
                yield break;
            }

            // Releasing activation lets Unity switch scenes; operation.isDone cannot become true
            // before this.
            operation.allowSceneActivation = true;

            // Spin while Unity activates the scene (objects instantiate, Awakes
            // run, etc.).  Keep the bar visibly below 100% so the player has a
            // clear sense of forward progress while the scene builds.
            while (!operation.isDone)
            {
                if (loadSeq != mapSceneLoadSequence)
                {
                    yield break;
                }

                // While the scene activates, the bar is held at 0.9 or above but never pushed to
                // 1, which is left to the animation below.
                UpdateLoadingProgressDisplay(Mathf.Max(_loadingDisplayProgress, 0.9f), 0.38f);
                yield return null;
            }

            // The bridge's loaded state is reset, then this coroutine waits on
            // EnsureInGameUISceneLoadedCoroutine, passing "InGameUICanvas" and 15f, before
            // continuing.
            InGameUISceneBridge.ResetLoadedState();
            yield return InGameUISceneBridge.EnsureInGameUISceneLoadedCoroutine("InGameUICanvas", 15f);

            // The UI scene wait spans frames, so the load sequence is checked again before the
            // final steps.
            if (loadSeq != mapSceneLoadSequence)
            {
                yield break;
            }

            // Animate from whatever the bar is currently showing up to 100%,
            // then finish the map load.
            yield return AnimateLoadingProgressTo(1f, 0.35f);

            // CompleteMapLoadAfterSceneReady runs only after the bar has reached 1, and receives
            // the same loadSeq.
            yield return CompleteMapLoadAfterSceneReady(loadSeq);
        }

        #endregion

        #region Audio and environment

        private void StartMapLoadingMusic(bool playImmediate = false)
        {
            // The map's MainAudioClip takes priority and mapLoadingMusicClip is the fallback. If
            // both are null, nothing plays and the ambient is not started either.
            AudioClip loadingClip = CurrentMap != null && CurrentMap.MainAudioClip != null
                ? CurrentMap.MainAudioClip
                : mapLoadingMusicClip;

            if (loadingClip == null)
            {
            UnityEngine.Debug.LogWarning("[MapLoading] Музыка загрузки карты не установлена! Проверьте MainAudioClip в MapSettings или mapLoadingMusicClip в GameManager.");
                return;
            }

            // If the same clip is already playing, the music timeline is left alone. Only the FMOD
            // ambient is restarted, and only if it is not active.
            if (isPlayingMapLoadingMusic &&
                mapLoadingFirstSource != null &&
                mapLoadingFirstSource.clip == loadingClip)
            {
                if (!ambientFmodEventActive)
                {
                    StartMapAmbient();
                }

                MultiplayerLog.Verbose("[MapLoading] Музыка загрузки уже активна, повторный запуск не требуется");
                return;
            }

            // If a different clip is playing, the old timeline and ambient are cleared before the
            // new clip is set up.
            if (isPlayingMapLoadingMusic)
            {
                ResetMapLoadingMusicForNewJoin();
            }

            mapLoadingMusicDuration = loadingClip.length;
            if (mapLoadingMusicCoroutine != null)
            {
                StopCoroutine(mapLoadingMusicCoroutine);
            }

            // The ambient starts now, before the music, which may be delayed. StartMapAmbient
            // stops any earlier instance first.
            StartMapAmbient();

            if (mapLoadingMusicCoroutine != null)
            {
                StopCoroutine(mapLoadingMusicCoroutine);
                mapLoadingMusicCoroutine = null;
            }

            // With playImmediate, the clip starts this frame. Otherwise it starts after 0.3 s of
            // real time, which still elapses when timeScale is zero. The coroutine handle is kept
            // so reset or stop can cancel it before playback.
            if (playImmediate)
            {
                PlayMapLoadingMusicDirect(loadingClip);
                return;
            }

            mapLoadingMusicCoroutine = StartCoroutine(PlayMapLoadingMusicWithDelay(loadingClip, 0.3f));

        }

        private IEnumerator PlayMapLoadingMusicWithDelay(AudioClip clip, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            PlayMapLoadingMusicDirect(clip);
        }

        private void PlayMapLoadingMusicDirect(AudioClip loadingClip)
        {
            // A direct start and a delayed start can both reach this point; the later one returns
            // without creating a second source.
            if (isPlayingMapLoadingMusic)
            {
                UnityEngine.Debug.LogWarning("[MapLoading] ⚠️ Музыка загрузки уже проигрывается, отменяем дублирование");
                return;
            }

            // The flags are cleared so UpdateMapLoadingAudio plays the riser, final and loop
            // layers once each for this clip.
            mapLoadingComplete = false;
            isPlayingMapLoadingMusic = true;
            riserPlayed = false;
            finalPlayed = false;
            loopPlayed = false;

            // Создаём основной AudioSource
            GameObject mainGO = new GameObject("MapLoadingAudio_Main");
            // Parented to the manager and remembered in mapLoadingFirstGO, so StopMapLoadingMusic
            // and ResetMapLoadingMusicForNewJoin can destroy it.
            mainGO.transform.SetParent(transform);

            AudioSource mainSource = mainGO.AddComponent<AudioSource>();
            mainSource.clip = loadingClip;
            mainSource.volume = 0.8f;
            mainSource.loop = false;
            mainSource.spatialBlend = 0;
            // ignoreListenerPause keeps this source audible while AudioListener.pause is set.
            // Priority 0 is Unity's highest, so this voice is dropped last when voices run short.
            mainSource.ignoreListenerPause = true;
            mainSource.priority = 0;
            // Registration replaces the 0.8 volume set above with 0.8 ×
            // PlayerStatusManager.MusicVolume. Play comes after, so playback starts at the scaled
            // level.
            RegisterMapMusicSource(mainSource, 0.8f);
            mainSource.Play();

            mapLoadingFirstSource = mainSource;
            mapLoadingMusicDuration = loadingClip.length;
            // Every timed layer in UpdateMapLoadingAudio is measured from this stopwatch, which
            // counts wall-clock time regardless of timeScale.
            mapLoadingStopwatch = Stopwatch.StartNew();

            mapLoadingFirstGO = mainGO;
        }

        private void UpdateMapLoadingAudio()
        {
            // Does nothing unless a loading-music timeline is running.
            if (!isPlayingMapLoadingMusic || mapLoadingStopwatch == null) return;

            double elapsedSeconds = mapLoadingStopwatch.ElapsedMilliseconds / 1000.0;

            // Past 0.75 s, a missing main source ends the timeline. PlayLoopSound destroys the
            // main object, so once the loop bed has started, this check stops tracking on a later
            // call.
            if (elapsedSeconds > 0.75 && mapLoadingFirstSource == null)
            {
                isPlayingMapLoadingMusic = false;
                mapLoadingStopwatch.Stop();
                return;
            }

            // Each layer sets its flag right after playing, so repeated calls trigger it once. A
            // first call at 9.0 s would fire the riser and the final hit together.
            if (elapsedSeconds >= 7.4 && !riserPlayed)
            {
                PlayRiserSound();
                riserPlayed = true;
            }

            if (elapsedSeconds >= 8.7 && !finalPlayed)
            {
                PlayFinalSound();
                finalPlayed = true;
            }

            // The loop bed starts only if loading is still unfinished at 20 s.
            if (elapsedSeconds >= 20.0 && !loopPlayed && !mapLoadingComplete)
            {
                PlayLoopSound(mapLoadingFirstGO);
                loopPlayed = true;
            }

            // Tracking ends once loading is complete and both the riser and final hit have played.
            // If loading finishes before 8.7 s, the timeline keeps running so those two layers
            // still play.
            if (mapLoadingComplete && riserPlayed && finalPlayed)
            {
                isPlayingMapLoadingMusic = false;
                mapLoadingStopwatch.Stop();
            }
        }

        private void PlayRiserSound()
        {
            if (mapLoadingRiserClip == null) return;

            // 3 экземпляра для более громкого эффекта
            for (int i = 0; i < 3; i++)
            {
                // Three identical riser sources are stacked. Each is registered at base volume 1,
                // so the music volume setting scales all three.
                GameObject callGO = new GameObject("MapLoadingAudio_Riser_" + i);
                callGO.transform.SetParent(transform);
                AudioSource source = callGO.AddComponent<AudioSource>();
                source.clip = mapLoadingRiserClip;
                RegisterMapMusicSource(source, 1f);
                source.loop = false;
                source.spatialBlend = 0;
                source.Play();
            }

            float duration = mapLoadingRiserClip.length;
            for (int i = 0; i < 3; i++)
            {
                // Each riser child is looked up by name so it can be destroyed 0.2 s after the
                // clip's length has elapsed.
                Transform t = transform.Find("MapLoadingAudio_Riser_" + i);
                if (t != null)
                {
                    Destroy(t.gameObject, duration + 0.2f);
                }
            }
        }

        private void PlayFinalSound()
        {
            if (mapLoadingFinalClip == null) return;

            // A single final-hit source, destroyed 0.2 s after its clip length.
            GameObject callGO = new GameObject("MapLoadingAudio_Final");
            callGO.transform.SetParent(transform);
            AudioSource source = callGO.AddComponent<AudioSource>();
            source.clip = mapLoadingFinalClip;
            RegisterMapMusicSource(source, 1f);
            source.loop = false;
            source.spatialBlend = 0;
            source.Play();

            float duration = mapLoadingFinalClip.length;
            Destroy(callGO, duration + 0.2f);
        }

        private void PlayLoopSound(GameObject firstGO)
        {
            if (mapLoadingLoopClip == null) return;

            // The main music object is destroyed as the looping bed takes over from it.
            Destroy(firstGO);

            GameObject loopGO = new GameObject("MapLoadingAudio_Loop");
            loopGO.transform.SetParent(transform);

            AudioSource loopSource = loopGO.AddComponent<AudioSource>();
            loopSource.clip = mapLoadingLoopClip;
            RegisterMapMusicSource(loopSource, 0.8f);
            // The bed loops until the waiting thread below releases it.
            loopSource.loop = true;
            loopSource.spatialBlend = 0;
            loopSource.Play();

            // Отдельный поток для ожидания mapLoadingComplete
            new System.Threading.Thread(() =>
            {
                // A background thread polls mapLoadingComplete every 100 ms. Unity objects may
                // only be changed on the main thread, so the release is queued on
                // GameMainThreadDispatcher.
                while (!mapLoadingComplete)
                {
                    System.Threading.Thread.Sleep(100);
                }

                GameMainThreadDispatcher.Instance.Enqueue(() =>
                {
                    // Turning loop off lets the current pass finish. The object is then destroyed
                    // at most one clip length plus 0.2 s later.
                    loopSource.loop = false;
                    Destroy(loopGO, mapLoadingLoopClip.length + 0.2f);
                });
            })
            { IsBackground = true }.Start();
        }

        private IEnumerator MapLoadingMusicLoop(AudioClip loadingClip)
        {
            yield break;
        }

        // Per-match / new-join reset of the map-loading music state, so a
        // player who leaves a match and joins a new one in the same session
        // starts the new match's loading music from a clean state.
        private void ResetMapLoadingMusicForNewJoin()
        {
            if (mapLoadingMusicCoroutine != null)
            {
                StopCoroutine(mapLoadingMusicCoroutine);
                mapLoadingMusicCoroutine = null;
            }
            isPlayingMapLoadingMusic = false;
            // Unlike StopMapLoadingMusic, this leaves mapLoadingComplete false and also stops the
            // FMOD ambient, ready for a fresh timeline.
            mapLoadingComplete = false;
            if (mapLoadingFirstGO != null)
            {
                Destroy(mapLoadingFirstGO);
                mapLoadingFirstGO = null;
            }
            mapLoadingFirstSource = null;
            if (mapLoadingStopwatch != null)
            {
                mapLoadingStopwatch.Stop();
                mapLoadingStopwatch = null;
            }
            riserPlayed = false;
            finalPlayed = false;
            loopPlayed = false;
            StopMapAmbient();
        }

        private void StopMapLoadingMusic()
        {
            if (mapLoadingMusicCoroutine != null)
            {
                StopCoroutine(mapLoadingMusicCoroutine);
                mapLoadingMusicCoroutine = null;
            }

            // Records in realtimeSinceStartup when map loading ended.
            mapLoadingCompleteTime = Time.realtimeSinceStartup;
            // Setting mapLoadingComplete releases the loop bed's waiting thread and lets
            // UpdateMapLoadingAudio finish. The FMOD ambient is not stopped here.
            mapLoadingComplete = true;
            isPlayingMapLoadingMusic = false;

            if (mapLoadingFirstGO != null)
            {
                Destroy(mapLoadingFirstGO);
                mapLoadingFirstGO = null;
            }
            mapLoadingFirstSource = null;

            if (mapLoadingStopwatch != null)
            {
                mapLoadingStopwatch.Stop();
                mapLoadingStopwatch = null;
            }

            riserPlayed = false;
            finalPlayed = false;
            loopPlayed = false;
        }

        private void StartMapAmbient()
        {
            // Any earlier instance is stopped first, so repeated calls never leave two ambient
            // events running.
            StopMapAmbient();

            if (CurrentMap == null)
            {
                return;
            }

            // IsNull means no FMOD event is assigned; the method returns with
            // ambientFmodEventActive unchanged, and false after the stop above.
            if (CurrentMap.AmbientFmodEvent.IsNull)
            {
                UnityEngine.Debug.LogWarning("[MapAmbient] FMOD event не назначен для карты " + CurrentMap.MapName);
                return;
            }

            try
            {
                ambientFmodEventInstance = FMODUnity.RuntimeManager.CreateInstance(CurrentMap.AmbientFmodEvent);
                FMOD.Studio.EventDescription description;
                ambientFmodEventInstance.getDescription(out description);
                description.isOneshot(out bool isOneShot);
                // A one-shot event only triggers a warning; it is still started.
                if (isOneShot)
                {
                    UnityEngine.Debug.LogWarning("[MapAmbient] Event карты " + CurrentMap.MapName + " помечен как one-shot. В FMOD Studio включи Loop.");
                }

                ambientFmodEventInstance.setVolume(1f);
                ambientFmodEventInstance.start();
                // The flag is set only after start succeeds. StopMapAmbient acts only when it is
                // true.
                ambientFmodEventActive = true;

                UnityEngine.Debug.Log("[MapAmbient] Запущен FMOD event карты " + CurrentMap.MapName);
            }
            catch (FMODUnity.EventNotFoundException)
            {
                // Only EventNotFoundException is caught here; any other exception propagates to
                // the caller.
                UnityEngine.Debug.LogWarning($"[MapAmbient] FMOD event не найден: {CurrentMap.AmbientFmodEvent}");
                ambientFmodEventActive = false;
            }
        }

        public void ApplyMusicVolume(float volume)
        {
            // Clamped to 0..1, and each source plays at its base volume times this value. A source
            // registered at 0.8 with volume 0.5 plays at 0.4.
            volume = Mathf.Clamp01(volume);
            List<AudioSource> destroyedSources = null;
            foreach (var entry in mapMusicSourceBaseVolumes)
            {
                // Destroyed sources compare equal to null through Unity's overloaded ==. They are
                // collected and removed after the loop, because removing from a Dictionary while
                // enumerating it throws InvalidOperationException.
                if (entry.Key == null)
                {
                    if (destroyedSources == null)
                    {
                        destroyedSources = new List<AudioSource>();
                    }
                    destroyedSources.Add(entry.Key);
                    continue;
                }

                entry.Key.volume = entry.Value * volume;
            }

            if (destroyedSources != null)
            {
                for (int i = 0; i < destroyedSources.Count; i++)
                {
                    mapMusicSourceBaseVolumes.Remove(destroyedSources[i]);
                }
            }
        }

        private void RegisterMapMusicSource(AudioSource source, float baseVolume)
        {
            if (source == null)
            {
                return;
            }

            baseVolume = Mathf.Clamp01(baseVolume);
            // The indexer overwrites any existing entry, so registering a source again only
            // updates its base volume.
            mapMusicSourceBaseVolumes[source] = baseVolume;
            // The current music setting is applied immediately, so a source created between calls
            // to ApplyMusicVolume still matches the others.
            source.volume = baseVolume * PlayerStatusManager.MusicVolume;
        }

        private void StopMapAmbient()
        {
            if (ambientFmodEventActive)
            {
                // Validity is checked before stop and release. ALLOWFADEOUT lets the event fade
                // out according to its FMOD settings.
                if (ambientFmodEventInstance.isValid())
                {
                    ambientFmodEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    ambientFmodEventInstance.release();
                }

                // The handle is reset to default so later code does not reuse a released instance.
                ambientFmodEventInstance = default;
                ambientFmodEventActive = false;
                UnityEngine.Debug.Log("[MapAmbient] FMOD-амбиент остановлен");
            }
        }

        private IEnumerator AnimateBackgroundZoom()
        {
            if (BackgroundImage == null) yield break;

            RectTransform bgRect = BackgroundImage.GetComponent<RectTransform>();
            if (bgRect == null) yield break;

            // The zoom starts at BackgroundZoomScale and moves linearly to 1 using scaled
            // Time.deltaTime. Lerp clamps t above 1, and the final assignment snaps to exactly 1.
            // If BackgroundZoomDuration is zero or less, the loop is skipped.
            Vector3 startScale = Vector3.one * BackgroundZoomScale;
            Vector3 targetScale = Vector3.one;

            float elapsedTime = 0f;
            bgRect.localScale = startScale;

            while (elapsedTime < BackgroundZoomDuration)
            {
                elapsedTime += Time.deltaTime;
                float t = elapsedTime / BackgroundZoomDuration;
                bgRect.localScale = Vector3.Lerp(startScale, targetScale, t);
                yield return null;
            }

            bgRect.localScale = targetScale;
        }

        private IEnumerator ForceUIUpdate()
        {
            // Hides the HUD and both spawn menus, waits 0.1 s of scaled time, then re-enables only
            // the menu for the current mode. The HUD stays hidden, and modes other than TDM, DM or
            // IsNew2027GameMode get no menu.
            if (InGameUI.instance == null) yield break;

            if (InGameUI.instance.PlayerHUDPanel != null)
            {
                InGameUI.instance.PlayerHUDPanel.SetActive(false);
            }

            if (InGameUI.instance.TDMSpawnMenu != null)
            {
                InGameUI.instance.TDMSpawnMenu.SetActive(false);
            }

            if (InGameUI.instance.DMSpawnMenu != null)
            {
                InGameUI.instance.DMSpawnMenu.SetActive(false);
            }

            yield return new WaitForSeconds(0.1f);

            if (CurrentGameType != null)
            {
                if (CurrentGameType.GameTypeLoadName == "TDM")
                {
                    if (InGameUI.instance.TDMSpawnMenu != null)
                    {
                        InGameUI.instance.TDMSpawnMenu.SetActive(true);
                    }
                }
                else if (CurrentGameType.GameTypeLoadName == "DM" || IsNew2027GameMode())
                {
                    if (InGameUI.instance.DMSpawnMenu != null)
                    {
                        InGameUI.instance.DMSpawnMenu.SetActive(true);
                    }
                }
            }
        }

        private IEnumerator ActivateGameUI()
        {
            if (LoadingScreenPanel != null)
            {
                // A CanvasGroup is added if missing so the panel's alpha can be faded.
                CanvasGroup canvasGroup = LoadingScreenPanel.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = LoadingScreenPanel.AddComponent<CanvasGroup>();
                }

                float alpha = 1f;
                // Alpha falls by one unit per second of scaled time, so the fade takes about a
                // second. The last frame may go below zero before the loop ends and the screen is
                // hidden.
                while (alpha > 0f)
                {
                    alpha -= Time.deltaTime;
                    canvasGroup.alpha = alpha;
                    yield return null;
                }

                SetLoadingScreenActive(false, null);
            }

            if (InGameUI.instance != null)
            {
                InGameUI.instance.ShowSpawnMenu();

                // On mobile, ShowSpawnMenu is called a second time after 0.5 s if neither spawn
                // menu is active.
                if (UnityEngine.Application.isMobilePlatform)
                {
                    yield return new WaitForSeconds(0.5f);

                    if (!InGameUI.instance.TDMSpawnMenu.activeSelf && !InGameUI.instance.DMSpawnMenu.activeSelf)
                    {
                        UnityEngine.Debug.LogWarning("Mobile: Forcing spawn menu activation");
                        InGameUI.instance.ShowSpawnMenu();
                    }
                }
            }
        }

        public void PlayRandomDeathSoundAtPosition(Vector3 position)
        {
            if (DeathSounds == null || DeathSounds.Length == 0) return;

            // Random.Range with int arguments excludes the maximum, so every index from 0 to
            // Length − 1 can be picked.
            AudioClip selected = DeathSounds[UnityEngine.Random.Range(0, DeathSounds.Length)];

            GameObject audioObj = new GameObject("DeathSound3D");
            audioObj.transform.position = position;

            AudioSource source = audioObj.AddComponent<AudioSource>();
            // The sound is fully 3D, with rolloff from 5 to 11 units. Its object is destroyed once
            // the clip length has elapsed.
            source.spatialBlend = 1f;
            source.minDistance = 5f;
            source.maxDistance = 11f;
            source.volume = 2;
            source.clip = selected;
            source.Play();

            Destroy(audioObj, selected.length);
        }

        public void PlayFlybyDeathSound()
        {
            if (flybyDeathSound == null)
            {
                UnityEngine.Debug.LogWarning("[GameManager] flybyDeathSound не назначен!");
                return;
            }

            // A 2D, unparented source at the highest priority, destroyed after the clip's length.
            GameObject audioObj = new GameObject("FlybyDeathSound");
            AudioSource source = audioObj.AddComponent<AudioSource>();
            source.clip = flybyDeathSound;
            source.volume = 1f;
            source.spatialBlend = 0f;
            source.priority = 0;
            source.Play();

            Destroy(audioObj, flybyDeathSound.length);
            UnityEngine.Debug.Log("[Flyby] 🎵 Воспроизвожу звук при полёте к убийце");
        }

        #endregion

        #region Component checks

        private bool CheckCriticalComponents()
        {
            // Клиент без комнаты: локальные UI/spawn-меню не обязательны (см. VerifyAndFixGameState).
            if (!MultiplayerNetwork.inRoom)
            {
                return false;
            }

            bool hasUI = InGameUI.instance != null;
            if (!hasUI)
            {
                UnityEngine.Debug.LogError("InGameUI.instance is null!");

                // When the static instance is missing, the scene is searched and any InGameUI
                // found is stored back as the instance, so later code can use it.
                InGameUI foundUI = UnityEngine.Object.FindAnyObjectByType<InGameUI>();
                if (foundUI != null)
                {
                    InGameUI.instance = foundUI;
                    hasUI = true;
                }
            }

            bool hasPlayerHUD = hasUI && InGameUI.instance.PlayerHUDPanel != null;
            bool hasTDMMenu = hasUI && InGameUI.instance.TDMSpawnMenu != null;
            bool hasDMMenu = hasUI && InGameUI.instance.DMSpawnMenu != null;
            bool hasTeams = MultiplayerTeams.PlayersPerTeam != null && MultiplayerTeams.PlayersPerTeam.Count > 0;
            bool hasCamera = SceneCamera != null;
            bool hasMap = CurrentMap != null;
            bool hasGameType = CurrentGameType != null;
            bool hasSpawns = false;

            if (CurrentGameType != null)
            {
                // Team modes refresh the zone registry and need both red and blue spawn zones;
                // failing that, both spawn arrays must be non-empty. DM modes need
                // DeathMatchSpawns. Any other game type leaves hasSpawns false, so the whole check
                // fails.
                if (CurrentGameType.GameTypeLoadName == "TDM" ||
                    CurrentGameType.GameTypeLoadName == "BM" ||
                    CurrentGameType.GameTypeLoadName == "BMNO" ||
                    CurrentGameType.GameTypeLoadName == "BombMode")
                {
                    BmMapZoneRegistry.Refresh();
                    hasSpawns = BmMapZoneRegistry.HasTeamSpawnZone("red") && BmMapZoneRegistry.HasTeamSpawnZone("blue");
                    if (!hasSpawns)
                    {
                        hasSpawns = RedTeamSpawns != null && RedTeamSpawns.Length > 0 &&
                                    BlueTeamSpawns != null && BlueTeamSpawns.Length > 0;
                    }
                }
                else if (CurrentGameType.GameTypeLoadName == "DM" || IsNew2027GameMode())
                {
                    hasSpawns = DeathMatchSpawns != null && DeathMatchSpawns.Length > 0;
                }
            }

            UnityEngine.Debug.Log($"Component check - UI:{hasUI} PlayerHUD:{hasPlayerHUD} " +
                                $"TDMMenu:{hasTDMMenu} DMMenu:{hasDMMenu} Teams:{hasTeams} " +
                                $"Camera:{hasCamera} Map:{hasMap} GameType:{hasGameType} Spawns:{hasSpawns}");

            string gameType = CurrentGameType?.GameTypeLoadName;
            // Only the menu matching the mode is required: TDMSpawnMenu for team modes and
            // DMSpawnMenu for DM modes. A missing menu for the other mode does not fail the check.
            bool hasExpectedSpawnMenu = (hasTDMMenu && (gameType == "TDM" || gameType == "BM" || gameType == "BMNO" || gameType == "BombMode")) ||
                                        (hasDMMenu && (gameType == "DM" || IsNew2027GameMode()));

            // Returns true only if all eight checks pass.
            return hasUI && hasPlayerHUD && hasExpectedSpawnMenu &&
                hasTeams && hasCamera && hasMap && hasGameType && hasSpawns;
        }

        #endregion

        #region Muzzle flash

        public void PlayWeaponMuzzleFlash(Transform muzzleAnchor, bool pistol, bool firstPerson = true)
        {
            // The pistol flag picks the pistol prefab. If that is null, the default prefab is
            // tried and then the pistol one. Example: pistol true, pistol prefab null, default
            // assigned, so the default flash is used.
            ParticleSystem flashPrefab = pistol ? MuzzleFlashPistolPrefab : MuzzleFlashDefaultPrefab;
            if (flashPrefab == null)
            {
                flashPrefab = MuzzleFlashDefaultPrefab != null ? MuzzleFlashDefaultPrefab : MuzzleFlashPistolPrefab;
            }

            if (flashPrefab == null || muzzleAnchor == null)
            {
                return;
            }

            if (firstPerson)
            {
                int weaponLayer = LayerMask.NameToLayer("WeaponLayer");
                if (weaponLayer < 0)
                {
                    // NameToLayer returns -1 when no layer has that name, and layer 8 is used
                    // instead.
                    weaponLayer = 8;
                }
                // First-person flashes stay attached to the anchor on the weapon layer.
                // Third-person flashes are placed once at the anchor's world position and
                // direction, with -1 passed for the layer.
                MuzzleFlashFx.PlayAttached(flashPrefab, muzzleAnchor, MuzzleFlashLifetime, weaponLayer);
            }
            else
            {
                MuzzleFlashFx.Play(flashPrefab, muzzleAnchor.position, muzzleAnchor.forward, MuzzleFlashLifetime, -1);
            }
        }

        /// <summary>World-space flash at a position, facing the given direction.</summary>
        public void PlayWeaponMuzzleFlash(Vector3 position, Vector3 forward, bool pistol)
        {
            ParticleSystem flashPrefab = pistol ? MuzzleFlashPistolPrefab : MuzzleFlashDefaultPrefab;
            if (flashPrefab == null)
            {
                // Same prefab fallback order as the Transform overload.
                flashPrefab = MuzzleFlashDefaultPrefab != null ? MuzzleFlashDefaultPrefab : MuzzleFlashPistolPrefab;
            }

            if (flashPrefab == null)
            {
                return;
            }

            MuzzleFlashFx.Play(flashPrefab, position, forward, MuzzleFlashLifetime, -1);
        }

        public void PlayWeaponMuzzleFlash(Vector3 position, Quaternion rotation, bool pistol)
        {
            // Only the rotation's forward axis is used, so roll is discarded. The identity
            // rotation gives (0, 0, 1).
            PlayWeaponMuzzleFlash(position, rotation * Vector3.forward, pistol);
        }

        // ----- Static wrappers -----

        public static void SpawnWeaponMuzzleFlash(Transform muzzleAnchor, bool pistol, bool firstPerson = true)
        {
            // Each static wrapper does nothing while no GameManager instance exists.
            if (instance != null)
            {
                instance.PlayWeaponMuzzleFlash(muzzleAnchor, pistol, firstPerson);
            }
        }

        public static void SpawnWeaponMuzzleFlash(Vector3 position, Vector3 forward, bool pistol)
        {
            if (instance != null)
            {
                instance.PlayWeaponMuzzleFlash(position, forward, pistol);
            }
        }

        public static void SpawnWeaponMuzzleFlash(Vector3 position, Quaternion rotation, bool pistol)
        {
            if (instance != null)
            {
                instance.PlayWeaponMuzzleFlash(position, rotation, pistol);
            }
        }

        #endregion

        public void PlayWeaponDropImpactSound(Vector3 position, float impactSpeed, WeaponClass weaponClass, string surfaceTag)
        {
            // Weapon classes without a case use weaponDropGunSounds.
            AudioClip[] gunClips = weaponDropGunSounds;
            switch (weaponClass)
            {
                case WeaponClass.Rifle:
                    gunClips = weaponDropRifleSounds;
                    break;
                case WeaponClass.Sniper:
                    gunClips = weaponDropSniperSounds;
                    break;
                case WeaponClass.Pistol:
                    gunClips = weaponDropPistolSounds;
                    break;
            }

            // Surfaces are matched by bare tag or by "SurfaceType/" path. Glass, brick and
            // concrete count as stone, and any unmatched tag also falls back to stone.
            AudioClip[] surfaceClips = weaponDropStoneSurfaceSounds;
            switch (surfaceTag)
            {
                case "Water":
                case "SurfaceType/Water":
                    surfaceClips = weaponDropWaterSurfaceSounds;
                    break;
                case "Metal":
                case "SurfaceType/Metal":
                case "SurfaceType/SolidMetal":
                case "SurfaceType/MetalGrate":
                case "SurfaceType/ThinMetal":
                    surfaceClips = weaponDropMetalSurfaceSounds;
                    break;
                case "Wood":
                case "SurfaceType/Wood":
                case "SurfaceType/ThinWood":
                    surfaceClips = weaponDropWoodSurfaceSounds;
                    break;
                case "Dirt":
                case "SurfaceType/Dirt":
                case "Sand":
                case "SurfaceType/Ground":
                    surfaceClips = weaponDropSandSurfaceSounds;
                    break;
                case "Stone":
                case "SurfaceType/Stone":
                case "SurfaceType/Concrete":
                case "SurfaceType/Brick":
                case "SurfaceType/Glass":
                    surfaceClips = weaponDropStoneSurfaceSounds;
                    break;
            }

            // Impact speed from 0.5 to 6 maps linearly to volume 0.45 to 1, and values outside
            // that range are clamped. Speed 3.25 gives InverseLerp 0.5 and volume 0.725, so the
            // gun clip plays at 0.689 and the surface clip at 0.725.
            float speedVolume = Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(0.5f, 6f, impactSpeed));
            PlayRandomWeaponDropClip(gunClips, position, speedVolume * 0.95f);
            PlayRandomWeaponDropClip(surfaceClips, position, speedVolume);
        }

        private static void PlayRandomWeaponDropClip(AudioClip[] clips, Vector3 position, float volume)
        {
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            // A null entry in the array means no sound for that drop, with no error.
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip != null)
            {
                // PlayClipAtPoint creates a temporary source at the position, which Unity removes
                // after playback.
                AudioSource.PlayClipAtPoint(clip, position, volume);
            }
        }

        public void PlayWeaponPickupSound(Vector3 position)
        {
            if (weaponPickupSound != null)
            {
                // Plays at a fixed volume of 0.7, without the music volume scaling; nothing plays
                // if no clip is assigned.
                AudioSource.PlayClipAtPoint(weaponPickupSound, position, 0.7f);
            }
        }

        public string CurrentRoomId { get; set; }
    }
}

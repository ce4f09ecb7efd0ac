/*
 * Switches the in-game HUD between combat, death and bomb-mode spectator layouts, and puts it back
 * afterwards, including around pause. The spectator and death layouts collect every descendant of
 * PlayerHUDPanel and keep an allowed set visible (crosshair and radar for spectators; chat, timer
 * and score for the dead). They hide the rest through CanvasGroups, saving prior state in the
 * CanvasGroup and active-flag backup dictionaries. The restore methods replay those dictionaries
 * and clear them, so a layout must be undone before it is built again. Who counts as dead or
 * combat-ready is decided from GameManager, BombManager and the local player's PlayerStats.
 */
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using TMPro;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Hides a HUD object for spectating. Only the first activeSelf seen is recorded, so
        /// repeated calls during one spectator session do not overwrite the original state with
        /// false. A null object is ignored.
        /// </summary>
        private void DisableSpectatorObject(GameObject go)
        {
            if (go == null)
                return;
            if (!_spectatorActiveBackup.ContainsKey(go))
                _spectatorActiveBackup[go] = go.activeSelf;
            go.SetActive(false);
        }

        /// <summary>
        /// Puts back every object hidden by DisableSpectatorObject, then clears the backup so the
        /// next spectator session records fresh states. A second call finds an empty dictionary and
        /// does nothing.
        /// </summary>
        private void RestoreSpectatorObjects()
        {
            foreach (var kvp in _spectatorActiveBackup)
            {
                // Unity's overloaded null check is true for destroyed objects, so these entries
                // are skipped instead of throwing.
                if (kvp.Key != null)
                    kvp.Key.SetActive(kvp.Value);
            }

            _spectatorActiveBackup.Clear();
        }

        /// <summary>BM: режим наблюдателя — прицел и мини-карта; остальной HUD панели скрыт.</summary>
        public void ApplySpectatorHudLayout(bool on)
        {
            // With no HUD panel there is nothing to lay out. Turning the layout off restores both
            // the active flags and the CanvasGroup states.
            if (PlayerHUDPanel == null)
                return;

            if (!on)
            {
                RestoreSpectatorObjects();
                RestorePlayerHudAfterSpectator();
                return;
            }

            // When the panel must stay hidden, nothing is changed or backed up, so a later restore
            // has nothing to undo.
            if (ShouldHidePlayerHudPanel())
                return;

            PlayerHUDPanel.SetActive(true);
            // The panel stays fully visible but stops receiving input, so touches pass through to
            // the game while spectating.
            var cg = GetOrAddPlayerHudCanvasGroup();
            if (cg != null)
            {
                cg.alpha = 1f;
                cg.interactable = false;
                cg.blocksRaycasts = false;
            }

            var allowed = new HashSet<GameObject>();
            void Allow(GameObject go)
            {
                if (go != null)
                    allowed.Add(go);
            }

            // These combat panels are turned off with SetActive, not by alpha, and their previous
            // active flags are saved for RestoreSpectatorObjects.
            DisableSpectatorObject(Player_Stats_Panel);
            DisableSpectatorObject(ChangeWeaponRoll);
            DisableSpectatorObject(WeaponsSwipePanel);
            DisableSpectatorObject(GrenadeSwipePanel);
            DisableSpectatorObject(WeaponAmmoPanel);
            DisableSpectatorObject(GrenadeSelectArea);
            DisableSpectatorObject(GrenadeHudRoot);
            // The grenade icon is hidden on its own only when there is no GrenadeHudRoot.
            if (GrenadeHudRoot == null)
                DisableSpectatorObject(CurrentGrenadeIcon != null ? CurrentGrenadeIcon.gameObject : null);

            Allow(Crosshair);
            // The radar stays only while the observed player is alive; otherwise it is hidden with
            // the rest.
            if (HasLiveSpectatorRadarTarget)
                Allow(RadarView);
            HideAimingReticle();
            // Every descendant except radar ones has its CanvasGroup state saved in
            // _spectatorHudCgBackup, then is shown or hidden according to the allowed set.
            // RestorePlayerHudAfterSpectator later reads back alpha, interactable and
            // blocksRaycasts from that backup.
            var hudDescendants = new HashSet<GameObject>();
            CollectHudDescendants(PlayerHUDPanel, hudDescendants);
            foreach (var go in hudDescendants)
            {
                if (IsRadarHudDescendant(go))
                    continue;
                BackupHudCg(go, _spectatorHudCgBackup);
                SetHudElementSpectatorVisible(go, IsSpectatorHudAllowed(go, allowed));
            }
        }

        /// <summary>
        /// Resolves the bomb-mode controller on each read; if none is found, the answer is false.
        /// </summary>
        private bool IsSpectatorHudActive =>
            BombModeUIController.Resolve()?.IsSpectatorActive ?? false;

        public bool HasLiveSpectatorRadarTarget =>
            BombModeUIController.Resolve()?.HasLiveSpectatorTarget ?? false;

        /// <summary>
        /// Walks from the radar up through its parents, stopping after the first object that has a
        /// Canvas. Each level stays visible if it is, contains, or lies under an allowed object.
        /// For example, with radar → RadarView → PlayerHUDPanel → Canvas and RadarView allowed,
        /// every level is kept: the radar lies under RadarView, and the upper two contain it.
        /// </summary>
        private static void ApplySpectatorRadarRootsVisible(
            RadarManager radar,
            HashSet<GameObject> allowed,
            Dictionary<GameObject, SpectatorHudCgState> backup)
        {
            if (radar == null || allowed == null || backup == null)
                return;

            for (var t = radar.transform; t != null; t = t.parent)
            {
                bool keep = false;
                foreach (var go in allowed)
                {
                    if (go == null)
                        continue;
                    if (go.transform == t || go.transform.IsChildOf(t) || t.IsChildOf(go.transform))
                    {
                        keep = true;
                        break;
                    }
                }
                // State is backed up before it changes. The loop stops at the Canvas so that outer
                // canvases keep their settings.
                BackupHudCg(t.gameObject, backup);
                SetHudElementSpectatorVisible(t.gameObject, keep);
                if (t.GetComponent<Canvas>() != null)
                    break;
            }
        }

        /// <summary>BM spectator: патроны наблюдаемого игрока. При isKnife — «∞», магазины скрыты.</summary>
        public void UpdateSpectatorAmmoHud(int ammoInClip, int clips, int clipSize, bool isKnife)
        {
            // Both cached values are set to -1, a value no ammo count takes, so they no longer
            // match the figures the spectator display writes here.
            cachedLastAmmoAmount = -1;
            cachedLastClipsAmount = -1;

            // For a knife the count shows an infinity sign, the reserve text is blanked and the
            // ammo container is deactivated.
            if (isKnife)
            {
                if (AmmoCountText != null)
                    AmmoCountText.text = "∞";
                if (ClipsCountText != null)
                    ClipsCountText.text = "";
                if (AmmoContainer != null)
                    AmmoContainer.gameObject.SetActive(false);
                return;
            }

            if (AmmoContainer != null && !AmmoContainer.gameObject.activeSelf)
                AmmoContainer.gameObject.SetActive(true);

            // The clip size is clamped to at least 1. The reserve text shows total rounds, not
            // clips: 3 clips of 30 shows "90", and 3 clips with size 0 shows "3".
            int safeClipSize = Mathf.Max(1, clipSize);

            if (AmmoCountText != null)
                AmmoCountText.text = $"{ammoInClip}";
            if (ClipsCountText != null)
                ClipsCountText.text = $"{clips * safeClipSize}";

            UpdateAmmoVisuals(ammoInClip, safeClipSize);
        }

        /// <summary>
        /// Ends spectator mode. It reapplies saved active flags, then each saved CanvasGroup state,
        /// and leaves death mode only when that is appropriate.
        /// </summary>
        public void RestorePlayerHudAfterSpectator()
        {
            RestoreSpectatorObjects();

            // Восстановить CanvasGroup-состояния дочерних элементов PlayerHUDPanel,
            // изменённые режимом наблюдателя.
            foreach (var kvp in _spectatorHudCgBackup)
            {
                if (kvp.Key == null) continue;
                // Entries whose object was destroyed, or whose CanvasGroup was removed since the
                // backup, are skipped.
                var cg = kvp.Key.GetComponent<CanvasGroup>();
                if (cg == null) continue;
                cg.alpha            = kvp.Value.alpha;
                cg.interactable     = kvp.Value.interactable;
                cg.blocksRaycasts   = kvp.Value.blocksRaycasts;
            }
            _spectatorHudCgBackup.Clear();

            // While the player is still dead, the death layout stays. The exception is the spawn
            // menu being open, which SetPlayerHudDeathMode(false) handles itself.
            if (!IsLocalPlayerActuallyDead() && !IsSpawnMenuVisible())
                SetPlayerHudDeathMode(false);
        }

        /// <summary>Видимость элемента HUD при смерти; взаимодействие — только для разрешённых корней.</summary>
        private static void SetHudElementDeathVisible(GameObject go, bool visible, bool allowInteraction)
        {
            // Adds a CanvasGroup when one is missing. Showing may activate the object, but hiding
            // only sets alpha to 0 and never deactivates it. Input is enabled only when the
            // element is both visible and interaction is allowed.
            if (go == null)
                return;
            if (visible && !go.activeSelf)
                go.SetActive(true);

            var cg = go.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = go.AddComponent<CanvasGroup>();
            cg.alpha = visible ? 1f : 0f;
            cg.interactable = allowInteraction && visible;
            cg.blocksRaycasts = allowInteraction && visible;
        }

        /// <summary>Ребёнок / совпадение с разрешённым корнем (ChatPanelSimple и т.п.).</summary>
        private static bool IsDeathHudContentAllowed(GameObject go, HashSet<GameObject> contentRoots)
        {
            // True when go is one of the roots or lies anywhere under one. Null roots are skipped,
            // and a null set means nothing is allowed.
            if (go == null || contentRoots == null)
                return false;
            foreach (var root in contentRoots)
            {
                if (root == null)
                    continue;
                if (go == root || go.transform.IsChildOf(root.transform))
                    return true;
            }
            return false;
        }

        /// <summary>Предок чата: только CanvasGroup, не SetActive(false) на сам PlayerHUDPanel.</summary>
        private static bool IsDeathHudAncestorOnly(GameObject go, HashSet<GameObject> contentRoots)
        {
            // True for an object that is not itself allowed but contains an allowed root, such as
            // a container holding ChatPanelSimple. It must stay visible, because a CanvasGroup
            // with alpha 0 also hides its children.
            if (go == null || contentRoots == null)
                return false;
            if (IsDeathHudContentAllowed(go, contentRoots))
                return false;
            foreach (var root in contentRoots)
            {
                if (root == null)
                    continue;
                if (root.transform.IsChildOf(go.transform))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deactivating saves only the first active state seen. Activating does not force the
        /// object on: it restores the saved state, and does nothing if none was saved.
        /// </summary>
        private void SetDeathHudGameObjectActive(GameObject go, bool active)
        {
            if (go == null)
                return;
            if (!active)
            {
                if (!_deathHudActiveBackup.ContainsKey(go))
                    _deathHudActiveBackup[go] = go.activeSelf;
                if (go.activeSelf)
                    go.SetActive(false);
                return;
            }
            if (_deathHudActiveBackup.TryGetValue(go, out var was))
                go.SetActive(was);
        }

        /// <summary>
        /// Clears all weapon and grenade wheel swipe state and resets both tracked touch ids to -1,
        /// meaning no touch is being followed. The roll is hidden through the death backup so it
        /// can be restored later.
        /// </summary>
        private void CloseWeaponWheelUi()
        {
            isSwipeActive = false;
            wheelMenuOpened = false;
            isGrenadeSwipeActive = false;
            grenadeWheelMenuOpened = false;
            grenadeWheelMode = false;
            currentTouchId = -1;
            currentGrenadeTouchId = -1;
            if (ChangeWeaponRoll != null)
                SetDeathHudGameObjectActive(ChangeWeaponRoll, false);
        }

        /// <summary>Боевой HUD только когда игрок жив. Спектатор / мёртвый игрок — оверлей прицела скрыт.</summary>
        private void EnforceDeathCombatUiHidden()
        {
            // For a live player who is not spectating, this does the opposite and restores the
            // combat HUD.
            if (!IsLocalPlayerActuallyDead() && !IsBmMidRoundSpectator())
            {
                RestoreCombatHudAfterAlive();
                return;
            }
            if (PlayerHUDPanel == null)
                return;

            // Grenade UI, crosshair, aiming reticle and the spawn-protection banner are
            // deactivated, and their previous flags are saved in _deathHudActiveBackup.
            CloseWeaponWheelUi();

            SetDeathHudGameObjectActive(GrenadeHudRoot, false);
            if (CurrentGrenadeIcon != null)
                SetDeathHudGameObjectActive(CurrentGrenadeIcon.gameObject, false);
            if (Crosshair != null)
                SetDeathHudGameObjectActive(Crosshair, false);
            if (AimingReticle != null)
                SetDeathHudGameObjectActive(AimingReticle, false);
            if (SpawnProtectionPanel != null)
                SetDeathHudGameObjectActive(SpawnProtectionPanel, false);

            // The full map is always closed. The minimap is hidden when stalker suppression
            // applies or there is no live spectator target. Otherwise it is kept in dead mode,
            // with its own full-map image turned off.
            RadarManager radar = GetRadarManagerCached();
            if (radar != null)
            {
                radar.CloseFullMapMode();
                bool keepSpectatorRadar = HasLiveSpectatorRadarTarget;
                if (IsStalkerRadarSuppressed() || !keepSpectatorRadar)
                    SetRadarUiActive(radar, false);
                else
                {
                    radar.SetLocalPlayerDead(true);
                    SetRadarUiActive(radar, true);
                    SetGameObjectActiveIfChanged(radar.FullMapRawImage != null
                        ? radar.FullMapRawImage.gameObject : null, false);
                }
            }

            // Полноэкранная карта скрывается и независимо от RadarManager.
            if (FullMapRawImage != null)
                SetDeathHudGameObjectActive(FullMapRawImage.gameObject, false);

            // Timer and score are forced visible only when CanShowTimerScoreHolder allows it.
            if (TimerScoreHolder != null && CanShowTimerScoreHolder())
                SetTimerScoreHolderVisible(true);
            if (TimerScorePanel != null && CanShowTimerScoreHolder())
                SetTimerScorePanelVisible(true);
        }

        /// <summary>Включить весь боевой HUD после спавна игрока живым.</summary>
        public void RestoreCombatHudAfterAlive()
        {
            // Does nothing while the player is dead. The caller is expected to call this after the
            // player is alive again.
            if (IsLocalPlayerActuallyDead())
                return;

            SyncSpawnProtectionHudFromPlayer();

            // Under stalker suppression, radar visibility is left to SyncStalkerRadarVisibility,
            // and the RadarView and full-map steps below are skipped.
            if (IsStalkerRadarSuppressed())
            {
                SyncStalkerRadarVisibility();
                return;
            }
            else
            {
                var radar = GetRadarManagerCached();
                if (radar != null)
                {
                    radar.SetLocalPlayerDead(false);
                    radar.CloseFullMapMode();
                    SetRadarUiActive(radar, true);
                    radar.WakeAfterHudShown();
                }
            }
            if (RadarView != null)
            {
                SetGameObjectActiveIfChanged(RadarView, true);
                // The RadarView CanvasGroup is reset only if it already exists; none is added. The
                // view is fully visible but takes no input.
                var cg = RadarView.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 1f;
                    cg.interactable = false;
                    cg.blocksRaycasts = false;
                }
            }

            if (FullMapRawImage != null)
                SetGameObjectActiveIfChanged(FullMapRawImage.gameObject, false);
        }

        /// <summary>После respawn / возврата в бой — синхронизировать плашку и оверлей прицела с immunity.</summary>
        public void SyncSpawnProtectionHudFromPlayer()
        {
            // Reads PlayerStats from the local network player's object or its children, including
            // inactive ones. If protection is active, the banner restarts with the remaining time;
            // in every other case, including when no player object exists, protection display
            // ends.
            if (MultiplayerNetwork.player?.TagObject is GameObject go && go!= null)
            {
                var local = go.GetComponent<PlayerStats>()
                      ?? go.GetComponentInChildren<PlayerStats>(true);
                if (local != null && local.IsSpawnProtected)
                {
                    BeginLocalSpawnProtection(local.SpawnProtectionRemaining);
                    return;
                }
            }
            EndLocalSpawnProtection();
        }

        /// <summary>Только для <see cref="instance"/> — иначе любой InGameUI бы «чинил» HUD.</summary>
        private static void RestoreDeathHudBackup()
        {
            // CanvasGroup states are reapplied first, then active flags, and both backups are
            // cleared. Clearing _deathHudLayoutActive lets ApplyPlayerHudDeathLayout build the
            // layout again.
            if (instance == null)
                return;
            foreach (var kvp in instance._deathHudCgBackup)
            {
                if (kvp.Key == null) continue;
                var cg = kvp.Key.GetComponent<CanvasGroup>();
                if (cg == null) continue;
                cg.alpha = kvp.Value.alpha;
                cg.interactable = kvp.Value.interactable;
                cg.blocksRaycasts = kvp.Value.blocksRaycasts;
            }
            instance._deathHudCgBackup.Clear();

            foreach (var kvp in instance._deathHudActiveBackup)
            {
                if (kvp.Key == null) continue;
                kvp.Key.SetActive(kvp.Value);
            }
            instance._deathHudActiveBackup.Clear();
            instance._deathHudLayoutActive = false;
        }

        /// <summary>
        /// Builds the death layout once. While _deathHudLayoutActive is set, further calls return
        /// early, so an existing layout is not rebuilt over its own modified state.
        /// </summary>
        private void ApplyPlayerHudDeathLayout(bool dead)
        {
            if (PlayerHUDPanel == null)
                return;

            if (!dead)
            {
                RestoreDeathHudBackup();
                return;
            }

            if (_deathHudLayoutActive)
                return;

            if (ShouldHidePlayerHudPanel())
                return;

            PlayerHUDPanel.SetActive(true);
            // The panel itself accepts input here so that chat controls inside it remain usable.
            var panelCg = GetOrAddPlayerHudCanvasGroup();
            if (panelCg != null)
            {
                panelCg.alpha = 1f;
                panelCg.interactable = true;
                panelCg.blocksRaycasts = true;
            }

            // Chat roots go into both sets and can be clicked. Timer, score and radar go only into
            // allowed, so they are visible but take no input.
            var allowed = new HashSet<GameObject>();
            var interactiveRoots = new HashSet<GameObject>();
            void AllowInteractive(GameObject go)
            {
                if (go == null)
                    return;
                allowed.Add(go);
                interactiveRoots.Add(go);
            }

            AllowInteractive(ChatPanelSimple);
            // With chat input closed, ChatPanelSimple is the only chat element kept.
            if (IsChatInputOpen)
            {
                if (ChatPanel != null)
                    AllowInteractive(ChatPanel);
                AllowInteractive(OpenChatButton != null ? OpenChatButton.gameObject : null);
                AllowInteractive(ChatInputPanel);
                if (ChatHistoryContent != null)
                    AllowInteractive(ChatHistoryContent.gameObject);
                if (ChatPlayersContent != null)
                    AllowInteractive(ChatPlayersContent.gameObject);
                AllowInteractive(ChatGlobalButton != null ? ChatGlobalButton.gameObject : null);
                AllowInteractive(ChatTeamButton != null ? ChatTeamButton.gameObject : null);
                AllowInteractive(SendChatButton != null ? SendChatButton.gameObject : null);
                AllowInteractive(CloseChatButton != null ? CloseChatButton.gameObject : null);
            }
            if (TimerScoreHolder != null)
                allowed.Add(TimerScoreHolder);
            if (TimerScorePanel != null)
                allowed.Add(TimerScorePanel);
            if (TimerHolder != null)
                allowed.Add(TimerHolder);
            if (HasLiveSpectatorRadarTarget && RadarView != null)
                allowed.Add(RadarView);

            var hudDescendants = new HashSet<GameObject>();
            CollectHudDescendants(PlayerHUDPanel, hudDescendants);

            foreach (var go in hudDescendants)
            {
                if (IsRadarHudDescendant(go))
                    continue;
                // An element is visible if it is allowed content or an ancestor of it. It is
                // interactive only as content under an interactive root. For example, TimerHolder
                // is visible but inert, while a button inside ChatPanelSimple is visible and
                // clickable.
                bool onContent = IsDeathHudContentAllowed(go, allowed);
                bool onAncestor = IsDeathHudAncestorOnly(go, allowed);
                bool visible = onContent || onAncestor;
                bool interactive = onContent && IsDeathHudContentAllowed(go, interactiveRoots);
                BackupHudCg(go, _deathHudCgBackup);
                SetHudElementDeathVisible(go, visible, interactive);
            }

            // The flag is set before ReinforceDeathHudChatVisible, which checks it.
            // EnforceDeathCombatUiHidden runs last, so the combat objects it deactivates end up
            // inactive whatever the CanvasGroup pass did.
            SetDeathHudGameObjectActive(Player_Stats_Panel, false);
            _deathHudLayoutActive = true;
            ReinforceDeathHudChatVisible();
            EnforceDeathCombatUiHidden();
        }

        // Держит чат видимым, пока действует HUD смерти: перекрывает сторонние
        // SetActive(false) / CanvasGroup.alpha = 0 на элементах чата.
        private void ReinforceDeathHudChatVisible()
        {
            // Forces the root and every descendant, including inactive ones, to be active and at
            // full alpha.
            void ReinforceTree(GameObject root, bool interactive)
            {
                if (root == null)
                    return;
                SetHudElementDeathVisible(root, true, interactive);
                foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                    SetHudElementDeathVisible(tr.gameObject, true, interactive);
            }
            // Runs only while the death layout is active or the player is dead or spectating;
            // otherwise chat is left alone.
            if (!_deathHudLayoutActive && !IsLocalPlayerActuallyDead() && !IsBmMidRoundSpectator())
                return;

            ReinforceTree(ChatPanelSimple, false);
            if (ChatPanelSimple != null && !ChatPanelSimple.activeSelf)
                ChatPanelSimple.SetActive(true);

            // Полное окно чата — только при открытом вводе.
            if (IsChatInputOpen)
            {
                ReinforceTree(ChatPanel, true);
                ReinforceTree(ChatInputPanel, true);
                if (ChatHistoryContent != null)
                    ReinforceTree(ChatHistoryContent.gameObject, true);
                if (ChatPlayersContent != null)
                    ReinforceTree(ChatPlayersContent.gameObject, true);
            }
            else
            {
                // With input closed, the full chat window and input panel are hidden by alpha only
                // and stay active.
                if (ChatPanel != null)
                    SetHudElementDeathVisible(ChatPanel, false, false);
                if (ChatInputPanel != null)
                    SetHudElementDeathVisible(ChatInputPanel, false, false);
            }
        }

        /// <summary>BM: мидраунд — пересобрать HUD наблюдателя заново.</summary>
        public void PrepareBmMidRoundSpectatorHud()
        {
            // Clears any existing death layout first. Otherwise the _deathHudLayoutActive guard
            // would make the rebuild below return without doing anything.
            if (_deathHudLayoutActive)
                RestoreDeathHudBackup();
            SetPlayerHudDeathMode(true);
        }

        public void SetPlayerHudDeathMode(bool dead)
        {
            if (PlayerHUDPanel == null)
                return;

            if (dead)
            {
                // When the panel must be hidden or the first spawn after picking a team is
                // pending, the whole HUD is hidden instead of showing the death layout.
                if (ShouldHidePlayerHudPanel() || IsAwaitingFirstSpawnAfterTeamPick())
                {
                    SetPlayerHudVisible(false);
                    return;
                }

                // A request for death mode is ignored unless the player is really dead or
                // spectating mid-round.
                if (!IsLocalPlayerActuallyDead() && !IsBmMidRoundSpectator())
                    return;

                if (!IsChatInputOpen)
                    HideChatPanelAnimated();
                ApplyPlayerHudDeathLayout(true);
                SyncMatchChatSimpleVisibility(true);
                ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
                return;
            }

            // Leaving death mode is refused while the player is still dead or spectating, unless
            // the spawn menu is open.
            if (IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator())
            {
                if (!IsSpawnMenuVisible())
                    return;
            }

            // The death backup is undone before combat HUD restoration, then the panel is made
            // fully visible and interactive again.
            RestoreDeathHudBackup();
            RestoreCombatHudAfterAlive();

            if (ShouldHidePlayerHudPanel())
                return;

            var cg = GetOrAddPlayerHudCanvasGroup();
            PlayerHUDPanel.SetActive(true);
            if (cg != null)
            {
                cg.alpha = 1f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
            }
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
        }

        public bool IsBmMidRoundSpectator()
        {
            // Mid-round spectating requires bomb mode, a team and a dead local player. Then any
            // one of these is enough: a freeze-spawn wait after a mid-round join, an active
            // spectator controller, or a deferred mid-round spawn.
            if (GameManager.instance == null || !GameManager.instance.IsBombGameModeActive())
                return false;
            if (!GameManager.instance.HasTeam || GameManager.instance.IsAlive)
                return false;
            if (BombManager.IsAwaitingFreezeSpawnAfterMidRoundJoin())
                return true;
            var bm = BombModeUIController.Resolve();
            if (bm != null && bm.IsSpectatorActive)
                return true;
            return BombManager.ShouldDeferMidRoundSpawn();
        }

        /// <summary>Фактическая смерть игрока (иммунити при респавне не считается).</summary>
        public bool IsLocalPlayerActuallyDead()
        {
            // Spawn menu, first-spawn wait, map loading and having no team all count as not dead.
            // Without a network player, its object or its PlayerStats, the answer falls back to
            // GameManager.IsAlive. Otherwise health at or below 0 counts as dead even when isAlive
            // is still true.
            if (GameManager.instance == null)
                return false;
            if (IsSpawnMenuVisible())
                return false;
            if (IsAwaitingFirstSpawnAfterTeamPick())
                return false;
            if (GameManager.instance.IsMapLoadingScreenActive())
                return false;
            if (!GameManager.instance.HasTeam)
                return false;
            if (MultiplayerNetwork.player == null)
                return !GameManager.instance.IsAlive;
            var go = MultiplayerNetwork.player.TagObject as GameObject;
            if (go == null)
                return !GameManager.instance.IsAlive;
            var stats = go.GetComponent<PlayerStats>() ?? go.GetComponentInChildren<PlayerStats>(true);
            if (stats == null)
                return !GameManager.instance.IsAlive;
            return !stats.isAlive || stats.PlayerHealth <= 0;
        }

        // «Мёртв» = фактически мёртв ИЛИ не имеет боевого состояния (спектатор, заморозка спавна).
        private static bool IsLocalPlayerDead()
        {
            // With no InGameUI instance, the player is treated as dead. Otherwise the player also
            // counts as dead whenever not combat-ready.
            if (instance == null)
                return true;
            if (instance.IsLocalPlayerActuallyDead())
                return true;
            return !instance.IsLocalPlayerCombatReady();
        }

        /// <summary>Игрок в бою: в раунде, жив, не мёртв-спектатор, вне меню/заморозки.</summary>
        public bool IsLocalPlayerCombatReady()
        {
            // Any blocking state returns false: end-of-match presentation, loading, no team, not
            // alive, spawn menu, freeze spawn, or shop open for input. Unlike
            // IsLocalPlayerActuallyDead, a network player without an object is not ready, and
            // PlayerStats is looked up only on the root object, with missing stats treated as
            // ready.
            if (GameManager.instance == null)
                return false;
            if (IsMatchEndPresentationBeforeResults())
                return false;
            if (GameManager.instance.IsMapLoadingScreenActive())
                return false;
            if (!GameManager.instance.HasTeam)
                return false;
            if (!GameManager.instance.IsAlive)
                return false;
            if (IsSpawnMenuVisible())
                return false;
            if (BombManager.IsAwaitingFreezeSpawnAfterTeamPick())
                return false;
            if (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput())
                return false;
            if (MultiplayerNetwork.player != null)
            {
                var local = MultiplayerNetwork.player.TagObject as GameObject;
                if (local == null)
                    return false;
                var stats = local.GetComponent<PlayerStats>();
                if (stats != null)
                {
                    if (!stats.isAlive || stats.PlayerHealth <= 0)
                        return false;
                }
            }
            return true;
        }

        private void HideHudForPause()
        {
            if (PlayerHUDPanel != null)
            {
                // The HUD counts as shown before pause only if it was active and its CanvasGroup
                // alpha was above 0.01.
                wasHudActiveBeforePause = PlayerHUDPanel.activeSelf
                    && GetOrAddPlayerHudCanvasGroup() != null
                    && GetOrAddPlayerHudCanvasGroup().alpha > 0.01f;
                PlayerHUDPanel.SetActive(false);
            }

            if (TimerScoreHolder != null)
            {
                // Timer/score and killer-panel visibility are saved so the resume code can decide
                // whether to bring them back.
                _timerScoreWasVisibleBeforePause = TimerScoreHolder.activeSelf;
                SetTimerScoreHolderVisible(false);
            }

            var killerPanel = ResolveKillerPanel();
            if (killerPanel != null)
            {
                _killerPanelWasVisibleBeforePause = killerPanel.IsPanelActiveSelf;
                killerPanel.SetPanelVisible(false);
            }
        }

        private void RestoreHudAfterPause()
        {
            if (PlayerHUDPanel == null)
                return;

            bool bmSpectator = IsBmMidRoundSpectator();
            bool actualDead = IsLocalPlayerActuallyDead();
            bool mobileHide = ShouldHidePlayerHudPanel();

            // Dead or spectating: any old death layout is cleared first, so the guarded rebuild
            // runs against the current HUD state.
            if (bmSpectator || (actualDead && !IsLocalPlayerCombatReady()))
            {
                if (_deathHudLayoutActive)
                    RestoreDeathHudBackup();
                if (!mobileHide)
                {
                    ApplyPlayerHudDeathLayout(true);
                    PlayerHUDPanel.SetActive(true);
                }
                RestoreTimerScoreAfterPause();
                ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
                return;
            }

            // A player who is not dead or spectating but also not combat-ready, for example in a
            // menu, gets only the timer and score back.
            if (!IsLocalPlayerCombatReady())
            {
                if (actualDead)
                    SetPlayerHudDeathMode(true);
                RestoreTimerScoreAfterPause();
                return;
            }

            // For a combat-ready player, the full HUD returns unless the panel has to stay hidden,
            // and the radar and spawn protection are resynced.
            if (wasHudActiveBeforePause || ShouldShowHudAfterPause())
            {
                if (!mobileHide)
                {
                    PlayerHUDPanel.SetActive(true);
                    SetPlayerHudDeathMode(false);
                }
                RestoreCombatHudAfterAlive();
            }

            RestoreTimerScoreAfterPause();
        }

        /// <summary>Возврат HUD счёта/таймера после выхода из паузы.</summary>
        private void RestoreTimerScoreAfterPause()
        {
            // Timer and score return if they were visible before pause, or the player is
            // combat-ready, or dead or spectating with a team, provided CanShowTimerScoreHolder
            // allows it. The child timer and score elements are shown only when they sit under the
            // holder.
            if (TimerScoreHolder == null)
                return;

            bool combat = IsLocalPlayerCombatReady();
            bool aliveTeam = IsBmMidRoundSpectator()
                || (IsLocalPlayerActuallyDead() && GameManager.instance != null && GameManager.instance.HasTeam);

            if (!_timerScoreWasVisibleBeforePause && !combat && !aliveTeam)
                return;

            if (!CanShowTimerScoreHolder())
                return;

            SetTimerScoreHolderVisible(true);
            if (TimerScorePanel != null && TimerScorePanel.transform.IsChildOf(TimerScoreHolder.transform))
                SetTimerScorePanelVisible(true);
            if (TimerHolder != null && TimerHolder.transform.IsChildOf(TimerScoreHolder.transform))
                SetTimerHolderVisible(true);
            SetTimerScoreHolderCanvasGroup(1f, true, true);
        }

        /// <summary>
        /// Mobile buttons follow combat readiness. The killer panel comes back only when the game
        /// is unpaused, the panel was visible before pause, and the player is still dead.
        /// </summary>
        private void ApplyCombatHudVisibilityAfterPause()
        {
            bool combat = IsLocalPlayerCombatReady();

            SetMobileButtonsActive(combat);
            ControlsSceneUIBridge.Instance?.ShowControlsAfterPauseResume();
            RestoreTimerScoreAfterPause();

            var killerPanel = ResolveKillerPanel();
            if (!Paused && _killerPanelWasVisibleBeforePause && killerPanel != null
                && IsLocalPlayerActuallyDead())
            {
                killerPanel.SetPanelVisible(true);
            }
        }

        /// <summary>
        /// The HUD comes back after pause exactly when the player is combat-ready.
        /// </summary>
        private bool ShouldShowHudAfterPause()
        {
            return IsLocalPlayerCombatReady();
        }
    }
}
